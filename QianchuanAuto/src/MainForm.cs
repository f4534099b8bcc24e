/*
 * Hosts the application's feature pages in one window: each page is registered in sidebar order,
 * built on first open and then shown or hidden, with optional callbacks for becoming shown, being
 * left, and reporting busy work. An update flow works in three steps: GetSoftwareUpdateBlockers
 * asks every built page whether it is busy, HoldForSoftwareUpdate then counts a hold that disables
 * the sidebar and makes OpenPage refuse, and CloseForSoftwareUpdate closes without the exit
 * prompt. Static helpers keep one plan catalog per account under a lock, self-test that sharing,
 * and phrase product read failures. FirstFrameRendered is raised once, after the shown window has
 * been painted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// The workbench window: a sidebar with one entry per page and the content area that hosts the
    /// open page as a borderless child. Pages are built the first time they are opened and stay
    /// alive while the window lives, so switching back keeps their state.
    /// </summary>
    public sealed partial class MainForm : Form
    {
        // Read by SoftwareDiagnosticCenter through reflection (GetRawConstantValue), so it stays a literal const.
        private const string AppVersion = "1.59";
        /// <summary>
        /// Created on the first read of SidebarNavigationFont and reused after that; being static,
        /// it is shared by every MainForm.
        /// </summary>
        private static Font sidebarNavigationFont;
        private readonly Panel sidebar = new Panel { Dock = DockStyle.Left };
        private readonly FlowLayoutPanel navigation = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        private readonly Panel content = new Panel { Dock = DockStyle.Fill };
        private readonly List<MainPage> pages = new List<MainPage>();
        /// <summary>
        /// Null until OpenPage first succeeds.
        /// </summary>
        private MainPage activePage;
        /// <summary>
        /// Makes RaiseFirstFrameRendered fire its event only once.
        /// </summary>
        private bool firstFrameRaised;
        /// <summary>
        /// Set only by CloseForSoftwareUpdate and never cleared; OnFormClosing reads it to skip the
        /// exit confirmation.
        /// </summary>
        private bool closingForSoftwareUpdate;
        /// <summary>
        /// Number of SoftwareUpdateHold objects not yet disposed; while it is above zero OpenPage
        /// refuses and the sidebar stays disabled.
        /// </summary>
        private int softwareUpdateHolds;

        internal event EventHandler FirstFrameRendered;

        internal static string StabilityDataRoot
        {
            // Only builds the path under the user's local application data folder; nothing here
            // creates the folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandRuntime.StorageVendor, BrandRuntime.StorageProduct); }
        }

        /// <summary>One font for every sidebar entry; pages that mirror the sidebar read its height.</summary>
        internal static Font SidebarNavigationFont
        {
            get { return sidebarNavigationFont ?? (sidebarNavigationFont = AppTheme.Font(10.5f)); }
        }

        /// <summary>The message a product read shows; a null error means the platform returned no products.</summary>
        internal static string ProductReadFailure(Exception error)
        {
            // Timeouts and cancellations are checked before the message, so they always get the
            // fixed timeout text.
            if (error == null) return "读取失败：千川未返回商品数据，点击重试。";
            if (error is TimeoutException || error is System.Threading.Tasks.TaskCanceledException) return "读取失败：千川响应超时，点击重试。";
            // Trailing full stops are removed so the sentence reads cleanly; a message of "网络错误。"
            // gives "读取失败：网络错误，点击重试。", and an empty or whitespace message falls back to the
            // exception type name.
            string message = (error.Message ?? string.Empty).Trim().TrimEnd('。', '.');
            return "读取失败：" + (message.Length == 0 ? error.GetType().Name : message) + "，点击重试。";
        }

        /// <summary>
        /// The software root that holds the shared data folder. A development tree keeps the
        /// program under bin\..., with the data beside the project; an installation is its own root.
        /// </summary>
        internal static string ResolveMainSoftwareRoot(string installDirectory)
        {
            // Trailing separators are trimmed so that the DirectoryInfo's Name is the last folder
            // rather than an empty string.
            string root = Path.GetFullPath(installDirectory).TrimEnd('\\', '/');
            // Walks up to the drive root, and the first folder named bin whose parent holds a
            // .csproj decides the result: C:\src\App\bin\Release checks Release, then bin, and
            // returns C:\src\App if App.csproj is there; otherwise the full install path is
            // returned.
            for (DirectoryInfo folder = new DirectoryInfo(root); folder != null; folder = folder.Parent)
            {
                if (string.Equals(folder.Name, "bin", StringComparison.OrdinalIgnoreCase) && folder.Parent != null
                    && folder.Parent.GetFiles("*.csproj").Length > 0)
                    return folder.Parent.FullName;
            }
            return root;
        }

        /// <summary>
        /// One live plan catalog per account, shared by every page that lists or creates that
        /// account's plans. A new advertiser binding starts a new catalog.
        /// </summary>
        private static readonly Dictionary<string, OneCutLivePlanCatalog> planCatalogs = new Dictionary<string, OneCutLivePlanCatalog>(StringComparer.Ordinal);

        /// <summary>
        /// A null account id is stored under the empty string, so null and "" share one catalog.
        /// When the advertiser differs, a new catalog replaces the entry, while pages that still
        /// hold the old reference keep it. The lock lets any thread call this.
        /// </summary>
        internal static OneCutLivePlanCatalog PlanCatalog(string accountId, string advertiserId)
        {
            lock (planCatalogs)
            {
                OneCutLivePlanCatalog catalog;
                if (!planCatalogs.TryGetValue(accountId ?? string.Empty, out catalog) || catalog.AdvertiserId != advertiserId)
                {
                    catalog = new OneCutLivePlanCatalog { AccountId = accountId, AdvertiserId = advertiserId, BindingConfirmedAt = DateTime.Now };
                    planCatalogs[accountId ?? string.Empty] = catalog;
                }
                return catalog;
            }
        }

        /// <summary>
        /// Uses GUID-based account ids so it cannot touch real accounts. It checks, in order: the
        /// same account and advertiser return one instance; a creation confirmed through one
        /// reference is readable through the other; another account sees no plans; a new advertiser
        /// yields a new instance.
        /// </summary>
        internal static void VerifyOneCutAccountPlanSharing()
        {
            string first = "qa-share-" + Guid.NewGuid().ToString("N"), second = first + "-other";
            try
            {
                OneCutLivePlanCatalog oneCut = PlanCatalog(first, "1000001"), autoPlan = PlanCatalog(first, "1000001"), other = PlanCatalog(second, "1000002");
                if (!ReferenceEquals(oneCut, autoPlan)) throw new InvalidOperationException("同一账户的计划清单必须在页面间共享");
                DateTime now = DateTime.Now;
                var plan = new OneCutPlanOption { AccountId = first, PlanId = "7000000001", PlanName = "共享计划", DeliveryType = OneCutPlanCatalogQuery.DeliveryTypes[0] };
                if (!autoPlan.AddConfirmedCreation(plan, now) || !oneCut.ReadPlans(now).Any(p => p.PlanId == plan.PlanId && p.AccountId == first))
                    throw new InvalidOperationException("其他页面新建的计划必须立即出现在一刀不剪计划清单");
                if (other.ReadPlans(now).Count != 0) throw new InvalidOperationException("不同账户的计划清单不能混用");
                if (ReferenceEquals(PlanCatalog(first, "1000003"), oneCut)) throw new InvalidOperationException("账户换绑广告主后必须重建计划清单");
            }
            finally
            {
                // Removal is by key, so it also clears the catalog that replaced the first one
                // during the rebinding check.
                lock (planCatalogs) { planCatalogs.Remove(first); planCatalogs.Remove(second); }
            }
        }

        /// <summary>The creative request that binds a graphic to every product of its plan, in the given order.</summary>
        internal static string BuildGraphicPlanRequestForSelfTest(string[] productIds)
        {
            // A null array serializes as an empty list; ["a","b"] gives
            // {"createMultiProductsCreative":[{"productId":"a"},{"productId":"b"}]}, keeping the
            // input order.
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "createMultiProductsCreative", (productIds ?? new string[0]).Select(id => (object)new Dictionary<string, object> { { "productId", id } }).ToArray() }
            });
        }

        public MainForm()
        {
            // Paired with ResumeLayout(true) below, so sizing and docking are computed once after
            // every control is in place.
            SuspendLayout();
            Text = BrandRuntime.Text("创爆") + " V" + AppVersion;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = AppTheme.Bg;
            Font = AppTheme.Font(9.5f);
            // With no primary screen, a 1920×1080 working area is assumed.
            Rectangle workingArea = Screen.PrimaryScreen == null ? new Rectangle(0, 0, 1920, 1080) : Screen.PrimaryScreen.WorkingArea;
            int dpi = ScreenDpi;
            MinimumSize = AdaptiveDisplayLayout.MinimumWindowSize(workingArea, dpi, new Size(AdaptiveDisplayLayout.CompactWindowLogicalWidth, AdaptiveDisplayLayout.CompactWindowLogicalHeight));
            Size = AdaptiveDisplayLayout.ComfortableWindowSize(workingArea, dpi,
                new Size(AdaptiveDisplayLayout.WideWindowLogicalWidth, AdaptiveDisplayLayout.WideWindowLogicalHeight),
                new Size(AdaptiveDisplayLayout.CompactWindowLogicalWidth, AdaptiveDisplayLayout.CompactWindowLogicalHeight));
            sidebar.BackColor = AppTheme.Panel;
            // The sidebar is whichever is wider: 168 logical pixels at the current DPI, or the
            // tier's percentage of the window width.
            sidebar.Width = Math.Max(AdaptiveDisplayLayout.ToDevicePixels(168, dpi), (int)(Width * AdaptiveDisplayLayout.SidebarWidthPercent(AdaptiveDisplayLayout.ResolveTier(workingArea.Size, dpi)) / 100f));
            sidebar.Padding = new Padding(0, AdaptiveDisplayLayout.ToDevicePixels(12, dpi), 0, 0);
            content.BackColor = AppTheme.Bg;
            // WinForms docks the last-added control first, so the Fill controls are added before
            // their Top and Left siblings; the header then takes the top, the sidebar takes the
            // left, and the Fill controls get what remains.
            sidebar.Controls.Add(navigation);
            sidebar.Controls.Add(CreateBrandHeader(dpi));
            Controls.Add(content);
            Controls.Add(sidebar);
            WindowsApplicationBranding.ApplyExecutableIcon(this);
            LoadAccountSessions();
            RegisterPages();
            ResumeLayout(true);
            TutorialUi.Watch(this);
            // The first registered page is built and shown once layout has resumed.
            if (pages.Count > 0) OpenPage(pages[0].Key);
        }

        private Control CreateBrandHeader(int dpi)
        {
            var header = new Label
            {
                Dock = DockStyle.Top,
                Height = AdaptiveDisplayLayout.ToDevicePixels(56, dpi),
                Text = BrandRuntime.Text("创爆"),
                Font = AppTheme.WeightedFont(14f, FontWeight.SemiBold),
                ForeColor = AppTheme.Primary,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // If the logo cannot load, the failure is logged and the header shows text only.
            try
            {
                Image logo = BrandRuntime.LoadImage("logo-sidebar");
                header.Image = logo;
                header.ImageAlign = ContentAlignment.MiddleLeft;
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "MainForm.CreateBrandHeader", null); }
            return header;
        }

        // Pages: one line each, in sidebar order. A page joins here when its part builds.
        private void RegisterPages()
        {
            // Line order decides both the sidebar order and the page the constructor opens.
            // Activate lambdas run only after OpenPage has called Create. Only pages given a busy
            // callback can block an update, and only material and auto-plan get a deactivate
            // callback.
            AddPage("home", "首页", SidebarIconKind.Home, CreateHomePage, null, () => homePage.ActivateForUser());
            AddPage("qianchuan-account", "千川账户", SidebarIconKind.Account, CreateAccountsPage, null, () => accountsPage.ActivateForUser());
            AddPage("selection-center", "选品中心", SidebarIconKind.Search, CreateSelectionPage);
            AddPage("one-cut", "一刀不剪", SidebarIconKind.OneCut, CreateOneCutPage, null, () => oneCutPage.ActivateForUser());
            AddPage("material-generate", "AI商品卡", SidebarIconKind.Image, CreateMaterialPage, null, () => materialPage.SetPageActive(true), () => materialPage.SetPageActive(false));
            AddPage("ai-graphic", "抖音AI图文", SidebarIconKind.Image, CreateAiGraphicPage, null, () => aiGraphicPage.ActivateForUser());
            AddPage("ai-video", "AI视频", SidebarIconKind.Ai, CreateAiVideoPage, null, () => aiVideoPage.ActivateForUser());
            AddPage("audio-remix", "混剪", SidebarIconKind.Remix, CreateAudioRemixPage, AudioRemixBusyForUpdate, () => audioRemixPage.ActivateForUser());
            AddPage("video-batch", "视频裂变", SidebarIconKind.Batch, CreateVideoBatchPage, null, () => videoBatchPage.ActivateForUser());
            AddPage("graphic-download", "图文下载", SidebarIconKind.Download, CreateGraphicDownloadPage, GraphicDownloadBusyForUpdate, () => graphicDownloadPage.ActivateForUser());
            AddPage("auto-plan", "自动创建计划", SidebarIconKind.AutoPlanRefresh, CreateAutoPlanPage, AutoPlanBusyForUpdate, () => autoPlanPage.SetPageActive(true), () => autoPlanPage.SetPageActive(false));
            AddPage("roi-calculator", "ROI计算器", SidebarIconKind.Calculator, CreateRoiCalculatorPage, null, () => roiCalculatorPage.ActivateForUser());
            AddPage("video-watermark", "视频水印", SidebarIconKind.Video, CreateVideoWatermarkPage, null, () => videoWatermarkPage.ActivateForUser());
            // The diagnostics center is a window of its own, not a page.
            var diagnostics = new RoundedButton { Text = "软件修复工具", SidebarIcon = SidebarIconKind.ShieldCheck, MonochromeNavigation = true, Font = SidebarNavigationFont, Dock = DockStyle.Bottom, Height = AdaptiveDisplayLayout.ToDevicePixels(40, ScreenDpi), BackColor = AppTheme.Panel, ForeColor = AppTheme.Muted, TextAlign = ContentAlignment.MiddleLeft };
            diagnostics.Click += delegate { SoftwareDiagnosticCenter.Open(this); };
            sidebar.Controls.Add(diagnostics);
        }

        /// <summary>
        /// Relies on sidebar.Width having been set already, as the constructor does before
        /// RegisterPages. The button is 16 logical pixels narrower than the sidebar, and its
        /// 8-pixel left margin leaves 8 on the right.
        /// </summary>
        private void AddPage(string key, string title, SidebarIconKind icon, Func<Control> create, Func<string> busyForUpdate = null, Action activate = null, Action deactivate = null)
        {
            var page = new MainPage { Key = key, Title = title, Create = create, BusyForUpdate = busyForUpdate, Activate = activate, Deactivate = deactivate };
            int dpi = ScreenDpi;
            page.Button = new RoundedButton
            {
                Text = title,
                SidebarIcon = icon,
                MonochromeNavigation = true,
                Font = SidebarNavigationFont,
                Width = sidebar.Width - AdaptiveDisplayLayout.ToDevicePixels(16, dpi),
                Height = AdaptiveDisplayLayout.ToDevicePixels(40, dpi),
                Margin = new Padding(AdaptiveDisplayLayout.ToDevicePixels(8, dpi), 2, 0, 2),
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                TextAlign = ContentAlignment.MiddleLeft,
                Tag = key
            };
            page.Button.Click += delegate { OpenPage(key); };
            navigation.Controls.Add(page.Button);
            pages.Add(page);
        }

        /// <summary>
        /// Shows the page with this feature code, building it on first use; the page left is told
        /// it is no longer shown. Unknown codes are ignored.
        /// </summary>
        internal bool OpenPage(string key)
        {
            // Keys match case-insensitively, and the first registration wins.
            MainPage page = pages.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            // Returns false both for unknown keys and while an update hold is active.
            if (page == null || softwareUpdateHolds > 0) return false;
            if (page.View == null)
            {
                Control view = page.Create();
                var child = view as Form;
                if (child != null)
                {
                    // A Form must stop being top-level before Controls.Add will accept it as a
                    // child; WinForms throws otherwise.
                    child.TopLevel = false;
                    child.FormBorderStyle = FormBorderStyle.None;
                }
                view.Dock = DockStyle.Fill;
                content.Controls.Add(view);
                page.View = view;
            }
            // Deactivate runs only when switching away; reopening the active page runs Activate
            // again without a Deactivate before it.
            if (activePage != null && activePage != page && activePage.Deactivate != null) activePage.Deactivate();
            foreach (MainPage other in pages)
            {
                bool active = other == page;
                other.Button.ShowLeftAccent = active;
                other.Button.BackColor = active ? AppTheme.PanelSoft : AppTheme.Panel;
                other.Button.ForeColor = active ? AppTheme.Primary : AppTheme.Text;
                // Pages never opened have no view to hide.
                if (!active && other.View != null) other.View.Visible = false;
            }
            page.View.Visible = true;
            // Brings the view to the front of the other page views inside content.
            page.View.BringToFront();
            activePage = page;
            if (page.Activate != null) page.Activate();
            return true;
        }

        private int ScreenDpi { get { return AdaptiveDisplayLayout.DeviceDpi(this); } }

        internal string ActivePageKey { get { return activePage == null ? null : activePage.Key; } }

        /// <summary>The home dashboard's tiles name the page they open.</summary>
        internal void HandleDashboardAction(string action)
        {
            // Blank actions and a disposed window are ignored; the result of OpenPage is dropped,
            // so an unknown action does nothing.
            if (string.IsNullOrWhiteSpace(action) || IsDisposed) return;
            OpenPage(action.Trim());
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Queued behind the paint of the first layout, so it runs once the window shows its pages.
            BeginInvoke(new MethodInvoker(RaiseFirstFrameRendered));
        }

        private void RaiseFirstFrameRendered()
        {
            // The window can be disposed before the queued call runs.
            if (firstFrameRaised || IsDisposed) return;
            firstFrameRaised = true;
            // The window is up: an update restart is healthy from here on.
            DorberelAutoUpdateBootstrap.SignalStartupHealthy();
            // Copied to a local so the null check and the call see the same delegate.
            EventHandler handler = FirstFrameRendered;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closes ask for confirmation; closes for an update or from other
            // reasons such as Windows shutdown go straight through.
            if (!closingForSoftwareUpdate && e.CloseReason == CloseReason.UserClosing
                && ExitConfirmationDialog.ShowConfirmation(this) != DialogResult.OK)
            {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>Pages that must finish their work before an update may close the window.</summary>
        internal string[] GetSoftwareUpdateBlockers()
        {
            // Only built pages with a busy callback are asked, because a page never opened has no
            // work running; an empty array means the update may proceed.
            var blockers = new List<string>();
            foreach (MainPage page in pages)
            {
                if (page.View == null || page.BusyForUpdate == null) continue;
                string reason = page.BusyForUpdate();
                if (!string.IsNullOrWhiteSpace(reason)) blockers.Add(reason);
            }
            return blockers.ToArray();
        }

        /// <summary>
        /// Keeps the pages from starting new work while an update installs. Null when a page is
        /// still busy, so the caller cannot take the hold.
        /// </summary>
        internal IDisposable HoldForSoftwareUpdate()
        {
            // Holds stack; the sidebar comes back only when the last one is disposed.
            if (GetSoftwareUpdateBlockers().Length > 0) return null;
            softwareUpdateHolds++;
            sidebar.Enabled = false;
            return new SoftwareUpdateHold(this);
        }

        internal void CloseForSoftwareUpdate()
        {
            // Set before Close so OnFormClosing sees it and skips the exit prompt.
            closingForSoftwareUpdate = true;
            Close();
        }

        private sealed class SoftwareUpdateHold : IDisposable
        {
            private MainForm owner;
            internal SoftwareUpdateHold(MainForm owner) { this.owner = owner; }

            public void Dispose()
            {
                // Owner is cleared first so a second Dispose does nothing and cannot decrement the
                // count twice.
                MainForm form = owner;
                owner = null;
                if (form == null || form.IsDisposed) return;
                if (--form.softwareUpdateHolds == 0) form.sidebar.Enabled = true;
            }
        }

        /// <summary>
        /// View stays null until OpenPage first builds the page; Button is set by AddPage.
        /// </summary>
        private sealed class MainPage
        {
            internal string Key, Title;
            internal Func<Control> Create;
            internal Func<string> BusyForUpdate;
            internal Action Activate, Deactivate;
            internal RoundedButton Button;
            internal Control View;
        }
    }
}
