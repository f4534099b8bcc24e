/*
 * Persists per-product AI analysis state to a JSON cache file and drives the form's staged startup
 * load. Cache saves are debounced through a WinForms timer and written through a temp file,
 * keeping an older cached entry when the in-memory product has lost its profile but still has the
 * same analysis signature. The first load goes from QueueInitialMaterialDataLoad through a 50 ms
 * one-shot timer to InitializeMaterialDataAfterFirstPaint. That reads a TSV snapshot on a pool
 * thread and hands the result back to the UI thread, which applies it at once or parks it until
 * SetPageActive(true), then schedules a retried main-image refresh. Boolean flags shared by these
 * steps feed readiness properties and a hashed state token that outside callers poll, while
 * SetPageActive cancels queued timers on hide and resumes pending work on show.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
/// <summary>
/// Rebuilds the whole cache document from the current products list rather than patching the file;
/// the existing file is read only to recover entries worth keeping. Every exception, including I/O
/// failures, is logged and swallowed, so callers such as the debounce timer never see a throw.
/// </summary>
private void SaveMaterialAiCache()
{
    try
    {
        Directory.CreateDirectory(DataRoot);
        // MaxJsonLength at int.MaxValue lifts the serializer's default size cap, so large profile
        // and plan JSON strings embedded in entries do not fail serialization or deserialization.
        var serializer = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue,
            RecursionLimit = 100
        };
        // Keys ignore case so that IDs differing only in letter case resolve to one entry,
        // matching the GroupBy comparer below and the lookup in the product loop.
        var existingById = new Dictionary<string, MaterialAiCacheEntry>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(MaterialAiCachePath))
        {
            try
            {
                var existing = serializer.Deserialize<MaterialAiCacheDocument>(File.ReadAllText(MaterialAiCachePath, Encoding.UTF8));
                // Only a schema-3 document with a product list is used; any other version leaves
                // the map empty, so no old entries are preserved from it.
                if (existing != null && existing.SchemaVersion == 3 && existing.Products != null)
                {
                    // Duplicate product IDs collapse to the entry with the greatest UpdatedAt.
                    // Those values are written with the fixed-width UTC "o" format, so ordering
                    // the strings descending gives the newest entry first.
                    existingById = existing.Products
                        .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.ProductId))
                        .GroupBy(entry => entry.ProductId, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(group => group.Key, group => group.OrderByDescending(entry => entry.UpdatedAt).First(), StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                // An unreadable or corrupt existing file is only logged; the save still goes ahead
                // and replaces it with the current state.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:95014 MaterialGeneratorForm.SaveMaterialAiCache", null);
            }
        }

        var document = new MaterialAiCacheDocument { SchemaVersion = 3 };
        foreach (var product in products.Where(item => item != null))
        {
            // The signature is filled in lazily and stored back on the product, so both the
            // preserve check and the written entry compare against a real value instead of an
            // empty one.
            if (string.IsNullOrWhiteSpace(product.AnalysisSignature))
            {
                product.AnalysisSignature = ComputeMaterialAnalysisSignature(product, null);
            }
            MaterialAiCacheEntry retainedEntryForIncompleteProduct;
            // Example: product "A" has had its ProductProfileJson cleared but keeps signature S,
            // while the file still holds "A" with a profile and signature S. The old entry is
            // written back unchanged, including its earlier UpdatedAt. A null product ID looks up
            // the empty-string key.
            if (existingById.TryGetValue(product.Id ?? string.Empty, out retainedEntryForIncompleteProduct) &&
                ShouldPreserveCompletedMaterialAiCacheEntry(product, retainedEntryForIncompleteProduct))
            {
                document.Products.Add(retainedEntryForIncompleteProduct);
                continue;
            }
            // A product with no profile, no selected style, no plan, and all three settings at
            // their default values has nothing worth caching, so it gets no entry. If it
            // previously had one, that entry drops out of the file.
            if (string.IsNullOrWhiteSpace(product.ProductProfileJson) &&
                string.IsNullOrWhiteSpace(product.SelectedStyleName) &&
                string.IsNullOrWhiteSpace(product.CreativePlanJson) &&
                string.Equals(NormalizePlanningMode(product.PlanningMode), SmartPlanningMode, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizeStyleUsagePolicy(product.StyleUsagePolicy), ProductStylePolicy, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizeStyleVariationLevel(product.StyleVariationLevel), BalancedVariationLevel, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Every string is coalesced to empty and the mode, policy, source and variation
            // settings are normalized, so the file holds no nulls for these fields. The two lists
            // are copied with ToList, so the document does not hold the product's own collections.
            document.Products.Add(new MaterialAiCacheEntry
            {
                ProductId = product.Id ?? string.Empty,
                AnalysisSignature = product.AnalysisSignature ?? string.Empty,
                AnalysisMode = product.AnalysisMode ?? string.Empty,
                PlanningMode = NormalizePlanningMode(product.PlanningMode),
                CategoryKey = product.CategoryKey ?? string.Empty,
                SubtypeKey = product.SubtypeKey ?? string.Empty,
                ProductProfileJson = product.ProductProfileJson ?? string.Empty,
                CreativePlanJson = product.CreativePlanJson ?? string.Empty,
                CreativePlanSignature = product.CreativePlanSignature ?? string.Empty,
                SelectedStyleId = product.SelectedStyleId ?? string.Empty,
                SelectedStyleName = product.SelectedStyleName ?? string.Empty,
                StyleLockJson = product.StyleLockJson ?? string.Empty,
                StyleSource = NormalizeStyleSource(product.StyleSource, product.PlanningMode),
                GeneratedVisualSystemJson = product.GeneratedVisualSystemJson ?? string.Empty,
                VisualSystemFingerprint = product.VisualSystemFingerprint ?? string.Empty,
                ConfirmedVisualSystemFingerprint = product.ConfirmedVisualSystemFingerprint ?? string.Empty,
                StyleUsagePolicy = NormalizeStyleUsagePolicy(product.StyleUsagePolicy),
                StyleVariationLevel = NormalizeStyleVariationLevel(product.StyleVariationLevel),
                PrimaryReferenceImageIndex = product.PrimaryReferenceImageIndex,
                PrimaryReferenceIsUserOverride = product.PrimaryReferenceIsUserOverride,
                UpdatedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                SellingPoints = product.SellingPoints.ToList(),
                StyleRecommendations = product.StyleRecommendations.ToList()
            });
        }

        // The serialized text goes to a sibling temp file first, so a failure while serializing or
        // writing leaves the previous cache file untouched. The existing file is deleted before
        // the move because File.Move refuses an existing destination.
        var tempPath = MaterialAiCachePath + ".tmp";
        File.WriteAllText(tempPath, serializer.Serialize(document), Encoding.UTF8);
        if (File.Exists(MaterialAiCachePath))
        {
            File.Delete(MaterialAiCachePath);
        }
        File.Move(tempPath, MaterialAiCachePath);
    }
    catch (Exception ex)
    {
        QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:95072 MaterialGeneratorForm.SaveMaterialAiCache", null);
    }
}

/// <summary>
/// Debounces saves: each call restarts a 350 ms countdown, so a burst of calls produces a single
/// save 350 ms after the last one. The timer is created once and reused, and the save runs on the
/// UI thread because this is a WinForms timer.
/// </summary>
private void QueueMaterialAiCacheSave()
{
    if (IsDisposed || Disposing)
    {
        return;
    }
    materialAiCacheSavePending = true;
    if (materialAiCacheSaveTimer == null)
    {
        materialAiCacheSaveTimer = new System.Windows.Forms.Timer { Interval = 350 };
        materialAiCacheSaveTimer.Tick += (sender, args) =>
        {
            // Stopping inside the tick makes each countdown fire once; the next
            // QueueMaterialAiCacheSave call restarts it.
            materialAiCacheSaveTimer.Stop();
            if (!materialAiCacheSavePending || IsDisposed || Disposing)
            {
                return;
            }
            // The flag is cleared before saving, so it only reflects requests made after this save
            // began.
            materialAiCacheSavePending = false;
            SaveMaterialAiCache();
        };
    }
    // Stop followed by Start resets an already running countdown back to the full 350 ms.
    materialAiCacheSaveTimer.Stop();
    materialAiCacheSaveTimer.Start();
}


/// <summary>
/// True only when all four conditions hold: the in-memory product has no profile, the cached entry
/// has one, the IDs match ignoring case, and the analysis signatures match exactly, with an ordinal
/// comparison. A different signature means the cached profile was built from other inputs, so it is
/// not preserved.
/// </summary>
private static bool ShouldPreserveCompletedMaterialAiCacheEntry(MaterialProduct product, MaterialAiCacheEntry existingEntry)
{
    return product != null &&
        existingEntry != null &&
        string.IsNullOrWhiteSpace(product.ProductProfileJson) &&
        !string.IsNullOrWhiteSpace(existingEntry.ProductProfileJson) &&
        string.Equals(product.Id ?? string.Empty, existingEntry.ProductId ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(product.AnalysisSignature ?? string.Empty, existingEntry.AnalysisSignature ?? string.Empty, StringComparison.Ordinal);
}
/// <summary>
/// Starts the first data load once. The two flags make repeat calls no-ops, whether the load has
/// already run or is only queued. The real work is deferred to a 50 ms one-shot timer tick, so this
/// call returns to the message loop right away.
/// </summary>
internal void QueueInitialMaterialDataLoad()
{
    if (materialDataInitialized || materialDataInitializationQueued)
    {
        return;
    }
    if (IsDisposed)
    {
        return;
    }
    materialDataInitializationQueued = true;
    if (materialPageActive)
    {
        SetStatus("正在加载商品缓存...", WM_PAINT);
    }
    // Any earlier timer is stopped and disposed before it is replaced, so at most one pending tick
    // can start the initialization.
    if (materialInitialLoadTimer != null)
    {
        materialInitialLoadTimer.Stop();
        materialInitialLoadTimer.Dispose();
    }
    materialInitialLoadTimer = new System.Windows.Forms.Timer { Interval = 50 };
    materialInitialLoadTimer.Tick += (sender, args) =>
    {
        // The timer disposes itself inside its own tick and the field is nulled, making it
        // one-shot and letting a later queue call create a fresh timer.
        materialInitialLoadTimer.Stop();
        materialInitialLoadTimer.Dispose();
        materialInitialLoadTimer = null;
        InitializeMaterialDataAfterFirstPaint();
    };
    materialInitialLoadTimer.Start();
}

/// <summary>
/// Sets materialDataInitialized before the background read starts, so further queue calls return at
/// once, and resets the progress flags that the readiness properties read. Each of those flags is
/// raised again later, in a fixed order, as the read and the apply finish.
/// </summary>
private void InitializeMaterialDataAfterFirstPaint()
{
    if (materialDataInitialized || IsDisposed)
    {
        return;
    }
    materialDataInitializationQueued = false;
    materialDataInitialized = true;
    materialInitialDataReadComplete = false;
    materialInitialDataLoadComplete = false;
    materialInitialDataLoadResultPending = false;
    pendingMaterialInitialDataLoadResult = null;
    materialInitialImageRefreshComplete = false;
    materialInitialImagesDeferred = true;
    if (materialPageActive)
    {
        ShowMaterialGenerateLoadingOverlay();
        SetStatus("正在后台加载商品缓存...", WM_PAINT);
    }
    // The continuation runs whether the read succeeded, faulted or was cancelled;
    // FinishInitialMaterialDataLoad inspects the task. If the form is disposed or has no handle by
    // then, the result is dropped and materialInitialDataReadComplete stays false.
    Task.Run(() => LoadProductsFromTsvSnapshot()).ContinueWith(task =>
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            // The continuation runs on a pool thread, so the finishing step is marshalled to the
            // UI thread. BeginInvoke throws if the handle is destroyed between the check above and
            // this call, and that case is only logged.
            BeginInvoke((Action)(() => FinishInitialMaterialDataLoad(task)));
        }
        catch (Exception ex)
        {
            QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:95164 MaterialGeneratorForm.InitializeMaterialDataAfterFirstPaint", null);
        }
    });
}

/// <summary>
/// A faulted or cancelled task becomes a null result, which the apply step treats like an empty
/// read. Reading task.Result here does not block, because this runs only after the task has
/// completed.
/// </summary>
private void FinishInitialMaterialDataLoad(Task<MaterialProductLoadResult> task)
{
    if (IsDisposed)
    {
        return;
    }
    var result = task != null && !task.IsFaulted && !task.IsCanceled ? task.Result : null;
    materialInitialDataReadComplete = true;
    // While the page is hidden, the result is parked and applied later by SetPageActive(true). The
    // read-complete flag is set but the load-complete flag stays false, so content-ready checks
    // fail until that apply happens.
    if (!materialPageActive)
    {
        materialDataInitializationQueued = false;
        materialInitialImagesDeferred = false;
        pendingMaterialInitialDataLoadResult = result;
        materialInitialDataLoadResultPending = true;
        LogMaterialPerf("MaterialInitialDataLoadDeferred", result == null ? 0L : result.LoadMilliseconds, "resultReady=true, pageActive=false");
        return;
    }
    ApplyInitialMaterialDataLoadResult(result);
}

/// <summary>
/// Replaces the product list only when the read returned at least one product; a null or empty
/// result falls back to LoadCachedProductsOrMock instead. After that, AI cache data is restored,
/// shop options, grid and selection are rebuilt, and generation-job recovery is queued.
/// </summary>
private void ApplyInitialMaterialDataLoadResult(MaterialProductLoadResult result)
{
    if (IsDisposed)
    {
        return;
    }
    var applyWatch = Stopwatch.StartNew();
    try
    {
        // Pending state is cleared here as well, because this method is reached both from
        // FinishInitialMaterialDataLoad and from SetPageActive.
        materialInitialDataLoadResultPending = false;
        pendingMaterialInitialDataLoadResult = null;
        if (result != null && result.Products.Count > 0)
        {
            products.Clear();
            products.AddRange(result.Products);
            detectedShopName = result.DetectedShopName;
            // The detected shop session is remembered only when no embedded product sync object
            // exists.
            if (embeddedProductSync == null)
            {
                RememberDetectedShopSession();
            }
        }
        else
        {
            LoadCachedProductsOrMock();
        }
        RestoreMaterialAiCache();
        RefreshShopOptions();
        RefreshProductGrid();
        SelectFirstProduct();
        QueueGenerationJobRecovery();
        SetStatus("已加载商品：" + products.Count.ToString(CultureInfo.InvariantCulture) + "个。", 0);
        LogMaterialPerf("FinishInitialMaterialDataLoad", applyWatch.ElapsedMilliseconds, "products=" + products.Count.ToString(CultureInfo.InvariantCulture) + ", read=" + (result == null ? "-1" : result.LoadMilliseconds.ToString(CultureInfo.InvariantCulture)) + "ms");
    }
    finally
    {
        // These steps sit in finally, so the load-complete flag is set and image warm-up, refresh
        // and reveal are still attempted even if a step above throws. The exception itself still
        // propagates to the caller.
        materialInitialDataLoadComplete = true;
        materialInitialImagesDeferred = false;
        PrewarmCurrentProductImages();
        QueueInitialMaterialImageRefresh();
        TryRevealMaterialGenerateContent();
    }
}

/// <summary>
/// Schedules the main-image refresh on a 240 ms one-shot timer. If the image strip is not ready
/// after rendering, the tick queues itself again, so it repeats every 240 ms while the page stays
/// active. The queued flag prevents two timers from being scheduled at once.
/// </summary>
private void QueueInitialMaterialImageRefresh()
{
    if (materialInitialImageRefreshQueued || IsDisposed)
    {
        return;
    }
    materialInitialImageRefreshQueued = true;
    materialInitialImageRefreshComplete = false;
    if (materialInitialImageTimer != null)
    {
        materialInitialImageTimer.Stop();
        materialInitialImageTimer.Dispose();
    }
    materialInitialImageTimer = new System.Windows.Forms.Timer { Interval = 240 };
    materialInitialImageTimer.Tick += (sender, args) =>
    {
        var imageRefreshWatch = Stopwatch.StartNew();
        materialInitialImageTimer.Stop();
        materialInitialImageTimer.Dispose();
        materialInitialImageTimer = null;
        // The queued flag is cleared before the work, so the retry call below is allowed to
        // schedule the next attempt.
        materialInitialImageRefreshQueued = false;
        // If the page is hidden, completion stays false; SetPageActive(true) later sees load
        // complete but refresh incomplete and queues the refresh again.
        if (IsDisposed || !materialPageActive)
        {
            return;
        }
        // With no current product there are no main images to wait for, so the refresh counts as
        // complete straight away.
        if (currentProduct == null)
        {
            materialInitialImageRefreshComplete = true;
            TryRevealMaterialGenerateContent();
            LogMaterialPerf("InitialMaterialImageRefresh:empty", imageRefreshWatch.ElapsedMilliseconds, "products=" + products.Count.ToString(CultureInfo.InvariantCulture));
            return;
        }
        QueueVisibleProductThumbnailLoads();
        ApplyTemplateRightPreviewLayout();
        RenderMainImages();
        EnsureTemplateMainImageStripVisible();
        // Completion follows what IsTemplateMainImageStripReady reports after rendering, not
        // merely that rendering ran.
        materialInitialImageRefreshComplete = IsTemplateMainImageStripReady();
        if (!materialInitialImageRefreshComplete)
        {
            LogMaterialPerf("InitialMaterialImageRefresh:retry", imageRefreshWatch.ElapsedMilliseconds, "controls=" + (mainImagePanel == null ? "-1" : mainImagePanel.Controls.Count.ToString(CultureInfo.InvariantCulture)));
            QueueInitialMaterialImageRefresh();
            return;
        }
        TryRevealMaterialGenerateContent();
        LogMaterialPerf("InitialMaterialImageRefresh", imageRefreshWatch.ElapsedMilliseconds, "built=" + materialGenerateTabBuilt + ", controls=" + mainImagePanel.Controls.Count.ToString(CultureInfo.InvariantCulture));
    };
    materialInitialImageTimer.Start();
}
/// <summary>
/// Schedules a debounced layout pass through materialResizeTimer. It does nothing while the page is
/// inactive, during an external or in-progress layout, without a window handle, while this form or
/// its host is minimized, or below 600×400. Sizes are also deduplicated: resizing to 800×600 twice
/// queues once, and returning to the size of the last completed refresh queues nothing.
/// </summary>
private void QueueMaterialLayoutRefresh()
{
    if (!materialPageActive)
    {
        return;
    }
    if (externalLayoutTransitioning)
    {
        return;
    }
    if (materialExternalLayoutApplying)
    {
        return;
    }
    if (materialLayoutRefreshing)
    {
        return;
    }
    if (IsDisposed || !IsHandleCreated)
    {
        return;
    }
    if (WindowState == FormWindowState.Minimized)
    {
        return;
    }
    if (IsHostWindowMinimized())
    {
        return;
    }
    if (ClientSize.Width < 600 || ClientSize.Height < 400)
    {
        return;
    }
    // Without the resize timer nothing can be scheduled. The method returns before recording the
    // size, so a later call with the same size can still queue once the timer exists.
    if (materialResizeTimer == null)
    {
        return;
    }
    var currentSize = ClientSize;
    if (currentSize == lastQueuedMaterialLayoutSize)
    {
        return;
    }
    if (currentSize == lastMaterialLayoutRefreshSize && currentSize.Width > 0 && currentSize.Height > 0)
    {
        return;
    }
    // The size is recorded before the timer restarts, so repeated calls at this size are ignored
    // until the queued or refreshed size changes.
    lastQueuedMaterialLayoutSize = currentSize;
    materialUiWorkGeneration++;
    materialResizeTimer.Stop();
    materialResizeTimer.Start();
}

/// <summary>
/// When this form is hosted inside another top-level Form, minimizing the host does not change this
/// form's WindowState, so the host is checked separately. The result is false when this form is its
/// own top level.
/// </summary>
private bool IsHostWindowMinimized()
{
    var host = TopLevelControl as Form;
    return host != null && !ReferenceEquals(host, this) && host.WindowState == FormWindowState.Minimized;
}

/// <summary>
/// Unlike the page-switch fast path, this also requires the page to be active and the form visible,
/// on top of the completion flags.
/// </summary>
internal bool IsRestoreSnapshotReady
{
    get
    {
        return materialPageActive && materialDataInitialized && materialInitialDataReadComplete &&
               materialInitialDataLoadComplete && materialGenerateTabBuilt && materialGenerateFirstRevealDone &&
               IsHandleCreated && Visible;
    }
}

/// <summary>
/// Does not require the page to be active or visible. It does require that no deferred load result
/// is still waiting, that every key control exists and is not disposed, that a tab is selected, and
/// that template, aspect ratio and style selections are non-blank.
/// </summary>
internal bool IsPageSwitchFastPathReady
{
    get
    {
        return materialDataInitialized && materialInitialDataReadComplete && materialInitialDataLoadComplete &&
               !materialInitialDataLoadResultPending &&
               materialGenerateTabBuilt && materialGenerateFirstRevealDone && materialTabs != null &&
               !materialTabs.IsDisposed && materialTabs.SelectedTab != null && productCardPanel != null &&
               !productCardPanel.IsDisposed && mainImagePanel != null && !mainImagePanel.IsDisposed &&
               galleryPanel != null && !galleryPanel.IsDisposed && imageCountBox != null && !imageCountBox.IsDisposed &&
               !string.IsNullOrWhiteSpace(selectedGenerationTemplate) && !string.IsNullOrWhiteSpace(selectedAspectRatio) &&
               !string.IsNullOrWhiteSpace(selectedMaterialStyle) && IsHandleCreated;
    }
}
/// <summary>
/// Diagnostic string naming the fast-path conditions as lowercase booleans. It also reports
/// productsPresent and currentProductPresent, which the fast-path property does not check, and
/// reports controls only as null or not, without disposal state.
/// </summary>
internal string PageSwitchFastPathReadinessDetail
{
    get
    {
        return "dataInitialized=" + materialDataInitialized.ToString().ToLowerInvariant() +
               ", dataReadComplete=" + materialInitialDataReadComplete.ToString().ToLowerInvariant() +
               ", dataApplied=" + materialInitialDataLoadComplete.ToString().ToLowerInvariant() +
               ", pendingResult=" + materialInitialDataLoadResultPending.ToString().ToLowerInvariant() +
               ", tabBuilt=" + materialGenerateTabBuilt.ToString().ToLowerInvariant() +
               ", firstReveal=" + materialGenerateFirstRevealDone.ToString().ToLowerInvariant() +
               ", productsPresent=" + (products.Count > 0).ToString().ToLowerInvariant() +
               ", currentProductPresent=" + (currentProduct != null && products.Contains(currentProduct)).ToString().ToLowerInvariant() +
               ", selectedTabPresent=" + (materialTabs != null && materialTabs.SelectedTab != null).ToString().ToLowerInvariant() +
               ", productCardsPresent=" + (productCardPanel != null).ToString().ToLowerInvariant() +
               ", mainImagesPresent=" + (mainImagePanel != null).ToString().ToLowerInvariant() +
               ", galleryPresent=" + (galleryPanel != null).ToString().ToLowerInvariant() +
               ", generationCountPresent=" + (imageCountBox != null).ToString().ToLowerInvariant() +
               ", generationTemplatePresent=" + (!string.IsNullOrWhiteSpace(selectedGenerationTemplate)).ToString().ToLowerInvariant() +
               ", aspectRatioPresent=" + (!string.IsNullOrWhiteSpace(selectedAspectRatio)).ToString().ToLowerInvariant() +
               ", stylePresent=" + (!string.IsNullOrWhiteSpace(selectedMaterialStyle)).ToString().ToLowerInvariant() +
               ", handleCreated=" + IsHandleCreated.ToString().ToLowerInvariant();
    }
}

/// <summary>
/// Adds quiescence to the fast-path check: the image refresh has finished and is not re-queued, no
/// thumbnail loads are in flight, and no job recovery or polling is running. The loading count is
/// read under the thumbnail cache lock that guards those collections.
/// </summary>
internal bool IsPageSwitchQaSettled
{
    get
    {
        int thumbnailLoading = 0;
        lock (materialThumbnailCacheLock)
        {
            thumbnailLoading = materialThumbnailLoadingKeys.Count;
        }
        return IsPageSwitchFastPathReady &&
            materialInitialImageRefreshComplete &&
            !materialInitialImageRefreshQueued &&
            thumbnailLoading == 0 &&
            !materialJobRecoveryQueued &&
            !materialJobPollInProgress;
    }
}

/// <summary>
/// Concatenates visible selection, scroll, generation, cache and search state into one
/// '|'-separated string and returns its SHA-256 hash as Base64, which is always 44 characters. Two
/// tokens match only when every captured value renders to the same text, so comparing tokens taken
/// before and after a page switch shows whether any of this state changed.
/// </summary>
internal string CapturePageSwitchQaStateToken()
{
    int thumbnailCount = 0;
    int thumbnailLoading = 0;
    int generatedThumbnailCount = 0;
    // Cache counts are read under their own locks, one lock at a time, so the two caches are
    // sampled separately rather than as one snapshot.
    lock (materialThumbnailCacheLock)
    {
        thumbnailCount = materialThumbnailCache.Count;
        thumbnailLoading = materialThumbnailLoadingKeys.Count;
    }
    lock (generatedThumbnailCacheLock)
    {
        generatedThumbnailCount = generatedThumbnailCache.Count;
    }
    // Missing panels contribute Point.Empty, so the token can still be built before the controls
    // exist.
    var productScroll = productCardPanel == null ? Point.Empty : productCardPanel.AutoScrollPosition;
    var galleryScroll = galleryPanel == null ? Point.Empty : galleryPanel.AutoScrollPosition;
    var assistantScroll = materialAssistantPanel == null ? Point.Empty : materialAssistantPanel.AutoScrollPosition;
    var value = new StringBuilder();
    // A missing current product contributes 0; booleans appended below render as "True" or
    // "False".
    value.Append(currentProduct == null ? 0 : currentProduct.GetHashCode()).Append('|');
    value.Append(productPageIndex).Append('|');
    value.Append(productStatusFilter ?? string.Empty).Append('|');
    value.Append(selectedMaterialStyle ?? string.Empty).Append('|');
    value.Append(selectedStyleLockJson ?? string.Empty).Append('|');
    value.Append(selectedGenerationTemplate ?? string.Empty).Append('|');
    value.Append(selectedAspectRatio ?? string.Empty).Append('|');
    value.Append(selectedImageQuality ?? string.Empty).Append('|');
    value.Append(imageCountBox == null ? 0 : (int)imageCountBox.Value).Append('|');
    value.Append(materialTabs == null ? -1 : materialTabs.SelectedIndex).Append('|');
    value.Append(productScroll.X).Append(',').Append(productScroll.Y).Append('|');
    value.Append(galleryScroll.X).Append(',').Append(galleryScroll.Y).Append('|');
    value.Append(assistantScroll.X).Append(',').Append(assistantScroll.Y).Append('|');
    value.Append(generatedAssets.Count).Append('|');
    value.Append(failedGenerationSlots.Count).Append('|');
    value.Append(failedGenerationDetails.Count).Append('|');
    value.Append(renderedGenerationSlotStates.Count).Append('|');
    value.Append(renderedGenerationLayoutKey ?? string.Empty).Append('|');
    value.Append(renderedGenerationSlotSignature ?? string.Empty).Append('|');
    value.Append(activeGenerationJobId ?? string.Empty).Append('|');
    value.Append(displayedGenerationJobId ?? string.Empty).Append('|');
    value.Append(progressBar == null ? 0 : progressBar.Value).Append('|');
    value.Append(materialInlineError ?? string.Empty).Append('|');
    value.Append(selectedImages.Count).Append('|');
    value.Append(templatePrimaryMainImageSelected).Append('|');
    value.Append(thumbnailCount).Append('|');
    value.Append(thumbnailLoading).Append('|');
    value.Append(generatedThumbnailCount).Append('|');
    value.Append(searchBox == null ? string.Empty : searchBox.Text).Append('|');
    value.Append(searchBoxShowingPlaceholder).Append('|');
    value.Append(currentProduct == null ? string.Empty : currentProduct.SelectedStyleId).Append('|');
    value.Append(currentProduct == null ? string.Empty : currentProduct.SelectedStyleName).Append('|');
    value.Append(currentProduct == null ? string.Empty : currentProduct.StyleSource).Append('|');
    value.Append(currentProduct == null ? string.Empty : currentProduct.VisualSystemFingerprint).Append('|');
    value.Append(currentProduct != null && currentProduct.PrimaryReferenceIsUserOverride).Append('|');
    value.Append(currentProduct == null ? -1 : currentProduct.PrimaryReferenceImageIndex);
    using (var sha = SHA256.Create())
    {
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value.ToString())));
    }
}

/// <summary>
/// True as soon as the load has been queued, even before the timer fires or any data has been read.
/// </summary>
internal bool IsInitialDataReadStarted
{
    get
    {
        return materialDataInitializationQueued || materialDataInitialized || materialInitialDataReadComplete;
    }
}

/// <summary>
/// Requires all load and reveal flags plus live product-card, main-image and gallery panels. Unlike
/// the restore check, it does not require the page to be active or the form to be visible.
/// </summary>
internal bool IsInitialMaterialContentReady
{
    get
    {
        return materialDataInitialized && materialInitialDataReadComplete && materialInitialDataLoadComplete &&
               materialGenerateTabBuilt && materialGenerateFirstRevealDone &&
               productCardPanel != null && !productCardPanel.IsDisposed &&
               mainImagePanel != null && !mainImagePanel.IsDisposed &&
               galleryPanel != null && !galleryPanel.IsDisposed &&
               IsHandleCreated;
    }
}

// UI Visual QA：读取当前 DPI
internal int MaterialUiVisualQaDpi
{
    get { return EffectiveMaterialDpi(); }
}

// 外部布局切换状态；进入时清理待办尺寸
internal void SetExternalLayoutTransition(bool transitioning)
{
    externalLayoutTransitioning = transitioning;
    // The last queued size is cleared because QueueMaterialLayoutRefresh skips a size equal to it;
    // after the transition, the same size can be queued again.
    if (transitioning && materialResizeTimer != null)
    {
        materialResizeTimer.Stop();
        lastQueuedMaterialLayoutSize = Size.Empty;
    }
}

// 立即处理当前窗口及子窗口待绘制的 UpdateRegion，不移动最小化窗口
internal bool FlushPendingRestorePaint()
{
    if (IsDisposed || !IsHandleCreated || !Visible)
    {
        return false;
    }
    // Any exception from the native redraw call is reported as false instead of propagating.
    try
    {
        // RDW_ALLCHILDREN | RDW_UPDATENOW
        return RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0180u);
    }
    catch
    {
        return false;
    }
}
/// <summary>
/// Bumps materialUiWorkGeneration only on a real change of state. On hide, it stops the reusable
/// resize timer and disposes the one-shot image, build and deferred-layout timers, clearing their
/// queued flags so activation can queue them again. The initial data-load timer is not stopped, so
/// the read can finish while hidden and take the deferred path.
/// </summary>
internal void SetPageActive(bool active)
{
    if (materialPageActive != active)
    {
        materialUiWorkGeneration++;
    }
    materialPageActive = active;
    if (materialGenerateWebSurface != null && !materialGenerateWebSurface.IsDisposed)
    {
        materialGenerateWebSurface.SetPageActive(active);
    }
    if (!active)
    {
        if (materialResizeTimer != null)
        {
            materialResizeTimer.Stop();
        }
        if (materialInitialImageTimer != null)
        {
            materialInitialImageTimer.Stop();
            materialInitialImageTimer.Dispose();
            materialInitialImageTimer = null;
            materialInitialImageRefreshQueued = false;
        }
        if (materialGenerateBuildTimer != null)
        {
            materialGenerateBuildTimer.Stop();
            materialGenerateBuildTimer.Dispose();
            materialGenerateBuildTimer = null;
            materialGenerateTabBuildQueued = false;
        }
        if (materialDeferredTemplateLayoutTimer != null)
        {
            materialDeferredTemplateLayoutTimer.Stop();
            materialDeferredTemplateLayoutTimer.Dispose();
            materialDeferredTemplateLayoutTimer = null;
            materialDeferredTemplateLayoutQueued = false;
        }
        return;
    }
    // A parked load result is applied first, so the steps below see a loaded product list and a
    // completed load flag.
    if (materialInitialDataLoadResultPending)
    {
        var result = pendingMaterialInitialDataLoadResult;
        materialInitialDataLoadResultPending = false;
        pendingMaterialInitialDataLoadResult = null;
        ApplyInitialMaterialDataLoadResult(result);
    }
    // Covers activation before any load was requested; QueueInitialMaterialDataLoad is itself a
    // no-op if the load already started.
    if (!materialDataInitialized && !materialDataInitializationQueued)
    {
        QueueInitialMaterialDataLoad();
    }
    if (!materialGenerateTabBuilt && !materialGenerateTabBuildQueued)
    {
        QueueMaterialGenerateTabBuild();
    }
    // Restarts an image refresh that deactivation cancelled, or that returned early while the page
    // was hidden.
    if (materialInitialDataLoadComplete && !materialInitialImageRefreshComplete)
    {
        QueueInitialMaterialImageRefresh();
    }
    // Thumbnails and the current product's images are only requested once the product list has
    // been applied.
    if (materialInitialDataLoadComplete)
    {
        QueueVisibleProductThumbnailLoads();
        PrewarmCurrentProductImages();
    }
    TryRevealMaterialGenerateContent();
}

private void RefreshMaterialLayoutAfterResize()
{
    // Runs the overload with false.
    RefreshMaterialLayoutAfterResize(false);
}
    }
}
