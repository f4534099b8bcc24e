using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private const int WmLButtonDown = 0x0201;
        private static readonly string[] StageTitles = { "内容方案", "一键生成", "自动上传", "发布结果" };
        private static readonly string[] StageSubtitles = { "商品与结构", "生成图片", "上传设置", "上传状态" };
        private static readonly string[] PublishContentNames = { "图文内容 01", "图文内容 02", "图文内容 03", "图文内容 04", "图文内容 05", "图文内容 06" };
        private static readonly string[] PublishContentStates = { "待生成", "待生成", "待生成", "待生成", "待生成", "待生成" };
        private static readonly string[] PublishContentTitles = { "等待生成真实商品标题", "等待生成真实商品标题", "等待生成真实商品标题", "等待生成真实商品标题", "等待生成真实商品标题", "等待生成真实商品标题" };
        private static readonly string[] PublishContentBodies = { "选择真实商品并完成内容方案后生成正文。", "选择真实商品并完成内容方案后生成正文。", "选择真实商品并完成内容方案后生成正文。", "选择真实商品并完成内容方案后生成正文。", "选择真实商品并完成内容方案后生成正文。", "选择真实商品并完成内容方案后生成正文。" };
        private static readonly string[] PublishContentTags = { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };
        internal bool WebRestoreLibraryDraft(GraphicDraftLibraryItem item)
        {
            if (WebDraftMutationBlocked) throw new InvalidOperationException("正在处理当前作品，请完成或停止当前任务后再切换草稿。");
            ValidateGraphicDraftPath(item.ProjectPath);
            var project = LoadDraftProject(item.ProjectPath);
            if (project == null || project.Product == null) throw new InvalidOperationException("草稿信息无法读取，请打开文件夹检查原文件。");
            // Every generated file list is checked before anything changes, so one bad entry
            // rejects the whole restore and the current work stays as it was.
            foreach (var relative in (project.GeneratedImageFiles ?? new List<string>()).Concat(project.GeneratedBackgroundFiles ?? new List<string>()).Concat(project.GeneratedProductFiles ?? new List<string>()).Concat(project.GeneratedDecorationFiles ?? new List<string>()))
            {
                if (string.IsNullOrWhiteSpace(relative)) continue;
                var full = ValidateGraphicDraftPath(Path.Combine(item.DirectoryPath, relative));
                // Each referenced image must resolve to a path strictly inside the draft folder;
                // the separator is appended so a sibling folder that shares the name prefix does
                // not pass the check.
                if (!full.StartsWith(item.DirectoryPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("草稿图片路径无效，未切换当前作品。");
            }
            // The current work is flushed before the restore replaces it, so unsaved edits are
            // written out first.
            WebFlushDraftForLibrary();
            var restored = RestoreDraftProject(item.ProjectPath, false);
            // After a restore the view opens the generation stage when any page has already been
            // generated, and otherwise opens the plan stage.
            if (restored) WebOpenWebStage(WebGenerationCompletedCount > 0 ? 1 : 0);
            return restored;
        }
        internal void WebDeleteLibraryDraft(GraphicDraftLibraryItem item)
        {
            // Both a running task and the draft that is open now block deletion, because that
            // folder is still being written to.
            if (WebDraftMutationBlocked || string.Equals(item.DirectoryPath, currentDraftProjectDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("当前作品正在使用，请先完成任务并切换到其他作品。");
            var expected = ValidateGraphicDraftPath(item.DirectoryPath);
            // Only a direct child of the drafts root may be deleted; a nested folder or any path
            // outside the root is refused.
            if (Path.GetDirectoryName(expected) != Path.GetFullPath(DraftProjectsRoot()).TrimEnd(Path.DirectorySeparatorChar))
                throw new InvalidOperationException("草稿目录校验失败。");
            // The stamp taken when the list was shown must still match the file, so a draft that
            // changed after the user confirmed is not deleted.
            if (!string.Equals(item.FileStamp, GraphicDraftFileStamp(item.ProjectPath), StringComparison.Ordinal))
                throw new InvalidOperationException("这份草稿刚刚发生变化，请刷新后重新确认删除。");
            // Every entry in the tree goes through path validation before the recursive delete
            // runs; if any entry fails, the method throws and nothing is removed.
            var directories = new Stack<string>(); directories.Push(expected);
            while (directories.Count > 0)
            {
                var current = directories.Pop();
                foreach (var entry in Directory.GetFileSystemEntries(current))
                {
                    ValidateGraphicDraftPath(entry);
                    if (Directory.Exists(entry)) directories.Push(entry);
                }
            }
            Directory.Delete(expected, true);
        }
        internal event EventHandler WebGenerationStateChanged
        {
            add { webGenerationStateChanged += value; }
            remove { webGenerationStateChanged -= value; }
        }
        internal string WebGenerationDisplayKey { get { return aiGraphicDisplayKey; } }
        internal Image WebGenerationDisplayImage(int index)
        {
            // The saved full preview takes priority, and the downloaded thumbnail is used only
            // until the original arrives.
            var original = WebGenerationPreviewImage(index); return original ?? (aiGraphicThumbnails.TryGetValue(index, out var thumb) ? thumb : null);
        }
        private void NotifyAiGraphicDelivery()
        {
            if (IsDisposed || disposingDraftForm) return;
            // The delegate is copied to a local first, so a handler that unsubscribes between the
            // null check and the call cannot cause a null invocation.
            var changed = webGenerationStateChanged; if (changed != null) changed(this, EventArgs.Empty);
        }
        private void ClearAiGraphicDelivery()
        {
            foreach (var image in aiGraphicThumbnails.Values) image.Dispose();
            aiGraphicThumbnails.Clear(); aiGraphicThumbnailKeys.Clear(); aiGraphicDeliveryStatus.Clear();
            // A fresh display key makes every download still in flight from the previous job fail
            // its current-delivery check and drop its result.
            aiGraphicPendingJobId = string.Empty; aiGraphicPendingJobPages.Clear(); aiGraphicDisplayKey = Guid.NewGuid().ToString("N");
        }
        private void LogAiGraphicDelivery(string stage, int page, long elapsedMs)
        { try { File.AppendAllText(Path.Combine(productDataRoot, "ai_graphic_delivery_perf.log"), DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " stage=" + stage + " page=" + (page + 1) + " elapsed_ms=" + elapsedMs + Environment.NewLine); } catch (Exception ex) { IgnoredExceptionLog.Write(ex, "AiGraphicGenerationPipeline.cs:64 DouyinAiGraphicCleanForm.LogAiGraphicDelivery", null); } }
        /// <summary>
        /// The injectable query and reader delegates take priority when set; otherwise the calls go
        /// to the live service.
        /// </summary>
        private Task<QianchuanImageGenerationResult> QueryAiGraphicJobAsync(string jobId, CancellationToken token) { return GraphicJobQuery == null ? aiService.GetImageGenerationJobAsync(jobId, token) : GraphicJobQuery(jobId, token); }
        private Task<Image> ReadAiGraphicImageAsync(string url, string destination, CancellationToken token)
        {
            return GraphicImageRead == null
                ? Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    // The download uses a 30-second timeout, given in milliseconds.
                    var bytes = aiService.DownloadBytes(url, 30000, token);
                    return DecodeAndSaveAiGraphicImage(bytes, destination, token);
                }, token)
                : GraphicImageRead(url, destination, token);
        }
        private static Image DecodeAndSaveAiGraphicImage(byte[] bytes, string destination, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Image image = null;
            try
            {
                using (var stream = new MemoryStream(bytes))
                using (var source = Image.FromStream(stream, true, true))
                    image = new Bitmap(source);
                token.ThrowIfCancellationRequested();
                if (!string.IsNullOrWhiteSpace(destination))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // The bytes go to a uniquely named temporary file first, so a cancelled or
                    // failed write never leaves a partial file at the destination.
                    var temporary = destination + ".download-" + Guid.NewGuid().ToString("N");
                    try
                    {
                        File.WriteAllBytes(temporary, bytes);
                        token.ThrowIfCancellationRequested();
                        // File.Replace needs an existing target, so a first-time save uses Move
                        // instead.
                        if (File.Exists(destination)) File.Replace(temporary, destination, null);
                        else File.Move(temporary, destination);
                    }
                    finally
                    {
                        // This also runs after a successful Replace or Move, where the temporary
                        // name no longer exists, so it only cleans up a leftover file.
                        if (File.Exists(temporary)) File.Delete(temporary);
                    }
                }
                var result = image;
                // Setting the local to null hands ownership to the caller, so the catch block does
                // not dispose the returned image.
                image = null;
                return result;
            }
            catch
            {
                // When decoding or saving fails, the bitmap is disposed here and the exception is
                // rethrown to the caller.
                if (image != null) image.Dispose();
                throw;
            }
        }
        private static string AiGraphicPreviewUrl(string url, string version)
        {
            // Example: "a.png?x=1" becomes "a.png?x=1&preview_size=520&graphic_version=…", and a
            // URL without a query gets "?" instead. The version is escaped because it contains
            // '|'.
            return url + (url.IndexOf('?') >= 0 ? "&" : "?") + "preview_size=520&graphic_version=" + Uri.EscapeDataString(version);
        }

        private bool AiGraphicDeliveryIsCurrent(string key, CancellationToken token)
        {
            // Results are applied only while the token is live, the form is alive, and the display
            // key is still the one captured when the work was queued.
            return !token.IsCancellationRequested && !IsDisposed && !disposingDraftForm && aiGraphicDisplayKey == key;
        }

        private async Task ReadAiGraphicThumbnailAsync(int index, string url, string version, string displayKey, SemaphoreSlim gate, CancellationToken token)
        {
            // The shared semaphore allows at most three downloads at a time across thumbnails and
            // originals.
            await gate.WaitAsync(token);
            try
            {
                if (!AiGraphicDeliveryIsCurrent(displayKey, token)) return;
                var sw = Stopwatch.StartNew();
                using (var image = await ReadAiGraphicImageAsync(AiGraphicPreviewUrl(url, version), null, token))
                {
                    // The check is repeated after the await because a new job or a cancellation
                    // may have replaced the key while the download ran.
                    if (!AiGraphicDeliveryIsCurrent(displayKey, token)) return;
                    // A newer version queued for the same page wins; this stale result is
                    // discarded.
                    if (aiGraphicThumbnailKeys.TryGetValue(index, out string current) && current == version)
                    {
                        Image old; if (aiGraphicThumbnails.TryGetValue(index, out old)) old.Dispose();
                        // The thumbnail is copied because the downloaded image is disposed when
                        // the using block ends.
                        aiGraphicThumbnails[index] = new Bitmap(image);
                        aiGraphicDeliveryStatus[index] = "正在显示单页";
                        // Off the UI thread, the notification is marshalled and the
                        // current-delivery check is repeated inside it, so a late callback does
                        // not fire for a superseded job.
                        if (InvokeRequired) BeginInvoke((MethodInvoker)(() => { if (AiGraphicDeliveryIsCurrent(displayKey, token)) NotifyAiGraphicDelivery(); })); else NotifyAiGraphicDelivery();
                        LogAiGraphicDelivery("thumbnail_display", index, sw.ElapsedMilliseconds);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { IgnoredExceptionLog.Write(ex, "AiGraphicGenerationPipeline.cs DouyinAiGraphicCleanForm.ReadAiGraphicThumbnailAsync", null); }
            finally { gate.Release(); }
        }
        private void QueueAiGraphicThumbnails(QianchuanImageGenerationResult result, IList<int> pages, bool final, string displayKey, SemaphoreSlim gate, CancellationToken token, List<Task> pending)
        {
            foreach (var asset in result.Assets.Where(a => a != null && a.Type == "main_image_png"))
            {
                // Asset slots are 1-based, while the index into pages is 0-based.
                var index = asset.Slot - 1;
                if (index < 0 || index >= pages.Count || string.IsNullOrWhiteSpace(asset.Url)) continue;
                var page = pages[index];
                // A page that already has a full preview is not overwritten by a thumbnail.
                if (WebGenerationPreviewImage(page) != null) continue;
                // In the final pass, assets flagged for review, rejected for safety, or carrying a
                // failed quality status get no thumbnail.
                if (final && (asset.ReviewRequired || asset.SafetyRejected || (!string.IsNullOrWhiteSpace(asset.QualityStatus) && !LayerQualityPassed(asset.QualityStatus)))) continue;
                // The version key includes the job, the URL and the pass, so the final pass
                // re-downloads a page that was only shown provisionally.
                var version = result.JobId + "|" + asset.Url + (final ? "|final" : "|provisional");
                string known; if (aiGraphicThumbnailKeys.TryGetValue(page, out known) && known == version) continue;
                aiGraphicThumbnailKeys[page] = version; aiGraphicDeliveryStatus[page] = final ? "原图保存中" : "已出图，质检中";
                pending.Add(ReadAiGraphicThumbnailAsync(page, asset.Url, version, displayKey, gate, token));
            }
            NotifyAiGraphicDelivery();
        }
#if false // duplicate; built copy in .Artifacts.cs
        private async Task ReadAiGraphicOriginalAsync(QianchuanGeneratedAsset asset, QianchuanLayerPage layer, int index, string directory, string displayKey, SemaphoreSlim gate, CancellationToken token, List<int> failed)
        {
            await gate.WaitAsync(token);
            try
            {
                if (!AiGraphicDeliveryIsCurrent(displayKey, token)) return;
                // A failed download or compose is retried once; on the second failure the page
                // goes into the failed list and the others continue.
                var attempt = 0;
                while (true)
                {
                    try
                    {
                        // The main image download starts first and is awaited after the spread and
                        // wide images, so it overlaps with them.
                        var originalTask = ReadAiGraphicImageAsync(asset.Url, Path.Combine(directory, (index + 1).ToString("00") + ".png"), token);
                        Image spread = null, wide = null;
                        var names = new List<string>();
                        if (!string.IsNullOrWhiteSpace(asset.SpreadUrl))
                        {
                            spread = await ReadAiGraphicImageAsync(asset.SpreadUrl, Path.Combine(directory, "spread_" + (index + 1).ToString("00") + ".png"), token);
                            names.Add("spread_" + (index + 1).ToString("00") + ".png");
                        }
                        if (!string.IsNullOrWhiteSpace(asset.WideUrl))
                        {
                            wide = await ReadAiGraphicImageAsync(asset.WideUrl, Path.Combine(directory, "wide_" + (index + 1).ToString("00") + ".png"), token);
                            names.Add("wide_" + (index + 1).ToString("00") + ".png");
                        }
                        names.Add((index + 1).ToString("00") + ".png");
                        // When the delivery is abandoned, the side images are disposed here. The
                        // main image task may still complete, and its image is never awaited or
                        // disposed.
                        if (!AiGraphicDeliveryIsCurrent(displayKey, token)) { if (spread != null) spread.Dispose(); if (wide != null) wide.Dispose(); return; }
                        var original = layer == null ? await originalTask : await CreateFlattenedLayerPreview(layer, await originalTask, token);
                        if (aiGeneratedPreviewImages[index] != null) aiGeneratedPreviewImages[index].Dispose();
                        // The old preview is disposed before it is replaced, and the new image
                        // becomes owned by the preview list.
                        aiGeneratedPreviewImages[index] = original;
                        if (spread != null) { if (aiSpreadPreviewImages[index] != null) aiSpreadPreviewImages[index].Dispose(); aiSpreadPreviewImages[index] = layer == null ? spread : await CreateFlattenedLayerPreview(layer, spread, token); }
                        if (wide != null) { if (aiWidePreviewImages[index] != null) aiWidePreviewImages[index].Dispose(); aiWidePreviewImages[index] = layer == null ? wide : await CreateFlattenedLayerPreview(layer, wide, token); }
                        // Once the original is saved, the thumbnail is no longer needed and is
                        // freed.
                        if (aiGraphicThumbnails.ContainsKey(index)) { aiGraphicThumbnails[index].Dispose(); aiGraphicThumbnails.Remove(index); }
                        // The page number is formatted with two digits, so page index 0 becomes
                        // "01.png", and the spread and wide files are named the same way.
                        AddGeneratedFiles(names.ToArray());
                        aiGraphicDeliveryStatus[index] = "最终原图已保存";
                        LogAiGraphicDelivery("original_saved", index, 0);
                        if (AiGraphicDeliveryIsCurrent(displayKey, token)) BeginInvoke((MethodInvoker)(NotifyAiGraphicDelivery));
                        break;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { attempt++; if (attempt > 1 || token.IsCancellationRequested) { failed.Add(index); break; } }
                }
            }
            finally { gate.Release(); }
        }
#endif
#if false // duplicate; built copy in .AiGeneration.cs
        private async Task DeliverAiGraphicJobAsync(QianchuanImageGenerationResult result, IList<int> pages, CancellationToken token)
        {
            // The semaphore is disposed only after every queued task has been awaited, because
            // each task releases it in a finally block.
            using (var gate = new SemaphoreSlim(3))
            {
                var tasks = new List<Task>(); var failed = new List<int>();
                var displayKey = aiGraphicDisplayKey;
                GraphicPublicationIntent publication;
                string directory;
                try
                {
                    QueueAiGraphicThumbnails(result, pages, false, aiGraphicDisplayKey, gate, token, tasks);
                    if (tasks.Count > 0) await Task.WhenAll(tasks);
                    tasks.Clear();
                    publication = QianchuanAiService.PublicationIntentFromDiagnostics(result.DiagnosticsJson);
                    // The editable layer path runs only when the intent is Editable and there is
                    // one layer page per requested page; in every other case the final thumbnail
                    // pass is used.
                    if (publication != GraphicPublicationIntent.Editable || result.LayerPages.Count != pages.Count)
                    {
                        QueueAiGraphicThumbnails(result, pages, true, aiGraphicDisplayKey, gate, token, tasks);
                        if (tasks.Count > 0) await Task.WhenAll(tasks);
                        tasks.Clear();
                    }
                    else
                    {
                        var layerResults = new Task[pages.Count];
                        for (var page = 0; page < pages.Count; page++)
                        {
                            var currentPage = pages[page];
                            // A layer page without a preview aborts the whole delivery instead of
                            // saving a partial set.
                            if (string.IsNullOrWhiteSpace(result.LayerPages[page].Preview))
                                throw new InvalidOperationException("复杂图片缺少完整预览，未能保存当前作品。请重新生成或调整后再试。");
                            layerResults[page] = CreateEditableLayerPreview(result.LayerPages[page], result.Quality == null ? null : result.Quality.LayerPages.ElementAtOrDefault(page), result.JobId + "|layer|" + result.LayerPages[page].Preview, token)
                                .ContinueWith(task => { var layerResult = task.GetAwaiter().GetResult(); BeginInvoke((Action<int, Image>)((_, preview) => { DispatchGeneratedImage(currentPage, preview); NotifyAiGraphicDelivery(); }), currentPage, layerResult.Preview); }, TaskContinuationOptions.ExecuteSynchronously);
                        }
                        await Task.WhenAll(layerResults);
                    }
                    directory = Path.Combine(ImageGenerationDir(), "job_" + result.JobId);
                    // Originals are read by list position, which assumes the assets are in page
                    // order, with at least as many assets as pages.
                    for (var index = 0; index < pages.Count; index++) tasks.Add(ReadAiGraphicOriginalAsync(result.Assets[index], null, pages[index], directory, aiGraphicDisplayKey, gate, token, failed));
                    await Task.WhenAll(tasks);
                }
                catch (OperationCanceledException) { if (!IsDisposed && !disposingDraftForm) { foreach (var index in pages) { if (aiGeneratedPreviewImages[index] == null && !aiGraphicThumbnails.ContainsKey(index)) aiGraphicDeliveryStatus[index] = "已停止"; } NotifyAiGraphicDelivery(); } throw; }
                // Pages are reported 1-based. Saved pages stay on disk, so only the listed pages
                // need a retry.
                if (failed.Count > 0) throw new InvalidOperationException("原图保存未完成，第 " + string.Join("、", failed.Select(it => (it + 1).ToString()).ToArray()) + " 页可重试保存，成功页面已保存。");
                bool deliveryCurrentForSideWork;
                string pendingSideWorkJobId;
                lock (aiGraphicDeliveryLock)
                {
                    // Both values are read under the lock, so the check that this job is still the
                    // current one is consistent with the pending job id.
                    deliveryCurrentForSideWork = result.JobId == aiGraphicDeliveryJobId && aiGraphicDisplayKey == currentAiGraphicGenerationJobKey;
                    pendingSideWorkJobId = aiGraphicPendingJobId;
                }
                // Credits are refreshed only for the current job, only when the service charged
                // credits without returning usage, and only when the user is signed in. A failed
                // refresh is logged, not thrown.
                if (deliveryCurrentForSideWork && result.Usage == null && result.CreditConsumed && CreditState != null && CreditState.Available && !string.IsNullOrWhiteSpace(aiAuthState) && string.Equals(pendingSideWorkJobId, result.JobId, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        ShowAiWorkflowStatus("正在查询本次积分消耗");
                        CreditState = await aiService.GetCreditStateAsync(aiAuthState, CreditState.Context, token);
                        await RunOnUiThreadAsync(() => { if (!IsDisposed) LayoutAccountChrome(); });
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { IgnoredExceptionLog.Write(ex, "AiGraphicGenerationPipeline.cs DouyinAiGraphicCleanForm.DeliverAiGraphicJobAsync", null); }
                }
                // The job folder is created before the manifest is written, because every original
                // may have failed earlier without creating it.
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "qianchuan_auto_manifest.json"), new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "JobId", result.JobId }, { "Shop", WebUploadShopName }, { "CreatedAt", DateTime.UtcNow.ToString("o") }, { "Product", aiStructureProduct == null ? null : aiStructureProduct.Name }, { "PageNumbers", pages.Select(it => it + 1).ToList() } }));
                await Task.Run(() =>
                {
                    // Quarantine images and the local copies of rejected assets are collected so
                    // the cleanup below keeps them.
                    var exactBackups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var layer in result.LayerPages.Where(layer => layer != null))
                    {
                        if (!string.IsNullOrWhiteSpace(layer.QuarantineImage))
                            exactBackups.Add(Path.GetFullPath(layer.QuarantineImage));
                    }
                    foreach (var rejectedAsset in result.FailedDraftAssets ?? Enumerable.Empty<QianchuanGeneratedAsset>())
                    {
                        if (rejectedAsset == null || string.IsNullOrWhiteSpace(rejectedAsset.Url)) continue;
                        string quarantined;
                        try { quarantined = rejectedAsset.AssetKey + ".rejected." + new[] { "main_image_png", "product_layer_png", "background_layer_png", "decoration_layer_png" }.FirstOrDefault(type => string.Equals(type, rejectedAsset.Type, StringComparison.OrdinalIgnoreCase)); }
                        catch (ArgumentException) { continue; }
                        foreach (var attempt in AiGraphicDownloadedAssetAttempts(rejectedAsset.Url))
                            exactBackups.Add(Path.GetFullPath(Path.Combine(productDataRoot, QianchuanAiService.DownloadedAssetFileName(quarantined, (string.IsNullOrWhiteSpace(attempt.Item2) ? rejectedAsset.Url : attempt.Item2) + "\n" + attempt.Item1), ".bin")));
                    }
                    foreach (var item in Directory.GetFiles(ImageGenerationDir(), "*.png", SearchOption.AllDirectories).Where(item =>
                    {
                        var name = Path.GetFileName(item) ?? "";
                        var normalized = Path.GetFullPath(item);
                        // Six-character names such as "01.png" are the saved page originals and
                        // are kept, as are rejected files, collected backups and anything under a
                        // .quarantine folder.
                        return !string.IsNullOrWhiteSpace(name) && name.Length != 6 && name.IndexOf(".rejected.", StringComparison.OrdinalIgnoreCase) < 0
                            && !exactBackups.Contains(normalized) && !normalized.Split(Path.DirectorySeparatorChar).Any(part => string.Equals(part, ".quarantine", StringComparison.OrdinalIgnoreCase));
                    }))
                    {
                        // The matching .jpg and .webp files go with the png. An emptied job_
                        // folder, or the folder of a final.png, is removed as well.
                        try { File.Delete(item); File.Delete(Path.ChangeExtension(item, ".jpg")); File.Delete(Path.ChangeExtension(item, ".webp")); if (Path.GetFileName(Path.GetDirectoryName(item)).StartsWith("job_", StringComparison.OrdinalIgnoreCase) && !Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(item)).Any()) Directory.Delete(Path.GetDirectoryName(item)); if (string.Equals(Path.GetFileName(item), "final.png", StringComparison.OrdinalIgnoreCase)) { var pageDirectory = Path.GetDirectoryName(item); if (!Directory.EnumerateFileSystemEntries(pageDirectory).Any()) Directory.Delete(pageDirectory); } }
                        catch (Exception ex) { IgnoredExceptionLog.Write(ex, "AiGraphicGenerationPipeline.cs DouyinAiGraphicCleanForm.DeliverAiGraphicJobAsync", null); }
                    }
                    var zip = Path.Combine(GraphicDownloadRoot(), "job_" + result.JobId + ".zip");
                    var safetyIndex = PageSafetyReasons == null ? new Dictionary<string, object>() : PageSafetyReasons.Serializer.Deserialize<Dictionary<string, object>>(PageSafetyReasons.Serializer.Serialize(PageSafetyReasons));
                    File.WriteAllText(Path.Combine(aiGeneratedImageDirectory ?? ImageGenerationDir(), "_page_safety.json"), new JavaScriptSerializer().Serialize(safetyIndex));
                    // When everything is quarantined, no archive is produced and any old archive
                    // for this job is deleted.
                    if (publication == GraphicPublicationIntent.QuarantineAll)
                    {
                        if (File.Exists(zip)) File.Delete(zip);
                        return (string)null;
                    }
                    try { File.Delete(zip); } catch (Exception ex) { IgnoredExceptionLog.Write(ex, "AiGraphicGenerationPipeline.cs DouyinAiGraphicCleanForm.DeliverAiGraphicJobAsync", null); }
                    if (QianchuanAiService.DraftPublicationEnabled(result.DiagnosticsJson))
                    {
                        // When draft publication is enabled, the job folder is capped at 350 MiB,
                        // which is 367,001,600 bytes, before it is packed.
                        if (CreateZipData.DirectorySize(directory) > 350L * 1024 * 1024) throw new InvalidOperationException("图片生成内容超过上传压缩包大小限制。");
                        // The images are already compressed, so the archive only stores them.
                        ZipFile.CreateFromDirectory(directory, zip, CompressionLevel.NoCompression, false);
                    }
                    else { ZipFile.CreateFromDirectory(directory, zip, CompressionLevel.NoCompression, false); }
                    return zip;
                }, token);
                await RunOnUiThreadAsync(() => { if (!IsDisposed && AiGraphicDeliveryIsCurrent(displayKey, token)) { Text = "图文生成工作台"; ApplyAiGeneratedQualityState(result); } });
            }
        }
#endif
        internal Func<GraphicQianchuanUploadRequest, string, int, Task<AiGraphicMusicCatalog>> WebMusicCatalogProvider { get; set; }
        private string MusicAccountId
        {
            get
            {
                try
                {
                    // A provider that throws or returns null gives an empty account id, which
                    // later blocks account-bound saves.
                    return atlasAdvertiserProvider == null
                        ? string.Empty
                        : atlasAdvertiserProvider(WebUploadShopName) ?? string.Empty;
                }
                catch { return string.Empty; }
            }
        }
        private bool MusicContextMatches(string shop, string productKey)
        {
            // Music calls are accepted only when no upload is running and the caller's shop and
            // product still match the current selection.
            return !atlasUploadInProgress
                && selectedSharedProduct != null
                && shop == WebUploadShopName
                && productKey == ProductIdentity(selectedSharedProduct);
        }
        private string MusicChoiceKey(string id)
        {
            // Example: "ShopA|123|m1". A library choice is looked up only under the shop and
            // account that loaded it.
            return WebUploadShopName + "|" + MusicAccountId + "|" + id;
        }
        internal bool WebMusicReady
        {
            get
            {
                // A missing selection or "none" counts as ready. A library selection must match
                // the current shop and account, so it goes stale when either one changes.
                if (webUploadMusic == null || webUploadMusic.Mode == "none") return true;
                if (webUploadMusic.Mode == "local")
                    return string.IsNullOrEmpty(AiGraphicMusicProtocol.ValidateLocalFile(webUploadMusic.FilePath));
                return webUploadMusic.Mode == "library"
                    && webUploadMusic.Shop == WebUploadShopName
                    && webUploadMusic.AdvertiserId == MusicAccountId
                    && AiGraphicMusicProtocol.ValidId(webUploadMusic.Id);
            }
        }
        internal Dictionary<string, object> WebMusicState()
        {
            var music = webUploadMusic ?? new AiGraphicMusicSelection();
            return new Dictionary<string, object>
            {
                { "mode", music.Mode ?? "none" }, { "id", music.Id ?? "" }, { "name", music.Name ?? "" },
                { "source", music.Source ?? "platform" }, { "duration", music.Duration },
                { "ready", WebMusicReady },
                { "selected", music.Mode == "local" ? !string.IsNullOrWhiteSpace(music.FilePath) : !string.IsNullOrWhiteSpace(music.Id) },
                { "message", WebMusicReady ? "" : music.Mode == "local" ? AiGraphicMusicProtocol.ValidateLocalFile(music.FilePath) : "请为当前店铺重新选择音乐" }
            };
        }
        internal AiGraphicMusicSelection WebMusicDraft()
        {
            return (webUploadMusic ?? new AiGraphicMusicSelection()).Copy(true);
        }
        internal string WebLocalMusicPreviewPath
        {
            // The local path is exposed only while the local file still passes validation.
            get { return webUploadMusic.Mode != "local" || !WebMusicReady ? string.Empty : webUploadMusic.FilePath; }
        }
        internal void RestoreWebMusic(AiGraphicMusicSelection value)
        {
            webUploadMusic = value == null ? new AiGraphicMusicSelection() : value.Copy(true);
            // Any mode other than "library" or "local" is reset to an empty selection.
            if (webUploadMusic.Mode != "library" && webUploadMusic.Mode != "local")
                webUploadMusic = new AiGraphicMusicSelection();
        }
        internal void ResetWebMusicForProduct() { webUploadMusic = new AiGraphicMusicSelection(); }
        internal void ResetWebMusicForShop()
        {
            // 平台音乐 ID 绑定店铺和音乐接口来源，切换时确认清除；本机音乐为商品临时选择，保留直到商品变化。
            if (webUploadMusic != null && webUploadMusic.Mode == "library")
                webUploadMusic = new AiGraphicMusicSelection { Mode = "library" };
        }
        internal bool WebChooseMusicMode(string mode, string shop, string productKey)
        {
            if (!MusicContextMatches(shop, productKey) || !new[] { "none", "library", "local" }.Contains(mode)) return false;
            // Switching to a different mode clears the previous choice; choosing the mode that is
            // already set keeps it.
            if (webUploadMusic.Mode != mode) webUploadMusic = new AiGraphicMusicSelection { Mode = mode };
            QueueDraftAutoSave(); return true;
        }
        internal bool WebChooseLocalMusic(string shop, string productKey)
        {
            if (!MusicContextMatches(shop, productKey)) return false;
            using (var picker = new OpenFileDialog { Title = "选择背景音乐", Filter = "音频文件|*.mp3;*.m4a;*.mpeg", Multiselect = false })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return false;
                return WebSetLocalMusic(picker.FileName, shop, productKey);
            }
        }
        internal bool WebSetLocalMusic(string path, string shop, string productKey)
        {
            if (!MusicContextMatches(shop, productKey)) return false;
            var error = AiGraphicMusicProtocol.ValidateLocalFile(path);
            if (!string.IsNullOrEmpty(error)) throw new InvalidOperationException(error);
            webUploadMusic = new AiGraphicMusicSelection
            {
                Mode = "local",
                FilePath = Path.GetFullPath(path),
                Name = Path.GetFileName(path)
            };
            QueueDraftAutoSave();
            return true;
        }
        internal bool WebChooseLibraryMusic(string id, string shop, string productKey)
        {
            if (!MusicContextMatches(shop, productKey)) return false;
            AiGraphicMusicSelection value;
            // Only an id from the most recently loaded catalog, under the current shop and
            // account, can be chosen.
            if (!webMusicChoices.TryGetValue(MusicChoiceKey(id), out value)) return false;
            webUploadMusic = value.Copy(false);
            QueueDraftAutoSave();
            return true;
        }
#if false // another object model; callers use QueryWebMusicCatalogAsync (.Artifacts.cs)
        internal async Task<AiGraphicMusicCatalog> WebLoadMusicCatalogAsync(string source, int page, bool refresh, string shop, string productKey)
        {
            if (atlasUploadInProgress) throw new InvalidOperationException("正在上传复杂图片，请稍后刷新音乐库。");
            if (selectedSharedProduct == null || string.IsNullOrWhiteSpace(shop) || !string.Equals(shop, WebUploadShopName, StringComparison.Ordinal) || !string.Equals(productKey, ProductIdentity(selectedSharedProduct), StringComparison.Ordinal))
                throw new InvalidOperationException("商品或店铺已经变化，请重新选择。");
            if (WebMusicCatalogProvider == null) throw new InvalidOperationException("音乐库浏览器暂未准备完成，请关闭窗口后重试。");
            var request = new GraphicQianchuanUploadRequest { Shop = WebUploadShopName, AdvertiserId = MusicAccountId, AuthState = aiAuthState, AuthPages = aiPlatformAuthPages, Product = aiStructureProduct ?? (selectedSharedProduct == null ? null : selectedSharedProduct.Product), PublishContent = ReadAiPublishContent() };
            CreateQianchuanRequestMetadata(request);
            var rawCatalog = await WebMusicCatalogProvider(request, source, page) ?? new AiGraphicMusicCatalog();
            // Entries that are null or have an invalid id are dropped, and each kept entry is
            // copied so the provider's objects are never mutated here.
            rawCatalog.Items = (rawCatalog.Items ?? new List<AiGraphicMusicSelection>()).Where(item => item != null && AiGraphicMusicProtocol.ValidId(item.Id)).Select(item => item.Copy(false)).ToList();
            var catalog = new AiGraphicMusicCatalog
            {
                Items = new List<AiGraphicMusicSelection>(rawCatalog.Items), TotalCount = rawCatalog.Items.Count,
                CurrentPage = rawCatalog.CurrentPage, TotalPages = rawCatalog.TotalPages,
                AcrossPages = rawCatalog.AcrossPages, StatusMessage = rawCatalog.StatusMessage
            };
            // The context is checked again after the await, because the shop or product may have
            // changed while the request was running.
            if (!MusicContextMatches(shop, productKey)) throw new InvalidOperationException("查询期间商品或店铺发生变化，请使用当前商品重试。");
            var currentAdvertiserId = MusicAccountId;
            if (!AiGraphicMusicProtocol.ValidAccountId(currentAdvertiserId))
                throw new InvalidOperationException("当前账户身份不可用，已阻止保存音乐结果。");
            // The choice table is replaced, not merged, so ids from an older catalog can no longer
            // be chosen.
            webMusicChoices.Clear();
            foreach (var item in catalog.Items) webMusicChoices[WebUploadShopName + "|" + currentAdvertiserId + "|" + item.Id] = item.Copy(false);
            catalog.Items = catalog.Items.Select(item =>
            {
                var visible = item.Copy(false);
                visible.AdvertiserId = currentAdvertiserId;
                return visible;
            }).ToList();
            lock (aiStateLock)
            {
                var now = DateTime.UtcNow;
                var catalogJson = new JavaScriptSerializer().Serialize(catalog);
                // An empty AI catalog does not overwrite an earlier non-empty AI cache.
                if (source == "ai" && rawCatalog.Items.Count > 0) aiMusicAiCatalogCache = catalog;
                aiMusicCatalogSnapshots[source] = new Tuple<string, MusicCatalogSnapshotIdentity, AiGraphicMusicCatalog, DateTime>(catalogJson,
                    new MusicCatalogSnapshotIdentity(WebUploadShopName, productKey, currentAdvertiserId),
                    catalog, now);
                // Snapshots older than 30 minutes are dropped each time a catalog is stored.
                foreach (var expired in aiMusicCatalogSnapshots.Where(entry => now - entry.Value.Item4 > TimeSpan.FromMinutes(30)).Select(entry => entry.Key).ToList())
                    aiMusicCatalogSnapshots.Remove(expired);
            }
            return catalog;
        }
#endif
#if false // another object model; callers use WebPrepareMusicPreservingAsync (.MusicPreview.cs)
        internal async Task<AiGraphicMusicSelection> WebMusicPreviewAsync(string id, string shop, string productKey)
        {
            if (atlasUploadInProgress || !MusicContextMatches(shop, productKey) || !AiGraphicMusicProtocol.ValidId(id))
                throw new InvalidOperationException("试听上下文已经变化，请重新选择音乐。");
            if (WebMusicPreviewProvider == null) throw new InvalidOperationException("音乐库上下文尚未准备好。");
            var request = new GraphicQianchuanUploadRequest { Shop = WebUploadShopName, AdvertiserId = MusicAccountId, AuthState = aiAuthState, AuthPages = aiPlatformAuthPages, Product = aiStructureProduct ?? (selectedSharedProduct == null ? null : selectedSharedProduct.Product), PublishContent = ReadAiPublishContent() };
            CreateQianchuanRequestMetadata(request);
            var preview = await WebMusicPreviewProvider(request, "preview", id, WebUploadShopName, productKey) ?? new AiGraphicMusicSelection();
            // A preview for a different id or a changed context is discarded instead of being
            // played.
            if (!MusicContextMatches(shop, productKey) || preview.Id != id || !string.IsNullOrEmpty(AiGraphicMusicProtocol.ValidatePreviewResponse(preview)))
                throw new InvalidOperationException("试听上下文已经变化，旧结果不会播放。");
            var advertiserId = MusicAccountId;
            if (!AiGraphicMusicProtocol.ValidAccountId(advertiserId))
                throw new InvalidOperationException("当前账户身份不可用，已阻止保存试听结果。");
            lock (aiStateLock)
            {
                var snapshot = new MusicCatalogSnapshotIdentity(shop, productKey, advertiserId);
                AiGraphicMusicCatalog context;
                // The AI snapshot is searched first and the recommended catalog second, and each
                // must match this shop, product and account.
                if (aiMusicCatalogSnapshots.TryGetValue("ai", out var entry) && entry.Item2.Match(snapshot) &&
                    (entry.Item3.Items ?? new List<AiGraphicMusicSelection>()).Any(item => string.Equals(item.Id, id, StringComparison.Ordinal)))
                    context = entry.Item3;
                else
                    context = aiMusicRecommendedCatalog != null && aiMusicRecommendedCatalog.Item1.Match(snapshot) &&
                        (aiMusicRecommendedCatalog.Item2.Items ?? new List<AiGraphicMusicSelection>()).Any(item => string.Equals(item.Id, id, StringComparison.Ordinal))
                        ? aiMusicRecommendedCatalog.Item2
                        : null;
                var music = context == null ? null : (context.Items ?? new List<AiGraphicMusicSelection>()).FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
                if (music == null) throw new InvalidOperationException("当前窗口没有这首音乐的上下文，无法保存试听进度。");
                music.ListenedSeconds = preview.ListenedSeconds;
                music.ListenMilliseconds = preview.ListenMilliseconds;
                music.ActionTicket = preview.ActionTicket;
                music.VersionExpiresAt = preview.VersionExpiresAt; music.FetchedAt = DateTime.UtcNow;
                // AI and favorite picks expire 15 seconds from now on a fixed plan and 90 seconds
                // otherwise. Other picks use the server expiry, and a value of zero or less means
                // no expiry.
                music.RecommendationExpiresAt = music.Source == "ai" || music.Source == "favorite"
                    ? DateTime.UtcNow.AddSeconds(aiFixedPlan ? 15 : 90)
                    : music.VersionExpiresAt <= 0 ? (DateTime?)null : DateTimeOffset.FromUnixTimeSeconds(music.VersionExpiresAt).UtcDateTime;
                // The stored item is updated in place and a copy is returned, so the caller cannot
                // change the cached state.
                return music.Copy(false);
            }
        }
#endif
        private bool GenerationPreviewMissing(int index) { return WebGenerationPreviewImage(index) == null; }
        private bool GeneratedPreviewMissing(int index) { return index >= aiGeneratedPreviewImages.Count || aiGeneratedPreviewImages[index] == null; }
        private bool GeneratedPreviewSlotEmpty(int index) { return index >= aiGeneratedPreviewImages.Count || aiGeneratedPreviewImages[index] == null; }
        private void ShowUploadProgress(GraphicUploadProgress value)
        {
            if (value == null || IsDisposed) return;
            ShowAiWorkflowStatus(value.Message + "（" + value.Percent + "%）");
        }
        private EditorPageState EditorPageStateAt(int index) { return GetOrCreateEditorPageState(index); }
        private EditorPageState EnsureEditorPageState(int index) { return GetOrCreateEditorPageState(index); }
        private Tuple<List<SharedProductRecord>, List<UnifiedShopIdentityRecord>> LoadProductsAndShops() { return Tuple.Create(SharedProductCatalog.LoadForAutoPlan(productDataRoot), UnifiedShopRepository.LoadShops(productDataRoot)); }
        /// <summary>
        /// Only drafts that need recovery and were last updated before this window opened are
        /// offered for recovery; the first match wins.
        /// </summary>
        private string FindRecoverableDraftPath() { return LoadDraftListItems().Where(item => item.Project != null && item.Project.NeedsRecovery && ParseDraftDate(item.Project.UpdatedAt) < graphicEntryTime).Select(item => item.ProjectPath).FirstOrDefault() ?? string.Empty; }

        private sealed class SharedProductChoiceBinding
        {
            public SharedProductRecord Product { get; set; }
            public CardPanel Card { get; set; }
            public TableLayoutPanel Body { get; set; }
            public Label TitleLabel { get; set; }
            public Label SelectedBadge { get; set; }
        }

        private sealed class IntegratedDirectionBinding
        {
            public string Direction { get; set; }
            public CardPanel Card { get; set; }
            public TableLayoutPanel Body { get; set; }
            public CardPanel NumberBadge { get; set; }
            public Label NumberLabel { get; set; }
            public Label TitleLabel { get; set; }
            public Label DescriptionLabel { get; set; }
            public Label MetaLabel { get; set; }
            public Label SelectedBadge { get; set; }
        }

        private sealed class GenerationTaskPreviewBinding
        {
            public int Index { get; set; }
            public ColumnStyle PreviewColumn { get; set; }
            public Panel Host { get; set; }
            public PictureBox Picture { get; set; }
            public Label StatusLabel { get; set; }
        }

        private sealed class GeneratedLayerPageResult
        {
            public Image Preview { get; set; }
            public QianchuanLayerPage LayerPage { get; set; }
        }

        private sealed class ContentPlanState
        {
            public string GoalType { get; set; }
            public string SelectedDirection { get; set; }
            public string UserIdea { get; set; }
            public List<string> SelectedScenes { get; set; }
            public string CustomScene { get; set; }
            public string RecommendedStyle { get; set; }
            public int PageCount { get; set; }
            public string ImageRatio { get; set; }
            public List<StructurePage> StructurePages { get; set; }
            public string PrimaryCategory { get; set; }
            public string SecondaryCategory { get; set; }
            public double ClassificationConfidence { get; set; }
            public bool CategoryUserConfirmed { get; set; }
            public string CategorySource { get; set; }
            public string PlatformCategoryId { get; set; }
            public string PlatformCategoryName { get; set; }
            public bool CategoryUserCorrected { get; set; }
            public bool AppliedFallbackRule { get; set; }
            public List<string> ConfirmedFacts { get; set; }
            public List<string> MissingRequiredFields { get; set; }
            public List<string> RiskTags { get; set; }
            public List<string> AllowedImageTemplates { get; set; }
            public List<string> AllowedVideoTemplates { get; set; }
            public List<string> DisabledTemplates { get; set; }
            public bool IsDirty { get; set; }
        }

        private sealed class ContentPlanIdeaClickFilter : IMessageFilter
        {
            private readonly DouyinAiGraphicCleanForm owner;

            public ContentPlanIdeaClickFilter(DouyinAiGraphicCleanForm owner)
            {
                this.owner = owner;
            }

            public bool PreFilterMessage(ref Message message)
            {
                // Every path returns false except the drag handlers, which consume their messages;
                // clicks are always passed on to their target.
                if (owner == null || owner.IsDisposed) return false;
                if (owner.HandleGenerationCountDragMessage(ref message)) return true;
                if (owner.HandleGenerationRatioDragMessage(ref message)) return true;
                // The remaining logic only reacts to left-button presses.
                if (message.Msg != WmLButtonDown) return false;
                var ideaBox = owner.contentPlanIdeaBox;
                // This applies only while the empty idea box has focus and is not already showing
                // its placeholder.
                if (ideaBox == null || ideaBox.IsDisposed || !ideaBox.Focused || owner.contentPlanIdeaShowingPlaceholder) return false;
                if (!string.IsNullOrWhiteSpace(ideaBox.Text)) return false;
                var clicked = Control.FromHandle(message.HWnd);
                // A click inside the box or one of its children keeps the focus where it is.
                if (clicked == ideaBox || (clicked != null && ideaBox.Contains(clicked))) return false;
                // Clearing the active control first takes the focus off the box, so the
                // placeholder can be shown.
                owner.ActiveControl = null;
                owner.RestoreContentPlanIdeaPlaceholder();
                return false;
            }
        }

        private sealed class StructurePage
        {
            public string Role { get; set; }
            public string Title { get; set; }
            public string Copy { get; set; }
            public string Scene { get; set; }
            public string LayoutType { get; set; }
            public string ImagePrompt { get; set; }
        }

        private sealed class EditorPageRowView
        {
            public int Index { get; set; }
            public CardPanel Card { get; set; }
            public TableLayoutPanel Row { get; set; }
            public TableLayoutPanel TextLayout { get; set; }
            public Label NumberLabel { get; set; }
            public Label StateLabel { get; set; }
            public CardPanel StateBadge { get; set; }
        }

        private sealed partial class EditorPageState
        {
            public Image BackgroundImage { get; set; }
            public Image ProductImage { get; set; }
            public Image DecorationImage { get; set; }
            public string TitleText { get; set; }
            public string SubtitleText { get; set; }
            public string FontFamilyName { get; set; }
            public float TitleFontSize { get; set; }
            public bool BoldTitle { get; set; }
            public Color TextColor { get; set; }
            public StringAlignment TextAlignment { get; set; }
            public RectangleF TitleBounds { get; set; }
            public RectangleF SubtitleBounds { get; set; }
            public RectangleF ProductBounds { get; set; }
            public RectangleF DecorationBounds { get; set; }
            public bool TitleVisible { get; set; }
            public bool SubtitleVisible { get; set; }
            public bool ProductVisible { get; set; }
            public bool DecorationVisible { get; set; }
        }
    }
}
