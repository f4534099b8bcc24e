using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using Cursors = System.Windows.Forms.Cursors;
using Screen = System.Windows.Forms.Screen;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        private Control BuildTemplateCenterPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                BackColor = AppTheme.Bg,
                Padding = new Padding(0)
            };

            bool compactHeight = UseCompactTemplateHeight();
            bool compactTopCards = UseCompactTemplateTopCards();
            // These RowStyle instances are kept in fields so that later layout changes can resize
            // the rows without rebuilding the panel.
            templateConfigRowStyle = new RowStyle(SizeType.Absolute, TemplateY(92));
            panel.RowStyles.Add(templateConfigRowStyle);
            // The reference row is shorter in the compact top-card layout (126 against 154 scaled
            // units). The gallery row takes the remaining height.
            templateReferenceRowStyle = new RowStyle(SizeType.Absolute, compactTopCards ? TemplateY(126) : TemplateY(154));
            panel.RowStyles.Add(templateReferenceRowStyle);
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            CardPanel configCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1,
                Radius = 10,
                Shadow = false,
                Padding = new Padding(
                    TemplateX(10),
                    Math.Max(TemplateY(4), MaterialContainerOutlineInset()),
                    TemplateX(10),
                    Math.Max(TemplateY(6), MaterialContainerOutlineInset())),
                Margin = new Padding(0, 0, TemplateX(12), TemplateY(8))
            };
            TableLayoutPanel configLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            templateConfigFirstRowStyle = new RowStyle(SizeType.Absolute, TemplateY(38));
            templateConfigSecondRowStyle = new RowStyle(SizeType.Percent, 100);
            configLayout.RowStyles.Add(templateConfigFirstRowStyle);
            configLayout.RowStyles.Add(templateConfigSecondRowStyle);
            configLayout.Controls.Add(new Label
            {
                Text = "生成设置",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialSectionTitleTypeSize(), 600),
                Margin = Padding.Empty
            }, 0, 0);
            TableLayoutPanel configTopRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            configTopRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The four column percentages add up to 100 (27 + 31 + 27 + 15). The advanced settings
            // button takes the narrow last column.
            configTopRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
            configTopRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
            configTopRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
            configTopRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15));
            configLayout.Controls.Add(configTopRow, 0, 1);
            configCard.Controls.Add(configLayout);

            // The hidden NumericUpDown holds the count. Its default of 6 matches option index 2 of
            // the visible select below.
            imageCountBox = new NumericUpDown { Minimum = 1, Maximum = MaxMaterialImageCount, Value = 6, Visible = false };
            configTopRow.Controls.Add(CreateMaterialTopSelectField("生成数量", new[] { "1 张", "3 张", "6 张", "9 张", "12 张" }, 2, delegate(string text)
            {
                // Strips the unit suffix, so "6 张" becomes 6. Text that is not one of the allowed
                // counts is ignored, and the value stays as it was.
                string countText = (text ?? string.Empty).Replace("张", string.Empty).Trim();
                int count;
                if (!int.TryParse(countText, out count) || !MaterialImageCountOptions.Contains(count) || imageCountBox == null)
                {
                    return;
                }
                // The creative plan is invalidated only when the count actually changes, so
                // choosing the same value again keeps the plan.
                if ((int)imageCountBox.Value != count)
                {
                    imageCountBox.Value = count;
                    InvalidateCreativePlanForCountChange();
                }
            }), 0, 0);
            configTopRow.Controls.Add(CreateMaterialTopSelectField("画面比例", new[] { "9:16 竖图", "1:1 方图", "3:4 竖图", "4:5 信息流" }, 1, delegate(string text)
            {
                // A null choice becomes an empty string. The gallery is resized and repainted
                // right away so the cards take the new aspect ratio.
                selectedAspectRatio = text ?? string.Empty;
                ResizeTemplateGalleryCards();
                if (galleryPanel != null)
                {
                    galleryPanel.Invalidate(true);
                    galleryPanel.Update();
                }
                RefreshCreativePlanButtonState();
            }), 1, 0);
            configTopRow.Controls.Add(CreateMaterialTopSelectField("画质清晰度", new[] { "1K", "2K", "4K" }, 1, delegate(string text)
            {
                // A null choice falls back to "2K", which is also the default option at index 1.
                selectedImageQuality = text ?? "2K";
                RefreshCreativePlanButtonState();
            }), 2, 0);
            RoundedButton advancedButton = CreateMaterialCompactOutlineButton("高级设置", true);
            advancedButton.Click += delegate { ShowGenerationAdvancedSettingsDialog(); };
            configTopRow.Controls.Add(advancedButton, 3, 0);
            panel.Controls.Add(configCard, 0, 0);

            CardPanel referenceCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1,
                Radius = 10,
                Shadow = false,
                Padding = new Padding(MaterialContainerOutlineInset()),
                Margin = new Padding(0, 0, TemplateX(12), TemplateY(8))
            };
            TableLayoutPanel referenceLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(TemplateX(10), TemplateY(4), TemplateX(10), TemplateY(8)),
                Margin = Padding.Empty
            };
            referenceLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(42)));
            referenceLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel referenceTopRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = new Padding(0)
            };
            referenceTopRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(112)));
            referenceTopRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            referenceTopRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(84)));
            referenceTopRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(84)));
            referenceImageCountLabel = new Label
            {
                Text = "商品参考图 0张",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = MaterialUnifiedControlTextFont(),
                Margin = Padding.Empty,
                AutoEllipsis = false
            };
            referenceTopRow.Controls.Add(referenceImageCountLabel, 0, 0);
            // The count label spans the first two columns, the fixed 112 and the flexible one, so
            // the two fixed 84 columns on the right stay free for the buttons.
            referenceTopRow.SetColumnSpan(referenceImageCountLabel, 2);
            RoundedButton chooseMainButton = CreateMaterialCompactOutlineButton("选择主图", true);
            chooseMainButton.Margin = new Padding(TemplateX(2), TemplateY(2), TemplateX(2), TemplateY(2));
            chooseMainButton.Click += delegate { CyclePrimaryReferenceImage(); };
            referenceTopRow.Controls.Add(chooseMainButton, 2, 0);
            RoundedButton supplementButton = CreateMaterialCompactOutlineButton("补全主图", true);
            supplementButton.Margin = new Padding(TemplateX(2), TemplateY(2), 0, TemplateY(2));
            supplementButton.Click += delegate { RefreshCurrentProductWithLoginAsync(); };
            referenceTopRow.Controls.Add(supplementButton, 3, 0);
            referenceLayout.Controls.Add(referenceTopRow, 0, 0);

            int strictInset = MaterialInteractiveOutlineInset();
            mainImagePanel = new MainBufferedFlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(strictInset, Math.Max(TemplateY(3), strictInset), strictInset, strictInset),
                BackColor = AppTheme.Panel,
                Tag = "inline-reference-strip"
            };
            mainImagePanel.Resize += delegate { ResizeMainImageCards(); };
            referenceLayout.Controls.Add(mainImagePanel, 0, 1);
            referenceCard.Controls.Add(referenceLayout);
            panel.Controls.Add(referenceCard, 0, 1);

            instructionBox = new TextBox { Visible = false };

            CardPanel galleryCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1,
                Radius = 10,
                Shadow = false,
                Padding = new Padding(MaterialContainerOutlineInset()),
                Margin = new Padding(0, 0, TemplateX(12), 0)
            };
            TableLayoutPanel galleryLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, BackColor = AppTheme.Panel };
            // The gallery header is 44 scaled units high in the compact layout and 52 otherwise.
            templateGalleryHeaderRowStyle = new RowStyle(SizeType.Absolute, compactHeight ? TemplateY(44) : TemplateY(52));
            galleryLayout.RowStyles.Add(templateGalleryHeaderRowStyle);
            galleryLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The status line of the page's jobs sits under the gallery.
            galleryLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(26)));
            galleryCard.Controls.Add(galleryLayout);
            TableLayoutPanel galleryHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = AppTheme.Panel, Padding = new Padding(TemplateX(12), TemplateY(6), TemplateX(12), TemplateY(6)) };
            galleryHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            galleryHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(112)));
            galleryHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(118)));
            galleryHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(82)));
            galleryTitleLabel = new Label
            {
                Text = "素材预览与生成进度",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = MaterialWeightedFont(MaterialSectionTitleTypeSize(), 600),
                ForeColor = AppTheme.Text,
                AutoEllipsis = true
            };
            galleryHeader.Controls.Add(galleryTitleLabel, 0, 0);
            statusLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted, AutoEllipsis = true, Padding = new Padding(TemplateX(12), 0, TemplateX(12), 0), Font = MaterialWeightedFont(MaterialMetaTypeSize(), 400) };
            qianchuanImageUploadButton = CreateTemplateQianchuanImageUploadButton();
            galleryHeader.Controls.Add(qianchuanImageUploadButton, 1, 0);
            generationRecordsButton = CreateTemplateGenerationRecordsButton();
            galleryHeader.Controls.Add(generationRecordsButton, 2, 0);
            galleryProgressLabel = new Label
            {
                Text = "待生成",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500)
            };
            galleryHeader.Controls.Add(galleryProgressLabel, 3, 0);
            galleryLayout.Controls.Add(galleryHeader, 0, 0);
            galleryPanel = new MainBufferedFlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = true,
                BackColor = AppTheme.Panel,
                Padding = new Padding(TemplateX(6), TemplateY(2), TemplateX(6), TemplateY(6))
            };
            // Centers the empty-state placeholder first and then resizes the cards, whenever the
            // gallery size changes.
            galleryPanel.Resize += delegate
            {
                CenterEmptyGalleryState();
                ResizeTemplateGalleryCards();
            };
            galleryLayout.Controls.Add(galleryPanel, 0, 1);
            galleryLayout.Controls.Add(statusLabel, 0, 2);
            panel.Controls.Add(galleryCard, 0, 2);

            AddEmptyGalleryState();
            return panel;
        }

        private Button CreateTemplateGenerationRecordsButton()
        {
            Button button = CreateMaterialActionButton("生成记录", false);
            button.Margin = new Padding(TemplateX(4), 0, TemplateX(4), 0);
            button.Padding = new Padding(TemplateX(8), 0, TemplateX(8), 0);
            button.Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600);
            button.Click += async delegate
            {
                await OpenGenerationRecordForCurrentProductAsync();
            };
            return button;
        }

        private Button CreateTemplateQianchuanImageUploadButton()
        {
            Button button = CreateMaterialActionButton("上传千川", true);
            button.Margin = new Padding(TemplateX(4), 0, TemplateX(4), 0);
            button.Padding = new Padding(TemplateX(8), 0, TemplateX(8), 0);
            button.Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600);
            // Starts disabled. The button state method enables it once there is a product, a
            // matching preview and an uploadable selection.
            button.Enabled = false;
            button.Click += async delegate
            {
                await UploadGeneratedAssetsToQianchuanCoreAsync(null);
            };
            return button;
        }

        private List<GeneratedAssetItem> SelectedGeneratedAssetsForQianchuanUpload()
        {
            // Distinct drops duplicate references to the same item. Ordering by Slot makes the
            // upload order follow the gallery slots rather than the selection order.
            return VisibleQianchuanUploadAssets()
                .Where(delegate(GeneratedAssetItem item) { return IsGeneratedAssetSelectedForQianchuan(item); })
                .Distinct()
                .OrderBy(delegate(GeneratedAssetItem item) { return item.Slot; })
                .ToList();
        }

        private void UpdateQianchuanImageUploadButtonState()
        {
            if (qianchuanImageUploadButton == null || qianchuanImageUploadButton.IsDisposed)
            {
                return;
            }
            // Enabled only when no upload is running, a handler and product exist, the preview
            // still matches the product, and at least one selected item passes the same file and
            // review filter that the upload applies.
            qianchuanImageUploadButton.Enabled = !materialImageUploadInProgress &&
                                                 qianchuanImageUploadHandler != null &&
                                                 currentProduct != null &&
                                                 IsDisplayedGenerationContextCurrent() &&
                                                 SelectedGeneratedAssetsForQianchuanUpload().Any(delegate(GeneratedAssetItem item)
                                                 {
                                                     return item != null &&
                                                            !item.SafetyRejected &&
                                                            !item.ReviewRequired &&
                                                            !String.IsNullOrWhiteSpace(item.LocalPath) &&
                                                            File.Exists(item.LocalPath);
                                                 });
            qianchuanImageUploadButton.Text = materialImageUploadInProgress ? "上传中..." : "上传千川";
        }

        private bool IsDisplayedGenerationContextCurrent()
        {
            if (currentProduct == null)
            {
                return false;
            }
            // An empty displayed product id is not treated as a mismatch. Only a non-empty id that
            // differs from the current one, ignoring case, fails the check.
            if (!String.IsNullOrWhiteSpace(displayedGenerationProductId) &&
                !String.Equals(displayedGenerationProductId, currentProduct.Id ?? String.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The shop comparison is skipped when either key is blank, so a missing shop key never
            // blocks on its own.
            if (!String.IsNullOrWhiteSpace(displayedGenerationShopKey) &&
                !String.IsNullOrWhiteSpace(currentProduct.ShopKey) &&
                !String.Equals(displayedGenerationShopKey, currentProduct.ShopKey, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

#if false // second upload path; MaterialGeneratorForm.Component.cs is built
        /// <summary>
        /// Uploads the selected preview images to one campaign plan, one at a time and in slot
        /// order. The batch stops on a context change, on an unconfirmed result or on a blocking
        /// failure. Every exit path releases the upload session and resets the busy state.
        /// </summary>
        private async Task UploadGeneratedAssetsToQianchuanCoreAsync(string requestedPlanName = null)
        {
            // This is the re-entry guard. The flag is set before the first await, so a second
            // click during an upload returns here without doing anything.
            if (materialImageUploadInProgress)
            {
                return;
            }
            // The product is captured once, so the advertiser, the product id and the session
            // fields all refer to the same product even if currentProduct changes during an await.
            MaterialProduct selectedProduct = currentProduct;
            if (selectedProduct == null || qianchuanImageUploadHandler == null)
            {
                MessageBox.Show("请先选择商品后再上传千川。", "无法上传", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            List<GeneratedAssetItem> selectedAssets = SelectedGeneratedAssetsForQianchuanUpload();
            List<GeneratedAssetItem> validAssets = selectedAssets.Where(delegate(GeneratedAssetItem item)
            {
                return item != null && !item.SafetyRejected && !item.ReviewRequired &&
                       !String.IsNullOrWhiteSpace(item.LocalPath) && File.Exists(item.LocalPath);
            }).ToList();
            // The context check comes before the empty-selection check. Stale previews are
            // reported as a context mismatch rather than as "nothing selected".
            if (!IsDisplayedGenerationContextCurrent())
            {
                MessageBox.Show("当前预览结果不属于正在显示的商品，已停止上传。请重新生成或选择商品确认后再上传。", "无法上传", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (validAssets.Count == 0)
            {
                MessageBox.Show("请先在预览里选择需要上传的生成素材。", "无法上传", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The preflight gets every selected asset, not just the valid ones. A rejected or
            // review-pending item in the selection can therefore still block the whole batch.
            QianchuanUploadPreflight preflight = BuildQianchuanUploadPreflight(selectedAssets);
            if (preflight.BlockCount > 0)
            {
                // Lists at most five block reasons and adds "..." when there are more. An empty
                // list falls back to a generic message, because BlockCount can be positive while
                // BlockItems is empty.
                string blockMessage = preflight.BlockItems.Count == 0
                    ? "当前素材暂不能上传千川：请先完成风险审查或修复失败素材。"
                    : "当前素材暂不能上传千川：\r\n" + String.Join("\r\n", preflight.BlockItems.Take(5).ToArray()) + (preflight.BlockItems.Count > 5 ? "\r\n..." : "");
                MessageBox.Show(blockMessage, "无法上传", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The count is fixed before any await, so the loop runs over this snapshot of
            // validAssets even if the user changes the selection mid-upload.
            int sendCount = validAssets.Count;

            materialImageUploadInProgress = true;
            UpdateQianchuanImageUploadButtonState();
            SetBusy(true, "标题预览...");
            QianchuanImageUploadResult firstFailure = null;
            string webView2FailureMessage = String.Empty;
            string selectedAdvertiserHint = String.Empty;
            bool uploadSessionOpened = false;
            ShopLoginCoordinator.MaterialUploadSessionLease session = null;
            bool openedMainTabs = false;
            QianchuanImageUploadResult.ImageUploadMatchInfo lastMatchInfo = null;
            List<QianchuanImageUploadResult> batchResults = new List<QianchuanImageUploadResult>();
            try
            {
                try
                {
                    await qianchuanImageUploadHandler.EnsureInitializedAsync();
                    SetBusy(true, "准备上传...");
                    // Resolves the advertiser for the captured product's shop. The hint is filled
                    // in by ref so the failure message can name what was looked up.
                    string selectedAdvertiserId = ResolveQianchuanUploadAdvertiserId(selectedProduct, ref selectedAdvertiserHint);
                    if (String.IsNullOrWhiteSpace(selectedAdvertiserId))
                    {
                        webView2FailureMessage = "选中商品所属店铺未关联已捕获的千川账户，已停止上传：" + selectedAdvertiserHint + "。请先捕获该店铺账户后再重试。";
                    }
                    else if (String.IsNullOrWhiteSpace(selectedProduct.Id))
                    {
                        webView2FailureMessage = "当前商品平台 ID 为空，无法校验千川创意标题包含，已停止上传。请先刷新商品或重新加载商品后再重试。";
                    }
                    else
                    {
                        // Each failure before the loop only records a message. That message is
                        // shown after the finally blocks, once the advertiser and session have
                        // been released.
                        session = await ShopLoginCoordinator.AcquireMaterialUploadSessionAsync();
                        if (session == null)
                        {
                            webView2FailureMessage = "未获得独立上传登录会话，已停止上传。";
                        }
                        else
                        {
                            uploadSessionOpened = true;
                            firstFailure = session.FirstFailure;
                            if (session.RecoveredFromRelease)
                            {
                                LogLine("[upload-session] 原会话跳转超时后已恢复可操作状态，沿用当前上传页上下文。");
                            }
                            SetBusy(true, "打开千川页面...");
                            openedMainTabs = true;
                            // When the session was last used for a different product id, the plan
                            // listing is told the context changed. The comparison ignores case and
                            // treats null as empty.
                            bool productContextChanged = session != null &&
                                                         !String.Equals(session.ProductId ?? String.Empty, selectedProduct.Id ?? String.Empty, StringComparison.OrdinalIgnoreCase);
                            List<string> plans = await qianchuanImageUploadHandler.ListPlansAsync(productContextChanged, selectedAdvertiserId, session == null ? null : session.Webview);
                            // A plan name passed in by the caller skips the dialog and is trimmed.
                            // An empty result from the dialog means the user cancelled, and
                            // nothing is uploaded.
                            string planName = String.IsNullOrWhiteSpace(requestedPlanName)
                                ? ShowQianchuanImageUploadPlanDialog(ResolveCurrentShopDisplayName(), selectedProduct.Name ?? String.Empty, validAssets.Count, plans)
                                : requestedPlanName.Trim();
                            if (String.IsNullOrWhiteSpace(planName))
                            {
                                SetQianchuanImageUploadStatus("已取消千川上传：未选择目标计划。");
                            }
                            else
                            {
                                for (int index = 0; index < sendCount; index++)
                                {
                                    // Rechecked before every image because each upload awaits, and
                                    // the user can switch products in between. Returning here
                                    // still runs both finally blocks.
                                    if (!IsDisplayedGenerationContextCurrent())
                                    {
                                        MessageBox.Show("预览结果已切换到其他商品，已停止继续上传。请重新生成或选择商品确认后再继续。", "无法继续上传", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                        SetQianchuanImageUploadStatus("上传已停止：素材不属于当前商品。");
                                        return;
                                    }
                                    GeneratedAssetItem item = validAssets[index];
                                    string defaultTitle = GetGeneratedAssetUploadDefaultTitle(item);
                                    SetBusy(true, "千川上传 " + (index + 1).ToString(CultureInfo.InvariantCulture) + "/" + sendCount.ToString(CultureInfo.InvariantCulture) + "...");
                                    QianchuanImageUploadResult result = await qianchuanImageUploadHandler.UploadImageAsync(item.LocalPath, item.ProductName ?? currentProduct.Name ?? selectedProduct.Name ?? String.Empty, planName, progressText => SetBusy(true, progressText), item.AspectRatio ?? selectedAspectRatio, defaultTitle, selectedAdvertiserId, session == null ? null : session.PageHandle, session == null ? null : session.Webview);
                                    if (result == null)
                                    {
                                        result = QianchuanImageUploadResult.FailureAt(QianchuanUploadStage.OpenUploadSheet, "未收到上传结果。");
                                    }
                                    if (result != null && result.MatchInfo != null)
                                    {
                                        lastMatchInfo = result.MatchInfo;
                                    }
                                    // Session state is carried forward only when the handler
                                    // reports a ready page and the lease is still held. Later
                                    // uploads then reuse that webview, page, advertiser and
                                    // product context.
                                    if (result != null && result.SessionReady && session != null && session.HasWebview && session.IsLeased)
                                    {
                                        session.Webview = result.Webview;
                                        session.PageHandle = result.PageIdentity;
                                        session.ShopKey = selectedProduct.ShopKey;
                                        session.ProductId = selectedProduct.Id;
                                        session.AdvertiserId = result.AdvertiserId ?? selectedAdvertiserId;
                                        session.LastUsedUtc = DateTime.UtcNow;
                                    }
                                    batchResults.Add(result ?? QianchuanImageUploadResult.UnknownIncomplete(item.LocalPath, QianchuanUploadStage.OpenUploadSheet, "未知", "上传结果为空。"));
                                    if (!result.Success)
                                    {
                                        if (firstFailure == null)
                                        {
                                            firstFailure = result;
                                        }
                                        // A failed result can carry an Outcome of Success. Such a
                                        // result counts as retryable when the session was ready,
                                        // and as unknown otherwise. Any other outcome is used as
                                        // reported.
                                        QianchuanUploadOutcome outcome = result.Outcome == QianchuanUploadOutcome.Success
                                            ? (result.SessionReady ? QianchuanUploadOutcome.DefinitiveRetryableFailure : QianchuanUploadOutcome.UnknownIncomplete)
                                            : result.Outcome;
                                        LogLine("[千川上传] 第 " + (index + 1).ToString(CultureInfo.InvariantCulture) + " 张未被确认完成：" + result.Message);
                                        // When it is unclear whether the image reached the plan,
                                        // the batch stops at this item and the remaining images
                                        // are not sent.
                                        if (outcome == QianchuanUploadOutcome.UnknownIncomplete)
                                        {
                                            string unknownMessage = BuildQianchuanBatchUnknownMessage(index, sendCount, item, result);
                                            LogLine("[千川上传] " + unknownMessage);
                                            SetQianchuanImageUploadStatus(unknownMessage);
                                            MessageBox.Show(unknownMessage, "千川上传状态未确认", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                            return;
                                        }
                                        // A definite failure stops the batch only if it matches a
                                        // stop condition. Otherwise the loop moves on to the next
                                        // image, and the failure still appears in batchResults for
                                        // the summary.
                                        if (ShouldStopQianchuanImageUploadBatch(result))
                                        {
                                            string batchFailureMessage = BuildQianchuanBatchDefiniteFailureMessage(index, sendCount, item, result);
                                            LogLine("[千川上传] " + batchFailureMessage);
                                            SetQianchuanImageUploadStatus(batchFailureMessage);
                                            MessageBox.Show(batchFailureMessage, "千川上传需要处理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                            return;
                                        }
                                    }
                                }
                                string uploadSummaryMessage = BuildQianchuanBatchSummaryMessage(batchResults, sendCount, planName, lastMatchInfo);
                                LogLine("[千川上传] " + uploadSummaryMessage);
                                SetQianchuanImageUploadStatus(uploadSummaryMessage);
                                if (batchResults.Any(delegate(QianchuanImageUploadResult row) { return row != null && row.Success; }))
                                {
                                    MessageBox.Show(uploadSummaryMessage, "传给计划完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                else
                                {
                                    MessageBox.Show(uploadSummaryMessage, "千川上传需要处理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogLine("[千川上传] " + ex.Message);
                    SetQianchuanImageUploadStatus("千川上传未完成：" + SafeAutomationText(ex.Message, "未知错误。"));
                    MessageBox.Show("千川上传未完成：" + SafeAutomationText(ex.Message, "未知错误。"), "千川上传", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    // A failure to restore the advertiser is logged and swallowed, so releasing
                    // the session below still happens.
                    try
                    {
                        // Restores the advertiser only once the page-opening step was reached. A
                        // null session passes null, and a session without an advertiser passes an
                        // empty string.
                        if (openedMainTabs && qianchuanImageUploadHandler != null)
                        {
                            await qianchuanImageUploadHandler.ReleaseTemporaryAdvertiserAsync(session == null ? null : (session.AdvertiserId ?? String.Empty));
                        }
                    }
                    catch (Exception restoreExceptionFinal)
                    {
                        LogLine("[千川上传] 释放临时千川账户隔离时失败：" + restoreExceptionFinal.Message);
                    }
                    if (session != null)
                    {
                        ShopLoginCoordinator.ReleaseMaterialUploadSession(session);
                    }
                }

                // This code runs only when the try block finished without returning. The early
                // returns inside the loop already showed their own dialog.
                if (!String.IsNullOrWhiteSpace(webView2FailureMessage))
                {
                    LogLine("[千川上传] " + webView2FailureMessage);
                    SetQianchuanImageUploadStatus(webView2FailureMessage);
                    MessageBox.Show(webView2FailureMessage, "千川上传需要处理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (!uploadSessionOpened && firstFailure != null)
                {
                    LogLine("[千川上传] " + firstFailure.Message);
                    SetQianchuanImageUploadStatus(firstFailure.Message);
                    MessageBox.Show(firstFailure.Message, "千川上传需要处理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                // The outer finally runs on every path, including the returns inside the loop, so
                // the button and busy state are always reset.
                materialImageUploadInProgress = false;
                UpdateQianchuanImageUploadButtonState();
                SetBusy(false, "可以编辑提示词后生成界图或主图");
            }
        }
#endif

        private static bool ShouldStopQianchuanImageUploadBatch(QianchuanImageUploadResult failure)
        {
            // A missing result is treated as blocking.
            if (failure == null)
            {
                return true;
            }

            string message = failure.Message ?? string.Empty;
            string[] stopTokens = new[]
            {
                "重新登录",
                "安全验证",
                "登录状态",
                "登录会话",
                "会话槽位",
                "WebView2",
                "广告主 ID",
                "所选店铺",
                "目标计划不存在",
                "已离开所选计划",
                "传错计划",
                "账户同步锁",
                "不在所选计划",
                "在当前计划中不存在",
                "无法确认所选计划的当前商品"
            };

            // A case-insensitive substring search: one matching token anywhere in the message
            // stops the batch. The tokens cover login or verification state, session slots,
            // WebView2, advertiser or shop mismatch and plan mismatch.
            if (stopTokens.Any(delegate(string token)
            {
                return message.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
            }))
            {
                return true;
            }

            // Without a matched token, the batch stops only when the session was not ready and the
            // failure happened before the "file_attached" stage. A failure at or after that stage,
            // or with a ready session, lets the batch continue.
            return !failure.SessionReady &&
                   QianchuanUploadStage.Rank(failure.Stage) < QianchuanUploadStage.Rank("file_attached");
        }

        private string ShowQianchuanImageUploadPlanDialog(string shopName, string productName, int imageCount, IList<string> plans)
        {
            using (Form dialog = new Form
            {
                Text = "选择千川计划",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(TemplateX(520), TemplateY(250)),
                BackColor = AppTheme.Bg,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400)
            })
            {
                TableLayoutPanel layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 4,
                    Padding = new Padding(TemplateX(22), TemplateY(18), TemplateX(22), TemplateY(18)),
                    BackColor = AppTheme.Bg
                };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(56)));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(34)));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(50)));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                Label info = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "店铺：" + (shopName ?? "-") + "\r\n" +
                           "商品：" + TrimText(productName ?? "-", 36) + " · 待上传 " + imageCount.ToString(CultureInfo.InvariantCulture) + " 张",
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = AppTheme.Text,
                    Font = MaterialWeightedFont(MaterialBodyTypeSize(), 500),
                    AutoEllipsis = true
                };
                layout.Controls.Add(info, 0, 0);

                Label label = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "目标计划",
                    TextAlign = ContentAlignment.BottomLeft,
                    ForeColor = AppTheme.Muted
                };
                layout.Controls.Add(label, 0, 1);

                ComboBox planBox = new ComboBox
                {
                    Dock = DockStyle.Top,
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Height = TemplateY(36),
                    Font = MaterialWeightedFont(MaterialBodyTypeSize(), 500)
                };
                foreach (string plan in plans)
                {
                    planBox.Items.Add(plan);
                }
                // Preselects the first plan so that pressing Enter right away uploads to it.
                if (planBox.Items.Count > 0)
                {
                    planBox.SelectedIndex = 0;
                }
                layout.Controls.Add(planBox, 0, 2);

                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    Padding = new Padding(0, TemplateY(10), 0, 0),
                    BackColor = AppTheme.Bg
                };
                RoundedButton okButton = new RoundedButton { Text = "开始上传", Width = TemplateX(112), Height = TemplateY(38), DialogResult = DialogResult.OK };
                AppTheme.StyleButton(okButton, true);
                RoundedButton cancelButton = new RoundedButton { Text = "取消", Width = TemplateX(92), Height = TemplateY(38), DialogResult = DialogResult.Cancel };
                AppTheme.StyleButton(cancelButton, false);
                buttons.Controls.Add(okButton);
                buttons.Controls.Add(cancelButton);
                layout.Controls.Add(buttons, 0, 3);

                dialog.Controls.Add(layout);
                dialog.AcceptButton = okButton;
                dialog.CancelButton = cancelButton;
                // Returns an empty string on cancel or when no plan is selected. When the plan
                // list is empty, nothing can be selected, so OK also returns an empty string.
                return dialog.ShowDialog(this) == DialogResult.OK && planBox.SelectedItem != null
                    ? Convert.ToString(planBox.SelectedItem, CultureInfo.InvariantCulture) ?? string.Empty
                    : string.Empty;
            }
        }

        private Control BuildTemplateRightPanel()
        {
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1,
                Radius = 10,
                Shadow = false,
                Padding = new Padding(MaterialContainerOutlineInset()),
                Margin = Padding.Empty
            };

            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            templateRightHeaderRowStyle = new RowStyle(SizeType.Absolute, TemplateY(50));
            panel.RowStyles.Add(templateRightHeaderRowStyle);
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            TableLayoutPanel header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(TemplateX(12), TemplateY(6), TemplateX(12), TemplateY(4)),
                Margin = Padding.Empty
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(120)));
            creativePlanTitleLabel = new Label
            {
                Text = "AI策划助手",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = MaterialWeightedFont(MaterialSectionTitleTypeSize(), 600),
                ForeColor = AppTheme.Text
            };
            header.Controls.Add(creativePlanTitleLabel, 0, 0);
            materialAssistantHeaderStatusLabel = new Label
            {
                Text = "等待分析",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialMetaTypeSize(), 500),
                Tag = "assistant-head-status"
            };
            header.Controls.Add(materialAssistantHeaderStatusLabel, 1, 0);
            panel.Controls.Add(header, 0, 0);

            materialAssistantPanel = new MainBufferedFlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = false,
                FlowDirection = FlowDirection.TopDown,
                Padding = new Padding(TemplateX(12), TemplateY(4), TemplateX(12), TemplateY(12)),
                BackColor = AppTheme.Panel,
                Margin = new Padding(0),
                Tag = "ai-assistant"
            };
            // Both fields point at the same panel, so the selling-point code and the assistant
            // code render into one list.
            sellingPointPanel = materialAssistantPanel;
            materialAssistantPanel.Resize += delegate { ResizeMaterialAssistantCards(); };
            panel.Controls.Add(materialAssistantPanel, 0, 1);
            card.Controls.Add(panel);
            // Renders the assistant content straight away, so the panel is not empty before the
            // first analysis.
            RenderAiAssistant();
            return card;
        }
    }
}
