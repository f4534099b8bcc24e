using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    // The workspace's field block, platform addresses and constructor (lost in the recovered
    // source; written from the fields' uses in the other pieces).
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        private const string SelectionProductListUrl = "https://compass.jinritemai.com/shop/chance/product-rank";
        private const string BuyinWorkspaceUrl = "https://buyin.jinritemai.com/";
        private const string AllianceSelectionUrl = "https://buyin.jinritemai.com/dashboard/merch-picking-library";
        private const string DouyinWebUrl = "https://www.douyin.com/";
        private const string DedicatedLoginUrl = "https://fxg.jinritemai.com/login/common";
        private const string AllianceSecuritySetupUrl = "https://buyin.jinritemai.com/dashboard";
        private const string AllianceLoginNotice = "请在下方登录精选联盟达人账号，登录后将自动查询。\r\n请勿频繁点击，以免触发账号风控或封控。";
        private const double SelectionBrowserZoomFactor = 0.9;
        private const double DefaultTargetSelectionRetryDelay = 1.0;
        // Keeps the login page's own window inside the view instead of a popup.
        private const string LoginDocumentStartScript = "(() => { try { window.open = function (url) { if (url) location.href = url; return window; }; } catch (e) {} })();";
        // Forwards what the data assistant extension posts on the page to the host.
        private const string SelectionExtensionCaptureBridgeScript = "(() => { if (window.__DORBEREL_CAPTURE_BRIDGE__) return; window.__DORBEREL_CAPTURE_BRIDGE__ = true; window.addEventListener('message', e => { const d = e && e.data; if (d && d.type === 'dorberel-selection-capture' && window.chrome && window.chrome.webview) window.chrome.webview.postMessage({ type: 'selectionCapture', payload: d.payload || null, endpoint: d.endpoint || '' }); }); })();";
        private const string AllianceLoginPresentationScript = "(() => { try { document.documentElement.style.zoom = '0.9'; } catch (e) {} })();";

        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly string userDataFolder;
        private readonly string loginStateFile;
        private readonly SelectionExtensionManager extensionManager;
        private readonly SelectionLibraryRepository selectionLibrary;
        internal readonly List<SelectionCaptureItem> capturedItems = new List<SelectionCaptureItem>();
        private readonly Dictionary<string, Tuple<DateTime, Dictionary<string, object>>> allianceMappingCache = new Dictionary<string, Tuple<DateTime, Dictionary<string, object>>>(StringComparer.Ordinal);
        private readonly List<Button> platformNavigationButtons = new List<Button>();
        private readonly System.Windows.Forms.Timer loginRecognitionTimer = new System.Windows.Forms.Timer { Interval = 1500 };
        private readonly List<SelectionIdleBrowserActivity> idleBrowserActivities = new List<SelectionIdleBrowserActivity>();
        private readonly SelectionIdlePolicy idlePolicy = new SelectionIdlePolicy();
        private readonly Stack<string> navigationHistory = new Stack<string>();
        private readonly Dictionary<string, SelectionCaptureItem> extensionItems = new Dictionary<string, SelectionCaptureItem>(StringComparer.OrdinalIgnoreCase);
        private readonly bool rememberedSelectionLogin;
        private bool selectionPageStarted;

        // Controls.
        private Label selectionSubtitleLabel;
        private Label browserStateLabel;
        private Button logoutShopButton;
        private RoundedButton navigationBackButton;
        private BrowserPageView browser;
        private BrowserPageView detailBrowser;
        private BrowserPageView assistantBrowser;
        private Label selectionLoading;

        // Browser and login state.
        private SelectionExtensionLoadResult extensionLoadResult;
        private bool browserReady, detailBrowserReady, selectionResumeAssistant = true, selectionUsesSharedUi, selectionUsesShared;
        private bool dedicatedLoginPending, dedicatedLoginCompleted, loginGateLocked, platformBrowserRequested;
        private bool loginRecognitionInProgress, logoutInProgress, clearingSelectionSession, selectionLogoutBlocked;
        private bool browserNavigationInProgress, backNavigationPending, compassDetailOverlayVisible;
        private int browserNavigationGeneration, insightOpenGeneration;
        private long mappingDocumentGeneration;
        private string backNavigationTarget = string.Empty, selectionCookieStatus = string.Empty;
        private DateTime loginRecognitionStartedUtc = DateTime.MinValue;
        private SelectionLogoutJournal selectionLogoutRecord;
        private Task selectionCleanupTask;

        // Data assistant.
        private bool assistantReady, assistantCaptureBusy, assistantRangeAllResults = true, assistantAutoPaging, assistantDeduplicate = true, assistantMappingBusy;
        private string activeAssistantMode = "竞品采集", assistantStatus = "●  等待识别当前页面", assistantPlaceholder = string.Empty;
        private int assistantMappingIntervalSeconds = 8, assistantMappingCompleted, assistantMappingTotal, assistantMappingFailed;
        private CancellationTokenSource captureCancellation, mappingCancellation;
        private SelectionCaptureSnapshot lastSnapshot;
        private bool extensionCaptureObserved;
        private string lastExtensionEndpoint = string.Empty;
        private double targetSelectionRetryDelayForTest = DefaultTargetSelectionRetryDelay;

        // Platform diagnostics (read only).
        private bool quotaDiagnosticObserved;
        private string quotaDiagnosticRemaining = "等待接口", quotaDiagnosticViewable = "等待接口", quotaDiagnosticHttp = "未捕获",
            quotaDiagnosticObservedAt = "-", quotaDiagnosticServerTime = "-", quotaDiagnosticMessage = "尚未捕获额度响应",
            detailDiagnosticEndpoint = string.Empty, detailDiagnosticHttp = "未捕获", detailDiagnosticObservedAt = "-";

        // Alliance (精选联盟) mapping.
        private BrowserPageView allianceBrowser;
        private Form allianceLoginWindow;
        private Label allianceLoginStatus;
        private Task allianceBrowserInitialization;
        private TaskCompletionSource<string> allianceLoginCompletion, allianceLoginCheckingFor, allianceLoginScheduledFor;
        private CancellationTokenSource allianceLoginWaitCancellation;
        private bool allianceLoginCancelled, allianceLoginNeedsReload, allianceDisposing, allianceMappingBusy,
            allianceEnvironmentNeedsReload, allianceSecurityRecovering;
        private DateTime allianceLoginLoadingSinceUtc = DateTime.MinValue, allianceLastLoginCheckUtc = DateTime.MinValue,
            allianceNextQueryUtc = DateTime.MinValue, allianceVerifiedUtc = DateTime.MinValue;
        private string allianceSoftwareIdentity, allianceCooldownFile, allianceVerifiedAccount, allianceVerifiedCookies, allianceAccountKey;
        private AllianceSecurityRecovery allianceSecurityRecovery;
        private string mappingIdentityFingerprint, mappingScopeId = Guid.NewGuid().ToString("N"), mappingPresentationRequestId;
        private bool mappingPresentationShown;
        private CoreWebView2 mappingDispatcherCore;
        private long mappingDispatcherGeneration = -1;

        // The alliance login window only hides when closed by the user, so it can be shown again.
        private readonly FormClosingEventHandler allianceLoginWindowClosing;
        // The alliance browser stays on the platform's own hosts.
        private readonly EventHandler<CoreWebView2NavigationStartingEventArgs> allianceNavigationStarting;
        // Popups of the alliance page open in the same view.
        private readonly EventHandler<CoreWebView2NewWindowRequestedEventArgs> allianceNewWindowRequested;

        /// <summary>Links the page extracts for the one-cut downloader; the host fills in the counts.</summary>
        internal event EventHandler<SelectionVideoExtractionRequestEventArgs> SelectionVideoExtractionRequested;

        internal SelectionCenterWorkspace(string mainDataRoot)
        {
            string root = Path.Combine(mainDataRoot, "selection-center");
            userDataFolder = Path.Combine(root, "browser");
            loginStateFile = Path.Combine(root, "login-state.txt");
            extensionManager = new SelectionExtensionManager(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets"), mainDataRoot);
            selectionLibrary = new SelectionLibraryRepository(mainDataRoot);
            SelectionLogoutJournal journal = SelectionLogoutJournal.Read(loginStateFile);
            rememberedSelectionLogin = Directory.Exists(userDataFolder) && (journal == null || (!journal.Pending && journal.State != "logged-out"));
            allianceLoginWindowClosing = (sender, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing || allianceDisposing) return;
                e.Cancel = true;
                allianceLoginCancelled = true;
                allianceLoginWindow.Hide();
                FailAllianceLoginWait("已关闭精选联盟登录窗口，请重新点击映射数据。");
            };
            allianceNavigationStarting = (sender, e) =>
            {
                Uri target;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out target) || (target.Scheme != "https" && target.Scheme != "about")
                    || (target.Scheme == "https" && !target.Host.EndsWith("jinritemai.com", StringComparison.OrdinalIgnoreCase)
                        && !target.Host.EndsWith("douyin.com", StringComparison.OrdinalIgnoreCase)))
                {
                    e.Cancel = true;
                }
            };
            allianceNewWindowRequested = (sender, e) =>
            {
                e.Handled = true;
                if (allianceBrowser != null && allianceBrowser.CoreWebView2 != null) allianceBrowser.CoreWebView2.Navigate(e.Uri);
            };
            loginRecognitionTimer.Tick += LoginRecognitionTimerTick;
            Dock = DockStyle.Fill;
            BackColor = AppTheme.Bg;
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.Bg, Padding = new Padding(18, 8, 18, 14) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Control header = BuildHeader();
            layout.Controls.Add(header, 0, 0);
            layout.SetColumnSpan(header, 2);
            layout.Controls.Add(BuildBrowserCard(), 0, 1);
            // The data assistant (BuildAssistantHtml) is the side card; the selection UI's own web
            // page that BuildBrowserCard layers over the platform page is not shipped, so the
            // platform page shows in its place.
            Control assistantCard = BuildAssistantCard();
            assistantCard.Margin = new Padding(12, 0, 0, 0);
            layout.Controls.Add(assistantCard, 1, 1);
            browser.BringToFront();
            selectionLoading = new Label { Dock = DockStyle.Fill, Visible = false, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, BackColor = System.Drawing.Color.White, ForeColor = System.Drawing.Color.FromArgb(101, 118, 147), Font = AppTheme.Font(11f, System.Drawing.FontStyle.Regular) };
            browser.Parent.Controls.Add(selectionLoading);
            Controls.Add(layout);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (DesignMode || selectionPageStarted) return;
            selectionPageStarted = true;
            StartSelectionPageAsync();
        }

        private async void StartSelectionPageAsync()
        {
            try
            {
                ShowSelectionLoading("正在打开选品中心…");
                Directory.CreateDirectory(userDataFolder);
                await ConfigureSelectionBrowserAsync(browser, true);
                await ConfigureSelectionBrowserAsync(detailBrowser, false);
            }
            catch (Exception ex)
            {
                browserStateLabel.Text = "●  浏览器加载失败";
                browserStateLabel.ForeColor = System.Drawing.Color.FromArgb(220, 76, 76);
                ShowSelectionLoading("内置浏览器初始化失败：" + ex.Message);
                return;
            }
            ResumeSelectionPageAsync();
        }
    }
}
