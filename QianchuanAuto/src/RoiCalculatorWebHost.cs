using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace QianchuanAuto
{
    /// <summary>
    /// ROI calculator page (roi-calculator): the web calculator from assets/roi-calculator-web, with
    /// LegacyRoiSettlementForm as its native screen. The diagnostics center reads startupClock,
    /// webReady, bridgeReady, initializationFailed and showingLegacy by reflection.
    /// </summary>
    internal sealed class RoiCalculatorWebHost : Form
    {
        private const string TrustedHost = "roi-calculator.dorberel.local";
        private readonly LegacyRoiSettlementForm legacy;
        private readonly string userDataFolder;
        private readonly Stopwatch startupClock = new Stopwatch();
        private readonly Timer bridgeReadyTimer;
        private WebView2 webView;
        private bool initializationStarted;
        private bool initializationFailed;
        private bool webReady;
        private bool bridgeReady;
        private bool showingLegacy;

        internal RoiCalculatorWebHost(LegacyRoiSettlementForm legacyCalculator, string isolatedUserDataFolder)
        {
            if (legacyCalculator == null) throw new ArgumentNullException("legacyCalculator");
            if (string.IsNullOrWhiteSpace(isolatedUserDataFolder)) throw new ArgumentException("ROI WebView2 user-data directory is required.", "isolatedUserDataFolder");
            legacy = legacyCalculator;
            userDataFolder = isolatedUserDataFolder;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(246, 248, 252);
            FormBorderStyle = FormBorderStyle.None;
            TopLevel = false;
            Dock = DockStyle.Fill;
            legacy.TopLevel = false;
            legacy.FormBorderStyle = FormBorderStyle.None;
            legacy.Dock = DockStyle.Fill;
            legacy.Visible = false;
            Controls.Add(legacy);
            webView = new BrowserPageView { Dock = DockStyle.Fill, BackColor = BackColor, Visible = false };
            Controls.Add(webView);
            // Same 7000 ms limit as the other pages between navigation and the page's ready message.
            bridgeReadyTimer = new Timer { Interval = 7000 };
            bridgeReadyTimer.Tick += delegate
            {
                bridgeReadyTimer.Stop();
                if (!bridgeReady && !IsDisposed) FailToLegacy();
            };
        }

        /// <summary>
        /// The native calculator is always there to fall back on, so a failed read of the shared
        /// browser preferences need not stop this page (UiWorkspaceBrowser).
        /// </summary>
        internal bool PreferAvailableCalculator { get { return !legacy.IsDisposed; } }

        internal bool ShowingLegacy { get { return showingLegacy; } }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            EnsureInitializationStarted();
        }

        internal void ActivateForUser()
        {
            EnsureInitializationStarted();
            if (initializationFailed) ShowLegacy();
        }

        private void EnsureInitializationStarted()
        {
            if (initializationStarted || IsDisposed) return;
            initializationStarted = true;
            startupClock.Restart();
            InitializeWebAsync();
        }

        private async void InitializeWebAsync()
        {
            try
            {
                string webRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "roi-calculator-web");
                if (!File.Exists(Path.Combine(webRoot, "index.html"))) throw new FileNotFoundException("ROI 计算器页面资源不存在。", Path.Combine(webRoot, "index.html"));
                Directory.CreateDirectory(userDataFolder);
                await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder).ConfigureAwait(true);
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(TrustedHost, webRoot, CoreWebView2HostResourceAccessKind.DenyCors);
                webView.CoreWebView2.WebMessageReceived += WebMessageReceived;
                webView.CoreWebView2.NavigationCompleted += NavigationCompleted;
                webView.CoreWebView2.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                webView.CoreWebView2.ProcessFailed += delegate { FailToLegacy(); };
                webView.Source = new Uri("https://" + TrustedHost + "/index.html");
            }
            catch (Exception exception)
            {
                BrowserStability.Log("roi-calculator-init", exception);
                FailToLegacy();
            }
        }

        private void NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess) { FailToLegacy(); return; }
            webReady = true;
            if (bridgeReady) ShowWeb(); else bridgeReadyTimer.Start();
        }

        private void WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri source;
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out source) || source.Scheme != Uri.UriSchemeHttps
                || !string.Equals(source.Host, TrustedHost, StringComparison.OrdinalIgnoreCase)) return;
            Dictionary<string, object> message;
            try { message = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>; }
            catch { return; }
            object type;
            if (message == null || !message.TryGetValue("type", out type)) return;
            if (Equals(type, "ready"))
            {
                bridgeReady = true;
                bridgeReadyTimer.Stop();
                if (webReady) ShowWeb();
            }
            else if (Equals(type, "useLegacy")) ShowLegacy();
        }

        private void ShowWeb()
        {
            startupClock.Stop();
            showingLegacy = false;
            legacy.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
        }

        private void FailToLegacy()
        {
            initializationFailed = true;
            startupClock.Stop();
            ShowLegacy();
        }

        private void ShowLegacy()
        {
            if (IsDisposed) return;
            showingLegacy = true;
            bridgeReadyTimer.Stop();
            webView.Visible = false;
            legacy.Visible = true;
            legacy.BringToFront();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                bridgeReadyTimer.Stop();
                bridgeReadyTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
