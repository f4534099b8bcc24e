using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        internal async Task<bool> ReadbackRefreshGraphicCatalogAsync()
        {
            if (productSync == null) return false;
            bool ok = await productSync();
            // The catalogue and product context are refreshed only after a successful sync. A
            // failed sync leaves them as they were.
            if (ok)
            {
                await WebRefreshGraphicCatalogAsync();
                RefreshCurrentAccountProductContext(false);
            }
            return ok;
        }

#if false // uncalled variant (another layout/object model)
        private async Task<bool> EnsureAiGraphicProductAnalysisCoreAsync(bool force)
        {
            if (selectedSharedProduct == null) return false;
            // An existing analysis is reused unless a refresh is forced.
            if (!force && aiGraphicProductAnalysis != null) return true;

            Task<bool> operation;
            // While a run is in flight, a normal request joins it. A forced request, or a missing
            // task, returns false rather than starting a second concurrent analysis.
            if (aiProfileInProgress)
            {
                operation = aiProfileOperation;
                if (force || operation == null)
                {
                    return false;
                }
                return await operation;
            }

            operation = RunAiGraphicProductAnalysisAsync(force);
            aiProfileOperation = operation;

            try
            {
                return await operation;
            }
            finally
            {
                // Clear the shared slot only if it still holds this run's task. A newer operation
                // may have replaced it while this one was awaited, and that one must stay visible
                // to joiners.
                if (ReferenceEquals(aiProfileOperation, operation)) aiProfileOperation = null;
            }
        }
#endif

#if false // uncalled variant (another layout/object model)
        private async Task<bool> RunAiGraphicProductAnalysisAsync(bool force)
        {
            var selectedProduct = selectedSharedProduct;
            string expectedProductIdentity = ProductIdentity(selectedProduct);
            var cancellation = new CancellationTokenSource();
            aiProfileCancellation = cancellation;
            var progress = new Progress<string>(stage =>
            {
                // Progress from a superseded run is ignored, so a stale stage text never
                // overwrites the current one.
                if (!IsDisposed && ReferenceEquals(aiProfileCancellation, cancellation))
                {
                    aiProfileProgressText = stage;
                }
            });
            Action<string> reportStage = stage => ((IProgress<string>)progress).Report(stage);

            UpdateAiActionAvailability();
            try
            {
                QianchuanProductAnalysisResult result = await ProductIntelligence.BuildAsync(
                    selectedProduct,
                    aiProductRule,
                    force,
                    reportStage,
                    cancellation.Token);

                // Drop the result if the form is disposed, a newer run has replaced this
                // cancellation source, or the selected product changed. Identity is compared
                // case-insensitively.
                if (IsDisposed
                    || !ReferenceEquals(aiProfileCancellation, cancellation)
                    || selectedSharedProduct == null
                    || !string.Equals(expectedProductIdentity, ProductIdentity(selectedSharedProduct), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                aiGraphicProductAnalysis = result;
                aiProfileFailureReason = string.Empty;
                // A fresh analysis invalidates the recommended assets and the vision fingerprint
                // derived from the previous one.
                aiRecommendedAssets = null;
                aiVisionProfileFingerprint = string.Empty;
                return true;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Record a failure reason only for the still-current run and product, so an old
                // error is not shown against a new selection.
                if (IsDisposed
                    || !ReferenceEquals(aiProfileCancellation, cancellation)
                    || selectedSharedProduct == null
                    || !string.Equals(expectedProductIdentity, ProductIdentity(selectedSharedProduct), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                aiProfileFailureReason = BuildFriendlyAiFailureReason(ex);
                return false;
            }
            finally
            {
                // Release the cancellation slot only if no newer run has taken it.
                if (ReferenceEquals(aiProfileCancellation, cancellation))
                {
                    aiProfileCancellation = null;
                }
                if (!IsDisposed)
                {
                    UpdateAiActionAvailability();
                    if (aiGraphicProfileUpdated != null) aiGraphicProfileUpdated();
                }
            }
        }
#endif

        private async Task<bool> EnsureAiGraphicProductAnalysisAndApplyRecommendationAsync(bool force)
        {
            if (selectedSharedProduct == null) return false;
            bool analyzed = await EnsureAiGraphicProductAnalysisAsync(force);
            if (!analyzed) return false;
            // The goal is set before the direction is applied, so the direction is applied against
            // the recommended goal.
            contentPlanState.GoalType = GetRecommendedAiGraphicGoal();
            ApplyAiGraphicPlanDirection(GetRecommendedAiGraphicDirection(), true, true);
            return true;
        }

        private async Task<bool> AdvanceAiGraphicFromOneClickAsync()
        {
            if (aiStageAdvanceInProgress) return false;
            aiPlanFailureReason = string.Empty;
            if (selectedSharedProduct == null)
            {
                aiPlanFailureReason = "请先选择真实商品。";
                return false;
            }
            if (!IsIntegratedContentPlanConfirmed())
            {
                aiPlanFailureReason = "图文结构与所选张数尚未对应，请重新选择张数或内容方向后重试。";
                return false;
            }
            string expectedProductIdentity = ProductIdentity(selectedSharedProduct);
            aiStageAdvanceInProgress = true;
            UpdateAiActionAvailability();
            try
            {
                bool analyzed = await EnsureAiGraphicProductAnalysisAsync(false);
                if (!analyzed)
                {
                    // Set the generic retry message only for the same product, and only when
                    // nothing has already set a more specific reason.
                    if (selectedSharedProduct != null && string.Equals(
                        expectedProductIdentity,
                        ProductIdentity(selectedSharedProduct),
                        StringComparison.OrdinalIgnoreCase)
                        && string.IsNullOrWhiteSpace(aiPlanFailureReason))
                    {
                        aiPlanFailureReason = "商品分析未完成，请点击底部按钮重试。";
                    }
                    return false;
                }
                if (selectedSharedProduct == null || !string.Equals(
                    expectedProductIdentity,
                    ProductIdentity(selectedSharedProduct),
                    StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                ShowAiWorkflowStatus("正在根据商品分析准备图文…");
                bool destinationReady = await EnsureAiGraphicCreativePlanAsync(false);
                if (!destinationReady) return false;
                ShowStage(1);
                // ShowStage may not switch, so success means the form is actually on stage 1.
                return currentStage == 1;
            }
            finally
            {
                // Clear the busy flag only when there is no selection or the product is unchanged.
                // Otherwise the flag stays set.
                if (selectedSharedProduct == null || string.Equals(
                    expectedProductIdentity,
                    ProductIdentity(selectedSharedProduct),
                    StringComparison.OrdinalIgnoreCase))
                {
                    aiStageAdvanceInProgress = false;
                    UpdateAiActionAvailability();
                }
            }
        }

        private async Task<bool> AdvanceAiGraphicFromContentRecommendationAsync()
        {
            if (selectedSharedProduct == null || aiGenerationInProgress) return false;
            // The current creative plan is invalidated and the stage redrawn before a forced
            // rebuild, so the old plan is not shown as current.
            InvalidateAiGraphicCreativePlanForSettings();
            RefreshGenerationStageInPlace(true);
            bool advanced = await EnsureAiGraphicCreativePlanAsync(true);
            if (advanced) QueueDraftAutoSave();
            return advanced;
        }

        private async Task<int> AdvanceAiGraphicToGenerationAsync()
        {
            if (selectedSharedProduct == null)
            {
                WebOpenWebStage(0);
                ShowAiWorkflowStatus("请先选择真实商品，再开始生成。");
            }
            else if (aiGenerationCompletedCount >= generationPageCount)
            {
                ShowStage(2);
            }
            else
            {
                // Resume mode applies when generation stopped partway or any page failed.
                await RunAiGraphicGenerationAsync(aiGenerationResumeIndex > 0 || aiGenerationHasFailure);
            }
            return currentStage;
        }

        /// <summary>
        /// async void event handler. The catch keeps an exception from escaping onto the UI thread,
        /// where it would not be observed by any caller.
        /// </summary>
        private async void ResumeAiGraphicFromEditAsync()
        {
            try
            {
                if (aiGenerationInProgress) return;
                InvalidateAiGraphicCreativePlanForSettings();
                RefreshGenerationStageInPlace(true);
                await EnsureAiGraphicCreativePlanAsync(true);
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        private async void ResumeFailedGraphicFromEditAsync()
        {
            try
            {
                await RunAiGraphicGenerationAsync(true);
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        private async void RefreshAiGraphicProductAnalysisFromStageAsync()
        {
            try
            {
                // A refresh is only offered once an analysis exists. It never starts the first
                // one.
                if (aiGraphicProductAnalysis == null) return;
                await EnsureAiGraphicProductAnalysisAsync(true);
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }
    }
}
