/*
 * Shows a read-only advertising account dashboard backed by an official API. It loads the
 * authorized advertiser ids into a drop-down, then reads each account's daily report and plan list
 * in a background batch and renders them into two grids. It also offers a manual query for the
 * selected account and date range. An API factory supplies the client, a shared lifetime token
 * cancels all work on disposal, and a separate batch token lets a new batch or a reset abandon the
 * old one. Timers poll for new authorizations, renew the identity and count down a rate-limit
 * cooldown, while two dictionaries hold per-account results and status text for the grids and the
 * drop-down labels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class QianchuanOfficialApiView : UserControl
    {
        /// <summary>
        /// ClearData always puts this text in the balance label, and nothing else writes that
        /// label, so no balance amount is ever shown.
        /// </summary>
        private const string BalancePendingText = "余额暂不展示（待完成后台金额核对）";
        private readonly TextBox account = new TextBox { Width = 310 };
        private readonly DateTimePicker start = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 190 };
        private readonly DateTimePicker end = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 190 };
        private readonly Button query = new Button { Text = "查询总览", AutoSize = true, BackColor = Color.FromArgb(35, 106, 237), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        private readonly Label status = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = Color.FromArgb(95, 109, 130) };
        private readonly Label balance = new Label { Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 17), ForeColor = Color.FromArgb(35, 106, 237) };
        private readonly DataGridView daily = Grid("日期", "消耗（元）", "整体成交（元）", "整体支付ROI", "展示", "点击", "净成交（元）", "净成交ROI");
        private readonly DataGridView plans = Grid("计划名称", "计划编号", "当前状态", "日预算（元）", "消耗（元）", "成交（元）", "ROI");
        /// <summary>
        /// Cancelled in Dispose, passed to every API call and linked into each batch token, so
        /// pending awaits end when the control goes away.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly Func<QianchuanOfficialApi> apiFactory;
        /// <summary>
        /// Raised with true after a successful account load or query, and with false when an error
        /// carries the FEATURE_IN_BETA code.
        /// </summary>
        internal event Action<bool> BetaAvailabilityChanged;
        private readonly ComboBox accounts = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        private readonly Button refreshAccounts = new Button { Text = "刷新账户", AutoSize = true };
        private readonly Button authorizationDone = new Button { Text = "我已完成授权", AutoSize = true };
        /// <summary>
        /// UTC time before which authorize clicks only show a status, set after a 429 response to
        /// the ticket request.
        /// </summary>
        private DateTime ticketRetryAt;
        private readonly Button authorize = new Button { Text = "授权千川账户", AutoSize = true };
        /// <summary>
        /// Fires every 5 seconds while waiting for a browser authorization, until
        /// authorizationUntil passes or a new account id appears.
        /// </summary>
        private readonly System.Windows.Forms.Timer authorizationPoll = new System.Windows.Forms.Timer { Interval = 5000 };
        private DateTime authorizationUntil;
        /// <summary>
        /// Comma-joined, sorted ids captured when authorization starts; LoadAccountsAsync compares
        /// against it to spot a newly authorized account.
        /// </summary>
        private string authorizationBaseline = "";
        /// <summary>
        /// loadingAccounts and queryRunning stop an account load from overlapping a query or
        /// another load.
        /// </summary>
        private bool loadingAccounts;
        private bool accountsInitialized;
        private bool queryRunning;
        /// <summary>
        /// Response data keyed by advertiser id; RenderPlans builds the plan grid from every entry
        /// here.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> loadedAccounts = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Per-id state text: the loaded marker, the queued marker or an error message; the
        /// drop-down appends it to each id and RenderPlans adds placeholder rows for non-loaded
        /// ids.
        /// </summary>
        private readonly Dictionary<string, string> accountStates = new Dictionary<string, string>();
        private CancellationTokenSource batchCancellation;
        /// <summary>
        /// UTC time when the query button may be re-enabled after a 429; its default value lies in
        /// the past, so there is no initial wait.
        /// </summary>
        private DateTime retryAt;
        /// <summary>
        /// Async tick handlers can re-enter while an await is pending, so this flag stops
        /// overlapping identity renewals.
        /// </summary>
        private bool renewing;
        private readonly System.Windows.Forms.Timer identityRenewal = new System.Windows.Forms.Timer { Interval = 30000 };
        private readonly System.Windows.Forms.Timer cooldown = new System.Windows.Forms.Timer { Interval = 500 };
        private static bool LocalPreview { get { return false; } }

        /// <summary>
        /// Builds one client and returns a factory that always returns that same instance, so every
        /// apiFactory() call in the view shares it.
        /// </summary>
        internal static Func<QianchuanOfficialApi> DefaultApiFactory()
        {
            var login = new LicenseActivationClient(Application.ProductVersion);
            var identity = new LoginQianchuanIdentityProvider(
                async cancellation =>
                {
                    var result = await login.GetQianchuanReadIdentityAsync(cancellation).ConfigureAwait(false);
                    OfficialIdentityDiagnostics.Record("read-token", result.StatusCode, result.ErrorCode, result.Success);
                    if (!result.Success)
                    {
                        var code = result.ErrorCode;
                        // Status 0 with a transient failure means no HTTP answer arrived, so the
                        // code becomes IDENTITY_UNAVAILABLE with a 30 second retry hint.
                        if (result.StatusCode == 0 && result.IsTransient) code = "IDENTITY_UNAVAILABLE";
                        // Mapped to status 401 so callers treat it like any other authentication
                        // failure and reset the batch.
                        if (result.RequiresAuthentication && result.StatusCode == 0) throw new OfficialApiException("LOGIN_REQUIRED", 401, 0);
                        throw new OfficialApiException(code, result.StatusCode, 30);
                    }
                    // A parse failure surfaces as OfficialApiException, the type every caller in
                    // this view catches specifically.
                    try { return OfficialJson.Parse(result.Json); }
                    catch { throw new OfficialApiException("INVALID_RESPONSE", 0, 0); }
                },
                () => DorberelRuntimeAuthorization.ShopAuthorizationIdentity,
                null
            );
            var api = new QianchuanOfficialApi(identity, new Uri(OfficialApiFeature.ProductionEndpoint));
            return () => api;
        }

        /// <summary>
        /// The free-text field is hidden, so account.Text is only set through the drop-down, and
        /// querying waits until LoadAccountsAsync enables the button.
        /// </summary>
        internal QianchuanOfficialApiView() : this(DefaultApiFactory())
        {
            if (!LocalPreview)
            {
                account.Text = "";
                account.Visible = false;
                query.Enabled = false;
            }
        }

        internal QianchuanOfficialApiView(Func<QianchuanOfficialApi> apiFactory)
        {
            this.apiFactory = apiFactory;
            AutoScaleMode = AutoScaleMode.None;
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(245, 247, 251);
            Padding = new Padding(24);
            Font = new Font("Microsoft YaHei UI", 10);
            // Dates are taken at UTC+8; if that date is the 10th, the range runs from the 3rd to
            // the 9th, ending yesterday.
            start.Value = DateTime.UtcNow.AddHours(8).Date.AddDays(-7);
            end.Value = DateTime.UtcNow.AddHours(8).Date.AddDays(-1);
            // Rows 0 to 5 size to content; the daily grid gets 55 percent, the caption row sizes
            // to content, and the plans grid gets 45 percent.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9 };
            for (var i = 0; i < 6; i++) layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            layout.Controls.Add(new Label { AutoSize = true, Padding = new Padding(0, 0, 0, 6), Text = "千川账户（官方 API）", Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 21, FontStyle.Bold) }, 0, 0);
            var note = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            note.Controls.Add(new Label { AutoSize = true, Text = LocalPreview ? "本机内测 · 合成测试数据 · 只读查询 · 不代表真实账户" : "官方 API 内测 · 使用当前创爆登录账号 · 只读查询", ForeColor = Color.FromArgb(168, 102, 17) });
            note.Controls.Add(refreshAccounts); note.Controls.Add(authorize); note.Controls.Add(authorizationDone);
            layout.Controls.Add(note, 0, 1);
            var controls = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            controls.Controls.Add(new Label { Text = "广告主", AutoSize = true, Margin = new Padding(0, 7, 8, 0) }); controls.Controls.Add(account);
            accounts.Visible = !LocalPreview;
            controls.Controls.Add(accounts); controls.Controls.Add(start);
            controls.Controls.Add(new Label { Text = "至", AutoSize = true, Margin = new Padding(4, 7, 4, 0) }); controls.Controls.Add(end); controls.Controls.Add(query);
            layout.Controls.Add(controls, 0, 2);
            status.AutoSize = true; balance.AutoSize = true;
            layout.Controls.Add(status, 0, 3); layout.Controls.Add(balance, 0, 4);
            layout.Controls.Add(new Label { AutoSize = true, Padding = new Padding(0, 2, 0, 4), Text = "数据范围：商品全域推广\n不代表账户全部消耗；ROI 使用平台每日值，不求和或平均。", Dock = DockStyle.Fill }, 0, 5);
            layout.Controls.Add(daily, 0, 6);
            layout.Controls.Add(new Label { AutoSize = true, Padding = new Padding(0, 2, 0, 4), Text = "当前仅显示全域推广计划，标准计划和乘方计划暂未接入\n计划含全域商品/直播；计划合计不等同商品日报。全部时间：北京时间。\n日预算、消耗和成交金额暂不展示，待完成后台金额核对。", Dock = DockStyle.Fill }, 0, 7);
            // 当前产品转化口径仅展示 ROI；完整金额字段未通过复核前隐藏，避免误导。
            for (var i = 3; i <= 5; i++) plans.Columns[i].Visible = false;
            layout.Controls.Add(plans, 0, 8);
            Controls.Add(layout);
            // ClearData sets the pending balance text and a default status, which the next line
            // then replaces.
            ClearData();
            status.Text = "选择账户与日期后查询。接口：" + OfficialApiFeature.ProductionEndpoint;
            accounts.FormattingEnabled = true;
            // Appends the state text to each id in the list; accounts.Refresh() elsewhere forces
            // this to rerun after a state changes.
            accounts.Format += (sender, e) =>
            { var name = Convert.ToString(e.ListItem); string api; if (accountStates.TryGetValue(name, out api)) e.Value = name + " · " + api; };
            // Setting account.Text fires TextChanged, which clears the grids first; cached data
            // for the new id is then rendered again.
            accounts.SelectedIndexChanged += (_, __) =>
            { account.Text = Convert.ToString(accounts.SelectedItem); Dictionary<string, object> cached; if (loadedAccounts.TryGetValue(account.Text, out cached)) RenderOverview(cached); };
            authorizationDone.Click += async (_, __) => await LoadAccountsAsync();
            refreshAccounts.Click += async (_, __) => await LoadAccountsAsync();
            // The flag is set before the await, so later visibility changes never start a second
            // automatic load.
            VisibleChanged += async (_, __) => { if (Visible && !LocalPreview && !accountsInitialized) { accountsInitialized = true; await LoadAccountsAsync(); } };
            // The flow gets a ticket from the API and opens its URI in the default browser through
            // shell execute.
            var authorization = new QianchuanAuthorizationFlow(c => apiFactory().GetAuthorizationTicketAsync(c), uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }));
            authorize.Click += async (_, __) =>
            {
                if (DateTime.UtcNow < ticketRetryAt) { status.Text = "数据更新中"; return; }
                authorize.Enabled = false; authorizationPoll.Stop();
                // The snapshot is taken before the browser opens, so any id that appears later
                // counts as newly authorized.
                authorizationBaseline = string.Join(",", accounts.Items.Cast<string>().OrderBy(x => x));
                try
                {
                    var ticket = await authorization.StartAsync(lifetime.Token);
                    if (!IsDisposed && ticket != null)
                    {
                        status.Text = "等待授权完成…请在系统浏览器完成授权。";
                        // Polling runs until the ticket's expiry time.
                        authorizationUntil = ticket.ExpiresAt;
                        authorizationPoll.Start();
                    }
                }
                catch (OperationCanceledException) { }
                catch (OfficialApiException exception) { if (!IsDisposed) { status.Text = exception.ChineseMessage; if (exception.Status == 429) ticketRetryAt = DateTime.UtcNow.AddSeconds(Math.Max(1, exception.RetrySeconds)); } }
                catch { if (!IsDisposed) status.Text = "无法打开授权页面，请稍后重试。"; }
                finally { if (!IsDisposed) authorize.Enabled = true; }
            };
            // Once the ticket has expired the poll stops; otherwise it reloads accounts unless a
            // load is already running.
            authorizationPoll.Tick += async (_, __) => { if (DateTime.UtcNow >= authorizationUntil) { authorizationPoll.Stop(); status.Text = "授权等待已结束，可点击刷新账户查看结果或重新授权。"; return; } if (!loadingAccounts) await LoadAccountsAsync(); };
            query.Click += async (_, __) => await RefreshAsync();
            // Renewal is skipped while hidden, already renewing or loading accounts; any failure
            // drops cached results and shows the message.
            identityRenewal.Tick += async (_, __) =>
            { if (!Visible || renewing || loadingAccounts || IsDisposed) return; renewing = true; try { await apiFactory().MaintainIdentityAsync(lifetime.Token); } catch (OperationCanceledException) { } catch (OfficialApiException exception) { if (!IsDisposed) { ResetBatch(); status.Text = exception.ChineseMessage; if (exception.Code == "FEATURE_IN_BETA" && BetaAvailabilityChanged != null) BetaAvailabilityChanged(false); } } catch { if (!IsDisposed) { ResetBatch(); status.Text = "功能内测中，请稍后重试。"; } } finally { renewing = false; } };
            if (!LocalPreview) identityRenewal.Start();
            account.TextChanged += (_, __) => { ClearData(); };
            // Cached results belong to the old date range, so a date change cancels the batch and
            // clears them; a new batch starts only on the next account load.
            start.ValueChanged += (_, __) => ResetBatch(); end.ValueChanged += (_, __) => ResetBatch();
            // Shows whole seconds rounded up, so 2.3 seconds left reads as 3.
            cooldown.Tick += (_, __) => { if (DateTime.UtcNow >= retryAt) { cooldown.Stop(); query.Enabled = true; query.Text = "查询总览"; } else query.Text = "等待 " + Math.Ceiling((retryAt - DateTime.UtcNow).TotalSeconds) + " 秒"; };
        }

        /// <summary>
        /// Fetches the account list, keeps unique ids of 6 to 32 digits, restores the previous
        /// selection or picks the first, and starts a batch read unless authorization polling is
        /// still running.
        /// </summary>
        internal async Task LoadAccountsAsync()
        {
            if (loadingAccounts || queryRunning || IsDisposed) return;
            loadingAccounts = true;
            refreshAccounts.Enabled = false;
            query.Enabled = false;
            try
            {
                var api = apiFactory();
                var result = await api.AccountsAsync(lifetime.Token);
                if (IsDisposed) return;
                // Captured before the list is rebuilt so the same account can be selected again
                // afterwards.
                var selected = account.Text;
                ResetBatch();
                accounts.Items.Clear();
                foreach (var row in OfficialJson.Rows(result, "accounts"))
                {
                    var value = OfficialJson.Text(row, "advertiser_id");
                    // An id such as 123456 passes; 12345 or one containing letters is dropped, and
                    // so is a repeat of an id already listed.
                    if (Regex.IsMatch(value, "^\\d{6,32}$") && !accounts.Items.Contains(value)) accounts.Items.Add(value);
                }
                if (accounts.Items.Count == 0)
                {
                    account.Text = "";
                    status.Text = authorizationPoll.Enabled ? "等待授权完成…尚未发现授权账户。" : "未授权千川账户，请点击“授权千川账户”完成授权。";
                }
                else
                {
                    accounts.SelectedIndex = accounts.Items.Contains(selected) ? accounts.Items.IndexOf(selected) : 0;
                    status.Text = authorizationPoll.Enabled ? "等待授权完成…尚未发现新增账户。" : "账户列表已刷新，请选择账户查询。";
                    // An empty baseline splits into one empty entry, so after authorizing the
                    // first account any id counts as new and polling stops.
                    if (authorizationPoll.Enabled && accounts.Items.Cast<string>().Any(id => !authorizationBaseline.Split(',').Contains(id))) { authorizationPoll.Stop(); status.Text = "授权成功，账户列表已刷新。"; }
                }
                if (BetaAvailabilityChanged != null) BetaAvailabilityChanged(true);
                // While polling, a reload does not start a batch; when the line above stops
                // polling, this same call starts it.
                if (!LocalPreview && !authorizationPoll.Enabled) StartAccountBatch();
            }
            catch (OperationCanceledException) { }
            catch (OfficialApiException exception)
            {
                // On an API error the list and cache are emptied and polling stops, so the user
                // must refresh or authorize again.
                if (IsDisposed) return;
                ResetBatch();
                accounts.Items.Clear();
                account.Text = "";
                status.Text = exception.ChineseMessage;
                if (exception.Code == "FEATURE_IN_BETA" && BetaAvailabilityChanged != null) BetaAvailabilityChanged(false);
                authorizationPoll.Stop();
            }
            catch { if (!IsDisposed) { ResetBatch(); accounts.Items.Clear(); account.Text = ""; status.Text = "功能内测中，请稍后重试。"; authorizationPoll.Stop(); } }
            finally { loadingAccounts = false; if (!IsDisposed) { refreshAccounts.Enabled = true; query.Enabled = accounts.Items.Count > 0 && DateTime.UtcNow >= retryAt; } }
        }

        /// <summary>
        /// These codes mean the data is still being prepared or throttled, not that the read
        /// failed.
        /// </summary>
        internal static bool IsQueuedCode(string code) { return code == "PLATFORM_40100" || code == "40100" || code == "RATE_LIMITED" || code == "QUEUED" || code == "LOADING"; }
        /// <summary>
        /// A response whose error rows carry a queued code keeps the account in the queued state
        /// for a later batch pass.
        /// </summary>
        private static bool Queued(Dictionary<string, object> data) { return OfficialJson.Rows(data, "errors").Any(row => IsQueuedCode(OfficialJson.Text(row, "code"))); }
        /// <summary>
        /// Fills the daily grid from report.daily, rebuilds plans from all cached accounts, and
        /// writes a status line with the fetch time at UTC+8, any per-section errors and a
        /// stale-cache marker.
        /// </summary>
        private void RenderOverview(Dictionary<string, object> data)
        {
            daily.Rows.Clear(); plans.Rows.Clear();
            var report = OfficialJson.Object(data, "report");
            foreach (var row in OfficialJson.Rows(report, "daily")) daily.Rows.Add(OfficialJson.Text(row, "date"), OfficialJson.Number(row, "spend", "N2"), OfficialJson.Number(row, "gmv", "N2"), OfficialJson.Number(row, "overall_payment_roi", "0.00"), OfficialJson.Number(row, "impressions", "N0"), OfficialJson.Number(row, "clicks", "N0"), OfficialJson.Number(row, "net_gmv", "N2"), OfficialJson.Number(row, "net_roi", "0.00"));
            RenderPlans();
            string generatedValue;
            { DateTimeOffset parsed; generatedValue = DateTimeOffset.TryParse(OfficialJson.Text(data, "fetched_at"), out parsed) ? parsed.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss") : "未知"; }
            var generated = generatedValue;
            // Sections map to plans, balance or, for anything else, daily; queued codes read as
            // queued, other codes are translated through an exception built only for its message.
            var errors = OfficialJson.Rows(data, "errors").Select(row => (OfficialJson.Text(row, "section") == "plans" ? "计划" : OfficialJson.Text(row, "section") == "balance" ? "余额" : "日报") + "：" + (IsQueuedCode(OfficialJson.Text(row, "code")) ? "排队加载中" : new OfficialApiException(OfficialJson.Text(row, "code"), 0, 30).ChineseMessage)).ToArray();
            status.Text = "更新时间：" + generated + " · 净成交采用1小时退款口径 · 缺失为 —，真实零保留\n" + (errors.Length > 0 ? string.Join("；", errors) : "读取完成 · 日报 " + daily.Rows.Count + " 天 · 计划 " + plans.Rows.Count + " 行（含待加载账户）") + (OfficialJson.Text(data, "stale") == "True" ? " · 旧缓存，非最新数据" : "");
        }
        private void RenderPlans()
        {
            plans.Rows.Clear();
            // The account column is added only while exactly 7 columns exist, so repeated calls
            // never add it twice.
            if (plans.Columns.Count == 7) plans.Columns.Add("account", "所属账户");
            foreach (var account in loadedAccounts)
                foreach (var row in OfficialJson.Rows(OfficialJson.Object(account.Value, "plans"), "plans"))
                    plans.Rows.Add(OfficialJson.Text(row, "plan_name"), OfficialJson.Text(row, "plan_id"), OfficialJson.Text(row, "status_name"), null, null, null, OfficialJson.Number(row, "roi", "0.00"), account.Key);
            // Each account not yet loaded gets a placeholder row showing its state, which is why
            // the status row count includes pending accounts.
            foreach (var state in accountStates.Where(x => x.Value != "已加载"))
                plans.Rows.Add(state.Value, null, state.Value, null, null, null, null, state.Key);
        }
        /// <summary>
        /// Cancels any earlier batch, snapshots ids and dates, marks every id queued, then makes up
        /// to 3 passes 30 seconds apart, reading each still-queued account one at a time with a
        /// pause between calls.
        /// </summary>
        private async void StartAccountBatch()
        {
            if (batchCancellation != null) batchCancellation.Cancel();
            batchCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var token = batchCancellation.Token;
            var queue = accounts.Items.Cast<string>().ToArray();
            var begin = start.Value.Date;
            var final = end.Value.Date;
            loadedAccounts.Clear(); accountStates.Clear();
            foreach (var id in queue) accountStates[id] = "排队加载中";
            RenderPlans(); accounts.Refresh();
            try
            {
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    // Cancellation during this delay throws OperationCanceledException and ends
                    // the batch quietly.
                    if (attempt > 0) await Task.Delay(30000, token);
                    foreach (var id in queue)
                    {
                        token.ThrowIfCancellationRequested();
                        // Accounts already loaded or failed with a final error are skipped on
                        // later passes.
                        if (accountStates[id] != "排队加载中") continue;
                        var wait = 1.2;
                        try
                        {
                            var data = await apiFactory().ReadAsync(id, begin, final, token);
                            // Checked after the await so a cancelled batch cannot write into
                            // dictionaries that a newer batch or a reset now owns.
                            token.ThrowIfCancellationRequested();
                            loadedAccounts[id] = data;
                            accountStates[id] = Queued(data) ? "排队加载中" : "已加载";
                            // The selected account gets the full overview; any other account only
                            // refreshes the plan grid.
                            if (account.Text == id) RenderOverview(data); else RenderPlans();
                        }
                        catch (OfficialApiException exception)
                        {
                            token.ThrowIfCancellationRequested();
                            // Throttled or queued accounts are retried in the next pass; any other
                            // error becomes that account's final state.
                            if (exception.Status == 429 || IsQueuedCode(exception.Code)) accountStates[id] = "排队加载中";
                            else { accountStates[id] = exception.ChineseMessage; if (account.Text == id) status.Text = exception.ChineseMessage; }
                            // Authentication and beta errors stop the whole batch, since other
                            // accounts would fail the same way.
                            if (exception.Status == 401 || exception.Status == 403 || exception.Code == "FEATURE_IN_BETA") { ResetBatch(); status.Text = exception.ChineseMessage; if (exception.Code == "FEATURE_IN_BETA" && BetaAvailabilityChanged != null) BetaAvailabilityChanged(false); return; }
                            RenderPlans();
                            // A 429 stretches the pause to the retry hint: 5 gives 5 seconds, 0
                            // keeps 1.2 seconds.
                            if (exception.Status == 429) wait = Math.Max(1.2, exception.RetrySeconds);
                        }
                        accounts.Refresh();
                        await Task.Delay(TimeSpan.FromSeconds(wait), token);
                    }
                    // Ends early once nothing is queued; accounts still queued after the third
                    // pass keep that state.
                    if (!accountStates.Values.Contains("排队加载中")) break;
                }
            }
            catch (OperationCanceledException) { }
            catch { if (!IsDisposed) status.Text = "部分账户暂未完成读取，请稍后刷新。"; }
        }

        /// <summary>
        /// The column name and header are both set to each given text.
        /// </summary>
        private static DataGridView Grid(params string[] names)
        {
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
            grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(232, 239, 250); grid.ColumnHeadersHeight = 38;
            grid.DefaultCellStyle.Padding = new Padding(4); grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            foreach (var name in names) grid.Columns.Add(name, name);
            return grid;
        }

        /// <summary>
        /// Cancels the running batch and empties caches and grids; it does not start a new batch.
        /// </summary>
        private void ResetBatch()
        {
            if (batchCancellation != null) batchCancellation.Cancel();
            loadedAccounts.Clear(); accountStates.Clear(); ClearData();
        }

        private void ClearData()
        {
            daily.Rows.Clear(); plans.Rows.Clear(); balance.Text = BalancePendingText;
            status.Text = "查询条件已更新，请点击查询总览。";
        }

        /// <summary>
        /// Reads the selected account for the chosen dates and stores the result in the same caches
        /// the batch uses, so the plan grid shows it alongside batch results.
        /// </summary>
        internal async Task RefreshAsync()
        {
            // query.Enabled doubles as the guard: it is false during account loads, cooldowns and
            // running queries.
            if (!query.Enabled || IsDisposed) return;
            queryRunning = true;
            query.Enabled = false;
            accounts.Enabled = account.Enabled = start.Enabled = end.Enabled = false;
            ClearData();
            status.Text = "正在获取身份并读取账户总览…";
            try
            {
                var api = apiFactory();
                var data = await api.ReadAsync(account.Text.Trim(), start.Value.Date, end.Value.Date, lifetime.Token);
                if (IsDisposed) return;
                if (BetaAvailabilityChanged != null) BetaAvailabilityChanged(true);
                loadedAccounts[account.Text] = data;
                accountStates[account.Text] = Queued(data) ? "排队加载中" : "已加载";
                RenderOverview(data);
            }
            catch (OperationCanceledException) { }
            catch (OfficialApiException exception)
            {
                if (IsDisposed) return;
                // Authentication or beta errors drop all cached results.
                if (exception.Status == 401 || exception.Status == 403 || exception.Code == "FEATURE_IN_BETA") ResetBatch();
                if (exception.Status == 429 || IsQueuedCode(exception.Code))
                {
                    accountStates[account.Text] = "排队加载中"; RenderPlans();
                }
                status.Text = exception.ChineseMessage;
                if (exception.Code == "FEATURE_IN_BETA" && BetaAvailabilityChanged != null) BetaAvailabilityChanged(false);
                // A 429 starts the cooldown timer, keeping the button disabled for at least 1
                // second until retryAt passes.
                if (exception.Status == 429 && exception.Code != "FEATURE_IN_BETA") { retryAt = DateTime.UtcNow.AddSeconds(Math.Max(1, exception.RetrySeconds)); cooldown.Start(); }
            }
            catch (Exception)
            {
                if (!IsDisposed) status.Text = "页面暂时无法读取数据，请稍后重试。";
            }
            finally
            {
                queryRunning = false;
                if (!IsDisposed)
                {
                    accounts.Enabled = account.Enabled = start.Enabled = end.Enabled = true;
                    // During a cooldown the button stays disabled; the cooldown tick re-enables
                    // it.
                    query.Enabled = DateTime.UtcNow >= retryAt;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Cancelling first ends pending awaits, whose handlers then see IsDisposed and skip UI
            // updates; the timers are disposed so no tick fires afterwards.
            if (disposing) { lifetime.Cancel(); if (batchCancellation != null) batchCancellation.Cancel(); cooldown.Dispose(); identityRenewal.Dispose(); authorizationPoll.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
