/*
 * Hosts a local web account page inside an embedded WinForms form, connects it to C# state and
 * commands, and places a separate login form's WebView2 inside a clipped panel that follows
 * geometry reported by the web page. Initialization maps a local asset folder to a virtual HTTPS
 * host and loads the page. The web view is shown only after a successful navigation (webReady) and
 * a versioned "ready" message (bridgeReady) have both arrived. Any load failure, process crash or
 * 7-second bridge timeout switches to the legacy control instead. Incoming web messages are
 * filtered by source host, page path and protocol version, then routed to viewport, zoom or
 * command handlers; most commands run one at a time behind a single in-progress flag. Every 500 ms
 * the attached login form's platform WebView2 is probed with a script that sets the login stage,
 * focus rectangle and fit zoom, and a generation counter discards results from pages that were
 * replaced while the probe was running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed class QianchuanAccountWebHost : Form
    {
        // The probe classifies the official platform page (login, account
        // selection or workbench), measures the visible login panel and
        // reports the document size used to fit the page into the viewport.
        internal const string LoginPageProbeScript = @"(function(){
function visible(e){if(!e)return false;var s=getComputedStyle(e),r=e.getBoundingClientRect();return s.display!=='none'&&s.visibility!=='hidden'&&r.width>0&&r.height>0;}
function any(q){return Array.from(document.querySelectorAll(q)).some(visible);}
var text=(document.body&&document.body.innerText)||'', ready=document.readyState!=='loading'&&!!document.body&&(text.trim().length>0||any('canvas,img,iframe'));
var login=any('input[type=password],input[type=tel],input[autocomplete=username]')||
 (any('form,[class*=login],[class*=Login],[class*=qrcode],[class*=QrCode],iframe')&&/扫码登录|验证码登录|密码登录|登录巨量|手机登录|抖音扫码/.test(text));
var selector=location.hostname==='qianchuan.jinritemai.com'&&
 any('.account-selector,[class*=account-selector],[class*=advertiser-selector],[class*=account-list],[class*=account-infinite]')&&
 /选择.*账户|广告账户|投放账户/.test(text);
// The upgraded platform can finish login on an aggregate account dashboard.
// This is selection-surface evidence only, never proof of a bound advertiser.
var trustedWorkbench=location.protocol==='https:'&&(!location.port||location.port==='443')&&
 (location.hostname==='business.oceanengine.com'||location.hostname==='qianchuan.jinritemai.com')&&
 !/\/(login|auth|security|verify|passport|org-select)(\/|$)/i.test(location.pathname);
var workbench=!login&&trustedWorkbench&&/巨量千川/.test(text)&&/整体\s*[（(]不含标准[）)]/.test(text)&&
 /账户信息/.test(text)&&/总余额/.test(text)&&any('input[placeholder*=账户]')&&
 Array.from(document.querySelectorAll('tbody tr,[role=row]')).some(function(row){
  if(!visible(row))return false;
  var t=row.innerText||'';
  return /(?:^|\s)(?:账户\s*)?ID\s*[:：]\s*\d{6,32}(?=$|\s)/i.test(t)&&
   Array.from(row.querySelectorAll('a,button,[role=button]')).some(function(e){return visible(e)&&/^查看计划\s*$/.test((e.innerText||'').trim());});
 });
var focus=null;
if(login){var panel=Array.from(document.querySelectorAll('.loginEntryContainer,.account-center-sdk-container')).filter(visible)[0];
 if(panel){var r=panel.getBoundingClientRect();focus={x:r.left+scrollX,y:r.top+scrollY,width:r.width,height:r.height};}}
var doc=document.documentElement,body=document.body;
var contained=!focus||(focus.x>=-1&&focus.y>=-1&&focus.x+focus.width<=innerWidth+1&&focus.y+focus.height<=innerHeight+1);
return {ready:ready&&(login||selector||workbench)&&contained,stage:login?'login':workbench?'workbench':selector?'select':'unknown',focus:focus,viewportWidth:innerWidth,viewportHeight:innerHeight,
 width:Math.max(doc?doc.scrollWidth:0,body?body.scrollWidth:0),
 height:Math.max(640,focus?focus.y+focus.height+24:0)};
})()";


        /// <summary>
        /// Sent in every outgoing message. An incoming message whose version is missing (read as 0)
        /// or different is dropped.
        /// </summary>
        private const int ProtocolVersion = 1;
        /// <summary>
        /// Virtual host name that is mapped to the asset folder. Navigations and message sources
        /// must use HTTPS with this host to be accepted.
        /// </summary>
        private const string TrustedHost = "qianchuan-account.dorberel.local";
        private const string TrustedOrigin = "https://qianchuan-account.dorberel.local";
        /// <summary>
        /// The attached login form. Its original border style, minimum size and bounds are stored
        /// next to it so DetachLoginBrowser can restore them when the form becomes top-level again.
        /// </summary>
        private Form loginBrowser;
        private string loginBrowserId;
        private FormBorderStyle loginBrowserBorder;
        private Size loginBrowserMinimum;
        private Rectangle loginBrowserBounds;
        /// <summary>
        /// True from AttachLoginBrowser until the user hides the form or it is detached.
        /// LoginBrowserVisible, SetLoginBrowserViewport and the probe all require it.
        /// </summary>
        private bool loginBrowserRequested;
        /// <summary>
        /// Set around host-driven Show/Hide calls so LoginBrowserVisibilityChanged does not treat
        /// them as the user closing the login form.
        /// </summary>
        private bool changingLoginBrowserVisibility;
        /// <summary>
        /// The clip panel is positioned over the web view at the rectangle the page reports. The
        /// canvas inside it holds the non-top-level login form at the clip's size.
        /// </summary>
        private Panel loginBrowserClip;
        private Panel loginBrowserCanvas;
        private WebView2 loginPlatformView;
        private WebView2 loginCroppedView;
        private Point loginCropOffset;
        private double loginPreviousZoom = 1D;
        /// <summary>
        /// Incremented on every load start, source change and unhook. A probe that finishes under a
        /// different value knows its DOM result belongs to an older page. unchecked lets it wrap
        /// instead of throwing.
        /// </summary>
        private long loginPageGeneration;
        /// <summary>
        /// Zero means no navigation is being tracked, and then LoginPageCompleted accepts any
        /// completion from the platform view.
        /// </summary>
        private ulong loginNavigationId;
        private bool loginProbeBusy;
        private bool loginNavigating;
        /// <summary>
        /// While true, each ApplyLoginViewportZoom call refits the zoom to the viewport width. A
        /// zoom change from the user or a zoom command clears it, and a page load or the "fit"
        /// action sets it again.
        /// </summary>
        private bool loginAutoFit = true;
        private DateTime loginLoadingSince;
        /// <summary>
        /// Starting document size for a page load. The probe can only raise these values, and
        /// BeginLoginPageLoad resets them.
        /// </summary>
        private double loginDocumentWidth = 1280D;
        private double loginDocumentHeight = 640D;
        /// <summary>
        /// The last zoom this class asked for. LoginZoomChanged compares against it to tell its own
        /// changes from user changes.
        /// </summary>
        private double loginRequestedZoom = 1D;
        private RectangleF loginFocus;
        private bool loginCenterPending;
        private bool settingLoginZoom;
        /// <summary>
        /// The platform view's zoom-shortcut setting as it was before this class enabled it. It is
        /// captured once per hooked view and restored on unhook; null means it has not been
        /// captured yet.
        /// </summary>
        private bool? loginPreviousZoomControl;
        private Timer loginPresentationTimer;
        private Action loginPresentationRefresh;
        /// <summary>
        /// True only after the page reported acceptable geometry and the clip was shown. The probe
        /// clears the loading state only while it is true.
        /// </summary>
        private bool loginViewportReady;
        /// <summary>
        /// The last logged reason. A repeated identical reason is not written again, so the 500 ms
        /// probe does not flood the log.
        /// </summary>
        private string loginLastDiagnostic;
        private string loginPendingReason = "官方登录页面尚未完成加载";
        /// <summary>
        /// URL of the page that produced the last accepted probe. HasObservedQianchuanWorkbench
        /// requires the view's current URL to match it exactly.
        /// </summary>
        private string loginObservedPageUrl = "";
        /// <summary>
        /// Path of the web page currently loaded. Incoming messages are accepted only from this
        /// exact path.
        /// </summary>
        private string accountPagePath = "/index.html";
        private readonly Control legacyWorkspace;
        private readonly string userDataFolder;
        /// <summary>
        /// Called on the UI thread whenever state is pushed to the page. A null result is replaced
        /// by an empty dictionary.
        /// </summary>
        private readonly Func<Dictionary<string, object>> stateProvider;
        private readonly Func<string, string, string, Task> commandHandler;
        /// <summary>
        /// Optional handler for syncAll and syncAccount. When it is null, those commands report
        /// that the sync returned no result.
        /// </summary>
        private readonly Func<string, string, Task<HomeStoreRefreshResult>> syncCommandHandler;
        /// <summary>
        /// One shared serializer for all web messages, with raised length and nesting limits so
        /// large state dictionaries serialize without hitting the defaults.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer serializer;
        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        private readonly Button fallbackButton;
        private readonly Timer bridgeReadyTimer;
        /// <summary>
        /// Set once EnsureInitializationStarted begins the async setup. ReleaseWorkspaceView clears
        /// it so a restored view initializes again.
        /// </summary>
        private bool initializationStarted;
        private bool initializationFailed;
        private bool webReady;
        private bool bridgeReady;
        private bool showingLegacy;
        /// <summary>
        /// Guards against running two general commands at once. The login-close and login-quota
        /// commands are checked before this guard, so they bypass it.
        /// </summary>
        private bool commandInProgress;
        private UiPageLifetime uiLifetime;
        internal bool LoginPageLoading { get; private set; }
        internal string LoginPageError { get; private set; }
        internal string LoginPageStage { get; private set; }
        internal bool LoginBrowserVisible
        {
            // Needs a live form that is still requested. A hidden form that the user dismissed
            // reads as not visible even though it is still attached.
            get { return loginBrowser != null && !loginBrowser.IsDisposed && loginBrowserRequested; }
        }
        /// <summary>
        /// Re-parents the login form into this host, hooks its platform WebView2 and starts the 500
        /// ms presentation watchdog. Calling it again with the same form only updates the id, the
        /// refresh callback and possibly the hooked view.
        /// </summary>
        internal void AttachLoginBrowser(Form browser, string id, WebView2 platformView = null,
            Action refreshPresentation = null)
        {
            // Re-parenting happens only for a different form. DetachLoginBrowser first returns any
            // previous form to top-level with its saved border, size and bounds.
            if (!ReferenceEquals(loginBrowser, browser))
            {
                DetachLoginBrowser();
                loginBrowser = browser;
                loginBrowserId = id;
                loginBrowserBorder = browser.FormBorderStyle;
                loginBrowserMinimum = browser.MinimumSize;
                loginBrowserBounds = browser.Bounds;
                browser.Hide();
                browser.Owner = null;
                // The original C# form owns live business state. A neutral
                // child host keeps it alive and clips every package layout
                // coordinate; maximizing/resizing that package stays inside
                // this WebView instead of changing the outer login-wizard form.
                browser.TopLevel = false;
                // The login form's own toolbar is hidden because zoom and fit are driven by
                // loginWizardZoom messages from the web page instead.
                HideEmbeddedLoginToolbar(browser);
                browser.FormBorderStyle = FormBorderStyle.None;
                browser.MinimumSize = Size.Empty;
                // The clip stays hidden until SetLoginBrowserViewport receives valid geometry, so
                // no partial mixed surface is shown.
                loginBrowserClip = new Panel { BackColor = System.Drawing.Color.White,
                    Visible = false, AutoScroll = false };
                loginBrowserCanvas = new Panel { BackColor = System.Drawing.Color.White,
                    Location = Point.Empty };
                Controls.Add(loginBrowserClip);
                loginBrowserClip.Controls.Add(loginBrowserCanvas);
                loginBrowserCanvas.Controls.Add(browser);
                browser.Dock = DockStyle.None;
                // Used to notice when the login form hides itself while this host is visible,
                // which ends the request.
                browser.VisibleChanged += LoginBrowserVisibilityChanged;
            }
            loginBrowserId = id;
            loginBrowserRequested = true;
            loginPresentationRefresh = refreshPresentation;
            // An explicitly passed view takes precedence. Otherwise the first WebView2 found in
            // the form's visible tab path is used.
            var platform = platformView ?? FindLoginView(browser);
            // When the platform view changes, handlers move to the new view and a fresh page-load
            // cycle begins. When the view is unchanged, no events are hooked twice.
            if (!ReferenceEquals(platform, loginPlatformView))
            {
                UnhookLoginView();
                loginPlatformView = platform;
                if (platform != null)
                {
                    // Stored so UnhookLoginView can put back the zoom the view had before this
                    // class refit it.
                    loginPreviousZoom = platform.ZoomFactor;
                    platform.NavigationStarting += LoginPageStarting;
                    platform.NavigationCompleted += LoginPageCompleted;
                    platform.SourceChanged += LoginPageSourceChanged;
                    platform.ZoomFactorChanged += LoginZoomChanged;
                    BeginLoginPageLoad();
                }
            }
            // Without a platform view there is no navigation event to start loading. Entering the
            // loading state here still lets the 15-second watchdog turn it into a visible error.
            if (platform == null && !LoginPageLoading && string.IsNullOrEmpty(LoginPageError))
            {
                BeginLoginPageLoad();
            }
            // Created once and restarted on every attach. Each tick hands the probe task to
            // BrowserStability.Observe instead of awaiting it, so a tick never blocks the UI
            // thread.
            if (loginPresentationTimer == null)
            {
                loginPresentationTimer = new Timer { Interval = 500 };
                loginPresentationTimer.Tick += delegate
                {
                    BrowserStability.Observe(ObserveLoginPageAsync(), "login-wizard-presentation-watchdog");
                };
            }
            loginPresentationTimer.Start();
        }
        /// <summary>
        /// Searches depth-first and returns the first WebView2 found. A TabControl is searched only
        /// through its selected tab, so views on hidden tabs are ignored.
        /// </summary>
        private static WebView2 FindLoginView(Control parent)
        {
            var direct = parent as WebView2;
            if (direct != null) return direct;
            var tabs = parent as TabControl;
            if (tabs != null) return tabs.SelectedTab == null ? null
                : FindLoginView(tabs.SelectedTab);
            foreach (Control child in parent.Controls)
            {
                // Several tabs may own WebView2 instances. The official login
                // is the only cookie-backed account WebView, so never select
                // the first visual child that merely happens to be a tab page.
                var resolved = FindLoginView(child);
                if (resolved != null) return resolved;
            }
            return null;
        }
        /// <summary>
        /// Resets everything derived from the previous page and bumps the generation so in-flight
        /// probes are discarded. The load start time is kept when already loading, so redirects do
        /// not restart the 15-second timeout.
        /// </summary>
        private void BeginLoginPageLoad()
        {
            unchecked { loginPageGeneration++; }
            LoginPageStage = "unknown";
            LoginPageError = "";
            loginFocus = RectangleF.Empty;
            loginCenterPending = true;
            loginAutoFit = true;
            loginDocumentWidth = 1280D; loginDocumentHeight = 640D;
            if (!LoginPageLoading) loginLoadingSince = DateTime.UtcNow;
            LoginPageLoading = true;
            loginPendingReason = "官方登录页面尚未完成加载";
            UpdateLoginStatusOverlay();
            RefreshWebState();
        }
        /// <summary>
        /// Remembers the navigation id so LoginPageCompleted can ignore completions from older
        /// navigations.
        /// </summary>
        private void LoginPageStarting(object sender,
            CoreWebView2NavigationStartingEventArgs e)
        {
            if (!ReferenceEquals(sender, loginPlatformView)) return;
            loginNavigationId = e.NavigationId;
            loginNavigating = true;
            BeginLoginPageLoad();
        }
        /// <summary>
        /// Bumps the generation without entering the loading state, which invalidates probes taken
        /// on the previous URL.
        /// </summary>
        private void LoginPageSourceChanged(object sender,
            CoreWebView2SourceChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, loginPlatformView)) return;
            unchecked { loginPageGeneration++; }
            // SourceChanged is not proof that replacement content has
            // painted. While the next navigation is pending, do not let the
            // old no-account page continue selecting the recovery layout.
            LoginPageStage = "unknown";
        }
        /// <summary>
        /// Maps common network failures to short messages. Any status whose enum name starts with
        /// "Certificate" counts as a certificate failure, and any other status is shown by its
        /// name.
        /// </summary>
        internal static string LoginNavigationFailure(CoreWebView2WebErrorStatus status)
        {
            string cause = status == CoreWebView2WebErrorStatus.HostNameNotResolved ? "域名解析失败"
                : status == CoreWebView2WebErrorStatus.Timeout ? "连接超时"
                : status == CoreWebView2WebErrorStatus.CannotConnect ? "无法连接"
                : status == CoreWebView2WebErrorStatus.Disconnected ? "网络已断开"
                : status.ToString().StartsWith("Certificate", StringComparison.Ordinal) ? "证书校验失败"
                : status == CoreWebView2WebErrorStatus.OperationCanceled ? "页面加载已取消"
                : "页面加载失败（" + status + "）";
            return "官方登录页" + cause + "，请检查网络后点击重试当前步骤。";
        }
        private void LoginPageCompleted(object sender,
            CoreWebView2NavigationCompletedEventArgs e)
        {
            // Returns early if the sender is not the hooked view, or if an id is being tracked and
            // this completion carries a different one. && binds tighter than ||.
            if (!ReferenceEquals(sender, loginPlatformView)
                || e.NavigationId != loginNavigationId && loginNavigationId != 0UL) return;
            loginNavigating = false;
            if (!e.IsSuccess)
            {
                // A failed navigation ends loading with an error. Probing then stops until
                // RetryLoginPage or a new load clears the error.
                LoginPageLoading = false;
                LoginPageError = LoginNavigationFailure(e.WebErrorStatus);
                LoginPageStage = "unknown";
                UpdateLoginStatusOverlay();
                RefreshWebState();
                return;
            }
            LoginPageLoading = false;
            LoginPageError = "";
            // Refits at once rather than waiting for the next 500 ms probe tick.
            ApplyLoginViewportZoom();
            UpdateLoginStatusOverlay();
            RefreshWebState();
        }

        /// <summary>
        /// Runs only when an error is showing and a live CoreWebView2 exists. The load state is
        /// reset before Reload so the timeout counts from the retry.
        /// </summary>
        internal bool RetryLoginPage()
        {
            if (!LoginBrowserVisible || loginPlatformView == null
                || loginPlatformView.CoreWebView2 == null || string.IsNullOrEmpty(LoginPageError)) return false;
            loginLoadingSince = DateTime.UtcNow;
            BeginLoginPageLoad();
            loginPlatformView.Reload();
            return true;
        }
        /// <summary>
        /// Detaches all four handlers and restores the view's zoom and shortcut setting. The zoom
        /// is not written to a disposed view. All login page state is cleared to "unknown".
        /// </summary>
        private void UnhookLoginView()
        {
            unchecked { loginPageGeneration++; }
            if (loginPlatformView != null)
            {
                loginPlatformView.NavigationStarting -= LoginPageStarting;
                loginPlatformView.NavigationCompleted -= LoginPageCompleted;
                loginPlatformView.SourceChanged -= LoginPageSourceChanged;
                loginPlatformView.ZoomFactorChanged -= LoginZoomChanged;
                if (!loginPlatformView.IsDisposed && loginPlatformView.CoreWebView2 != null
                    && loginPreviousZoomControl.HasValue)
                    loginPlatformView.CoreWebView2.Settings.IsZoomControlEnabled = loginPreviousZoomControl.Value;
                // Close/retry must not retain a shrunken calibration zoom for
                // any later independent login window.
                if (!loginPlatformView.IsDisposed) loginPlatformView.ZoomFactor = loginPreviousZoom;
            }
            loginPlatformView = null;
            loginCroppedView = null;
            loginNavigationId = 0;
            loginNavigating = false;
            loginPreviousZoomControl = null;
            LoginPageLoading = false;
            LoginPageError = "";
            LoginPageStage = "unknown";
        }
        private void UpdateLoginStatusOverlay()
        {
        }
        /// <summary>
        /// Appends one JSON line per distinct reason to data/logs/login-wizard-presentation.jsonl.
        /// It records viewport readiness, loading state, view size, zoom and up to eight parents of
        /// geometry.
        /// </summary>
        private void RecordLoginPresentation(string reason)
        {
            if (reason == loginLastDiagnostic) return;
            loginLastDiagnostic = reason;
            try
            {
                string directory = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "data", "logs");
                System.IO.Directory.CreateDirectory(directory);
                var row = new
                {
                    time = DateTimeOffset.Now.ToString("o"), reason = reason,
                    viewportReady = loginViewportReady, loading = LoginPageLoading,
                    loginVisible = loginBrowser != null && loginBrowser.Visible,
                    pageWidth = loginPlatformView == null ? 0 : loginPlatformView.Width,
                    pageHeight = loginPlatformView == null ? 0 : loginPlatformView.Height,
                    zoom = loginPlatformView == null ? 0D : loginPlatformView.ZoomFactor,
                    parentClip = loginPlatformView != null && loginBrowser != null
                        && loginBrowser.Contains(loginPlatformView),
                    parents = LoginParentGeometry(loginPlatformView)
                };
                string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(row);
                System.IO.File.AppendAllText(System.IO.Path.Combine(
                    directory, "login-wizard-presentation.jsonl"), json + Environment.NewLine);
            }
            catch (Exception exception)
            {
                // Diagnostics must never alter the user-visible flow.
                BrowserStability.Log("login-presentation-diagnostic",
                    new InvalidOperationException(exception.GetType().Name));
            }
        }
        /// <summary>
        /// Walks from the view up through at most eight ancestors. selectedTab is -2 for controls
        /// that are not tab controls, so they can be told apart from a tab control with no
        /// selection (-1).
        /// </summary>
        private static object[] LoginParentGeometry(Control view)
        {
            var parents = new List<object>();
            for (Control node = view; node != null && parents.Count < 8; node = node.Parent)
            {
                var tabs = node as TabControl;
                parents.Add(new
                {
                    type = node.GetType().Name, width = node.Width, height = node.Height,
                    visible = node.Visible,
                    selectedTab = tabs == null ? -2 : tabs.SelectedIndex,
                    tabCount = tabs == null ? 0 : tabs.TabCount
                });
            }
            return parents.ToArray();
        }
        /// <summary>
        /// True only when the given view is the hooked, live login view, nothing is loading or
        /// failing, the last probe saw the workbench stage, and the view still shows the exact URL
        /// that probe observed.
        /// </summary>
        internal bool HasObservedQianchuanWorkbench(WebView2 view)
        {
            return view != null && ReferenceEquals(view, loginPlatformView) && !view.IsDisposed
                && LoginBrowserVisible && !loginNavigating && !LoginPageLoading
                && string.IsNullOrEmpty(LoginPageError) && LoginPageStage == "workbench"
                && view.Source != null && string.Equals(loginObservedPageUrl, view.Source.AbsoluteUri,
                    StringComparison.Ordinal);
        }
        /// <summary>
        /// Runs on each watchdog tick. It first applies the 15-second loading timeout, then
        /// executes one probe at a time and applies stage, focus, document size and zoom from its
        /// JSON result.
        /// </summary>
        internal async Task ObserveLoginPageAsync()
        {
            if (!LoginBrowserVisible) return;
            // The timeout check runs before the platform-view check, so a load that never got a
            // view still becomes a retryable error after 15 seconds.
            if (LoginPageLoading
                && (DateTime.UtcNow - loginLoadingSince).TotalSeconds >= 15D)
            {
                LoginPageLoading = false;
                LoginPageError = loginPendingReason + "（已等待 15 秒）。登录页加载失败，点此重试。";
                UpdateLoginStatusOverlay();
                RecordLoginPresentation("timeout: " + loginPendingReason);
                RefreshWebState();
            }
            // Skips probing while another probe is running, while navigating, before CoreWebView2
            // exists, or while an error is shown.
            if (loginPlatformView == null || loginPlatformView.IsDisposed || loginProbeBusy
                || loginNavigating || loginPlatformView.CoreWebView2 == null || !string.IsNullOrEmpty(LoginPageError)) return;
            var view = loginPlatformView;
            // The view, generation and URL are captured before the await and compared afterwards.
            // Any change means the result belongs to a different page.
            long generation = loginPageGeneration;
            unchecked
            {
                string loginUrl = view.Source == null ? "" : view.Source.AbsoluteUri;
                loginProbeBusy = true;
                try
                {
                    var probeTask = view.ExecuteScriptAsync(LoginPageProbeScript);
                    // Waits at most 3 seconds. A late result is handed to BrowserStability.Observe
                    // so its fault is still observed, but it is never applied.
                    var completed = await Task.WhenAny(probeTask, Task.Delay(3000));
                    if (completed != probeTask) { BrowserStability.Observe(probeTask, "login-wizard-late-page-observation"); return; }
                    string json = await probeTask;
                    // A reentrant or ordinary navigation cannot let this older
                    // DOM result center the next login package.
                    if (!ReferenceEquals(view, loginPlatformView) || generation != loginPageGeneration
                        || !LoginBrowserVisible || view.Source == null
                        || !string.Equals(loginUrl, view.Source.AbsoluteUri, StringComparison.Ordinal)) return;
                    var values = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(json);
                    if (values == null) return;
                    object raw;
                    string stage = values.TryGetValue("stage", out raw) ? Convert.ToString(raw) : "unknown";
                    // A stage change asks for recentering. The URL is recorded together with the
                    // stage for HasObservedQianchuanWorkbench.
                    if (stage != LoginPageStage) loginCenterPending = true;
                    LoginPageStage = stage;
                    loginObservedPageUrl = loginUrl;
                    var focusMap = values.TryGetValue("focus", out raw) ? raw as Dictionary<string, object> : null;
                    var nextFocus = RectangleF.Empty;
                    double focusX, focusY, focusW, focusH;
                    // A panel is accepted only if it measures 160–900 wide and 100–1200 tall,
                    // starts at non-negative coordinates and ends within 4096. Anything else
                    // leaves the focus empty.
                    if (focusMap != null && ProbeNumber(focusMap, "x", out focusX)
                        && ProbeNumber(focusMap, "y", out focusY)
                        && ProbeNumber(focusMap, "width", out focusW)
                        && ProbeNumber(focusMap, "height", out focusH)
                        && focusX >= 0D && focusY >= 0D && focusW >= 160D && focusW <= 900D
                        && focusH >= 100D && focusH <= 1200D && focusX + focusW <= 4096D
                        && focusY + focusH <= 4096D)
                        nextFocus = new RectangleF((float)focusX, (float)focusY, (float)focusW, (float)focusH);
                    // Small jitter does not trigger recentering: a move of x from 100 to 101.5
                    // stays within the 2-pixel tolerance, while a move to 103 sets
                    // loginCenterPending.
                    if (Math.Abs(nextFocus.X - loginFocus.X) > 2F || Math.Abs(nextFocus.Y - loginFocus.Y) > 2F
                        || Math.Abs(nextFocus.Width - loginFocus.Width) > 2F
                        || Math.Abs(nextFocus.Height - loginFocus.Height) > 2F)
                        loginCenterPending = true;
                    loginFocus = nextFocus;
                    double documentWidth, documentHeight, probeViewportWidth, probeViewportHeight;
                    // The document size is raised only when the page overflows its viewport by
                    // more than 2 px. A 1400-wide document in a 1200-wide viewport raises
                    // loginDocumentWidth from 1280 to 1400.
                    if (ProbeNumber(values, "width", out documentWidth) && documentWidth >= 160 && documentWidth <= 8192
                        && ProbeNumber(values, "height", out documentHeight) && documentHeight >= 120 && documentHeight <= 4096
                        && ProbeNumber(values, "viewportWidth", out probeViewportWidth)
                        && ProbeNumber(values, "viewportHeight", out probeViewportHeight))
                    {
                        if (documentWidth > probeViewportWidth + 2D)
                            loginDocumentWidth = Math.Max(loginDocumentWidth, documentWidth);
                        if (documentHeight > probeViewportHeight + 2D)
                            loginDocumentHeight = Math.Max(loginDocumentHeight, documentHeight);
                    }
                    // Re-apply on every observation: WebView2 can ignore a
                    // viewport change while it is mid-navigation.
                    ApplyLoginViewportZoom();
                    // Loading ends only once geometry from the web page has made the clip visible
                    // and the view is shown. A successful probe alone is not enough.
                    if (!loginNavigating && loginViewportReady && view.Visible)
                    {
                        LoginPageLoading = false;
                        UpdateLoginStatusOverlay();
                        RecordLoginPresentation("official-page-visible");
                        RefreshWebState();
                    }
                }
                catch (Exception exception)
                {
                    // Failures from probes on a page that has since changed are not logged,
                    // because they are expected during navigation.
                    if (ReferenceEquals(view, loginPlatformView) && generation == loginPageGeneration)
                        BrowserStability.Log("login-wizard-page-observation",
                            new InvalidOperationException(exception.GetType().Name));
                }
                finally { loginProbeBusy = false; }
            }
        }
        /// <summary>
        /// Parses with the invariant culture, so a JSON number such as 12.5 reads the same on any
        /// system locale. A missing key, text that is not a number, NaN or infinity returns false.
        /// </summary>
        private static bool ProbeNumber(Dictionary<string, object> values, string name,
            out double number)
        {
            number = 0;
            object raw;
            return values.TryGetValue(name, out raw) && double.TryParse(Convert.ToString(raw,
                System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out number)
                && !double.IsNaN(number) && !double.IsInfinity(number);
        }
        /// <summary>
        /// Example: focus (100, 50, 400×300) at dpi 1.25 in a 600×400 viewport has its centre at
        /// (375, 250) device pixels, giving scroll offset (75, 50). Negative results clamp to 0.
        /// </summary>
        internal static Point CenterLoginViewport(RectangleF focus, Size viewport, double dpi)
        {
            // The web probe measures CSS pixels. Convert once to device pixels,
            // then place the target's center in the middle of the fixed viewport.
            return new Point(Math.Max(0, (int)Math.Round((focus.Left + focus.Width / 2F) * dpi - viewport.Width / 2D)),
                Math.Max(0, (int)Math.Round((focus.Top + focus.Height / 2F) * dpi - viewport.Height / 2D)));
        }
        /// <summary>
        /// Enables page zoom shortcuts, sizes the canvas and login form to the clip, re-lays out
        /// the form's children and refits the zoom when auto-fit is on. It returns early before any
        /// layout work if no clip exists yet.
        /// </summary>
        internal void ApplyLoginViewportZoom()
        {
            var view = loginPlatformView;
            if (view == null || view.IsDisposed || view.ClientSize.Width < 1) return;
            // WebView2 keys shortcuts such as Ctrl+Minus to the page focus.
            // Enable its built-in zoom shortcut for this login page only. It
            // preserves layout, links and the login iframe; multi-touch page
            // pinch downsamples the same way when WebView fires its event.
            if (view.CoreWebView2 != null)
            {
                // Captured only the first time, so later calls do not record this class's own true
                // value as the original setting.
                if (!loginPreviousZoomControl.HasValue)
                    loginPreviousZoomControl = view.CoreWebView2.Settings.IsZoomControlEnabled;
                view.CoreWebView2.Settings.IsZoomControlEnabled = true;
            }
            if (loginBrowserCanvas == null || loginBrowserClip == null) return;
            double dpi;
            // The scale comes from the view's horizontal DPI: 144 DPI gives 1.5, 96 DPI gives 1.0.
            using (var graphics = view.CreateGraphics()) dpi = graphics.DpiX / 96D;
            var viewport = loginBrowserClip.ClientSize;
            loginBrowserClip.AutoScrollPosition = Point.Empty;
            loginBrowserCanvas.Location = Point.Empty;
            loginBrowserCanvas.Size = viewport;
            // The login form fills the whole clip, so its layout always matches the rectangle the
            // web page reserved.
            loginBrowser.Bounds = new Rectangle(Point.Empty, viewport);
            LayoutLoginChildren(loginBrowser);
            // The width-only fit is used here. FitLoginZoom, which also considers height, is a
            // separate static helper.
            if (loginAutoFit) SetLoginZoom(FitLoginWidth(viewport, dpi, loginDocumentWidth));
            var pageView = view as BrowserPageView;
            if (pageView != null) pageView.SynchronizeVisibility();
        }
        /// <summary>
        /// Example: a 976 px viewport at dpi 1.0 with a 1280 document gives (976−16)/1280 = 0.75.
        /// At dpi 1.5 with a 1600 document it gives 960/2400 = 0.4. Documents narrower than 1280
        /// are treated as 1280, and the result stays within 0.25–1.
        /// </summary>
        internal static double FitLoginWidth(Size viewport, double dpi, double width)
        {
            // The login page is one fixed-width card. Match its width to the
            // available login area; never scale it wider than 100%.
            if (dpi <= 0 || double.IsNaN(dpi) || double.IsInfinity(dpi) || width < 1
                || double.IsNaN(width) || double.IsInfinity(width)) return 1D;
            return Math.Max(0.25, Math.Min(1D, Math.Max(1, (viewport.Width - 16))
                / (dpi * Math.Max(1280D, width))));
        }
        /// <summary>
        /// Takes the smaller of the width and height ratios. For example, 1016×648 at dpi 1 with an
        /// 800×400 page gives min(1000/800, 640/400) = 1.25. Invalid inputs return 1.
        /// </summary>
        internal static double FitLoginZoom(Size viewport, double dpi, double width, double height)
        {
            // Let short pages grow up to a 125% zoom.
            if (dpi <= 0 || double.IsNaN(dpi) || double.IsInfinity(dpi) || width < 1 || height < 1
                || double.IsNaN(width) || double.IsNaN(height) || double.IsInfinity(width)
                || double.IsInfinity(height)) return 1D;
            return Math.Max(0.25, Math.Min(1.25, Math.Min(Math.Max(1, (viewport.Width - 16)) / (dpi * width),
                Math.Max(1, (viewport.Height - 8)) / (dpi * height))));
        }
        private void SetLoginZoom(double zoom)
        {
            // A bounded zoom keeps the real page visible on short screens
            // without corrupting the official layout with repeated downsampling.
            if (loginPlatformView == null || loginPlatformView.IsDisposed) return;
            // Manual zoom may reach 2.0, wider than the fit limits. The clamped value is stored
            // even when it is not applied, so LoginZoomChanged compares against it.
            zoom = Math.Max(0.25, Math.Min(2D, zoom));
            loginRequestedZoom = zoom;
            // Changes smaller than 0.001 are skipped, so repeated fits do not fire
            // ZoomFactorChanged on every probe.
            if (Math.Abs(loginPlatformView.ZoomFactor - zoom) < .001) return;
            // The flag is cleared in finally even if setting the zoom throws, so later user
            // changes are still detected.
            settingLoginZoom = true;
            try { loginPlatformView.ZoomFactor = zoom; }
            finally { settingLoginZoom = false; }
        }
        /// <summary>
        /// Only a change on the hooked view that did not come from SetLoginZoom and differs from
        /// the requested zoom turns auto-fit off.
        /// </summary>
        private void LoginZoomChanged(object sender, EventArgs e)
        {
            // Keyboard and ctrl-wheel changes remain in control. The automatic
            // fit stops only when the event did not come from this class.
            if (!settingLoginZoom && ReferenceEquals(sender, loginPlatformView)
                && Math.Abs(loginPlatformView.ZoomFactor - loginRequestedZoom) > .001)
                loginAutoFit = false;
        }
        /// <summary>
        /// Accepts "fit", "in" and "out" only when the message id matches the attached form.
        /// Zooming in from 1.0 gives 1.1, and zooming out gives about 0.909.
        /// </summary>
        private void SetLoginZoomCommand(Dictionary<string, object> message)
        {
            if (!LoginBrowserVisible || showingLegacy || loginPlatformView == null
                || !string.Equals(loginBrowserId, MessageText(message, "id"), StringComparison.Ordinal)) return;
            string action = MessageText(message, "action");
            if (action == "fit") { loginAutoFit = true; ApplyLoginViewportZoom(); return; }
            if (action != "in" && action != "out") return;
            loginAutoFit = false;
            SetLoginZoom(loginPlatformView.ZoomFactor * (action == "in" ? 1.1D : 1D / 1.1D));
        }
        /// <summary>
        /// Adds up Left/Top from the platform view up to, but not including, the login form. A
        /// changed offset means the inner layout moved and the crop must be rebuilt.
        /// </summary>
        private Point LoginContentOffset()
        {
            Point offset = Point.Empty;
            for (Control cursor = loginPlatformView;
                cursor != null && !ReferenceEquals(cursor, loginBrowser);
                cursor = cursor.Parent)
                offset.Offset(cursor.Left, cursor.Top);
            return offset;
        }
        /// <summary>
        /// Ends the request only when the form hides itself while this host is visible and the hide
        /// was not caused by this class.
        /// </summary>
        private void LoginBrowserVisibilityChanged(object sender, EventArgs e)
        {
            if (!changingLoginBrowserVisibility && loginBrowser != null && !loginBrowser.Visible && Visible)
                loginBrowserRequested = false;
        }
        /// <summary>
        /// Hides the login form and the clip under the suppression flag, so the request stays
        /// active while the host hides them for layout.
        /// </summary>
        private void HideLoginBrowserForLayout()
        {
            changingLoginBrowserVisibility = true;
            try { loginBrowser.Hide(); if (loginBrowserClip != null) loginBrowserClip.Hide(); }
            finally { changingLoginBrowserVisibility = false; }
        }
        /// <summary>
        /// Stops the watchdog and unhooks the view first, so no probe or zoom callback runs against
        /// a form that is being handed back. The saved border, minimum size and bounds are restored
        /// after it becomes top-level again.
        /// </summary>
        internal void DetachLoginBrowser()
        {
            if (loginPresentationTimer != null)
            {
                loginPresentationTimer.Stop();
                loginPresentationTimer.Dispose();
                loginPresentationTimer = null;
            }
            UnhookLoginView();
            var browser = loginBrowser;
            loginBrowser = null;
            loginBrowserId = null;
            loginBrowserRequested = false;
            var clip = loginBrowserClip;
            loginBrowserClip = null;
            loginBrowserCanvas = null;
            loginPresentationRefresh = null;
            loginViewportReady = false;
            // A disposed or missing form cannot be restored, so only the clip panel is disposed.
            if (browser == null || browser.IsDisposed)
            {
                if (clip != null) clip.Dispose();
                return;
            }
            browser.VisibleChanged -= LoginBrowserVisibilityChanged;
            browser.Hide();
            if (browser.Parent != null) browser.Parent.Controls.Remove(browser);
            browser.TopLevel = true;
            if (clip != null) clip.Dispose();
            browser.FormBorderStyle = loginBrowserBorder;
            browser.MinimumSize = loginBrowserMinimum;
            browser.Bounds = loginBrowserBounds;
        }
        /// <summary>
        /// Places the login form over the rectangle the web page reserved. All six numbers must
        /// parse. Empty, out-of-viewport or mismatched-scale geometry hides the form instead of
        /// showing it misplaced.
        /// </summary>
        private void SetLoginBrowserViewport(Dictionary<string, object> message)
        {
            if (loginBrowser == null || loginBrowser.IsDisposed || !loginBrowserRequested || showingLegacy
                || !string.Equals(loginBrowserId, MessageText(message, "id"), StringComparison.Ordinal)) return;
            object raw;
            double[] values = new double[6];
            string[] names = { "x", "y", "width", "height", "viewportWidth", "viewportHeight" };
            for (int index = 0; index < names.Length; index++)
            {
                if (!message.TryGetValue(names[index], out raw) || !double.TryParse(
                    Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out values[index])
                    || double.IsInfinity(values[index]) || double.IsNaN(values[index])) return;
            }
            double x = values[0], y = values[1], width = values[2], height = values[3];
            double viewportWidth = values[4], viewportHeight = values[5];
            if (width == 0 || height == 0)
            {
                // A browser transition can momentarily report an empty DOM
                // region. Keep the C# status strip, but tile WebView2 out while
                // the official element geometry is unavailable.
                loginViewportReady = false;
                HideLoginBrowserForLayout();
                return;
            }
            // The rectangle must be at least 160×120, start at non-negative coordinates and fit
            // inside the reported viewport within 1 px.
            if (x < 0 || y < 0 || width < 160 || height < 120
                || viewportWidth < 1 || viewportHeight < 1 || x + width > viewportWidth + 1
                || y + height > viewportHeight + 1)
            {
                // A bad/occluded page measurement is not a reason to leak the
                // mixed browser and C# surface. Tile WebView2 instead; its
                // official pixel status remains its only loading indicator.
                loginViewportReady = false;
                HideLoginBrowserForLayout();
                return;
            }
            // Converts CSS coordinates to control pixels. Horizontal and vertical scale may differ
            // by at most 0.1 and must lie within 0.25–8.
            var view = webView.ClientSize;
            double scaleX = view.Width / viewportWidth, scaleY = view.Height / viewportHeight;
            if (scaleX < .25 || scaleX > 8 || scaleY < .25 || scaleY > 8
                || Math.Abs(scaleX - scaleY) > .1)
            {
                loginViewportReady = false;
                HideLoginBrowserForLayout();
                return;
            }
            // Example: a 960×640 page viewport in a 1200×800 view gives scale 1.25. x=100.2
            // becomes ceil(125.25)=126, and width 500 becomes floor(625)=625, so the clip never
            // extends past the reserved area.
            var next = new Rectangle(
                webView.Left + (int)Math.Ceiling(x * scaleX),
                webView.Top + (int)Math.Ceiling(y * scaleY),
                (int)Math.Floor(width * scaleX), (int)Math.Floor(height * scaleY));
            // A rebuild is needed when the clip rectangle, the cropped view or the view's inner
            // offset changed. Otherwise the existing layout is only shown again.
            bool resetCrop = loginBrowserClip.Bounds != next || !ReferenceEquals(loginCroppedView, loginPlatformView)
                || loginCropOffset != LoginContentOffset();
            loginBrowserClip.Bounds = next;
            loginViewportReady = true;
            changingLoginBrowserVisibility = true;
            // Shown under the suppression flag so LoginBrowserVisibilityChanged does not react to
            // these Show calls.
            try { loginBrowserClip.Show(); loginBrowserCanvas.Show(); loginBrowser.Show(); }
            finally { changingLoginBrowserVisibility = false; }
            if (resetCrop)
            {
                loginBrowserClip.AutoScrollPosition = Point.Empty;
                loginBrowserCanvas.Size = loginBrowserClip.ClientSize;
                loginBrowser.Bounds = new Rectangle(0, 0, loginBrowserClip.Width,
                    loginBrowserClip.Height);
                // BrowserPageView.PerformLayout applies the current BrandTheme
                // to child controls. Re-assert this login window's own split
                // palette only when the clipped login surface is rebuilt.
                if (loginPresentationRefresh != null) loginPresentationRefresh();
                // Layout runs after the palette refresh, so child bounds are computed with the
                // login window's own theme in place.
                LayoutLoginChildren(loginBrowser);
                // The zoom is refit only when the hooked view really sits inside this form. That
                // avoids measuring a view that belongs to another window.
                if (loginPlatformView != null && loginBrowser.Contains(loginPlatformView))
                {
                    loginCropOffset = LoginContentOffset();
                    loginCenterPending = true;
                    ApplyLoginViewportZoom();
                }
                loginCroppedView = loginPlatformView;
            }
            // Brought to the front on every call so the clip stays above the web view, which
            // covers the whole form.
            loginBrowserClip.Show();
            loginBrowserClip.BringToFront();
            loginBrowser.Show();
            loginBrowser.BringToFront();
            UpdateLoginStatusOverlay();
        }
        /// <summary>
        /// Hides every control with the toolbar name at any depth. The children of a hidden match
        /// are not searched further.
        /// </summary>
        internal static void HideEmbeddedLoginToolbar(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child.Name == "QianchuanLoginPresentationToolbar") child.Visible = false;
                else HideEmbeddedLoginToolbar(child);
            }
        }
        /// <summary>
        /// Forces layout through the whole control tree and sizes each selected tab page to its
        /// TabControl's display area, because the form is not top-level and may not lay out on its
        /// own.
        /// </summary>
        private static void LayoutLoginChildren(Control parent)
        {
            HideEmbeddedLoginToolbar(parent);
            parent.PerformLayout();
            var tabs = parent as TabControl;
            if (tabs != null && tabs.SelectedTab != null)
            {
                tabs.SelectedTab.Bounds = tabs.DisplayRectangle;
                tabs.SelectedTab.PerformLayout();
            }
            foreach (Control child in parent.Controls) LayoutLoginChildren(child);
        }

        /// <summary>
        /// Returns the same path for any brand and state. SendState still compares it against the
        /// loaded path on every push.
        /// </summary>
        internal static string ResolveAccountPagePath(string brand, Dictionary<string, object> state)
        {
            return "/index.html";
        }

        /// <summary>
        /// The legacy control and the user-data folder are required. The legacy control is added
        /// hidden, and a loading panel covers both views until initialization decides which one to
        /// show.
        /// </summary>
        internal QianchuanAccountWebHost(
            Control legacy,
            string isolatedUserDataFolder,
            Func<Dictionary<string, object>> provideState,
            Func<string, string, string, Task> executeCommand,
            Func<string, string, Task<HomeStoreRefreshResult>> executeSync = null)
        {
            if (legacy == null) throw new ArgumentNullException("legacy");
            if (string.IsNullOrWhiteSpace(isolatedUserDataFolder))
            {
                throw new ArgumentException(
                    "Qianchuan account WebView2 user-data directory is required.",
                    "isolatedUserDataFolder");
            }
            if (provideState == null) throw new ArgumentNullException("provideState");
            if (executeCommand == null) throw new ArgumentNullException("executeCommand");

            legacyWorkspace = legacy;
            userDataFolder = isolatedUserDataFolder;
            stateProvider = provideState;
            commandHandler = executeCommand;
            syncCommandHandler = executeSync;
            serializer = new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 100
            };

            // Scaling is off because positions come from geometry the web page reports, and
            // automatic scaling would move the clip.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = System.Drawing.Color.FromArgb(245, 247, 251);
            FormBorderStyle = FormBorderStyle.None;
            TopLevel = false;
            Dock = DockStyle.Fill;
            StartPosition = FormStartPosition.Manual;

            legacyWorkspace.Dock = DockStyle.Fill;
            legacyWorkspace.Margin = Padding.Empty;
            legacyWorkspace.Visible = false;
            Controls.Add(legacyWorkspace);

            CreateWorkspaceView();

            loadingPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.White,
                Padding = new Padding(24)
            };
            loadingLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = "正在加载新版千川账户…",
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                ForeColor = System.Drawing.Color.FromArgb(78, 96, 126),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 11.0F,
                    System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point)
            };
            fallbackButton = new Button
            {
                AutoSize = false,
                Size = new System.Drawing.Size(148, 40),
                Text = "使用原版账户页",
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.FromArgb(37, 99, 235),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9.0F,
                    System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point),
                Visible = false,
                Anchor = AnchorStyles.None,
                Cursor = Cursors.Hand
            };
            fallbackButton.FlatAppearance.BorderColor =
                System.Drawing.Color.FromArgb(168, 197, 255);
            fallbackButton.FlatAppearance.BorderSize = 1;
            fallbackButton.Click += delegate { ShowLegacyWorkspace(); };

            loadingPanel.Controls.Add(loadingLabel);
            loadingPanel.Controls.Add(fallbackButton);
            // Keeps the fallback button centred horizontally and 42 px below the vertical middle,
            // under the centred loading text.
            loadingPanel.Resize += delegate
            {
                fallbackButton.Location = new System.Drawing.Point(
                    Math.Max(0, (loadingPanel.ClientSize.Width - fallbackButton.Width) / 2),
                    Math.Max(0, loadingPanel.ClientSize.Height / 2 + 42));
            };
            Controls.Add(loadingPanel);
            loadingPanel.BringToFront();

            // Started only after the web page finishes navigating. If no "ready" message stops it
            // within 7 seconds, the host falls back to legacy.
            bridgeReadyTimer = new Timer { Interval = 7000 };
            bridgeReadyTimer.Tick += delegate
            {
                bridgeReadyTimer.Stop();
                if (bridgeReady || IsDisposed) return;
                FailToLegacy("新版千川账户连接超时，已自动切换到原版账户页。");
            };
            // Must run after the web view and timer exist, because the release and restore
            // callbacks use both.
            InitializeWorkspaceLifetime();
        }

        internal bool ShowingLegacy
        {
            get { return showingLegacy; }
        }

        internal bool ReadyForDiagnostics
        {
            get { return webReady && bridgeReady && !showingLegacy; }
        }

        /// <summary>
        /// Used by callers that capture or paint the active surface. It falls back to this form
        /// while the web view is hidden.
        /// </summary>
        internal Control ActivePaintSurface
        {
            get
            {
                if (showingLegacy) return legacyWorkspace;
                return webView.Visible ? (Control)webView : this;
            }
        }

        /// <summary>
        /// Initialization is deferred until the form is shown, which is when a window handle exists
        /// for WebView2.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            EnsureInitializationStarted();
        }

        /// <summary>
        /// Shows the web view if it is already connected, shows legacy if initialization failed,
        /// and otherwise shows the loading panel while setup continues.
        /// </summary>
        internal void ActivateForUser()
        {
            uiLifetime.Activate();
            EnsureInitializationStarted();
            if (webReady && bridgeReady)
            {
                ShowWebWorkspace();
                SendState();
                return;
            }
            if (initializationFailed)
            {
                ShowLegacyWorkspace();
                return;
            }
            showingLegacy = false;
            legacyWorkspace.Visible = false;
            webView.Visible = false;
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
        }

        /// <summary>
        /// Can be called from any thread. It re-posts itself to the UI thread and pushes state only
        /// when the web view is connected and showing.
        /// </summary>
        internal void RefreshWebState()
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(RefreshWebState)); }
                catch (Exception exception)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(exception,
                        "QianchuanAccountWebHost.cs:554 QianchuanAccountWebHost.RefreshWebState");
                } // Form lost its handle during shutdown; ignoring is correct.
                return;
            }
            if (!webReady || !bridgeReady || showingLegacy) return;
            SendState();
        }

        /// <summary>
        /// Recreates a disposed web view before checking the started flag, so a view released by
        /// the page lifetime can start again.
        /// </summary>
        private void EnsureInitializationStarted()
        {
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            if (initializationStarted || IsDisposed) return;
            initializationStarted = true;
            InitializeWebExperienceAsync();
        }

        /// <summary>
        /// async void, so every exception is caught here. Setup failures fall back to legacy with
        /// the message, and anything thrown while falling back is logged by the outer boundary.
        /// </summary>
        private async void InitializeWebExperienceAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            try
            {
            try
            {
            string assetsDirectory = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "assets", "qianchuan-account-web");
            string indexFile = System.IO.Path.Combine(assetsDirectory, "index.html");
            // The asset index must exist before any browser process is started, otherwise setup
            // fails at once to legacy.
            if (!System.IO.File.Exists(indexFile))
                throw new System.IO.FileNotFoundException(
                    "新版千川账户资源不存在。", indexFile);

            System.IO.Directory.CreateDirectory(userDataFolder);

            await UiWorkspaceBrowser.InitializeAsync(webView, userDataFolder);
            // Context menus, dev tools, zoom, status bar and browser accelerator keys are turned
            // off so the page behaves like a fixed app surface. Web messaging is enabled for the
            // bridge.
            var settings = webView.CoreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsWebMessageEnabled = true;
            // Serves the asset folder under the virtual HTTPS host and denies cross-origin access
            // to these resources.
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                TrustedHost, assetsDirectory,
                CoreWebView2HostResourceAccessKind.DenyCors);
            webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
            webView.CoreWebView2.NavigationStarting += WebViewNavigationStarting;
            webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
            webView.CoreWebView2.NewWindowRequested += WebViewNewWindowRequested;
            webView.CoreWebView2.ProcessFailed += WebViewProcessFailed;
            // The page path is resolved before navigating and must exist on disk, otherwise setup
            // fails to legacy.
            accountPagePath = ResolveAccountPagePath(
                BrandRuntime.Current.BrandId, stateProvider());
            string accountPageFile = System.IO.Path.Combine(
                assetsDirectory, accountPagePath.TrimStart('/'));
            if (!System.IO.File.Exists(accountPageFile))
                throw new System.IO.FileNotFoundException(
                    "品牌账户页面资源缺失。", accountPagePath);
            webView.Source = new Uri(TrustedOrigin + accountPagePath);
            }
            catch (Exception exception)
            {
                FailToLegacy("新版千川账户加载失败，已自动切换到原版账户页。\r\n" +
                    exception.Message);
            }
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }

        /// <summary>
        /// Accepts only absolute HTTPS URLs on the virtual host. The port and path are not checked
        /// here, but message handling checks the path separately.
        /// </summary>
        private static bool IsTrustedNavigation(string uriText)
        {
            Uri uri;
            return Uri.TryCreate(uriText, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTrustedMessageSource(string source)
        {
            Uri uri;
            return Uri.TryCreate(source, UriKind.Absolute, out uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps,
                    StringComparison.OrdinalIgnoreCase)
                && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
        }

        private void WebViewNavigationStarting(object sender,
            CoreWebView2NavigationStartingEventArgs e)
        {
            // Cancels any navigation outside the virtual host, so links to external sites do not
            // load in the workspace view.
            if (!IsTrustedNavigation(e.Uri)) e.Cancel = true;
        }

        private void WebViewNewWindowRequested(object sender,
            CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled without supplying a window suppresses every popup.
            e.Handled = true;
        }

        /// <summary>
        /// A browser process failure marks the bridge down, so SendState and PostMessage stop
        /// before legacy is shown.
        /// </summary>
        private void WebViewProcessFailed(object sender,
            CoreWebView2ProcessFailedEventArgs e)
        {
            webReady = false;
            bridgeReady = false;
            FailToLegacy("新版千川账户浏览器进程异常，已自动切换到原版账户页。");
        }

        private void WebViewNavigationCompleted(object sender,
            CoreWebView2NavigationCompletedEventArgs e)
        {
            // A failed navigation, including one caused by the cancel in
            // WebViewNavigationStarting, switches to legacy.
            if (!e.IsSuccess)
            {
                FailToLegacy("新版千川账户导航失败，已自动切换到原版账户页。");
                return;
            }
            webReady = true;
            initializationFailed = false;
            // Either order works. If "ready" arrived before navigation completed, the view is
            // shown now; otherwise the timer waits for it.
            if (bridgeReady)
            {
                ShowWebWorkspace();
                SendState();
            }
            else
            {
                loadingLabel.Text = "正在连接新版千川账户…";
                fallbackButton.Visible = false;
                loadingPanel.Visible = true;
                loadingPanel.BringToFront();
                bridgeReadyTimer.Start();
            }
        }

        /// <summary>
        /// Processes one message: source and path filter, JSON parse, version check, then routing
        /// by type. General commands report back through a result message carrying the same
        /// requestId.
        /// </summary>
        private async void WebViewWebMessageReceived(object sender,
            CoreWebView2WebMessageReceivedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            
            try
            {
            if (IsDisposed || Disposing || !IsTrustedMessageSource(e.Source)) return;
            var trustedWorkspace = new Uri(e.Source);
            // The path must match exactly, including case, so messages from another page on the
            // same host are ignored.
            if (!string.Equals(trustedWorkspace.AbsolutePath, accountPagePath,
                StringComparison.Ordinal)) return;

            Dictionary<string, object> message;
            try
            {
                // Invalid JSON, or JSON that is not an object, is dropped without a reply.
                message = serializer.DeserializeObject(e.WebMessageAsJson)
                    as Dictionary<string, object>;
            }
            catch
            {
                return;
            }
            if (message == null || MessageInteger(message, "version") != ProtocolVersion) return;

            string type = MessageText(message, "type");
            // Stops the bridge timeout. The view is shown only if navigation has already
            // completed; otherwise WebViewNavigationCompleted shows it later.
            if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
            {
                bridgeReady = true;
                bridgeReadyTimer.Stop();
                if (webReady)
                {
                    ShowWebWorkspace();
                    SendState();
                }
                return;
            }
            if (string.Equals(type, "useLegacy", StringComparison.OrdinalIgnoreCase))
            {
                ShowLegacyWorkspace();
                return;
            }
            if (type == "loginWizardViewport")
            {
                SetLoginBrowserViewport(message);
                return;
            }
            if (type == "loginWizardZoom")
            {
                SetLoginZoomCommand(message);
                return;
            }
            if (type == "plansPainted")
            {
                await commandHandler("plansPainted", LimitedText(MessageText(message, "key"), 80), "");
                return;
            }
            if (!string.Equals(type, "command", StringComparison.OrdinalIgnoreCase)) return;

            string requestId = LimitedText(MessageText(message, "requestId"), 80);
            // Close is handled before the busy guard, so it works even while another command is
            // running.
            if (MessageText(message, "command") == "loginWizardClose")
            {
                // The toolbar handler has not returned until this method
                // returns. Detach the independent login window after that call
                // frame unwinds, while still allowing the update to stop.
                await Task.Yield();
                await commandHandler("loginWizardClose", LimitedText(MessageText(message,
                    "key"), 80), "");
                SendState();
                SendCommandResult(requestId, true, "");
                return;
            }
            string loginQuotaCommand = MessageText(message, "command");
            // These four login-quota commands also bypass the busy guard and always report success
            // once the handler returns. A thrown exception goes to the outer boundary log and
            // sends no result.
            if (loginQuotaCommand == "loginQuotaChoose"
                || loginQuotaCommand == "loginQuotaCancel"
                || loginQuotaCommand == "loginQuotaConfirm"
                || loginQuotaCommand == "loginQuotaRefresh")
            {
                await commandHandler(loginQuotaCommand,
                    LimitedText(MessageText(message, "key"), 80),
                    LimitedText(MessageText(message, "value"), 80));
                SendState();
                SendCommandResult(requestId, true, "");
                return;
            }
            // Any other command is rejected with a busy message while one is already running.
            if (commandInProgress)
            {
                SendCommandResult(requestId, false, "另一个操作正在进行，请稍候。");
                return;
            }

            string command = LimitedText(MessageText(message, "command"), 48);
            string key = LimitedText(MessageText(message, "key"), 80);
            string value = MessageText(message, "value");
            // deletePlans and setWebTargetRoi keep their full value within their own limits:
            // 100000 and 2048 characters. All other values are trimmed and cut to 160 characters.
            if (command == "deletePlans" && value.Length > 100000)
            {
                SendCommandResult(requestId, false, "所选计划过多，请缩小筛选范围。");
                return;
            }
            if (command == "setWebTargetRoi" && value.Length > 2048)
            {
                // This throw is outside the inner try, so it skips the command catch. No result or
                // toast is sent, and only the outer boundary logs it.
                throw new InvalidOperationException("目标 ROI 请求过大。");
            }
            if (command != "deletePlans" && command != "setWebTargetRoi") value = LimitedText(value, 160);
            if (string.IsNullOrWhiteSpace(command))
            {
                SendCommandResult(requestId, false, "缺少操作命令。");
                return;
            }

            // Set before the try, so the finally block always clears it, including on the early
            // return below.
            commandInProgress = true;
            bool busyOverlayStarted = UsesBlockingBusyOverlay(command);
            try
            {
                // The command already executes on the UI thread. Yield once
                // more so WebView2 has completed this message-delivery call
                // frame before C# starts repainting or replacing account data.
                await Task.Yield();
                // Re-checked after the yield, because the form may have been disposed or switched
                // to legacy in between.
                if (IsDisposed || Disposing || showingLegacy) return;
                // For these plan-level commands the message's accountKey must equal the provider's
                // selectedAccountKey. A mismatch throws and is reported as a failed result.
                if (command == "setWebTargetRoi" || command == "setTargetRoi"
                    || command == "setBreakEvenRoi" || command == "renamePlan"
                    || command == "setPlanDelivery" || command == "deletePlans"
                    || command == "loadPlanDetail")
                {
                    // Every target-ROI action arrives with its rendered
                    // account. Never mutate the current account from a stale
                    // checkbox/dataset after the user has switched accounts.
                    string actionAccount = LimitedText(MessageText(message, "accountKey"), 80);
                    var current = stateProvider();
                    if (string.IsNullOrWhiteSpace(actionAccount) || current == null
                        || !string.Equals(actionAccount, MessageText(current,
                        "selectedAccountKey"), StringComparison.Ordinal))
                        throw new InvalidOperationException("当前账户已经切换，请重新选择计划后操作。");
                }
                if (busyOverlayStarted) SendBusy(true, BusyText(command));
                // Sync commands report the handler's own success and message. Success requires
                // AllSucceeded, and the toast is shown in both cases.
                if (command == "syncAll" || command == "syncAccount")
                {
                    HomeStoreRefreshResult syncResult = syncCommandHandler == null
                        ? null : await syncCommandHandler(command, key);
                    HomeStoreRefreshResult result = syncResult;
                    SendState();
                    bool success = result != null && result.AllSucceeded;
                    string text = result == null ? "同步未返回结果，请重试。" : result.Message;
                    SendCommandResult(requestId, success, success ? string.Empty : text);
                    SendToast(text, !success);
                    return;
                }
                // For other commands, a handler that returns without throwing counts as success. A
                // success toast is shown only for commands that have a message in SuccessText.
                await commandHandler(command, key, value);
                SendState();
                SendCommandResult(requestId, true, string.Empty);
                string successText = SuccessText(command);
                if (!string.IsNullOrWhiteSpace(successText)) SendToast(successText, false);
            }
            catch (Exception exception)
            {
                string text = "操作未完成：" + exception.Message;
                // For these commands the state is pushed again after a failure, so the page
                // redraws from real data instead of the failed edit.
                if (command == "setWebTargetRoi" || string.Equals(command, "setTargetRoi",
                    StringComparison.OrdinalIgnoreCase) || string.Equals(command, "setPlanDelivery",
                    StringComparison.OrdinalIgnoreCase) || command == "deletePlans") SendState();
                SendCommandResult(requestId, false, text);
                SendToast(text, true);
            }
            finally
            {
                commandInProgress = false;
                if (busyOverlayStarted) SendBusy(false, string.Empty);
            }
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }

        /// <summary>
        /// Trims, then truncates: "  abcdef  " with limit 3 becomes "abc". null becomes an empty
        /// string.
        /// </summary>
        private static string LimitedText(string value, int maximumLength)
        {
            value = (value ?? string.Empty).Trim();
            return value.Length <= maximumLength ? value : value.Substring(0, maximumLength);
        }

        /// <summary>
        /// Missing, null or non-integer values read as 0. Both a JSON 1 and "1" parse to 1 through
        /// the invariant string form.
        /// </summary>
        private static int MessageInteger(Dictionary<string, object> message, string key)
        {
            object raw;
            int result;
            if (message == null || !message.TryGetValue(key, out raw) || raw == null
                || !int.TryParse(Convert.ToString(raw,
                    System.Globalization.CultureInfo.InvariantCulture), out result))
                return 0;
            return result;
        }

        /// <summary>
        /// Missing or null keys give an empty string, so callers can compare and trim without
        /// checking for null.
        /// </summary>
        private static string MessageText(Dictionary<string, object> message, string key)
        {
            object raw;
            return message == null || !message.TryGetValue(key, out raw) || raw == null
                ? string.Empty
                : Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string BusyText(string command)
        {
            if (command == "syncAll") return "正在同步全部店铺，请稍候…";
            if (command == "syncAccount") return "正在同步当前店铺，请稍候…";
            if (command == "addAccount") return "正在创建独立登录环境…";
            if (command == "removeAccount") return "正在移除店铺…";
            if (command == "setTargetRoi") return "正在修改平台目标 ROI…";
            if (command == "setBreakEvenRoi") return "正在保存保本 ROI…";
            if (command == "renamePlan") return "正在保存计划名称…";
            return "正在处理，请稍候…";
        }

        /// <summary>
        /// Returns false for login, account-selection, period, delete and delivery commands, so
        /// those run without the blocking busy overlay. The names are trimmed and some are compared
        /// without regard to case.
        /// </summary>
        internal static bool UsesBlockingBusyOverlay(string command)
        {
            command = (command ?? string.Empty).Trim();
            return command != "addAccount" && command != "addQianchuanAccount"
                && command != "addCreatorAccount" && command != "loginWizardRetry"
                && command != "loginWizardClose" && command != "recoverLoginPlan"
                && command != "primaryAction"
                && !string.Equals(command, "selectAccount", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(command, "deletePlans", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(command, "setPlanDelivery", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(command, "setPeriod", StringComparison.OrdinalIgnoreCase);
        }

        private static string SuccessText(string command)
        {
            if (command == "syncCreatorAccounts") return "已开始同步达人数据，可在列表查看进度。";
            if (command == "syncCreatorAccount") return "百应同步流程已结束，请查看账号数据及同步状态。";
            if (command == "setTargetRoi") return "目标 ROI 已修改，60 分钟倒计时已开始。";
            if (command == "setBreakEvenRoi") return "保本 ROI 已保存。";
            if (command == "renamePlan") return "计划名称已保存。";
            if (command == "setPlanDelivery") return "计划投放开关已更新，平台状态已确认。";
            return string.Empty;
        }

        /// <summary>
        /// Pushes the provider's dictionary after adding type and version keys to it. If the
        /// resolved page path changed, it instead reloads the page and resets the bridge, and state
        /// is sent again once "ready" arrives.
        /// </summary>
        private void SendState()
        {
            if (IsDisposed || Disposing || !webReady || !bridgeReady || showingLegacy) return;
            try
            {
                if (webView.IsDisposed || webView.CoreWebView2 == null) return;
                var state = stateProvider();
                if (state == null) state = new Dictionary<string, object>();
                string desiredPagePath = ResolveAccountPagePath(
                    BrandRuntime.Current.BrandId, state);
                if (!string.Equals(desiredPagePath, accountPagePath, StringComparison.Ordinal))
                {
                    accountPagePath = desiredPagePath;
                    webReady = false;
                    bridgeReady = false;
                    bridgeReadyTimer.Stop();
                    // The login form is hidden during the reload, because its clip rectangle
                    // belongs to the page being replaced.
                    if (loginBrowser != null && !loginBrowser.IsDisposed) HideLoginBrowserForLayout();
                    webView.Visible = false;
                    loadingPanel.Visible = true;
                    loadingPanel.BringToFront();
                    webView.Source = new Uri(TrustedOrigin + accountPagePath);
                    return;
                }
                state["type"] = "state";
                state["version"] = ProtocolVersion;
                PostMessage(state);
            }
            catch (Exception exception)
            {
                // A provider failure becomes an error toast. The message still goes out because
                // PostMessage does not require bridgeReady.
                SendToast("千川账户数据刷新失败：" + exception.Message, true);
            }
        }

        private void SendBusy(bool busy, string text)
        {
            PostMessage(new Dictionary<string, object>
            {
                { "type", "busy" },
                { "version", ProtocolVersion },
                { "busy", busy },
                { "text", text ?? string.Empty }
            });
        }

        private void SendToast(string text, bool isError)
        {
            PostMessage(new Dictionary<string, object>
            {
                { "type", "toast" },
                { "version", ProtocolVersion },
                { "text", text ?? string.Empty },
                { "error", isError }
            });
        }

        private void SendCommandResult(string requestId, bool success, string error)
        {
            PostMessage(new Dictionary<string, object>
            {
                { "type", "result" },
                { "version", ProtocolVersion },
                { "requestId", requestId ?? string.Empty },
                { "success", success },
                { "error", error ?? string.Empty }
            });
        }

        /// <summary>
        /// Requires only webReady, so toasts and results can be posted before or without the
        /// "ready" handshake. Serialization or post failures are logged and ignored.
        /// </summary>
        private void PostMessage(Dictionary<string, object> message)
        {
            if (IsDisposed || Disposing || !webReady || message == null) return;
            try
            {
                if (webView.IsDisposed || webView.CoreWebView2 == null) return;
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(message));
            }
            catch (Exception exception)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(exception,
                    "QianchuanAccountWebHost.cs:901 QianchuanAccountWebHost.PostMessage");
            }
        }

        private void ShowWebWorkspace()
        {
            // Shows the web view only when both the navigation and the bridge are ready. Otherwise
            // the current surface stays as it is.
            if (!webReady || !bridgeReady) return;
            showingLegacy = false;
            legacyWorkspace.Visible = false;
            loadingPanel.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
            webView.Focus();
        }

        /// <summary>
        /// Notifies LoginSurfaceUnavailable subscribers first, through a local copy of the
        /// delegate, then stops the bridge timer and shows the legacy control.
        /// </summary>
        private void ShowLegacyWorkspace()
        {
            showingLegacy = true;
            var release = loginSurfaceUnavailable;
            if (release != null) release();
            bridgeReadyTimer.Stop();
            webView.Visible = false;
            loadingPanel.Visible = false;
            legacyWorkspace.Visible = true;
            legacyWorkspace.BringToFront();
            legacyWorkspace.Focus();
        }
        private Action loginSurfaceUnavailable;
        /// <summary>
        /// add and remove use a compare-exchange loop, so subscribers added concurrently are not
        /// lost without taking a lock.
        /// </summary>
        internal event Action LoginSurfaceUnavailable
        {
            add
            {
                Action original, updated;
                do { original = loginSurfaceUnavailable;
                    updated = (Action)Delegate.Combine(original, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref loginSurfaceUnavailable,
                    updated, original) != (object)original);
            }
            remove
            {
                Action original, updated;
                do { original = loginSurfaceUnavailable;
                    updated = (Action)Delegate.Remove(original, value);
                } while ((object)System.Threading.Interlocked.CompareExchange(ref loginSurfaceUnavailable,
                    updated, original) != (object)original);
            }
        }
        /// <summary>
        /// Marks initialization as failed so ActivateForUser goes straight to legacy. The message
        /// stays on the loading label with a manual fallback button.
        /// </summary>
        private void FailToLegacy(string message)
        {
            initializationFailed = true;
            loadingLabel.Text = message ?? "新版千川账户不可用，已自动切换到原版账户页。";
            fallbackButton.Visible = true;
            ShowLegacyWorkspace();
        }

        /// <summary>
        /// Detaches the login form before unsubscribing from the web view, so late platform
        /// callbacks find the hooks already removed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Remove the WebView2 login surface before the C# owner window is
                // closed/deactivated. A late platform callback can then observe
                // only a disposed private control, never a live mixed surface.
                DetachLoginBrowser();
                bridgeReadyTimer.Stop();
                bridgeReadyTimer.Dispose();
                if (webView != null && !webView.IsDisposed
                    && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.WebMessageReceived -=
                        WebViewWebMessageReceived;
                    webView.CoreWebView2.NavigationStarting -=
                        WebViewNavigationStarting;
                    webView.CoreWebView2.NavigationCompleted -=
                        WebViewNavigationCompleted;
                    webView.CoreWebView2.NewWindowRequested -=
                        WebViewNewWindowRequested;
                    webView.CoreWebView2.ProcessFailed -= WebViewProcessFailed;
                }
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// Creates the workspace view hidden and fills the host with it. Its background matches the
        /// host so nothing flashes before the page paints.
        /// </summary>
        private void CreateWorkspaceView()
        {
            webView = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.FromArgb(245, 247, 251),
                DefaultBackgroundColor = System.Drawing.Color.FromArgb(245, 247, 251),
                Visible = false
            };
            Controls.Add(webView);
        }

        private void InitializeWorkspaceLifetime()
        {
            // The lifetime gets the current view, a busy check and the release and restore
            // callbacks. Release is wired to ReleaseWorkspaceView and restore to
            // RestoreWorkspaceView.
            uiLifetime = new UiPageLifetime(this, "千川账户",
                () => webView, () => commandInProgress, ReleaseWorkspaceView,
                RestoreWorkspaceView);
        }
        /// <summary>
        /// Disposes the view and clears every readiness flag, so the next
        /// EnsureInitializationStarted creates and initializes a new view from scratch.
        /// </summary>
        private void ReleaseWorkspaceView()
        {
            bridgeReadyTimer.Stop();
            webReady = false;
            bridgeReady = false;
            initializationStarted = false;
            initializationFailed = false;
            showingLegacy = false;
            if (webView != null)
            {
                if (webView.CoreWebView2 != null)
                    BrowserStability.Invalidate(webView.CoreWebView2);
                Controls.Remove(webView);
                webView.Dispose();
            }
        }
        /// <summary>
        /// Shows the loading panel and starts initialization again. Nothing is done if the form is
        /// being disposed.
        /// </summary>
        private void RestoreWorkspaceView()
        {
            if (IsDisposed || Disposing) return;
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            EnsureInitializationStarted();
        }
    }
}
