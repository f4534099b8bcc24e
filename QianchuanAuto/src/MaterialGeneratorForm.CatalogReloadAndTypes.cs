using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Linq;
using System.Web.Script.Serialization;


namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        private static readonly int[] MaterialImageCountOptions = new int[] { 1, 3, 6, 9, 12 };
        private static readonly string SoftwareRoot = ResolveSoftwareRoot();
        internal static readonly string DataRoot = Path.Combine(SoftwareRoot, "data");
        private static readonly string MaterialAiCachePath = Path.Combine(DataRoot, "material_ai_cache_v1.json");
        private static readonly string ToolsRoot = Path.Combine(SoftwareRoot, "tools");
        private static readonly string PythonExe = Path.Combine(SoftwareRoot, "python", "python.exe");
        private static readonly string[] BuiltInStyleCategories = new string[] { "shoes", "clothing", "kids_clothing", "bags_accessories", "food_beverage", "home_storage", "kitchen_bath_daily", "beauty_personal_care", "digital_appliances", "toys_maternity", "general" };

        /// <summary>
        /// Adds upload-plan data to the state sent to the upload page. A plan is marked recommended
        /// only when the source product list is non-empty and every source id is linked to that
        /// plan, so an empty source list recommends nothing.
        /// </summary>
        private Dictionary<string, object> EnrichUploadPlanState(Dictionary<string, object> state)
        {
            IList<MaterialUploadPlanOption> plans = UploadPlanOptions();
            string[] source = UploadSourceProductIds();
            string currentPlan = CurrentQianchuanUploadWorkspacePlan();
            state["planOptions"] = plans.Select(delegate(MaterialUploadPlanOption plan) {
                return new Dictionary<string, object> {
                    { "value", plan.Value },
                    { "label", plan.Name },
                    { "recommended", source.Length > 0 && source.All(delegate(string id) { return plan.ProductIds.Contains(id); }) }
                };
            }).ToArray();
            state["needsProductConfirmation"] = UploadNeedsProductConfirmation(currentPlan);
            state["confirmationScope"] = UploadConfirmationScope(currentPlan);
            state["unassociatedImages"] = SelectedGeneratedAssetsForQianchuanUpload().Any(delegate(GeneratedAssetItem item) {
                return IsUnassociatedUploadImage(item) &&
                    !materialUploadImageProducts.ContainsKey(QianchuanUploadWorkspaceItemId(item));
            });
            // Lists distinct products of the upload target shop whose id is 6 to 32 digits,
            // compared case-insensitively by shop name. For a repeated id, the first product's
            // name is used, or the id itself when the name is null.
            state["sourceProducts"] = products.Where(delegate(MaterialProduct product) {
                return product != null && string.Equals(product.ShopName, UploadTargetShop(), StringComparison.OrdinalIgnoreCase) &&
                    Regex.IsMatch(product.Id ?? "", @"^\d{6,32}$");
            }).GroupBy(delegate(MaterialProduct product) { return product.Id; })
                .Select(delegate(IGrouping<string, MaterialProduct> group) {
                    return new Dictionary<string, object> { { "id", group.Key }, { "name", group.First().Name ?? group.Key } };
                }).ToArray();
            // "Plans empty" is reported only after plans for this exact shop finished loading with
            // zero results, no error and no refresh in progress. This keeps a loading or failed
            // state from showing as "no plans".
            state["plansEmpty"] = materialUploadPlansLoadedShop == UploadTargetShop() &&
                materialUploadLoadedPlanCount == 0 && string.IsNullOrEmpty(materialUploadPlanError) &&
                !materialUploadPlanRefreshing && plans.Count == 0;
            // Error priority: a session problem for the target shop, then the plan-loading error,
            // then a read problem for the chosen plan when it has no linked product ids.
            string planError = UploadPlanSessionProblem == null ? string.Empty : UploadPlanSessionProblem(UploadTargetShop());
            if (string.IsNullOrEmpty(planError))
            {
                planError = materialUploadPlanError;
            }
            if (string.IsNullOrEmpty(planError) && !string.IsNullOrEmpty(currentPlan))
            {
                MaterialUploadPlanOption plan = plans.FirstOrDefault(delegate(MaterialUploadPlanOption option) { return option.Value == currentPlan; });
                if (plan != null && plan.ProductIds.Length == 0)
                {
                    planError = UploadPlanReadProblem(plan);
                }
            }
            state["planError"] = planError;
            // An error takes precedence over the empty-plan message, so both are never shown at
            // once.
            if (!string.IsNullOrEmpty(planError)) state["plansEmpty"] = false;
            // Login is required when no material shop is present or the error text mentions login
            // (登录), account (账户) or verification (验证). planError is never null here because every
            // branch above assigns a non-null string or checks with IsNullOrEmpty first.
            state["needsLogin"] = CurrentMaterialShopNames().Count == 0 ||
                planError.Contains("登录") || planError.Contains("账户") || planError.Contains("验证");
            return state;
        }

        /// <summary>
        /// Returns the selected product's trimmed id only when its shop matches the given name
        /// after trimming, ignoring case. Otherwise it returns an empty string, including when
        /// nothing is selected.
        /// </summary>
        internal string CurrentMaterialPlanProductId(string shopName)
        {
            if (currentProduct == null ||
                !string.Equals((currentProduct.ShopName ?? string.Empty).Trim(), (shopName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return (currentProduct.Id ?? string.Empty).Trim();
        }

        /// <summary>
        /// Ignored once the form is disposed or when no plan refresh is running, so late progress
        /// callbacks do not overwrite the log.
        /// </summary>
        internal void ReportMaterialPlanMatchProgress(int completed, int total)
        {
            if (IsDisposed || !materialUploadPlanRefreshing) return;
            qianchuanUploadWorkspaceLog = "正在读取计划关联商品（" + completed + "/" + total + "），匹配商品的计划将优先推荐…";
            if (materialUploadWebHost != null && !materialUploadWebHost.IsDisposed)
            {
                materialUploadWebHost.RefreshWebState();
            }
        }

        private void PublishQianchuanUploadTerminalState()
        {
            RefreshQianchuanImageUploadWorkspaceState();
            if (materialUploadWebHost != null && !materialUploadWebHost.IsDisposed)
            {
                materialUploadWebHost.RefreshWebState();
            }
        }

        /// <summary>
        /// Requires no analysis, planning, generation or upload in progress, a selected product
        /// whose displayed generation context is current, and at least one generated image that
        /// needs no review, was not safety-rejected and still exists on disk.
        /// </summary>
        private bool CanOpenGeneratedUploadWorkspace()
        {
            return !materialAnalysisInProgress &&
                   !materialPlanInProgress &&
                   !materialImageGenerationInProgress &&
                   !materialImageUploadInProgress &&
                   currentProduct != null &&
                   IsDisplayedGenerationContextCurrent() &&
                   generatedAssets.Any(delegate(GeneratedAssetItem item) { return item != null && !item.ReviewRequired && !item.SafetyRejected && File.Exists(item.LocalPath ?? string.Empty); });
        }

        private void OpenGeneratedUploadWorkspace()
        {
            if (!CanOpenGeneratedUploadWorkspace())
            {
                throw new InvalidOperationException("请先完成当前商品的图片生成，再进入上传工作台。");
            }
            // The tab is selected before its content is ensured and refreshed, so the workspace is
            // built for the visible page before the web state is pushed.
            if (materialTabs != null && materialUploadTabPage != null) materialTabs.SelectedTab = materialUploadTabPage;
            EnsureMaterialTabContent(materialUploadTabPage);
            RefreshQianchuanImageUploadWorkspace();
            if (materialUploadWebHost != null && !materialUploadWebHost.IsDisposed)
            {
                materialUploadWebHost.RefreshWebState();
            }
        }

        internal string SelectedMaterialShopFilter
        {
            // When the filter box does not exist yet, it falls back to the all-shops label (全部店铺).
            get { return templateShopFilterBox == null ? "全部店铺" : templateShopFilterBox.Text; }
        }

        internal void ReportMaterialCatalogProgress(string message)
        {
            if (!IsDisposed && materialProductSyncInProgress) SetStatus(message, 25);
        }

        /// <summary>
        /// Coalesces catalog reload requests: while a reload task exists, later callers get that
        /// same task and only set the pending flag. The sync-time flag is OR-ed so any caller
        /// asking for a timestamp update wins, and the last non-blank message is the one shown.
        /// </summary>
        private Task<bool> ReloadMaterialCatalogAsync(string message, bool updateLastSync)
        {
            if (IsDisposed || Disposing) return Task.FromResult(false);
            materialCatalogReloadPending = true;
            materialCatalogUpdateSyncTime = materialCatalogUpdateSyncTime || updateLastSync;
            if (!string.IsNullOrWhiteSpace(message)) materialCatalogReloadMessage = message;
            if (materialCatalogReloadTask != null) return materialCatalogReloadTask;
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            materialCatalogReloadTask = completion.Task;
            DrainMaterialCatalogReloadsAsync(completion);
            return completion.Task;
        }

        /// <summary>
        /// Runs reloads one after another until no new request is pending, so requests made while a
        /// load is in flight are merged into a single extra pass instead of overlapping. The
        /// completion is always set, true on success and false on failure, so callers awaiting the
        /// shared task are never left hanging.
        /// </summary>
        private async void DrainMaterialCatalogReloadsAsync(TaskCompletionSource<bool> completion)
        {
            try
            {
                while (!IsDisposed && materialCatalogReloadPending)
                {
                    // Flags are cleared before the await so that a request arriving during the
                    // background load sets them again and triggers another loop pass.
                    materialCatalogReloadPending = false;
                    bool updateTime = materialCatalogUpdateSyncTime;
                    materialCatalogUpdateSyncTime = false;
                    string message = materialCatalogReloadMessage;
                    materialCatalogReloadMessage = null;
                    MaterialProductLoadResult snapshot = await Task.Run(delegate
                    {
                        return LoadProductsFromTsvSnapshot();
                    });
                    if (IsDisposed) break;
                    ApplyMaterialCatalogSnapshot(snapshot);
                    if (updateTime) templateSyncLastAt = DateTime.Now;
                    // Another reload was requested during this pass, so an intermediate status is
                    // shown and the caller's final message waits for the last pass.
                    if (materialCatalogReloadPending) SetStatus("素材目录已更新，正在合并最新缓存。", 42);
                    else if (!string.IsNullOrWhiteSpace(message)) SetStatus(message, 100);
                }
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                completion.TrySetResult(false);
                if (!IsDisposed)
                {
                    SetStatus("素材目录刷新失败：" + ex.Message, 0);
                }
            }
            finally
            {
                // Clearing the task here lets the next request start a fresh drain. If a request
                // slipped in after the loop ended, for example after an exception, it is restarted
                // so it is not lost.
                materialCatalogReloadTask = null;
                if (materialCatalogReloadPending && !IsDisposed)
                {
                    ReloadMaterialCatalogAsync(null, false);
                }
            }
        }

        private static string MaterialCatalogIdentity(MaterialProduct product)
        {
            return MaterialProductShopContextKey(product) + "|" + (product.Id ?? string.Empty);
        }

        /// <summary>
        /// Merges a freshly loaded catalog into the existing list in place. Products whose
        /// shop-context-plus-id identity already exists keep their object instance, so references
        /// such as currentProduct and product cards stay valid. Only catalog fields are
        /// overwritten, and AI analysis and style fields on the old object are kept. Products from
        /// shops that are not logged in are dropped, and products missing from the snapshot
        /// disappear.
        /// </summary>
        private void ApplyMaterialCatalogSnapshot(MaterialProductLoadResult snapshot)
        {
            // Duplicate identities keep only the first occurrence, so ToDictionary cannot throw on
            // repeated keys.
            Dictionary<string, MaterialProduct> existing = products
                .Where(delegate(MaterialProduct p) { return p != null; })
                .GroupBy(MaterialCatalogIdentity)
                .ToDictionary(delegate(IGrouping<string, MaterialProduct> group) { return group.Key; }, delegate(IGrouping<string, MaterialProduct> group) { return group.First(); }, StringComparer.Ordinal);
            MaterialProduct previous = currentProduct;
            bool previousImagesChanged = false;
            List<MaterialProduct> merged = new List<MaterialProduct>();
            HashSet<string> loggedShops = CurrentLoggedShopKeys();
            foreach (MaterialProduct updated in snapshot.Products)
            {
                // A null set of logged shops means no filtering, so every snapshot product is
                // kept.
                if (loggedShops != null &&
                    !loggedShops.Contains((updated.ShopKey ?? string.Empty).Trim()))
                {
                    continue;
                }
                MaterialProduct product;
                if (!existing.TryGetValue(MaterialCatalogIdentity(updated), out product))
                {
                    merged.Add(updated);
                    continue;
                }
                // Image change is measured before the lists are overwritten. It decides below
                // whether the selected product's preview must be redrawn.
                bool imagesChanged = !product.Images.SequenceEqual(updated.Images);
                if (object.ReferenceEquals(previous, product)) previousImagesChanged = imagesChanged;
                product.Index = updated.Index;
                product.Name = updated.Name;
                product.ShopName = updated.ShopName;
                product.SessionSlot = updated.SessionSlot;
                product.Price = updated.Price;
                product.Status = updated.Status;
                product.Sales = updated.Sales;
                product.Stock = updated.Stock;
                product.Category = updated.Category;
                product.PlatformCategoryId = updated.PlatformCategoryId;
                product.PlatformCategoryName = updated.PlatformCategoryName;
                product.UpdatedAt = updated.UpdatedAt;
                product.LastProductSyncAt = updated.LastProductSyncAt;
                product.ProductSyncStatus = updated.ProductSyncStatus;
                product.SourceUrl = updated.SourceUrl;
                product.Images.Clear();
                product.Images.AddRange(updated.Images);
                product.DetailImages.Clear();
                product.DetailImages.AddRange(updated.DetailImages);
                product.Skus.Clear();
                product.Skus.AddRange(updated.Skus);
                merged.Add(product);
            }
            products.Clear();
            products.AddRange(merged);
            detectedShopName = snapshot.DetectedShopName;
            RefreshShopOptions();
            RefreshProductGrid();
            // The previous selection is restored only if it survived the merge and still passes
            // the current filter; otherwise the first visible product is selected.
            if (previous != null && FilterMaterialProducts().Contains(previous))
            {
                currentProduct = previous;
                UpdateProductCardStates();
                if (previousImagesChanged)
                {
                    RenderMainImages();
                    RefreshCreativePlanButtonState();
                    RefreshMaterialWorkflow();
                }
                UpdateTemplateSummary();
            }
            else
            {
                SelectFirstProduct();
            }
        }

        private sealed class ProductCardView { public CardPanel Card; public TableLayoutPanel Layout; public Panel ThumbHost; public TableLayoutPanel TextLayout; public PictureBox Thumb; public Label Title; public Label ProductId; public RoundedButton CopyProductId; public System.Windows.Forms.Timer CopyFeedbackTimer; public MaterialProduct Product; }
        private sealed class GenerationJobListItem { public string JobId; public string Status; public string ProductId; public string ProductName; public string ShopKey; public string PlatformShopId; public string ShopName; public string SessionSlot; public bool LegacyShopInferred; public string MaterialStyle; public string AspectRatio; public string ImageQuality; public string CreatedAt; public string UpdatedAt; public string Error; public string PreviewUrl; public int Progress; public int RequestedImageCount; public int CompletedImageCount; }
        private sealed class MaterialProductLoadResult
        {
            public readonly List<MaterialProduct> Products = new List<MaterialProduct>();
            public string DetectedShopName;
            public bool LoadedFromCache;
            public long LoadMilliseconds;
        }
        private sealed class MaterialAiCacheDocument { public int SchemaVersion { get; set; } public List<MaterialAiCacheEntry> Products { get; set; } public MaterialAiCacheDocument() { Products = new List<MaterialAiCacheEntry>(); } }
        private sealed class MaterialAiCacheEntry { public string ProductId { get; set; } public string AnalysisSignature { get; set; } public string AnalysisMode { get; set; } public string PlanningMode { get; set; } public string CategoryKey { get; set; } public string SubtypeKey { get; set; } public string ProductProfileJson { get; set; } public string CreativePlanJson { get; set; } public string CreativePlanSignature { get; set; } public string SelectedStyleId { get; set; } public string SelectedStyleName { get; set; } public string StyleLockJson { get; set; } public string StyleSource { get; set; } public string GeneratedVisualSystemJson { get; set; } public string VisualSystemFingerprint { get; set; } public string ConfirmedVisualSystemFingerprint { get; set; } public string StyleUsagePolicy { get; set; } public string StyleVariationLevel { get; set; } public int PrimaryReferenceImageIndex { get; set; } public bool PrimaryReferenceIsUserOverride { get; set; } public string UpdatedAt { get; set; } public List<string> SellingPoints { get; set; } public List<QianchuanStyleRecommendation> StyleRecommendations { get; set; } public MaterialAiCacheEntry() { SellingPoints = new List<string>(); StyleRecommendations = new List<QianchuanStyleRecommendation>(); } }
        private sealed class FastShotTemplate { public string ConceptName { get; set; } public string Objective { get; set; } public string Scene { get; set; } public string Composition { get; set; } public string Camera { get; set; } public string Headline { get; set; } public string Subcopy { get; set; } public string TextZone { get; set; } public string Differentiation { get; set; } }
        private sealed class BuiltInSubtypeProfile
        {
            public string DisplayName { get; private set; }
            public string Palette { get; private set; }
            public string Lighting { get; private set; }
            public string Scene { get; private set; }
            public string Camera { get; private set; }
            public string PeoplePolicy { get; private set; }
            public BuiltInSubtypeProfile(string displayName, string palette, string lighting, string scene, string camera, string peoplePolicy)
            {
                DisplayName = displayName;
                Palette = palette;
                Lighting = lighting;
                Scene = scene;
                Camera = camera;
                PeoplePolicy = peoplePolicy;
            }
        }
        /// <summary>
        /// Watches application-wide mouse button presses so the search box can restore its
        /// placeholder when the click lands elsewhere. It returns false, so the message is never
        /// consumed.
        /// </summary>
        private sealed class SearchPlaceholderMessageFilter : IMessageFilter
        {
            private const int WM_LBUTTONDOWN = 0x0201;
            private const int WM_RBUTTONDOWN = 0x0204;
            private const int WM_MBUTTONDOWN = 0x0207;
            private readonly MaterialGeneratorForm owner;
            public SearchPlaceholderMessageFilter(MaterialGeneratorForm owner) { this.owner = owner; }
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_RBUTTONDOWN || m.Msg == WM_MBUTTONDOWN)
                {
                    owner.RestoreSearchPlaceholderForOutsideMouseMessage(m.HWnd);
                }
                return false;
            }
        }
        private sealed class MaterialCreativeBriefCardState { public int Index { get; set; } public string Concept { get; set; } public CardPanel Card { get; set; } public TableLayoutPanel Layout { get; set; } public TableLayoutPanel HeaderLayout { get; set; } public Label TitleLabel { get; set; } public Label ArrowLabel { get; set; } public Label BodyLabel { get; set; } }
        private sealed class MaterialAssistantMeasuredTextState { public Control Container { get; set; } public Label TextLabel { get; set; } public TableLayoutPanel Layout { get; set; } public int TextRowIndex { get; set; } public int FixedHeight { get; set; } public int MinimumHeight { get; set; } }
        private sealed class MaterialChipState { public string Kind { get; set; } public bool Selected { get; set; } public int MinimumWidth { get; set; } public string Value { get; set; } }
        private sealed partial class MaterialProduct { public int Index { get; set; } public string PlatformShopId { get; set; } public string ShopKey { get; set; } public string SessionSlot { get; set; } public string ShopName { get; set; } public string Name { get; set; } public string Id { get; set; } public string Price { get; set; } public string Category { get; set; } public string PlatformCategoryId { get; set; } public string PlatformCategoryName { get; set; } public string Status { get; set; } public int Sales { get; set; } public int Stock { get; set; } public DateTime UpdatedAt { get; set; } public DateTime LastProductSyncAt { get; set; } public string ProductSyncStatus { get; set; } public string SourceUrl { get; set; } public string ProductProfileJson { get; set; } public string CreativePlanJson { get; set; } public string CreativePlanSignature { get; set; } public string SelectedStyleId { get; set; } public string SelectedStyleName { get; set; } public string StyleLockJson { get; set; } public string StyleSource { get; set; } public string GeneratedVisualSystemJson { get; set; } public string VisualSystemFingerprint { get; set; } public string ConfirmedVisualSystemFingerprint { get; set; } public string StyleUsagePolicy { get; set; } public string StyleVariationLevel { get; set; } public string PlanningMode { get; set; } public string AnalysisMode { get; set; } public string AnalysisSignature { get; set; } public string CategoryKey { get; set; } public string SubtypeKey { get; set; } public int PrimaryReferenceImageIndex { get; set; } public bool PrimaryReferenceIsUserOverride { get; set; } public List<string> Images { get; private set; } public List<string> DetailImages { get; private set; } public List<string> Skus { get; private set; } public List<string> SellingPoints { get; private set; } public List<QianchuanStyleRecommendation> StyleRecommendations { get; private set; } public AiGraphicClassificationResult UnifiedClassification { get; set; } public MaterialProduct() { Images = new List<string>(); DetailImages = new List<string>(); Skus = new List<string>(); SellingPoints = new List<string>(); StyleRecommendations = new List<QianchuanStyleRecommendation>(); PrimaryReferenceImageIndex = -1; PlanningMode = SmartPlanningMode; AnalysisMode = string.Empty; AnalysisSignature = string.Empty; CategoryKey = string.Empty; SubtypeKey = string.Empty; StyleUsagePolicy = ProductStylePolicy; StyleVariationLevel = BalancedVariationLevel; StyleSource = DynamicAiStyleSource; GeneratedVisualSystemJson = string.Empty; VisualSystemFingerprint = string.Empty; ConfirmedVisualSystemFingerprint = string.Empty; } }
        private sealed class GeneratedAssetItem { public int Slot { get; set; } public string Url { get; set; } public string Prompt { get; set; } public string Score { get; set; } public string LocalPath { get; set; } public string AngleLabel { get; set; } public string QualityStatus { get; set; } public bool ReviewRequired { get; set; } public int RetryCount { get; set; } public bool SafetyRejected { get; set; } public string RiskHint { get; set; } public string GenerationRoute { get; set; } public string UpstreamSafetyStage { get; set; } public string UpstreamSafetyCategory { get; set; } public string QianchuanUploadStage { get; set; } public string QianchuanUploadMessage { get; set; } public int QianchuanUploadPercent { get; set; } public bool QianchuanUploadSucceeded { get; set; } public bool QianchuanUploadFailed { get; set; } public string QianchuanMaterialId { get; set; } public string QianchuanPlanName { get; set; } public bool QianchuanUploadSelectionInitialized { get; set; } public bool QianchuanUploadSelected { get; set; } public List<string> QualityIssues { get; private set; } public GeneratedAssetItem() { QualityIssues = new List<string>(); } }

#if false // duplicate: the copy the callers use is built
        /// <summary>
        /// Fire-and-forget: the thumbnail is encoded off the UI thread and posted to the web page
        /// under the given key. Any failure, such as an unreadable or missing file, is swallowed,
        /// so no preview is sent.
        /// </summary>
        private async void QueueMaterialWebPreview(string key, string path)
        {
            try
            {
                string dataUrl = await Task.Run(delegate { return EncodeMaterialWebPreview(path); });
                if (!IsDisposed)
                {
                    PostWebJson(JsonValue.BuildObject(
                        JsonValue.PairString("type", "generatedAssetPreview"),
                        JsonValue.PairString("key", key),
                        JsonValue.PairString("path", path),
                        JsonValue.PairString("dataUrl", dataUrl)));
                }
            }
            catch { }
        }
#endif

        /// <summary>
        /// Produces a 160x160 JPEG data URL, letterboxed on white with the aspect ratio kept. For
        /// example, a 800x400 image scales by 0.2 to 160x80 and is drawn at y = 40. Max(1, …)
        /// guards against zero dimensions.
        /// </summary>
        private static string EncodeMaterialWebPreview(string path)
        {
            using (Image image = Image.FromFile(path))
            using (Bitmap thumbnail = new Bitmap(160, 160))
            using (Graphics graphics = Graphics.FromImage(thumbnail))
            using (MemoryStream buffer = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                double scale = Math.Min(160d / Math.Max(1, image.Width), 160d / Math.Max(1, image.Height));
                int width = Math.Max(1, (int)Math.Round(image.Width * scale)), height = Math.Max(1, (int)Math.Round(image.Height * scale));
                graphics.DrawImage(image, (160 - width) / 2, (160 - height) / 2, width, height);
                thumbnail.Save(buffer, System.Drawing.Imaging.ImageFormat.Jpeg);
                return "data:image/jpeg;base64," + Convert.ToBase64String(buffer.ToArray());
            }
        }

        private void OnMaterialResizeTimerTick(object sender, EventArgs e)
        {
            // One-shot debounce: the timer is stopped and the queued size reset so the next layout
            // change queues a new refresh.
            materialResizeTimer.Stop();
            lastQueuedMaterialLayoutSize = Size.Empty;
            RefreshMaterialLayoutAfterResize();
        }
        private void OnMaterialLayoutChanged(object sender, EventArgs e) { QueueMaterialLayoutRefresh(); }
        private void OnMaterialFormShown(object sender, EventArgs e) { QueueInitialMaterialDataLoad(); }
        private static string KeyValuePairKey(KeyValuePair<string, string> x) { return x.Key; }
        private string RunDouDianSyncTool()
        {
            return RunToolCapture(@"doudian_sync.py", "sync " + SelectedDouDianSessionArgument(false));
        }
        /// <summary>
        /// Five images is the threshold: products with fewer than five, and with a non-blank id,
        /// count as needing more images. HasEnoughProductImages uses the same threshold but does
        /// not check the id.
        /// </summary>
        private static bool NeedsMoreProductImages(MaterialProduct p) { return p != null && !string.IsNullOrWhiteSpace(p.Id) && p.Images.Count < 5; }
        private static string MaterialProductId(MaterialProduct p) { return p.Id; }
        private static bool HasEnoughProductImages(MaterialProduct p) { return p != null && p.Images.Count >= 5; }
        private MaterialProductLoadResult LoadMaterialCatalogSnapshot() { return LoadProductsFromTsvSnapshot(); }
    }
}
