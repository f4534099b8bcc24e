/*
 * Runs the two-step AI workflow for a Douyin graphic post on the form's shared state: product
 * analysis first, then a creative plan that turns the analysis into one structure page per
 * generated image. Each step owns a CancellationTokenSource field, and after every await it checks
 * that its own token source is still current (and, for analysis, that the same product is still
 * selected), so a run that has been overtaken discards its result and leaves the newer run's
 * status alone. The plan step caches by signature and lets concurrent callers share one running
 * operation.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private async Task<bool> EnsureAiGraphicProductAnalysisAsync(bool force)
        {
            // A forced re-analysis cancels any running analysis and drops the cached plan, since a
            // plan built on the old analysis would be stale.
            if (force) { CancelAndDispose(ref aiProfileCancellation); aiGraphicCreativePlan = null; aiGraphicCreativePlanSignature = string.Empty; }
            // Product and identity are captured before any await so the result can be matched
            // against the selection when it arrives.
            SharedProductRecord profileProduct = selectedSharedProduct; string profileIdentity = ProductIdentity(profileProduct);
            var profileCancel = new CancellationTokenSource(); aiProfileCancellation = profileCancel; aiProfileInProgress = true; aiProfileProgressText = "正在准备商品分析"; aiProfileElapsed.Restart(); UpdateAiProfileUi(); ShowAiWorkflowStatus("正在根据商品标题和主图提炼真实卖点…");
            // Progress<string> is built on the UI thread, so reports from the service are posted
            // back to that thread before they reach the status display.
            IProgress<string> progress = new Progress<string>(delegate(string text) { QueueAiWorkflowProgress("正在根据商品标题和主图提炼真实卖点…", text, 850); });
            try
            {
                // Only the first selected product image is sent; the cache folder and force flag
                // are passed so a forced run can skip cached analyses.
                var result = await aiService.AnalyzeProductForDouyinGraphicAsync(profileProduct.Id, profileProduct.Name, profileProduct.SourceUrl, GetSelectedProductImagePaths(profileProduct).Take(1), "抖音电商内容消费者", contentPlanState.GoalType, profileCancel.Token, Path.Combine(productDataRoot, "ai_graphic_analysis_cache"), force, delegate(string text) { progress.Report(text); }, profileIdentity);
                // Drops the result without a message if a newer analysis replaced this token
                // source or the user switched to another product while this one ran.
                if (!ReferenceEquals(aiProfileCancellation, profileCancel) || selectedSharedProduct == null || !string.Equals(profileIdentity, ProductIdentity(selectedSharedProduct), StringComparison.OrdinalIgnoreCase)) return false;
                aiGraphicProductAnalysis = result;
                // Fills the category from the analysis only when the product has none, so a
                // category already set is never overwritten.
                if (string.IsNullOrWhiteSpace(profileProduct.Category) && !string.IsNullOrWhiteSpace(result.Category)) profileProduct.Category = result.Category;
                RefreshAiGraphicClassification(contentPlanState.CategoryUserCorrected ? contentPlanState.SecondaryCategory : null, !contentPlanState.IsDirty);
                // Scenes from the analysis are a fallback: they are used only when the
                // classification rule gives no scenes and the user has not edited the plan.
                if (result.UsageScenarios.Count > 0 && (aiGraphicClassification == null || aiGraphicClassification.Rule == null || aiGraphicClassification.Rule.Scenes.Count == 0) && !contentPlanState.IsDirty)
                {
                    // Keeps at most three scenes; with five suggestions only the first three are
                    // selected and joined with "、" for the summary label.
                    contentPlanState.SelectedScenes = result.UsageScenarios.Take(3).ToList();
                    if (contentPlanSceneSummaryValueLabel != null && !contentPlanSceneSummaryValueLabel.IsDisposed) contentPlanSceneSummaryValueLabel.Text = string.Join("、", contentPlanState.SelectedScenes.ToArray());
                }
                ShowAiWorkflowStatus("商品标题与主图分析完成，已提炼 " + result.SellingPoints.Count + " 个真实卖点。");
                QueueDraftAutoSave(); return true;
            }
            catch (OperationCanceledException) { if (!force && ReferenceEquals(aiProfileCancellation, profileCancel) && selectedSharedProduct != null && string.Equals(profileIdentity, ProductIdentity(selectedSharedProduct), StringComparison.OrdinalIgnoreCase)) { aiPlanFailureReason = "商品分析已取消，请点击底部按钮重试。"; ShowAiWorkflowStatus(aiPlanFailureReason); } return false; }
            catch (Exception ex) { if (ReferenceEquals(aiProfileCancellation, profileCancel) && selectedSharedProduct != null && string.Equals(profileIdentity, ProductIdentity(selectedSharedProduct), StringComparison.OrdinalIgnoreCase)) { aiGraphicProductAnalysis = null; aiPlanFailureReason = "商品分析失败：" + TrimGraphicText(ex.Message, 160) + "；请点击底部按钮重试。"; ShowAiWorkflowStatus(aiPlanFailureReason); QueueDraftAutoSave(); } return false; }
            finally { if (ReferenceEquals(aiProfileCancellation, profileCancel)) { aiProfileInProgress = false; aiProfileElapsed.Stop(); aiProfileCancellation.Dispose(); aiProfileCancellation = null; UpdateAiProfileUi(); } }
        }

        private async Task<bool> EnsureAiGraphicCreativePlanAsync(bool force)
        {
            // A plan can only be built on a finished product analysis.
            if (aiGraphicProductAnalysis == null) { ShowAiWorkflowStatus("请先点击底部“下一步”按钮完成商品分析。"); return false; }
            if (aiGraphicClassification == null) RefreshAiGraphicClassification(null, !contentPlanState.IsDirty);
            string signature = BuildAiGraphicCreativePlanSignature();
            // Returns the cached plan when nothing in the signature changed and it still has one
            // brief per page, unless the caller forces a rebuild.
            if (!force && aiGraphicCreativePlan != null && aiGraphicCreativePlan.Briefs.Count == generationPageCount && string.Equals(aiGraphicCreativePlanSignature, signature, StringComparison.Ordinal)) return true;
            if (aiPlanInProgress)
            {
                // A non-forced caller waits for and shares the running plan; a forced caller, or
                // one that finds no recorded operation, gets false instead of starting a second
                // run.
                var running = aiPlanOperation; if (force || running == null) return false; return await running;
            }
            Task<bool> operation = RunAiGraphicCreativePlanAsync(force, signature); aiPlanOperation = operation;
            // The operation field is cleared only if it still points at this run, so a later run's
            // handle is not erased.
            try { return await operation; } finally { if (ReferenceEquals(aiPlanOperation, operation)) aiPlanOperation = null; }
        }

        private async Task<bool> RunAiGraphicCreativePlanAsync(bool force, string signature)
        {
            // Kept so a failed forced rewrite can restore the plan that was showing before it.
            QianchuanCreativePlanResult previousPlan = aiGraphicCreativePlan; string previousSignature = aiGraphicCreativePlanSignature;
            CancelAndDispose(ref aiPlanCancellation); var planCancel = new CancellationTokenSource(); aiPlanCancellation = planCancel;
            aiPlanInProgress = true; aiPlanFailureReason = string.Empty; aiPlanElapsed.Restart();
            // Stage 1 is the generation page, which gets a full UI refresh; other stages only
            // update which actions are enabled.
            if (currentStage == 1) UpdateAiGenerationUi(); else UpdateAiActionAvailability();
            ShowAiWorkflowStatus(force ? "正在按需改写发布文案…" : "正在根据已有商品分析编排图文…");
            try
            {
                if (aiGraphicClassification == null) RefreshAiGraphicClassification(null, !contentPlanState.IsDirty);
                string revisionRequest = "内容目标：" + NormalizeAiGraphicGoalType(contentPlanState.GoalType) + "；内容方向：" + NormalizeAiGraphicPlanDirection(contentPlanState.SelectedDirection, contentPlanState.GoalType) + "；视觉倾向：" + (contentPlanState.RecommendedStyle ?? "真实生活") + (string.IsNullOrWhiteSpace(contentPlanState.UserIdea) ? string.Empty : "；用户补充：" + contentPlanState.UserIdea.Trim());
                QianchuanCreativePlanResult plan;
                // An assigned GraphicCreativePlanRequest delegate takes priority; otherwise only a
                // forced run calls the AI service, and a normal run builds the plan locally from
                // the existing analysis.
                if (GraphicCreativePlanRequest != null) plan = await GraphicCreativePlanRequest(revisionRequest, planCancel.Token);
                else if (force) plan = await aiService.CreateCompactDouyinGraphicPlanAsync(selectedSharedProduct.Name, aiGraphicProductAnalysis.ProductProfileJson, aiGraphicProductAnalysis.SellingPointsJson, aiGraphicProductAnalysis.SellingPoints, aiGraphicProductAnalysis.TargetAudience, contentPlanState.GoalType, revisionRequest, contentPlanState.SelectedScenes, contentPlanState.ImageRatio, generationPageCount, GetSelectedProductImagePaths(selectedSharedProduct).Take(3).Count(), planCancel.Token);
                else plan = BuildLocalAiGraphicPlan();
                // A changed signature means the user edited goal, direction or other inputs during
                // the wait, so the plan is discarded rather than applied to the new inputs.
                if (!ReferenceEquals(aiPlanCancellation, planCancel) || !string.Equals(signature, BuildAiGraphicCreativePlanSignature(), StringComparison.Ordinal)) return false;
                // The throw routes an incomplete plan into the failure handling below.
                if (plan == null || plan.Briefs.Count != generationPageCount) throw new InvalidOperationException("返回的图文结构数量不完整。");
                // IndexOf gives -1 when the recommended title is not among the candidates; the
                // clamp on the next line brings that into range.
                aiPlanFailureReason = string.Empty; aiGraphicCreativePlan = plan; aiGraphicCreativePlanSignature = signature; publishTitleCandidateIndex = plan.PublishCopy == null ? 0 : plan.PublishCopy.TitleCandidates.IndexOf(plan.PublishCopy.RecommendedTitle);
                // Each brief becomes a structure page whose role comes from its position; a blank
                // headline falls back to the concept name, and the image prompt is composed from a
                // snapshot of the finished page.
                publishTitleCandidateIndex = ClampPublishTitleCandidateIndex(plan.PublishCopy, publishTitleCandidateIndex); ApplyCurrentPublishCopyToControls(); contentPlanState.StructurePages = plan.Briefs.Select(delegate(QianchuanCreativeBrief brief, int index) { var page = new StructurePage { Role = CanonicalStructureRole(index, plan.Briefs.Count), Title = string.IsNullOrWhiteSpace(brief.Headline) ? brief.ConceptName : brief.Headline, Copy = brief.Subcopy, Scene = brief.Scene, LayoutType = brief.Composition }; page.ImagePrompt = AiGraphicPromptComposer.ComposePagePrompt(selectedSharedProduct, aiGraphicProductAnalysis, aiGraphicClassification, contentPlanState.GoalType, contentPlanState.RecommendedStyle, contentPlanState.ImageRatio, ToStructurePageSnapshot(page), contentPlanState.UserIdea); return page; }).ToList();
                ShowAiWorkflowStatus(force ? "AI 改写完成，已更新文案与视觉方向。" : "已根据商品分析编排 " + plan.Briefs.Count + " 张图文，可直接开始生成。");
                if (currentStage == 1) RefreshGenerationStageInPlace(true); QueueDraftAutoSave(); return true;
            }
            catch (OperationCanceledException) { if (ReferenceEquals(aiPlanCancellation, planCancel)) aiPlanFailureReason = "文案策划已取消，商品分析已保留，请点击下一步重试。"; return false; }
            catch (Exception ex)
            {
                // A forced rewrite that fails restores the previous plan, while a normal build
                // clears it. The message is cut to the text after the last "最后错误：" marker, so
                // "重试失败；最后错误：超时" becomes "超时".
                if (ReferenceEquals(aiPlanCancellation, planCancel)) { aiGraphicCreativePlan = force ? previousPlan : null; aiGraphicCreativePlanSignature = force ? previousSignature : string.Empty; string reason = ex.Message; int lastIndex = reason.LastIndexOf("最后错误：", StringComparison.Ordinal); if (lastIndex >= 0) reason = reason.Substring(lastIndex + "最后错误：".Length); aiPlanFailureReason = "文案策划未完成：" + reason + " 商品分析已保留，请点击下一步重试。"; ShowAiWorkflowStatus(aiPlanFailureReason); QueueDraftAutoSave(); }
                return false;
            }
            finally
            {
                // Only the run that still owns the token source resets the progress state, so a
                // superseded run cannot mark a newer one as finished.
                if (ReferenceEquals(aiPlanCancellation, planCancel)) { aiPlanInProgress = false; aiPlanElapsed.Stop(); aiPlanCancellation.Dispose(); aiPlanCancellation = null; if (currentStage == 1) UpdateAiGenerationUi(); else UpdateAiActionAvailability(); }
            }
        }

        /// <summary>
        /// async void is the event entry point; the try/catch logs failures, because an exception
        /// escaping an async void method would be raised on the UI context instead.
        /// </summary>
        private async void GenerateAiRecommendationPlanAsync()
        {
            try { await EnsureAiGraphicCreativePlanAsync(false); }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
        }
    }
}
