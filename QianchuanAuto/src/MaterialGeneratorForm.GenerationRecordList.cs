/*
 * Builds and filters the list of past image-generation jobs on the material generator form, and
 * restores a chosen job's settings into the editor. Job rows that lack shop details are matched
 * against the loaded products by product Id, then by shop key, platform shop id and shop name, and
 * the blank shop fields are filled in. The shop filter combo box is rebuilt from job history plus
 * the current shops and then narrows the list that is rendered as cards. A card's button switches
 * the product grid to the job's product, and the returned result's request metadata can be written
 * back onto the current product and the style controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Fills only the blank shop fields of a job from a loaded product with the same Id; values
        /// already on the job are kept. The shop fields are tried in priority order: ShopKey, then
        /// PlatformShopId, then ShopName. If none matches, the method still guesses when every
        /// product row with that Id resolves to one shop, and it marks the job as inferred.
        /// Example: rows for P1 in shops "A" and "B" give two groups, so nothing is filled.
        /// </summary>
        private void EnrichLegacyGenerationJobShopContext(GenerationJobListItem job)
        {
            if (job == null || string.IsNullOrWhiteSpace(job.ProductId)) return;
            var productRows = products.Where(product => product != null &&
                string.Equals(product.Id ?? string.Empty, job.ProductId, StringComparison.OrdinalIgnoreCase)).ToList();
            // No product with this Id is loaded, so there is nothing to copy from and the job
            // stays as it is.
            if (productRows.Count == 0) return;
            MaterialProduct matched = null;
            if (!string.IsNullOrWhiteSpace(job.ShopKey))
                matched = productRows.FirstOrDefault(product => string.Equals(
                    product.ShopKey ?? string.Empty, job.ShopKey, StringComparison.OrdinalIgnoreCase));
            if (matched == null && !string.IsNullOrWhiteSpace(job.PlatformShopId))
                matched = productRows.FirstOrDefault(product => string.Equals(
                    product.PlatformShopId ?? string.Empty, job.PlatformShopId, StringComparison.OrdinalIgnoreCase));
            if (matched == null && !string.IsNullOrWhiteSpace(job.ShopName))
                matched = productRows.FirstOrDefault(product => string.Equals(
                    product.ShopName ?? string.Empty, job.ShopName, StringComparison.OrdinalIgnoreCase));
            // This fallback also runs when the job carries shop hints that matched nothing, which
            // differs from FindProductForGenerationContext. Rows whose context key is empty are
            // left out of the grouping, so one row for shop "A" plus one row with no shop data
            // still counts as a single shop.
            if (matched == null)
            {
                var distinctShops = productRows.GroupBy(MaterialProductShopContextKey,
                    StringComparer.OrdinalIgnoreCase).Where(group => !string.IsNullOrWhiteSpace(group.Key)).ToList();
                if (distinctShops.Count == 1)
                {
                    matched = distinctShops[0].FirstOrDefault();
                    // The flag makes GenerationJobShopLabel append its "historical match" suffix,
                    // so the card shows that the shop was guessed rather than recorded.
                    job.LegacyShopInferred = true;
                }
            }
            if (matched == null) return;
            if (string.IsNullOrWhiteSpace(job.ShopKey)) job.ShopKey = matched.ShopKey ?? string.Empty;
            if (string.IsNullOrWhiteSpace(job.PlatformShopId)) job.PlatformShopId = matched.PlatformShopId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(job.ShopName)) job.ShopName = matched.ShopName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(job.SessionSlot)) job.SessionSlot = matched.SessionSlot ?? string.Empty;
        }

        /// <summary>
        /// Builds a grouping key from the first non-blank shop identifier, in the same priority
        /// order used for matching. The prefix keeps the kinds apart: a ShopKey "S1" gives "key:S1"
        /// and a ShopName "S1" gives "name:S1", so the two never merge into one shop. An empty
        /// result means the product has no shop identity, and callers drop that group.
        /// </summary>
        private static string MaterialProductShopContextKey(MaterialProduct product)
        {
            if (product == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(product.ShopKey)) return "key:" + product.ShopKey.Trim();
            if (!string.IsNullOrWhiteSpace(product.PlatformShopId)) return "platform:" + product.PlatformShopId.Trim();
            if (!string.IsNullOrWhiteSpace(product.ShopName)) return "name:" + product.ShopName.Trim();
            return string.Empty;
        }

        /// <summary>
        /// Rebuilds the shop filter from shop names found in job history plus the current material
        /// shops. The earlier choice is kept if it still exists; otherwise the selection falls back
        /// to index 0, the all-shops entry.
        /// </summary>
        private void PopulateGenerationRecordShopFilter(IList<GenerationJobListItem> jobs)
        {
            if (generationRecordsShopFilterBox == null) return;
            var selected = (generationRecordsShopFilterBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(selected)) selected = "全部店铺";
            // Names are trimmed here. Distinct keeps the first spelling it sees, so when casing
            // differs the history spelling wins over the current-shop spelling, because the
            // history names are concatenated first.
            var historyShops = (jobs ?? new List<GenerationJobListItem>())
                .Where(job => job != null && !string.IsNullOrWhiteSpace(job.ShopName))
                .Select(job => job.ShopName.Trim());
            var shopNames = historyShops.Concat(CurrentMaterialShopNames())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // The flag stays raised while Items.Clear and the SelectedIndex assignment fire
            // selection changes. It is reset in finally, so an exception during the rebuild cannot
            // leave it set.
            generationRecordsUpdatingFilter = true;
            generationRecordsShopFilterBox.BeginUpdate();
            try
            {
                generationRecordsShopFilterBox.Items.Clear();
                generationRecordsShopFilterBox.Items.Add("全部店铺");
                foreach (var shop in shopNames) generationRecordsShopFilterBox.Items.Add(shop);
                // FindStringExact ignores case, so a saved choice of "shopa" still finds "ShopA".
                // A shop that has disappeared returns -1 and resets the filter to the all-shops
                // entry.
                int found = generationRecordsShopFilterBox.FindStringExact(selected);
                generationRecordsShopFilterBox.SelectedIndex = found >= 0 ? found : 0;
            }
            finally
            {
                generationRecordsShopFilterBox.EndUpdate();
                generationRecordsUpdatingFilter = false;
            }
        }

        /// <summary>
        /// Reads the combo's Text rather than its selected item. A missing box, a blank text or the
        /// all-shops entry returns every job unfiltered, including null entries. Otherwise only
        /// non-null jobs whose ShopName equals the text, ignoring case, are returned. The result is
        /// always a new list, even for a null input.
        /// </summary>
        private List<GenerationJobListItem> FilterGenerationRecordsBySelectedShop(
            IEnumerable<GenerationJobListItem> jobs)
        {
            var selected = generationRecordsShopFilterBox == null ? "全部店铺" :
                (generationRecordsShopFilterBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(selected) ||
                string.Equals(selected, "全部店铺", StringComparison.OrdinalIgnoreCase))
                return (jobs ?? Enumerable.Empty<GenerationJobListItem>()).ToList();
            return (jobs ?? Enumerable.Empty<GenerationJobListItem>())
                .Where(job => job != null && string.Equals(job.ShopName ?? string.Empty, selected,
                    StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Returns the entry's value as invariant-culture text, trimmed. A null dictionary, a
        /// missing key or a null value all give an empty string, so callers never receive null.
        /// </summary>
        private static string JobText(Dictionary<string, object> entry, string key)
        {
            object value;
            return entry != null && entry.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture).Trim() : string.Empty;
        }

        /// <summary>
        /// Parses with NumberStyles.Any, so "1,234" gives 1234 and "8.0" gives 8. A value such as
        /// "1.5", one that overflows int, or missing or blank text gives 0.
        /// </summary>
        private static int JobInt(Dictionary<string, object> entry, string key)
        {
            int value;
            return int.TryParse(JobText(entry, key), NumberStyles.Any,
                CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Replaces the list's children with one card per job, or with a single placeholder card
        /// when the list is null or empty. Layout is suspended while the controls are swapped and
        /// resumed in finally, which also runs on the empty-list return.
        /// </summary>
        private void RenderGenerationRecordList(IList<GenerationJobListItem> jobs)
        {
            if (generationRecordsListPanel == null) return;
            generationRecordsListPanel.SuspendLayout();
            try
            {
                ClearChildControlsWithImages(generationRecordsListPanel);
                if (jobs == null || jobs.Count == 0)
                {
                    // The placeholder shares the card tag, so later resize passes widen it too.
                    // Its initial width is the panel width minus 12, but never less than 600.
                    var empty = new CardPanel
                    {
                        Width = Math.Max(600, generationRecordsListPanel.ClientSize.Width - 12), Height = TemplateY(180),
                        BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = 8,
                        Shadow = false, Margin = new Padding(0, 0, 0, 10), Tag = "generation-record-card"
                    };
                    empty.Controls.Add(new Label
                    {
                        Text = "暂无生成任务\r\n完成一次千川素材生图后，任务状态和结果会自动保存在这里。",
                        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = AppTheme.Muted,
                        Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400)
                    });
                    generationRecordsListPanel.Controls.Add(empty);
                    // This return skips the ResizeGenerationRecordCards call below, so the
                    // placeholder keeps the width it was given at creation.
                    return;
                }
                foreach (var job in jobs) generationRecordsListPanel.Controls.Add(CreateGenerationRecordCard(job));
            }
            finally { generationRecordsListPanel.ResumeLayout(true); }
            // Runs after ResumeLayout so the final client width, including any vertical scrollbar,
            // is used to size the cards.
            ResizeGenerationRecordCards();
        }

        /// <summary>
        /// Builds one card in five columns: a thumbnail, the job description, status and progress,
        /// a results button and a folder button. The job currently shown in the editor is
        /// highlighted with the primary colour and a 2px border; all other cards get a 1px line
        /// border.
        /// </summary>
        private Control CreateGenerationRecordCard(GenerationJobListItem job)
        {
            var card = new CardPanel
            {
                Width = Math.Max(600, generationRecordsListPanel.ClientSize.Width - 12), Height = TemplateY(112),
                BackColor = AppTheme.Panel,
                BorderColor = string.Equals(job.JobId, displayedGenerationJobId, StringComparison.OrdinalIgnoreCase) ? AppTheme.Primary : AppTheme.Line,
                BorderWidth = string.Equals(job.JobId, displayedGenerationJobId, StringComparison.OrdinalIgnoreCase) ? 2f : 1f,
                Radius = 8, Shadow = false, Padding = new Padding(12, 8, 12, 8),
                Margin = new Padding(0, 0, 0, 10), Tag = "generation-record-card"
            };
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // Every column except the description column is a fixed width scaled by TemplateX. The
            // description column takes the remaining 100 percent, so the width a card gains when
            // resized goes to the text.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(78)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(220)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(116)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(116)));

            var preview = new PictureBox
            {
                Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = TemplatePreviewBackgroundColor(),
                Margin = new Padding(0, 0, 12, 0)
            };
            // A generated backplate is shown right away, sized for at least one image. When a
            // preview URL exists, the real thumbnail is queued to replace it, so a card is never
            // blank while the URL loads.
            preview.Image = CreateGeneratedBackplateBitmap(Math.Max(1, job.CompletedImageCount));
            if (!string.IsNullOrWhiteSpace(job.PreviewUrl)) QueueGeneratedThumbnailLoad(preview, job.PreviewUrl);
            row.Controls.Add(preview, 0, 0);

            var label = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Text,
                BackColor = AppTheme.Panel, Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400),
                AutoEllipsis = true,
                Text = GenerationJobShopLabel(job) + "  ·  " +
                    (string.IsNullOrWhiteSpace(job.ProductName) ? "未命名商品" : job.ProductName) + "\r\n" +
                    "商品ID：" + (string.IsNullOrWhiteSpace(job.ProductId) ? "-" : job.ProductId) + "  ·  任务：" + job.JobId + "\r\n" +
                    (string.IsNullOrWhiteSpace(job.MaterialStyle) ? "未记录风格" : job.MaterialStyle) + "  ·  " +
                    (string.IsNullOrWhiteSpace(job.AspectRatio) ? "-" : job.AspectRatio) + "  ·  " +
                    (string.IsNullOrWhiteSpace(job.ImageQuality) ? "-" : job.ImageQuality) + "\r\n" +
                    (string.IsNullOrWhiteSpace(job.UpdatedAt) ? job.CreatedAt : job.UpdatedAt)
            };
            row.Controls.Add(label, 1, 0);

            var progress = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = AppTheme.Panel,
                Padding = new Padding(12, 10, 12, 10), Margin = Padding.Empty
            };
            progress.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            progress.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            progress.Controls.Add(new Label
            {
                Text = GenerationJobStatusText(job) + "  " + job.CompletedImageCount.ToString(CultureInfo.InvariantCulture) + "/" +
                    Math.Max(1, job.RequestedImageCount).ToString(CultureInfo.InvariantCulture), Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft, ForeColor = GenerationJobStatusColor(job.Status),
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600), AutoEllipsis = true
            }, 0, 0);
            var jobProgress = new ProgressBar
            {
                Dock = DockStyle.Fill, Minimum = 0, Maximum = 100,
                Value = Math.Max(0, Math.Min(100, job.Progress)),
                Style = ProgressBarStyle.Continuous, Margin = new Padding(0, 6, 0, 6)
            };
            progress.Controls.Add(jobProgress, 0, 1);
            row.Controls.Add(progress, 2, 0);

            // The caption tells the user whether a click only shows the results or first switches
            // the product grid to another product or shop.
            var resultsButton = CreateMaterialActionButton(GenerationJobMatchesCurrentProduct(job) ? "查看结果" : "切换并查看", false);
            resultsButton.Margin = new Padding(8, 22, 8, 22);
            // The lambda captures this card's job. SelectGenerationRecordProduct does nothing when
            // no matching product is loaded, and the restore still runs with the job's Id and list
            // item.
            resultsButton.Click += delegate { SelectGenerationRecordProduct(FindProductForGenerationContext(job.ProductId, job.ShopKey, job.PlatformShopId, job.ShopName)); RestoreGenerationJobAsync(job.JobId, false, job); };
            row.Controls.Add(resultsButton, 3, 0);
            var folderButton = CreateMaterialActionButton("打开目录", false);
            folderButton.Margin = new Padding(8, 22, 8, 22);
            folderButton.Click += delegate { OpenGenerationJobFolder(job.JobId); };
            row.Controls.Add(folderButton, 4, 0);

            card.Controls.Add(row);
            return card;
        }

        /// <summary>
        /// Shows the shop name, with a suffix when EnrichLegacyGenerationJobShopContext guessed it.
        /// A job with no shop name gets a fixed "shop not identified" label instead.
        /// </summary>
        private static string GenerationJobShopLabel(GenerationJobListItem job)
        {
            if (job == null || string.IsNullOrWhiteSpace(job.ShopName))
                return "历史任务·店铺未识别";
            return job.ShopName + (job.LegacyShopInferred ? "（历史匹配）" : string.Empty);
        }

        /// <summary>
        /// The product Ids must match first. After that, the first shop identifier present on both
        /// the job and the current product decides the result. Example: the job has ShopKey "A" and
        /// the product's ShopKey is blank, so the method falls through and compares PlatformShopId.
        /// ShopName only has to be present on the job. A job with no shop data at all matches any
        /// product with the same Id.
        /// </summary>
        private bool GenerationJobMatchesCurrentProduct(GenerationJobListItem job)
        {
            if (job == null || currentProduct == null ||
                !string.Equals(job.ProductId ?? string.Empty, currentProduct.Id ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrWhiteSpace(job.ShopKey) && !string.IsNullOrWhiteSpace(currentProduct.ShopKey))
                return string.Equals(job.ShopKey, currentProduct.ShopKey, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(job.PlatformShopId) && !string.IsNullOrWhiteSpace(currentProduct.PlatformShopId))
                return string.Equals(job.PlatformShopId, currentProduct.PlatformShopId, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(job.ShopName))
                return string.Equals(job.ShopName, currentProduct.ShopName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            return true;
        }

        /// <summary>
        /// Maps a status code to display text. The credit-error check comes first, but only for
        /// "rejected" or "failed" compared with exact case. A "rejected" job without a credit error
        /// falls through and shows its raw status. Other known codes are compared ignoring case,
        /// and unknown codes are shown as they are.
        /// </summary>
        private static string GenerationJobStatusText(GenerationJobListItem job)
        {
            if (job == null) return "未知";
            if (!string.IsNullOrWhiteSpace(AiImageCreditError.Message(job.Error, null)) &&
                (job.Status == "rejected" || job.Status == "failed")) return "算力不足";
            if (string.Equals(job.Status, "queued", StringComparison.OrdinalIgnoreCase)) return "排队中";
            if (string.Equals(job.Status, "running", StringComparison.OrdinalIgnoreCase)) return "生成中";
            if (string.Equals(job.Status, "completed", StringComparison.OrdinalIgnoreCase)) return "已完成";
            if (string.Equals(job.Status, "partial", StringComparison.OrdinalIgnoreCase)) return "部分完成";
            if (string.Equals(job.Status, "failed", StringComparison.OrdinalIgnoreCase)) return "生成失败";
            if (string.Equals(job.Status, "interrupted", StringComparison.OrdinalIgnoreCase)) return "已中断";
            return string.IsNullOrWhiteSpace(job.Status) ? "未知" : job.Status;
        }

        /// <summary>
        /// Completed jobs use the accent colour, partial jobs amber, and failed or interrupted jobs
        /// red. Every other status, including queued, running, rejected and unknown ones, uses the
        /// primary colour.
        /// </summary>
        private static Color GenerationJobStatusColor(string status)
        {
            if (string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase)) return AppTheme.Accent;
            if (string.Equals(status, "partial", StringComparison.OrdinalIgnoreCase)) return Color.FromArgb(212, 132, 28);
            if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status, "interrupted", StringComparison.OrdinalIgnoreCase)) return Color.FromArgb(194, 63, 63);
            return AppTheme.Primary;
        }

        private void ResizeGenerationRecordCards()
        {
            if (generationRecordsListPanel == null) return;
            // Subtracts the panel padding, a vertical scrollbar's width and 4 more pixels so cards
            // fit without horizontal scrolling. Example: a client width of 900, horizontal padding
            // of 20 and a 17px scrollbar give 859. The floor of 600 applies on narrow panels.
            int width = Math.Max(600, generationRecordsListPanel.ClientSize.Width - generationRecordsListPanel.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
            // Only controls carrying the card tag are resized. That covers both the real job cards
            // and the empty-state placeholder.
            foreach (Control control in generationRecordsListPanel.Controls)
                if (Equals(control.Tag, "generation-record-card")) control.Width = width;
        }

        /// <summary>
        /// Uses the same match priority as EnrichLegacyGenerationJobShopContext. When any shop hint
        /// is supplied and none of them matches, it returns null instead of guessing. The
        /// single-shop fallback is used only when the job carries no shop data at all.
        /// </summary>
        private MaterialProduct FindProductForGenerationContext(string productId, string shopKey, string platformShopId, string shopName)
        {
            if (string.IsNullOrWhiteSpace(productId)) return null;
            var productRows = products.Where(product => product != null &&
                string.Equals(product.Id ?? string.Empty, productId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (productRows.Count == 0) return null;
            MaterialProduct matched = null;
            if (!string.IsNullOrWhiteSpace(shopKey)) matched = productRows.FirstOrDefault(product => string.Equals(product.ShopKey ?? string.Empty, shopKey, StringComparison.OrdinalIgnoreCase));
            if (matched == null && !string.IsNullOrWhiteSpace(platformShopId)) matched = productRows.FirstOrDefault(product => string.Equals(product.PlatformShopId ?? string.Empty, platformShopId, StringComparison.OrdinalIgnoreCase));
            if (matched == null && !string.IsNullOrWhiteSpace(shopName)) matched = productRows.FirstOrDefault(product => string.Equals(product.ShopName ?? string.Empty, shopName, StringComparison.OrdinalIgnoreCase));
            if (matched != null) return matched;
            if (!string.IsNullOrWhiteSpace(shopKey) || !string.IsNullOrWhiteSpace(platformShopId) || !string.IsNullOrWhiteSpace(shopName)) return null;
            var distinctShops = productRows.GroupBy(MaterialProductShopContextKey, StringComparer.OrdinalIgnoreCase)
                .Where(group => !string.IsNullOrWhiteSpace(group.Key)).ToList();
            return distinctShops.Count == 1 ? distinctShops[0].FirstOrDefault() : null;
        }

        /// <summary>
        /// Switches the product grid to the given product. The shop filter, status filter and page
        /// are set first, then the grid is refreshed, and only then is the product selected by Id,
        /// so the rebuilt grid is the one searched for the product's row.
        /// </summary>
        private void SelectGenerationRecordProduct(MaterialProduct product)
        {
            if (product == null) return;
            // The restore version counter is increased before any control changes, so its value
            // differs from the one held before the switch.
            materialGenerationRestoreVersion++;
            if (templateShopFilterBox != null && !string.IsNullOrWhiteSpace(product.ShopName))
            {
                int shopIndex = templateShopFilterBox.FindStringExact(product.ShopName);
                if (shopIndex >= 0 && templateShopFilterBox.SelectedIndex != shopIndex)
                {
                    // The shop-options flag is raised only around the index change and always
                    // reset in finally. The index is changed only when the shop exists in the list
                    // and is not already selected.
                    materialUpdatingShopOptions = true;
                    try { templateShopFilterBox.SelectedIndex = shopIndex; }
                    finally { materialUpdatingShopOptions = false; }
                }
            }
            productStatusFilter = NormalizeStatus(product.Status);
            // Resetting to the first page keeps an earlier page index from pointing past the rows
            // that remain under the new filter.
            productPageIndex = 0;
            UpdateTemplateShopStatus();
            RefreshProductGrid();
            SelectProductById(product.Id);
        }

        /// <summary>
        /// Copies the generation settings in a job result back into the editor. The image count,
        /// aspect ratio, quality and style are applied even when no product is current. The rest
        /// parses the raw JSON's "request" object and writes the profile, creative plan, visual
        /// system and style lock onto the current product.
        /// </summary>
        private void ApplyGenerationRequestMetadata(QianchuanImageGenerationResult result)
        {
            if (result == null) return;
            if (result.RequestedImageCount > 0 && imageCountBox != null)
                imageCountBox.Value = Math.Max((int)imageCountBox.Minimum, Math.Min((int)imageCountBox.Maximum, result.RequestedImageCount));
            if (!string.IsNullOrWhiteSpace(result.AspectRatio)) selectedAspectRatio = result.AspectRatio;
            if (!string.IsNullOrWhiteSpace(result.ImageQuality)) selectedImageQuality = result.ImageQuality;
            if (!string.IsNullOrWhiteSpace(result.MaterialStyle)) selectedMaterialStyle = result.MaterialStyle;
            if (currentProduct == null || string.IsNullOrWhiteSpace(result.RawJson)) return;
            try
            {
                var serializer = new JavaScriptSerializer();
                // JavaScriptSerializer returns JSON objects as Dictionary<string, object> and
                // arrays as object[]. The casts below depend on those shapes and yield null for
                // anything else.
                var payload = serializer.DeserializeObject(result.RawJson) as Dictionary<string, object>;
                object requestValue;
                var request = payload != null && payload.TryGetValue("request", out requestValue)
                    ? requestValue as Dictionary<string, object> : null;
                if (request == null) return;
                object value;
                if (request.TryGetValue("product_profile", out value) && value != null)
                    currentProduct.ProductProfileJson = serializer.Serialize(value);
                if (request.TryGetValue("creative_briefs", out value) && value != null)
                {
                    currentProduct.CreativePlanJson = serializer.Serialize(value);
                    // Only the first brief's visual_system is kept. Its fingerprint is recomputed
                    // from the re-serialized JSON, so it is derived from this copy of the text.
                    var briefs = value as object[];
                    var firstBrief = briefs != null && briefs.Length > 0 ? briefs[0] as Dictionary<string, object> : null;
                    object visualSystem;
                    if (firstBrief != null && firstBrief.TryGetValue("visual_system", out visualSystem) && visualSystem != null)
                    {
                        currentProduct.GeneratedVisualSystemJson = serializer.Serialize(visualSystem);
                        currentProduct.VisualSystemFingerprint = ComputeVisualSystemFingerprint(currentProduct.GeneratedVisualSystemJson);
                    }
                }
                // A style lock from the request is applied only outside smart-planning mode. In
                // smart-planning mode the block below clears the style id, name and lock and sets
                // the dynamic AI style source instead.
                if (!IsSmartPlanningMode(currentProduct) && request.TryGetValue("style_lock", out value) && value != null)
                {
                    selectedStyleLockJson = serializer.Serialize(value);
                    currentProduct.StyleLockJson = selectedStyleLockJson;
                }
                if (IsSmartPlanningMode(currentProduct))
                {
                    currentProduct.StyleSource = DynamicAiStyleSource;
                    currentProduct.SelectedStyleId = string.Empty;
                    currentProduct.SelectedStyleName = string.Empty;
                    currentProduct.StyleLockJson = string.Empty;
                }
                else currentProduct.SelectedStyleName = string.IsNullOrWhiteSpace(result.MaterialStyle) ? currentProduct.SelectedStyleName : result.MaterialStyle;
                // The plan signature is recomputed after the product fields above have changed,
                // and the style selection is then synced from the product before the assistant,
                // workflow and summary are redrawn.
                currentProduct.CreativePlanSignature = CurrentCreativePlanSignature();
                SyncSelectedStyleFromProduct();
                materialStyleSelectionVisible = false;
                materialInlineError = string.Empty;
                RenderAiAssistant();
                RefreshMaterialWorkflow();
                UpdateTemplateSummary();
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:110370 MaterialGeneratorForm.ApplyGenerationRequestMetadata", null); }
        }

        /// <summary>
        /// The folder lookup and opening are handled by MaterialHistoryActions. The form passes
        /// itself along with the job Id.
        /// </summary>
        private void OpenGenerationJobFolder(string jobId)
        {
            MaterialHistoryActions.OpenFolder(this, jobId);
        }
    }
}
