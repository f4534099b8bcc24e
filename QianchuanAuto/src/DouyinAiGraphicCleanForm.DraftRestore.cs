/*
 * Restores a saved AI graphic draft project into this form's live state and converts between the
 * runtime analysis, brief and editor page objects and their flat draft records.
 * RestoreDraftProject drives the flow. It loads the project file, saves and resets the current
 * workflow, then copies plan settings. It rebuilds the analysis and creative plan through the
 * FromDraft helpers and reloads images from paths relative to the project folder. After that it
 * rebuilds layer pages and then editor page states. That order matters because FromDraftPage reads
 * the images and layer pages already loaded for each page index. While the copy runs, the
 * restoringDraft flag stays set, and the draft is saved once more only after a successful restore.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Maps a live analysis result into its draft record and returns null for null input. The
        /// selling points and usage scenarios are copied into new lists with ToList, so the draft
        /// does not share list instances with the analysis. FromDraftAnalysis performs the reverse
        /// mapping.
        /// </summary>
        private static DouyinAiGraphicCleanForm.AiGraphicDraftAnalysis ToDraftAnalysis(QianchuanProductAnalysisResult analysis)
        {
            if (analysis == null)
                return null;
            return new DouyinAiGraphicCleanForm.AiGraphicDraftAnalysis
            {
                ProductProfileJson = analysis.ProductProfileJson,
                SellingPointsJson = analysis.SellingPointsJson,
                ProductType = analysis.ProductType,
                Category = analysis.Category,
                AppearanceSummary = analysis.AppearanceSummary,
                TargetAudience = analysis.TargetAudience,
                SellingPoints = analysis.SellingPoints.ToList<string>(),
                UsageScenarios = analysis.UsageScenarios.ToList<string>()
            };
        }

        /// <summary>
        /// Copies the typed brief fields and stores the loose Raw dictionary as a JSON string made
        /// by the given serializer, or as an empty string when Raw is null. FromDraftCreativePlan
        /// parses RawJson back, and if that gives no dictionary it rebuilds one from the typed
        /// fields.
        /// </summary>
        private static DouyinAiGraphicCleanForm.AiGraphicDraftBrief ToDraftBrief(JavaScriptSerializer serializer, QianchuanCreativeBrief brief)
        {
            if (brief == null)
                return null;
            return new DouyinAiGraphicCleanForm.AiGraphicDraftBrief
            {
                Index = brief.Index,
                ConceptName = brief.ConceptName,
                Objective = brief.Objective,
                PrimarySellingPoint = brief.PrimarySellingPoint,
                Scene = brief.Scene,
                Composition = brief.Composition,
                Camera = brief.Camera,
                Lighting = brief.Lighting,
                Palette = brief.Palette,
                Headline = brief.Headline,
                Subcopy = brief.Subcopy,
                TextZone = brief.TextZone,
                Differentiation = brief.Differentiation,
                RawJson = brief.Raw == null ? string.Empty : serializer.Serialize(brief.Raw)
            };
        }

        /// <summary>
        /// Flattens one editor page into plain serializable values. Each RectangleF becomes four
        /// floats, the colour becomes an ARGB int and the alignment becomes its enum int. The index
        /// comes from the caller rather than from the state. FromDraftPage rebuilds the state from
        /// these fields and falls back to defaults for out-of-range values.
        /// </summary>
        private static DouyinAiGraphicCleanForm.AiGraphicDraftPage ToDraftPage(int index, DouyinAiGraphicCleanForm.EditorPageState state)
        {
            if (state == null)
                return null;
            return new DouyinAiGraphicCleanForm.AiGraphicDraftPage
            {
                Index = index,
                TitleText = state.TitleText,
                SubtitleText = state.SubtitleText,
                FontFamilyName = state.FontFamilyName,
                TitleFontSize = state.TitleFontSize,
                BoldTitle = state.BoldTitle,
                TextColorArgb = state.TextColor.ToArgb(),
                TextAlignment = (int)state.TextAlignment,
                TitleX = state.TitleBounds.X,
                TitleY = state.TitleBounds.Y,
                TitleWidth = state.TitleBounds.Width,
                TitleHeight = state.TitleBounds.Height,
                SubtitleX = state.SubtitleBounds.X,
                SubtitleY = state.SubtitleBounds.Y,
                SubtitleWidth = state.SubtitleBounds.Width,
                SubtitleHeight = state.SubtitleBounds.Height,
                ProductX = state.ProductBounds.X,
                ProductY = state.ProductBounds.Y,
                ProductWidth = state.ProductBounds.Width,
                ProductHeight = state.ProductBounds.Height,
                DecorationX = state.DecorationBounds.X,
                DecorationY = state.DecorationBounds.Y,
                DecorationWidth = state.DecorationBounds.Width,
                DecorationHeight = state.DecorationBounds.Height,
                TitleVisible = state.TitleVisible,
                SubtitleVisible = state.SubtitleVisible,
                ProductVisible = state.ProductVisible,
                DecorationVisible = state.DecorationVisible,
                BackgroundVisible = state.BackgroundVisible,
                TitleLocked = state.TitleLocked,
                SubtitleLocked = state.SubtitleLocked,
                ProductLocked = state.ProductLocked,
                DecorationLocked = state.DecorationLocked,
                BackgroundLocked = state.BackgroundLocked
            };
        }

        /// <summary>
        /// Picks one status label by checking conditions in priority order, and the first match
        /// wins. A recorded export folder outranks everything, even a generation in progress.
        /// Example: with 3 of 6 pages generated, no export and no running job, the result is the
        /// resume label when a failure is flagged and the generating label otherwise.
        /// </summary>
        private string GetCurrentDraftStatus()
        {
            if (!string.IsNullOrWhiteSpace(lastPublishOutputDirectory))
                return "已导出";
            if (aiGenerationInProgress)
                return "生成中";
            // The page count must be positive here, otherwise 0 completed of 0 pages would count
            // as fully generated. Once every page is generated, the label depends on whether the
            // workflow has reached stage 2 or beyond.
            if (aiGenerationCompletedCount >= generationPageCount && generationPageCount > 0)
                return currentStage >= 2 ? "编辑中" : "已生成";
            if (aiGenerationCompletedCount > 0)
                return aiGenerationHasFailure ? "待续传" : "生成中";
            if (aiGraphicCreativePlan != null)
                return "方案已完成";
            return aiGraphicProductAnalysis != null ? "商品已分析" : "草稿";
        }

        /// <summary>
        /// Builds a display name as "product · shop" and substitutes a placeholder for a blank name
        /// or a blank shop independently. A null product gets a separate whole-project placeholder.
        /// </summary>
        private static string BuildDraftProjectName(SharedProductRecord product)
        {
            if (product == null)
                return "未命名 AI 图文项目";
            string productName = string.IsNullOrWhiteSpace(product.Name) ? "未命名商品" : product.Name;
            string shopName = string.IsNullOrWhiteSpace(product.ShopName) ? "未命名店铺" : product.ShopName;
            return productName + " · " + shopName;
        }

        /// <summary>
        /// Returns false when the file cannot be loaded, has no product, or throws during restore.
        /// It returns true only after the state is applied and the draft is saved again.
        /// recoveredFromCrash only changes the wording of the final status message.
        /// </summary>
        private bool RestoreDraftProject(string projectPath, bool recoveredFromCrash)
        {
            DouyinAiGraphicCleanForm.AiGraphicDraftProject draftProject = DouyinAiGraphicCleanForm.LoadDraftProject(projectPath);
            // A draft without a product cannot be restored, because the product identity and
            // project name both derive from it.
            if (draftProject == null || draftProject.Product == null)
            {
                InlineWorkspaceFeedback.Notice(this, "草稿文件已损坏或缺少商品信息，无法恢复。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            // Set for the whole restore and cleared in the finally block, so an exception cannot
            // leave it set.
            this.restoringDraft = true;
            try
            {
                // Persists the currently open project before ResetAiGraphicWorkflow discards its
                // state, but only when a product and a project folder are both present.
                if (this.selectedSharedProduct != null && !string.IsNullOrWhiteSpace(this.currentDraftProjectDirectory))
                    this.SaveCurrentDraft(false, false);
                this.ResetAiGraphicWorkflow();
                this.selectedSharedProduct = draftProject.Product;
                this.webUploadProductIdentity = ProductIdentity(this.selectedSharedProduct);
                this.webUploadPlanName = draftProject.UploadPlanName ?? string.Empty;
                this.webUploadPlanId = draftProject.UploadPlanId ?? string.Empty;
                this.webUploadShopName = draftProject.UploadShopName ?? string.Empty;
                this.RestoreWebMusic(draftProject.UploadMusic);
                // Clamps the page count to the range 3 to 12 and treats zero or a negative value
                // as 6. Examples: 0 gives 6, 2 gives 3, 20 gives 12 and 8 stays 8.
                this.generationPageCount = Math.Max(3, Math.Min(12, draftProject.GenerationPageCount <= 0 ? 6 : draftProject.GenerationPageCount));
                this.contentPlanState.PageCount = this.generationPageCount;
                this.contentPlanState.GoalType = DouyinAiGraphicCleanForm.NormalizeAiGraphicGoalType(draftProject.GoalType);
                this.contentPlanState.SelectedDirection = DouyinAiGraphicCleanForm.NormalizeAiGraphicPlanDirection(draftProject.PlanDirection, this.contentPlanState.GoalType);
                this.contentPlanState.UserIdea = draftProject.UserIdea ?? string.Empty;
                this.contentPlanState.SelectedScenes = draftProject.SelectedScenes ?? new List<string>();
                this.contentPlanState.CustomScene = draftProject.CustomScene ?? string.Empty;
                this.contentPlanState.RecommendedStyle = draftProject.RecommendedStyle ?? "真实自然";
                this.contentPlanState.ImageRatio = string.IsNullOrWhiteSpace(draftProject.ImageRatio) ? "1:1 方图" : draftProject.ImageRatio;
                this.contentPlanState.PrimaryCategory = draftProject.PrimaryCategory ?? string.Empty;
                this.contentPlanState.SecondaryCategory = draftProject.SecondaryCategory ?? string.Empty;
                this.contentPlanState.ClassificationConfidence = draftProject.ClassificationConfidence;
                this.contentPlanState.CategorySource = draftProject.CategorySource ?? string.Empty;
                this.contentPlanState.PlatformCategoryId = draftProject.PlatformCategoryId ?? string.Empty;
                this.contentPlanState.PlatformCategoryName = draftProject.PlatformCategoryName ?? string.Empty;
                // Older drafts may store either flag. Both collapse into one value, and confirmed
                // is then made to mirror corrected.
                this.contentPlanState.CategoryUserCorrected = draftProject.CategoryUserCorrected || draftProject.CategoryUserConfirmed;
                this.contentPlanState.CategoryUserConfirmed = this.contentPlanState.CategoryUserCorrected;
                this.contentPlanState.AppliedFallbackRule = draftProject.AppliedFallbackRule;
                this.contentPlanState.ConfirmedFacts = draftProject.ConfirmedFacts ?? new List<string>();
                this.contentPlanState.MissingRequiredFields = draftProject.MissingRequiredFields ?? new List<string>();
                this.contentPlanState.RiskTags = draftProject.RiskTags ?? new List<string>();
                this.contentPlanState.AllowedImageTemplates = draftProject.AllowedImageTemplates ?? new List<string>();
                this.contentPlanState.AllowedVideoTemplates = draftProject.AllowedVideoTemplates ?? new List<string>();
                this.contentPlanState.DisabledTemplates = draftProject.DisabledTemplates ?? new List<string>();
                // The plan state matches what is on disk right after loading, so it starts clean.
                this.contentPlanState.IsDirty = false;
                this.aiGraphicProductAnalysis = DouyinAiGraphicCleanForm.FromDraftAnalysis(draftProject.Analysis);
                // Passes the saved secondary category only when the user corrected the category.
                // Otherwise null is passed, so classification is derived afresh.
                this.RefreshAiGraphicClassification(this.contentPlanState.CategoryUserCorrected ? draftProject.SecondaryCategory : null, false);
                this.aiGraphicCreativePlan = DouyinAiGraphicCleanForm.FromDraftCreativePlan(draftProject);
                this.aiGraphicCreativePlanSignature = draftProject.CreativePlanSignature ?? string.Empty;
                // The saved title index is clamped against the publish copy of the rebuilt plan,
                // which is null when no briefs were saved.
                this.publishTitleCandidateIndex = ClampPublishTitleCandidateIndex(this.aiGraphicCreativePlan == null ? null : this.aiGraphicCreativePlan.PublishCopy, draftProject.PublishTitleCandidateIndex);
                if (this.aiGraphicCreativePlan != null)
                {
                    // Rebuilds one structure page per brief. The role comes from the brief's
                    // position and the total count, and the title is the headline with the concept
                    // name as fallback. The image prompt joins the non-blank scene, composition,
                    // camera, lighting and palette with a full-width comma. Example: scene "厨房"
                    // and lighting "暖光", with the other three blank, give "厨房，暖光".
                    this.contentPlanState.StructurePages = this.aiGraphicCreativePlan.Briefs.Select<QianchuanCreativeBrief, DouyinAiGraphicCleanForm.StructurePage>((Func<QianchuanCreativeBrief, int, DouyinAiGraphicCleanForm.StructurePage>)((brief, index) => new DouyinAiGraphicCleanForm.StructurePage()
                    {
                        Role = DouyinAiGraphicCleanForm.CanonicalStructureRole(index, this.aiGraphicCreativePlan.Briefs.Count),
                        Title = !string.IsNullOrWhiteSpace(brief.Headline) ? brief.Headline : brief.ConceptName,
                        Copy = brief.Subcopy,
                        Scene = brief.Scene,
                        LayoutType = brief.Composition,
                        ImagePrompt = string.Join("，", ((IEnumerable<string>)new string[5]
                        {
                            brief.Scene,
                            brief.Composition,
                            brief.Camera,
                            brief.Lighting,
                            brief.Palette
                        }).Where<string>((Func<string, bool>)(value => !string.IsNullOrWhiteSpace(value))).ToArray<string>())
                    })).ToList<DouyinAiGraphicCleanForm.StructurePage>();
                    this.RefreshStructurePagePrompts();
                }
                else
                {
                    // Without a saved creative plan, the structure pages come from the selected
                    // direction instead.
                    this.contentPlanState.StructurePages = this.BuildIntegratedStructurePages(this.contentPlanState.SelectedDirection);
                    this.RefreshStructurePagePrompts();
                }
                this.aiGenerationSignature = draftProject.GenerationSignature ?? string.Empty;
                // Delivery state is cleared before the pending job fields are restored from the
                // draft.
                this.ClearAiGraphicDelivery();
                this.aiGraphicPendingJobId = draftProject.GenerationJobId ?? string.Empty;
                this.aiGraphicPendingJobPages = (draftProject.GenerationJobPages ?? new List<int>()).ToList<int>();
                // The pending job is kept only if every page index lies in [0, pageCount) and none
                // repeats. Otherwise both the job id and the page list are dropped. Example: with
                // 6 pages, [1, 6] is dropped because 6 is out of range, and [2, 2] is dropped
                // because of the duplicate.
                if (this.aiGraphicPendingJobPages.Any<int>((Func<int, bool>)(index => index < 0 || index >= this.generationPageCount)) || this.aiGraphicPendingJobPages.Distinct<int>().Count<int>() != this.aiGraphicPendingJobPages.Count)
                {
                    this.aiGraphicPendingJobId = string.Empty;
                    this.aiGraphicPendingJobPages.Clear();
                }
                this.aiGenerationHasFailure = draftProject.GenerationHasFailure;
                // The stored credit error is passed through AiImageCreditError.Message before
                // being kept.
                this.aiGenerationCreditError = AiImageCreditError.Message(draftProject.GenerationCreditError, null);
                // Images must be loaded before the layer pages and editor page states below,
                // because FromDraftPage looks them up by page index.
                this.LoadDraftGeneratedImages(projectPath, draftProject);
                // Null layer page entries in the draft are skipped rather than added.
                this.aiGeneratedLayerPages.Clear();
                foreach (DouyinAiGraphicCleanForm.AiGraphicDraftLayerPage layerPage in draftProject.LayerPages ?? new List<DouyinAiGraphicCleanForm.AiGraphicDraftLayerPage>())
                {
                    if (layerPage != null)
                        this.aiGeneratedLayerPages.Add(DouyinAiGraphicCleanForm.FromDraftLayerPage(layerPage));
                }
                // Counts the leading run of non-null preview images. Example: previews [img, img,
                // null, img] give 2.
                this.aiGenerationCompletedCount = 0;
                while (this.aiGenerationCompletedCount < this.aiGeneratedPreviewImages.Count && this.aiGeneratedPreviewImages[this.aiGenerationCompletedCount] != null)
                    ++this.aiGenerationCompletedCount;
                this.aiGenerationCompletedCount = Math.Min(this.generationPageCount, this.aiGenerationCompletedCount);
                // The completed count used from here on comes from CountAiGraphicGeneratedPages.
                this.aiGenerationCompletedCount = this.CountAiGraphicGeneratedPages();
                // A surviving pending job means an earlier run did not finish, so the failure flag
                // is set and the resume path is offered.
                if (!string.IsNullOrWhiteSpace(this.aiGraphicPendingJobId))
                    this.aiGenerationHasFailure = true;
                // Resumption starts at the first slot after the pages counted as generated.
                this.aiGenerationResumeIndex = this.aiGenerationCompletedCount;
                // If the draft recorded more completed pages than are present now, for example
                // because image files are missing, a failure is flagged. Example: saved 5, found 3
                // of 6, so the failure flag is set.
                if (this.aiGenerationCompletedCount < this.generationPageCount && draftProject.GenerationCompletedCount > this.aiGenerationCompletedCount)
                    this.aiGenerationHasFailure = true;
                // Clamps the selected page to [0, pageCount - 1], and the editor version is at
                // least 1.
                this.editorSelectedPage = Math.Max(0, Math.Min(this.generationPageCount - 1, draftProject.EditorSelectedPage));
                this.editorVersion = Math.Max(1, draftProject.EditorVersion);
                this.editorPageStates.Clear();
                foreach (DouyinAiGraphicCleanForm.AiGraphicDraftPage aiGraphicDraftPage in draftProject.Pages ?? new List<DouyinAiGraphicCleanForm.AiGraphicDraftPage>())
                {
                    // Entries with a null value or an out-of-range index are skipped. A later
                    // entry with the same index overwrites an earlier one in the dictionary.
                    if (aiGraphicDraftPage != null && aiGraphicDraftPage.Index >= 0 && aiGraphicDraftPage.Index < this.generationPageCount)
                        this.editorPageStates[aiGraphicDraftPage.Index] = this.FromDraftPage(aiGraphicDraftPage);
                }
                // A null publish field keeps the current value instead of blanking it.
                this.workTitleValue = draftProject.PublishTitle ?? this.workTitleValue;
                this.workDescriptionValue = draftProject.PublishBody ?? this.workDescriptionValue;
                // These arrays are reached through the type name, so their first slot is updated
                // at type level, not only for this form instance.
                DouyinAiGraphicCleanForm.PublishContentTitles[0] = draftProject.PublishTitle ?? DouyinAiGraphicCleanForm.PublishContentTitles[0];
                DouyinAiGraphicCleanForm.PublishContentBodies[0] = draftProject.PublishBody ?? DouyinAiGraphicCleanForm.PublishContentBodies[0];
                DouyinAiGraphicCleanForm.PublishContentTags[0] = draftProject.PublishTags ?? DouyinAiGraphicCleanForm.PublishContentTags[0];
                this.lastPublishOutputDirectory = draftProject.LastExportDirectory ?? string.Empty;
                this.selectedPublishContentIndex = 0;
                // Falls back to the name of the folder that holds the project file. Example: a
                // project file at drafts\p1\draft.json gives the id p1.
                this.currentDraftProjectId = string.IsNullOrWhiteSpace(draftProject.ProjectId) ? Path.GetFileName(Path.GetDirectoryName(projectPath)) : draftProject.ProjectId;
                this.currentDraftProjectDirectory = Path.GetDirectoryName(projectPath);
                // Everything was just read from disk, so the saved-count baseline equals the
                // loaded preview slots and the dirty index sets start empty.
                this.draftSavedGeneratedCount = this.aiGeneratedPreviewImages.Count;
                this.draftDirtyPreviewIndices.Clear();
                this.draftDirtyLayerIndices.Clear();
                this.lastDraftSaveAt = DouyinAiGraphicCleanForm.ParseDraftDate(draftProject.UpdatedAt);
                this.UpdateSelectedSharedProduct(this.selectedSharedProduct, false);
                this.currentStage = -1;
                // Maps the stored stage into the current workflow based on the schema version. If
                // not every page is generated, the stage is capped at 1. Example: a saved later
                // stage with 4 of 6 pages shows stage 1.
                int stage = MapDraftStageToCurrentWorkflow(draftProject.SchemaVersion, draftProject.CurrentStage);
                if (this.aiGenerationCompletedCount < this.generationPageCount)
                    stage = Math.Min(1, stage);
                this.ShowStage(stage);
                this.UpdateAiProfileUi();
                this.UpdateAiGenerationUi();
                // This project is now open, so no recovery prompt remains pending.
                this.pendingRecoveryProjectPath = string.Empty;
                this.ShowAiWorkflowStatus(recoveredFromCrash ? "已恢复异常项目：保留了 " + this.aiGenerationCompletedCount + " / " + this.generationPageCount + " 张，点击“继续生成”可从断点续跑。" : "草稿已恢复：" + DouyinAiGraphicCleanForm.BuildDraftProjectName(this.selectedSharedProduct));
            }
            catch (Exception ex)
            {
                // On any exception the user is told and false is returned. The finally block still
                // clears restoringDraft, and the closing save is not reached.
                InlineWorkspaceFeedback.Notice(this, "草稿恢复失败：\r\n" + ex.Message, "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            finally
            {
                this.restoringDraft = false;
            }
            // Runs only after a successful restore, once restoringDraft has been cleared.
            this.SaveCurrentDraft(false, true);
            return true;
        }

        /// <summary>
        /// Rebuilds the preview list with one slot per saved file entry, in order. A blank, missing
        /// or unreadable path leaves a null slot, so slots stay aligned with page indices. Previous
        /// previews are disposed first. The background, product and decoration lists are then
        /// loaded the same way from the project folder.
        /// </summary>
        private void LoadDraftGeneratedImages(string projectPath, DouyinAiGraphicCleanForm.AiGraphicDraftProject project)
        {
            this.DisposeGeneratedPreviewImages();
            this.aiGeneratedImageUrls.Clear();
            string directoryName = Path.GetDirectoryName(projectPath);
            foreach (string relativePath in project.GeneratedImageFiles ?? new List<string>())
            {
                Image image = null;
                try
                {
                    string path = string.IsNullOrWhiteSpace(relativePath) ? string.Empty : Path.Combine(directoryName, relativePath);
                    if (File.Exists(path))
                    {
                        // Image.FromFile keeps the file locked until the image is disposed.
                        // Copying into a new Bitmap and disposing the original releases the file
                        // while keeping the pixels.
                        using (Image original = Image.FromFile(path))
                        {
                            image = new Bitmap(original);
                        }
                    }
                }
                catch
                {
                    // Any load failure leaves this slot as null rather than aborting the whole
                    // list.
                    if (image != null)
                        image.Dispose();
                    image = null;
                }
                this.aiGeneratedPreviewImages.Add(image);
            }
            foreach (string url in project.GeneratedImageUrls ?? new List<string>())
                this.aiGeneratedImageUrls.Add(url ?? string.Empty);
            // Pads the URL list with empty strings up to the preview count. Example: 4 previews
            // and 2 URLs get 2 empty entries appended. Extra URLs beyond the preview count are
            // left as they are.
            while (this.aiGeneratedImageUrls.Count < this.aiGeneratedPreviewImages.Count)
                this.aiGeneratedImageUrls.Add(string.Empty);
            LoadDraftLayerImageList(directoryName, project.GeneratedBackgroundFiles, this.aiGeneratedBackgroundImages);
            LoadDraftLayerImageList(directoryName, project.GeneratedProductFiles, this.aiGeneratedProductImages);
            LoadDraftLayerImageList(directoryName, project.GeneratedDecorationFiles, this.aiGeneratedDecorationImages);
        }

        /// <summary>
        /// Clears the destination and then adds one entry per path, with null for a blank, missing
        /// or unreadable file, so positions match the saved order. A null path list leaves the
        /// destination empty.
        /// </summary>
        private static void LoadDraftLayerImageList(string projectDirectory, IEnumerable<string> relativePaths, IList<Image> destination)
        {
            destination.Clear();
            foreach (string relativePath in relativePaths ?? Enumerable.Empty<string>())
            {
                Image image = null;
                try
                {
                    string path = string.IsNullOrWhiteSpace(relativePath) ? string.Empty : Path.Combine(projectDirectory, relativePath);
                    if (File.Exists(path))
                    {
                        using (Image original = Image.FromFile(path))
                        {
                            image = new Bitmap(original);
                        }
                    }
                }
                catch
                {
                    if (image != null)
                        image.Dispose();
                    image = null;
                }
                destination.Add(image);
            }
        }

        /// <summary>
        /// The page argument is not null-checked, and RestoreDraftProject filters out nulls before
        /// calling. The saved quality issues are appended to the new result's list.
        /// </summary>
        private static QianchuanLayerPage FromDraftLayerPage(AiGraphicDraftLayerPage page)
        {
            QianchuanLayerPage result = new QianchuanLayerPage
            {
                Slot = page.Slot,
                IndependentLayers = page.IndependentLayers,
                QualityStatus = page.QualityStatus,
                QualityScore = page.QualityScore,
                ReviewRequired = page.ReviewRequired,
                VerificationStatus = page.VerificationStatus,
                ProductCutoutStatus = page.ProductCutoutStatus,
                BackgroundStatus = page.BackgroundStatus,
                IdentityStatus = page.IdentityStatus,
                LayerCompleteness = page.LayerCompleteness,
                SafetyStatus = page.SafetyStatus,
                BackgroundRetryCount = page.BackgroundRetryCount,
                TitleText = page.TitleText,
                SubtitleText = page.SubtitleText,
                FontFamilyName = page.FontFamilyName,
                TitleFontSize = page.TitleFontSize,
                BoldTitle = page.BoldTitle,
                TextColorArgb = page.TextColorArgb,
                TextAlignment = Enum.IsDefined(typeof(StringAlignment), page.TextAlignment) ? (StringAlignment)page.TextAlignment : StringAlignment.Center,
                TitleBounds = new RectangleF(page.TitleX, page.TitleY, page.TitleWidth, page.TitleHeight),
                SubtitleBounds = new RectangleF(page.SubtitleX, page.SubtitleY, page.SubtitleWidth, page.SubtitleHeight),
                ProductBounds = new RectangleF(page.ProductX, page.ProductY, page.ProductWidth, page.ProductHeight),
                DecorationBounds = new RectangleF(page.DecorationX, page.DecorationY, page.DecorationWidth, page.DecorationHeight)
            };
            result.QualityIssues.AddRange(page.QualityIssues ?? new List<string>());
            return result;
        }

        /// <summary>
        /// Reverses ToDraftAnalysis and returns null for null input. A null selling-point or
        /// scenario list adds nothing.
        /// </summary>
        private static QianchuanProductAnalysisResult FromDraftAnalysis(DouyinAiGraphicCleanForm.AiGraphicDraftAnalysis value)
        {
            if (value == null)
                return null;
            QianchuanProductAnalysisResult result = new QianchuanProductAnalysisResult
            {
                ProductProfileJson = value.ProductProfileJson,
                SellingPointsJson = value.SellingPointsJson,
                ProductType = value.ProductType,
                Category = value.Category,
                AppearanceSummary = value.AppearanceSummary,
                TargetAudience = value.TargetAudience
            };
            result.SellingPoints.AddRange(value.SellingPoints ?? new List<string>());
            result.UsageScenarios.AddRange(value.UsageScenarios ?? new List<string>());
            return result;
        }

        /// <summary>
        /// Returns null when the draft has no briefs, even if plan or publish JSON was saved.
        /// Publish copy is parsed only when its JSON is non-blank. A source value of
        /// "local_product_analysis" marks it as local and also sets StyleSource. A parse error is
        /// logged and leaves PublishCopy unset.
        /// </summary>
        private static QianchuanCreativePlanResult FromDraftCreativePlan(DouyinAiGraphicCleanForm.AiGraphicDraftProject project)
        {
            if (project == null || project.Briefs == null || project.Briefs.Count == 0)
                return null;
            JavaScriptSerializer serializer = DouyinAiGraphicCleanForm.DraftJsonSerializer();
            QianchuanCreativePlanResult result = new QianchuanCreativePlanResult
            {
                CreativePlanJson = project.CreativePlanJson ?? string.Empty,
                PublishCopyJson = project.PublishCopyJson ?? string.Empty
            };
            if (!string.IsNullOrWhiteSpace(result.PublishCopyJson))
            {
                try
                {
                    Dictionary<string, object> publishRoot = serializer.DeserializeObject(result.PublishCopyJson) as Dictionary<string, object>;
                    bool isLocalPublishCopy = publishRoot != null &&
                        publishRoot.TryGetValue("source", out object source) &&
                        string.Equals(Convert.ToString(source), "local_product_analysis", StringComparison.Ordinal);
                    result.PublishCopy = QianchuanAiService.ParsePublishCopyObject(publishRoot, isLocalPublishCopy);
                    if (isLocalPublishCopy)
                        result.StyleSource = "local_product_analysis";
                }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:76379 DouyinAiGraphicCleanForm.FromDraftCreativePlan", null); }
            }
            // Null brief entries are skipped, so the brief count can be smaller than the saved
            // list.
            foreach (DouyinAiGraphicCleanForm.AiGraphicDraftBrief draftBrief in project.Briefs.Where<DouyinAiGraphicCleanForm.AiGraphicDraftBrief>((Func<DouyinAiGraphicCleanForm.AiGraphicDraftBrief, bool>)(item => item != null)))
            {
                Dictionary<string, object> dictionary = null;
                try
                {
                    // A parse error or a non-object JSON value leaves the dictionary null, which
                    // triggers the rebuild below.
                    dictionary = serializer.DeserializeObject(draftBrief.RawJson ?? string.Empty) as Dictionary<string, object>;
                }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:76385 DouyinAiGraphicCleanForm.FromDraftCreativePlan", null); }
                // Rebuilds the raw dictionary from the typed fields under snake_case keys, so
                // every brief ends up with a non-null Raw.
                if (dictionary == null)
                {
                    dictionary = new Dictionary<string, object>()
                    {
                        {
                            "concept_name",
                            draftBrief.ConceptName ?? string.Empty
                        },
                        {
                            "objective",
                            draftBrief.Objective ?? string.Empty
                        },
                        {
                            "primary_selling_point",
                            draftBrief.PrimarySellingPoint ?? string.Empty
                        },
                        {
                            "scene",
                            draftBrief.Scene ?? string.Empty
                        },
                        {
                            "composition",
                            draftBrief.Composition ?? string.Empty
                        },
                        {
                            "camera",
                            draftBrief.Camera ?? string.Empty
                        },
                        {
                            "lighting",
                            draftBrief.Lighting ?? string.Empty
                        },
                        {
                            "palette",
                            draftBrief.Palette ?? string.Empty
                        },
                        {
                            "headline",
                            draftBrief.Headline ?? string.Empty
                        },
                        {
                            "subcopy",
                            draftBrief.Subcopy ?? string.Empty
                        },
                        {
                            "text_zone",
                            draftBrief.TextZone ?? string.Empty
                        },
                        {
                            "differentiation",
                            draftBrief.Differentiation ?? string.Empty
                        }
                    };
                }
                // Only the first brief added can supply the visual system JSON.
                if (result.Briefs.Count == 0 && dictionary.TryGetValue("visual_system", out object visualSystem))
                    result.VisualSystemJson = serializer.Serialize(visualSystem);
                // Stays on the project's recommended style once that style is non-blank, because
                // later iterations see a non-empty name.
                if (string.IsNullOrWhiteSpace(result.StyleName))
                    result.StyleName = project.RecommendedStyle;
                // Keeping the parsed or rebuilt dictionary as Raw lets ToDraftBrief serialize it
                // again on the next save.
                result.Briefs.Add(new QianchuanCreativeBrief()
                {
                    Index = draftBrief.Index,
                    ConceptName = draftBrief.ConceptName,
                    Objective = draftBrief.Objective,
                    PrimarySellingPoint = draftBrief.PrimarySellingPoint,
                    Scene = draftBrief.Scene,
                    Composition = draftBrief.Composition,
                    Camera = draftBrief.Camera,
                    Lighting = draftBrief.Lighting,
                    Palette = draftBrief.Palette,
                    Headline = draftBrief.Headline,
                    Subcopy = draftBrief.Subcopy,
                    TextZone = draftBrief.TextZone,
                    Differentiation = draftBrief.Differentiation,
                    Raw = dictionary
                });
            }
            return result;
        }

        /// <summary>
        /// Must run after images and layer pages are loaded, because every image and the layer page
        /// are looked up by page.Index. A blank font falls back to "Microsoft YaHei UI", a size of
        /// zero or less falls back to 72, and an undefined alignment int falls back to Center.
        /// Product stays visible only if saved visible and either there is no layer page, the page
        /// is not independent-layer, or independent layer assets exist. Decoration needs an actual
        /// image to be visible.
        /// </summary>
        private DouyinAiGraphicCleanForm.EditorPageState FromDraftPage(DouyinAiGraphicCleanForm.AiGraphicDraftPage page)
        {
            QianchuanLayerPage generatedLayerPage = this.GetGeneratedLayerPage(page.Index);
            bool hasIndependentLayerAssets = HasIndependentLayerAssets(page.Index);
            return new DouyinAiGraphicCleanForm.EditorPageState()
            {
                BackgroundImage = this.GetEditorBackgroundImage(page.Index),
                ProductImage = this.GetEditorProductImage(page.Index),
                DecorationImage = this.GetEditorDecorationImage(page.Index),
                TitleText = page.TitleText,
                SubtitleText = page.SubtitleText,
                FontFamilyName = string.IsNullOrWhiteSpace(page.FontFamilyName) ? "Microsoft YaHei UI" : page.FontFamilyName,
                TitleFontSize = page.TitleFontSize <= 0f ? 72f : page.TitleFontSize,
                BoldTitle = page.BoldTitle,
                TextColor = Color.FromArgb(page.TextColorArgb),
                TextAlignment = Enum.IsDefined(typeof(StringAlignment), page.TextAlignment) ? (StringAlignment)page.TextAlignment : StringAlignment.Center,
                TitleBounds = new RectangleF(page.TitleX, page.TitleY, page.TitleWidth, page.TitleHeight),
                SubtitleBounds = new RectangleF(page.SubtitleX, page.SubtitleY, page.SubtitleWidth, page.SubtitleHeight),
                ProductBounds = new RectangleF(page.ProductX, page.ProductY, page.ProductWidth, page.ProductHeight),
                DecorationBounds = new RectangleF(page.DecorationX, page.DecorationY, page.DecorationWidth, page.DecorationHeight),
                TitleVisible = page.TitleVisible,
                SubtitleVisible = page.SubtitleVisible,
                ProductVisible = page.ProductVisible && (generatedLayerPage == null || !generatedLayerPage.IndependentLayers || hasIndependentLayerAssets),
                DecorationVisible = page.DecorationVisible && this.GetEditorDecorationImage(page.Index) != null,
                BackgroundVisible = page.BackgroundVisible,
                TitleLocked = page.TitleLocked,
                SubtitleLocked = page.SubtitleLocked,
                ProductLocked = page.ProductLocked,
                DecorationLocked = page.DecorationLocked,
                BackgroundLocked = page.BackgroundLocked
            };
        }
    }
}
