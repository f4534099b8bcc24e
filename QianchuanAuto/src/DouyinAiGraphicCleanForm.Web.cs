/*
 * Exposes the AI graphic-post workflow to a web-facing layer as read-only snapshots and a few
 * actions: shop and product lists, analysis state, direction and structure options, generation
 * progress, per-page task rows, publish copy, and modal dialogs that edit or preview one generated
 * page. Most status getters read the same busy flags (start pending, plan in progress, generation
 * in progress, failure) in the same priority order, so the status line and the button label agree.
 * Task rows, direction options and structure pages are returned as plain string-keyed
 * dictionaries. Editing publish copy writes into the current publish copy object, reserializes it
 * into the creative plan's JSON, refreshes the controls, marks the plan dirty and queues an
 * autosave. The image dialogs are modal and block the caller until closed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    sealed partial class DouyinAiGraphicCleanForm
    {
        /// <summary>
        /// Builds the shop list from active shops with non-blank names, trimmed, deduplicated
        /// case-insensitively and sorted by current culture. The source is the cached snapshot in
        /// lightweight mode, otherwise a fresh repository load. Distinct keeps the first spelling
        /// it meets, so "ShopA" followed by " shopa " yields only "ShopA".
        /// </summary>
        internal IList<string> WebShopNames()
        {
            var names = (lightweightGraphicEntry ? graphicShopSnapshot : UnifiedShopRepository.LoadShops(productDataRoot))
                .Where(shop => shop != null && shop.IsActive && !string.IsNullOrWhiteSpace(shop.ShopName))
                .Select(shop => shop.ShopName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Only when no active shop has a name does the list fall back to the shop names found
            // on the current products.
            if (names.Count > 0)
                return names;
            return LoadCurrentShopProducts()
                .Select(product => (product.ShopName ?? string.Empty).Trim())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Each read calls LoadCurrentShopProducts again and counts the result.
        /// </summary>
        internal int WebAvailableProductCount { get { return LoadCurrentShopProducts().Count(); } }
        internal string WebGoalType { get { return NormalizeAiGraphicGoalType(contentPlanState.GoalType); } }
        internal string WebDirection { get { return NormalizeAiGraphicPlanDirection(contentPlanState.SelectedDirection, contentPlanState.GoalType); } }
        internal int WebGenerationPageCount { get { return generationPageCount; } }
        internal int WebRequestedStage { get { return webRequestedStage; } }
        /// <summary>
        /// A blank ratio is reported as the square default.
        /// </summary>
        internal string WebGenerationRatio { get { return string.IsNullOrWhiteSpace(contentPlanState.ImageRatio) ? "1:1 方图" : contentPlanState.ImageRatio; } }
        internal string WebGenerationStructureSummary { get { return GetGenerationStructureSummary(generationPageCount); } }
        /// <summary>
        /// Prefers the creative plan's style name, then the recommended style, then a generic
        /// label.
        /// </summary>
        internal string WebGenerationStyleName
        {
            get
            {
                if (aiGraphicCreativePlan != null && !string.IsNullOrWhiteSpace(aiGraphicCreativePlan.StyleName))
                    return aiGraphicCreativePlan.StyleName;
                return string.IsNullOrWhiteSpace(contentPlanState.RecommendedStyle) ? "AI推荐视觉风格" : contentPlanState.RecommendedStyle;
            }
        }
        /// <summary>
        /// Clamped to the range 0 to generationPageCount: with 6 pages, a raw count of 7 reads as 6
        /// and -1 reads as 0.
        /// </summary>
        internal int WebGenerationCompletedCount { get { return Math.Max(0, Math.Min(generationPageCount, aiGenerationCompletedCount)); } }
        internal bool WebGenerationInProgress { get { return aiGenerationInProgress; } }
        /// <summary>
        /// Preparing covers both a pending start and content-plan preparation.
        /// </summary>
        internal bool WebGenerationPreparing { get { return aiGenerationStartPending || aiPlanInProgress; } }
        internal bool WebGenerationHasFailure { get { return aiGenerationHasFailure; } }
        /// <summary>
        /// Starting needs a selected product and none of the three busy flags set.
        /// </summary>
        internal bool WebGenerationCanStart { get { return selectedSharedProduct != null && !aiGenerationStartPending && !aiPlanInProgress && !aiGenerationInProgress; } }

        /// <summary>
        /// The checks run in a fixed priority, so a pending start hides every later state. A credit
        /// error replaces the generic failure text, but a full set of completed images is reported
        /// first even if the failure flag is still set.
        /// </summary>
        internal string WebGenerationStatus
        {
            get
            {
                if (aiGenerationStartPending)
                    return "正在准备生成…";
                if (aiPlanInProgress)
                    return "正在准备内容方案…";
                if (aiGenerationInProgress)
                    return "预览 " + (CountAiGraphicGeneratedPages() + aiGraphicThumbnails.Count) + " / " + generationPageCount + "，原图已保存 " + WebGenerationCompletedCount + " 张";
                if (aiGenerationCompletedCount >= generationPageCount)
                    return "全部图片已生成";
                if (aiGenerationHasFailure && !string.IsNullOrWhiteSpace(aiGenerationCreditError))
                    return aiGenerationCreditError;
                // With nothing completed the run is offered as a retry; otherwise it counts as
                // paused and can continue.
                if (aiGenerationHasFailure)
                    return aiGenerationCompletedCount <= 0 ? "生成失败，可重试" : "已暂停，可继续";
                if (aiGenerationCompletedCount > 0)
                    return "已生成 " + WebGenerationCompletedCount + " / " + generationPageCount;
                return "等待开始生成";
            }
        }

        /// <summary>
        /// Button text follows the same order as WebGenerationStatus, so each status pairs with a
        /// matching action.
        /// </summary>
        internal string WebGenerationActionText
        {
            get
            {
                if (aiGenerationStartPending)
                    return "正在准备生成…";
                if (aiPlanInProgress)
                    return "正在准备内容方案…";
                if (aiGenerationInProgress)
                    return "正在生成 " + WebGenerationCompletedCount + " / " + generationPageCount;
                if (aiGenerationCompletedCount >= generationPageCount)
                    return "进入自动上传";
                if (aiGenerationHasFailure && !string.IsNullOrWhiteSpace(aiGenerationCreditError))
                    return "核对算力后重新生成";
                if (aiGenerationHasFailure)
                {
                    // A pending job id means images may already exist on the service side, so the
                    // action is to fetch them rather than generate the rest.
                    if (!string.IsNullOrWhiteSpace(aiGraphicPendingJobId))
                        return "继续获取已有图片";
                    return "继续生成剩余图片";
                }
                return "开始生成" + generationPageCount + "张图片";
            }
        }

        /// <summary>
        /// Builds one row per page, for indexes 0 to generationPageCount-1, even when the
        /// definitions list is shorter. Each row gets role, focus and scene text, a status and
        /// flags for preview readiness.
        /// </summary>
        internal List<Dictionary<string, object>> WebGenerationTasks()
        {
            List<string[]> definitions = GetGenerationTaskDefinitions(generationPageCount);
            var tasks = new List<Dictionary<string, object>>();
            for (int i = 0; i < generationPageCount; i++)
            {
                // Pages beyond the definitions, or with short definition arrays, fall back to
                // default role and focus labels.
                string role = i < definitions.Count && definitions[i].Length > 0 ? definitions[i][0] : "内容页";
                string focus = i < definitions.Count && definitions[i].Length > 1 ? definitions[i][1] : "商品亮点";
                string scene = string.Empty;
                if (aiGraphicCreativePlan != null && aiGraphicCreativePlan.Briefs != null && i < aiGraphicCreativePlan.Briefs.Count)
                {
                    QianchuanCreativeBrief brief = aiGraphicCreativePlan.Briefs[i];
                    // A creative brief overrides the definition: role takes the first non-blank of
                    // Objective, PrimarySellingPoint, ConceptName, then the definition role. If
                    // all four are blank, FirstOrDefault yields null, which the row later turns
                    // into an empty string.
                    role = new[] { brief.Objective, brief.PrimarySellingPoint, brief.ConceptName, role }
                        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                    focus = new[] { brief.PrimarySellingPoint, brief.Objective, brief.ConceptName, focus }
                        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
                    // Joins Scene and Composition with " · ", dropping blanks and duplicates, so
                    // Scene "厨房" with Composition "厨房" gives just "厨房".
                    scene = string.Join(" · ", new[] { brief.Scene, brief.Composition }
                        .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().Take(2).ToArray());
                }
                // Structure pages only fill focus and scene when the brief left them blank.
                if (contentPlanState.StructurePages != null && i < contentPlanState.StructurePages.Count)
                {
                    StructurePage structurePage = contentPlanState.StructurePages[i];
                    if (string.IsNullOrWhiteSpace(focus))
                        focus = structurePage.Title;
                    if (string.IsNullOrWhiteSpace(scene))
                        scene = string.Join(" · ", new[] { structurePage.Scene, structurePage.LayoutType }
                            .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().Take(2).ToArray());
                }
                if (string.IsNullOrWhiteSpace(focus))
                    focus = "突出真实商品信息";
                // Page 0 gets an attention-grabbing default scene; every later page gets a generic
                // one.
                if (string.IsNullOrWhiteSpace(scene))
                    scene = i == 0 ? "建立第一眼吸引力，呈现商品主体" : "按照本页职责组织真实商品画面";

                // A page counts as completed only when a preview image exists at that index,
                // whatever the completed counter says.
                bool completed = i < aiGeneratedPreviewImages.Count && aiGeneratedPreviewImages[i] != null;
                string status;
                if (completed)
                    status = "已完成";
                else if (!aiGraphicDeliveryStatus.TryGetValue(i, out status))
                {
                    if (aiGenerationInProgress)
                        status = i == Math.Min(generationPageCount - 1, WebGenerationCompletedCount) ? "生成中…" : "队列中";
                    else if (aiGenerationHasFailure)
                        status = string.IsNullOrWhiteSpace(aiGenerationCreditError) ? "待重试" : "算力不足";
                    else if (aiPlanInProgress)
                        status = "正在编排";
                    else
                        status = "待生成";
                }

                // number is the 1-based index padded to two digits, so index 0 becomes "01". A row
                // is preview-ready when it is completed or already has a thumbnail.
                tasks.Add(new Dictionary<string, object>
                {
                    { "index", i },
                    { "number", (i + 1).ToString("00", CultureInfo.InvariantCulture) },
                    { "role", role ?? string.Empty },
                    { "focus", focus ?? string.Empty },
                    { "description", scene ?? string.Empty },
                    { "status", status },
                    { "previewReady", completed || aiGraphicThumbnails.ContainsKey(i) },
                    { "completed", completed }
                });
            }
            return tasks;
        }

        /// <summary>
        /// Title priority: the user-entered title, then the currently selected candidate at a
        /// clamped index, then the preview title. Each choice goes through TrimGraphicText with a
        /// 50 limit.
        /// </summary>
        internal string WebPublishTitle
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(workTitleValue))
                    return TrimGraphicText(workTitleValue, 50);
                QianchuanPublishCopy publishCopy = GetCurrentPublishCopy();
                if (publishCopy != null && publishCopy.TitleCandidates != null && publishCopy.TitleCandidates.Count > 0)
                    return TrimGraphicText(publishCopy.TitleCandidates[ClampPublishTitleCandidateIndex(publishCopy, publishTitleCandidateIndex)], 50);
                return TrimGraphicText(BuildContentPlanPreviewTitle(), 50);
            }
        }

        /// <summary>
        /// Same priority as the title, with a 1000 limit: user text, then the publish copy body,
        /// then the preview body.
        /// </summary>
        internal string WebPublishBody
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(workDescriptionValue))
                    return TrimGraphicText(workDescriptionValue, 1000);
                QianchuanPublishCopy publishCopy = GetCurrentPublishCopy();
                if (publishCopy != null && !string.IsNullOrWhiteSpace(publishCopy.Body))
                    return TrimGraphicText(publishCopy.Body, 1000);
                return TrimGraphicText(BuildContentPlanPreviewBody(), 1000);
            }
        }

        internal List<string> WebPublishHashtags()
        {
            QianchuanPublishCopy publishCopy = GetCurrentPublishCopy();
            // Takes at most six distinct non-blank hashtags. Without any, a fixed list of four
            // default tags is returned.
            if (publishCopy != null && publishCopy.Hashtags != null && publishCopy.Hashtags.Count > 0)
                return publishCopy.Hashtags.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().Take(6).ToList();
            return new List<string> { "#夏日穿搭", "#舒适凉鞋", "#通勤好物", "#抖音图文" };
        }

        /// <summary>
        /// Copy can be edited only with a selected product, an existing publish copy, and no plan
        /// or generation running.
        /// </summary>
        internal bool WebPublishCopyCanEdit
        {
            get { return selectedSharedProduct != null && GetCurrentPublishCopy() != null && !aiPlanInProgress && !aiGenerationInProgress; }
        }

        /// <summary>
        /// Rewriting is further limited to the state before any image has completed or any preview
        /// image exists.
        /// </summary>
        internal bool WebPublishCopyCanRewrite
        {
            get
            {
                return WebPublishCopyCanEdit
                    && aiGenerationCompletedCount == 0
                    && !aiGeneratedPreviewImages.Any(image => image != null);
            }
        }

        /// <summary>
        /// Returns false without changing anything when editing is not allowed, when the trimmed
        /// title or body is blank, or when there are no title candidates to hold the title.
        /// </summary>
        internal bool WebUpdatePublishCopy(string title, string body)
        {
            if (!WebPublishCopyCanEdit)
                return false;
            title = TrimGraphicText(title, 50);
            body = TrimGraphicText(body, 1000);
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(body))
                return false;
            QianchuanPublishCopy publishCopy = GetCurrentPublishCopy();
            if (publishCopy == null || publishCopy.TitleCandidates == null || publishCopy.TitleCandidates.Count == 0)
                return false;
            // Clamping first ensures the index used for overwriting lies within the candidate
            // list.
            publishTitleCandidateIndex = ClampPublishTitleCandidateIndex(publishCopy, publishTitleCandidateIndex);

            // 轮换标题只能在已经锁定的候选标题之间切换；编辑时保留当前轮换位置。
            int existingIndex = publishCopy.TitleCandidates.FindIndex(value => string.Equals(value, title, StringComparison.Ordinal));
            // With candidates [A, B, C] and index 1, entering "C" just moves the index to 2.
            // Entering "D" overwrites slot 1, giving [A, D, C].
            if (existingIndex >= 0)
                publishTitleCandidateIndex = existingIndex;
            else
                publishCopy.TitleCandidates[publishTitleCandidateIndex] = title;
            // The steps update the object, mirror it into the plan JSON, push it to the controls,
            // mark the plan dirty and queue an autosave, so the draft reflects the edit.
            publishCopy.RecommendedTitle = title;
            publishCopy.Body = body;
            UpdateWebPublishCopyJson(publishCopy);
            ApplyCurrentPublishCopyToControls();
            contentPlanState.IsDirty = true;
            QueueDraftAutoSave();
            return true;
        }

        internal bool WebCyclePublishTitle()
        {
            // Cycling is gated by the same edit rule; the method's own result is returned only
            // when editing is allowed.
            return WebPublishCopyCanEdit && CyclePublishTitleCandidate();
        }

        internal Task<bool> WebRewritePublishCopyAsync()
        {
            // Delegates directly to the AI rewrite and returns its task.
            return ApplyCurrentPublishCopyWithAiAsync();
        }

        /// <summary>
        /// Stores the copy in the creative plan's JSON under snake_case keys. It does nothing when
        /// there is no plan. The one caller in this file has already checked that TitleCandidates
        /// is non-empty.
        /// </summary>
        private void UpdateWebPublishCopyJson(QianchuanPublishCopy publishCopy)
        {
            if (aiGraphicCreativePlan == null || publishCopy == null)
                return;
            aiGraphicCreativePlan.PublishCopyJson = DraftJsonSerializer().Serialize(new Dictionary<string, object>
            {
                { "source", aiGraphicCreativePlan.StyleSource ?? string.Empty },
                { "recommended_title", publishCopy.RecommendedTitle ?? string.Empty },
                { "title_candidates", publishCopy.TitleCandidates.ToArray() },
                { "body", publishCopy.Body ?? string.Empty },
                { "hashtags", publishCopy.Hashtags == null ? new string[0] : publishCopy.Hashtags.ToArray() }
            });
        }

        /// <summary>
        /// Returns null for any index outside the preview list instead of throwing.
        /// </summary>
        internal Image WebGenerationPreviewImage(int index)
        {
            return index >= 0 && index < aiGeneratedPreviewImages.Count ? aiGeneratedPreviewImages[index] : null;
        }

        /// <summary>
        /// Refuses while generation runs, for an index outside the page range, or when the page has
        /// no preview image.
        /// </summary>
        internal bool WebEditGenerationImage(int index)
        {
            if (aiGenerationInProgress || index < 0 || index >= generationPageCount || WebGenerationPreviewImage(index) == null)
                return false;

            // The current page state is saved before the selected page changes. Undo and redo
            // history is cleared so steps from another page cannot apply. The cached stage page
            // and view references are dropped before a new editor stage is built for the dialog.
            SaveCurrentEditorPageState();
            editorSelectedPage = index;
            editorUndoStack.Clear();
            editorRedoStack.Clear();
            RemoveCachedStagePage(2);
            ClearEditorViewReferences();

            // The dialog owner is the first visible, undisposed top-level form. Sizing uses that
            // form's screen, or the primary screen when there is none.
            Form owner = Application.OpenForms
                .Cast<Form>()
                .FirstOrDefault(form => form.TopLevel && form.Visible && !form.IsDisposed);
            Rectangle workingArea = owner == null ? Screen.PrimaryScreen.WorkingArea : Screen.FromControl(owner).WorkingArea;
            // Fits a 32-pixel margin inside the working area, bounded to 320–1500 by 360–920. A
            // 1920×1040 area gives 1500×920, and an 800×600 area gives 768×568.
            Size clientSize = new Size(
                Math.Max(320, Math.Min(1500, workingArea.Width - 32)),
                Math.Max(360, Math.Min(920, workingArea.Height - 32)));

            Action closeEditor = null;
            using (var dialog = new Form
            {
                Text = "编辑图片 · 第 " + (index + 1).ToString("00", CultureInfo.InvariantCulture) + " 张",
                StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                ShowInTaskbar = false,
                MaximizeBox = true,
                MinimizeBox = false,
                MinimumSize = new Size(Math.Min(900, clientSize.Width), Math.Min(600, clientSize.Height)),
                ClientSize = clientSize,
                BackColor = AppTheme.Bg,
                AutoScaleMode = AutoScaleMode.Dpi,
                KeyPreview = true
            })
            {
                if (owner != null && owner.Icon != null)
                    dialog.Icon = owner.Icon;
                // Closing through this callback saves the page state first. The disposed check
                // keeps a second call harmless.
                closeEditor = () =>
                {
                    SaveCurrentEditorPageState();
                    if (!dialog.IsDisposed)
                        dialog.Close();
                };
                // The editor stage receives the close callback, so its own controls can end the
                // dialog.
                Control editor = BuildFiveStepEditorStage(true, closeEditor);
                editor.Dock = DockStyle.Fill;
                dialog.Controls.Add(editor);
                // Esc goes through the same close path, and the key press is suppressed.
                dialog.KeyDown += (sender, e) =>
                {
                    if (e.KeyCode != Keys.Escape)
                        return;
                    closeEditor();
                    e.SuppressKeyPress = true;
                };
                // FormClosing runs for every way of closing, including the title bar. It saves the
                // page state and the draft.
                dialog.FormClosing += (sender, e) =>
                {
                    SaveCurrentEditorPageState();
                    SaveCurrentDraft(false, true);
                };
                // ShowDialog blocks until the editor is closed.
                if (owner == null)
                    dialog.ShowDialog();
                else
                    dialog.ShowDialog(owner);
            }

            // Editor references and history are cleared again after closing, and an autosave is
            // queued. The method returns true even if nothing was changed.
            ClearEditorViewReferences();
            editorUndoStack.Clear();
            editorRedoStack.Clear();
            QueueDraftAutoSave();
            return true;
        }

        /// <summary>
        /// Needs a preview image at the index, but the picture shown is rendered from that page's
        /// editor state at the output size.
        /// </summary>
        internal bool WebShowGenerationImagePreview(int index)
        {
            if (index < 0 || index >= generationPageCount || WebGenerationPreviewImage(index) == null)
                return false;

            Form owner = Application.OpenForms
                .Cast<Form>()
                .FirstOrDefault(form => form.TopLevel && form.Visible && !form.IsDisposed);
            Rectangle workingArea = owner == null
                ? Screen.PrimaryScreen.WorkingArea
                : Screen.FromControl(owner).WorkingArea;
            Size renderSize = GetAiGraphicOutputSize();
            // The rendered bitmap and the dialog are both disposed when the using block ends.
            using (Bitmap bitmap = EditorPosterCanvas.RenderStateToBitmap(GetOrCreateEditorPageState(index), renderSize))
            using (var dialog = new Form
            {
                Text = "大图预览 · 第 " + (index + 1).ToString("00", CultureInfo.InvariantCulture) + " 张",
                StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.Sizable,
                ShowInTaskbar = false,
                MaximizeBox = true,
                MinimizeBox = false,
                MinimumSize = new Size(720, 560),
                ClientSize = new Size(
                    Math.Min(1180, Math.Max(760, workingArea.Width - 180)),
                    Math.Min(860, Math.Max(600, workingArea.Height - 180))),
                BackColor = Color.FromArgb(20, 24, 32),
                AutoScaleMode = AutoScaleMode.Dpi,
                KeyPreview = true
            })
            {
                if (owner != null && owner.Icon != null)
                    dialog.Icon = owner.Icon;
                // Two rows: a fixed 48-pixel caption above a picture area that takes the remaining
                // height.
                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    BackColor = dialog.BackColor,
                    Margin = Padding.Empty,
                    Padding = Padding.Empty
                };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

                var caption = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "第 " + (index + 1).ToString("00", CultureInfo.InvariantCulture)
                        + " 张 · " + renderSize.Width + " × " + renderSize.Height
                        + "    双击图片或按 Esc 关闭",
                    ForeColor = Color.White,
                    BackColor = dialog.BackColor,
                    Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Regular),
                    TextAlign = ContentAlignment.MiddleCenter
                };

                var picture = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(18, 0, 18, 18),
                    BackColor = Color.FromArgb(14, 17, 24),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Image = bitmap,
                    Cursor = Cursors.Hand
                };
                // Double-clicking the picture and pressing Esc both close the dialog.
                picture.DoubleClick += (sender, e) => dialog.Close();
                dialog.KeyDown += (sender, e) =>
                {
                    if (e.KeyCode != Keys.Escape)
                        return;
                    dialog.Close();
                    e.SuppressKeyPress = true;
                };

                layout.Controls.Add(caption, 0, 0);
                layout.Controls.Add(picture, 0, 1);
                dialog.Controls.Add(layout);
                if (owner == null)
                    dialog.ShowDialog();
                else
                    dialog.ShowDialog(owner);
                // The image is detached before the outer using disposes the bitmap, so the picture
                // box does not keep a reference to a disposed image.
                picture.Image = null;
            }
            return true;
        }

        /// <summary>
        /// Shop name priority: the provider's value, then the selected product's trimmed shop name,
        /// then a placeholder label.
        /// </summary>
        internal string WebCurrentShopName
        {
            get
            {
                string providedShop = SafeProviderValue(currentShopNameProvider);
                if (!string.IsNullOrWhiteSpace(providedShop))
                    return providedShop;
                if (selectedSharedProduct != null && !string.IsNullOrWhiteSpace(selectedSharedProduct.ShopName))
                    return selectedSharedProduct.ShopName.Trim();
                return "当前登录账号";
            }
        }

        internal bool WebAnalysisReady { get { return aiGraphicProductAnalysis != null; } }
        internal bool WebAnalysisInProgress { get { return aiProfileInProgress; } }

        /// <summary>
        /// Status order is: no product, analysis running, analysis done, idle.
        /// </summary>
        internal string WebAnalysisStatus
        {
            get
            {
                if (selectedSharedProduct == null)
                    return "选择商品后点击按钮开始分析";
                if (aiProfileInProgress)
                    return (string.IsNullOrWhiteSpace(aiProfileProgressText) ? "正在分析真实商品数据" : aiProfileProgressText)
                        + "（" + ((int)aiProfileElapsed.Elapsed.TotalSeconds).ToString(CultureInfo.InvariantCulture) + "秒）";
                if (aiGraphicProductAnalysis != null)
                    return "已完成商品分析";
                return "点击底部按钮，自动分析并准备图文";
            }
        }

        internal string WebTargetAudience { get { return GetIntegratedTargetAudienceText(); } }

        /// <summary>
        /// Null product entries are dropped.
        /// </summary>
        internal IList<SharedProductRecord> WebProducts()
        {
            return LoadCurrentShopProducts().Where(product => product != null).ToList();
        }
        internal string WebProductIdentity(SharedProductRecord product) { return ProductIdentity(product); }
        /// <summary>
        /// Empty until an analysis exists. Otherwise returns up to four distinct non-blank selling
        /// points, each trimmed to 28.
        /// </summary>
        internal List<string> WebSellingPoints()
        {
            if (aiGraphicProductAnalysis == null)
                return new List<string>();
            return VerifiedAiGraphicSellingPoints()
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => TrimGraphicText(value, 28))
                .Distinct()
                .Take(4)
                .ToList();
        }
        /// <summary>
        /// Takes up to two non-blank candidates from the creative plan. With none and a product
        /// selected, it falls back to the preview title plus "product name: first selling point".
        /// </summary>
        internal List<string> WebTitleSuggestions()
        {
            if (aiGraphicProductAnalysis == null) return new List<string>();
            QianchuanPublishCopy publish = aiGraphicCreativePlan == null ? null : aiGraphicCreativePlan.PublishCopy;
            var list = publish == null || publish.TitleCandidates == null
                ? new List<string>()
                : publish.TitleCandidates.Where(value => !string.IsNullOrWhiteSpace(value)).Take(2).ToList();
            if (selectedSharedProduct != null && list.Count == 0)
            {
                list.Add(BuildContentPlanPreviewTitle());
                string firstPoint = VerifiedAiGraphicSellingPoints().FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(firstPoint))
                    list.Add(TrimGraphicText(selectedSharedProduct.Name, 14) + "：" + TrimGraphicText(firstPoint, 20));
            }
            // Distinct runs after the fallback, so a repeated fallback title collapses to one
            // entry.
            return list.Distinct().Take(2).ToList();
        }
        /// <summary>
        /// Always offers the same three directions, each with its description, the current page
        /// count and a layout label.
        /// </summary>
        internal List<Dictionary<string, object>> WebDirectionOptions()
        {
            return new[] { "痛点切入", "场景种草", "卖点清单" }.Select(direction => new Dictionary<string,object>{
                {"name", direction}, {"description", BuildIntegratedDirectionDescription(direction)}, {"pageCount", generationPageCount}, {"layout", DirectionLayoutLabel(direction)}
            }).ToList();
        }
        /// <summary>
        /// Null pages are dropped before numbering, so the index runs from 1 over the remaining
        /// pages only.
        /// </summary>
        internal List<Dictionary<string, object>> WebStructurePages()
        {
            var pages = (contentPlanState.StructurePages ?? new List<StructurePage>())
                .Where(page => page != null).ToList();
            return pages.Select((page, index) => new Dictionary<string, object>{
                {"index", index + 1}, {"role", page.Role ?? string.Empty}, {"title", page.Title ?? string.Empty}, {"copy", page.Copy ?? string.Empty}
            }).ToList();
        }
    }
}
