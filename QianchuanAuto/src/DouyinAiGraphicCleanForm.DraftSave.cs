/*
 * Holds the form's working state and saves the current AI graphic project to disk as a recoverable
 * draft. The constructor wires in the host callbacks, builds the UI and then starts draft
 * persistence, which can pick up a recovery draft to offer later through
 * OfferPendingDraftRecovery. Edits call QueueDraftAutoSave, which restarts a 1.5 second one-shot
 * timer whose tick runs a silent SaveCurrentDraft. A save writes the preview and layer PNGs into
 * the project folder first and then builds and writes project.json, because the manifest lists
 * only image files already on disk. Dirty-index sets and a saved-count high-water mark limit which
 * PNGs get rewritten on each save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using MessageBox = System.Windows.Forms.MessageBox;
namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private readonly List<WorkflowStageSegment> stageButtons = new List<WorkflowStageSegment>();
        private readonly List<RoundedButton> publishTabButtons = new List<RoundedButton>();
        private readonly List<Image> sharedProductUiImages = new List<Image>();
        private readonly List<SharedProductChoiceBinding> sharedProductChoiceBindings = new List<SharedProductChoiceBinding>();
        private readonly List<CardPanel> publishContentRowCards = new List<CardPanel>();
        private readonly List<Label> publishContentNumberLabels = new List<Label>();
        private readonly List<int> publishContentRowIndices = new List<int>();
        /// <summary>
        /// Starting number of pages to generate; the constructor copies it into
        /// contentPlanState.PageCount so the plan and the generation settings begin in agreement.
        /// </summary>
        private int generationPageCount = 6;
        private readonly List<RoundedButton> generationCountOptionButtons = new List<RoundedButton>();
        private readonly List<RoundedButton> generationRatioOptionButtons = new List<RoundedButton>();
        private readonly List<Control> generationTaskCards = new List<Control>();
        private readonly List<GenerationTaskPreviewBinding> generationTaskPreviewBindings = new List<GenerationTaskPreviewBinding>();
        private string aiGraphicCreativePlanSignature = string.Empty;
        private string aiProfileProgressText = string.Empty;
        private readonly System.Diagnostics.Stopwatch aiProfileElapsed = new System.Diagnostics.Stopwatch();
        private string aiPlanFailureReason = string.Empty;
        private readonly System.Diagnostics.Stopwatch aiPlanElapsed = new System.Diagnostics.Stopwatch();
        private string aiGenerationCreditError = string.Empty;
        private readonly List<Image> aiGeneratedPreviewImages = new List<Image>();
        private readonly List<string> aiGeneratedImageUrls = new List<string>();
        private string aiGenerationSignature = string.Empty;
        private readonly List<Image> aiGeneratedBackgroundImages = new List<Image>();
        private readonly List<Image> aiGeneratedProductImages = new List<Image>();
        private readonly List<Image> aiGeneratedDecorationImages = new List<Image>();
        private readonly List<QianchuanLayerPage> aiGeneratedLayerPages = new List<QianchuanLayerPage>();
        private int editorSelectedPage = 2;
        private int editorVersion = 2;
        private string editorTitleValue = "等待生成真实商品标题";
        private string editorSubtitleValue = "完成内容方案后生成副标题";
        private readonly Dictionary<int, EditorPageState> editorPageStates = new Dictionary<int, EditorPageState>();
        /// <summary>
        /// Undo and redo history of editor page snapshots, kept as stacks so the most recent state
        /// is restored first.
        /// </summary>
        private readonly Stack<EditorPageState> editorUndoStack = new Stack<EditorPageState>();
        private readonly Stack<EditorPageState> editorRedoStack = new Stack<EditorPageState>();
        private string lastPublishOutputDirectory = string.Empty;
        private string currentDraftProjectId = string.Empty;
        private string currentDraftProjectDirectory = string.Empty;
        private string pendingRecoveryProjectPath = string.Empty;
        /// <summary>
        /// Preview indices whose images changed since the last save; SaveGeneratedDraftImages
        /// rewrites these even when the PNG already exists, then clears the set.
        /// </summary>
        private readonly HashSet<int> draftDirtyPreviewIndices = new HashSet<int>();
        /// <summary>
        /// One index set shared by all three layer lists, so marking index 2 dirty rewrites the
        /// background, product and decoration PNGs for that slot alike.
        /// </summary>
        private readonly HashSet<int> draftDirtyLayerIndices = new HashSet<int>();
        /// <summary>
        /// MinValue stands for no save yet in the current project; BeginDraftProjectForProduct
        /// resets it to this and each successful SaveCurrentDraft sets it to the save time.
        /// </summary>
        private DateTime lastDraftSaveAt = DateTime.MinValue;
        private readonly List<EditorPageRowView> editorPageRowViews = new List<EditorPageRowView>();
        private readonly Dictionary<int, Control> stagePageCache = new Dictionary<int, Control>();
        private float pendingExternalUnifiedScale = float.NaN;
        private string workTitleValue = string.Empty;
        private string workDescriptionValue = string.Empty;
        private readonly List<IntegratedDirectionBinding> integratedDirectionBindings = new List<IntegratedDirectionBinding>();
        private string webAtlasUploadStatus = string.Empty;
        private string webUploadProductIdentity = string.Empty;
        private string webUploadPlanName = string.Empty;
        private string webUploadPlanId = string.Empty;
        private string webUploadShopName = string.Empty;
        /// <summary>
        /// Captured once when the form is constructed, so it records when this graphic session was
        /// opened.
        /// </summary>
        private readonly DateTime graphicEntryTime = DateTime.Now;
        private List<SharedProductRecord> graphicCatalogSnapshot = new List<SharedProductRecord>();
        private List<UnifiedShopIdentityRecord> graphicShopSnapshot = new List<UnifiedShopIdentityRecord>();
        private readonly Dictionary<int, Image> aiGraphicThumbnails = new Dictionary<int, Image>();
        private readonly Dictionary<int, string> aiGraphicThumbnailKeys = new Dictionary<int, string>();
        private readonly Dictionary<int, string> aiGraphicDeliveryStatus = new Dictionary<int, string>();
        private string aiGraphicPendingJobId = string.Empty;
        private List<int> aiGraphicPendingJobPages = new List<int>();
        /// <summary>
        /// A fresh GUID in "N" format, 32 hex digits with no hyphens, gives each form instance its
        /// own key.
        /// </summary>
        private string aiGraphicDisplayKey = Guid.NewGuid().ToString("N");
        private AiGraphicMusicSelection webUploadMusic = new AiGraphicMusicSelection();
        private readonly Dictionary<string, AiGraphicMusicSelection> webMusicChoices = new Dictionary<string, AiGraphicMusicSelection>();
        /// <summary>
        /// Pairs each loaded music catalog with a DateTime under a string key.
        /// </summary>
        private readonly Dictionary<string, Tuple<DateTime, AiGraphicMusicCatalog>> webMusicCatalogCache = new Dictionary<string, Tuple<DateTime, AiGraphicMusicCatalog>>();
        /// <summary>
        /// Catalog loads that are still running, kept per string key as Task objects so the same
        /// key can reuse a pending load.
        /// </summary>
        private readonly Dictionary<string, Task<AiGraphicMusicCatalog>> webMusicCatalogLoads = new Dictionary<string, Task<AiGraphicMusicCatalog>>();

        /// <summary>
        /// Builds the form from host-supplied callbacks and paths; the order matters because the UI
        /// must exist before ShowStage, and draft persistence is started last.
        /// </summary>
        public DouyinAiGraphicCleanForm(float scale, string dataRoot, string aiServiceUrl, Func<Task<bool>> embeddedProductSync, Func<string> sessionSlotProvider, Func<string> shopNameProvider, Func<string> shopKeyProvider, Func<string, IEnumerable<string>> qianchuanPlanProvider, Func<string, Task<bool>> refreshQianchuanPlans, Func<string, string, string> qianchuanPlanIdProvider, Func<string, string> qianchuanAdvertiserProvider, Func<string, string> qianchuanSessionProvider, GraphicQianchuanUploadHandler qianchuanUploadHandler, bool lightweightWebEntry)
        {
            lightweightGraphicEntry = lightweightWebEntry;
            WebContentPlanShellEnabled = lightweightWebEntry;
            // A blank dataRoot falls back to a "data" folder next to the application's base
            // directory.
            productDataRoot = string.IsNullOrWhiteSpace(dataRoot) ? ResolveDefaultProductDataRoot() : dataRoot;
            aiService = new QianchuanAiService(aiServiceUrl);
            productSync = embeddedProductSync;
            currentSessionSlotProvider = sessionSlotProvider;
            currentShopNameProvider = shopNameProvider;
            currentShopKeyProvider = shopKeyProvider;
            atlasPlanProvider = qianchuanPlanProvider;
            atlasPlanRefresh = refreshQianchuanPlans;
            atlasPlanIdProvider = qianchuanPlanIdProvider;
            atlasAdvertiserProvider = qianchuanAdvertiserProvider;
            atlasSessionProvider = qianchuanSessionProvider;
            atlasUploadHandler = qianchuanUploadHandler;
            // Clamps the scale to the range 0.78 to 2.4, so 3.0 becomes 2.4 and 0.5 becomes 0.78.
            unifiedScale = Math.Max(0.78f, Math.Min(2.4f, scale));
            // Automatic form scaling is turned off; the font is sized here through ScaledFont
            // using the clamped scale.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = AppTheme.Bg;
            ForeColor = AppTheme.Text;
            Font = ScaledFont(9.2f, FontStyle.Regular);
            // The lightweight web entry skips loading the reference images.
            if (!lightweightWebEntry) EnsureGraphicReferenceImages();
            contentPlanState = CreateDefaultContentPlanState();
            contentPlanState.PageCount = generationPageCount;
            LoadGenerationCountPositions();
            LoadGenerationRatioPositions();
            contentPlanIdeaClickFilter = new ContentPlanIdeaClickFilter(this);
            // Registered with the Application, so this filter sees messages for the whole
            // application rather than only for this form.
            Application.AddMessageFilter(contentPlanIdeaClickFilter);
            BuildUi();
            ShowStage(0);
            // Runs after BuildUi and ShowStage, so any QueueDraftAutoSave raised while building
            // the UI finds no timer yet and is ignored.
            InitializeDraftPersistence();
        }

        static string ResolveDefaultProductDataRoot()
        {
            // Trailing separators are trimmed first so GetParent returns the real parent; for
            // example "C:\App\bin\" becomes "C:\App\bin", whose parent "C:\App" yields
            // "C:\App\data".
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            DirectoryInfo parent = Directory.GetParent(baseDirectory);
            // When the base directory has no parent, as at a drive root, the data folder is placed
            // inside the base directory itself.
            return Path.Combine(parent == null ? baseDirectory : parent.FullName, "data");
        }

        /// <summary>
        /// Shows the projects dialog for a draft found at start-up, then moves to stage 2 when a
        /// draft was restored or stage 1 otherwise.
        /// </summary>
        internal async void OfferPendingDraftRecovery()
        {
            if (lightweightGraphicEntry || string.IsNullOrWhiteSpace(pendingRecoveryProjectPath)) return;
            string path = pendingRecoveryProjectPath;
            WebContentPlanShellEnabled = false;
            // The pending path is cleared before the await, so a second call while the dialog is
            // open returns at the guard instead of offering the same draft again.
            pendingRecoveryProjectPath = string.Empty;
            bool restored = await ShowAiGraphicProjectsDialogAsync(path);
            ShowStage(restored ? 2 : 1);
        }

        void InitializeDraftPersistence()
        {
            // Failure to create the projects folder is only logged; start-up continues, and later
            // saves try to create their own folders.
            try { Directory.CreateDirectory(DraftProjectsRoot()); }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:75683 DouyinAiGraphicCleanForm.InitializeDraftPersistence", null); }
            // One-shot timer: each tick stops it before the silent save runs, so it fires once per
            // queued request.
            draftAutoSaveTimer = new Timer { Interval = 1500 };
            draftAutoSaveTimer.Tick += delegate { draftAutoSaveTimer.Stop(); SaveCurrentDraft(false, true); };
            // Only the full, non-lightweight entry looks for a draft to recover.
            if (!lightweightGraphicEntry) pendingRecoveryProjectPath = FindNewestRecoveryDraftPath();
        }

        string DraftProjectsRoot()
        {
            // All draft projects live under "ai_graphic_projects" in the product data root, one
            // subfolder per project.
            return Path.Combine(productDataRoot, "ai_graphic_projects");
        }

        /// <summary>
        /// Debounces autosave: stopping and restarting restarts the 1.5 second countdown, so a
        /// burst of edits produces one save 1.5 seconds after the last edit.
        /// </summary>
        void QueueDraftAutoSave()
        {
            // Nothing is queued while a draft is being restored, while the form is being torn
            // down, before a product is selected, or before the timer exists.
            if (restoringDraft || disposingDraftForm || selectedSharedProduct == null || draftAutoSaveTimer == null) return;
            draftAutoSaveTimer.Stop();
            draftAutoSaveTimer.Start();
        }

        /// <summary>
        /// Starts a new project folder for the product and writes its first draft.
        /// </summary>
        void BeginDraftProjectForProduct(SharedProductRecord product)
        {
            // Returns without changes during a restore, which leaves any blank project directory
            // blank so SaveCurrentDraft then returns false.
            if (product == null || restoringDraft) return;
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
            string storeName = SafePublishFileName(string.IsNullOrWhiteSpace(product.ShopName) ? "未命名店铺" : product.ShopName);
            string productName = SafePublishFileName(string.IsNullOrWhiteSpace(product.Id) ? product.Name : product.Id);
            // The project id is a millisecond timestamp, the cleaned shop name (or 未命名店铺 when
            // blank) and the cleaned product Id (or the product name when Id is blank), joined by
            // underscores.
            currentDraftProjectId = stamp + "_" + storeName + "_" + productName;
            currentDraftProjectDirectory = Path.Combine(DraftProjectsRoot(), currentDraftProjectId);
            // Resetting the saved count and clearing the dirty sets means the first save in the
            // new folder writes every image.
            draftSavedGeneratedCount = 0;
            draftDirtyPreviewIndices.Clear();
            draftDirtyLayerIndices.Clear();
            lastDraftSaveAt = DateTime.MinValue;
            // This save runs before any caller sets draftSaveInProgress, so it is not blocked;
            // when SaveCurrentDraft itself started this project, the nested save writes once and
            // the outer call then saves again with its own flags.
            SaveCurrentDraft(false, true);
        }

        /// <summary>
        /// Saves a versioned recoverable draft. The caller owns notification policy.
        /// </summary>
        bool SaveCurrentDraft(bool announce, bool needsRecovery)
        {
            // Returns false with no product selected or while another save is running, so saves
            // never overlap.
            if (selectedSharedProduct == null || draftSaveInProgress) return false;
            // The first save for a product creates its project folder and id on demand.
            if (string.IsNullOrWhiteSpace(currentDraftProjectDirectory)) BeginDraftProjectForProduct(selectedSharedProduct);
            if (string.IsNullOrWhiteSpace(currentDraftProjectDirectory)) return false;
            draftSaveInProgress = true;
            try
            {
                // A pending autosave is cancelled, because this save already covers those edits.
                if (draftAutoSaveTimer != null) draftAutoSaveTimer.Stop();
                Directory.CreateDirectory(currentDraftProjectDirectory);
                // Images are written before the manifest is built, because
                // BuildCurrentDraftProject lists only PNG files that already exist on disk.
                SaveGeneratedDraftImages();
                // The editor's current page is stored into editorPageStates first, so the manifest
                // includes edits not yet saved to the state dictionary.
                SaveCurrentEditorPageState();
                // A draft saved while the form is being disposed is stored with NeedsRecovery
                // false, whatever the caller asked for.
                AiGraphicDraftProject draft = BuildCurrentDraftProject(needsRecovery && !disposingDraftForm);
                string manifest = Path.Combine(currentDraftProjectDirectory, "project.json");
                WriteDraftJsonAtomic(manifest, draft);
                lastDraftSaveAt = DateTime.Now;
                if (announce) ShowAiWorkflowStatus("项目草稿已保存：" + draft.ProjectName + "（" + lastDraftSaveAt.ToString("HH:mm:ss") + "）");
                return true;
            }
            catch (Exception ex)
            {
                if (announce) InlineWorkspaceFeedback.Notice(this, "草稿保存失败：\r\n" + ex.Message, "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { draftSaveInProgress = false; }
        }

        /// <summary>
        /// Writes previews as images/01.png, 02.png and so on, and layers under layers/, rewriting
        /// only files that need it.
        /// </summary>
        void SaveGeneratedDraftImages()
        {
            string imagesDir = Path.Combine(currentDraftProjectDirectory, "images");
            string layersDir = Path.Combine(currentDraftProjectDirectory, "layers");
            Directory.CreateDirectory(imagesDir);
            Directory.CreateDirectory(layersDir);
            for (int i = 0; i < aiGeneratedPreviewImages.Count; i++)
            {
                Image image = aiGeneratedPreviewImages[i];
                // Null previews are skipped and leave no file, and BuildCurrentDraftProject
                // records an empty entry for that slot.
                if (image == null) continue;
                // Index 0 maps to "01.png" and index 11 to "12.png"; the two-digit format keeps
                // names sorted up to 99 pages.
                string path = Path.Combine(imagesDir, (i + 1).ToString("00", CultureInfo.InvariantCulture) + ".png");
                // A preview is rewritten when it is marked dirty, lies beyond the count saved so
                // far, or its file is missing; with draftSavedGeneratedCount 4, new index 4 is
                // written even when clean.
                if (draftDirtyPreviewIndices.Contains(i) || i >= draftSavedGeneratedCount || !File.Exists(path))
                {
                    string temp = path + ".tmp";
                    // The image is copied into a new Bitmap and saved to a ".tmp" path;
                    // ReplaceFileAtomic then moves it to the final name.
                    using (Bitmap copy = new Bitmap(image)) copy.Save(temp, ImageFormat.Png);
                    ReplaceFileAtomic(temp, path);
                }
            }
            SaveDraftLayerImageList(aiGeneratedBackgroundImages, layersDir, "background");
            SaveDraftLayerImageList(aiGeneratedProductImages, layersDir, "product");
            SaveDraftLayerImageList(aiGeneratedDecorationImages, layersDir, "decoration");
            // Max keeps the high-water mark from shrinking when the preview list gets shorter, so
            // a later regrow still counts as already saved unless the file is missing.
            draftSavedGeneratedCount = Math.Max(draftSavedGeneratedCount, aiGeneratedPreviewImages.Count);
            // Both dirty sets are cleared only after every list has been written; an exception
            // before this leaves them marked so the next save retries.
            draftDirtyPreviewIndices.Clear();
            draftDirtyLayerIndices.Clear();
        }

        /// <summary>
        /// Saves one layer list as "NN_suffix.png", so index 2 of the product list becomes
        /// "03_product.png".
        /// </summary>
        void SaveDraftLayerImageList(IList<Image> images, string directory, string suffix)
        {
            if (images == null) return;
            for (int i = 0; i < images.Count; i++)
            {
                Image image = images[i];
                if (image == null) continue;
                string path = Path.Combine(directory, (i + 1).ToString("00", CultureInfo.InvariantCulture) + "_" + suffix + ".png");
                // Layer files have no saved-count check: a clean index is written only when its
                // file is missing.
                if (draftDirtyLayerIndices.Contains(i) || !File.Exists(path))
                {
                    string temp = path + ".tmp";
                    using (Bitmap copy = new Bitmap(image)) copy.Save(temp, ImageFormat.Png);
                    ReplaceFileAtomic(temp, path);
                }
            }
        }

        AiGraphicDraftProject BuildCurrentDraftProject(bool needsRecovery)
        {
            // This serializer is passed to ToDraftBrief for each brief.
            JavaScriptSerializer serializer = DraftJsonSerializer();
            List<string> generatedFiles = new List<string>();
            for (int i = 0; i < aiGeneratedPreviewImages.Count; i++)
            {
                string relative = Path.Combine("images", (i + 1).ToString("00", CultureInfo.InvariantCulture) + ".png");
                generatedFiles.Add(aiGeneratedPreviewImages[i] != null && File.Exists(Path.Combine(currentDraftProjectDirectory, relative)) ? relative : string.Empty);
            }
            List<string> backgroundFiles = BuildDraftLayerFileList(aiGeneratedBackgroundImages, "background");
            List<string> productFiles = BuildDraftLayerFileList(aiGeneratedProductImages, "product");
            List<string> decorationFiles = BuildDraftLayerFileList(aiGeneratedDecorationImages, "decoration");
            // Pages are sorted by page number, and pages that ToDraftPage turns into null are
            // dropped.
            List<AiGraphicDraftPage> pages = editorPageStates
                .OrderBy(pair => pair.Key).Select(pair => ToDraftPage(pair.Key, pair.Value)).Where(page => page != null).ToList();
            // The publish title, body and tags come from the preview labels when they exist and
            // are not disposed; otherwise they are read from the selected publish content entry.
            string publishTitle = publishPreviewTitleLabel != null && !publishPreviewTitleLabel.IsDisposed ? publishPreviewTitleLabel.Text : GetPublishContentTitle(selectedPublishContentIndex);
            string publishBody = publishPreviewBodyLabel != null && !publishPreviewBodyLabel.IsDisposed ? publishPreviewBodyLabel.Text : GetPublishContentBody(selectedPublishContentIndex);
            string publishTags = publishPreviewTagsLabel != null && !publishPreviewTagsLabel.IsDisposed ? publishPreviewTagsLabel.Text : GetPublishContentTags(selectedPublishContentIndex);
            // Collection values are copied into new lists, and null plan lists become empty ones,
            // so the manifest holds no shared or null lists.
            return new AiGraphicDraftProject
            {
                SchemaVersion = 7,
                ProjectId = currentDraftProjectId,
                ProjectName = BuildDraftProjectName(selectedSharedProduct),
                AppVersion = DraftAppVersion,
                UpdatedAt = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                NeedsRecovery = needsRecovery,
                Status = GetCurrentDraftStatus(),
                CurrentStage = currentStage,
                GenerationPageCount = generationPageCount,
                GenerationCompletedCount = aiGenerationCompletedCount,
                GenerationResumeIndex = aiGenerationResumeIndex,
                GenerationHasFailure = aiGenerationHasFailure,
                GenerationCreditError = aiGenerationCreditError,
                GenerationSignature = aiGenerationSignature ?? string.Empty,
                GenerationJobId = aiGraphicPendingJobId,
                GenerationJobPages = aiGraphicPendingJobPages.ToList(),
                CreativePlanSignature = aiGraphicCreativePlanSignature ?? string.Empty,
                EditorSelectedPage = editorSelectedPage,
                EditorVersion = editorVersion,
                Product = CloneDraftProduct(selectedSharedProduct),
                Analysis = ToDraftAnalysis(aiGraphicProductAnalysis),
                CreativePlanJson = aiGraphicCreativePlan == null ? string.Empty : aiGraphicCreativePlan.CreativePlanJson,
                PublishCopyJson = aiGraphicCreativePlan == null ? string.Empty : aiGraphicCreativePlan.PublishCopyJson,
                PublishTitleCandidateIndex = publishTitleCandidateIndex,
                Briefs = aiGraphicCreativePlan == null ? new List<AiGraphicDraftBrief>() : aiGraphicCreativePlan.Briefs.Select(brief => ToDraftBrief(serializer, brief)).ToList(),
                GoalType = contentPlanState.GoalType,
                PlanDirection = contentPlanState.SelectedDirection,
                UploadPlanName = webUploadProductIdentity == ProductIdentity(selectedSharedProduct) ? webUploadPlanName : string.Empty,
                UploadPlanId = webUploadProductIdentity == ProductIdentity(selectedSharedProduct) ? webUploadPlanId : string.Empty,
                UploadMusic = WebMusicDraft(),
                UploadShopName = webUploadProductIdentity == ProductIdentity(selectedSharedProduct) ? webUploadShopName : string.Empty,
                UserIdea = contentPlanState.UserIdea,
                SelectedScenes = (contentPlanState.SelectedScenes ?? new List<string>()).ToList(),
                CustomScene = contentPlanState.CustomScene,
                RecommendedStyle = contentPlanState.RecommendedStyle,
                ImageRatio = contentPlanState.ImageRatio,
                PrimaryCategory = contentPlanState.PrimaryCategory,
                SecondaryCategory = contentPlanState.SecondaryCategory,
                ClassificationConfidence = contentPlanState.ClassificationConfidence,
                CategoryUserConfirmed = contentPlanState.CategoryUserCorrected,
                CategorySource = contentPlanState.CategorySource,
                PlatformCategoryId = contentPlanState.PlatformCategoryId,
                PlatformCategoryName = contentPlanState.PlatformCategoryName,
                CategoryUserCorrected = contentPlanState.CategoryUserCorrected,
                AppliedFallbackRule = contentPlanState.AppliedFallbackRule,
                ConfirmedFacts = (contentPlanState.ConfirmedFacts ?? new List<string>()).ToList(),
                MissingRequiredFields = (contentPlanState.MissingRequiredFields ?? new List<string>()).ToList(),
                RiskTags = (contentPlanState.RiskTags ?? new List<string>()).ToList(),
                AllowedImageTemplates = (contentPlanState.AllowedImageTemplates ?? new List<string>()).ToList(),
                AllowedVideoTemplates = (contentPlanState.AllowedVideoTemplates ?? new List<string>()).ToList(),
                DisabledTemplates = (contentPlanState.DisabledTemplates ?? new List<string>()).ToList(),
                Pages = pages,
                GeneratedImageFiles = generatedFiles,
                GeneratedImageUrls = aiGeneratedImageUrls.ToList(),
                GeneratedBackgroundFiles = backgroundFiles,
                GeneratedProductFiles = productFiles,
                GeneratedDecorationFiles = decorationFiles,
                LayerPages = aiGeneratedLayerPages.Select(ToDraftLayerPage).ToList(),
                PublishTitle = publishTitle,
                PublishBody = publishBody,
                PublishTags = publishTags,
                LastExportDirectory = lastPublishOutputDirectory
            };
        }

        /// <summary>
        /// Builds the relative layer paths in list order, with empty strings for null images or
        /// missing files so indices stay aligned with the layer list.
        /// </summary>
        List<string> BuildDraftLayerFileList(IList<Image> images, string suffix)
        {
            List<string> result = new List<string>();
            if (images == null) return result;
            for (int i = 0; i < images.Count; i++)
            {
                string relative = Path.Combine("layers", (i + 1).ToString("00", CultureInfo.InvariantCulture) + "_" + suffix + ".png");
                result.Add(images[i] != null && File.Exists(Path.Combine(currentDraftProjectDirectory, relative)) ? relative : string.Empty);
            }
            return result;
        }

        /// <summary>
        /// Flattens each bounds rectangle into separate X, Y, width and height values and stores
        /// the text alignment enum as an int for serialization.
        /// </summary>
        static AiGraphicDraftLayerPage ToDraftLayerPage(QianchuanLayerPage page)
        {
            // A null page maps to a null entry in the draft's LayerPages list.
            if (page == null) return null;
            return new AiGraphicDraftLayerPage
            {
                Slot = page.Slot,
                IndependentLayers = page.IndependentLayers,
                QualityStatus = page.QualityStatus,
                QualityScore = page.QualityScore,
                ReviewRequired = page.ReviewRequired,
                VerificationStatus = page.VerificationStatus,
                ProductCutoutStatus = page.ProductCutoutStatus,
                BackgroundStatus = page.BackgroundStatus,
                IdentityStatus = page.IdentityStatus,
                LayerCompleteness = page.LayerCompleteness,
                SafetyStatus = page.SafetyStatus,
                BackgroundRetryCount = page.BackgroundRetryCount,
                QualityIssues = page.QualityIssues.ToList(),
                TitleText = page.TitleText,
                SubtitleText = page.SubtitleText,
                FontFamilyName = page.FontFamilyName,
                TitleFontSize = page.TitleFontSize,
                BoldTitle = page.BoldTitle,
                TextColorArgb = page.TextColorArgb,
                TextAlignment = (int)page.TextAlignment,
                TitleX = page.TitleBounds.X,
                TitleY = page.TitleBounds.Y,
                TitleWidth = page.TitleBounds.Width,
                TitleHeight = page.TitleBounds.Height,
                SubtitleX = page.SubtitleBounds.X,
                SubtitleY = page.SubtitleBounds.Y,
                SubtitleWidth = page.SubtitleBounds.Width,
                SubtitleHeight = page.SubtitleBounds.Height,
                ProductX = page.ProductBounds.X,
                ProductY = page.ProductBounds.Y,
                ProductWidth = page.ProductBounds.Width,
                ProductHeight = page.ProductBounds.Height,
                DecorationX = page.DecorationBounds.X,
                DecorationY = page.DecorationBounds.Y,
                DecorationWidth = page.DecorationBounds.Width,
                DecorationHeight = page.DecorationBounds.Height
            };
        }

        /// <summary>
        /// Copies the product into a new record; each image, detail image, SKU and selling point
        /// list is copied, and a null list becomes an empty one, so the draft does not share lists
        /// with the live product.
        /// </summary>
        static SharedProductRecord CloneDraftProduct(SharedProductRecord product)
        {
            // A null product gives a null Product in the draft.
            if (product == null) return null;
            return new SharedProductRecord
            {
                Index = product.Index,
                ShopKey = product.ShopKey,
                SessionSlot = product.SessionSlot,
                ShopName = product.ShopName,
                Id = product.Id,
                Name = product.Name,
                Price = product.Price,
                Category = product.Category,
                PlatformCategoryId = product.PlatformCategoryId,
                PlatformCategoryName = product.PlatformCategoryName,
                Status = product.Status,
                Sales = product.Sales,
                Stock = product.Stock,
                UpdatedAt = product.UpdatedAt,
                SourceUrl = product.SourceUrl,
                Images = (product.Images ?? new List<string>()).ToList(),
                DetailImages = (product.DetailImages ?? new List<string>()).ToList(),
                Skus = (product.Skus ?? new List<string>()).ToList(),
                SellingPoints = (product.SellingPoints ?? new List<string>()).ToList()
            };
        }
    }
}
