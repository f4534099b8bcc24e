/*
 * Regenerates one image slot from the product's stored creative plan, loads generated thumbnails
 * off the UI thread into a shared cache, refreshes card pricing and capability metadata, and
 * routes messages from embedded web views. GenerateOneAsync picks one plan entry by its 1-based
 * slot, asks the AI service for a single image, and either replaces that slot's entry in
 * generatedAssets or records a failure for it. Thumbnail delivery checks a picture.Tag token and a
 * cache generation counter so that stale results are thrown away. Bridge messages for card tabs,
 * sync, output and metadata are handled here and all others go to the supplied executor.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing.Imaging;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        async Task GenerateOneAsync(int slot)
        {
            // The slot is 1-based, so zero or negative slots end the call with no status change,
            // as does a missing product or an unready plan.
            if (currentProduct == null || slot <= 0 || !IsCreativePlanReady()) return;
            var references = GetGenerationReferenceImages();
            if (references.Count == 0) return;
            object[] creativePlans;
            // A plan that fails to parse, or parses to something other than an array, becomes null
            // and ends the call quietly.
            try { creativePlans = new JavaScriptSerializer().DeserializeObject(currentProduct.CreativePlanJson) as object[]; }
            catch { creativePlans = null; }
            if (creativePlans == null || slot > creativePlans.Length) return;
            // From here on, the finally block clears the busy flag on every path, including the
            // early return for credit errors.
            materialImageGenerationInProgress = true;
            UpdateGenerateButtonEnabledState();
            SetStatus("正在重新生成第 " + slot.ToString(CultureInfo.InvariantCulture) + " 张图片...", 45);
            try
            {
                var request = BuildServiceGenerationRequest();
                request.ImageCount = 1;
                // Only the chosen entry is sent, wrapped in a one-element array; for example, slot
                // 3 sends creativePlans[2] as a plan of length one.
                request.CreativePlanJson = new JavaScriptSerializer().Serialize(new[] { creativePlans[slot - 1] });
                // At most the first three reference images are sent, and the call cannot be
                // cancelled.
                var result = await aiService.GenerateImagesAsync(references.Take(3).ToArray(), request, CancellationToken.None);
                // Only the first asset of type main_image_png (case-insensitive) is used; any
                // other returned assets are ignored.
                var retry = result.Assets.FirstOrDefault(item => item != null && string.Equals(item.Type, "main_image_png", StringComparison.OrdinalIgnoreCase));
                if (retry == null || string.IsNullOrWhiteSpace(retry.Url)) throw new InvalidOperationException("本次重试未返回有效图片地址。");
                string retryUrl = retry.Url;
                // The old entry for this slot is removed only after a usable URL came back, so a
                // failed retry keeps the previous image and each slot keeps a single asset.
                generatedAssets.RemoveAll(item => item.Slot == slot);
                var retryItem = new GeneratedAssetItem
                {
                    Slot = slot,
                    Url = retryUrl,
                    Score = string.IsNullOrWhiteSpace(retry.Score) ? "-" : retry.Score,
                    LocalPath = ResolveLocalFileFromUrl(retryUrl),
                    AngleLabel = retry.AngleLabel,
                    QualityStatus = retry.QualityStatus,
                    ReviewRequired = retry.ReviewRequired,
                    RetryCount = retry.RetryCount,
                    SafetyRejected = retry.SafetyRejected,
                    RiskHint = retry.RiskHint,
                    GenerationRoute = retry.GenerationRoute,
                    UpstreamSafetyStage = retry.UpstreamSafetyStage,
                    UpstreamSafetyCategory = retry.UpstreamSafetyCategory
                };
                // A null issue list from the service is treated as empty.
                retryItem.QualityIssues.AddRange(retry.QualityIssues ?? new List<string>());
                generatedAssets.Add(retryItem);
                failedGenerationSlots.Remove(slot);
                failedGenerationDetails.Remove(slot);
                // Clearing the cache makes the slot re-render with the new image and causes
                // thumbnail loads still in flight to be discarded.
                ClearGeneratedThumbnailCache();
                // The inline error is set only when review is required, using the first quality
                // issue or a default text; otherwise it is cleared.
                materialInlineError = retryItem.ReviewRequired ? "第 " + slot.ToString(CultureInfo.InvariantCulture) + " 张仍需复核：" + (retryItem.QualityIssues.FirstOrDefault() ?? "生成结果需要人工复核") : string.Empty;
                RenderGenerationSlots();
                // The status message is chosen in this order: the review message, then the service
                // notice if it is not blank, then the default success text.
                SetStatus(retryItem.ReviewRequired ? materialInlineError : string.IsNullOrWhiteSpace(result.Notice) ? "第 " + slot.ToString(CultureInfo.InvariantCulture) + " 张图片已重新生成并通过本地质量检测。" : result.Notice, 100);
                if (retryItem.ReviewRequired) RenderAiAssistant();
            }
            catch (Exception exception)
            {
                // Credit errors return early, so the slot is not marked as failed and any earlier
                // failure details stay as they were.
                string creditMessage = AiImageCreditError.Message(exception);
                if (!string.IsNullOrWhiteSpace(creditMessage))
                {
                    materialInlineError = creditMessage;
                    RenderAiAssistant();
                    SetStatus(creditMessage, 0);
                    return;
                }
                failedGenerationSlots.Add(slot);
                // The safety flag and hint depend only on whether the exception message contains
                // the safety-review marker text; the stage and category are fixed values.
                failedGenerationDetails[slot] = new QianchuanFailedSlot
                {
                    Slot = slot,
                    Error = exception.Message,
                    SafetyRejected = exception.Message.IndexOf("安全审核", StringComparison.OrdinalIgnoreCase) >= 0,
                    RiskHint = exception.Message.IndexOf("安全审核", StringComparison.OrdinalIgnoreCase) >= 0 ? "gpt-image-2 上游安全审核未通过" : string.Empty,
                    UpstreamSafetyStage = "output",
                    UpstreamSafetyCategory = "other"
                };
                materialInlineError = "第 " + slot.ToString(CultureInfo.InvariantCulture) + " 张生成失败：" + exception.Message;
                RenderGenerationSlots();
                RenderAiAssistant();
                SetStatus(materialInlineError, 0);
            }
            finally
            {
                materialImageGenerationInProgress = false;
                UpdateGenerateButtonEnabledState();
            }
        }

        /// <summary>
        /// The thumbnail is built on the thread pool and then marshalled to the UI thread. It is
        /// shown only if picture.Tag still equals requestToken and the cache generation has not
        /// changed, and every thumbnail that is not kept is disposed.
        /// </summary>
        void BeginGeneratedThumbnailLoad(string requestToken, PictureBox picture, string imageUrl, string cacheKey, int maxSide, int cacheGeneration)
        {
            Task.Run(() => CreateGeneratedThumbnail(imageUrl, maxSide))
                .ContinueWith(task =>
                {
                    // Exceptions from CreateGeneratedThumbnail are dropped here and never reach
                    // the caller.
                    if (task.IsCanceled || task.IsFaulted) return;
                    Image thumbnail = task.Result;
                    if (thumbnail == null) return;
                    // This check comes before BeginInvoke because BeginInvoke needs a live window
                    // handle.
                    if (IsDisposed || !IsHandleCreated || picture.IsDisposed)
                    {
                        thumbnail.Dispose();
                        return;
                    }
                    try
                    {
                        BeginInvoke((Action)(() =>
                        {
                            // A Tag that no longer matches means the picture was given to a newer
                            // request while this one was loading.
                            if (IsDisposed || picture.IsDisposed || !object.Equals(picture.Tag, requestToken))
                            {
                                thumbnail.Dispose();
                                return;
                            }
                            Image display = null;
                            bool retainedNewThumbnail = false;
                            lock (generatedThumbnailCacheLock)
                            {
                                // A different generation means the cache was cleared after this
                                // load started, for example by a regeneration, so the result would
                                // be stale.
                                if (cacheGeneration != generatedThumbnailCacheGeneration)
                                {
                                    thumbnail.Dispose();
                                    return;
                                }
                                // If another load already cached this key, the cached image wins
                                // and this thumbnail is disposed below.
                                if (!generatedThumbnailCache.TryGetValue(cacheKey, out Image cached) || cached == null)
                                {
                                    generatedThumbnailCache[cacheKey] = thumbnail;
                                    cached = thumbnail;
                                    retainedNewThumbnail = true;
                                }
                                // The picture gets its own Bitmap copy, so the cached image stays
                                // owned by the cache and can be disposed separately.
                                display = new Bitmap(cached);
                            }
                            if (!retainedNewThumbnail) thumbnail.Dispose();
                            ReplacePictureImage(picture, display);
                        }));
                    }
                    catch
                    {
                        // BeginInvoke can still throw if the handle is destroyed between the check
                        // and the call.
                        thumbnail.Dispose();
                    }
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// This is async void and fire-and-forget, limited by the busy flag and a 60-second retry
        /// time. Results are kept only if CardPresentationOwner has not changed during the awaits.
        /// </summary>
        async void RefreshCardMetadata()
        {
            if (cardMetadataBusy || DateTime.UtcNow < cardMetadataRetry || IsDisposed) return;
            cardMetadataBusy = true;
            string owner = CardPresentationOwner;
            cardMetadataOwner = owner;
            // The retry time is set before the await, so even a failed attempt blocks new attempts
            // for 60 seconds unless the cardMetadata command resets it.
            cardMetadataRetry = DateTime.UtcNow.AddSeconds(60);
            try
            {
                Task<Dictionary<string, object>> pricingTask = aiService.ReadCardPricingAsync(cardPresentationLifetime.Token);
                Task<Dictionary<string, object>> capabilitiesTask = aiService.ReadCardCapabilitiesAsync(cardPresentationLifetime.Token);
                // Both requests run at the same time, and a failure in either one goes to the
                // catch block.
                await Task.WhenAll(pricingTask, capabilitiesTask);
                if (IsDisposed || owner != CardPresentationOwner) return;
                cardUnitPrice = ProductCardPresentationMetadata.Price(pricingTask.Result, DateTimeOffset.UtcNow);
                cardCapabilities = ProductCardPresentationMetadata.Capabilities(capabilitiesTask.Result);
                cardMetadataOwner = owner;
                cardMetadataExpires = DateTime.UtcNow.AddMinutes(2);
                // A missing price is reported first; otherwise the message is empty only when the
                // capabilities' "ready" text is exactly "True".
                cardMetadataMessage = !cardUnitPrice.HasValue ? "价格待获取" : OfficialJson.Text(cardCapabilities, "ready") == "True" ? string.Empty : "可用参数暂未获取";
            }
            catch
            {
                // On failure the price and capabilities are cleared, but cardMetadataExpires is
                // not changed.
                if (!IsDisposed && owner == CardPresentationOwner)
                {
                    cardUnitPrice = null;
                    cardCapabilities.Clear();
                    cardMetadataMessage = "价格或可用参数暂未获取，请稍后重试";
                }
            }
            finally { cardMetadataBusy = false; }
        }

        async Task HandleBridgeMessageAsync(string command, Dictionary<string, object> payload, Func<string, Dictionary<string, object>, Task> execute)
        {
            if (command == "cardTab")
            {
                // The value must parse to an integer from 0 to 2; anything else is ignored.
                if (payload != null && int.TryParse(OfficialJson.Text(payload, "value"), out int index) && index >= 0 && index < 3) await SwitchProductCardTabAsync(index);
                return;
            }
            if (command == "cardSync") { SyncProductsFromBrowser(); return; }
            if (command == "cardOutput") { OpenMaterialOutputFolder(); return; }
            // Resetting the retry time skips the 60-second throttle, but the busy flag still
            // blocks overlapping refreshes.
            if (command == "cardMetadata") { cardMetadataRetry = DateTime.MinValue; RefreshCardMetadata(); return; }
            await execute(command, payload);
        }

        async Task SwitchProductCardTabAsync(int index)
        {
            // Guards against re-entry and ignores a switch to the tab that is already selected.
            if (cardSwitching || materialTabs == null || index == materialTabs.SelectedIndex) return;
            cardSwitching = true;
            PictureBox transition = null;
            try
            {
                var browser = CardBrowserFor(materialTabs.SelectedIndex);
                if (browser != null)
                {
                    using (var stream = new MemoryStream())
                    {
                        // A PNG snapshot of the current card is laid over the form so the old view
                        // stays visible while the new tab loads.
                        await browser.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                        stream.Position = 0;
                        // The image is copied into a new Bitmap because Image.FromStream needs its
                        // stream to stay alive, and this stream is disposed right after.
                        using (Image snapshot = Image.FromStream(stream)) transition = new PictureBox { Dock = DockStyle.Fill, Image = new Bitmap(snapshot), SizeMode = PictureBoxSizeMode.StretchImage, BackColor = Color.FromArgb(244, 249, 255) };
                    }
                    if (IsDisposed) return;
                    Controls.Add(transition);
                    transition.BringToFront();
                }
                EnsureMaterialTabContent(materialTabs.TabPages[index]);
                materialTabs.SelectedIndex = index;
                // Polls every 30 ms for up to 12 seconds and carries on even if the card never
                // reports ready.
                DateTime deadline = DateTime.UtcNow.AddSeconds(12);
                while (!IsDisposed && !CardReadyFor(index) && DateTime.UtcNow < deadline) await Task.Delay(30);
                var presented = CardBrowserFor(index);
                if (presented != null && !IsDisposed)
                {
                    var painted = new TaskCompletionSource<bool>();
                    string token = Guid.NewGuid().ToString("N");
                    // The two nested requestAnimationFrame calls delay the post until a frame has
                    // been rendered, and the random token tells this reply apart from other web
                    // messages.
                    EventHandler<CoreWebView2WebMessageReceivedEventArgs> capture = (sender, e) => { if (e.WebMessageAsJson.Contains(token)) painted.TrySetResult(true); };
                    presented.WebMessageReceived += capture;
                    // Waits at most 12 seconds for the painted signal; a timeout is not treated as
                    // an error.
                    try { await presented.ExecuteScriptAsync("requestAnimationFrame(()=>requestAnimationFrame(()=>chrome.webview.postMessage({type:'cardPainted',token:'" + token + "'})))"); await Task.WhenAny(painted.Task, Task.Delay(12000)); }
                    finally { presented.WebMessageReceived -= capture; }
                }
            }
            finally
            {
                if (transition != null)
                {
                    // The overlay and its bitmap copy are removed and disposed even when the
                    // switch throws.
                    Controls.Remove(transition);
                    if (transition.Image != null) transition.Image.Dispose();
                    transition.Dispose();
                }
                cardSwitching = false;
            }
        }
    }
}
