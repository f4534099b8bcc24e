using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {

        private void UpdateAiClassificationUi()
        {
            if (aiProfileCategoryValueLabel != null && !aiProfileCategoryValueLabel.IsDisposed)
                aiProfileCategoryValueLabel.Text = GetAiGraphicProductCategoryText();
            if (aiProfileConfidenceValueLabel != null && !aiProfileConfidenceValueLabel.IsDisposed)
                aiProfileConfidenceValueLabel.Text = GetAiGraphicClassificationConfidenceText();
            if (aiProfileMissingValueLabel != null && !aiProfileMissingValueLabel.IsDisposed)
                aiProfileMissingValueLabel.Text = GetAiGraphicMissingFieldsText();
            if (aiProfileCategoryButton != null && !aiProfileCategoryButton.IsDisposed)
                aiProfileCategoryButton.Enabled = selectedSharedProduct != null && !aiGenerationInProgress;
        }

        /// <summary>
        /// This rebuilds the three-column row of category link, separator and retry link. Earlier
        /// controls are disposed so that repeated toggling does not leak handles.
        /// </summary>
        private void ResetAiGraphicInlineCategoryActions()
        {
            if (aiProfileCategoryEditorHost == null || aiProfileCategoryEditorHost.IsDisposed) return;
            DisposeChildControls(aiProfileCategoryEditorHost);
            aiProfileCategoryEditorHost.ColumnCount = 3;
            aiProfileCategoryEditorHost.ColumnStyles.Clear();
            aiProfileCategoryEditorHost.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            aiProfileCategoryEditorHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(18)));
            aiProfileCategoryEditorHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            aiProfileCategoryButton = NewLabel("纠正类目", 8.8f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleLeft);
            aiProfileCategoryButton.Cursor = Cursors.Hand;
            aiProfileCategoryButton.Click += delegate { ShowAiGraphicInlineCategoryEditor(); };
            // Retry stays disabled until a first analysis exists. The first run is started from
            // the footer button, as the label says.
            aiProfileRetryButton = NewLabel(aiProfileInProgress ? "分析中…" : (aiGraphicProductAnalysis == null ? "点击底部按钮开始AI分析" : "重新分析"), 8.8f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleRight);
            aiProfileRetryButton.Cursor = Cursors.Hand;
            aiProfileRetryButton.Enabled = aiGraphicProductAnalysis != null && !aiProfileInProgress && !aiPlanInProgress && !aiGenerationInProgress;
            aiProfileRetryButton.Click += async delegate { await EnsureAiGraphicProductAnalysisAsync(true); };
            aiProfileCategoryEditorHost.Controls.Add(aiProfileCategoryButton, 0, 0);
            aiProfileCategoryEditorHost.Controls.Add(NewLabel("·", 8.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter), 1, 0);
            aiProfileCategoryEditorHost.Controls.Add(aiProfileRetryButton, 2, 0);
        }
        private void ShowAiGraphicInlineCategoryEditor()
        {
            if (aiProfileCategoryEditorHost == null || aiProfileCategoryEditorHost.IsDisposed) return;
            // A missing category list is treated as empty, and disabled or null rules are dropped.
            // The order of this sorted list defines the combo indexes used by the confirm handler.
            var rules = (AiGraphicRuleCatalog.Configuration.Categories ?? new List<AiGraphicCategoryRule>())
                .Where(r => r != null && r.Enabled)
                .OrderBy(r => r.Primary)
                .ThenBy(r => r.Secondary)
                .ToList();
            // With no usable rules the editor is never shown, and the existing actions stay in
            // place.
            if (rules.Count == 0)
            {
                ShowAiWorkflowStatus("分类规则暂不可用，当前继续使用通用安全方案。");
                return;
            }

            DisposeChildControls(aiProfileCategoryEditorHost);
            aiProfileCategoryEditorHost.ColumnCount = 3;
            aiProfileCategoryEditorHost.ColumnStyles.Clear();
            aiProfileCategoryEditorHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            aiProfileCategoryEditorHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(48)));
            aiProfileCategoryEditorHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(48)));
            var combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Font = ScaledFont(8.6f), Margin = SP(0, 1, 5, 1) };
            combo.Items.AddRange(rules.Select(rule => rule.Primary + " / " + rule.Secondary).Cast<object>().ToArray());
            // The current choice is matched by secondary category only, ignoring case. If nothing
            // matches, the first rule is preselected.
            var currentIndex = rules.FindIndex(rule => string.Equals(rule.Secondary, contentPlanState.SecondaryCategory, StringComparison.OrdinalIgnoreCase));
            combo.SelectedIndex = currentIndex >= 0 ? currentIndex : 0;
            var cancel = NewLabel("取消", 8.5f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter);
            cancel.Cursor = Cursors.Hand;
            cancel.Click += delegate { ResetAiGraphicInlineCategoryActions(); };
            var confirm = NewLabel("应用", 8.5f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter);
            confirm.Cursor = Cursors.Hand;
            confirm.Click += delegate
            {
                // This guards against a combo with no selection, since the index is used directly
                // into rules.
                if (combo.SelectedIndex < 0) return;
                var rule = rules[combo.SelectedIndex];
                // true marks the category as user-corrected, which the enrich path and the style
                // lock both carry forward.
                RefreshAiGraphicClassification(rule.Secondary, true);
                contentPlanState.IsDirty = true;
                // The plan is invalidated after the category change because the category fields
                // feed the plan signature.
                InvalidateAiGraphicCreativePlanForSettings();
                ShowAiWorkflowStatus("类目已纠正为：" + rule.Primary + " / " + rule.Secondary + "，推荐目标、场景、模板和提示词已同步更新。");
                // The inline actions are rebuilt last, which disposes this combo and its buttons.
                ResetAiGraphicInlineCategoryActions();
                QueueDraftAutoSave();
            };
            aiProfileCategoryEditorHost.Controls.Add(combo, 0, 0);
            aiProfileCategoryEditorHost.Controls.Add(cancel, 1, 0);
            aiProfileCategoryEditorHost.Controls.Add(confirm, 2, 0);
        }

        /// <summary>
        /// The children are copied to an array first because disposing a child removes it from
        /// parent.Controls, which would change the collection during enumeration.
        /// </summary>
        private static void DisposeChildControls(Control parent)
        {
            if (parent == null) return;
            foreach (Control child in parent.Controls.Cast<Control>().ToArray()) child.Dispose();
            parent.Controls.Clear();
        }
        /// <summary>
        /// The category text falls back in this order: classification, then analysis product type,
        /// then analysis category, then the shared product's category, then a status placeholder.
        /// The classification allows 24 characters; the other sources allow 18.
        /// </summary>
        private string GetAiGraphicProductCategoryText()
        {
            if (aiGraphicClassification != null)
                return TrimGraphicText(aiGraphicClassification.DisplayCategory, 24);

            if (aiGraphicProductAnalysis != null)
            {
                if (!string.IsNullOrWhiteSpace(aiGraphicProductAnalysis.ProductType))
                    return TrimGraphicText(aiGraphicProductAnalysis.ProductType, 18);
                if (!string.IsNullOrWhiteSpace(aiGraphicProductAnalysis.Category))
                    return TrimGraphicText(aiGraphicProductAnalysis.Category, 18);
            }

            if (selectedSharedProduct != null && !string.IsNullOrWhiteSpace(selectedSharedProduct.Category))
                return TrimGraphicText(selectedSharedProduct.Category, 18);

            return aiProfileInProgress ? "AI 正在识别…" : "等待 AI 分析";
        }
        private string GetAiGraphicSellingPointsText()
        {
            var sellingPoints = (aiGraphicProductAnalysis != null
                ? aiGraphicProductAnalysis.SellingPoints
                : (selectedSharedProduct != null ? selectedSharedProduct.SellingPoints : Enumerable.Empty<string>()))
                    ?? new List<string>();

            // Blank entries are skipped, only the first line of each point is kept, and at most
            // two points are shown.
            var values = sellingPoints
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => (value ?? string.Empty)
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault() ?? string.Empty)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Take(2)
                .ToArray();

            // For example, two points are joined with "、" and the result is trimmed to 24
            // characters.
            if (values.Length > 0)
                return TrimGraphicText(string.Join("、", values), 24);

            return aiProfileInProgress ? "AI 正在提炼…" : "等待 AI 分析";
        }

        private void UpdateAiProfileUi()
        {
            if (aiProfileStatusLabel != null && !aiProfileStatusLabel.IsDisposed)
            {
                aiProfileStatusLabel.Text = aiProfileInProgress
                    ? "商品规则画像 · AI分析中…"
                    : (aiGraphicClassification == null ? "商品规则画像 · 识别失败" : "商品规则画像 · 已就绪");
                // The label turns green only when no analysis is running and a classification
                // exists.
                aiProfileStatusLabel.ForeColor = aiProfileInProgress || aiGraphicClassification == null ? AppTheme.Muted : Color.FromArgb(28, 125, 38);
            }

            if (aiProfileCategoryValueLabel != null && !aiProfileCategoryValueLabel.IsDisposed)
                aiProfileCategoryValueLabel.Text = GetAiGraphicProductCategoryText();
            if (aiProfileConfidenceValueLabel != null && !aiProfileConfidenceValueLabel.IsDisposed)
                aiProfileConfidenceValueLabel.Text = GetAiGraphicClassificationConfidenceText();
            if (aiProfileMissingValueLabel != null && !aiProfileMissingValueLabel.IsDisposed)
                aiProfileMissingValueLabel.Text = GetAiGraphicMissingFieldsText();
            if (aiProfileSellingPointsValueLabel != null && !aiProfileSellingPointsValueLabel.IsDisposed)
                aiProfileSellingPointsValueLabel.Text = GetAiGraphicSellingPointsText();
            if (aiProfileRetryButton != null && !aiProfileRetryButton.IsDisposed)
            {
                aiProfileRetryButton.Enabled = aiGraphicProductAnalysis != null && !aiProfileInProgress && !aiPlanInProgress && !aiGenerationInProgress;
                aiProfileRetryButton.Text = aiProfileInProgress ? "分析中…" : (aiGraphicProductAnalysis == null ? "点击底部按钮开始AI分析" : "重新分析");
            }
            if (aiProfileCategoryButton != null && !aiProfileCategoryButton.IsDisposed)
                aiProfileCategoryButton.Enabled = selectedSharedProduct != null && !aiPlanInProgress && !aiGenerationInProgress;
            // The assistant panel is refreshed only if it has been created.
            if (integratedAssistantHost != null && !integratedAssistantHost.IsDisposed) { RefreshIntegratedAssistantPanel(); }
            UpdateAiActionAvailability();
        }

#if false // duplicate; built copy in .CreativePlan.cs
        /// <summary>
        /// The wrapper refreshes resolved state, the profile UI and the footer buttons even when
        /// the run returns early, for example when it is already in progress or no product is
        /// selected.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> EnsureAiGraphicProductAnalysisAsync(bool force)
        {
            try
            {
                return await RunAiGraphicProductAnalysisAsync(force);
            }
            finally
            {
                RefreshAiGraphicResolvedState();
                UpdateAiProfileUi();
                UpdateFooterActionButtons();
            }
        }
#endif

#if false // duplicate; built copy in .WorkflowAdvance.cs
        private async System.Threading.Tasks.Task<bool> RunAiGraphicProductAnalysisAsync(bool force)
        {
            // This is a re-entrancy guard. A second click while an analysis runs returns false
            // without touching any state.
            if (aiProfileInProgress) return false;
            if (selectedSharedProduct == null)
            {
                ShowAiWorkflowStatus("请先在商品库中选择商品，再进行AI画像分析。");
                return false;
            }

            if (!force)
            {
                RefreshAiGraphicClassification(null, false);
                SynchronizeDraftStateIntoContentPlanState();
            }
            // A forced run counts as ready only with a classification, no missing required fields
            // and enough data. A normal run relies on CategoryReady, which the refresh and sync
            // above have just recomputed.
            var ready = force
                ? (aiGraphicClassification != null && contentPlanState.MissingRequiredFields.Count == 0 && !contentPlanState.DataCompletenessInsufficient)
                : contentPlanState.CategoryReady;
            // Normal runs skip the network call when the category is already ready. Forced runs
            // always call it.
            if (!force && ready)
                return true;

            aiProfileInProgress = true;
            // On a forced run the previous analysis is cleared first, so the preliminary
            // classification inside the task receives null and works from the request alone.
            if (force) aiGraphicProductAnalysis = null;
            UpdateAiProfileUi();
            UpdateFooterActionButtons();
            ShowAiWorkflowStatus(force || aiGraphicClassification == null ? "≈AI正在分析中…" : "≈AI正在补全类目需要的关键事实…");

            var request = CreateDraftProductRequest();
            // Captured before the await so the stale-result check after it compares against the
            // product that was current when the request was built.
            var selectedProductId = selectedSharedProduct != null ? (selectedSharedProduct.Id ?? string.Empty) : string.Empty;
            try
            {
                var result = await Task.Run(() =>
                {
                    if (force)
                    {
                        var preliminary = AiGraphicClassificationService.ClassifyFromExistingFacts(
                            request,
                            aiGraphicProductAnalysis,
                            null,
                            null,
                            false);
                        // The force path classifies the product afresh, so there is no preferred
                        // secondary category and no user-correction flag. The enrich path keeps
                        // both so a user's correction survives.
                        return new
                        {
                            Analysis = aiGraphicClassificationTransport.AnalyzeProduct(request, preliminary.Rule, preliminary, preliminary.MissingRequiredFields),
                            PreferredSecondary = (string)null,
                            UserCorrected = false
                        };
                    }
                    return new
                    {
                        Analysis = aiGraphicClassificationTransport.EnrichMissingFacts(request, aiGraphicProductAnalysis, contentPlanState.MissingRequiredFields),
                        PreferredSecondary = contentPlanState.SecondaryCategory,
                        UserCorrected = contentPlanState.CategoryUserCorrected
                    };
                });
                // The user can pick another product while the background call runs. If the id
                // captured before the await no longer matches, the result is dropped so one
                // product's analysis is never applied to another. The finally block still clears
                // the in-progress flag.
                if (!string.Equals(selectedProductId, selectedSharedProduct != null ? (selectedSharedProduct.Id ?? string.Empty) : string.Empty, StringComparison.Ordinal))
                    return false;

                aiGraphicProductAnalysis = result.Analysis;
                aiRecommendedGoalType = aiGraphicProductAnalysis.ProductType;
                RefreshAiGraphicClassification(result.PreferredSecondary, result.UserCorrected);
                SynchronizeDraftStateIntoContentPlanState();

                if (aiGraphicClassification == null)
                {
                    ShowAiWorkflowStatus("Δ分类规则暂时不可用，当前继续使用通用安全方案，请稍后检查配置。");
                    return false;
                }

                ShowAiWorkflowStatus(result.Analysis.FallbackApplied
                    ? "ξ 当前信息可能不足，已建议先上通用完整图文方案；你可以补充更多细节（如材质、规格、数量）。不要编造商品卖点或价格等不确定内容。"
                    : "✓ 分析完成，已获取商品画像。");
                QueueDraftAutoSave();
                return true;
            }
            catch (Exception ex)
            {
                ShowAiWorkflowStatus("ξ AI分析失败：" + NormalizeAiWorkflowError(ex.Message));
                return false;
            }
            finally
            {
                // This runs on every exit, including the stale and failed ones, so the profile UI
                // is never left stuck in "analysing".
                aiProfileInProgress = false;
                RefreshAiGraphicResolvedState();
                UpdateAiProfileUi();
                ApplyAiProductInfoToInputs(true);
                UpdateFooterActionButtons();
            }
        }
#endif

        /// <summary>
        /// Any change to these inputs changes the signature and forces a new creative plan. Equal
        /// signatures let the cached plan be reused. The fields are joined with "¦" so their values
        /// do not run together.
        /// </summary>
        private string BuildAiGraphicCreativePlanSignature()
        {
            return string.Join("¦", new[]
            {
                ProductIdentity(selectedSharedProduct),
                aiGraphicProductAnalysis == null ? string.Empty : (aiGraphicProductAnalysis.ProductProfileJson ?? string.Empty),
                contentPlanState.GoalType ?? string.Empty,
                contentPlanState.SelectedDirection ?? string.Empty,
                contentPlanState.UserIdea ?? string.Empty,
                string.Join("、", contentPlanState.SelectedScenes ?? new List<string>()),
                generationPageCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                contentPlanState.ImageRatio ?? string.Empty,
                contentPlanState.RecommendedStyle ?? string.Empty,
                contentPlanState.PrimaryCategory ?? string.Empty,
                contentPlanState.SecondaryCategory ?? string.Empty,
                contentPlanState.CategorySource ?? string.Empty,
                contentPlanState.PlatformCategoryId ?? string.Empty,
                contentPlanState.CategoryUserCorrected.ToString(),
                contentPlanState.AppliedFallbackRule.ToString(),
                contentPlanState.ClassificationConfidence.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture),
                string.Join("、", contentPlanState.ConfirmedFacts ?? new List<string>()),
                string.Join("、", contentPlanState.AllowedImageTemplates ?? new List<string>())
            });
        }

        private string BuildAiGraphicStyleLockJson()
        {
            // Lifting the serializer limits avoids a failure when the fact and rule lists are
            // long.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            return serializer.Serialize(new
            {
                rule_version = AiGraphicRuleCatalog.Configuration.Version,
                locked_primary_category = contentPlanState.PrimaryCategory ?? string.Empty,
                locked_category = contentPlanState.SecondaryCategory ?? string.Empty,
                category_source = contentPlanState.CategorySource ?? string.Empty,
                platform_category_id = contentPlanState.PlatformCategoryId ?? string.Empty,
                platform_category_name = contentPlanState.PlatformCategoryName ?? string.Empty,
                user_corrected = contentPlanState.CategoryUserCorrected,
                lock_category = contentPlanState.CategoryUserCorrected,
                fallback_used = contentPlanState.AppliedFallbackRule,
                confirmed_facts = (contentPlanState.ConfirmedFacts ?? new List<string>()).ToArray(),
                missing_required_fields = (contentPlanState.MissingRequiredFields ?? new List<string>()).ToArray(),
                risk_tags = (contentPlanState.RiskTags ?? new List<string>()).ToArray(),
                allowed_templates = (contentPlanState.AllowedImageTemplates ?? new List<string>()).ToArray(),
                disabled_templates = (contentPlanState.DisabledTemplates ?? new List<string>()).ToArray(),
                identity_constraints = aiGraphicClassification != null && aiGraphicClassification.Rule != null ? (aiGraphicClassification.Rule.IdentityConstraints ?? new List<string>()).ToArray() : new string[0],
                negative_constraints = aiGraphicClassification != null && aiGraphicClassification.Rule != null ? (aiGraphicClassification.Rule.NegativeConstraints ?? new List<string>()).ToArray() : new string[0],
                compliance_rules = aiGraphicClassification != null && aiGraphicClassification.Rule != null ? (aiGraphicClassification.Rule.ComplianceRules ?? new List<string>()).ToArray() : new string[0]
            });
        }

        /// <summary>
        /// Out-of-range indexes are clamped to the role list. For example, with four roles, index 7
        /// maps to the last role and -1 to the first. This assumes GenerationStructureRoles returns
        /// at least one role.
        /// </summary>
        private static string CanonicalStructureRole(int index, int count)
        {
            var roles = GenerationStructureRoles(count);
            return roles[Math.Max(0, Math.Min(roles.Count - 1, index))];
        }

#if false // duplicate; built copy in .CreativePlan.cs
        private async System.Threading.Tasks.Task<bool> EnsureAiGraphicCreativePlanAsync(bool force)
        {
            if (selectedSharedProduct == null || aiGraphicProductAnalysis == null || aiGraphicClassification == null)
                return false;

            // The signature is computed before any reset or await. The new plan is stamped with
            // the inputs it was requested with, and edits made during generation will mismatch on
            // the next call.
            var signature = BuildAiGraphicCreativePlanSignature();
            if (aiGraphicCreativePlan != null)
            {
                // Only an exact ordinal match counts as the same plan.
                if (string.Equals(aiGraphicCreativePlan.PlanSignature, signature, StringComparison.Ordinal))
                {
                    SynchronizeDraftStateIntoContentPlanState();
                    ApplyAiGraphicCreativePlanToPanel();
                    ShowAiWorkflowStatus("✓ 已复用当前策略");
                    return true;
                }
                // A mismatch discards the plan, its derived result and the applied flag together,
                // and resets the content plan state, so no half-old plan remains when generation
                // fails.
                aiGraphicCreativePlan = null;
                aiCreativePlanResult = null;
                aiGraphicPanelPlanApplied = false;
                contentPlanState.Reset();
                SynchronizeDraftStateIntoContentPlanState();
            }
            return await RunAiGraphicCreativePlanAsync(force, signature);
        }
#endif

#if false // duplicate; built copy in .CreativePlan.cs
        private async System.Threading.Tasks.Task<bool> RunAiGraphicCreativePlanAsync(bool force, string signature)
        {
            // The flags are set before the await so that the retry and category controls are
            // disabled while the plan is generated.
            aiPlanInProgress = true;
            contentPlanState.PlanningInProgress = true;
            UpdateAiProfileUi();
            UpdateAiActionAvailability();
            ShowAiWorkflowStatus("≈AI正在校对类目规则并生成安全创作策略…");

            var request = CreateDraftProductRequest();
            // The style lock is serialized on the UI thread before Task.Run, so the background
            // call sees a fixed snapshot of the category state.
            var lockJson = BuildAiGraphicStyleLockJson();
            try
            {
                aiGraphicCreativePlan = await Task.Run(delegate
                {
                    return aiGraphicCreativePlanTransport.Generate(request, aiGraphicProductAnalysis.ProductProfileJson ?? string.Empty, lockJson);
                });
                // The plan is tagged with the signature captured before the call, not one
                // recomputed now.
                aiGraphicCreativePlan.PlanSignature = signature;
                aiCreativePlanResult = ToCreativePlanResult(aiGraphicCreativePlan, request);
                SynchronizeDraftStateIntoContentPlanState();
                aiGraphicPanelPlanApplied = false;
                ShowAiWorkflowStatus("✓ 策略已生成，展示方案将按页动态拆分");
                ApplyAiGraphicCreativePlanToPanel();
                QueueDraftAutoSave();
                return true;
            }
            catch (Exception ex)
            {
                ShowAiWorkflowStatus("ξ AI策略生成失败：" + NormalizeAiWorkflowError(ex.Message));
                return false;
            }
            finally
            {
                // This always runs, so planning flags never stay set after an exception.
                aiPlanInProgress = false;
                contentPlanState.PlanningInProgress = false;
                UpdateAiProfileUi();
                SynchronizeDraftStateIntoContentPlanState();
            }
        }
#endif
    }
}
