/*
 * Fetches music catalogs for the chosen Qianchuan plan and delivers AI-generated graphic results
 * into the form. DeliverAiGraphicResultAsync polls a cloud job until it leaves the active state,
 * queuing thumbnail loads on each pass. It then checks the final status and starts a
 * ReadAiGraphicOriginalAsync for each usable slot. Those readers share a three-slot semaphore and
 * one failed list, and hand their images to the form's preview and layer stores.
 * QueryWebMusicCatalogAsync shares in-flight loads and a three-minute cache keyed by shop,
 * advertiser, source and page. It also records the returned items in webMusicChoices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Resolves the plan, then returns a fresh cached catalog, joins an identical load already
        /// running, or starts a new one through WebMusicCatalogProvider.
        /// </summary>
        internal async Task<AiGraphicMusicCatalog> QueryWebMusicCatalogAsync(
            string source,
            int page,
            bool refresh,
            string shop,
            string productKey)
        {
            // The source must be "platform" or "mine" and the page must be between 1 and 10000.
            // Every failure, including a missing provider, throws the same message.
            if (!MusicContextMatches(shop, productKey) || WebMusicCatalogProvider == null
                || (source != "platform" && source != "mine") || page < 1 || page > 10000)
                throw new InvalidOperationException("请先选择上传店铺和目标计划。");
            AiGraphicAtlasUploadSelection plan = ResolveWebUploadSelection(webUploadPlanName, webUploadPlanId);
            if (plan == null)
                throw new InvalidOperationException("请先选择有效的千川计划，再打开音乐库。");
            string adId = plan.AdvertiserId;
            // For example, shop "A", advertiser "123", source "mine" and page 2 give the key
            // "A|123|mine|2".
            string cacheKey = shop + "|" + adId + "|" + source + "|" + page;
            AiGraphicMusicCatalog catalog;
            Tuple<DateTime, AiGraphicMusicCatalog> cached;
            // Setting refresh skips the cache. An entry is reused only while it is younger than
            // three minutes: one stored at 10:00:00 is served until just before 10:03:00.
            if (!refresh && webMusicCatalogCache.TryGetValue(cacheKey, out cached)
                && DateTime.UtcNow - cached.Item1 < TimeSpan.FromMinutes(3))
            {
                catalog = cached.Item2;
            }
            else
            {
                Task<AiGraphicMusicCatalog> loading;
                // Concurrent callers with the same key await the same task instead of issuing
                // duplicate provider requests.
                if (!webMusicCatalogLoads.TryGetValue(cacheKey, out loading))
                {
                    loading = WebMusicCatalogProvider(new GraphicQianchuanUploadRequest
                    {
                        ShopName = shop,
                        PlanName = plan.PlanName,
                        PlanId = plan.PlanId,
                        AdvertiserId = adId,
                        SessionSlot = plan.SessionSlot
                    }, source, page);
                    webMusicCatalogLoads[cacheKey] = loading;
                }

                try
                {
                    catalog = await loading.ConfigureAwait(true);
                    if (catalog == null)
                        throw new InvalidOperationException("音乐库暂时没有返回结果。");
                    // The cache is bounded crudely. Once it holds 24 entries, it is emptied
                    // entirely rather than evicting only the oldest.
                    if (webMusicCatalogCache.Count >= 24)
                        webMusicCatalogCache.Clear();
                    webMusicCatalogCache[cacheKey] = Tuple.Create(DateTime.UtcNow, catalog);
                }
                finally
                {
                    // The in-flight entry is removed even when the load throws or returns null.
                    // This means a failed load is never reused, and the next call starts a new
                    // request.
                    webMusicCatalogLoads.Remove(cacheKey);
                }
            }

            // The check runs again after the await, because the shop, product or account may have
            // changed while loading. The advertiser of the resolved plan must also equal
            // MusicAccountId.
            if (!MusicContextMatches(shop, productKey) || MusicAccountId != adId)
                throw new InvalidOperationException("店铺已切换，请重新打开音乐库。");
            // The choice map is capped the same way: above 600 entries it is cleared before the
            // new items are added under their MusicChoiceKey.
            if (webMusicChoices.Count > 600)
                webMusicChoices.Clear();
            foreach (AiGraphicMusicSelection item in catalog.Items)
                webMusicChoices[MusicChoiceKey(item.Id)] = item;
            return catalog;
        }

        /// <summary>
        /// Downloads one page's main image, with one retry. For independent-layer pages it also
        /// downloads the background, the product and an optional decoration. If the delivery is
        /// still current, the images go to the form's stores. Failures other than cancellation are
        /// recorded in failed rather than thrown.
        /// </summary>
        private async Task ReadAiGraphicOriginalAsync(
            QianchuanGeneratedAsset asset,
            QianchuanLayerPage layer,
            int index,
            string directory,
            string displayKey,
            SemaphoreSlim gate,
            CancellationToken token,
            List<int> failed)
        {
            // queued records whether the semaphore was acquired. The finally block releases it
            // only in that case, so a cancelled WaitAsync releases nothing.
            bool queued = false;
            Image image = null;
            Image background = null;
            Image product = null;
            Image decoration = null;
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                await gate.WaitAsync(token).ConfigureAwait(true);
                queued = true;
                // For example, index 0 maps to images/01.png and index 9 to images/10.png under
                // the draft directory.
                string directPath = Path.Combine(directory, "images", (index + 1).ToString("00", CultureInfo.InvariantCulture) + ".png");
                // The loop makes two attempts. Cancellation is rethrown at once, and a second
                // failure propagates to the outer catch.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        image = await ReadAiGraphicImageAsync(asset.Url, directPath, token)
                            .ConfigureAwait(true);
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                        if (attempt == 1)
                            throw;
                    }
                    // This delay is reached only after a failed first attempt, because a
                    // successful read breaks out of the loop.
                    await Task.Delay(500, token).ConfigureAwait(true);
                }
                if (layer.IndependentLayers)
                {
                    // The layer images have no retry and no direct path. A failure on any of them
                    // fails the whole page.
                    background = await ReadAiGraphicImageAsync(layer.BackgroundUrl, null, token)
                        .ConfigureAwait(true);
                    product = await ReadAiGraphicImageAsync(layer.ProductUrl, null, token)
                        .ConfigureAwait(true);
                    if (!string.IsNullOrWhiteSpace(layer.DecorationUrl))
                    {
                        decoration = await ReadAiGraphicImageAsync(layer.DecorationUrl, null, token)
                            .ConfigureAwait(true);
                    }
                }

                // If the delivery is no longer current, the method returns here and the finally
                // block disposes everything it downloaded.
                if (!AiGraphicDeliveryIsCurrent(displayKey, token))
                    return;
                layer.Slot = index + 1;
                StoreAiGeneratedPreview(index, image, asset.Url);
                StoreAiGeneratedLayers(index, background, product, decoration, layer);
                // These are nulled after being handed to the stores, so the finally block does not
                // dispose images the stores now hold.
                image = null;
                background = null;
                product = null;
                decoration = null;
                // When the original exists on disk, the page stops counting as dirty. For example,
                // index 4 raises the saved count to at least 5.
                if (File.Exists(directPath))
                {
                    draftDirtyPreviewIndices.Remove(index);
                    draftSavedGeneratedCount = Math.Max(draftSavedGeneratedCount, index + 1);
                }
                Image oldThumbnail;
                // Any stale thumbnail for this page is removed and disposed, so the preview is
                // shown from the stored original.
                if (aiGraphicThumbnails.TryGetValue(index, out oldThumbnail))
                {
                    aiGraphicThumbnails.Remove(index);
                    oldThumbnail.Dispose();
                }
                aiGraphicDeliveryStatus.Remove(index);
                // The completed count is recomputed from the stored pages instead of incremented,
                // so repeated deliveries cannot overcount.
                aiGenerationCompletedCount = CountAiGraphicGeneratedPages();
                UpdateGenerationTaskBinding(index, "原图已保存", AppTheme.Success, WebGenerationPreviewImage(index));
                UpdateAiGenerationUi();
                LogAiGraphicDelivery("original_saved", index, stopwatch.ElapsedMilliseconds);
                NotifyAiGraphicDelivery();
                QueueDraftAutoSave();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Failures are recorded only for the current delivery. For a stale one, the error
                // is dropped.
                if (AiGraphicDeliveryIsCurrent(displayKey, token))
                {
                    failed.Add(index);
                    aiGraphicDeliveryStatus[index] = "下载失败，可重试";
                    LogAiGraphicDelivery("original_download_failed", index, stopwatch.ElapsedMilliseconds);
                    NotifyAiGraphicDelivery();
                }
            }
            finally
            {
                if (image != null) image.Dispose();
                if (background != null) background.Dispose();
                if (product != null) product.Dispose();
                if (decoration != null) decoration.Dispose();
                if (queued) gate.Release();
            }
        }

        /// <summary>
        /// Polls the job, then downloads the originals that pass the quality checks. The pending
        /// job is cleared only when the job ends with a rejected or failed message, or when every
        /// queued download succeeds.
        /// </summary>
        private async Task DeliverAiGraphicResultAsync(
            QianchuanImageGenerationResult result,
            IList<int> pages,
            CancellationToken cancellationToken)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.JobId))
                throw new InvalidOperationException("云端没有返回有效任务编号。");

            // The display key is captured once, so the readers can tell when a newer display has
            // replaced this one.
            string displayKey = aiGraphicDisplayKey;
            List<Task> thumbnailTasks = new List<Task>();
            // feedbackStop is linked to the caller's token. This lets thumbnail work be stopped
            // when delivery ends while still honouring outside cancellation. Each phase runs at
            // most three downloads at a time.
            using (CancellationTokenSource feedbackStop =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (SemaphoreSlim thumbnailLimiter = new SemaphoreSlim(3, 3))
            using (SemaphoreSlim originalLimiter = new SemaphoreSlim(3, 3))
            {
                try
                {
                    try
                    {
                        // The loop polls every 1.6 seconds. Each pass queues thumbnails, with
                        // false as the fourth argument, and refreshes the progress text.
                        while (IsAiGraphicGenerationJobActive(result.Status))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            QueueAiGraphicThumbnails(
                                result,
                                pages,
                                false,
                                displayKey,
                                thumbnailLimiter,
                                feedbackStop.Token,
                                thumbnailTasks);
                            aiGenerationCompletedCount = CountAiGraphicGeneratedPages();
                            ShowAiWorkflowStatus(
                                "云端已出图 "
                                + result.CompletedImageCount.ToString(CultureInfo.InvariantCulture)
                                + " / " + pages.Count.ToString(CultureInfo.InvariantCulture)
                                + "，正在逐张获取预览…");

                            await Task.Delay(1600, cancellationToken).ConfigureAwait(true);
                            result = await QueryAiGraphicJobAsync(result.JobId, cancellationToken)
                                .ConfigureAwait(true);
                        }

                        // A rejected or failed job that carries a message clears the pending job
                        // before throwing, so continuing will not resume it.
                        string failureMessage = AiImageCreditError.Message(result.Error, null);
                        if ((result.Status == "rejected" || result.Status == "failed")
                            && !string.IsNullOrWhiteSpace(failureMessage))
                        {
                            aiGraphicPendingJobId = string.Empty;
                            aiGraphicPendingJobPages.Clear();
                            throw new InvalidOperationException(failureMessage);
                        }
                        // A failed job without a message falls through and downloads whatever
                        // assets exist. Any other unrecognised status throws and keeps the pending
                        // job.
                        if (result.Status != "completed"
                            && result.Status != "partial"
                            && result.Status != "failed")
                        {
                            throw new InvalidOperationException("云端任务状态尚未确认，请继续查询已有任务。");
                        }

                        // This last thumbnail pass, with true as the fourth argument, runs after
                        // the job has stopped being active.
                        QueueAiGraphicThumbnails(
                            result,
                            pages,
                            true,
                            displayKey,
                            thumbnailLimiter,
                            feedbackStop.Token,
                            thumbnailTasks);

                        List<int> failed = new List<int>();
                        List<Task> originalTasks = new List<Task>();
                        // Only main_image_png assets count, and only the first one per slot. Slots
                        // are 1-based, so slot 3 maps to pages[2].
                        foreach (QianchuanGeneratedAsset asset in result.Assets
                            .Where(a => a != null && a.Type == "main_image_png")
                            .GroupBy(a => a.Slot)
                            .Select(g => g.First()))
                        {
                            int zeroIndex = asset.Slot - 1;
                            if (zeroIndex < 0 || zeroIndex >= pages.Count)
                                continue;
                            int pageIndex = pages[zeroIndex];
                            // Pages that already have a preview are skipped, so a retry downloads
                            // only the missing originals.
                            if (WebGenerationPreviewImage(pageIndex) != null)
                                continue;
                            QianchuanLayerPage layerPage = result.LayerPages
                                .FirstOrDefault(p => p != null && p.Slot == asset.Slot);
                            // When no layer page matches the slot, CreateDirectTextOverlayPage
                            // supplies one.
                            layerPage = layerPage ?? CreateDirectTextOverlayPage(pageIndex, asset);
                            // A blank asset quality status is ignored, but the layer page's status
                            // must pass. A rejected page loses its thumbnail, is keyed "rejected"
                            // and is not downloaded.
                            if (asset.SafetyRejected || asset.ReviewRequired
                                || (!string.IsNullOrWhiteSpace(asset.QualityStatus)
                                    && !LayerQualityPassed(asset.QualityStatus))
                                || !LayerQualityPassed(layerPage.QualityStatus)
                                || layerPage.ReviewRequired)
                            {
                                aiGraphicDeliveryStatus[pageIndex] = "质检未通过，待重试";
                                Image oldThumbnail;
                                if (aiGraphicThumbnails.TryGetValue(pageIndex, out oldThumbnail))
                                {
                                    aiGraphicThumbnails.Remove(pageIndex);
                                    oldThumbnail.Dispose();
                                }
                                aiGraphicThumbnailKeys[pageIndex] = "rejected";
                                continue;
                            }

                            originalTasks.Add(ReadAiGraphicOriginalAsync(
                                asset,
                                layerPage,
                                pageIndex,
                                currentDraftProjectDirectory,
                                displayKey,
                                originalLimiter,
                                cancellationToken,
                                failed));
                        }
                        // The readers swallow every error except cancellation, so this waits for
                        // all of them. Failures are then read from failed.
                        await Task.WhenAll(originalTasks).ConfigureAwait(true);
                        cancellationToken.ThrowIfCancellationRequested();
                        if (failed.Count > 0)
                        {
                            // The pending job stays set, so continuing only retries the failed
                            // downloads.
                            throw new IOException(
                                "有 " + failed.Count.ToString(CultureInfo.InvariantCulture)
                                + " 张原图尚未下载成功。已保留云端任务，点击继续只会重试下载。");
                        }
                        aiGraphicPendingJobId = string.Empty;
                        aiGraphicPendingJobPages.Clear();
                    }
                    finally
                    {
                        // Thumbnail feedback is cancelled before the outer finally waits on it.
                        feedbackStop.Cancel();
                    }
                }
                finally
                {
                    // The thumbnail tasks are awaited even after an exception. This keeps them
                    // from running on after the limiters and token source are disposed.
                    await Task.WhenAll(thumbnailTasks).ConfigureAwait(true);
                    NotifyAiGraphicDelivery();
                }
            }
        }
    }
}
