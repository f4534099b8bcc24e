/*
 * Declares the state of the material generator form: fixed string tokens for planning, style and
 * variation settings, and file paths under DataRoot. It also holds the delegates the host
 * supplies, and the flags, timers, caches and control references the form's other members read and
 * write. Busy flags such as materialAnalysisInProgress, materialPlanInProgress and
 * materialImageGenerationInProgress are combined by the helpers to enable or disable actions. The
 * thumbnail caches are guarded by their own lock objects, and their generation counters let
 * results that arrive after a cache clear be dropped. The catalog-reload fields let several reload
 * requests merge into one running background task.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    // The form's field block: the members its pieces set and read (the constructor in
    // MaterialGeneratorForm.cs sets the host delegates and the AI client).
    internal sealed partial class MaterialGeneratorForm
    {
        /// <summary>
        /// The two planning modes, kept as lowercase string tokens rather than an enum.
        /// </summary>
        private const string FastPlanningMode = "fast";
        private const string CustomPlanningMode = "custom";
        /// <summary>
        /// Tokens naming where a material style comes from: chosen dynamically by AI, picked from
        /// the manual library, or a custom AI style.
        /// </summary>
        private const string DynamicAiStyleSource = "dynamic_ai";
        private const string ManualLibraryStyleSource = "manual_library";
        private const string AiCustomStyleSource = "ai_custom";
        /// <summary>
        /// Style usage policies. ApplyStyleUsagePolicyAfterCompletedBatch compares the normalized
        /// policy against these: batch_only clears the chosen style after each finished batch, and
        /// rotate_each_batch moves to the next recommendation. With product, neither branch runs,
        /// so the style stays as it is.
        /// </summary>
        private const string BatchOnlyStylePolicy = "batch_only";
        private const string ProductStylePolicy = "product";
        private const string RotateEachBatchStylePolicy = "rotate_each_batch";
        /// <summary>
        /// Variation levels from least to most varied, kept as string tokens.
        /// </summary>
        private const string StableVariationLevel = "stable";
        private const string BalancedVariationLevel = "balanced";
        private const string RichVariationLevel = "rich";
        /// <summary>
        /// Version tags for the fast template and for the reference-image selection logic.
        /// </summary>
        private const string FastTemplateVersion = "fast-template-v1";
        private const string AnalysisImageSelectionVersion = "reference-selection-v1";
        /// <summary>
        /// Defaults that seed selectedAspectRatio and selectedImageQuality before any user choice.
        /// </summary>
        private const string DefaultMaterialAspectRatio = "1:1 方图";
        private const string DefaultMaterialImageQuality = "2K";
        /// <summary>
        /// Placeholder texts for the search and instruction boxes. While a placeholder is showing,
        /// the matching ShowingPlaceholder flag is set, so the text is not taken as input;
        /// CurrentCreativePlanSignature, for example, treats it as an empty instruction.
        /// </summary>
        private const string SearchPlaceholderText = "搜索商品名称或ID";
        private const string InstructionPlaceholderText = "补充生成要求（可选）";
        /// <summary>
        /// Standard Win32 message codes for painting and for switching a window's redraw on or off.
        /// They are meant for the SendMessage import declared with the helpers.
        /// </summary>
        private const int WM_PAINT = 0x000F;
        private const int WM_SETREDRAW = 0x000B;

        /// <summary>
        /// Static readonly paths computed once, when the type initializes, from DataRoot.
        /// HasFreshDouDianProductData judges freshness by the last write time of ProductsTsv.
        /// </summary>
        private static readonly string DouDianSchoolDir = Path.Combine(DataRoot, "doudian_school");
        private static readonly string ShopScanJson = Path.Combine(DataRoot, "doudian_shop_scan.json");
        private static readonly string ShopHttpDebugJson = Path.Combine(DataRoot, "doudian_shop_http_debug.json");
        private static readonly string ProductsTsv = Path.Combine(DataRoot, "doudian_products.tsv");
        private static readonly string ProductsJson = Path.Combine(DataRoot, "doudian_products.json");
        private static readonly string ProductsImageManifest = Path.Combine(DataRoot, "doudian_products_images.json");
        private static readonly string ProductsImageSummary = Path.Combine(DataRoot, "doudian_products_images_summary.json");
        private static readonly string ProductImagesCacheDir = Path.Combine(DataRoot, "product_images_cache");

        // Set by the constructor.
        private readonly string serviceUrl;
        /// <summary>
        /// The AI service client. Helpers that talk to the service return early when it is null.
        /// </summary>
        private readonly QianchuanAiService aiService;
        /// <summary>
        /// Host-supplied delegates. loggedShopProvider and loggedShopKeyProvider may return null;
        /// the helpers treat a null provider or a null result as an empty list.
        /// </summary>
        private readonly Func<Task<bool>> embeddedProductSync;
        private readonly Func<IEnumerable<string>> loggedShopProvider;
        private readonly Func<IEnumerable<string>> loggedShopKeyProvider;
        private readonly Func<string> currentShopNameProvider;
        /// <summary>
        /// Given a shop name, returns raw plan entries; ParseUploadPlanOption splits each one into
        /// name, plan id and product ids.
        /// </summary>
        private readonly Func<string, IEnumerable<string>> qianchuanPlanProvider;
        private readonly Func<string, Task<bool>> qianchuanPlanRefresh;
        private readonly QianchuanImageUploadHandler qianchuanImageUploadHandler;
        private readonly Func<string> productSyncSummaryProvider;

        // Host hooks the page may be given; left null they report the entry as not ready.
        internal Func<string, bool, Task> AiProductLogin { get; set; }
        internal Func<Task> AiProductSyncSelected { get; set; }
        internal Func<string, bool> AiProductShopStateProvider { get; set; }
        internal Action<bool> UploadPlanNavigate { get; set; }
        internal Func<string, string> UploadPlanSessionProblem { get; set; }
        /// <summary>
        /// Empty means no shop filter: MatchesAiProductShop then accepts a product from any shop
        /// the state provider accepts.
        /// </summary>
        internal string AiProductSelectedShopKey { get; set; } = string.Empty;
        private int AiProductSelectionGeneration;
        private Func<MaterialProduct, string> saveConfirmedProductCallback;
        private Func<Task<bool>> embeddedFullDetailScan;
        /// <summary>
        /// A fresh 32-character hex id (format "N", no hyphens) for each form instance.
        /// </summary>
        private string CardPresentationOwner = Guid.NewGuid().ToString("N");
        /// <summary>
        /// True once the web surface reports ready. RefreshProductCardChrome then collapses the
        /// native top row to zero height.
        /// </summary>
        private bool UsesProductCardWebHeader => materialGenerateWebSurface != null && materialGenerateWebSurface.ReadyForDiagnostics;
        private bool ManualStyleUpgradeConfirmed;
        private Button TemplateGenerationOrStopButton;

        // Products and settings.
        private List<MaterialProduct> products = new List<MaterialProduct>();
        /// <summary>
        /// Loaded when the form instance is constructed, before any control exists.
        /// </summary>
        private MaterialUiSettings uiSettings = MaterialUiSettings.Load();
        private int productTotalCount;
        private string detectedShopName = string.Empty;
        private string selectedAspectRatio = DefaultMaterialAspectRatio;
        private string selectedImageQuality = DefaultMaterialImageQuality;
        private string selectedGenerationTemplate = "\u0041\u0049\u667a\u80fd\u6df7\u6392";
        private string selectedMaterialStyle = "AI智能匹配";
        private string selectedStyleLockJson = "{}";
        /// <summary>
        /// Empty means no job is tracked. The poll timer stops itself when it finds this empty, and
        /// RecoverLatestGenerationJobAsync does nothing while it is set.
        /// </summary>
        private string activeGenerationJobId = string.Empty;
        /// <summary>
        /// When blank, AddEmptyGalleryState shows its default hint; AddGeneratingGalleryState fills
        /// it with the generating message.
        /// </summary>
        private string galleryPlaceholderStateText = string.Empty;
        /// <summary>
        /// DateTime.MinValue (the default) means never synced.
        /// RefreshMaterialLastSyncLabelFromCatalog shows the not-yet-synced text for it and only
        /// ever moves it forward.
        /// </summary>
        private DateTime templateSyncLastAt;

        // Work state.
        private bool materialAnalysisInProgress;
        /// <summary>
        /// Analysis, planning and image generation together form the busy state that disables the
        /// generate and smart-recommend buttons. The upload and product-sync flags are not part of
        /// that check.
        /// </summary>
        private bool materialPlanInProgress;
        private bool materialImageGenerationInProgress;
        /// <summary>
        /// While set, TryBeginQianchuanUploadExecution refuses to start, and
        /// StopQianchuanImageUploadWorkspaceAsync waits for it to clear.
        /// </summary>
        private bool materialImageUploadInProgress;
        private bool materialProductSyncInProgress;
        private bool materialJobPollInProgress;
        /// <summary>
        /// Keeps QueueGenerationJobRecovery from posting a second recovery while one is pending or
        /// running; it is reset in that recovery's finally block.
        /// </summary>
        private bool materialJobRecoveryQueued;
        /// <summary>
        /// Created on first use by StartGenerationJobPolling, with a 2-second interval and one Tick
        /// handler for the form's lifetime.
        /// </summary>
        private System.Windows.Forms.Timer materialJobPollTimer;
        /// <summary>
        /// Replaced with a new source each time TryBeginQianchuanUploadExecution succeeds; cancel
        /// and stop cancel the current one.
        /// </summary>
        private CancellationTokenSource materialImageUploadCancellation;
        private bool isCompletingPreviewImages;
        private bool materialPageActive;
        private int materialUiWorkGeneration;
        private bool cardSwitching;

        // Shared catalog reload.
        private bool materialCatalogReloadPending;
        /// <summary>
        /// Sticky OR across merged requests, so a request that asked to update the sync time is not
        /// lost when a later one did not.
        /// </summary>
        private bool materialCatalogUpdateSyncTime;
        private string materialCatalogReloadMessage = string.Empty;
        /// <summary>
        /// Non-null while a background reload is running; its completion source is handed to
        /// ReloadMaterialCatalogInBackground.
        /// </summary>
        private Task<bool> materialCatalogReloadTask;

        // Initial load.
        private bool materialDataInitialized;
        private bool materialDataInitializationQueued;
        private bool materialInitialDataLoadComplete;
        private bool materialInitialDataLoadResultPending;
        private bool materialInitialDataReadComplete;
        private bool materialInitialImageRefreshComplete;
        private bool materialInitialImageRefreshQueued;
        private bool materialInitialImagesDeferred;
        private bool initialMaterialContentReadyReported;
        private bool initialMaterialContentFailureReported;
        private MaterialProductLoadResult pendingMaterialInitialDataLoadResult;
        private System.Windows.Forms.Timer materialInitialLoadTimer;
        private System.Windows.Forms.Timer materialInitialImageTimer;
        private System.Windows.Forms.Timer materialResizeTimer;
        private System.Windows.Forms.Timer materialSecondaryTabsWarmupTimer;
        private bool materialSecondaryTabsWarmupQueued;
        private System.Windows.Forms.Timer materialAiCacheSaveTimer;
        private bool materialAiCacheSavePending;
        private int restorePaintTrackingGeneration;
        private int restorePaintCompletedGeneration;

        // Caches.
        private readonly Dictionary<string, Font> materialFontCache = new Dictionary<string, Font>();
        /// <summary>
        /// Product-image thumbnails keyed by MaterialThumbnailCacheKey (lowercased path plus size).
        /// Readers always get a copy, and all access goes through materialThumbnailCacheLock.
        /// </summary>
        private readonly Dictionary<string, Image> materialThumbnailCache = new Dictionary<string, Image>();
        /// <summary>
        /// Keys whose decode is under way. StoreMaterialThumbnail removes a key whether or not the
        /// result is kept.
        /// </summary>
        private readonly HashSet<string> materialThumbnailLoadingKeys = new HashSet<string>();
        private readonly object materialThumbnailCacheLock = new object();
        /// <summary>
        /// Counter compared by StoreMaterialThumbnail against the generation captured when a decode
        /// began; a mismatch discards the result.
        /// </summary>
        private int materialThumbnailCacheGeneration;
        /// <summary>
        /// Thumbnails of generated images. ClearGeneratedThumbnailCache disposes them all and bumps
        /// generatedThumbnailCacheGeneration under generatedThumbnailCacheLock.
        /// </summary>
        private readonly Dictionary<string, Image> generatedThumbnailCache = new Dictionary<string, Image>();
        private readonly object generatedThumbnailCacheLock = new object();
        private int generatedThumbnailCacheGeneration;
        /// <summary>
        /// Sets and maps for upload-history previews and upload thumbnail jobs;
        /// qianchuanUploadThumbnailSync is the lock object for the thumbnail jobs.
        /// </summary>
        private readonly Dictionary<string, string> qianchuanUploadHistoryPreviewCache = new Dictionary<string, string>();
        private readonly HashSet<string> materialWebPreviewPending = new HashSet<string>();
        private readonly HashSet<string> qianchuanUploadThumbnailJobs = new HashSet<string>();
        private readonly object qianchuanUploadThumbnailSync = new object();
        /// <summary>
        /// Slot state and layout signatures of the generation gallery as last drawn.
        /// </summary>
        private readonly Dictionary<int, string> renderedGenerationSlotStates = new Dictionary<int, string>();
        private string renderedGenerationLayoutKey;
        private string renderedGenerationSlotSignature;
        /// <summary>
        /// Placeholder artwork shared by key (index|state|title).
        /// CreateAssetGenerationStateStackBitmap disposes and clears it all once it holds more than
        /// 24 entries.
        /// </summary>
        private readonly Dictionary<string, Image> generationStateStackBitmaps = new Dictionary<string, Image>();

        // Card metadata (price and capabilities).
        private readonly CancellationTokenSource cardPresentationLifetime = new CancellationTokenSource();
        private string cardMetadataOwner;
        private bool cardMetadataBusy;
        /// <summary>
        /// ProductCardState compares this against DateTime.UtcNow, so it must hold a UTC time; an
        /// expired value triggers RefreshCardMetadata.
        /// </summary>
        private DateTime cardMetadataExpires;
        private DateTime cardMetadataRetry;
        private string cardMetadataMessage = string.Empty;
        /// <summary>
        /// No value means the price is unknown; it is sent to the page as null.
        /// </summary>
        private decimal? cardUnitPrice;
        private Dictionary<string, object> cardCapabilities = new Dictionary<string, object>();

        // Tabs and web hosts.
        private TabControl materialTabs;
        private TabPage materialGenerateTabPage;
        private TabPage materialUploadTabPage;
        private TabPage materialHistoryTabPage;
        private MaterialGenerateWebSurface materialGenerateWebSurface;
        private MaterialUploadWebHost materialUploadWebHost;
        private MaterialUploadHistoryWebHost materialUploadHistoryWebHost;
        private MaterialLoadingPanel materialGenerateLoadingPanel;
        private System.Windows.Forms.Timer materialGenerateBuildTimer;
        /// <summary>
        /// Built and queued flags let each tab's content be built once, on demand, rather than at
        /// construction.
        /// </summary>
        private bool materialGenerateTabBuilt;
        private bool materialGenerateTabBuildQueued;
        private bool materialGenerateFirstRevealDone;
        private bool materialGenerateRevealQueued;
        private bool materialUploadTabBuilt;
        private bool materialHistoryTabBuilt;

        // Layout.
        private TableLayoutPanel materialRootLayout;
        private TableLayoutPanel materialTitleLayout;
        private TableLayoutPanel materialTopActionsLayout;
        private TableLayoutPanel materialTopBarLayout;
        private RowStyle materialTopRowStyle;
        private RowStyle materialHeaderRowStyle;
        private RowStyle productSelectorRowStyle;
        private RowStyle productSelectorHandleRowStyle;
        private RowStyle materialMainImagesRowStyle;
        private RowStyle materialMainImagesHandleRowStyle;
        private RowStyle materialInstructionRowStyle;
        private RowStyle materialInstructionHandleRowStyle;
        private RowStyle materialRecommendRowStyle;
        private RowStyle materialRecommendHandleRowStyle;
        private ColumnStyle productColumnStyle;
        private ColumnStyle productDragColumnStyle;
        private ColumnStyle downloadButtonColumnStyle;
        /// <summary>
        /// Client sizes remembered from earlier layout passes, plus re-entry flags for the layout
        /// routines.
        /// </summary>
        private Size lastAppliedRootBoundsSize;
        private Size lastMaterialLayoutRefreshSize;
        private Size lastMaterialUiSettingsSize;
        private Size lastQueuedMaterialLayoutSize;
        private Size lastTemplateWorkspaceLayoutSize;
        private Size externalLayoutClientSize;
        private bool externalLayoutTransitioning;
        private bool materialExternalLayoutApplying;
        private bool materialLayoutRefreshing;
        private bool materialDeferredTemplateLayoutQueued;
        private System.Windows.Forms.Timer materialDeferredTemplateLayoutTimer;
        private TableLayoutPanel templateWorkspaceLayout;
        private TableLayoutPanel templateBottomActionLayout;
        private CardPanel templateBottomCard;
        private Panel templateBottomStatusIcon;
        private TableLayoutPanel templateBottomStatusLayout;
        private bool templateBottomTextLayoutApplying;
        private RowStyle templateBottomRowStyle;
        private RowStyle templateConfigFirstRowStyle;
        private RowStyle templateConfigRowStyle;
        private RowStyle templateConfigSecondRowStyle;
        private RowStyle templateGalleryHeaderRowStyle;
        private RowStyle templateReferenceRowStyle;
        private RowStyle templateRightHeaderRowStyle;
        private TableLayoutPanel templateRightImageLayout;
        private RowStyle templateRightImageRowStyle;
        private TableLayoutPanel templateRightPanelLayout;
        private bool templateRightPreviewLayoutApplying;
        private RowStyle templateRightPreviewRowStyle;
        private RowStyle templateRightThumbRowStyle;
        private CardPanel templateWorkflowCard;
        private TableLayoutPanel templateWorkflowLayout;
        private RowStyle templateWorkflowRowStyle;
        private TableLayoutPanel[] templateWorkflowStepLayouts;
        private Label[] materialWorkflowStepLabels;
        private Control[] materialWorkflowStepCircles;
        private Control[] materialWorkflowStepLines;
        /// <summary>
        /// -1 means no workflow step has been rendered yet, so the first render always draws.
        /// </summary>
        private int renderedMaterialWorkflowStep = -1;
        private Control renderedMaterialWorkflowFirstControl;

        // Drag adjustment.
        private bool materialDragMode;
        private bool materialDragging;
        private MaterialDragTarget materialDragTarget;
        private Control materialDragControl;
        private Point materialDragStartPoint;
        private int materialDragStartValue;
        private readonly List<Control> materialDragHandles = new List<Control>();
        private Button layoutAdjustButton;
        /// <summary>
        /// Separate drag state for moving the generate action panel; it keeps the start location of
        /// the control as well as the pointer.
        /// </summary>
        private bool generateActionDragging;
        private Control generateActionDragControl;
        private Control generateActionDragHost;
        private Panel generateActionDragPanel;
        private Point generateActionDragStartPoint;
        private Point generateActionDragStartLocation;

        // Controls of the generate page.
        private Label topTitleLabel;
        private Label topHintLabel;
        private Label statusLabel;
        private ProgressBar progressBar;
        private Label materialLastSyncLabel;
        private Button materialSyncProductsButton;
        private Button materialOpenOutputButton;
        private Button materialEvaluationButton;
        private Button topGenerateButton;
        private Button generateButton;
        private Button generationRecordsButton;
        private Button qianchuanImageUploadButton;
        private Button templateSaveConfigurationButton;
        private Button smartRecommendButton;
        private Button inlineCycleStyleButton;
        private Button inlineUseStyleButton;
        private Button selectedStyleMainButton;
        private Button combinedAnalysisButton;
        private readonly List<Button> materialTemplateButtons = new List<Button>();
        private Panel actionControlSurface;
        private Panel generateActionPanel;
        private Panel countInputActionPanel;
        private Panel countLabelActionPanel;
        private Label generateActionSummaryLabel;
        /// <summary>
        /// Source of CurrentRequestedImageCount, which feeds the plan signature, the web state and
        /// the generation request.
        /// </summary>
        private NumericUpDown imageCountBox;
        private TextBox instructionBox;
        /// <summary>
        /// Set while the box shows InstructionPlaceholderText; CurrentCreativePlanSignature then
        /// counts the instruction as empty.
        /// </summary>
        private bool instructionBoxShowingPlaceholder;
        private Label instructionCountLabel;
        private Label instructionTitleLabel;
        private TextBox searchBox;
        private bool searchBoxShowingPlaceholder;
        private SearchPlaceholderMessageFilter searchPlaceholderMessageFilter;
        private ComboBox shopBox;
        private Label shopSelectorLabel;
        private ComboBox sortBox;
        private UploadTargetComboBox templateShopFilterBox;
        /// <summary>
        /// True only while RefreshShopOptions refills the shop boxes, bracketing the selection
        /// changes that refill makes.
        /// </summary>
        private bool materialUpdatingShopOptions;
        private Button soldButton;
        private Button warehouseButton;
        private Label productCountLabel;
        private Button productPrevPageButton;
        private Button productPageButton;
        private Button productNextPageButton;
        private Label referenceImageCountLabel;
        private Label selectedProductSummaryLabel;
        private Label selectedImagesSummaryLabel;
        private Label selectedPointsSummaryLabel;
        private FlowLayoutPanel selectedSellingPointPanel;
        private Label creativePlanTitleLabel;
        private Label galleryTitleLabel;
        private Label galleryProgressLabel;
        private MainBufferedFlowLayoutPanel materialAssistantPanel;
        private Label materialAssistantHeaderStatusLabel;
        private bool materialAssistantRendering;
        private Panel stylePanelHost;

        // Generation records.
        private Panel generationRecordsPanel;
        private Label generationRecordsHeaderStatusLabel;
        private FlowLayoutPanel generationRecordsListPanel;
        private UploadTargetComboBox generationRecordsShopFilterBox;
        private bool generationRecordsUpdatingFilter;
        /// <summary>
        /// Counts shown in the generation-record header: active jobs and all jobs.
        /// </summary>
        private int generationRecordActiveCount;
        private int generationRecordTotalCount;

        // Qianchuan image upload.
        private ComboBox qianchuanUploadWorkspacePlanBox;
        /// <summary>
        /// Text log of the upload workspace. LogLine appends timestamped lines,
        /// SetQianchuanImageUploadStatus replaces it, and the log download writes it to disk.
        /// </summary>
        private string qianchuanUploadWorkspaceLog = string.Empty;
        private MainBufferedFlowLayoutPanel qianchuanUploadWorkspaceQueuePanel;
        private Label qianchuanUploadWorkspaceProgressLabel;
        private Button qianchuanUploadWorkspaceRefreshButton;
        private Button qianchuanUploadWorkspaceStartButton;
        private Label qianchuanUploadWorkspaceShopLabel;
        private Label qianchuanUploadWorkspaceStateLabel;
        private Label qianchuanUploadWorkspaceSummaryLabel;
        private bool qianchuanUploadWorkspaceNativeInitialized;
        /// <summary>
        /// While true, WaitForQianchuanUploadWorkspaceResumeAsync holds the upload loop, checking
        /// every 250 ms; cancel and stop clear it.
        /// </summary>
        private bool qianchuanUploadWorkspacePaused;
        private int qianchuanUploadWorkspaceRetryCount = 1;
        private string qianchuanUploadWorkspaceBatchPlanName;
        /// <summary>
        /// Item ids left out of the upload, compared with ordinal (case-sensitive) rules.
        /// </summary>
        private readonly HashSet<string> qianchuanUploadWorkspaceExcludedItems = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Values are product ids tied to images; UploadSourceProductIds adds them to the current
        /// product's id.
        /// </summary>
        private readonly Dictionary<string, string> materialUploadImageProducts = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Plan list captured when a batch starts; UploadSelectedPlan prefers it over a fresh
        /// UploadPlanOptions call.
        /// </summary>
        private List<MaterialUploadPlanOption> materialUploadBatchPlanOptions;
        /// <summary>
        /// The scope string from UploadConfirmationScope that the user last confirmed. It skips the
        /// confirmation only while shop, plan and source products stay the same.
        /// </summary>
        private string materialUploadConfirmedScope;
        /// <summary>
        /// -1 means plans have not been loaded yet, as distinct from zero plans found.
        /// </summary>
        private int materialUploadLoadedPlanCount = -1;
        private string materialUploadPlanError = string.Empty;
        private bool materialUploadPlanRefreshing;
        private string materialUploadPlansLoadedShop;
        private string materialUploadSelectedShop;

        // Upload history.
        private MainBufferedFlowLayoutPanel qianchuanUploadHistoryListPanel;
        private bool qianchuanUploadHistoryNativeInitialized;
        private Label qianchuanUploadHistorySummaryLabel;
    }
}
