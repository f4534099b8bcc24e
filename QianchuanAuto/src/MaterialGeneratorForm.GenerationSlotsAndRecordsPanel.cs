using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        private void ApplyGenerationJobProgress(QianchuanImageGenerationResult result)
        {
            if (result == null)
            {
                return;
            }

            // A different job id means the view is switching jobs, so every slot, failure and
            // cached thumbnail from the previous job is dropped before merging. Null and empty ids
            // compare equal here.
            if (!string.Equals(displayedGenerationJobId ?? string.Empty, result.JobId ?? string.Empty, StringComparison.Ordinal))
            {
                generatedAssets.Clear();
                failedGenerationSlots.Clear();
                failedGenerationDetails.Clear();
                ClearGeneratedThumbnailCache();
            }
            displayedGenerationJobId = result.JobId;
            if (!string.IsNullOrWhiteSpace(result.ShopKey))
            {
                displayedGenerationShopKey = result.ShopKey;
            }
            if (!string.IsNullOrWhiteSpace(result.ProductId))
            {
                displayedGenerationProductId = result.ProductId;
            }

            // Falls back to the form's current count when the result carries none, and never goes
            // below 1, so the slot loop and the gallery always have at least one card. Example:
            // RequestedImageCount 0 and a current count of 4 give 4 slots.
            int requestedCount = Math.Max(1, result.RequestedImageCount > 0
                ? result.RequestedImageCount
                : CurrentRequestedImageCount());
            // Only main PNG assets with a positive slot are merged. Slot 0 or negative would never
            // match a card, since cards are numbered from 1.
            foreach (QianchuanGeneratedAsset asset in result.Assets
                .Where(item => item != null && string.Equals(item.Type, "main_image_png", StringComparison.OrdinalIgnoreCase)
                    && item.Slot > 0)
                .OrderBy(item => item.Slot))
            {
                // Assets are merged by slot, not appended, so repeated polls of the same job
                // update a card in place instead of duplicating it.
                GeneratedAssetItem existing = generatedAssets.FirstOrDefault(item => item.Slot == asset.Slot);
                if (existing == null)
                {
                    existing = new GeneratedAssetItem { Slot = asset.Slot };
                    generatedAssets.Add(existing);
                }
                existing.Url = asset.Url;
                // A blank score is shown as "-" so the card never renders an empty score.
                existing.Score = string.IsNullOrWhiteSpace(asset.Score) ? "-" : asset.Score;
                existing.LocalPath = ResolveLocalFileFromUrl(asset.Url);
                existing.AngleLabel = asset.AngleLabel;
                existing.QualityStatus = asset.QualityStatus;
                existing.ReviewRequired = asset.ReviewRequired;
                existing.RetryCount = asset.RetryCount;
                existing.SafetyRejected = asset.SafetyRejected;
                existing.RiskHint = asset.RiskHint;
                existing.GenerationRoute = asset.GenerationRoute;
                existing.UpstreamSafetyStage = asset.UpstreamSafetyStage;
                existing.UpstreamSafetyCategory = asset.UpstreamSafetyCategory;
                existing.QualityIssues.Clear();
                // Issues are replaced, not accumulated, so a later poll that clears a quality
                // issue also clears it on screen.
                existing.QualityIssues.AddRange(asset.QualityIssues ?? new List<string>());
            }
            // Failures are rebuilt from each result rather than merged, so a slot that was retried
            // and succeeded stops counting as failed.
            failedGenerationSlots.Clear();
            failedGenerationDetails.Clear();
            foreach (QianchuanFailedSlot failure in result.FailedSlots.Where(item => item != null && item.Slot > 0))
            {
                failedGenerationSlots.Add(failure.Slot);
                failedGenerationDetails[failure.Slot] = failure;
            }
            bool terminal = IsGenerationJobTerminal(result.Status);
            if (terminal)
            {
                // Once the job is terminal, every requested slot without an asset counts as
                // failed, even if the service never listed it. A detail the service sent for that
                // slot is kept; otherwise the credit error message is used, or a generic one.
                for (int slot = 1; slot <= requestedCount; slot++)
                {
                    if (!generatedAssets.Any(item => item.Slot == slot))
                    {
                        failedGenerationSlots.Add(slot);
                        if (!failedGenerationDetails.ContainsKey(slot))
                        {
                            failedGenerationDetails[slot] = new QianchuanFailedSlot
                            {
                                Slot = slot,
                                Error = string.IsNullOrWhiteSpace(AiImageCreditError.Message(result.Error))
                                    ? "该槽位未返回有效生成图。"
                                    : AiImageCreditError.Message(result.Error)
                            };
                        }
                    }
                }
            }
            downloadPackUrl = result.DownloadUrl;
            if (downloadPackButton != null)
            {
                // The pack download is offered only while the latest result carries a non-blank
                // URL.
                downloadPackButton.Enabled = !string.IsNullOrWhiteSpace(downloadPackUrl);
            }

            // This flag must be set before the slot render and button refresh below, which read
            // the in-progress state.
            materialImageGenerationInProgress = !terminal;
            RenderGenerationJobSlots(requestedCount, result.Status, result.Progress);
            UpdateGenerateButtonEnabledState();
            RefreshMaterialWorkflow();
            // While running, the job id is kept for polling, and the records button shows one job
            // in progress. The status bar progress is held at 1 or more so an active job never
            // looks idle.
            if (!terminal)
            {
                activeGenerationJobId = result.JobId;
                UpdateGenerationRecordsButton(1);
                SetStatus("后台6路并行生成中：" + generatedAssets.Count.ToString(CultureInfo.InvariantCulture) + "/" + requestedCount.ToString(CultureInfo.InvariantCulture), Math.Max(1, result.Progress));
                return;
            }

            // Terminal results clear the active id and stop polling, so later poll callbacks for
            // this job do nothing new.
            activeGenerationJobId = string.Empty;
            StopGenerationJobPolling();
            UpdateGenerationRecordsButton(0);
            if (string.Equals(result.Status, "completed", StringComparison.OrdinalIgnoreCase))
            {
                materialInlineError = string.Empty;
                SetStatus(string.IsNullOrWhiteSpace(result.Notice) ? "生成完成，记录已自动保存。" : result.Notice, 100);
            }
            else if (string.Equals(result.Status, "partial", StringComparison.OrdinalIgnoreCase))
            {
                materialInlineError = string.IsNullOrWhiteSpace(result.Warning)
                    ? "部分图片生成失败，已保留成功结果，可对失败图片单张重试。"
                    : result.Warning;
                SetStatus("通过 " + result.PassedCount.ToString(CultureInfo.InvariantCulture) +
                          "/" + requestedCount.ToString(CultureInfo.InvariantCulture) +
                          "、需要复核 " + result.ReviewCount.ToString(CultureInfo.InvariantCulture) +
                          "、失败 " + result.FailedCount.ToString(CultureInfo.InvariantCulture), 100);
            }
            else
            {
                // For failed or cancelled jobs, a recognised credit error replaces the raw service
                // error in both the inline error and the status bar.
                materialInlineError = string.IsNullOrWhiteSpace(result.Error)
                    ? "后台生成任务未完成，已保留成功图片。"
                    : result.Error;
                string creditError = AiImageCreditError.Message(result.Error);
                if (!string.IsNullOrWhiteSpace(creditError))
                {
                    materialInlineError = creditError;
                }
                SetStatus(string.IsNullOrWhiteSpace(creditError) ? "任务未完成，成功结果已保留。" : creditError, Math.Max(0, result.Progress));
            }

            // Style usage is recorded only for batches that produced output ("completed" or
            // "partial"). The product is looked up by the result's id and falls back to the
            // current product if it is not in the list.
            if (string.Equals(result.Status, "completed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(result.Status, "partial", StringComparison.OrdinalIgnoreCase))
            {
                MaterialProduct completedProduct = products.FirstOrDefault(item =>
                        string.Equals(item.Id, result.ProductId, StringComparison.OrdinalIgnoreCase))
                    ?? currentProduct;
                ApplyStyleUsagePolicyAfterCompletedBatch(completedProduct, result.JobId);
            }
            if (materialAssistantPanel != null)
            {
                RenderAiAssistant();
            }
        }

        private void RenderGenerationJobSlots(int requestedCount, string status, int progress)
        {
            MaterialHistoryActions.QueueGeneratedOriginals(this);
            if (galleryPanel == null)
            {
                return;
            }
            // Clamped again because this method can also be called directly with 0 or a negative
            // count.
            requestedCount = Math.Max(1, requestedCount);
            bool terminal = IsGenerationJobTerminal(status);
            List<string> titles = CurrentCreativePlanTitles(requestedCount);
            // Review-required assets count only under review, so passed + review + failed add up
            // to at most the requested count.
            int generatedCount = generatedAssets.Count(asset => !asset.ReviewRequired);
            int reviewCount = generatedAssets.Count(asset => asset.ReviewRequired);
            string progressText = terminal
                ? "通过 " + generatedCount.ToString(CultureInfo.InvariantCulture) + "/" + requestedCount.ToString(CultureInfo.InvariantCulture) + " · 需复核 " + reviewCount.ToString(CultureInfo.InvariantCulture) + " · 失败 " + failedGenerationSlots.Count.ToString(CultureInfo.InvariantCulture)
                : "正在生成 " + generatedAssets.Count.ToString(CultureInfo.InvariantCulture) + "/" + requestedCount.ToString(CultureInfo.InvariantCulture) + "  ·  " + Math.Max(1, Math.Min(99, progress)).ToString(CultureInfo.InvariantCulture) + "%";
            if (galleryProgressLabel != null
                && !string.Equals(galleryProgressLabel.Text, progressText, StringComparison.Ordinal))
            {
                galleryProgressLabel.Text = progressText;
            }

            // The layout can be reused only for the same job id and slot count, and only if the
            // panel still holds exactly one card per slot. Anything else rebuilds every card.
            string layoutKey = (displayedGenerationJobId ?? string.Empty) + "|" + requestedCount.ToString(CultureInfo.InvariantCulture);
            bool layoutReady = string.Equals(renderedGenerationLayoutKey, layoutKey, StringComparison.Ordinal)
                && galleryPanel.Controls.Count == requestedCount;
            if (layoutReady)
            {
                // A card may have been removed or renamed by other gallery code, so each slot's
                // card is checked by name before reuse.
                for (int slot = 1; slot <= requestedCount; slot++)
                {
                    if (FindGenerationSlotCard(slot) == null)
                    {
                        layoutReady = false;
                        break;
                    }
                }
            }

            // Layout is suspended while cards are added or swapped so the panel lays out once.
            // ResumeLayout(false) skips an immediate layout pass, and ResizeTemplateGalleryCards
            // runs after it.
            galleryPanel.SuspendLayout();
            try
            {
                if (!layoutReady)
                {
                    ClearGalleryPanel();
                    for (int slot = 1; slot <= requestedCount; slot++)
                    {
                        CreateGenerationSlotCard(slot, titles, terminal);
                        // The state string is stored per slot so later polls redraw only the cards
                        // whose state has changed.
                        renderedGenerationSlotStates[slot] = BuildGenerationSlotState(slot, titles, terminal);
                    }
                    renderedGenerationLayoutKey = layoutKey;
                }
                else
                {
                    for (int slot = 1; slot <= requestedCount; slot++)
                    {
                        string nextState = BuildGenerationSlotState(slot, titles, terminal);
                        string previousState;
                        // A slot with no stored state, or with a different one, gets a new card.
                        // Unchanged slots keep their control, which avoids flicker and reloading
                        // images.
                        if (!renderedGenerationSlotStates.TryGetValue(slot, out previousState)
                            || !string.Equals(previousState, nextState, StringComparison.Ordinal))
                        {
                            ReplaceGenerationSlotCard(slot, titles, terminal);
                            renderedGenerationSlotStates[slot] = nextState;
                        }
                    }
                }
            }
            finally
            {
                galleryPanel.ResumeLayout(false);
            }
            // The signature includes the terminal/active flag and per-slot status. It leaves out
            // failure error text, which the per-slot state does include.
            renderedGenerationSlotSignature = BuildGenerationSlotSignature(requestedCount, terminal, titles);
            ResizeTemplateGalleryCards();
        }

        private static string GenerationSlotCardName(int slot)
        {
            return "material-generation-slot-" + slot.ToString(CultureInfo.InvariantCulture);
        }

        private Control FindGenerationSlotCard(int slot)
        {
            if (galleryPanel == null)
            {
                return null;
            }
            // Only direct children are searched. Cards are found by the name from
            // GenerationSlotCardName, so both must keep using the same format.
            Control[] matches = galleryPanel.Controls.Find(GenerationSlotCardName(slot), false);
            return matches != null && matches.Length > 0 ? matches[0] : null;
        }

        private string BuildGenerationSlotState(int slot, IList<string> titles, bool terminal)
        {
            // Titles may be shorter than the slot count. Slots past the end get an empty title
            // instead of an index error.
            string title = titles != null && slot - 1 < titles.Count ? titles[slot - 1] : string.Empty;
            GeneratedAssetItem asset = generatedAssets.FirstOrDefault(item => item.Slot == slot);
            if (asset != null)
            {
                return "asset|" + (asset.Url ?? string.Empty) + "|" + (asset.Score ?? string.Empty) + "|" +
                       (asset.ReviewRequired ? "review" : "passed") + "|" +
                       string.Join("；", asset.QualityIssues ?? new List<string>()) + "|" +
                       (asset.SafetyRejected ? "safety-rejected" : asset.GenerationRoute ?? string.Empty) + "|" +
                       title;
            }
            // Failure text is part of the state, so a changed error message alone redraws the
            // card.
            if (terminal && failedGenerationSlots.Contains(slot))
            {
                QianchuanFailedSlot failure;
                failedGenerationDetails.TryGetValue(slot, out failure);
                return "failed|" + (failure != null ? failure.Error ?? string.Empty : string.Empty) + "|" + title;
            }
            // Before the job is terminal, a slot without an asset is always "generating", even if
            // a failure has been reported for it.
            return (terminal ? "pending|" : "generating|") + title;
        }

        private CardPanel CreateGenerationSlotCard(int slot, IList<string> titles, bool terminal)
        {
            GeneratedAssetItem asset = generatedAssets.FirstOrDefault(item => item.Slot == slot);
            if (asset != null)
            {
                return AddAssetCard(slot, asset.Url, asset.Score);
            }
            string status = "生成中...";
            if (terminal)
            {
                QianchuanFailedSlot failure;
                failedGenerationDetails.TryGetValue(slot, out failure);
                // Safety rejection takes priority over any error text. An empty error falls back
                // to a generic failure. Slots that are terminal but not failed show as still to be
                // generated.
                status = failedGenerationSlots.Contains(slot)
                    ? failure != null && failure.SafetyRejected
                        ? "gpt-image-2 上游安全审核未通过"
                        : failure != null && !string.IsNullOrWhiteSpace(failure.Error)
                            ? failure.Error
                            : "生成失败"
                    : "待生成";
            }
            string title = titles != null && slot - 1 < titles.Count ? titles[slot - 1] : string.Empty;
            return AddTemplateGalleryPreviewCard(slot, title, "-", false, status);
        }

        private void ReplaceGenerationSlotCard(int slot, IList<string> titles, bool terminal)
        {
            Control previous = FindGenerationSlotCard(slot);
            // A new card is appended at the end by the Add helpers, so it is moved to the old
            // card's index. With no old card, slot-1 is used, clamped to the valid range.
            int index = previous == null ? Math.Max(0, slot - 1) : galleryPanel.Controls.GetChildIndex(previous);
            CardPanel replacement = CreateGenerationSlotCard(slot, titles, terminal);
            if (replacement == null)
            {
                return;
            }
            galleryPanel.Controls.SetChildIndex(replacement, Math.Min(index, Math.Max(0, galleryPanel.Controls.Count - 1)));
            if (previous == null)
            {
                return;
            }
            // The old card is removed and disposed only after the replacement is in place. Its
            // images are disposed first so their memory is released.
            galleryPanel.Controls.Remove(previous);
            DisposePictureImages(previous);
            previous.Dispose();
        }

        private string BuildGenerationSlotSignature(int requestedCount, bool terminal, IList<string> titles)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(displayedGenerationJobId ?? string.Empty).Append('|')
                .Append(requestedCount.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(terminal ? "terminal" : "active");
            for (int slot = 1; slot <= requestedCount; slot++)
            {
                builder.Append('|').Append(slot.ToString(CultureInfo.InvariantCulture)).Append(':');
                GeneratedAssetItem asset = generatedAssets.FirstOrDefault(item => item.Slot == slot);
                if (asset != null)
                {
                    builder.Append("asset:").Append(asset.Url ?? string.Empty)
                        .Append(':').Append(asset.Score ?? string.Empty)
                        .Append(':').Append(asset.ReviewRequired ? "review" : "passed")
                        .Append(':').Append(string.Join("；", asset.QualityIssues ?? new List<string>()));
                }
                else if (terminal && failedGenerationSlots.Contains(slot))
                {
                    builder.Append("failed");
                }
                else
                {
                    builder.Append(terminal ? "pending" : "generating");
                }
                builder.Append(':');
                if (titles != null && slot - 1 < titles.Count)
                {
                    builder.Append(titles[slot - 1] ?? string.Empty);
                }
            }
            return builder.ToString();
        }

        private void UpdateGenerationRecordsButton(int activeCount, int totalCount = -1)
        {
            // Counts are clamped at 0. A total of -1 (the default) leaves the stored total
            // unchanged, so callers can update only the active count.
            generationRecordActiveCount = Math.Max(0, activeCount);
            if (totalCount >= 0)
            {
                generationRecordTotalCount = Math.Max(0, totalCount);
            }
            if (generationRecordsButton == null)
            {
                return;
            }
            // An active count takes priority over the total. Example: 2 active shows "• 2生成中"; 0
            // active with 15 total shows "15".
            generationRecordsButton.Text = generationRecordActiveCount > 0
                ? "生成记录  • " + generationRecordActiveCount.ToString(CultureInfo.InvariantCulture) + "生成中"
                : generationRecordTotalCount > 0
                    ? "生成记录  " + generationRecordTotalCount.ToString(CultureInfo.InvariantCulture)
                    : "生成记录";
            generationRecordsButton.ForeColor = AppTheme.Primary;
            generationRecordsButton.Invalidate();
        }

#if false // duplicate: the copy in Material.Generation.Panel.cs is built (it also shows the native panel when the web page is missing)
        private async Task ShowGenerationRecordsPanelAsync()
        {
            if (aiService == null)
            {
                MessageBox.Show("当前未登录 AI 服务。请先登录千川模式。", "生成记录",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The panel cannot be built before the generate tab page exists. In that case opening
            // does nothing.
            EnsureGenerationRecordsPanel();
            if (generationRecordsPanel == null)
            {
                return;
            }
            MaterialHistoryActions.OpenRecords(this);
            await RefreshGenerationRecordsPanelAsync();
        }
#endif

        private void EnsureGenerationRecordsPanel()
        {
            // The panel is built once. Later calls only reuse it.
            if (generationRecordsPanel != null || materialGenerateTabPage == null)
            {
                return;
            }
            generationRecordsPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Bg,
                Padding = new Padding(10),
                Visible = false
            };

            TableLayoutPanel shell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Bg,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(72)));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            CardPanel header = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 8,
                Shadow = false,
                Padding = new Padding(18, 8, 12, 8),
                Margin = new Padding(0, 0, 0, 10)
            };
            TableLayoutPanel headerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(170)));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(170)));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(112)));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(180)));
            headerLayout.Controls.Add(new Label
            {
                Text = "生成记录",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = MaterialFont(12, FontStyle.Bold)
            }, 0, 0);
            generationRecordsHeaderStatusLabel = new Label
            {
                Text = "记录保存在本地，可跨页面和软件重启恢复",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 400),
                AutoEllipsis = true
            };
            headerLayout.Controls.Add(generationRecordsHeaderStatusLabel, 1, 0);
            generationRecordsShopFilterBox = new UploadTargetComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500),
                Margin = new Padding(6),
                IntegralHeight = false,
                MaxDropDownItems = 10
            };
            // Each change of shop filter starts a fresh load. Overlapping loads are not cancelled,
            // so whichever finishes last fills the list.
            generationRecordsShopFilterBox.SelectedIndexChanged += async (sender, e) =>
            {
                await RefreshGenerationRecordsPanelAsync();
            };
            headerLayout.Controls.Add(generationRecordsShopFilterBox, 2, 0);
            Button refreshButton = CreateMaterialActionButton("刷新", false);
            refreshButton.Margin = new Padding(6);
            refreshButton.Click += async (sender, e) => await RefreshGenerationRecordsPanelAsync();
            headerLayout.Controls.Add(refreshButton, 3, 0);
            Button closeButton = CreateMaterialActionButton("返回素材生成", false);
            closeButton.Margin = new Padding(6);
            closeButton.Click += (sender, e) => HideGenerationRecordsPanel();
            headerLayout.Controls.Add(closeButton, 4, 0);
            header.Controls.Add(headerLayout);

            generationRecordsListPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = AppTheme.Bg,
                Padding = new Padding(0, 2, 4, 8),
                Margin = Padding.Empty
            };
            generationRecordsListPanel.Resize += (sender, e) => ResizeGenerationRecordCards();

            shell.Controls.Add(header, 0, 0);
            shell.Controls.Add(generationRecordsListPanel, 0, 1);
            generationRecordsPanel.Controls.Add(shell);
            materialGenerateTabPage.Controls.Add(generationRecordsPanel);
            MaterialHistoryActions.StyleFilter(this);
        }

        private void HideGenerationRecordsPanel()
        {
            MaterialHistoryActions.CloseRecords(this);
            if (generationRecordsPanel != null)
            {
                generationRecordsPanel.Visible = false;
            }
        }

        private async Task RefreshGenerationRecordsPanelAsync()
        {
            EnsureGenerationRecordsPanel();
            if (generationRecordsPanel == null || generationRecordsListPanel == null)
            {
                return;
            }
            generationRecordsListPanel.SuspendLayout();
            try
            {
                ClearChildControlsWithImages(generationRecordsListPanel);
                generationRecordsListPanel.Controls.Add(CreateHistoryLoadingCard("正在加载生成记录..."));
            }
            finally
            {
                generationRecordsListPanel.ResumeLayout(true);
            }
            generationRecordsHeaderStatusLabel.Text = "正在加载生成记录...";
            try
            {
                string filter = GenerationRecordShopFilter();
                Button refreshButton = generationRecordsPanel.Controls.Find("generationRecordsRefresh", true).FirstOrDefault() as Button;
                // Fetches page 1 with 4 items for the chosen shop filter. The call is not
                // cancellable.
                MaterialHistoryPageResult sharedResult = await aiService.FetchMaterialGenerationHistoryAsync(
                    CurrentLoginSession(), filter, 1, 4, false, true, CancellationToken.None);
                List<GenerationJobListItem> jobs = new List<GenerationJobListItem>();
                // Without a session, the totals are 0 and no items are shown. The active count is
                // trusted only when the service reports real-time status.
                int totalCount = sharedResult.HasSession ? sharedResult.TotalCount : 0;
                int activeCount = sharedResult.HasRealtimeStatus ? sharedResult.ActiveCount : 0;
                if (sharedResult.HasSession)
                {
                    jobs.AddRange(sharedResult.Items.Select(item => new GenerationJobListItem
                    {
                        JobId = item.JobId,
                        Status = item.Status,
                        ProductId = item.ProductId,
                        ProductName = item.ProductName,
                        ShopKey = item.ShopKey,
                        PlatformShopId = item.PlatformShopId,
                        ShopName = item.ShopName,
                        SessionSlot = item.SessionSlot,
                        MaterialStyle = item.MaterialStyle,
                        AspectRatio = item.AspectRatio,
                        ImageQuality = item.ImageQuality,
                        CreatedAt = item.CreatedAt,
                        UpdatedAt = item.UpdatedAt,
                        Error = item.Error,
                        PreviewUrl = item.PreviewUrl,
                        Progress = item.Progress,
                        RequestedImageCount = item.RequestedImageCount,
                        CompletedImageCount = item.CompletedImageCount
                    }));
                }
                // The loading card is cleared only after the fetch succeeds. A failure goes to the
                // catch, which clears the list and shows an error card with a retry hint.
                ClearMaterialCardsFromPanel(generationRecordsListPanel);
                UpdateGenerationRecordsButton(activeCount, totalCount);
                if (refreshButton != null)
                {
                    refreshButton.Text = "刷新";
                }
                if (jobs.Count == 0)
                {
                    generationRecordsHeaderStatusLabel.Text = "暂无生成记录";
                    generationRecordsListPanel.Controls.Add(CreateHistoryEmptyCard(
                        "暂无图片生成记录", "生成完成后会自动保存到这里，可再次查看成品和提示词。"));
                    return;
                }
                generationRecordsHeaderStatusLabel.Text = "正在生成 " + activeCount.ToString(CultureInfo.InvariantCulture) + " 个 · 已生成 " + totalCount.ToString(CultureInfo.InvariantCulture) + " 条";
                foreach (GenerationJobListItem job in jobs)
                {
                    generationRecordsListPanel.Controls.Add(CreateGenerationRecordCard(job));
                }
                ResizeGenerationRecordCards();
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:109625 MaterialGeneratorForm.RefreshGenerationRecordsPanelAsync");
                ClearMaterialCardsFromPanel(generationRecordsListPanel);
                generationRecordsHeaderStatusLabel.Text = "加载失败";
                generationRecordsListPanel.Controls.Add(CreateHistoryErrorCard("生成记录加载失败", "请点击“刷新”重试。失败原因：" + ex.Message));
            }
        }

        private string GenerationRecordShopFilter()
        {
            // Defaults to "all" before the filter box exists.
            return generationRecordsShopFilterBox == null ? "all" : HistoryShopFilterKey(generationRecordsShopFilterBox);
        }

        private List<GenerationJobListItem> ParseGenerationJobList(string json)
        {
            List<GenerationJobListItem> jobs = new List<GenerationJobListItem>();
            try
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // A null input parses as an empty object. Malformed JSON is logged, and whatever
                // jobs were parsed before the error are returned.
                object root = serializer.DeserializeObject(json ?? "{}");
                var rootMap = root as Dictionary<string, object>;
                object jobsObject;
                object[] jobItems = rootMap != null && rootMap.TryGetValue("jobs", out jobsObject) ? jobsObject as object[] : null;
                foreach (object item in jobItems ?? new object[0])
                {
                    var map = item as Dictionary<string, object>;
                    // Entries that are not JSON objects are skipped.
                    if (map == null) continue;
                    jobs.Add(new GenerationJobListItem
                    {
                        JobId = JobText(map, "job_id"),
                        Status = JobText(map, "status"),
                        ProductId = JobText(map, "product_id"),
                        ProductName = JobText(map, "product_name"),
                        ShopKey = JobText(map, "shop_key"),
                        PlatformShopId = JobText(map, "platform_shop_id"),
                        ShopName = JobText(map, "shop_name"),
                        SessionSlot = JobText(map, "session_slot"),
                        MaterialStyle = JobText(map, "material_style"),
                        AspectRatio = JobText(map, "aspect_ratio"),
                        ImageQuality = JobText(map, "image_quality"),
                        CreatedAt = JobText(map, "created_at"),
                        UpdatedAt = JobText(map, "updated_at"),
                        Error = JobText(map, "error"),
                        PreviewUrl = aiService.ToAbsoluteUrl(JobText(map, "preview_url")),
                        Progress = JobInt(map, "progress"),
                        RequestedImageCount = JobInt(map, "requested_image_count"),
                        CompletedImageCount = JobInt(map, "image_count")
                    });
                }
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:109895 MaterialGeneratorForm.ParseGenerationJobList");
            }
            return jobs;
        }
    }
}
