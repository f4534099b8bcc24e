/*
 * Regenerates one page of the AI graphic plan and stores its preview and layer images on the form.
 * RegenerateCurrentEditorPage is the event entry point and only logs failures.
 * AutoFixCurrentEditorPageAsync checks that no other run is active, picks the page, owns the
 * cancellation source and busy state, and then calls GenerateAndStoreAiGraphicPageAsync. That
 * method builds a request from the creative brief, product analysis and content plan, loads the
 * returned images, rejects pages that fail the quality gate, and stores only pages that pass. The
 * fields aiGenerationInProgress and aiGenerationCancellation mark the single running generation.
 */
using System;
using System.CodeDom.Compiler;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private async Task<GeneratedLayerPageResult> GenerateAndStoreAiGraphicPageAsync(
            int index,
            string[] images,
            CancellationToken cancellationToken)
        {
            // The index must name an existing brief. AutoFixCurrentEditorPageAsync ensures the
            // plan exists before calling this method.
            if (aiGraphicCreativePlan == null || index < 0 || index >= aiGraphicCreativePlan.Briefs.Count)
            {
                throw new InvalidOperationException("当前页面缺少可用的 AI 创意方案。");
            }

            var brief = aiGraphicCreativePlan.Briefs[index];
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            // The raw brief is wrapped in a one-element array, so CreativePlanJson always holds a
            // JSON array containing just this brief.
            var briefJson = serializer.Serialize(new object[] { brief.Raw });
            // Uses the planned structure page when one exists at this index. Otherwise it builds a
            // page from the brief, with a blank Headline falling back to ConceptName; that page is
            // not added to contentPlanState.
            var page = contentPlanState.StructurePages != null && index < contentPlanState.StructurePages.Count
                ? contentPlanState.StructurePages[index]
                : new StructurePage
                {
                    Role = CanonicalStructureRole(index, aiGraphicCreativePlan.Briefs.Count),
                    Title = !string.IsNullOrWhiteSpace(brief.Headline) ? brief.Headline : brief.ConceptName,
                    Copy = brief.Subcopy,
                    Scene = brief.Scene,
                    LayoutType = brief.Composition
                };
            var generationTemplate = AiGraphicRuleCatalog.SelectTemplateForRole(aiGraphicClassification, page.Role);
            var pagePrompt = AiGraphicPromptComposer.ComposePagePrompt(
                selectedSharedProduct,
                aiGraphicProductAnalysis,
                aiGraphicClassification,
                contentPlanState.GoalType,
                contentPlanState.RecommendedStyle,
                contentPlanState.ImageRatio,
                ToStructurePageSnapshot(page),
                contentPlanState.UserIdea);
            // For a page taken from StructurePages, this writes the new prompt into the stored
            // plan.
            page.ImagePrompt = pagePrompt;
            var request = new QianchuanImageGenerationRequest
            {
                ProductId = selectedSharedProduct.Id,
                ProductName = selectedSharedProduct.Name,
                SourceUrl = selectedSharedProduct.SourceUrl,
                ProductProfileJson = aiGraphicProductAnalysis.ProductProfileJson,
                CreativePlanJson = briefJson,
                SellingPoints = aiGraphicProductAnalysis.SellingPoints.ToList(),
                TargetAudience = aiGraphicProductAnalysis.TargetAudience,
                CampaignGoal = contentPlanState.GoalType,
                Instruction = pagePrompt,
                GenerationTemplate = generationTemplate,
                AspectRatio = contentPlanState.ImageRatio,
                MaterialStyle = contentPlanState.RecommendedStyle,
                StyleLockJson = BuildAiGraphicStyleLockJson(),
                ImageQuality = "1K",
                ImageCount = 1,
                Price = selectedSharedProduct.Price,
                Promo = string.Empty,
                LayeredOutput = false
            };
            var generationResult = await aiService.GenerateImagesAsync(images, request, cancellationToken);
            // First throws if no asset of type main_image_png comes back, and the caller reports
            // that as a failure.
            var asset = generationResult.Assets.First(item =>
                string.Equals(item.Type, "main_image_png", StringComparison.OrdinalIgnoreCase));
            var preview = await LoadAiGeneratedPreviewAsync(asset.Url, cancellationToken);
            // Uses the layer page with the same slot as the main image, or else builds a direct
            // text overlay page for it.
            var layerPage = generationResult.LayerPages
                .FirstOrDefault(item => item.Slot == asset.Slot)
                ?? CreateDirectTextOverlayPage(index, asset);
            Image background = null;
            Image product = null;
            Image decoration = null;
            // Separate layer images are loaded only for independent layers; otherwise background,
            // product and decoration stay null. Decoration is optional even then.
            if (layerPage != null && layerPage.IndependentLayers)
            {
                try
                {
                    background = await LoadAiGeneratedPreviewAsync(layerPage.BackgroundUrl, cancellationToken);
                    product = await LoadAiGeneratedPreviewAsync(layerPage.ProductUrl, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(layerPage.DecorationUrl))
                    {
                        decoration = await LoadAiGeneratedPreviewAsync(layerPage.DecorationUrl, cancellationToken);
                    }
                }
                catch
                {
                    // If any layer load fails or is cancelled, every image loaded so far and the
                    // preview are disposed before rethrowing.
                    background?.Dispose();
                    product?.Dispose();
                    decoration?.Dispose();
                    preview.Dispose();
                    throw;
                }
            }
            // Quality gate: a failing status or a review flag releases all images and throws at
            // most two issues joined with "；". For example, issues A, B and C give "A；B". Nothing
            // is stored in that case.
            if (!LayerQualityPassed(layerPage.QualityStatus) || layerPage.ReviewRequired)
            {
                background?.Dispose();
                product?.Dispose();
                decoration?.Dispose();
                preview.Dispose();
                var issueSummary = layerPage.QualityIssues.Count == 0
                    ? "完整底图未通过质量准入。"
                    : string.Join("；", layerPage.QualityIssues.Take(2).ToArray());
                throw new InvalidOperationException(issueSummary);
            }
            // Storing runs only after the gate, so a failed or cancelled regeneration leaves the
            // earlier page in place.
            StoreAiGeneratedPreview(index, preview, asset.Url);
            StoreAiGeneratedLayers(index, background, product, decoration, layerPage);
            // The returned preview is the same instance handed to StoreAiGeneratedPreview.
            return new GeneratedLayerPageResult
            {
                Preview = preview,
                LayerPage = layerPage
            };
        }

        private async Task AutoFixCurrentEditorPageAsync()
        {
            // Returns silently while another generation runs, which also ignores repeated clicks.
            if (aiGenerationInProgress || selectedSharedProduct == null)
            {
                return;
            }

            var ready = await EnsureAiGraphicCreativePlanAsync(false).ConfigureAwait(true);
            if (!ready)
            {
                return;
            }

            // Clamps the selected page into range. With 4 pages, a selection of 7 becomes 3 and -1
            // becomes 0.
            var page = Math.Max(0, Math.Min(generationPageCount - 1, editorSelectedPage));
            // Saves unsaved editor edits before the stage is rebuilt from regenerated data.
            SaveCurrentEditorPageState();
            var cancellation = new CancellationTokenSource();
            // The run publishes its own token source; the finally block compares against this
            // instance.
            aiGenerationCancellation = cancellation;
            aiGenerationInProgress = true;
            UpdateAiGenerationUi();
            UpdateEditorLayerQualityStatus();
            ShowAiWorkflowStatus("正在使用共享商业生图体系重新生成并质检第 " + (page + 1) + " 页。");
            try
            {
                // At most three product images are sent as references.
                var images = GetSelectedProductImagePaths(selectedSharedProduct).Take(3).ToArray();
                var result = await GenerateAndStoreAiGraphicPageAsync(page, images, cancellation.Token).ConfigureAwait(true);
                // Raises the completed count to at least this page. Regenerating index 2 when the
                // count is 1 makes it 3.
                aiGenerationCompletedCount = Math.Max(aiGenerationCompletedCount, page + 1);
                // Lowers the saved count to this page's index, so this page and later ones count
                // as unsaved. A count of 5 with page 2 becomes 2.
                draftSavedGeneratedCount = Math.Min(draftSavedGeneratedCount, page);
                var layerPage = result.LayerPage;
                var passed = layerPage != null && LayerQualityPassed(layerPage.QualityStatus) && !layerPage.ReviewRequired;
                // The message differs for independent layers and for a full-scene base image,
                // whose Chinese text layer stays editable.
                var status = passed
                    ? "第 " + (page + 1) + (layerPage.IndependentLayers ? " 页已重新生成，并通过独立图层质检。" : " 页完整场景商品底图已重新生成并通过质检，中文文字层仍可编辑。")
                    : "第 " + (page + 1) + " 页已重新生成，但仍有需要人工复核的项目：" + (layerPage == null || layerPage.QualityIssues.Count == 0
                        ? "视觉质检未返回明确结论。"
                        : string.Join("；", layerPage.QualityIssues.Take(2).ToArray()));
                // Drops view references and the cached stage 2, and resets currentStage, so
                // ShowStage(2) rebuilds the editor from the new page.
                ClearEditorViewReferences();
                RemoveCachedStagePage(2);
                currentStage = -1;
                ShowStage(2);
                SaveCurrentDraft(false, true);
                ShowAiWorkflowStatus(status);
            }
            catch (OperationCanceledException)
            {
                // Cancellation happens before storing, so the existing page is kept.
                ShowAiWorkflowStatus("已取消当前页自动修复，原有页面仍然保留。");
            }
            catch (Exception exception)
            {
                ShowAiWorkflowStatus("当前页自动修复失败：" + exception.Message);
                InlineWorkspaceFeedback.Notice(
                    this,
                    "当前页自动修复失败：\r\n" + exception.Message,
                    "图层质检",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
            }
            finally
            {
                // Only the run that still owns the shared token source clears the busy state and
                // disposes it. A newer run's state is left alone.
                if (ReferenceEquals(aiGenerationCancellation, cancellation))
                {
                    aiGenerationInProgress = false;
                    aiGenerationCancellation.Dispose();
                    aiGenerationCancellation = null;
                    UpdateAiGenerationUi();
                    UpdateEditorLayerQualityStatus();
                    QueueDraftAutoSave();
                }
            }
        }

        /// <summary>
        /// async void so it can serve as a UI event handler. Exceptions are logged here instead of
        /// escaping to the message loop.
        /// </summary>
        private async void RegenerateCurrentEditorPage()
        {
            try
            {
                await AutoFixCurrentEditorPageAsync().ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                BrowserStability.Log("event-boundary", exception);
            }
        }
    }
}
