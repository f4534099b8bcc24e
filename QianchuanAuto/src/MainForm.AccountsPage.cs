using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// 原版账户页: the accounts page's native screen, shown when its web page is missing. A shop bar
    /// over AccountsPageState's stores sends the commands the web page sends (add and sign in a
    /// shop, switch, remove, sync all or one), and the official-API view fills the rest.
    /// </summary>
    internal sealed class QianchuanAccountNativeScreen : Panel
    {
        private readonly Func<Dictionary<string, object>> stateProvider;
        private readonly Func<string, string, string, Task> commandHandler;
        private readonly Func<string, string, Task<HomeStoreRefreshResult>> syncCommandHandler;
        private readonly ListView storeList = new ListView { Dock = DockStyle.Top, Height = 150, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.FixedSingle };
        private readonly Label statusLabel = new Label { Dock = DockStyle.Top, Height = 28, ForeColor = AppTheme.Muted, TextAlign = ContentAlignment.MiddleLeft };
        private bool commandInProgress;

        internal QianchuanAccountNativeScreen(Func<Dictionary<string, object>> provideState, Func<string, string, string, Task> executeCommand,
            Func<string, string, Task<HomeStoreRefreshResult>> executeSync)
        {
            stateProvider = provideState;
            commandHandler = executeCommand;
            syncCommandHandler = executeSync;
            BackColor = AppTheme.Bg;
            Font = AppTheme.Font(9.5f);
            foreach (string column in new[] { "店铺", "登录状态", "广告主", "计划数" }) storeList.Columns.Add(column, column == "登录状态" ? 360 : 160);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, WrapContents = false, BackColor = AppTheme.Bg, Padding = new Padding(16, 0, 0, 0) };
            bar.Controls.Add(new Label { Text = "千川店铺", AutoSize = true, Font = AppTheme.WeightedFont(14f, FontWeight.SemiBold), ForeColor = AppTheme.Text, Margin = new Padding(0, 8, 16, 0) });
            AddCommand(bar, "添加千川账户", true, async key =>
            {
                // The login browser is attached before the sign-in's first wait, so it is shown at once.
                Task adding = commandHandler("addAccount", "", "");
                ReleaseLoginBrowser();
                RefreshStores();
                await adding;
                return string.Empty;
            });
            AddCommand(bar, "切换", false, async key => { await commandHandler("selectAccount", key, ""); return string.Empty; });
            AddCommand(bar, "移除", false, async key => { await commandHandler("removeAccount", key, ""); return string.Empty; });
            AddCommand(bar, "同步全部", false, key => SyncAsync("syncAll", key));
            AddCommand(bar, "同步当前", false, key => SyncAsync("syncAccount", key));
            Controls.Add(new QianchuanOfficialApiView());
            Controls.Add(statusLabel);
            Controls.Add(storeList);
            Controls.Add(bar);
            ParentChanged += delegate
            {
                var host = Parent as QianchuanAccountWebHost;
                if (host != null) host.LoginSurfaceUnavailable += ReleaseLoginBrowser;
            };
            VisibleChanged += delegate { if (Visible) RefreshStores(); };
        }

        private void AddCommand(FlowLayoutPanel bar, string text, bool primary, Func<string, Task<string>> run)
        {
            var button = new RoundedButton { Text = text, Width = Math.Max(72, 22 + text.Length * 16), Height = 34, Margin = new Padding(0, 6, 8, 0) };
            AppTheme.StyleButton(button, primary);
            button.Click += async delegate
            {
                // One command at a time, as the web host gates them; failures read "操作未完成" and the reason.
                if (commandInProgress) { statusLabel.Text = "另一个操作正在进行，请稍候。"; return; }
                commandInProgress = true;
                statusLabel.Text = "正在处理，请稍候…";
                try { statusLabel.Text = await run(SelectedKey()); }
                catch (Exception exception) { statusLabel.Text = "操作未完成：" + exception.Message; }
                finally { commandInProgress = false; RefreshStores(); }
            };
            bar.Controls.Add(button);
        }

        /// <summary>The sync's result message; a sync that returns nothing asks for a retry.</summary>
        private async Task<string> SyncAsync(string command, string key)
        {
            HomeStoreRefreshResult result = syncCommandHandler == null ? null : await syncCommandHandler(command, key);
            return result == null ? "同步未返回结果，请重试。" : result.Message;
        }

        /// <summary>The row the user picked, else the current account.</summary>
        private string SelectedKey()
        {
            return storeList.SelectedItems.Count == 1 ? (string)storeList.SelectedItems[0].Tag : (string)stateProvider()["selectedAccountKey"];
        }

        internal void RefreshStores()
        {
            Dictionary<string, object> state = stateProvider();
            string current = (string)state["selectedAccountKey"];
            storeList.BeginUpdate();
            storeList.Items.Clear();
            foreach (Dictionary<string, object> store in ((object[])state["stores"]).Cast<Dictionary<string, object>>())
            {
                string key = (string)store["key"], login = (string)store["loginState"];
                var row = new ListViewItem(new[] { (string)store["name"] + (key == current ? "（当前）" : ""),
                    (bool)store["loggedIn"] ? "已登录" : login == "" ? "未登录" : login, (string)store["advertiserId"], Convert.ToString(store["planCount"]) }) { Tag = key };
                storeList.Items.Add(row);
                row.Selected = key == current;
            }
            storeList.EndUpdate();
        }

        /// <summary>
        /// The host shows the login browser it holds only on its web page. Here the form goes back to
        /// a window of its own (DetachLoginBrowser restores its chrome); closing it hides it, as the
        /// web page's loginWizardClose does, so the shop's session page lives on.
        /// </summary>
        private void ReleaseLoginBrowser()
        {
            var host = Parent as QianchuanAccountWebHost;
            Form login = host == null ? null : host.Controls.OfType<Panel>().Where(panel => panel != this)
                .SelectMany(panel => panel.Controls.Cast<Control>()).SelectMany(canvas => canvas.Controls.OfType<Form>()).FirstOrDefault();
            if (login == null) return;
            host.DetachLoginBrowser();
            login.Size = new Size(1100, 760);
            login.StartPosition = FormStartPosition.CenterScreen;
            login.FormClosing += (sender, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; login.Hide(); } };
            login.Show(TopLevelControl as Form);
        }
    }
}
