/*
 * Opens a separate WebView2 login window for the alliance site and works out when a signed-in
 * account is ready. EnsureAllianceBrowserAsync builds or reuses that window for each identity,
 * restores a saved query cooldown, sets up the browser profile, hooks navigation events and opens
 * the dashboard. Completed navigations and same-document source changes both lead to
 * CheckAllianceLoginAfterNavigationAsync. That method runs an "identity" script in the page and
 * settles the shared allianceLoginCompletion task with an account key, or with an exception when
 * the result is "limited". Checks are throttled, and a throttled call arranges one delayed retry
 * through ScheduleAllianceLoginCheck.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        /// <summary>
        /// A navigation that is cancelled reports OperationCanceled and is ignored. Only real load
        /// failures end the login wait.
        /// </summary>
        private async void OnAllianceNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                await CheckAllianceLoginAfterNavigationAsync();
            }
            else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                FailAllianceLoginWait("登录页面加载失败，请关闭后重新点击映射数据。");
            }
        }

        /// <summary>
        /// New documents are already handled by NavigationCompleted. Only same-document changes,
        /// such as history or fragment updates inside a single-page app, start a check here.
        /// </summary>
        private async void OnAllianceSourceChanged(object sender, CoreWebView2SourceChangedEventArgs e)
        {
            if (e.IsNewDocument)
            {
                return;
            }
            await CheckAllianceLoginAfterNavigationAsync();
        }

        private async Task EnsureAllianceBrowserAsync(string identity)
        {
            using (KeepSelectionPageAlive())
            {
                // If a live browser already exists for the same identity, it is reused unchanged.
                // That keeps its session and event wiring.
                if (allianceBrowser != null && !allianceBrowser.IsDisposed
                    && allianceSoftwareIdentity == identity)
                {
                    return;
                }
                // A different identity, or a browser left disposed, is torn down first so that the
                // old window and profile are not kept around.
                if (allianceBrowser != null || allianceSoftwareIdentity != identity)
                {
                    DisposeAllianceMapping();
                }
                allianceSoftwareIdentity = identity;
                string identityHash;
                // The folder name uses the first 24 hex characters (12 bytes) of the SHA-256 of
                // the identity. Each identity therefore gets its own profile folder beside
                // userDataFolder.
                using (var sha = SHA256.Create())
                {
                    identityHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity)))
                        .Replace("-", "").Substring(0, 24);
                }
                string dataFolder = Path.Combine(Path.GetDirectoryName(userDataFolder),
                    "selection-alliance-" + identityHash);
                Directory.CreateDirectory(dataFolder);
                allianceCooldownFile = Path.Combine(dataFolder, "query-cooldown.txt");
                DateTime storedCooldown;
                // A missing or unreadable cooldown file gives DateTime.MinValue, which means no
                // cooldown. RoundtripKind keeps the stored UTC marker or offset before the value
                // is converted to UTC.
                allianceNextQueryUtc = File.Exists(allianceCooldownFile)
                    && DateTime.TryParse(File.ReadAllText(allianceCooldownFile),
                        null, DateTimeStyles.RoundtripKind, out storedCooldown)
                    ? storedCooldown.ToUniversalTime() : DateTime.MinValue;
                Form form = new Form();
                form.Text = "精选联盟达人登录 · 映射数据";
                form.ClientSize = new Size(520, 650);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.Manual;
                form.ShowInTaskbar = false;
                allianceLoginWindow = form;
                BrowserPageView view = new BrowserPageView();
                view.Dock = DockStyle.Fill;
                allianceBrowser = view;
                Label label = new Label();
                label.Dock = DockStyle.Top;
                label.Height = 72;
                label.Padding = new Padding(10, 5, 10, 3);
                label.BackColor = Color.FromArgb(255, 247, 226);
                label.ForeColor = Color.FromArgb(110, 74, 16);
                label.Text = AllianceLoginNotice;
                label.Font = new Font("Microsoft YaHei UI", 9F);
                allianceLoginStatus = label;
                allianceLoginWindow.Controls.Add(allianceBrowser);
                allianceLoginWindow.Controls.Add(allianceLoginStatus);
                allianceLoginWindow.FormClosing += allianceLoginWindowClosing;
                // Reading Handle forces the form and the browser control to create their window
                // handles before WebView2 is initialized. The values read are thrown away.
                var handle = allianceLoginWindow.Handle;
                handle = allianceBrowser.Handle;
                try
                {
                    string profileName = ApplicationBrowserEnvironment.ProfileName("alliance", identity);
                    await ApplicationBrowserEnvironment.InitializeFeatureAsync(
                        allianceBrowser, profileName, dataFolder,
                        ControlConsoleOptions.Current.SharedSelectionPages, null);
                    if (ControlConsoleOptions.Current.SharedSelectionPages)
                    {
                        allianceLoginStatus.Text = "精选联盟：" + await ApplicationBrowserEnvironment.ImportCookiesOnceAsync(
                            allianceBrowser, dataFolder, profileName, false);
                    }
                    ObserveSelectionProcess(allianceBrowser);
                }
                catch
                {
                    DisposeAllianceMapping();
                    throw;
                }
                RegisterSelectionIdleBrowser(allianceBrowser);
                allianceBrowser.CoreWebView2.NavigationStarting += allianceNavigationStarting;
                // The presentation script is registered before the first navigation, so it runs on
                // the dashboard page and on every later document.
                await allianceBrowser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    AllianceLoginPresentationScript);
                allianceBrowser.CoreWebView2.NavigationCompleted += OnAllianceNavigationCompleted;
                allianceBrowser.CoreWebView2.SourceChanged += OnAllianceSourceChanged;
                allianceBrowser.CoreWebView2.NewWindowRequested += allianceNewWindowRequested;
                await NavigateAlliancePageAsync("https://buyin.jinritemai.com/dashboard");
            }
        }

        /// <summary>
        /// Attaches a waiter for a single navigation only, then awaits it through
        /// AwaitAllianceBrowserAsync. If the navigation is cancelled, the waiter stays pending.
        /// </summary>
        private async Task NavigateAlliancePageAsync(string url)
        {
            var waiter = new AllianceNavigationWaiter();
            CoreWebView2 core = allianceBrowser.CoreWebView2;
            waiter.ready = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = waiter.OnNavigationCompleted;
            core.NavigationCompleted += handler;
            try
            {
                core.Navigate(url);
                await AwaitAllianceBrowserAsync(waiter.ready.Task);
            }
            finally
            {
                // The temporary handler is always removed, even on failure. An error while
                // removing it is logged rather than hiding the original outcome.
                try
                {
                    core.NavigationCompleted -= handler;
                }
                catch (Exception ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,
                        "SelectionAllianceMapping.cs:269 SelectionCenterWorkspace.NavigateAlliancePageAsync", null);
                }
            }
        }

        private async Task CheckAllianceLoginAfterNavigationAsync()
        {
            using (KeepSelectionPageAlive())
            {
                TaskCompletionSource<string> pending = allianceLoginCompletion;
                WebView2 web = allianceBrowser;
                // Does nothing unless a login wait is pending and not finished, and the browser is
                // still alive and not being cancelled or disposed.
                if (pending == null || pending.Task.IsCompleted || allianceLoginCancelled
                    || allianceDisposing || web == null || web.IsDisposed)
                {
                    return;
                }
                CoreWebView2 core = web.CoreWebView2;
                Uri source;
                // Only https pages on the alliance host outside the login path are checked. The
                // identity script is pointless while the user is still on the login form.
                if (core == null
                    || !Uri.TryCreate(core.Source, UriKind.Absolute, out source)
                    || source.Scheme != "https" || source.Host != "buyin.jinritemai.com"
                    || source.AbsolutePath.StartsWith("/mpa/account/login", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // Throttles checks: at most one runs per pending wait, and they are at least 5
                // seconds apart. For example, with the last check at t=0 and an event at t=3 s,
                // one retry is scheduled for about t=8 s. Further events within that window
                // schedule nothing more.
                if (allianceLoginCheckingFor == pending
                    || DateTime.UtcNow - allianceLastLoginCheckUtc < TimeSpan.FromSeconds(5))
                {
                    if (allianceLoginScheduledFor != pending)
                    {
                        allianceLoginScheduledFor = pending;
                        ScheduleAllianceLoginCheck(web, pending);
                    }
                    return;
                }
                // These markers are set before the await, so navigation events that arrive while
                // the script runs fall into the throttle branch and do not start a second check.
                allianceLoginCheckingFor = pending;
                allianceLastLoginCheckUtc = DateTime.UtcNow;
                try
                {
                    CancellationToken cancellationToken = allianceLoginWaitCancellation == null
                        ? CancellationToken.None : allianceLoginWaitCancellation.Token;
                    Dictionary<string, object> result = await AllianceScriptAsync(
                        new Dictionary<string, object>
                        {
                            { "command", "identity" }
                        }, cancellationToken);
                    // State may have changed during the await. A replaced browser, a new wait or a
                    // cancellation makes this result stale, and it is dropped.
                    if (!ReferenceEquals(allianceBrowser, web)
                        || !ReferenceEquals(allianceLoginCompletion, pending)
                        || pending.Task.IsCompleted || allianceLoginCancelled)
                    {
                        return;
                    }
                    string status = DictionaryString(result, "status");
                    if (status == "ok")
                    {
                        allianceLoginWindow.Hide();
                        pending.TrySetResult(DictionaryString(result, "accountKey"));
                    }
                    else
                    {
                        // A "limited" status sets a 900-second (15-minute) cooldown and fails the
                        // wait. Any other non-ok status leaves the wait pending and only shows the
                        // message.
                        if (status == "limited")
                        {
                            SetAllianceCooldown(900);
                            pending.TrySetException(new InvalidOperationException(DictionaryString(result, "message")));
                        }
                        allianceLoginStatus.Text = DictionaryString(result, "message")
                            + "\r\n需要登录精选联盟达人账号才能查询。请勿频繁点击，以免触发账号风控或封控。";
                    }
                }
                catch (OperationCanceledException ex)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,
                        "SelectionAllianceMapping.cs:368 SelectionCenterWorkspace.CheckAllianceLoginAfterNavigationAsync", null);
                }
                catch (Exception ex)
                {
                    if (ReferenceEquals(allianceBrowser, web)
                        && ReferenceEquals(allianceLoginCompletion, pending)
                        && !pending.Task.IsCompleted
                        && allianceLoginStatus != null
                        && !allianceLoginStatus.IsDisposed)
                    {
                        allianceLoginStatus.Text = ex.Message
                            + "\r\n需要登录精选联盟达人账号才能查询。请勿频繁点击，以免触发账号风控或封控。";
                    }
                }
                finally
                {
                    // The marker is cleared only if it still points to this wait, so the marker of
                    // a newer check is not wiped.
                    if (allianceLoginCheckingFor == pending)
                    {
                        allianceLoginCheckingFor = null;
                    }
                }
            }
        }

        /// <summary>
        /// Waits 5 seconds, then runs the check again if this scheduled retry is still the current
        /// one. Because the method is async void, any exception is logged here instead of escaping.
        /// </summary>
        private async void ScheduleAllianceLoginCheck(WebView2 web, TaskCompletionSource<string> pending)
        {
            try
            {
                await Task.Delay(5000);
                if (allianceLoginScheduledFor != pending)
                {
                    return;
                }
                // The marker is cleared before the check so that a throttled call made during it
                // can schedule a fresh retry.
                allianceLoginScheduledFor = null;
                if (!ReferenceEquals(allianceBrowser, web)
                    || !ReferenceEquals(allianceLoginCompletion, pending)
                    || pending.Task.IsCompleted || allianceLoginCancelled)
                {
                    return;
                }
                await CheckAllianceLoginAfterNavigationAsync();
            }
            catch (Exception ex)
            {
                BrowserStability.Log("alliance-login-redirect", ex);
            }
        }
    }
}
