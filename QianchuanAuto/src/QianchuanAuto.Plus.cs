/*
 * Turns a confirmed product analysis into a local multi-page creative plan, turns chosen pages of
 * that plan into one image-generation request, and keeps the generation screen in sync with shared
 * workflow flags. BuildLocalAiGraphicPlan fills aiGraphicCreativePlan with briefs, a serialized
 * visual system and publish copy. BuildAiGraphicBatchGenerationRequest reuses those briefs but
 * takes headline, copy, scene and layout from contentPlanState.StructurePages when a page exists
 * at that index. Downloaded results go through LoadAiGeneratedPreviewAsync and
 * StoreAiGeneratedPreview, which own and dispose replaced preview images. UpdateAiGenerationUi and
 * UpdateAiActionAvailability read the in-progress, failure and stage fields to set labels, colours
 * and button states.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.IO.Compression;
using System.Media;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Builds the plan from local data only: product profile, verified selling points, the
        /// selected content direction and scenes. It throws InvalidOperationException when the
        /// analysis, the selling points or the local reference images are missing.
        /// </summary>
        private QianchuanCreativePlanResult BuildLocalAiGraphicPlan()
        {
            // Both the selected product and its analysis are read throughout, so neither may be
            // null.
            if (selectedSharedProduct == null || aiGraphicProductAnalysis == null) throw new InvalidOperationException("请先完成商品分析。");
            // At most four non-blank points are kept. At least one is required, because page
            // assignment below indexes and takes modulo by selling.Count.
            var selling = VerifiedAiGraphicSellingPoints().Where(value => !string.IsNullOrWhiteSpace(value)).Take(4).ToList();
            if (selling.Count == 0) throw new InvalidOperationException("商品分析缺少已确认卖点，请重新分析。");
            // The profile becomes null if the JSON is not an object. In that case every key lookup
            // is skipped and the product name is used.
            var profile = DraftJsonSerializer().DeserializeObject(aiGraphicProductAnalysis.ProductProfileJson) as Dictionary<string, object>;
            var subject = string.Empty;
            // Keys are tried in this order. The first one holding a non-blank string becomes the
            // identity anchor, trimmed to 500.
            foreach (var key in new[] { "identity_prompt", "appearance_summary", "structure_summary" })
            {
                object value;
                if (profile != null && profile.TryGetValue(key, out value) && value is string && !string.IsNullOrWhiteSpace((string)value))
                {
                    subject = TrimGraphicText((string)value, 500);
                    break;
                }
            }
            // Fallback subject is the product name, trimmed to 200.
            if (string.IsNullOrWhiteSpace(subject)) subject = TrimGraphicText(selectedSharedProduct.Name, 200);
            var headlines = new List<string>();
            if (!string.IsNullOrWhiteSpace(aiGraphicProductAnalysis.SellingPointsJson))
            {
                // Only array rows that are objects with a non-blank "title" give a headline. Each
                // headline is trimmed to 14 so it fits the overlaid short title.
                var rows = DraftJsonSerializer().DeserializeObject(aiGraphicProductAnalysis.SellingPointsJson) as object[];
                foreach (var item in rows ?? new object[0])
                {
                    var point = item as Dictionary<string, object>; object title;
                    if (point != null && point.TryGetValue("title", out title) && !string.IsNullOrWhiteSpace(Convert.ToString(title))) headlines.Add(TrimGraphicText(Convert.ToString(title), 14));
                }
            }
            // Because selling is non-empty, this guarantees at least one headline, which
            // headlines[0] and the modulo below depend on.
            if (headlines.Count == 0) headlines.AddRange(selling.Select(value => TrimGraphicText(value, 14)));
            var scenes = contentPlanState.SelectedScenes ?? new List<string>();
            // User-selected scenes come first, then verified scenes. Duplicates and blanks are
            // removed and at most three are kept.
            var allowedScenes = scenes.Concat(VerifiedAiGraphicScenes()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().Take(3).ToList();
            if (allowedScenes.Count == 0) allowedScenes.Add("简洁商品展示环境");
            var style = string.IsNullOrWhiteSpace(contentPlanState.RecommendedStyle) ? "真实自然" : contentPlanState.RecommendedStyle;
            var light = "柔和自然光，保留商品真实颜色和表面纹理";
            var palette = "整组采用浅灰与低饱和背景，商品颜色严格沿用原始参考图";
            var peoplePolicy = "优先展示商品；仅在已确认场景确实需要时加入局部手部，避免无关人物";
            // The same id is written into every brief so each page can be tied back to the one
            // visual system.
            var visualSystemId = "local-analysis-" + selectedSharedProduct.Id;
            var visualSystem = new Dictionary<string, object> { { "system_id", visualSystemId }, { "style_name", style }, { "style_reason", "根据已确认商品信息与所选内容方案编排" }, { "target_audience", new[] { string.IsNullOrWhiteSpace(aiGraphicProductAnalysis.TargetAudience) ? "关注该商品的用户" : aiGraphicProductAnalysis.TargetAudience } }, { "audience_impression", "清晰、真实、自然" }, { "primary_palette", new[] { "浅灰背景", "低饱和背景" } }, { "secondary_palette", new[] { "中性灰" } }, { "accent_color", "中性灰" }, { "lighting", light }, { "background_language", "单一可信场景，商品为第一视觉焦点" }, { "scene_language", "每页一个卖点或场景" }, { "camera_language", "完整商品与可见细节交替展示" }, { "typography", "本地可编辑中文短标题" }, { "graphic_language", "克制装饰，保留商品与标题安全区" }, { "people_policy", peoplePolicy }, { "copy_tone", "客观描述已确认事实" }, { "unity_rules", new[] { "整组共享配色与光线", "保持真实商品身份" } }, { "must_avoid", new[] { "虚构商品事实", "在底图中生成文字", "多场景堆叠" } } };
            var plan = new QianchuanCreativePlanResult { StyleName = style, StyleSource = "local_product_analysis", VisualSystemJson = DraftJsonSerializer().Serialize(visualSystem) };
            // Reference indices are 1-based positions in the first three existing image paths. For
            // example, two usable images give [1, 2].
            var referenceCount = GetSelectedProductImagePaths(selectedSharedProduct).Take(3).Count();
            if (referenceCount == 0) throw new InvalidOperationException("当前商品缺少可用于生成的本地参考图。");
            var references = Enumerable.Range(1, referenceCount).ToArray();
            var pages = BuildIntegratedStructurePages(contentPlanState.SelectedDirection);
            for (var index = 0; index < pages.Count; index++)
            {
                var page = pages[index];
                // The first and last pages both use selling[0]. Middle pages cycle through the
                // points. With 5 pages and 2 points, indices 1, 2 and 3 map to 0, 1 and 0, and the
                // last page maps to 0.
                var htmlIndex = index == 0 || index == pages.Count - 1 ? 0 : (index - 1) % selling.Count;
                var point = selling[htmlIndex];
                // The last page always gets a fixed detail headline. The others cycle through
                // headlines by the same selling index.
                var headline = index == pages.Count - 1 ? "查看商品细节" : headlines[htmlIndex % headlines.Count];
                // Scenes rotate by page index. With 3 scenes, page 4 (index 3) reuses the first
                // scene.
                var scene = allowedScenes[index % allowedScenes.Count];
                var assignedTemplateId = AiGraphicRuleCatalog.SelectTemplateForRole(aiGraphicClassification, page.Role);
                // These three template ids are replaced with I-03 before the template is looked
                // up.
                if (string.Equals(assignedTemplateId, "I-02", StringComparison.Ordinal) ||
                    string.Equals(assignedTemplateId, "I-08", StringComparison.Ordinal) ||
                    string.Equals(assignedTemplateId, "I-18", StringComparison.Ordinal))
                {
                    assignedTemplateId = "I-03";
                }
                // The template may not be found. The brief then falls back to the page role for
                // the template name.
                var appliedTemplate = AiGraphicRuleCatalog.FindImageTemplate(assignedTemplateId);
                // Four layout variants rotate by page index. Detail-proof pages get an extra
                // prefix about a visible detail.
                var composition = (page.Role == "细节证明" ? "商品与一个可见细节形成清晰层级；" : string.Empty) + new[]
                {
                    "主体居中，顶部留出标题安全区", "主体位于左侧三分线，右上方保留标题区",
                    "主体位于右侧三分线，左上方保留标题区", "主体偏下，完整保留轮廓，上方呈现自然环境与标题区"
                }[index % 4];
                // Three camera angles rotate independently of the four compositions, so the pairs
                // repeat only every 12 pages.
                var camera = (page.Role == "细节证明" ? "近景细节；" : "完整商品中近景；") + new[]
                {
                    "平视镜头", "自然45度视角", "轻俯视镜头"
                }[index % 3];
                // The prompt is assembled in a fixed order. Classification negative constraints
                // are appended only when a rule exists, and the user idea only when it is
                // non-blank, trimmed to 300.
                var finalPrompt = "商品身份锚点：" + subject + "。统一设计方向：" + style + "；" + light + "。本图任务：第" + (index + 1) + "页，" + page.Role + "；" + page.Copy + "。核心卖点：" + TrimGraphicText(point, 180) + "。场景与构图：" + scene + "；" + composition + "；" + camera + "；画幅" + contentPlanState.ImageRatio + "。背景设计配色：" + palette + "。人物策略：" + peoplePolicy + "。本图底图不生成标题、副标题、说明文字、价格、按钮、水印或Logo占位；保留安全区，由软件叠加可编辑中文。商品与场景在本次生成中一次完成，不得生成空白引导图，不得要求抠图、贴图或后期合成商品。本批原始参考图是商品身份依据，完整保留款式、颜色、结构、图案、Logo与可见文字外观，不得改款或增加零件。只使用商品标题、参考图和已确认分析中的事实，不得新增未提供的材质、参数、功效、认证、价格、促销或对比结论。避免错误透视、变形、乱码、多余肢体、悬浮物体、平台UI；每页只表达一个真实卖点或场景。" + (aiGraphicClassification == null || aiGraphicClassification.Rule == null ? string.Empty : string.Join("；", aiGraphicClassification.Rule.NegativeConstraints ?? new List<string>())) + (string.IsNullOrWhiteSpace(contentPlanState.UserIdea) ? string.Empty : "用户补充：" + TrimGraphicText(contentPlanState.UserIdea, 300));
                // Several keys carry the same value under two names, such as role and
                // campaign_role, or template_id and ai_graphic_template_id. This raw map is what
                // gets serialized and later copied into generation requests.
                var raw = new Dictionary<string, object> { { "index", index + 1 }, { "slot_index", index + 1 }, { "campaign_role", page.Role }, { "role", page.Role }, { "concept_name", page.Role + " · " + (index + 1) }, { "title", page.Role }, { "objective", page.Copy }, { "purpose", page.Copy }, { "primary_selling_point", point }, { "scene", scene }, { "composition", composition }, { "camera", camera }, { "lighting", light }, { "palette", palette }, { "headline", headline }, { "subcopy", "" }, { "cta", "" }, { "text_zone", "画面上方安全区" }, { "product_area_ratio", "45%-65%" }, { "text_rendering", "local_layer" }, { "differentiation", page.Role + "；" + scene }, { "media_type", "完整商品底图与本地文字层" }, { "must_keep", new[] { "真实商品身份", "已确认商品事实" } }, { "must_avoid", new[] { "虚构事实", "底图生成文字" } }, { "reference_image_indices", references }, { "exact_copy", new string[0] }, { "ai_graphic_template_id", assignedTemplateId }, { "template_id", assignedTemplateId }, { "ai_graphic_template_name", appliedTemplate == null ? page.Role : appliedTemplate.Name }, { "visual_system_id", visualSystemId }, { "planning_source", "local_product_analysis" }, { "prompt_contract", "shared_commercial_direct_with_text_overlay_v1" }, { "final_prompt", finalPrompt } };
                // Only the first page carries the full visual system object. The rest refer to it
                // by visual_system_id.
                if (index == 0) raw["visual_system"] = visualSystem;
                plan.Briefs.Add(new QianchuanCreativeBrief { Index = index + 1, ConceptName = page.Role, Objective = page.Copy, PrimarySellingPoint = point, Scene = scene, Composition = composition, Camera = camera, Lighting = light, Palette = palette, Headline = headline, Subcopy = "", Raw = raw });
            }
            // CreativePlanJson is the array of raw maps in page order, serialized after all briefs
            // are built.
            plan.CreativePlanJson = DraftJsonSerializer().Serialize(plan.Briefs.Select(brief => brief.Raw).ToArray());
            // The body is the kept selling points joined with a full-width semicolon. The
            // recommended title is the product name trimmed to 50.
            var copy = new QianchuanPublishCopy { RecommendedTitle = TrimGraphicText(selectedSharedProduct.Name, 50), Body = string.Join("；", selling.ToArray()) };
            copy.TitleCandidates.Add(copy.RecommendedTitle);
            // A second title candidate combines the first headline with the product name. It is
            // added only when it differs from the recommended title after trimming.
            var analysisTitle = TrimGraphicText(headlines[0] + "｜" + selectedSharedProduct.Name, 50);
            if (!string.Equals(analysisTitle, copy.RecommendedTitle, StringComparison.Ordinal)) copy.TitleCandidates.Add(analysisTitle);
            copy.Hashtags.AddRange(new[] { "#商品分享", "#商品细节", "#日常好物", "#好物分享" });
            plan.PublishCopy = copy;
            plan.PublishCopyJson = DraftJsonSerializer().Serialize(new Dictionary<string, object> { { "source", "local_product_analysis" }, { "recommended_title", copy.RecommendedTitle }, { "title_candidates", copy.TitleCandidates.ToArray() }, { "body", copy.Body }, { "hashtags", copy.Hashtags.ToArray() } });
            return plan;
        }

        /// <summary>
        /// Discards the current plan and its generated results after a setting changes, so the next
        /// step must plan again.
        /// </summary>
        private void InvalidateAiGraphicCreativePlanForSettings()
        {
            // A running plan request is cancelled and disposed first, so it cannot later write a
            // stale plan back.
            CancelAndDispose(ref aiPlanCancellation);
            aiPlanInProgress = false;
            aiPlanFailureReason = string.Empty;
            aiPlanElapsed.Reset();
            aiGraphicCreativePlan = null;
            aiGraphicCreativePlanSignature = string.Empty;
            // Title and description are cleared along with the plan, because the publish copy came
            // from it.
            publishTitleCandidateIndex = 0;
            workTitleValue = string.Empty;
            workDescriptionValue = string.Empty;
            // Generated previews belong to the discarded plan, so they are cleared before the
            // draft is queued for saving.
            ClearAiGeneratedResults();
            QueueDraftAutoSave();
        }

        /// <summary>
        /// Only "queued" and "running" count as active, compared case-insensitively. Any other
        /// status, including null, is inactive.
        /// </summary>
        private static bool IsAiGraphicGenerationJobActive(string status)
        {
            return string.Equals(status, "queued", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "running", StringComparison.OrdinalIgnoreCase);
        }

        private int CountAiGraphicGeneratedPages()
        {
            // Only slots below generationPageCount are counted. A slot past the end of the preview
            // list counts as not generated.
            return Enumerable.Range(0, generationPageCount).Count(index => index < aiGeneratedPreviewImages.Count && aiGeneratedPreviewImages[index] != null);
        }

        private QianchuanImageGenerationRequest BuildAiGraphicBatchGenerationRequest(IList<int> targetIndexes)
        {
            // Throws when there is no plan or no target pages, so an empty request is never built.
            if (aiGraphicCreativePlan == null || targetIndexes == null || targetIndexes.Count == 0) throw new InvalidOperationException("当前没有可提交的抖音AI图文页面。");
            // The limits are raised so a large creative plan can be serialized without hitting the
            // serializer's default length limit.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            var creativeRows = new List<Dictionary<string, object>>();
            var referenceCount = GetSelectedProductImagePaths(selectedSharedProduct).Take(3).Count();
            // At least [1] is sent, even when no local images exist. For example, zero images
            // gives [1] and three gives [1, 2, 3].
            var references = Enumerable.Range(1, Math.Max(1, referenceCount)).ToArray();
            for (var localIndex = 0; localIndex < targetIndexes.Count; localIndex++)
            {
                var pageIndex = targetIndexes[localIndex];
                // Target indexes must point at existing briefs. An out-of-range index stops the
                // whole batch.
                if (pageIndex < 0 || pageIndex >= aiGraphicCreativePlan.Briefs.Count) throw new InvalidOperationException("第 " + (pageIndex + 1) + " 页缺少本地创意任务。");
                var brief = aiGraphicCreativePlan.Briefs[pageIndex];
                // Copies the brief's map so the per-batch edits below leave the stored plan
                // unchanged.
                var raw = brief.Raw == null ? new Dictionary<string, object>() : new Dictionary<string, object>(brief.Raw);
                // When a structure page exists at the same index, its title, copy, scene and
                // layout override the brief's planned values.
                var page = contentPlanState.StructurePages != null && pageIndex < contentPlanState.StructurePages.Count ? contentPlanState.StructurePages[pageIndex] : null;
                // Rows are renumbered within the batch. For example, targets [2, 5] become index 1
                // and index 2 in the request.
                raw["index"] = localIndex + 1;
                raw["slot_index"] = localIndex + 1;
                raw["reference_image_indices"] = references;
                raw["headline"] = page == null ? brief.Headline ?? string.Empty : page.Title ?? string.Empty;
                raw["subcopy"] = page == null ? brief.Subcopy ?? string.Empty : page.Copy ?? string.Empty;
                raw["scene"] = page == null ? brief.Scene ?? string.Empty : page.Scene ?? string.Empty;
                raw["composition"] = page == null ? brief.Composition ?? string.Empty : page.LayoutType ?? string.Empty;
                creativeRows.Add(raw);
            }
            // ImageCount equals the number of target pages, so each row in CreativePlanJson
            // matches one requested image.
            return new QianchuanImageGenerationRequest
            {
                ProductId = selectedSharedProduct.Id, ProductName = selectedSharedProduct.Name, SourceUrl = selectedSharedProduct.SourceUrl,
                ProductProfileJson = aiGraphicProductAnalysis.ProductProfileJson, CreativePlanJson = serializer.Serialize(creativeRows),
                SellingPoints = aiGraphicProductAnalysis.SellingPoints.Take(4).ToList(), TargetAudience = aiGraphicProductAnalysis.TargetAudience,
                CampaignGoal = contentPlanState.GoalType, Instruction = "抖音AI图文共享商业生图；每页只表达一个卖点或场景，商品与场景一次生成，中文文字由软件保持独立可编辑。",
                GenerationTemplate = "共享商业生图+可编辑文字层", AspectRatio = contentPlanState.ImageRatio, MaterialStyle = aiGraphicCreativePlan.StyleName,
                StyleLockJson = aiGraphicCreativePlan.VisualSystemJson,
                ImageQuality = "1K", ImageCount = targetIndexes.Count, Price = selectedSharedProduct.Price, Promo = string.Empty, LayeredOutput = false
            };
        }

        private void CancelAiGraphicGeneration()
        {
            // Does nothing when no generation is running. Otherwise it only signals the shared
            // token.
            if (aiGenerationCancellation == null) return;
            aiGenerationCancellation.Cancel();
            ShowAiWorkflowStatus("正在停止本地等待；已经提交到后台的页面不会被强制中断。");
        }

        private void UpdateGenerationTaskBinding(int index, string state, Color color, Image image)
        {
            // Finds the first binding for this page. When the page has no preview card, nothing is
            // updated.
            var binding = Enumerable.FirstOrDefault<GenerationTaskPreviewBinding>(generationTaskPreviewBindings, item => item != null && item.Index == index);
            if (binding == null) return;
            if (binding.StatusLabel != null && !binding.StatusLabel.IsDisposed) { binding.StatusLabel.Text = state; binding.StatusLabel.ForeColor = color; }
            // A null image leaves the current picture in place, so a status-only update keeps the
            // old preview.
            if (image != null && binding.Picture != null && !binding.Picture.IsDisposed) { binding.Picture.Image = image; binding.Picture.Invalidate(); }
        }

        private void UpdateAiGenerationUi()
        {
            // The percentage is rounded. For example, 3 of 8 pages gives 37.5, which rounds to 38.
            // A page count of zero gives 0.
            var percent = generationPageCount <= 0 ? 0 : (int)Math.Round(aiGenerationCompletedCount * 100d / generationPageCount);
            if (aiGenerationProgressTrack != null && !aiGenerationProgressTrack.IsDisposed) aiGenerationProgressTrack.Value = percent;
            if (aiGenerationProgressLabel != null && !aiGenerationProgressLabel.IsDisposed) aiGenerationProgressLabel.Text = aiGenerationCompletedCount + " / " + generationPageCount;
            if (aiGenerationStatusValueLabel != null && !aiGenerationStatusValueLabel.IsDisposed)
            {
                // States are checked in priority order: pending start, then planning, then
                // generating, then complete, then failure, then partial, then not started. A
                // credit error message replaces the generic paused text.
                aiGenerationStatusValueLabel.Text = aiGenerationStartPending ? "正在准备生成…" : aiPlanInProgress ? "正在准备内容方案…" : aiGenerationInProgress ? "生成中 " + aiGenerationCompletedCount + " / " + generationPageCount : aiGenerationCompletedCount >= generationPageCount ? "已完成" : aiGenerationHasFailure ? (string.IsNullOrWhiteSpace(aiGenerationCreditError) ? "已暂停，可继续" : aiGenerationCreditError) : aiGenerationCompletedCount > 0 ? "已生成 " + aiGenerationCompletedCount + " / " + generationPageCount : "尚未开始";
                aiGenerationStatusValueLabel.ForeColor = aiGenerationCompletedCount >= generationPageCount ? AppTheme.Success : aiGenerationStartPending || aiPlanInProgress || aiGenerationInProgress ? AppTheme.Primary : AppTheme.Text;
            }
            if (aiGenerationCancelButton != null && !aiGenerationCancelButton.IsDisposed) aiGenerationCancelButton.Visible = aiGenerationInProgress;
            // Retry is shown only when idle, after a failure, with pages still missing. Its label
            // depends on whether a credit error exists or some pages already succeeded.
            if (aiGenerationRetryButton != null && !aiGenerationRetryButton.IsDisposed) { aiGenerationRetryButton.Visible = !aiGenerationInProgress && aiGenerationHasFailure && aiGenerationCompletedCount < generationPageCount; aiGenerationRetryButton.Text = !string.IsNullOrWhiteSpace(aiGenerationCreditError) ? "核对算力后重试" : aiGenerationCompletedCount > 0 ? "继续生成" : "重试失败任务"; }
            foreach (var button in generationCountOptionButtons) if (button != null && !button.IsDisposed) button.Enabled = !aiGenerationInProgress;
            foreach (var button in generationRatioOptionButtons) if (button != null && !button.IsDisposed) button.Enabled = !aiGenerationInProgress;
            // The stage 1 next button mirrors the status text but phrases each state as the next
            // action.
            if (currentStage == 1 && nextButton != null && !nextButton.IsDisposed)
            {
                nextButton.Text = aiGenerationStartPending ? "正在准备生成…" : aiPlanInProgress ? "正在准备内容方案…" : aiGenerationInProgress ? "正在生成 " + aiGenerationCompletedCount + " / " + generationPageCount : aiGenerationCompletedCount >= generationPageCount ? "进入图片编辑  〉" : aiGenerationHasFailure ? (string.IsNullOrWhiteSpace(aiGenerationCreditError) ? "继续生成剩余图片  〉" : "核对算力后重新生成  〉") : "开始生成" + generationPageCount + "张图片  〉";
            }
            // Enabled states are recalculated after every UI update, so the text set above and the
            // availability stay consistent.
            UpdateAiActionAvailability();
        }

        private void UpdateAiActionAvailability()
        {
            if (nextButton == null || nextButton.IsDisposed) return;
            if (draftButton != null && !draftButton.IsDisposed)
            {
                // The draft button label depends on the stage. Without a selected product it opens
                // the draft box instead of saving.
                draftButton.Text = selectedSharedProduct == null ? "打开草稿箱" : currentStage == 2 ? "保存为新版本" : currentStage == 3 ? "保存发布内容" : "保存草稿";
                draftButton.IconText = currentStage >= 2 ? string.Empty : "▣";
            }
            if (currentStage == 0)
            {
                // Stage 0 can advance only with a confirmed content plan and no advance, planning
                // or generation work under way.
                nextButton.Enabled = IsIntegratedContentPlanConfirmed() && !aiStageAdvanceInProgress && !aiPlanInProgress && !aiGenerationStartPending && !aiGenerationInProgress;
                nextButton.Text = aiStageAdvanceInProgress
                    ? (aiProfileInProgress ? "正在分析商品…" : "正在准备图文…")
                    : "下一步：生成" + generationPageCount + "张图文  〉";
                return;
            }
            if (currentStage == 1)
            {
                // In stage 1 a product must be selected and no generation may be starting or
                // running. Planning is not checked here.
                nextButton.Enabled = selectedSharedProduct != null && !aiGenerationStartPending && !aiGenerationInProgress;
                return;
            }
            // Later stages are blocked while profiling, planning or generation is active.
            nextButton.Enabled = !aiProfileInProgress && !aiPlanInProgress && !aiGenerationStartPending && !aiGenerationInProgress;
        }

        private void ShowAiWorkflowStatus(string text)
        {
            // During an atlas upload the same text is also kept in webAtlasUploadStatus, even when
            // the page label is unavailable.
            if (atlasUploadInProgress) webAtlasUploadStatus = text;
            if (pageStatusLabel == null || pageStatusLabel.IsDisposed) return;
            pageStatusLabel.Visible = true; pageStatusLabel.Text = text;
        }

        private IEnumerable<string> GetSelectedProductImagePaths(SharedProductRecord product)
        {
            if (product == null) return Enumerable.Empty<string>();
            // Main images come before detail images, because reference indices 1 to 3 refer to the
            // first three paths here. Missing files are dropped and duplicates are compared
            // case-insensitively.
            return (product.Images ?? new List<string>()).Concat(product.DetailImages ?? new List<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path)).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private Task<Image> LoadAiGeneratedPreviewAsync(string url, CancellationToken cancellationToken)
        {
            // Download and decoding run off the UI thread. Cancellation is checked before and
            // after the download.
            return Task.Run<Image>(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var bytes = aiService.DownloadBytes(url, 30000, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Image.FromStream needs its stream for the image's lifetime, so a detached Bitmap
                // copy is returned and the stream and original can be disposed.
                using (var stream = new MemoryStream(bytes)) using (var image = Image.FromStream(stream)) return new Bitmap(image);
            }, cancellationToken);
        }

        private void StoreAiGeneratedPreview(int index, Image image, string url)
        {
            while (aiGeneratedPreviewImages.Count <= index) aiGeneratedPreviewImages.Add(null);
            while (aiGeneratedImageUrls.Count <= index) aiGeneratedImageUrls.Add(string.Empty);
            // Both lists are padded to reach the index, then the new image takes the slot. A null
            // URL is stored as empty.
            var previous = aiGeneratedPreviewImages[index]; aiGeneratedPreviewImages[index] = image; aiGeneratedImageUrls[index] = url ?? string.Empty;
            // The replaced image is disposed unless it is the same instance, so a re-stored image
            // is not disposed while in use.
            if (previous != null && !ReferenceEquals(previous, image)) previous.Dispose();
            // Marks the page as changed so the queued auto-save writes its preview.
            draftDirtyPreviewIndices.Add(index); QueueDraftAutoSave();
        }
    }
}
