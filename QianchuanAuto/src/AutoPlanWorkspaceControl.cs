/*
 * Hosts the automatic plan workspace: a WinForms control that keeps product views, selections,
 * publish status, thumbnails and per-account catalog snapshots, and that calls back to the host
 * for the current account, the store list, store switching, product and plan-status refreshes, and
 * publishing. The constructor loads the task journal, builds the UI, loads the rule template and
 * refreshes the queue, then puts a web surface on top. Activation and account notifications all
 * lead to SynchronizeCurrentAccount, either directly or queued through BeginInvoke. A generation
 * counter makes stale queued calls exit. Synchronization resets per-account state when the
 * identity changes and reuses a cached snapshot if there is one. When the presentation fingerprint
 * is unchanged, it only makes sure products are loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        private const string DefaultNameTemplate = "商品简称-日期-序号";
        private const string SearchPlaceholder = "搜索商品名称或ID";
        private const int ProductPageSize = 5;
        private readonly string dataRoot;
        private readonly string materialJobsRoot;
        /// <summary>
        /// Set in the constructor to a versioned JSON file directly under dataRoot, as are the rule
        /// template and material index paths below.
        /// </summary>
        private readonly string taskStorePath;
        private string taskJournalLoadError;
        private readonly string ruleTemplateStorePath;
        private readonly string materialIndexStorePath;
        private readonly Func<AutoPlanAccountContext> accountProvider;
        private readonly Func<IList<AutoPlanStoreOption>> storeOptionsProvider;
        private readonly Func<string, bool> switchStore;
        private readonly Func<Task<bool>> refreshSharedProductsAsync;
        private readonly Func<Task<bool>> refreshPlanStatusesAsync;
        /// <summary>
        /// Receives the tasks to publish, a progress callback taking two integers and a message,
        /// and the token from publishCancellation, which SetPageActive cancels when the page is
        /// deactivated.
        /// </summary>
        private readonly Func<IList<AutoPlanTaskRecord>, Action<int, int, string>, CancellationToken, Task> publishTasksAsync;
        private readonly Action returnToAccount;
        private int hiddenWarehouseProductCount;
        /// <summary>
        /// Has an initial and maximum count of one, so only one holder at a time can run a material
        /// index scan.
        /// </summary>
        private readonly SemaphoreSlim materialIndexScanGate = new SemaphoreSlim(1, 1);
        private readonly List<AutoPlanTaskRecord> tasks = new List<AutoPlanTaskRecord>();
        private readonly List<AutoPlanProductView> productViews = new List<AutoPlanProductView>();
        /// <summary>
        /// Like the other identity maps here, compares keys case-insensitively, so identities that
        /// differ only in letter case share one entry. SynchronizeCurrentAccount clears it when the
        /// account identity changes.
        /// </summary>
        private readonly Dictionary<string, bool> selectedByIdentity = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> publishStatusByIdentity = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Image> thumbnails = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> thumbnailLoadsInFlight = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> thumbnailLoadAttempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by account identity. When SynchronizeCurrentAccount switches to an identity that
        /// has an entry, it reapplies that snapshot's products and material index instead of
        /// starting from an empty list.
        /// </summary>
        private readonly Dictionary<string, CatalogSnapshot> catalogSnapshots = new Dictionary<string, CatalogSnapshot>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RoundedButton> scopeButtonsByName = new Dictionary<string, RoundedButton>(StringComparer.Ordinal);
        private readonly List<Control> statisticCards = new List<Control>();
        private Panel scrollHost;
        private TableLayoutPanel page;
        private Panel headerLayout;
        private TableLayoutPanel statisticsLayout;
        private TableLayoutPanel mainAreaLayout;
        private Control productCatalogCard;
        private Control rulesPreviewCard;
        private RowStyle pageMainAreaRowStyle;
        private RowStyle pageStatisticsRowStyle;
        private RowStyle pageTaskQueueRowStyle;
        private bool compactPageLayout;
        private int productCurrentPage = 1;
        private bool taskQueueExpanded;

        private Label currentStoreValue;
        private Label currentStoreHint;
        private Label productTotalValue;
        private Label eligibleValue;
        private Label skippedValue;
        private Label lastSyncLabel;
        private Label catalogStateLabel;
        private Label loginStateLabel;
        private ComboBox catalogStoreBox;
        private TextBox searchBox;
        private bool searchPlaceholderActive;
        private ComboBox tableScopeBox;
        private ComboBox ruleScopeBox;
        private DataGridView productGrid;
        private Label productEmptyLabel;
        private TableLayoutPanel productFooterHost;
        private FlowLayoutPanel productPagination;
        /// <summary>
        /// The loaded identity is set when a cached snapshot is reused and emptied when none
        /// exists. The failed identity decides whether an account with no snapshot still counts as
        /// completed.
        /// </summary>
        private string loadingCatalogIdentity = string.Empty;
        private string loadedCatalogIdentity = string.Empty;
        private string failedCatalogIdentity = string.Empty;
        private CatalogLoadState catalogLoadState;
        /// <summary>
        /// The fingerprint last fully applied by SynchronizeCurrentAccount. It stays empty until
        /// the first full pass, so that first pass always refreshes the presentation.
        /// </summary>
        private string synchronizedAccountPresentationFingerprint = string.Empty;

        private NumericUpDown plansPerProductBox;
        private ComboBox deliveryModeBox;
        private NumericUpDown dailyBudgetBox;
        private NumericUpDown roiTargetBox;
        private ComboBox deliveryTimeBox;
        private ComboBox materialRuleBox;
        private ComboBox namingRuleBox;

        private Label previewSelectedValue;
        private Label previewPlanValue;
        private Label previewSkippedValue;
        private Label previewBudgetValue;
        private Label previewTotalBudgetValue;
        private Label previewInitialStateValue;
        private bool combineSelectedProducts;
        private RoundedButton refreshProductsButton;
        private RoundedButton generateTasksButton;
        private RoundedButton saveTemplateButton;
        private RoundedButton taskQueueToggleButton;
        private Label taskActionStatusLabel;

        private AutoPlanQueueMetricLabel taskWaitingValue;
        private AutoPlanQueueMetricLabel taskSuccessValue;
        private AutoPlanQueueMetricLabel taskSkippedValue;
        private AutoPlanQueueMetricLabel taskFailedValue;
        private DataGridView taskQueueGrid;
        private CardPanel taskQueueCard;

        private int loadGeneration;
        private CancellationTokenSource productLoadCancellation;
        private bool pageActive;
        private bool accountSynchronizationQueued;
        /// <summary>
        /// Incremented on each queued synchronization and on deactivation. A queued callback whose
        /// captured value no longer matches returns without doing anything.
        /// </summary>
        private int accountSynchronizationGeneration;
        /// <summary>
        /// These counters are diagnostic only; several are read through the internal count
        /// properties further down.
        /// </summary>
        private int catalogLoadRequestCount;
        private int catalogLoadStartCount;
        private int catalogLoadDeduplicatedCount;
        private int catalogClearCount;
        private int thumbnailBackgroundLoadCount;
        private int thumbnailSynchronousPaintIoCount;
        private Image thumbnailPlaceholder;
        private Font productGridNameFont;
        private Font productGridIdFont;
        private Font productGridStatusFont;
        private Font thumbnailPlaceholderFont;
        private int materialIndexReusedJobCount;
        private int materialIndexScannedJobCount;
        private long materialIndexElapsedMilliseconds;
        /// <summary>
        /// Starts as true, so newly created plans default to being paused until this flag is
        /// changed.
        /// </summary>
        private bool autoPauseAfterCreation = true;
        private bool refreshing;
        private bool productSyncPreview;
        private string productSyncMessage = string.Empty;
        private bool planStatusRefreshing;
        private readonly AutoPlanManualRefreshQueue manualRefreshQueue = new AutoPlanManualRefreshQueue();
        private bool drainingManualRefreshQueue;
        private bool publishing;
        private IList<AutoPlanTaskRecord> lastCompletedPublishBatch;
        private string currentAccountIdentity = string.Empty;
        private string webSearchQuery = string.Empty;
        private string webCurrentProductIdentity = string.Empty;
        private int combinedPlanCount = 1;
        private CancellationTokenSource publishCancellation;
        private bool syncingScopeControls;
        private readonly HashSet<string> staleProductCatalogs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly AutoPlanThumbnailCache remoteProductThumbnails = new AutoPlanThumbnailCache();
        private AutoPlanWebSurface webSurface;
        private bool publicationConfirmationOpen;
        /// <summary>
        /// True while any publish, product refresh, plan-status refresh or manual-refresh draining
        /// is in progress.
        /// </summary>
        internal bool BusyForSoftwareUpdate { get { return publishing || refreshing || planStatusRefreshing || drainingManualRefreshQueue; } }
        internal bool CatalogLoadCompleted { get; private set; }
        internal int LoadedProductCount { get { return productViews.Count; } }
        /// <summary>
        /// Counted fresh on every read by checking CanCreate on each loaded view; it is not cached.
        /// </summary>
        internal int EligibleProductCount { get { return productViews.Count(view => view.CanCreate); } }
        internal string WebImageRoot { get { return dataRoot; } }
        internal Action OpenDouyinProductLogin;
        internal Action OpenShopLogin;
        internal Action OpenQianchuanLogin;
        internal Func<IDisposable> ReservePlanStatusPriority;
        private IDisposable statusPriorityReservation;
        private bool statusPriorityDisposeHook;
        private string statusRequestedShop;
        private string statusPriorityShop;
        private IDisposable executingStatusReservation;
        private string executingStatusShop;
        internal int CatalogLoadStartCount { get { return catalogLoadStartCount; } }
        internal int CatalogClearCount { get { return catalogClearCount; } }
        internal int ThumbnailSynchronousPaintIoCount { get { return thumbnailSynchronousPaintIoCount; } }

        /// <summary>
        /// Yields one key=value line per measurement, printing "null" for controls that are not
        /// built yet. The pageClientVisible line reports fixed sizes chosen by compactPageLayout,
        /// not measured bounds.
        /// </summary>
        internal IEnumerable<string> UiQaDiagnosticLines()
        {
            yield return "autoPlan.page=" + (page == null ? "null" : (page.Bounds.Width + "x" + page.Bounds.Height));
            yield return "autoPlan.pageScreenOrigin=" + (page == null ? "null" : page.PointToScreen(System.Drawing.Point.Empty).ToString());
            yield return "autoPlan.pageClientVisible=0,0," + (compactPageLayout ? "1376" : "1181") + ",1200";
            yield return "autoPlan.pageAutoScaleMode=" + AutoScaleMode;
            yield return "autoPlan.scrollClient=" + (scrollHost == null ? "null" : (scrollHost.ClientSize.Width + "x" + scrollHost.ClientSize.Height));
            yield return "autoPlan.scrollVertical=" + (scrollHost == null ? "null" :
                (scrollHost.VerticalScroll.Minimum + "," + scrollHost.VerticalScroll.Value + "," + scrollHost.VerticalScroll.Maximum + "," +
                 scrollHost.VerticalScroll.LargeChange + "," + scrollHost.VerticalScroll.SmallChange));
            yield return "autoPlan.scrollDisplay=" + (scrollHost == null ? "null" :
                (scrollHost.DisplayRectangle.X + "," + scrollHost.DisplayRectangle.Y + "," + scrollHost.DisplayRectangle.Width + "," + scrollHost.DisplayRectangle.Height + "," +
                 "auto=" + scrollHost.AutoScroll + ";hscroll=" + scrollHost.HorizontalScroll.Visible + ";vscroll=" + scrollHost.VerticalScroll.Visible));
            yield return "autoPlan.buttonRight=" + (generateTasksButton == null ? "null" : generateTasksButton.Bounds.Right.ToString())
                + ".saveRight=" + (saveTemplateButton == null ? "null" : saveTemplateButton.Bounds.Right.ToString());
            yield return "autoPlan.buttons=" + BoundsRelativeToPage(generateTasksButton)
                + ",save=" + BoundsRelativeToPage(saveTemplateButton);
        }

        /// <summary>
        /// Maps the control's client rectangle to screen coordinates and then back into the page's
        /// client space. It returns "null" when the page or control is missing or disposed, and
        /// "unavailable" if either conversion throws.
        /// </summary>
        private string BoundsRelativeToPage(Control control)
        {
            if (page == null || control == null || control.IsDisposed) return "null";
            try { return page.RectangleToClient(control.RectangleToScreen(control.ClientRectangle)).ToString(); }
            catch { return "unavailable"; }
        }

        /// <summary>
        /// Stores the host callbacks, derives the store paths from sharedDataRoot, and then builds
        /// state and UI in a fixed order. The web surface is added last so it sits above everything
        /// BuildUi created.
        /// </summary>
        public AutoPlanWorkspaceControl(
            string sharedDataRoot,
            string generatedMaterialJobsRoot,
            Func<AutoPlanAccountContext> currentAccountProvider,
            Func<IList<AutoPlanStoreOption>> availableStoresProvider,
            Func<string, bool> switchStoreAction,
            Func<Task<bool>> refreshProductsAsync,
            Func<Task<bool>> refreshPlanStatusesAction,
            Func<IList<AutoPlanTaskRecord>, Action<int, int, string>, CancellationToken, Task> publishPlanTasksAsync,
            Action returnToAccountAction)
        {
            dataRoot = sharedDataRoot;
            materialJobsRoot = generatedMaterialJobsRoot;
            taskStorePath = Path.Combine(dataRoot, "qianchuan_auto_plan_tasks_v1.json");
            ruleTemplateStorePath = Path.Combine(dataRoot, "qianchuan_auto_plan_rule_template_v1.json");
            materialIndexStorePath = Path.Combine(dataRoot, "qianchuan_auto_plan_material_index_v1.json");
            accountProvider = currentAccountProvider;
            storeOptionsProvider = availableStoresProvider;
            switchStore = switchStoreAction;
            refreshSharedProductsAsync = refreshProductsAsync;
            refreshPlanStatusesAsync = refreshPlanStatusesAction;
            publishTasksAsync = publishPlanTasksAsync;
            returnToAccount = returnToAccountAction;
            // Disables automatic scaling, so layout sizes stay at their literal pixel values.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = AutoPlanCanvas;
            Dock = DockStyle.Fill;
            productGridNameFont = AppTheme.WeightedFont(9.4F, 500);
            productGridIdFont = AppTheme.WeightedFont(9.4F, 500);
            productGridStatusFont = AppTheme.WeightedFont(9.4F, 500);
            thumbnailPlaceholderFont = AppTheme.Font(9F, FontStyle.Bold);

            LoadTasks();
            BuildUi();
            LoadRuleTemplate();
            RefreshTaskQueue();
            // Gives the web surface its own data folder at dataRoot/webview2/auto-plan.
            webSurface = new AutoPlanWebSurface(this, Path.Combine(dataRoot, "webview2", "auto-plan"));
            Controls.Add(webSurface);
            // Moves the web surface to the top of the z-order, over the controls that BuildUi
            // added earlier.
            webSurface.BringToFront();
        }

        /// <summary>
        /// pageActive is set before queuing, because QueueSynchronizeCurrentAccount returns
        /// immediately while the page is inactive.
        /// </summary>
        public void ActivateForCurrentAccount()
        {
            pageActive = true;
            QueueSynchronizeCurrentAccount();
            if (webSurface != null) webSurface.ActivateForUser();
        }

        internal Task<bool> SetStoreMenuOpenForQaAsync(bool open)
        {
            return webSurface != null ? webSurface.SetStoreMenuOpenForQaAsync(open) : Task.FromResult(false);
        }

        internal Task<bool> SelectNextStoreForQaAsync()
        {
            return webSurface != null ? webSurface.SelectNextStoreForQaAsync() : Task.FromResult(false);
        }

        /// <summary>
        /// becameActive is true only on an inactive-to-active transition, and only then is the
        /// requested status shop reset. Repeated SetPageActive(true) calls still queue
        /// synchronization and request status each time.
        /// </summary>
        public void SetPageActive(bool active)
        {
            bool becameActive = active && !pageActive;
            pageActive = active;
            if (becameActive) statusRequestedShop = null;
            if (webSurface != null) webSurface.SetPageActive(active);
            if (active)
            {
                QueueSynchronizeCurrentAccount();
                RequestVisibleAutoPlanStatus();
                if (webSurface != null) webSurface.ActivateForUser();
            }
            else
            {
                // Bumping the generation and clearing the queued flag make any pending BeginInvoke
                // synchronization exit, and they let the next activation queue a new one.
                accountSynchronizationGeneration++;
                accountSynchronizationQueued = false;
                if (publishCancellation != null) publishCancellation.Cancel();
            }
        }

        /// <summary>
        /// Synchronizes right away without checking pageActive or queuing, so the data can be
        /// prepared while the page is hidden.
        /// </summary>
        public void WarmForCurrentAccount()
        {
            SynchronizeCurrentAccount();
        }

        /// <summary>
        /// Coalesces requests. For example, if two calls arrive before the message loop runs, the
        /// second sees accountSynchronizationQueued and returns, so only one synchronization
        /// happens. Without a window handle, BeginInvoke cannot post, so the work runs inline
        /// instead.
        /// </summary>
        private void QueueSynchronizeCurrentAccount()
        {
            if (!pageActive || accountSynchronizationQueued || IsDisposed || Disposing) return;
            if (!IsHandleCreated)
            {
                SynchronizeCurrentAccount();
                return;
            }
            accountSynchronizationQueued = true;
            int generation = ++accountSynchronizationGeneration;
            try
            {
                BeginInvoke((MethodInvoker)(() =>
                {
                    // A newer queue request or a deactivation has changed the generation since
                    // this callback was posted, so this callback is stale.
                    if (generation != accountSynchronizationGeneration) return;
                    // Cleared before the active and disposed checks, so a callback that bails out
                    // still lets later requests queue.
                    accountSynchronizationQueued = false;
                    if (!pageActive || IsDisposed || Disposing) return;
                    SynchronizeCurrentAccount();
                }));
            }
            catch (ObjectDisposedException) { accountSynchronizationQueued = false; }
            catch (InvalidOperationException)
            {
                // BeginInvoke refused to post, for example because the handle went away, so the
                // method falls back to running synchronously while the control is still usable.
                accountSynchronizationQueued = false;
                if (pageActive && !IsDisposed && !Disposing) SynchronizeCurrentAccount();
            }
        }

        /// <summary>
        /// Handles an identity change first: it drops selections, publish state and the last batch,
        /// then reapplies a cached snapshot or an empty catalog. It then compares presentation
        /// fingerprints and skips the UI refresh if nothing relevant changed; products are ensured
        /// loaded on both paths.
        /// </summary>
        private void SynchronizeCurrentAccount()
        {
            AutoPlanAccountContext account = CurrentAccount();
            string identity = AccountIdentity(account);
            // Identities are compared case-insensitively, matching the dictionaries keyed by
            // identity.
            bool accountChanged = !string.Equals(identity, currentAccountIdentity, StringComparison.OrdinalIgnoreCase);
            if (accountChanged)
            {
                currentAccountIdentity = identity;
                productSyncPreview = false;
                productSyncMessage = string.Empty;
                selectedByIdentity.Clear();
                foreach (AutoPlanProductView view in productViews) view.Selected = false;
                SyncScope("勾选商品");
                // Publish status and the completed batch belong to the previous account, so they
                // are discarded rather than shown for the new one.
                publishStatusByIdentity.Clear();
                taskActionStatusLabel.Text = string.Empty;
                lastCompletedPublishBatch = null;
                CatalogSnapshot snapshot;
                if (catalogSnapshots.TryGetValue(identity, out snapshot))
                {
                    ApplyLoadedProducts(account, snapshot.Products, snapshot.MaterialIndex);
                    loadedCatalogIdentity = identity;
                    catalogLoadState = CatalogLoadState.Ready;
                    CatalogLoadCompleted = true;
                }
                else
                {
                    loadedCatalogIdentity = string.Empty;
                    ApplyLoadedProducts(account, new List<SharedProductRecord>(), new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase));
                    // With no snapshot, the catalog counts as completed only when this identity's
                    // last load failed. That way a failed account does not look like it is still
                    // loading.
                    CatalogLoadCompleted = string.Equals(failedCatalogIdentity, identity, StringComparison.OrdinalIgnoreCase);
                }
            }
            string fingerprint = AccountPresentationFingerprint(account);
            // The identity is the same and the fingerprint matches, so the login and presentation
            // refresh is skipped; only loading is ensured.
            if (!accountChanged && string.Equals(fingerprint, synchronizedAccountPresentationFingerprint, StringComparison.Ordinal))
            {
                EnsureProductsLoaded(account, false);
                return;
            }
            if (account != null && roiTargetBox != null)
            {
                // Clamps the account's ROI into the box's range. For example, with a range of 1 to
                // 100, a TargetRoi of 250 becomes 100 and 0 becomes 1; assigning an out-of-range
                // value directly would throw.
                decimal target = Math.Max(roiTargetBox.Minimum, Math.Min(roiTargetBox.Maximum, account.TargetRoi));
                if (roiTargetBox.Value != target) roiTargetBox.Value = target;
            }
            RefreshLoginState(account);
            RefreshAccountPresentation(account);
            // Recomputes decisions and the preview only when there are products to evaluate.
            if (productViews.Count > 0) UpdateProductDecisionsAndPreview();
            EnsureProductsLoaded(account, false);
            // Recorded last, so if an earlier step throws, the fingerprint stays unchanged and the
            // next call repeats the full refresh.
            synchronizedAccountPresentationFingerprint = fingerprint;
        }

        /// <summary>
        /// Joins the fields that affect what the page shows, separated by newlines. Null strings
        /// become empty, the ROI is formatted with the invariant culture, and the inventory time is
        /// written as raw ticks. A null account gives "none".
        /// </summary>
        private static string AccountPresentationFingerprint(AutoPlanAccountContext account)
        {
            if (account == null) return "none";
            return string.Join("\n", new[] {
                account.ShopKey ?? string.Empty,
                account.ShopName ?? string.Empty,
                account.AdvertiserId ?? string.Empty,
                account.TargetRoi.ToString(CultureInfo.InvariantCulture),
                account.HasTrustedShopIdentity ? "1" : "0",
                account.DouyinProductsReady ? "1" : "0",
                account.QianchuanLoginReady ? "1" : "0",
                account.ExistingPlanInventorySyncedAt.Ticks.ToString(CultureInfo.InvariantCulture),
                account.LoginStatus ?? string.Empty
            });
        }

        /// <summary>
        /// Cancels status work tied to the previous account first. On an active page it then
        /// synchronizes immediately rather than queuing; on an inactive page it only makes sure the
        /// current account's products are loaded.
        /// </summary>
        public void NotifyAccountChanged()
        {
            CancelStatusForChangedAccount();
            if (pageActive) SynchronizeCurrentAccount();
            else EnsureProductsLoaded(CurrentAccount(), false);
        }
    }
}
