/*
 * Supplies the form's working helpers: status display marshalled onto the UI thread, text and
 * web-payload converters, assistant and gallery rendering, job polling and recovery, upload shop
 * and plan resolution, catalog loading, thumbnail caching, and the state dictionaries the WebView2
 * pages read. The busy flags drive button enablement through UpdateGenerateButtonEnabledState,
 * which status, summary and retry paths call. A started job is tracked by activeGenerationJobId
 * and polled every two seconds until that id is cleared. Thumbnails pass from
 * LoadGeneratedImageFully through CreateScaledThumbnail, which disposes its source, into
 * StoreMaterialThumbnail, which drops stale generations. Small control classes and a rounded path
 * builder follow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    // Members of MaterialGeneratorForm that its pieces call and that were lost with the field block.
    internal sealed partial class MaterialGeneratorForm
    {
        /// <summary>
        /// Raw user32 message send to a window handle, meant for the WM_ codes declared with the
        /// fields.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        // Status line: text and progress (0-100) of the running job.
        private void SetStatus(string text, int progress = 0)
        {
            // Checked first, so no BeginInvoke is posted to a disposed form.
            if (IsDisposed) return;
            // From a worker thread the call re-posts itself to the UI thread and returns at once,
            // without waiting for the label to change.
            if (InvokeRequired) { BeginInvoke((Action)(() => SetStatus(text, progress))); return; }
            if (statusLabel != null) statusLabel.Text = text ?? string.Empty;
            // ProgressBar.Value throws outside its range, so the value is clamped: with 0 to 100,
            // a progress of 150 shows 100 and -5 shows 0.
            if (progressBar != null) progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, progress));
            // Lets the web page pick up the new status and progress as well.
            if (materialGenerateWebSurface != null && !materialGenerateWebSurface.IsDisposed) materialGenerateWebSurface.RefreshWebState();
        }

        /// <summary>
        /// 10 marks a started task and 0 an idle one; button states come from the busy flags, not
        /// from the busy argument.
        /// </summary>
        private void SetBusy(bool busy, string text)
        {
            SetStatus(text, busy ? 10 : 0);
            UpdateGenerateButtonEnabledState();
        }

        /// <summary>
        /// Trims the command and ignores case; a null command becomes empty and so matches no
        /// non-empty name.
        /// </summary>
        private static bool IsWebCommand(string command, string name)
        {
            return string.Equals((command ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cuts to maxLength characters including the ellipsis: "abcdef" with 4 gives "abc…". With
        /// maxLength 0, any non-empty text becomes a lone ellipsis.
        /// </summary>
        private static string TrimText(string text, int maxLength)
        {
            text = (text ?? string.Empty).Trim();
            return text.Length <= maxLength ? text : text.Substring(0, Math.Max(0, maxLength - 1)) + "…";
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes only inner double quotes as \"; backslashes
        /// are left as they are.
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Counts the root and every descendant recursively; null counts as 0.
        /// </summary>
        private static int CountControlTree(Control root)
        {
            if (root == null) return 0;
            int count = 1;
            foreach (Control child in root.Controls) count += CountControlTree(child);
            return count;
        }

        /// <summary>
        /// A null entry, key or value, or a missing key, gives empty. The invariant culture keeps
        /// numbers in the same format on every machine.
        /// </summary>
        private static string CreativeBriefValue(Dictionary<string, object> entry, string key)
        {
            object value;
            if (entry == null || key == null || !entry.TryGetValue(key, out value) || value == null) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the trimmed UTF-8 text, 64 characters. Blank input
        /// gives an empty string rather than a hash.
        /// </summary>
        private static string ComputeVisualSystemFingerprint(string visualSystemJson)
        {
            if (string.IsNullOrWhiteSpace(visualSystemJson)) return string.Empty;
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(visualSystemJson.Trim()))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        // The plan is tied to the product, its visual system, the image count and the instruction.
        private string CurrentCreativePlanSignature()
        {
            // Without a product there is no signature, so nothing can match a stored plan.
            if (currentProduct == null) return string.Empty;
            // A box showing its placeholder counts the same as an empty box.
            string instruction = instructionBox == null || instructionBoxShowingPlaceholder ? string.Empty : (instructionBox.Text ?? string.Empty).Trim();
            // Any change to product id, visual-system fingerprint, image count, aspect ratio or
            // instruction changes the hash. The parts are joined with "|" so empty fields still
            // hold their place.
            return ComputeVisualSystemFingerprint(string.Join("|", new[]
            {
                currentProduct.Id ?? string.Empty,
                currentProduct.VisualSystemFingerprint ?? string.Empty,
                CurrentRequestedImageCount().ToString(CultureInfo.InvariantCulture),
                selectedAspectRatio ?? string.Empty,
                instruction
            }));
        }

        /// <summary>
        /// Rebuilds the assistant panel from the current product, the inline error and the creative
        /// plan.
        /// </summary>
        private void RenderAiAssistant()
        {
            // The rendering flag blocks re-entry, for example a resize handler that calls back in
            // while the panel is being rebuilt.
            if (materialAssistantPanel == null || materialAssistantPanel.IsDisposed || materialAssistantRendering) return;
            materialAssistantRendering = true;
            materialAssistantPanel.SuspendLayout();
            try
            {
                // Old cards are removed and disposed before new ones are added.
                ClearMaterialCardsFromPanel(materialAssistantPanel);
                if (currentProduct == null)
                {
                    // This early return still runs the finally block, so layout resumes and the
                    // flag resets.
                    materialAssistantPanel.Controls.Add(CreateAssistantSectionTitle("AI 助手", "请先在左侧选择一个商品。"));
                    return;
                }
                if (!string.IsNullOrWhiteSpace(materialInlineError))
                {
                    materialAssistantPanel.Controls.Add(CreateAssistantSectionTitle("提示", materialInlineError));
                }
                // Sections appear in this order; inline plans are shown only when the product
                // holds plan JSON.
                RenderCreativePlanAction();
                RenderGeneratedVisualSystemSummary();
                RenderVisualSystemConfirmationAction();
                if (!string.IsNullOrWhiteSpace(currentProduct.CreativePlanJson)) RenderInlineCreativePlans();
            }
            finally
            {
                // Runs on every exit, including exceptions, so the panel never stays suspended and
                // the guard never stays set.
                materialAssistantPanel.ResumeLayout(true);
                materialAssistantRendering = false;
                ResizeMaterialAssistantCards();
                RefreshCreativePlanButtonState();
            }
        }

        private static void ClearMaterialCardsFromPanel(Control panel)
        {
            if (panel == null) return;
            // Copies the child list first, so disposing never walks the live Controls collection
            // while it changes; children are removed before they are disposed.
            List<Control> children = panel.Controls.Cast<Control>().ToList();
            panel.Controls.Clear();
            foreach (Control child in children) child.Dispose();
        }

        private void RefreshCreativePlanButtonState()
        {
            // Any of the three flags makes the form busy; smart recommend needs a product and an
            // idle form.
            bool busy = materialAnalysisInProgress || materialPlanInProgress || materialImageGenerationInProgress;
            if (smartRecommendButton != null && !smartRecommendButton.IsDisposed) smartRecommendButton.Enabled = currentProduct != null && !busy;
            UpdateGenerateButtonEnabledState();
        }

        private void UpdateGenerateButtonEnabledState()
        {
            // Both generate buttons follow the same rule, and disposed buttons are skipped.
            bool busy = materialAnalysisInProgress || materialPlanInProgress || materialImageGenerationInProgress;
            bool ready = currentProduct != null && !busy;
            foreach (Button button in new[] { generateButton, topGenerateButton })
            {
                if (button != null && !button.IsDisposed) button.Enabled = ready;
            }
        }

        private void UpdateTemplateSummary()
        {
            if (selectedProductSummaryLabel != null && !selectedProductSummaryLabel.IsDisposed)
            {
                // Long product names are cut to 36 characters with an ellipsis.
                selectedProductSummaryLabel.Text = currentProduct == null ? "未选择商品" : TrimText(currentProduct.Name, 36);
            }
            if (referenceImageCountLabel != null && !referenceImageCountLabel.IsDisposed)
            {
                referenceImageCountLabel.Text = "参考图 " + selectedImages.Count.ToString(CultureInfo.InvariantCulture) + " 张";
            }
            RenderSelectedSellingPointSummaryChips();
            UpdateGenerateButtonEnabledState();
        }

        /// <summary>
        /// An error text is kept as the inline error RenderAiAssistant shows, and progress drops to
        /// 0; a success shows 100 but leaves any earlier inline error in place.
        /// </summary>
        private void SetProductAnalysisStatus(string text, bool error)
        {
            if (error) materialInlineError = text;
            SetStatus(text, error ? 0 : 100);
        }

        // Gallery empty / generating states.
        private void ClearGalleryPanel()
        {
            // Clears and disposes the gallery cards inside one layout suspension.
            if (galleryPanel == null) return;
            galleryPanel.SuspendLayout();
            try { ClearMaterialCardsFromPanel(galleryPanel); }
            finally { galleryPanel.ResumeLayout(true); }
        }

        /// <summary>
        /// Replaces the gallery contents with one centred hint label; its name lets
        /// CenterEmptyGalleryState find it again after a resize.
        /// </summary>
        private void AddEmptyGalleryState()
        {
            if (galleryPanel == null) return;
            ClearGalleryPanel();
            galleryPanel.Controls.Add(new Label
            {
                Name = "galleryEmptyState",
                Text = string.IsNullOrWhiteSpace(galleryPlaceholderStateText) ? "生成的图片会显示在这里" : galleryPlaceholderStateText,
                AutoSize = false,
                Size = new Size(TemplateX(320), TemplateY(60)),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = AppTheme.Muted,
                Font = MaterialFont(9F, FontStyle.Regular)
            });
            CenterEmptyGalleryState();
        }

        private void CenterEmptyGalleryState()
        {
            if (galleryPanel == null) return;
            Control empty = galleryPanel.Controls["galleryEmptyState"];
            if (empty == null) return;
            // Centres with the label's margin, clamped at 0: a client of 800 by 400 and a label of
            // 320 by 60 pixels give a margin of 240 left and 170 top.
            int left = Math.Max(0, (galleryPanel.ClientSize.Width - empty.Width) / 2);
            int top = Math.Max(0, (galleryPanel.ClientSize.Height - empty.Height) / 2);
            empty.Margin = new Padding(left, top, 0, 0);
        }

        private void ClearGeneratedThumbnailCache()
        {
            // The cached images are disposed and the generation bumped under one lock, the same
            // scheme StoreMaterialThumbnail uses to drop late results for the product cache.
            lock (generatedThumbnailCacheLock)
            {
                foreach (Image image in generatedThumbnailCache.Values) if (image != null) image.Dispose();
                generatedThumbnailCache.Clear();
                generatedThumbnailCacheGeneration++;
            }
        }

        /// <summary>
        /// The new image is assigned before the old one is disposed, so the box never holds a
        /// disposed image. Passing the same image again does not dispose it.
        /// </summary>
        private static void ReplacePictureImage(PictureBox picture, Image image)
        {
            if (picture == null) return;
            Image old = picture.Image;
            picture.Image = image;
            if (old != null && !ReferenceEquals(old, image)) old.Dispose();
        }

        // A service URL under /jobs/<id>/ maps to the downloaded copy in generated_materials/<id>/ (e.g. png/main_001.png).
        private string ResolveLocalFileFromUrl(string url)
        {
            // Checks run in order: an existing local path, a file URI, then the /jobs/ mapping.
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            if (File.Exists(url)) return url;
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsFile) return uri.LocalPath;
            // A relative input leaves uri null, so the raw text is split instead.
            string path = uri != null ? uri.AbsolutePath : url;
            string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            int jobs = Array.FindIndex(parts, part => string.Equals(part, "jobs", StringComparison.OrdinalIgnoreCase));
            // Needs "jobs" plus at least two segments: "/jobs/abc" gives empty, while
            // "/jobs/abc/png/main_001.png" maps to generated_materials\abc\png\main_001.png.
            if (jobs < 0 || jobs + 2 >= parts.Length) return string.Empty;
            // Each segment is URL-unescaped, so "%20" in a name becomes a space on disk.
            string local = Path.Combine(new[] { DataRoot, "generated_materials" }.Concat(parts.Skip(jobs + 1).Select(Uri.UnescapeDataString)).ToArray());
            // Empty when the mapped file has not been downloaded.
            return File.Exists(local) ? local : string.Empty;
        }

        // Generation jobs.
        private static bool IsGenerationJobTerminal(string status)
        {
            // Status text is trimmed and matched ignoring case against the six end states.
            return new[] { "completed", "partial", "failed", "rejected", "interrupted", "cancelled" }.Contains((status ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsGenerationJobActive(GenerationJobListItem job)
        {
            // Only "queued" and "running" count as active, ignoring case.
            return job != null && (string.Equals(job.Status, "queued", StringComparison.OrdinalIgnoreCase) || string.Equals(job.Status, "running", StringComparison.OrdinalIgnoreCase));
        }

        private void StartGenerationJobPolling()
        {
            // The timer and its Tick handler are created once, so calling Start again never adds a
            // second handler.
            if (materialJobPollTimer == null)
            {
                materialJobPollTimer = new System.Windows.Forms.Timer { Interval = 2000 };
                materialJobPollTimer.Tick += delegate
                {
                    // Clearing activeGenerationJobId is how polling ends: the next tick stops the
                    // timer.
                    if (string.IsNullOrWhiteSpace(activeGenerationJobId)) { StopGenerationJobPolling(); return; }
                    // Started without awaiting, from the UI-thread tick.
                    PollActiveGenerationJobSafelyAsync();
                };
            }
            materialJobPollTimer.Start();
        }

        private void StopGenerationJobPolling()
        {
            if (materialJobPollTimer != null) materialJobPollTimer.Stop();
        }

        // Resumes the newest running job of the current product after a restart.
        private async Task RecoverLatestGenerationJobAsync()
        {
            // Does nothing while a job is already tracked, so recovery never replaces a running
            // job.
            if (aiService == null || currentProduct == null || !string.IsNullOrWhiteSpace(activeGenerationJobId)) return;
            string json = await aiService.GetImageGenerationJobsJsonAsync(CancellationToken.None);
            // Takes the first active job of this product in the order the service returns the
            // list.
            GenerationJobListItem job = ParseGenerationJobList(json)
                .Where(item => IsGenerationJobActive(item) && string.Equals(item.ProductId, currentProduct.Id, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            if (job != null) await RestoreGenerationJobAsync(job.JobId, true, job);
        }

        private void OpenMaterialOutputFolder()
        {
            // The folder is created first, so the shell always has a folder to open; a failure to
            // open is reported in the status line.
            string folder = Path.Combine(DataRoot, "generated_materials");
            Directory.CreateDirectory(folder);
            try { Process.Start(folder); }
            catch (Exception ex) { SetStatus("无法打开输出目录：" + ex.Message, 0); }
        }

        // Shops and products.
        private List<string> CurrentMaterialShopNames()
        {
            IEnumerable<string> shops = loggedShopProvider == null ? null : loggedShopProvider();
            // Blank names are dropped and names trimmed; duplicates that differ only in case keep
            // their first spelling.
            return (shops ?? Enumerable.Empty<string>()).Where(shop => !string.IsNullOrWhiteSpace(shop)).Select(shop => shop.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private void RefreshShopOptions()
        {
            List<string> shops = CurrentMaterialShopNames();
            // Logged shops come first, then catalog shop names not already listed.
            foreach (string shop in products.Where(p => p != null && !string.IsNullOrWhiteSpace(p.ShopName)).Select(p => p.ShopName.Trim()))
            {
                if (!shops.Contains(shop, StringComparer.OrdinalIgnoreCase)) shops.Add(shop);
            }
            // The refill runs with the updating flag set, and the finally block clears it even if
            // a box throws.
            materialUpdatingShopOptions = true;
            try
            {
                foreach (ComboBox box in new ComboBox[] { shopBox, templateShopFilterBox })
                {
                    if (box == null || box.IsDisposed) continue;
                    // The earlier text is kept and selected again when still present (exact,
                    // case-sensitive match); otherwise index 0, the all-shops entry, is selected.
                    string selected = box.Text;
                    box.BeginUpdate();
                    box.Items.Clear();
                    box.Items.Add("全部店铺");
                    foreach (string shop in shops) box.Items.Add(shop);
                    int index = box.Items.IndexOf(selected);
                    box.SelectedIndex = index >= 0 ? index : 0;
                    box.EndUpdate();
                }
            }
            finally { materialUpdatingShopOptions = false; }
        }

        private string UploadTargetShop()
        {
            // Priority order: explicit upload shop, the product's shop, the host's current shop,
            // the first logged shop, else empty.
            if (!string.IsNullOrWhiteSpace(materialUploadSelectedShop)) return materialUploadSelectedShop.Trim();
            if (currentProduct != null && !string.IsNullOrWhiteSpace(currentProduct.ShopName)) return currentProduct.ShopName.Trim();
            string current = currentShopNameProvider == null ? null : currentShopNameProvider();
            return string.IsNullOrWhiteSpace(current) ? CurrentMaterialShopNames().FirstOrDefault() ?? string.Empty : current.Trim();
        }

        private List<MaterialUploadPlanOption> UploadPlanOptions()
        {
            string shop = UploadTargetShop();
            // No shop or no provider gives an empty list; duplicate raw entries are removed by
            // exact comparison.
            IEnumerable<string> plans = string.IsNullOrWhiteSpace(shop) || qianchuanPlanProvider == null ? null : qianchuanPlanProvider(shop);
            return (plans ?? Enumerable.Empty<string>()).Where(plan => !string.IsNullOrWhiteSpace(plan)).Distinct(StringComparer.Ordinal)
                .Select(ParseUploadPlanOption).ToList();
        }

        // A plan entry is "名称" or "名称|计划ID|商品ID,商品ID".
        private static MaterialUploadPlanOption ParseUploadPlanOption(string plan)
        {
            // "A|123|9,10" gives Name "A", PlanId "123" and ProductIds ["9","10"]; a bare "A"
            // gives PlanId "A" and no products. Value keeps the raw entry, which selections
            // compare against.
            string[] parts = plan.Split('|');
            return new MaterialUploadPlanOption
            {
                Value = plan,
                Name = parts[0].Trim(),
                PlanId = parts.Length > 1 ? parts[1].Trim() : parts[0].Trim(),
                ProductIds = parts.Length > 2 ? parts[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(id => id.Trim()).ToArray() : new string[0]
            };
        }

        private string UploadPlanValidation(string planName)
        {
            // Checks in order: shop, then a non-blank plan, then that the plan's raw value is
            // still in the shop's list.
            if (string.IsNullOrWhiteSpace(UploadTargetShop())) return "请先选择店铺并登录千川。";
            if (string.IsNullOrWhiteSpace(planName)) return "请选择目标计划。";
            if (!UploadPlanOptions().Any(plan => plan.Value == planName)) return "目标计划“" + planName + "”不在当前店铺的计划列表中，请刷新计划。";
            return string.Empty;
        }

        private void SetQianchuanImageUploadStatus(string text)
        {
            // Replaces the whole workspace log with this text, then refreshes the native workspace
            // and the web host.
            qianchuanUploadWorkspaceLog = text ?? string.Empty;
            SetStatus(text, 0);
            RefreshQianchuanImageUploadWorkspaceState();
            if (materialUploadWebHost != null && !materialUploadWebHost.IsDisposed) materialUploadWebHost.RefreshWebState();
        }

        private void LogLine(string text)
        {
            // Appends one timestamped line without refreshing any view.
            string line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + text;
            qianchuanUploadWorkspaceLog = string.IsNullOrWhiteSpace(qianchuanUploadWorkspaceLog) ? line : qianchuanUploadWorkspaceLog + Environment.NewLine + line;
        }

        // Catalog.
        private MaterialProductLoadResult ReadMaterialCatalogSnapshot()
        {
            return LoadProductsFromTsvSnapshot();
        }

        // Reads the shared product catalog (product_catalog/shops/*/products.json and the legacy
        // doudian_products.tsv) into material products.
        private MaterialProductLoadResult LoadProductsFromTsvSnapshot()
        {
            // Stopwatch timing covers the whole catalog read, reported as LoadMilliseconds.
            Stopwatch watch = Stopwatch.StartNew();
            MaterialProductLoadResult result = new MaterialProductLoadResult();
            foreach (SharedProductRecord record in SharedProductCatalog.LoadAll(DataRoot))
            {
                // Records without an id are skipped; every kept field is copied one to one.
                if (record == null || string.IsNullOrWhiteSpace(record.Id)) continue;
                MaterialProduct product = new MaterialProduct
                {
                    Index = record.Index, PlatformShopId = record.PlatformShopId, ShopKey = record.ShopKey, SessionSlot = record.SessionSlot,
                    ShopName = record.ShopName, Name = record.Name, Id = record.Id, Price = record.Price, Category = record.Category,
                    PlatformCategoryId = record.PlatformCategoryId, PlatformCategoryName = record.PlatformCategoryName, Status = record.Status,
                    Sales = record.Sales, Stock = record.Stock, UpdatedAt = record.UpdatedAt, LastProductSyncAt = record.LastProductSyncAt,
                    ProductSyncStatus = record.ProductSyncStatus, SourceUrl = record.SourceUrl
                };
                // Image, detail, SKU and selling-point lists are appended only when the record has
                // them.
                if (record.Images != null) product.Images.AddRange(record.Images);
                if (record.DetailImages != null) product.DetailImages.AddRange(record.DetailImages);
                if (record.Skus != null) product.Skus.AddRange(record.Skus);
                if (record.SellingPoints != null) product.SellingPoints.AddRange(record.SellingPoints);
                result.Products.Add(product);
            }
            result.DetectedShopName = LoadDetectedShopName();
            // Always marked as loaded from cache, since it only reads files on disk.
            result.LoadedFromCache = true;
            result.LoadMilliseconds = watch.ElapsedMilliseconds;
            return result;
        }

        private bool LoadProductsFromTsv()
        {
            // The catalog is read on the calling thread and applied on the UI thread. Invoke
            // waits, so the snapshot is applied before the method returns.
            MaterialProductLoadResult result = LoadProductsFromTsvSnapshot();
            if (IsDisposed) return false;
            if (InvokeRequired) { Invoke((Action)(() => ApplyMaterialCatalogSnapshot(result))); }
            else ApplyMaterialCatalogSnapshot(result);
            // True only when at least one product was read.
            return result.Products.Count > 0;
        }

        private string LoadDetectedShopName()
        {
            // The host's current shop wins; otherwise the last remembered name.
            string current = currentShopNameProvider == null ? null : currentShopNameProvider();
            if (!string.IsNullOrWhiteSpace(current)) return current.Trim();
            return detectedShopName ?? string.Empty;
        }

        private void RememberDetectedShopSession()
        {
            string shop = LoadDetectedShopName();
            // Only a non-blank name is stored, so an empty answer never erases the remembered
            // shop.
            if (!string.IsNullOrWhiteSpace(shop)) detectedShopName = shop;
        }

        // The logged shop key of the selected product (or the first logged one) as the tools' argument.
        internal string SelectedDouDianSessionArgument(bool quoted)
        {
            // Uses the selected product's slot, else the first logged key, else "default"; quoted,
            // slot abc becomes "abc" with its double quotes.
            string slot = currentProduct != null && !string.IsNullOrWhiteSpace(currentProduct.SessionSlot) ? currentProduct.SessionSlot : null;
            if (slot == null && loggedShopKeyProvider != null) slot = (loggedShopKeyProvider() ?? Enumerable.Empty<string>()).FirstOrDefault();
            slot = string.IsNullOrWhiteSpace(slot) ? "default" : slot.Trim();
            return quoted ? Quote(slot) : slot;
        }

        private bool HasFreshDouDianProductData(out string staleReason)
        {
            string path = ProductsTsv;
            // No data at all is the only case reported as missing.
            if (!File.Exists(path) && SharedProductCatalog.LoadAll(DataRoot).Count == 0) { staleReason = "尚无商品数据"; return false; }
            // With only the shared catalog and no TSV, the write time is taken as now, so the
            // check passes.
            DateTime written = File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.Now;
            // Stale after 24 hours: a TSV written 25 hours ago returns false with the stale
            // reason.
            staleReason = DateTime.Now - written > TimeSpan.FromHours(24) ? "商品数据超过 24 小时未更新" : string.Empty;
            return staleReason.Length == 0;
        }

        private void MarkMaterialProductSyncSucceeded()
        {
            templateSyncLastAt = DateTime.Now;
            if (materialLastSyncLabel != null && !materialLastSyncLabel.IsDisposed)
                materialLastSyncLabel.Text = "上次同步：" + templateSyncLastAt.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// BeginMaterialProductSyncUi and CompleteMaterialProductSyncUi are a pair: the sync button
        /// stays disabled with its busy text until the completion runs.
        /// </summary>
        private void BeginMaterialProductSyncUi()
        {
            materialProductSyncInProgress = true;
            if (materialSyncProductsButton != null && !materialSyncProductsButton.IsDisposed) { materialSyncProductsButton.Enabled = false; materialSyncProductsButton.Text = "同步中…"; }
            SetStatus("正在同步商品...", 10);
        }

        private void CompleteMaterialProductSyncUi(bool succeeded, string message)
        {
            materialProductSyncInProgress = false;
            if (materialSyncProductsButton != null && !materialSyncProductsButton.IsDisposed) { materialSyncProductsButton.Enabled = true; materialSyncProductsButton.Text = "同步商品"; }
            if (succeeded) MarkMaterialProductSyncSucceeded();
            // A supplied message overrides the default; progress ends at 100 on success and 0
            // otherwise.
            SetStatus(string.IsNullOrWhiteSpace(message) ? (succeeded ? "商品同步完成。" : "商品同步未完成。") : message, succeeded ? 100 : 0);
        }

        private void RefreshProductCardChrome()
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke((Action)RefreshProductCardChrome); return; }
            // The native header row is hidden while the web card header is ready, and restored to
            // its scaled 64 otherwise.
            if (materialTopRowStyle != null) materialTopRowStyle.Height = UsesProductCardWebHeader ? 0 : TemplateY(64);
            PerformLayout();
        }

        private bool MatchesAiProductShop(MaterialProduct product)
        {
            // The shop-state provider must accept the product's key; an empty selected key accepts
            // any shop.
            return product != null && AiProductShopStateProvider(product.ShopKey ?? string.Empty)
                && (string.IsNullOrWhiteSpace(AiProductSelectedShopKey) || string.Equals(product.ShopKey, AiProductSelectedShopKey, StringComparison.OrdinalIgnoreCase));
        }

        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        private static string ResolveSoftwareRoot()
        {
            // The application base directory without a trailing separator, ready to combine with
            // other paths.
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static string ShortStatus(string text)
        {
            // Line breaks become spaces (CRLF gives two) before the 80-character cut.
            return TrimText((text ?? string.Empty).Replace("\r", " ").Replace("\n", " "), 80);
        }

        private static string NormalizeStatus(string status)
        {
            // "selling" in any case, or any status containing the character 售, maps to "selling";
            // everything else, including null, maps to "warehouse".
            return string.Equals((status ?? string.Empty).Trim(), "selling", StringComparison.OrdinalIgnoreCase) || (status ?? string.Empty).Contains("售") ? "selling" : "warehouse";
        }

        private static string GetWebText(Dictionary<string, object> payload, string key)
        {
            object value;
            // A missing key, null value or null payload gives empty; other values are converted
            // with the invariant culture.
            return payload != null && key != null && payload.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        private static int GetWebNumber(Dictionary<string, object> payload, string key)
        {
            int value;
            // Only whole numbers parse: "12" gives 12, while "12.5", "abc" or a missing key give
            // 0.
            return int.TryParse(GetWebText(payload, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static List<string> MaterialAssistantPayloadTextList(Dictionary<string, object> payload, string key)
        {
            object value;
            if (payload == null || !payload.TryGetValue(key, out value) || value == null) return new List<string>();
            System.Collections.IEnumerable items = value as System.Collections.IEnumerable;
            // A string is itself enumerable, so it is tested explicitly; a single value becomes a
            // one-item list, untrimmed even when blank.
            if (items == null || value is string) return new List<string> { Convert.ToString(value, CultureInfo.InvariantCulture) };
            // Collection items are trimmed, and null or empty items are dropped.
            return items.Cast<object>().Where(item => item != null).Select(item => Convert.ToString(item, CultureInfo.InvariantCulture).Trim()).Where(item => item.Length > 0).ToList();
        }

        private void OpenUrl(string url)
        {
            // Opens the target through the shell; errors go to the status line.
            try { Process.Start(url); }
            catch (Exception ex) { SetStatus("无法打开链接：" + ex.Message, 0); }
        }

        private void OpenDownloadPack()
        {
            if (string.IsNullOrWhiteSpace(downloadPackUrl)) { SetStatus("暂无可下载的素材包。", 0); return; }
            // Prefers the downloaded copy of the pack; otherwise the service URL is made absolute
            // and opened.
            string local = ResolveLocalFileFromUrl(downloadPackUrl);
            OpenUrl(string.IsNullOrWhiteSpace(local) ? aiService.ToAbsoluteUrl(downloadPackUrl) : local);
        }

        // No proxy is configured for the tools unless the environment names one.
        private static string LocalProxyArgument()
        {
            string proxy = Environment.GetEnvironmentVariable("QIANCHUAN_TOOL_PROXY");
            // The trailing space lets the result be put straight before further arguments; with
            // the variable unset it adds nothing.
            return string.IsNullOrWhiteSpace(proxy) ? string.Empty : "--proxy " + Quote(proxy.Trim()) + " ";
        }

        private HashSet<string> CurrentLoggedShopKeys()
        {
            // Null without a provider, as distinct from an empty set when the provider returns no
            // keys.
            if (loggedShopKeyProvider == null) return null;
            return new HashSet<string>((loggedShopKeyProvider() ?? Enumerable.Empty<string>()).Where(key => !string.IsNullOrWhiteSpace(key)).Select(key => key.Trim()), StringComparer.Ordinal);
        }

        private void ReloadSyncedProductsFromCache(string message, bool updateLastSync)
        {
            // Every call updates the message and the pending flag, but only the first starts work;
            // later calls merge into the running reload.
            materialCatalogUpdateSyncTime = materialCatalogUpdateSyncTime || updateLastSync;
            materialCatalogReloadMessage = message;
            materialCatalogReloadPending = true;
            if (materialCatalogReloadTask != null) return;
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            materialCatalogReloadTask = completion.Task;
            ReloadMaterialCatalogInBackground(completion);
        }

        private void UpdateTemplateShopStatus()
        {
            if (shopSelectorLabel == null || shopSelectorLabel.IsDisposed) return;
            int shops = CurrentMaterialShopNames().Count;
            shopSelectorLabel.Text = shops == 0 ? "未登录店铺" : "已登录店铺 " + shops.ToString(CultureInfo.InvariantCulture) + " 个";
        }

        // Buttons of the generate page.
        private Button CreateSmallPageButton(string text, bool active)
        {
            // Width is 14 plus 12 per character, at least 28 before scaling: two characters give
            // 38, one gives 28.
            Button button = CreateMaterialActionButton(text, active);
            button.AutoSize = false;
            button.Size = new Size(TemplateX(Math.Max(28, 14 + text.Length * 12)), TemplateY(26));
            return button;
        }

        private Button CreateTabButton(string text, bool active)
        {
            // Fills its layout cell with a small right gap to the next tab.
            Button button = CreateMaterialActionButton(text, active);
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(0, 0, TemplateX(4), 0);
            return button;
        }

        private Button CreateSegmentButton(string text, bool active)
        {
            return CreateTabButton(text, active);
        }

        private Button CreateImageModeButton(string text, bool active)
        {
            Button button = CreateSmallPageButton(text, active);
            // The click only reports the switch in the status line.
            button.Click += delegate { SetStatus("已切换到" + text + "。", 0); };
            return button;
        }

        private void StyleCreativePlanHeaderActionButton(Button button)
        {
            if (button == null) return;
            button.Dock = DockStyle.Fill;
            // Fills its header cell with a small left gap and vertical padding, in the meta text
            // size.
            button.Margin = new Padding(TemplateX(4), TemplateY(6), 0, TemplateY(6));
            button.Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500);
        }

        private static Control CreateCreativePlanHeaderActionHost(Button button)
        {
            // Wraps the button in a borderless panel so the header layout sizes the panel rather
            // than the button.
            Panel host = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty };
            host.Controls.Add(button);
            return host;
        }

        // Generation record cards.
        private Control CreateHistoryLoadingCard(string text)
        {
            // A loading card is an empty card with no detail line, so it uses the short height.
            return CreateHistoryEmptyCard(text, string.Empty);
        }

        private Control CreateHistoryErrorCard(string title, string detail)
        {
            Control card = CreateHistoryEmptyCard(title, detail);
            // Controls[0] is the title label, so the title turns red.
            card.Controls[0].ForeColor = Color.FromArgb(200, 60, 60);
            return card;
        }

        private Control CreateHistoryEmptyCard(string title, string detail)
        {
            // Width follows the list panel less 24, never below 240; it is 480 when no list panel
            // exists. Values are scaled.
            int width = generationRecordsListPanel == null ? TemplateX(480) : Math.Max(TemplateX(240), generationRecordsListPanel.ClientSize.Width - TemplateX(24));
            Panel card = new Panel { Width = width, Height = TemplateY(string.IsNullOrEmpty(detail) ? 48 : 76), BackColor = AppTheme.Panel, Margin = new Padding(TemplateX(8)) };
            card.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = TemplateY(28), ForeColor = AppTheme.Text, Font = MaterialFont(9.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
            if (!string.IsNullOrEmpty(detail)) card.Controls.Add(new Label { Text = detail, Dock = DockStyle.Fill, ForeColor = AppTheme.Muted, Font = MaterialFont(8.6F, FontStyle.Regular) });
            // Puts the title label first in the z-order, which keeps it at Controls[0].
            card.Controls[0].BringToFront();
            return card;
        }

        private static string HistoryShopFilterKey(ComboBox box)
        {
            // No selection (-1) and index 0, the all-shops entry, both give "all".
            if (box == null || box.SelectedIndex <= 0) return "all";
            return Convert.ToString(box.SelectedItem, CultureInfo.InvariantCulture);
        }

        // Thumbnails of product images.
        private static string MaterialThumbnailCacheKey(string path, int maxSide)
        {
            // Paths are trimmed and lowercased and sizes raised to at least 40: (" C:\A.png", 20)
            // gives "c:\a.png|40", so every size below 40 shares one key.
            return (path ?? string.Empty).Trim().ToLowerInvariant() + "|" + Math.Max(40, maxSide).ToString(CultureInfo.InvariantCulture);
        }

        private int CurrentMaterialThumbnailCacheGeneration()
        {
            // The generation is read under the lock so a decode can capture it before it starts.
            lock (materialThumbnailCacheLock) return materialThumbnailCacheGeneration;
        }

        private bool TryCloneCachedMaterialThumbnail(string path, int maxSide, out Image image)
        {
            image = null;
            lock (materialThumbnailCacheLock)
            {
                Image cached;
                if (!materialThumbnailCache.TryGetValue(MaterialThumbnailCacheKey(path, maxSide), out cached) || cached == null) return false;
                // Returns a copy, so the caller owns and may dispose it without harming the cached
                // bitmap.
                image = new Bitmap(cached);
                return true;
            }
        }

        private Image GetCachedMaterialThumbnail(string path, string label, int maxSide)
        {
            Image image;
            // A miss returns a placeholder without starting any decode.
            return TryCloneCachedMaterialThumbnail(path, maxSide, out image) ? image : CreatePlaceholderBitmap(label);
        }

        private static Task<Image> StartMaterialThumbnailDecode(string path, string label, int maxSide)
        {
            // Runs on the thread pool. A missing file gives a null result, while an unreadable
            // file faults the task.
            return Task.Run<Image>(() =>
            {
                Image loaded = LoadGeneratedImageFully(path);
                return loaded == null ? null : CreateScaledThumbnail(loaded, maxSide);
            });
        }

        private static Image GetDisplayControlImage(Control control)
        {
            PictureBox picture = control as PictureBox;
            // Works for picture boxes and for controls that show their image as background.
            return picture != null ? picture.Image : control == null ? null : control.BackgroundImage;
        }

        private static void ReplaceDisplayControlImage(Control control, Image image)
        {
            // When the control is gone, nobody will own the image, so it is disposed here.
            if (control == null || control.IsDisposed) { if (image != null) image.Dispose(); return; }
            PictureBox picture = control as PictureBox;
            if (picture != null) { ReplacePictureImage(picture, image); return; }
            Image old = control.BackgroundImage;
            control.BackgroundImage = image;
            if (old != null && !ReferenceEquals(old, image)) old.Dispose();
        }

        private static void DisposePictureImages(Control root)
        {
            if (root == null) return;
            // Children are processed before their parent; passing null to ReplacePictureImage
            // disposes the old image.
            foreach (Control child in root.Controls) DisposePictureImages(child);
            PictureBox picture = root as PictureBox;
            if (picture != null) ReplacePictureImage(picture, null);
        }

        private static void DisposeMaterialTabChildren(TabPage page)
        {
            if (page == null) return;
            // Images are released before the controls are removed and disposed.
            DisposePictureImages(page);
            ClearMaterialCardsFromPanel(page);
        }

        // Reads the whole file into memory so the file is not kept locked.
        private static Image LoadGeneratedImageFully(string path)
        {
            // Missing paths give null rather than throwing.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
            using (Image image = Image.FromStream(stream, true, true))
            {
                // GDI+ needs an image's stream to stay open for the image's lifetime, so the
                // pixels are copied into a new bitmap before the stream is disposed.
                return CreateOpaqueDisplayBitmap(image);
            }
        }

        private static Image CreateOpaqueDisplayBitmap(Image image)
        {
            // Transparent areas become white, and size is at least 1 by 1.
            Bitmap bitmap = new Bitmap(Math.Max(1, image.Width), Math.Max(1, image.Height));
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.DrawImage(image, 0, 0, bitmap.Width, bitmap.Height);
            }
            return bitmap;
        }

        // Scales within maxSide keeping the aspect ratio; the source image is disposed.
        private static Image CreateScaledThumbnail(Image source, int maxSide)
        {
            // Never enlarges: 2000 by 1000 with maxSide 400 gives scale 0.2 and 400 by 200, while
            // a 300 by 200 source stays the same size. A maxSide of 0 or less counts as 1.
            double scale = Math.Min(1d, Math.Max(1, maxSide) / (double)Math.Max(source.Width, source.Height));
            Bitmap thumbnail = new Bitmap(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)));
            using (Graphics graphics = Graphics.FromImage(thumbnail))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, 0, 0, thumbnail.Width, thumbnail.Height);
            }
            // The source is disposed here, so callers must not use it afterwards.
            source.Dispose();
            return thumbnail;
        }

        private static float MaterialCardBodyTypeSize()
        {
            return 8.6F;
        }

        private static StringFormat MaterialCenteredTextFormat()
        {
            // A new StringFormat on each call, which the caller must dispose.
            return new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        }

        // Upload target and plan confirmation.
        private string UploadSourceProductId()
        {
            return CurrentMaterialPlanProductId(UploadTargetShop());
        }

        private string[] UploadSourceProductIds()
        {
            // The current plan product plus the products of uploaded images, with blanks removed
            // and duplicates dropped by exact comparison.
            return new[] { UploadSourceProductId() }.Concat(materialUploadImageProducts.Values).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
        }

        // Images uploaded from disk belong to no generation job.
        private bool IsUnassociatedUploadImage(GeneratedAssetItem item)
        {
            // Has a local path but no service URL.
            return item != null && string.IsNullOrWhiteSpace(item.Url) && !string.IsNullOrWhiteSpace(item.LocalPath);
        }

        private bool UploadNeedsProductConfirmation(string planName)
        {
            if (string.IsNullOrWhiteSpace(planName)) return false;
            MaterialUploadPlanOption plan = UploadPlanOptions().FirstOrDefault(option => option.Value == planName);
            string[] source = UploadSourceProductIds();
            // Matched only when every source id is in the plan's product list: plan [9,10] with
            // sources [9] matches, while [9,11], or no sources at all, does not.
            bool matched = plan != null && source.Length > 0 && source.All(id => plan.ProductIds.Contains(id));
            // An unmatched plan still skips the prompt when the user already confirmed this exact
            // shop, plan and product set.
            return !matched && materialUploadConfirmedScope != UploadConfirmationScope(planName);
        }

        private string UploadConfirmationScope(string planName)
        {
            // Any change in shop, plan or source products yields a new scope, so an earlier
            // confirmation no longer applies.
            return UploadTargetShop() + "|" + (planName ?? string.Empty) + "|" + string.Join(",", UploadSourceProductIds());
        }

        private static string UploadPlanReadProblem(MaterialUploadPlanOption plan)
        {
            return plan == null || string.IsNullOrWhiteSpace(plan.ProductReadError) ? string.Empty : plan.ProductReadError;
        }

        // Selects the plan of the running batch (captured when the batch started) in the plan box.
        private MaterialUploadPlanOption UploadSelectedPlan(string planName)
        {
            // A plan missing from both lists becomes an option whose name and id are the raw
            // value.
            MaterialUploadPlanOption plan = (materialUploadBatchPlanOptions ?? UploadPlanOptions()).FirstOrDefault(option => option.Value == planName)
                ?? new MaterialUploadPlanOption { Value = planName, Name = planName, PlanId = planName };
            // The box is changed only when it already lists the value.
            if (qianchuanUploadWorkspacePlanBox != null && !qianchuanUploadWorkspacePlanBox.IsDisposed && qianchuanUploadWorkspacePlanBox.Items.Contains(plan.Value))
                qianchuanUploadWorkspacePlanBox.SelectedItem = plan.Value;
            return plan;
        }

        private async Task WaitForQianchuanUploadWorkspaceResumeAsync(CancellationToken cancellationToken)
        {
            // Checks every 250 ms; cancellation throws out of the wait, even while paused.
            while (qianchuanUploadWorkspacePaused)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(250, cancellationToken);
            }
        }

        private async Task StartQianchuanImageUploadWorkspaceAsync(bool fromWorkspace, bool matchedPlanOnly = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            string plan = CurrentQianchuanUploadWorkspacePlan();
            // With matchedPlanOnly, an unconfirmed product mismatch stops the upload before
            // anything is sent.
            if (matchedPlanOnly && UploadNeedsProductConfirmation(plan))
            {
                SetQianchuanImageUploadStatus("目标计划的关联商品与素材商品不一致，请先确认。");
                return;
            }
            cancellationToken.ThrowIfCancellationRequested();
            await UploadGeneratedAssetsToQianchuanCoreAsync(plan);
        }

        private void StartQianchuanImageUploadWorkspace()
        {
            // Shows the upload tab, then refreshes the workspace.
            if (materialTabs != null && materialUploadTabPage != null) materialTabs.SelectedTab = materialUploadTabPage;
            RefreshQianchuanImageUploadWorkspace();
        }

        private async Task StopQianchuanImageUploadWorkspaceAsync()
        {
            if (materialImageUploadCancellation != null) materialImageUploadCancellation.Cancel();
            // Unpausing lets a held upload loop reach its cancellation check.
            qianchuanUploadWorkspacePaused = false;
            while (materialImageUploadInProgress) await Task.Delay(100);
            SetQianchuanImageUploadStatus("上传已停止。");
        }

        // Web state: the card header (price, capabilities, active tab) joins every page's state.
        private Dictionary<string, object> ProductCardState(Dictionary<string, object> state, bool generatePage)
        {
            // A null state starts an empty dictionary; the card data is added under "card" on
            // every page's state.
            state = state ?? new Dictionary<string, object>();
            // The generate page always refreshes the metadata; other pages refresh it only once it
            // has expired.
            if (generatePage || cardMetadataExpires < DateTime.UtcNow) RefreshCardMetadata();
            state["card"] = new Dictionary<string, object>
            {
                { "tab", materialTabs == null ? 0 : materialTabs.SelectedIndex },
                { "unitPrice", cardUnitPrice.HasValue ? (object)cardUnitPrice.Value : null },
                { "capabilities", cardCapabilities },
                { "message", cardMetadataMessage ?? string.Empty },
                { "busy", cardMetadataBusy }
            };
            return state;
        }

        private Dictionary<string, object> BuildMaterialGenerateWebState()
        {
            // Pages hold six products: page index 2 skips 12 and sends products 13 to 18, while
            // "total" counts every filtered product.
            List<MaterialProduct> visible = FilterMaterialProducts();
            return new Dictionary<string, object>
            {
                { "shops", CurrentMaterialShopNames().ToArray() },
                { "selectedShopKey", AiProductSelectedShopKey ?? string.Empty },
                { "syncing", materialProductSyncInProgress },
                { "page", productPageIndex },
                { "total", visible.Count },
                { "products", visible.Skip(productPageIndex * 6).Take(6).Select(p => new Dictionary<string, object> {
                    { "id", p.Id }, { "name", p.Name }, { "shop", p.ShopName }, { "price", p.Price }, { "image", p.Images.FirstOrDefault() ?? string.Empty } }).ToArray() },
                { "selectedProductId", currentProduct == null ? string.Empty : currentProduct.Id },
                { "aspectRatio", selectedAspectRatio ?? string.Empty },
                { "quality", selectedImageQuality ?? string.Empty },
                { "imageCount", CurrentRequestedImageCount() },
                { "analyzing", materialAnalysisInProgress },
                { "planning", materialPlanInProgress },
                { "generating", materialImageGenerationInProgress },
                { "jobId", activeGenerationJobId ?? string.Empty },
                { "error", materialInlineError ?? string.Empty },
                { "status", statusLabel == null ? string.Empty : statusLabel.Text },
                { "progress", progressBar == null ? 0 : progressBar.Value },
                { "records", MaterialHistoryActions.RecordsVisible(this) },
                { "generated", generatedAssets.Select(a => new Dictionary<string, object> {
                    { "slot", a.Slot }, { "url", a.Url ?? string.Empty }, { "path", a.LocalPath ?? string.Empty }, { "selected", a.QianchuanUploadSelected } }).ToArray() }
            };
        }

        private Microsoft.Web.WebView2.Core.CoreWebView2 CardBrowserFor(int index)
        {
            // Index 0 is the generate surface, 1 upload and 2 history; null when a host is missing
            // or showing its native fallback.
            if (index == 0) return materialGenerateWebSurface == null || materialGenerateWebSurface.ShowingLegacy ? null : materialGenerateWebSurface.CardBrowser;
            if (index == 1) return materialUploadWebHost == null || materialUploadWebHost.ShowingLegacy ? null : materialUploadWebHost.CardBrowser;
            if (index == 2) return materialUploadHistoryWebHost == null || materialUploadHistoryWebHost.ShowingLegacy ? null : materialUploadHistoryWebHost.CardBrowser;
            return null;
        }

        private bool CardReadyFor(int index)
        {
            // A host counts as ready when its web page is ready or its native fallback is showing;
            // unknown indices count as ready.
            if (index == 0) return materialGenerateWebSurface != null && (materialGenerateWebSurface.ReadyForDiagnostics || materialGenerateWebSurface.ShowingLegacy);
            if (index == 1) return materialUploadWebHost != null && (materialUploadWebHost.ReadyForDiagnostics || materialUploadWebHost.ShowingLegacy);
            if (index == 2) return materialUploadHistoryWebHost != null && (materialUploadHistoryWebHost.ReadyForDiagnostics || materialUploadHistoryWebHost.ShowingLegacy);
            return true;
        }

        private void InitializeProductCardChrome()
        {
            // Sets the header row first, then loads price and capabilities.
            RefreshProductCardChrome();
            RefreshCardMetadata();
        }

        private void RefreshMaterialLastSyncLabelFromCatalog()
        {
            // Takes the newest product sync time, never moving the remembered time backwards.
            DateTime last = products.Where(p => p != null).Select(p => p.LastProductSyncAt).DefaultIfEmpty(DateTime.MinValue).Max();
            if (last > templateSyncLastAt) templateSyncLastAt = last;
            if (materialLastSyncLabel != null && !materialLastSyncLabel.IsDisposed)
                materialLastSyncLabel.Text = templateSyncLastAt == DateTime.MinValue ? "尚未同步" : "上次同步：" + templateSyncLastAt.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        private void RenderInitialProductWithoutImages()
        {
            // Builds the grid, summary and assistant first, so the page is usable before images
            // arrive.
            RefreshProductGrid(currentProduct == null);
            UpdateTemplateSummary();
            RenderAiAssistant();
        }

        private void QueueMaterialGeneratePostBuildLayout()
        {
            if (IsDisposed || !IsHandleCreated) return;
            // Posted so the layout and centring run after the current message, once the built
            // controls have their sizes.
            BeginInvoke((Action)(() => { if (!IsDisposed) { PerformLayout(); CenterEmptyGalleryState(); } }));
        }

        private void ShowMaterialGenerateBuildFallback(Exception ex)
        {
            if (materialGenerateTabPage == null) return;
            // Shows the error in place of the page and reports the initial-content failure.
            materialGenerateTabPage.Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = AppTheme.Muted, Text = "素材生成页加载失败：" + (ex == null ? "未知错误" : ex.Message) });
            ReportInitialMaterialContentFailure(ex == null ? null : ex.Message);
        }

        private void QueueGenerationJobRecovery()
        {
            // At most one recovery is posted at a time, and only once the form has a window
            // handle.
            if (materialJobRecoveryQueued || IsDisposed || !IsHandleCreated) return;
            materialJobRecoveryQueued = true;
            BeginInvoke((Action)(async () =>
            {
                // Exceptions are logged here, since nothing awaits this lambda; the finally block
                // allows the next recovery.
                try { await RecoverLatestGenerationJobAsync(); }
                catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
                finally { materialJobRecoveryQueued = false; }
            }));
        }

        private bool StoreMaterialThumbnail(string path, int maxSide, Image thumbnail, int generation)
        {
            lock (materialThumbnailCacheLock)
            {
                string key = MaterialThumbnailCacheKey(path, maxSide);
                // The loading key is removed in every case, so a later request can decode again.
                materialThumbnailLoadingKeys.Remove(key);
                // A result from an older generation is refused; the caller keeps ownership of the
                // thumbnail it passed.
                if (generation != materialThumbnailCacheGeneration) return false;
                Image old;
                if (materialThumbnailCache.TryGetValue(key, out old) && old != null) old.Dispose();
                // Stores a copy and disposes the entry it replaces.
                materialThumbnailCache[key] = new Bitmap(thumbnail);
                return true;
            }
        }

        // Upload execution guard shared by the workspace commands.
        private bool TryBeginQianchuanUploadExecution()
        {
            // Refuses while an upload is running; otherwise a new cancellation source is set for
            // the next run.
            if (materialImageUploadInProgress || materialImageUploadCancellation != null && !materialImageUploadCancellation.IsCancellationRequested && materialImageUploadInProgress) return false;
            materialImageUploadCancellation = new CancellationTokenSource();
            return true;
        }

        private void FinishQianchuanUploadExecution()
        {
            // Updates the button state, then refreshes the workspace after a run ends.
            UpdateQianchuanImageUploadButtonState();
            RefreshQianchuanImageUploadWorkspace();
        }

        private void CancelQianchuanUploadExecution()
        {
            // Cancels, unpauses so a held loop can see it, and shows the cancelling status; it
            // does not wait.
            if (materialImageUploadCancellation != null) materialImageUploadCancellation.Cancel();
            qianchuanUploadWorkspacePaused = false;
            SetQianchuanImageUploadStatus("正在取消上传…");
        }

        private async Task RefreshQianchuanUploadWorkspacePlansAsync()
        {
            await RefreshQianchuanImageUploadPlansFromPlatformAsync();
        }

        private void OpenQianchuanOfficialMaterialUpload()
        {
            // Opens the platform's web console in the default browser.
            OpenUrl("https://qianchuan.jinritemai.com/");
        }

        private void DownloadCurrentMaterialControlLog()
        {
            string folder = Path.Combine(DataRoot, "qianchuan_upload", "logs");
            Directory.CreateDirectory(folder);
            // A timestamped name gives each save its own file; the text is UTF-8 without a
            // byte-order mark.
            string path = Path.Combine(folder, "upload-log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
            File.WriteAllText(path, qianchuanUploadWorkspaceLog ?? string.Empty, new UTF8Encoding(false));
            // The saved path is appended to the log so the workspace shows where it went.
            qianchuanUploadWorkspaceLog = (qianchuanUploadWorkspaceLog ?? string.Empty) + Environment.NewLine + "日志已保存：" + path;
            RefreshQianchuanImageUploadWorkspace();
        }

        // Generation.
        private QianchuanImageGenerationRequest BuildServiceGenerationRequest()
        {
            MaterialProduct product = currentProduct;
            // Without a product, every product field is empty and only the form-level settings are
            // filled.
            return new QianchuanImageGenerationRequest
            {
                ProductId = product == null ? string.Empty : product.Id,
                ProductName = product == null ? string.Empty : product.Name,
                ShopKey = product == null ? string.Empty : product.ShopKey,
                PlatformShopId = product == null ? string.Empty : product.PlatformShopId,
                ShopName = product == null ? string.Empty : product.ShopName,
                SessionSlot = product == null ? string.Empty : product.SessionSlot,
                SourceUrl = product == null ? string.Empty : product.SourceUrl,
                ProductProfileJson = product == null ? string.Empty : product.ProductProfileJson,
                CreativePlanJson = product == null ? string.Empty : product.CreativePlanJson,
                SellingPoints = GetSelectedSellingPoints(),
                TargetAudience = "千川全域推广人群",
                Instruction = CurrentInstructionText(),
                GenerationTemplate = selectedGenerationTemplate,
                AspectRatio = selectedAspectRatio,
                MaterialStyle = selectedMaterialStyle,
                StyleLockJson = product == null || string.IsNullOrWhiteSpace(product.StyleLockJson) ? selectedStyleLockJson : product.StyleLockJson,
                ImageQuality = selectedImageQuality,
                ImageCount = CurrentRequestedImageCount(),
                Price = product == null ? string.Empty : product.Price
            };
        }

        /// <summary>
        /// Shows the generating message in place of the empty-gallery hint.
        /// </summary>
        private void AddGeneratingGalleryState()
        {
            galleryPlaceholderStateText = "正在生成 " + CurrentRequestedImageCount().ToString(CultureInfo.InvariantCulture) + " 张图片...";
            AddEmptyGalleryState();
        }

        // After a finished batch the style follows the product's usage policy.
        private void ApplyStyleUsagePolicyAfterCompletedBatch(MaterialProduct product, string jobId)
        {
            if (product == null) return;
            string policy = NormalizeStyleUsagePolicy(product.StyleUsagePolicy);
            // batch_only resets the product to no style, with an empty lock object.
            if (policy == BatchOnlyStylePolicy)
            {
                product.SelectedStyleId = string.Empty;
                product.SelectedStyleName = string.Empty;
                product.StyleLockJson = "{}";
            }
            else if (policy == RotateEachBatchStylePolicy && product.StyleRecommendations != null && product.StyleRecommendations.Count > 1)
            {
                // Rotation needs at least two recommendations. With three and the selected one at
                // index 2, (2+1)%3 wraps to index 0; a selection not in the list gives -1 and so
                // index 0.
                int index = product.StyleRecommendations.FindIndex(style => style != null && style.StyleId == product.SelectedStyleId);
                ApplyStyleRecommendation(product, product.StyleRecommendations[(index + 1) % product.StyleRecommendations.Count]);
            }
            // Queued for every policy, including one that changed nothing.
            QueueMaterialAiCacheSave();
        }

        /// <summary>
        /// Always starts a fresh plan.
        /// </summary>
        private async Task RegeneratePendingPlanAsync()
        {
            await TriggerCreativePlanAsync(true);
        }

        private async Task OpenGenerationRecordForCurrentProductAsync()
        {
            if (currentProduct == null || aiService == null) { await ShowGenerationRecordsPanelAsync(); return; }
            string json = await aiService.GetImageGenerationJobsJsonAsync(CancellationToken.None);
            // Opens the first job of this product in the service's list order; with none, the
            // records panel opens.
            GenerationJobListItem job = ParseGenerationJobList(json).FirstOrDefault(item => string.Equals(item.ProductId, currentProduct.Id, StringComparison.OrdinalIgnoreCase));
            if (job == null) await ShowGenerationRecordsPanelAsync();
            else await RestoreGenerationJobAsync(job.JobId, false, job);
        }

        // The history service answers for a signed-in shop only.
        private object CurrentLoginSession()
        {
            List<string> shops = CurrentMaterialShopNames();
            // Null when no shop is logged in; otherwise the shop list.
            return shops.Count == 0 ? null : (object)shops;
        }

        private DialogResult ShowCreativePlanDialog(string planJson, bool readOnly)
        {
            object[] briefs;
            // Malformed or non-array JSON gives no briefs, and the dialog then shows its empty
            // text.
            try { briefs = new JavaScriptSerializer().DeserializeObject(planJson ?? "[]") as object[]; }
            catch { briefs = null; }
            StringBuilder text = new StringBuilder();
            // Only dictionary entries are read; other entries are skipped.
            foreach (Dictionary<string, object> entry in (briefs ?? new object[0]).OfType<Dictionary<string, object>>())
            {
                text.AppendLine(BuildCreativeBriefDetailText(entry)).AppendLine();
            }
            using (Form dialog = new Form { Text = "创意方案", StartPosition = FormStartPosition.CenterParent, Size = new Size(720, 560), MinimizeBox = false, MaximizeBox = false })
            {
                TextBox box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = text.Length == 0 ? "暂无创意方案。" : text.ToString() };
                // Right-to-left flow puts OK at the far right, with the re-plan button (Retry
                // result) to its left when not read-only.
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
                Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 96 };
                buttons.Controls.Add(ok);
                if (!readOnly) buttons.Controls.Add(new Button { Text = "重新策划", DialogResult = DialogResult.Retry, Width = 96 });
                dialog.Controls.Add(box);
                dialog.Controls.Add(buttons);
                dialog.AcceptButton = ok;
                return dialog.ShowDialog(this);
            }
        }

        // Classification shared with the AI graphic rules.
        private AiGraphicClassificationResult EnsureUnifiedMaterialClassification(MaterialProduct product)
        {
            if (product == null) return null;
            // Reuses the product's stored classification; otherwise classifies without an
            // analysis.
            return product.UnifiedClassification ?? RefreshUnifiedMaterialClassification(product, null);
        }

        private AiGraphicClassificationResult RefreshUnifiedMaterialClassification(MaterialProduct product, QianchuanProductAnalysisResult analysis)
        {
            if (product == null) return null;
            // Builds a minimal shared record, only what the classifier reads, and stores the
            // result on the product.
            SharedProductRecord record = new SharedProductRecord
            {
                Id = product.Id, Name = product.Name, ShopName = product.ShopName, ShopKey = product.ShopKey, Category = product.Category,
                PlatformCategoryId = product.PlatformCategoryId, PlatformCategoryName = product.PlatformCategoryName, Price = product.Price
            };
            if (product.SellingPoints != null) record.SellingPoints.AddRange(product.SellingPoints);
            product.UnifiedClassification = AiGraphicRuleCatalog.Classify(record, analysis, null);
            return product.UnifiedClassification;
        }

        // Generated asset selection for the upload queue.
        private bool IsGeneratedAssetUploadSelectedForCurrentWorkflow(GeneratedAssetItem asset)
        {
            // An asset must be selected for Qianchuan and not manually excluded.
            return asset != null && IsGeneratedAssetSelectedForQianchuan(asset) && !IsGeneratedAssetManuallyExcluded(asset);
        }

        private bool IsGeneratedAssetManuallyExcluded(GeneratedAssetItem asset)
        {
            // Only an asset whose selection was initialized and then cleared counts as excluded;
            // an uninitialized asset does not.
            return asset != null && asset.QianchuanUploadSelectionInitialized && !asset.QianchuanUploadSelected;
        }

        private void UpdateSelectionSummaryDisplay()
        {
            UpdateTemplateSummary();
            UpdateQianchuanImageUploadButtonState();
        }

        // Safety review and retries of single slots.
        private void ShowSafetyReviewDetails(int slot, string issue, bool safetyRejected, string stage, string category)
        {
            // Slot number first, then stage, category and description, each only when present.
            string text = "第 " + slot.ToString(CultureInfo.InvariantCulture) + " 张" + (safetyRejected ? "未通过上游安全审核。" : "需要复核。")
                + (string.IsNullOrWhiteSpace(stage) ? string.Empty : "\r\n阶段：" + stage)
                + (string.IsNullOrWhiteSpace(category) ? string.Empty : "\r\n类别：" + category)
                + (string.IsNullOrWhiteSpace(issue) ? string.Empty : "\r\n说明：" + issue);
            InlineWorkspaceFeedback.Notice(this, text, "安全审核详情", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowGeneratedSafetyRejectionDetails(GeneratedAssetItem asset)
        {
            if (asset == null) return;
            ShowSafetyReviewDetails(asset.Slot, asset.RiskHint, asset.SafetyRejected, asset.UpstreamSafetyStage, asset.UpstreamSafetyCategory);
        }

        private void ShowGeneratedSafetyRejectionDetails(QianchuanFailedSlot failure)
        {
            if (failure == null) return;
            ShowSafetyReviewDetails(failure.Slot, failure.Error, failure.SafetyRejected, failure.UpstreamSafetyStage, failure.UpstreamSafetyCategory);
        }

        /// <summary>
        /// An async void event entry point, so exceptions are logged rather than allowed to escape
        /// to the message loop.
        /// </summary>
        private async void RetryGeneratedAssetWithUpstreamSafetyGuard(GeneratedAssetItem asset, PictureBox picture)
        {
            try { if (asset != null) await RetrySingleGenerationSlot(asset.Slot); }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
        }

        private void RetryFailedGenerationSlotWithUpstreamSafetyGuard(int slot, QianchuanFailedSlot failure)
        {
            RetryFailedGenerationSlot(slot);
        }

        private async void RetryFailedGenerationSlot(int slot)
        {
            try { await RetrySingleGenerationSlot(slot); }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
        }

        private void ChangeReferenceForGenerationSlot(int slot)
        {
            // Moves to the next primary reference; the slot is only named in the status.
            CyclePrimaryReferenceImage();
            SetStatus("已更换第 " + slot.ToString(CultureInfo.InvariantCulture) + " 张的参考图，可点击重试重新生成。", 0);
        }

        // Commands the shared material workbench page also sends.
        private Task HandleSharedMaterialWebCommandAsync(string command, Dictionary<string, object> payload, int number)
        {
            // Two commands are handled; any other throws so the caller can report it.
            if (IsWebCommand(command, "clear_material_history"))
            {
                qianchuanUploadWorkspaceLog = string.Empty;
                RefreshQianchuanImageUploadWorkspace();
            }
            else if (IsWebCommand(command, "submit_material_record_feedback"))
            {
                // When no item matches the id, the payload number stands in as the slot and path
                // and prompt are empty.
                GeneratedAssetItem item = FindQianchuanUploadWorkspaceItem(GetWebText(payload, "id"));
                SubmitMaterialAssetFeedback(item == null ? string.Empty : item.LocalPath, GetWebText(payload, "label"), item == null ? string.Empty : item.Prompt,
                    GetMaterialProductPreviewCache(currentProduct), GetWebText(payload, "code"), GetWebText(payload, "value"), item == null ? number : item.Slot);
            }
            else
            {
                throw new InvalidOperationException("图片素材不支持该命令：" + command);
            }
            // Both commands run synchronously, so a completed task is returned.
            return Task.FromResult(true);
        }

        // Feedback on a generated image is kept beside the upload receipts, one JSON line each.
        private void SubmitMaterialAssetFeedback(string path, string label, string prompt, string productPreview, string code, string reason, int slot)
        {
            string folder = Path.Combine(DataRoot, "qianchuan_upload");
            Directory.CreateDirectory(folder);
            // One JSON object per line; "o" writes an ISO 8601 round-trip time.
            Dictionary<string, object> entry = new Dictionary<string, object>
            {
                { "time", DateTime.Now.ToString("o", CultureInfo.InvariantCulture) }, { "path", path ?? string.Empty }, { "label", label ?? string.Empty },
                { "prompt", prompt ?? string.Empty }, { "product", productPreview ?? string.Empty }, { "code", code ?? string.Empty },
                { "reason", reason ?? string.Empty }, { "slot", slot }
            };
            File.AppendAllText(Path.Combine(folder, "material_feedback.jsonl"), new JavaScriptSerializer().Serialize(entry) + Environment.NewLine, new UTF8Encoding(false));
        }

        private static string GetMaterialProductPreviewCache(MaterialProduct product)
        {
            // The first product image, else the name, else empty.
            return product == null ? string.Empty : (product.Images.FirstOrDefault() ?? product.Name ?? string.Empty);
        }

        private void LoadCachedProductsOrMock()
        {
            LoadProductsFromTsv();
        }

        // Demo rows (MaterialGeneratorForm.Mock.cs) carry their list figures on the product.
        private sealed partial class MaterialProduct
        {
            public string Ctr { get; set; }
            public string Orders { get; set; }
            public string Focus { get; set; }
            public string Advantages { get; set; }
            public string Evaluation { get; set; }
            public string Recommendation { get; set; }
            public double Score { get; set; }
            public bool Fresh { get; set; }
            public bool Cached { get; set; }
            /// <summary>
            /// Products are treated as real unless demo code sets this to false.
            /// </summary>
            public bool RealData { get; set; } = true;
        }

        private MaterialProduct FindProductByGoodsId(string id)
        {
            // Compares ids ignoring case; null entries are skipped.
            return products.FirstOrDefault(product => product != null && string.Equals(product.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        private void ShowMockDataDisclaimer()
        {
            SetStatus("当前为演示数据，不是客户真实商品；同步抖店商品后会替换。", 0);
        }

        // Retries one image: a one-image job with the current request and reference images; its
        // result is shown as the displayed job.
        private async Task RetrySingleGenerationSlot(int slot)
        {
            // Slots start at 1; a missing product or service ends the call quietly.
            if (slot <= 0 || currentProduct == null || aiService == null) return;
            // Refused while another job runs; the current progress value is kept.
            if (materialImageGenerationInProgress) { SetStatus("当前生成任务仍在进行，请完成后再重试。", progressBar == null ? 0 : progressBar.Value); return; }
            // At most three local reference images are sent.
            List<string> references = GetGenerationReferenceImages().Take(3).ToList();
            if (references.Count == 0) { SetStatus("当前商品没有可用于生成的本地参考图。", 0); return; }
            QianchuanImageGenerationRequest request = BuildServiceGenerationRequest();
            request.ImageCount = 1;
            // The slot's earlier failure records are cleared before the new attempt.
            failedGenerationSlots.Remove(slot);
            failedGenerationDetails.Remove(slot);
            materialImageGenerationInProgress = true;
            UpdateGenerateButtonEnabledState();
            SetStatus("正在重试第 " + slot.ToString(CultureInfo.InvariantCulture) + " 张图片...", 20);
            try
            {
                QianchuanImageGenerationResult result = await aiService.StartImageGenerationJobAsync(references.ToArray(), request, CancellationToken.None);
                if (string.IsNullOrWhiteSpace(result.JobId)) throw new InvalidOperationException("本地服务没有返回生成任务编号。");
                // On success the new job becomes both the tracked and the displayed job, and
                // polling follows it.
                activeGenerationJobId = result.JobId;
                displayedGenerationJobId = result.JobId;
                displayedGenerationShopKey = request.ShopKey ?? string.Empty;
                displayedGenerationProductId = request.ProductId ?? string.Empty;
                ApplyGenerationJobProgress(result);
                StartGenerationJobPolling();
            }
            catch (Exception ex)
            {
                // Only a failed start clears the busy flag here; a started job leaves it set.
                materialImageGenerationInProgress = false;
                UpdateGenerateButtonEnabledState();
                materialInlineError = "重试失败：" + ex.Message;
                SetStatus(materialInlineError, 0);
            }
        }

        private const int MaterialModuleStep1 = 1;

        // Back to the first step (reference images) of the generate page.
        private void SwitchWorkspaceModule(int module)
        {
            if (materialTabs != null && materialGenerateTabPage != null) materialTabs.SelectedTab = materialGenerateTabPage;
            materialInlineError = string.Empty;
            RefreshMaterialWorkflow();
            // Only module 1 adds the status prompt.
            if (module == MaterialModuleStep1) SetStatus("请重新选择参考图后继续生成。", 0);
        }

        private Image CreateAssetGenerationStateStackBitmap(int index, string state, string title)
        {
            string key = index.ToString(CultureInfo.InvariantCulture) + "|" + state + "|" + title;
            Image cached;
            // Cached bitmaps are shared, so callers must not dispose them.
            if (generationStateStackBitmaps.TryGetValue(key, out cached)) return cached;
            // Once more than 24 entries exist, all are disposed and cleared before the new one is
            // added.
            if (generationStateStackBitmaps.Count > 24)
            {
                foreach (Image image in generationStateStackBitmaps.Values) image.Dispose();
                generationStateStackBitmaps.Clear();
            }
            // Drawn at a fixed 480 by 360 with antialiasing on the preview background.
            Bitmap bitmap = new Bitmap(480, 360);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.Clear(TemplatePreviewBackgroundColor());
                DrawMaterialPendingArtwork(graphics, new Rectangle(0, 0, bitmap.Width, bitmap.Height), state, 1F);
            }
            generationStateStackBitmaps[key] = bitmap;
            return bitmap;
        }
    }

    // Picture box that fills its bounds, cropping the image (cover).
    internal sealed class CoverImageBox : PictureBox
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            // Without an image, the normal paint runs.
            if (Image == null) { base.OnPaint(e); return; }
            e.Graphics.Clear(BackColor);
            Rectangle bounds = ClientRectangle;
            // The larger scale covers the box: a 400 by 400 image in a 200 by 100 box takes 0.5,
            // is drawn 200 by 200 at y -50, and loses 50 pixels top and bottom.
            double scale = Math.Max(bounds.Width / (double)Math.Max(1, Image.Width), bounds.Height / (double)Math.Max(1, Image.Height));
            int width = (int)Math.Ceiling(Image.Width * scale), height = (int)Math.Ceiling(Image.Height * scale);
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(Image, new Rectangle((bounds.Width - width) / 2, (bounds.Height - height) / 2, width, height));
        }
    }

    // Picture box that always shows the whole image inside its padding (contain).
    internal sealed class SafeContainImageBox : PictureBox
    {
        public SafeContainImageBox()
        {
            // Zoom mode scales the whole image to fit while keeping its aspect ratio.
            SizeMode = PictureBoxSizeMode.Zoom;
        }
    }

    // Table layout whose corners are clipped to ClipRadius.
    internal sealed class RoundedClipTableLayoutPanel : TableLayoutPanel
    {
        public int ClipRadius { get; set; }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Skipped at zero size; otherwise the clip region is rebuilt on each resize.
            if (Width <= 0 || Height <= 0) return;
            using (System.Drawing.Drawing2D.GraphicsPath path = AppOutlineRenderer.CreateCompleteOutlinePath(new Rectangle(0, 0, Width, Height), Math.Max(1, ClipRadius)))
            {
                Region old = Region;
                // The new region is set before the old one is disposed, and the radius is at least
                // 1.
                Region = new Region(path);
                if (old != null) old.Dispose();
            }
        }
    }

    // Indeterminate progress strip shown on a card while its image is generated.
    internal sealed class MaterialGenerationProgressBar : ProgressBar
    {
        public MaterialGenerationProgressBar()
        {
            Style = ProgressBarStyle.Marquee;
            // Marquee style runs continuously without a value; the speed is the delay between
            // animation steps in milliseconds.
            MarqueeAnimationSpeed = 30;
        }
    }

    internal static class AppOutlineRenderer
    {
        // A closed rounded rectangle.
        internal static System.Drawing.Drawing2D.GraphicsPath CreateCompleteOutlinePath(Rectangle bounds, int radius)
        {
            // Diameter is twice the radius, capped at the shorter side and at least 2: radius 6 on
            // 100 by 40 gives 12, and radius 30 gives 40.
            int diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            // Corner arcs run clockwise from the top left, and CloseFigure joins the last arc to
            // the first.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
