/*
 * Holds the state of a WinForms window that moves a product through four numbered stages (content
 * plan, generation, editor and publish), with the active stage kept in currentStage. Outside
 * behavior reaches the form in two ways: delegates passed to the constructors, for product sync,
 * session and shop lookups, plan listing, refresh and id lookup, advertiser and session resolution
 * and uploads, and internal delegate fields that a host assigns later. Each long-running AI step
 * has its own cancellation source and in-progress flag, so profile, plan and generation work can
 * be checked or cancelled on its own. The convenience constructors fill in defaults and pass
 * everything on, ending in an overload that takes one more false argument.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private const string DraftAppVersion = "10.353";
        private const int DraftSchemaVersion = 7;
        /// <summary>
        /// Stage indices run from 0 to 3 in workflow order, and StageCount (4) is the exclusive
        /// upper bound, so a valid stage s satisfies 0 &lt;= s &lt; StageCount.
        /// </summary>
        private const int ContentPlanStage = 0;
        private const int GenerationStage = 1;
        private const int EditorStage = 2;
        private const int PublishStage = 3;
        private const int StageCount = 4;
        /// <summary>
        /// Internal event paired with WebContentPlanShellEnabled; both can be set or subscribed
        /// from outside the form within the same assembly.
        /// </summary>
        internal event EventHandler WebContentPlanRequested;
        internal bool WebContentPlanShellEnabled { get; set; }
        /// <summary>
        /// -1 lies outside the 0..3 stage range, so it means that no stage has been requested.
        /// </summary>
        private int webRequestedStage = -1;
        /// <summary>
        /// Each view has its own image slot, so the sample, portrait, thumbnail, recognition and
        /// plan pictures can hold different images at the same time.
        /// </summary>
        private Image sampleProductImage;
        private Image productPortraitImage;
        private Image recentThumbnailImage;
        private Image recognitionProductImage;
        private Image planProductImage;
        private readonly string productDataRoot;
        /// <summary>
        /// Readonly: the data root, AI service and every injected provider are fixed once
        /// construction finishes and cannot be swapped later.
        /// </summary>
        private readonly QianchuanAiService aiService;
        private readonly Func<Task<bool>> productSync;
        /// <summary>
        /// These providers are Func delegates called when needed, so each call reads the current
        /// session slot, shop name or shop key instead of a value captured at construction; the two
        /// shortest constructors pass null for all of them.
        /// </summary>
        private readonly Func<string> currentSessionSlotProvider;
        private readonly Func<string> currentShopNameProvider;
        private readonly Func<string> currentShopKeyProvider;
        /// <summary>
        /// Plan lookups are keyed by a string. The id provider maps two strings to one, and refresh
        /// reports success as a Task&lt;bool&gt;.
        /// </summary>
        private readonly Func<string, IEnumerable<string>> atlasPlanProvider;
        private readonly Func<string, Task<bool>> atlasPlanRefresh;
        private readonly Func<string, string, string> atlasPlanIdProvider;
        private readonly Func<string, string> atlasAdvertiserProvider;
        private readonly Func<string, string> atlasSessionProvider;
        private readonly GraphicQianchuanUploadHandler atlasUploadHandler;
        /// <summary>
        /// Upload cancellation and its progress flag are separate from the AI operation sources, so
        /// cancelling an upload leaves profile, plan and generation work running.
        /// </summary>
        private CancellationTokenSource atlasUploadCancellation;
        private bool atlasUploadInProgress;
        private SharedProductRecord selectedSharedProduct;
        private bool productReadInProgress;
        private Label productRecognitionHeaderLabel;
        private PictureBox productRecognitionPicture;
        private Label productRecognitionTitleValueLabel;
        private Label productRecognitionIdValueLabel;
        private Label productRecognitionShopValueLabel;
        private Label productRecognitionStatusValueLabel;
        private Label productRecognitionUpdatedValueLabel;
        private Label productRecognitionEmptyLabel;
        private Label productRecognitionTipLabel;
        private RoundedButton productRecognitionResetButton;
        private FlowLayoutPanel sharedProductChoiceFlow;
        private TextBox sharedProductSearchBox;
        private ComboBox sharedProductShopFilter;
        private Label sharedProductFilterEmptyLabel;
        private Panel contentHost;
        private Panel publishTabHost;
        private TableLayoutPanel rootLayout;
        private TableLayoutPanel stageNavigationShell;
        private TableLayoutPanel bottomLayout;
        private Label pageStatusLabel;
        private Label headerTitleLabel;
        private Label headerSubtitleLabel;
        private RoundedButton draftButton;
        private RoundedButton previousButton;
        private RoundedButton publishExportButton;
        private RoundedButton nextButton;
        private TableLayoutPanel publishContentListTable;
        private Label publishPreviewTitleLabel;
        private Label publishPreviewBodyLabel;
        private Label publishPreviewTagsLabel;
        private PictureBox publishRelatedProductPicture;
        private Label publishRelatedProductLabel;
        /// <summary>
        /// Publish list position is kept as three separate integers, for the selected item, the
        /// current title candidate and the first row of the visible content window, each starting
        /// at 0.
        /// </summary>
        private int selectedPublishContentIndex;
        private int publishTitleCandidateIndex;
        private int publishContentWindowStart;
        private TextBox productLinkBox;
        /// <summary>
        /// Placeholder texts for the idea, product link and search boxes;
        /// contentPlanIdeaShowingPlaceholder records when the idea box shows its placeholder, so
        /// that text can be told apart from real input.
        /// </summary>
        private const string ContentPlanIdeaPlaceholder = "输入您希望AI调整的画面要求";
        private const string ProductLinkPlaceholder = "粘贴商品链接";
        private const string ProductSearchPlaceholder = "搜索商品名称 / ID";
        private TextBox contentPlanIdeaBox;
        private Label contentPlanGoalSummaryValueLabel;
        private FlowLayoutPanel contentPlanSceneContainer;
        private Label contentPlanSceneSummaryValueLabel;
        private bool contentPlanIdeaShowingPlaceholder;
        private ContentPlanIdeaClickFilter contentPlanIdeaClickFilter;
        private TextBox workTitleBox;
        private TextBox workDescriptionBox;
        private Label workTitleCountLabel;
        private Label workDescriptionCountLabel;
        private int currentStage;
        /// <summary>
        /// Pixel offsets for the count and ratio blocks, with one X/Y pair each for label, choices
        /// and status; all start at 0.
        /// </summary>
        private int generationCountLabelOffsetX;
        private int generationCountLabelOffsetY;
        private int generationCountChoicesOffsetX;
        private int generationCountChoicesOffsetY;
        private int generationCountStatusOffsetX;
        private int generationCountStatusOffsetY;
        private int generationRatioLabelOffsetX;
        private int generationRatioLabelOffsetY;
        private int generationRatioChoicesOffsetX;
        private int generationRatioChoicesOffsetY;
        private int generationRatioStatusOffsetX;
        private int generationRatioStatusOffsetY;
        private Panel generationCountPositionHost;
        private Label generationCountPositionLabel;
        private TableLayoutPanel generationCountPositionChoices;
        private RoundedButton generationCountEditButton;
        private Label generationCountEditHintLabel;
        private Panel generationCountStatusPositionHost;
        private Panel generationRatioPositionHost;
        private Label generationRatioPositionLabel;
        private TableLayoutPanel generationRatioPositionChoices;
        private RoundedButton generationRatioEditButton;
        private Label generationRatioEditHintLabel;
        private Panel generationRatioStatusPositionHost;
        private Label generationStructureSummaryLabel;
        private Panel generationTaskGridHost;
        private Control generationTaskGridControl;
        private Label generationSummaryCountValueLabel;
        private Label generationSummaryRatioValueLabel;
        private PictureBox generationSummaryProductPicture;
        private QianchuanProductAnalysisResult aiGraphicProductAnalysis;
        private AiGraphicClassificationResult aiGraphicClassification;
        private QianchuanCreativePlanResult aiGraphicCreativePlan;
        /// <summary>
        /// One cancellation source per AI operation, so cancelling the profile does not cancel a
        /// plan or a generation run, and the reverse.
        /// </summary>
        private CancellationTokenSource aiProfileCancellation;
        private CancellationTokenSource aiPlanCancellation;
        private CancellationTokenSource aiGenerationCancellation;
        /// <summary>
        /// The running profile and plan tasks are kept next to their in-progress flags, so code can
        /// see or await an operation that is already under way.
        /// </summary>
        private Task<bool> aiProfileOperation;
        private Task<bool> aiPlanOperation;
        private bool aiProfileInProgress;
        private bool aiPlanInProgress;
        /// <summary>
        /// This delegate is a field that a host assigns, not a constructor parameter, so it can
        /// still be null while the form is being built.
        /// </summary>
        internal Func<string, CancellationToken, Task<QianchuanCreativePlanResult>> GraphicCreativePlanRequest;
        private bool aiStageAdvanceInProgress;
        private bool aiGenerationStartPending;
        private bool aiGenerationInProgress;
        private bool aiGenerationHasFailure;
        /// <summary>
        /// Generation bookkeeping: a completed count and a resume index, both starting at 0,
        /// together with a failure flag and pending and in-progress flags.
        /// </summary>
        private int aiGenerationCompletedCount;
        private int aiGenerationResumeIndex;
        private Label aiProfileStatusLabel;
        private Label aiProfileCategoryValueLabel;
        private Label aiProfileConfidenceValueLabel;
        private Label aiProfileMissingValueLabel;
        private Label aiProfileSellingPointsValueLabel;
        private Control aiProfileRetryButton;
        private Control aiProfileCategoryButton;
        private TableLayoutPanel aiProfileCategoryEditorHost;
        private Label aiGenerationStatusValueLabel;
        private Label aiGenerationProgressLabel;
        private BlueProgressTrack aiGenerationProgressTrack;
        private RoundedButton aiGenerationCancelButton;
        private RoundedButton aiGenerationRetryButton;
        /// <summary>
        /// Drag-edit state, with one set for the count block and one for the ratio block: the
        /// control being dragged, the screen point where the drag began and the offsets at that
        /// moment.
        /// </summary>
        private bool generationCountDragEditing;
        private Control generationCountDragTarget;
        private Point generationCountDragStartScreen;
        private int generationCountDragStartOffsetX;
        private int generationCountDragStartOffsetY;
        private bool generationRatioDragEditing;
        private Control generationRatioDragTarget;
        private Point generationRatioDragStartScreen;
        private int generationRatioDragStartOffsetX;
        private int generationRatioDragStartOffsetY;
        private int currentPublishTab;
        private EditorPosterCanvas editorCanvasView;
        private TextBox editorTitleEditor;
        private TextBox editorSubtitleEditor;
        private TableLayoutPanel editorPageListView;
        private Label editorCurrentVersionTitleLabel;
        private Label editorSafetyStatusLabel;
        private Label editorLayerQualityLabel;
        private RoundedButton editorAutoFixButton;
        private RoundedButton editorUndoButton;
        private RoundedButton editorRedoButton;
        private bool editorApplyingState;
        /// <summary>
        /// Draft autosave runs on a WinForms timer, whose Tick fires on the UI thread; the flags
        /// that follow mark when a draft is being restored, being saved or being disposed.
        /// </summary>
        private System.Windows.Forms.Timer draftAutoSaveTimer;
        private bool restoringDraft;
        private bool draftSaveInProgress;
        private bool disposingDraftForm;
        private bool recoveryPromptShown;
        private int draftSavedGeneratedCount;
        private bool adjacentStageWarmupQueued;
        /// <summary>
        /// The scale factor starts at 1, and applyingUnifiedScale marks that a scale pass is in
        /// progress.
        /// </summary>
        private float unifiedScale = 1f;
        private bool applyingUnifiedScale;
        private bool externalRestoreTransitioning;
        private bool externalScaleCheckQueued;
        /// <summary>
        /// Created together with the form and readonly, so this content plan state object is never
        /// replaced; only its contents change.
        /// </summary>
        private readonly ContentPlanState contentPlanState = new ContentPlanState();
        private bool integratedProductLibraryMode;
        private bool refreshingIntegratedContentPlan;
        private PictureBox integratedProductPicture;
        private Label integratedProductEmptyLabel;
        private AiGraphicProductReadIndicator integratedProductReadIndicator;
        private Label integratedProductTitleLabel;
        private Label integratedProductMetaLabel;
        private Label integratedAssistantTargetLabel;
        private Label integratedAssistantScenesLabel;
        private Label integratedAssistantTitleLabel;
        private Panel integratedDirectionHost;
        private Panel integratedStructureHost;
        private Panel integratedAssistantHost;
        /// <summary>
        /// Assigned by a host after construction, like the other internal delegate fields, so it
        /// may be null.
        /// </summary>
        internal Func<string> WebProductShopIdProvider;
        private readonly bool lightweightGraphicEntry;
        private bool graphicReferenceImagesLoaded;
        private Task graphicCatalogLoading;
        private Task graphicDraftScan;
        /// <summary>
        /// The job query and image read delegates are also set from outside; both take a
        /// CancellationToken so a caller can stop a query or read that is in flight.
        /// </summary>
        internal Func<string, CancellationToken, Task<QianchuanImageGenerationResult>> GraphicJobQuery;
        internal Func<string, string, CancellationToken, Task<Image>> GraphicImageRead;
        /// <summary>
        /// Parameterless constructor: passes a fixed scale, the resolved default data root and a
        /// local service URL, and null for all ten providers and the upload handler.
        /// </summary>
        public DouyinAiGraphicCleanForm() : this(1.515f, ResolveDefaultProductDataRoot(), "http://127.0.0.1:8765/", null, null, null, null, null, null, null, null, null, null)
        {
        }

        /// <summary>
        /// Same defaults as the parameterless constructor, but the caller chooses the scale.
        /// </summary>
        public DouyinAiGraphicCleanForm(float scale) : this(scale, ResolveDefaultProductDataRoot(), "http://127.0.0.1:8765/", null, null, null, null, null, null, null, null, null, null)
        {
        }

        /// <summary>
        /// Passes every argument on unchanged and adds false as one more argument for the next
        /// overload.
        /// </summary>
        public DouyinAiGraphicCleanForm(float scale, string dataRoot, string aiServiceUrl, Func<Task<bool>> embeddedProductSync, Func<string> sessionSlotProvider, Func<string> shopNameProvider, Func<string> shopKeyProvider, Func<string, IEnumerable<string>> qianchuanPlanProvider, Func<string, Task<bool>> refreshQianchuanPlans, Func<string, string, string> qianchuanPlanIdProvider, Func<string, string> qianchuanAdvertiserProvider, Func<string, string> qianchuanSessionProvider, GraphicQianchuanUploadHandler qianchuanUploadHandler) : this(scale, dataRoot, aiServiceUrl, embeddedProductSync, sessionSlotProvider, shopNameProvider, shopKeyProvider, qianchuanPlanProvider, refreshQianchuanPlans, qianchuanPlanIdProvider, qianchuanAdvertiserProvider, qianchuanSessionProvider, qianchuanUploadHandler, false)
        {
        }
    }
}
