using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {

        private void FillContentPlanIdeaWithAiRecommendation()
        {
            if (contentPlanIdeaBox == null || contentPlanIdeaBox.IsDisposed) return;
            // With no selection, scenes falls back to "日常使用". The recommendation text then never
            // contains an empty scene slot.
            var scenes = contentPlanState.SelectedScenes == null || contentPlanState.SelectedScenes.Count == 0
                ? "日常使用" : string.Join("、", contentPlanState.SelectedScenes.ToArray());
            string idea;
            // Goal names are normalized first so that variants map onto these four cases. Anything
            // unmatched gets the generic product-focused brief.
            switch (NormalizeAiGraphicGoalType(contentPlanState.GoalType))
            {
                case "促销转化":
                    idea = "突出已确认的商品核心卖点和购买理由，结合" + scenes + "场景强化使用价值，并增加清晰但不过度承诺的行动引导。";
                    break;
                case "使用教程":
                    idea = "按真实使用顺序说明商品如何使用，只呈现已确认的功能、步骤和注意事项。";
                    break;
                case "商品种草":
                    idea = "围绕" + scenes + "等真实生活场景展开，用自然明亮的画面展示产品如何融入用户日常。";
                    break;
                case "卖点解析":
                    idea = "围绕当前商品已确认的核心卖点逐项说明，用真实细节和场景建立理解与信任。";
                    break;
                default:
                    idea = "突出" + (selectedSharedProduct == null ? "商品" : selectedSharedProduct.Name)
                        + "的真实外观和已确认卖点，重点展示产品细节与" + scenes + "等使用场景，整体画面自然、清晰。";
                    break;
            }
            // Up to 3 unconfirmed fields are appended as an explicit exclusion. With 5 missing
            // fields, only the first 3 are named in the brief.
            if (aiGraphicClassification != null && aiGraphicClassification.MissingRequiredFields.Count > 0)
            {
                idea += " 未确认的"
                        + string.Join("、", aiGraphicClassification.MissingRequiredFields.Take(3).ToArray())
                        + "不要写入图片或文案。";
            }
            // Clear the placeholder flag before setting Text. Otherwise the recommendation would
            // be treated as placeholder text and discarded.
            contentPlanIdeaShowingPlaceholder = false;
            contentPlanIdeaBox.ForeColor = AppTheme.Text;
            contentPlanIdeaBox.Text = idea;
            // Put the caret at the end so the user can continue typing after the generated brief.
            contentPlanIdeaBox.SelectionStart = contentPlanIdeaBox.TextLength;
            contentPlanIdeaBox.SelectionLength = 0;
            contentPlanState.UserIdea = idea;
            contentPlanState.IsDirty = true;
            pageStatusLabel.Text = "AI已生成推荐内容，你可以在输入框中继续修改。";
            contentPlanIdeaBox.Focus();
            QueueDraftAutoSave();
        }

        private void RestoreContentPlanIdeaPlaceholder()
        {
            if (contentPlanIdeaBox == null || contentPlanIdeaBox.IsDisposed) return;
            // The placeholder is shown only when the box is blank, so real user text is never
            // overwritten.
            if (!string.IsNullOrWhiteSpace(contentPlanIdeaBox.Text)) return;
            // The flag marks the box text as placeholder rather than user input. It is set before
            // Text changes so any text-change handling sees the right state.
            contentPlanIdeaShowingPlaceholder = true;
            contentPlanIdeaBox.Text = ContentPlanIdeaPlaceholder;
            contentPlanIdeaBox.ForeColor = AppTheme.Muted;
            contentPlanIdeaBox.SelectionStart = 0;
            contentPlanIdeaBox.SelectionLength = 0;
        }

#if false // uncalled variant (another layout/object model)
        private Control CreateCombinedSceneChip(string text, bool selected, int width, Action action)
        {
            var chip = new SceneChipControl()
            {
                Width = width,
                Height = S(30),
                Margin = SP(0, 1, 5, 1),
                BackColor = AppTheme.Panel,
                TextValue = text,
                Selected = selected,
                UiScale = unifiedScale,
                Cursor = action == null ? Cursors.Default : Cursors.Hand,
            };
            // Chips without an action stay inert, with a default cursor and no click handler.
            if (action != null) chip.Click += (sender, args) => action();
            return chip;
        }
#endif

#if false // uncalled variant (another layout/object model)
        private void ToggleCombinedScene(string scene)
        {
            // Selected scenes are matched by exact string. Chip text and stored scene must be
            // identical for the toggle to find it.
            if (contentPlanState.SelectedScenes.Contains(scene))
            {
                contentPlanState.SelectedScenes.Remove(scene);
            }
            else
            {
                // The 3-scene cap is enforced only when adding. Removal is always allowed, so the
                // user can swap scenes once one is deselected.
                if (contentPlanState.SelectedScenes.Count >= 3)
                {
                    pageStatusLabel.Text = "最多选择3个场景，请先取消一个已选场景。";
                    return;
                }
                contentPlanState.SelectedScenes.Add(scene);
            }
            contentPlanState.IsDirty = true;
            UpdateCombinedSceneSelection();
            QueueDraftAutoSave();
        }
#endif

#if false // uncalled variant (another layout/object model)
        private void EditCombinedCustomScene()
        {
            using (var dialog = new Form())
            {
                dialog.Text = "自定义使用场景";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.BackColor = AppTheme.Panel;
                dialog.ClientSize = new Size(S(460), S(176));

                var root = new TableLayoutPanel()
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = SP(20, 16, 20, 14),
                    BackColor = AppTheme.Panel,
                };
                // The fixed rows hold the prompt and the text box, and the last row takes the
                // remaining height for the buttons.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(42F)));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(52F)));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                root.Controls.Add(NewLabel("输入一个具体场景，例如“健身房”或“露营地”", 9.4F, FontStyle.Bold,
                    AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);

                var textBox = new TextBox()
                {
                    Dock = DockStyle.Fill,
                    Text = contentPlanState.CustomScene ?? string.Empty,
                    Font = ScaledFont(10F, FontStyle.Regular),
                    Margin = SP(0, 5, 0, 5),
                };
                root.Controls.Add(textBox, 0, 1);

                var buttons = new TableLayoutPanel()
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 3,
                    RowCount = 1,
                    Margin = Padding.Empty,
                    BackColor = AppTheme.Panel,
                };
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
                // 33.34 makes the three columns total exactly 100 percent.
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
                var cancel = NewButton("取消", false); cancel.Dock = DockStyle.Fill;
                cancel.Margin = SP(0, 0, 4, 0); cancel.DialogResult = DialogResult.Cancel;
                var clear = NewButton("清除", false); clear.Dock = DockStyle.Fill;
                clear.Margin = SP(4, 0, 4, 0); clear.DialogResult = DialogResult.Abort;
                var ok = NewButton("确认", true); ok.Dock = DockStyle.Fill;
                ok.Margin = SP(4, 0, 0, 0); ok.DialogResult = DialogResult.OK;
                buttons.Controls.Add(cancel, 0, 0);
                buttons.Controls.Add(clear, 1, 0);
                buttons.Controls.Add(ok, 2, 0);
                root.Controls.Add(buttons, 0, 2);

                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                dialog.Controls.Add(root);
                var result = dialog.ShowDialog(this);
                // Only Cancel (button or Esc via CancelButton) leaves the state untouched. Closing
                // through the title bar also yields Cancel.
                if (result == DialogResult.Cancel) return;

                var previousCustomScene = contentPlanState.CustomScene;
                // Drop the previous custom scene from the selection first, so an edited or cleared
                // custom scene leaves no stale entry behind. The comparison is ordinal, so only an
                // exact earlier value is removed.
                contentPlanState.SelectedScenes.RemoveAll(value =>
                    string.Equals(value, previousCustomScene, StringComparison.Ordinal));
                // Abort comes from the "清除" button and empties the custom scene. OK stores the
                // trimmed text, so "  露营地 " is saved as "露营地".
                contentPlanState.CustomScene = result == DialogResult.Abort
                    ? string.Empty
                    : (textBox.Text ?? string.Empty).Trim();
                // The new custom scene is only auto-selected while fewer than 3 scenes are chosen.
                // Otherwise it is saved but stays unselected, and the chip still shows as active
                // because it only checks CustomScene.
                if (!string.IsNullOrWhiteSpace(contentPlanState.CustomScene)
                    && contentPlanState.SelectedScenes.Count < 3)
                {
                    contentPlanState.SelectedScenes.Add(contentPlanState.CustomScene);
                }
                // Normalize the list: drop blanks, remove duplicates (a custom scene equal to a
                // preset one) and cap at 3. This replaces the list instance, so no caller should
                // hold on to the old SelectedScenes reference.
                contentPlanState.SelectedScenes = contentPlanState.SelectedScenes
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct()
                    .Take(3)
                    .ToList();
                contentPlanState.IsDirty = true;
                UpdateCombinedSceneSelection();
                QueueDraftAutoSave();
            }
        }
#endif

#if false // uncalled variant (another layout/object model)
        private void UpdateCombinedSceneSelection()
        {
            if (contentPlanSceneContainer != null && !contentPlanSceneContainer.IsDisposed)
            {
                foreach (var chip in contentPlanSceneContainer.Controls.OfType<SceneChipControl>())
                {
                    // The custom chip is recognized by its text prefix rather than by membership.
                    // It shows as selected whenever a non-blank custom scene exists, even if that
                    // scene was not added to SelectedScenes.
                    var selected = (chip.TextValue ?? string.Empty).StartsWith("＋ 自定义", StringComparison.Ordinal)
                        ? !string.IsNullOrWhiteSpace(contentPlanState.CustomScene)
                        : contentPlanState.SelectedScenes.Contains(chip.TextValue);
                    // Repaint only the chips whose state changed, to avoid invalidating every chip
                    // on each toggle.
                    if (chip.Selected != selected)
                    {
                        chip.Selected = selected;
                        chip.Invalidate();
                    }
                }
            }
            if (contentPlanSceneSummaryValueLabel != null && !contentPlanSceneSummaryValueLabel.IsDisposed)
            {
                contentPlanSceneSummaryValueLabel.Text = string.Join("、", contentPlanState.SelectedScenes.ToArray());
            }
        }
#endif

        private Control BuildCombinedStructureSection()
        {
            var layout = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48F)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var header = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(0, 5, 0, 4),
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(132F)));
            header.Controls.Add(NewLabel("C. AI图文方案", 9.6F, FontStyle.Bold,
                AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            var adjust = NewButton("调整方案", false);
            adjust.Dock = DockStyle.None;
            adjust.Anchor = AnchorStyles.Right;
            adjust.Size = new Size(S(121), S(36));
            adjust.Margin = SP(5, 0, 0, 0);
            adjust.BackColor = Color.White;
            adjust.ForeColor = AppTheme.Primary;
            adjust.BorderColor = AppTheme.Primary;
            adjust.HoverBackColor = Color.FromArgb(244, 248, 255);
            adjust.DownBackColor = Color.FromArgb(232, 241, 255);
            adjust.Font = ScaledFont(9.2F, FontStyle.Bold);
            adjust.Click += (sender, args) => pageStatusLabel.Text = "已进入AI图文方案调整（静态演示）。";
            header.Controls.Add(adjust, 1, 0);
            layout.Controls.Add(header, 0, 0);

            var card = new CardPanel()
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = SP(10, 2, 10, 2),
                BackColor = AppTheme.Panel,
                BorderColor = Color.FromArgb(199, 212, 232),
                BorderWidth = SF(1F),
                Radius = S(7),
                Shadow = false,
            };
            var preview = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
            };
            preview.RowStyles.Add(new RowStyle(SizeType.Percent, 44F));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, S(1F)));
            preview.RowStyles.Add(new RowStyle(SizeType.Percent, 56F));

            var titleLine = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
            };
            titleLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(170F)));
            titleLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            titleLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(92F)));
            titleLine.Controls.Add(NewLabel("发布标题", 9.5F, FontStyle.Regular,
                AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            titleLine.Controls.Add(NewLabel(BuildContentPlanPreviewTitle(), 9.8F, FontStyle.Bold,
                AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            var editTitle = NewLabel("编辑", 9.4F, FontStyle.Bold,
                AppTheme.Primary, ContentAlignment.MiddleCenter);
            editTitle.Cursor = Cursors.Hand;
            editTitle.Click += (sender, args) => pageStatusLabel.Text = "发布标题可编辑（静态演示）。";
            titleLine.Controls.Add(editTitle, 2, 0);
            preview.Controls.Add(titleLine, 0, 0);
            preview.Controls.Add(new Panel()
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Line,
                Margin = Padding.Empty,
            }, 0, 1);

            var bodyLine = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
            };
            bodyLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(170F)));
            bodyLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bodyLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(92F)));
            bodyLine.Controls.Add(NewLabel("发布内容", 9.5F, FontStyle.Regular,
                AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            bodyLine.Controls.Add(NewLabel(BuildContentPlanPreviewBody(), 9.4F, FontStyle.Regular,
                AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            var expand = NewLabel("查看全文", 9.4F, FontStyle.Bold,
                AppTheme.Primary, ContentAlignment.MiddleCenter);
            expand.Cursor = Cursors.Hand;
            expand.Click += (sender, args) => pageStatusLabel.Text = "已展开发布内容全文（静态演示）。";
            bodyLine.Controls.Add(expand, 2, 0);
            preview.Controls.Add(bodyLine, 0, 2);
            card.Controls.Add(preview);
            layout.Controls.Add(card, 0, 1);
            return layout;
        }

        private string BuildContentPlanPreviewTitle()
        {
            // Product names are trimmed to 18 characters so the title fits the single preview
            // line. "这款商品" stands in when no product name is available.
            var product = selectedSharedProduct == null || string.IsNullOrWhiteSpace(selectedSharedProduct.Name) ? "这款商品" : TrimGraphicText(selectedSharedProduct.Name, 18);
            switch (NormalizeAiGraphicGoalType(contentPlanState.GoalType))
            {
                case "促销转化":
                    return product + "，购买理由一次看清";
                case "使用教程":
                    return product + "，真实使用方法清晰呈现";
                case "卖点解析":
                    return product + "，核心卖点一次看清";
                default:
                    return product + "，真实亮点清晰呈现";
            }
        }

        private string BuildContentPlanPreviewBody()
        {
            var product = selectedSharedProduct == null || string.IsNullOrWhiteSpace(selectedSharedProduct.Name)
                ? "商品" : TrimGraphicText(selectedSharedProduct.Name, 18);
            // Selling points from the AI analysis take priority once it exists, even if empty.
            // Before that, the product's own points are used, or an empty list when neither is
            // present.
            var points = aiGraphicProductAnalysis == null
                ? selectedSharedProduct == null ? new List<string>() : selectedSharedProduct.SellingPoints ?? new List<string>()
                : aiGraphicProductAnalysis.SellingPoints;
            // At most 3 non-blank points of up to 14 characters each, joined with "、", e.g.
            // "防水、轻便、长续航".
            var pointText = string.Join("、", points.Where(value => !string.IsNullOrWhiteSpace(value)).Take(3).Select(value => TrimGraphicText(value, 14)).ToArray());
            // A null scene list is treated as empty, and the scene clause is omitted entirely when
            // no scenes remain.
            var scenes = string.Join("、", (contentPlanState.SelectedScenes ?? new List<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value)).Take(3).ToArray());
            var text = "围绕" + product + "的真实外观"
                       + (string.IsNullOrWhiteSpace(pointText) ? "和已确认信息" : "与" + pointText) + "组织内容"
                       + (string.IsNullOrWhiteSpace(scenes) ? string.Empty : "，结合" + scenes + "场景展示")
                       + "。";
            // Only a general notice is added here. Unlike the idea brief, the missing field names
            // themselves are not listed.
            if (aiGraphicClassification != null && aiGraphicClassification.MissingRequiredFields.Count > 0)
            {
                text += " 待确认参数不会写入文案或图片。";
            }
            return text;
        }

#if false // uncalled variant (another layout/object model)
        private Control CreateCombinedStructureCard(StructurePage structurePage, int index)
        {
            var card = new CardPanel()
            {
                Dock = DockStyle.Fill,
                Margin = SP(3, 0, 3, 0),
                Padding = SP(5, 4, 5, 4),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1F),
                Radius = S(6),
                Shadow = false,
            };
            var content = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
            };
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(30F)));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(29F)));
            // Card numbers are 1-based and zero-padded, so index 0 shows as "01".
            content.Controls.Add(NewLabel((index + 1).ToString("00") + " " + structurePage.Role + "\u3000编辑",
                7.4F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            var graphic = new StructureWireframeControl()
            {
                Dock = DockStyle.Fill,
                Variant = index,
                BackColor = Color.White,
                Margin = SP(0, 1, 0, 2),
            };
            content.Controls.Add(graphic, 0, 1);
            content.Controls.Add(NewLabel(
                structurePage.Title,
                7.2F,
                FontStyle.Regular,
                index == 0 ? Color.FromArgb(183, 42, 135) : AppTheme.Muted,
                ContentAlignment.MiddleCenter), 0, 2);
            card.Controls.Add(content);
            return card;
        }
#endif

        private Control BuildCombinedPlanSummary()
        {
            var layout = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 10,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(17, 9, 17, 13),
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(58F)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(170F)));
            // Six 44px rows hold the info rows at indices 2–7. Row count 10 must stay in step with
            // the styles added here and the cell indices used below.
            for (var i = 0; i < 6; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44F)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48F)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(92F)));

            // The status reads in-progress first, then waiting when there is no classification
            // yet, otherwise ready. It turns green only in the ready state.
            aiProfileStatusLabel = NewLabel(
                aiProfileInProgress ? "商品规则画像 · AI分析中…"
                    : aiGraphicClassification == null ? "商品规则画像 · 等待识别"
                    : "商品规则画像 · 已就绪",
                15.2F, FontStyle.Bold,
                aiProfileInProgress || aiGraphicClassification == null
                    ? AppTheme.Muted : Color.FromArgb(28, 125, 38),
                ContentAlignment.MiddleLeft);
            layout.Controls.Add(aiProfileStatusLabel, 0, 0);

            var previewLine = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
            };
            previewLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            previewLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(174F)));
            previewLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            var preview = new PictureBox()
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(252, 248, 249),
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = SP(0, 3, 0, 9),
                Image = LoadSharedProductImage(selectedSharedProduct) ?? planProductImage ?? productPortraitImage ?? recognitionProductImage ?? sampleProductImage,
            };
            previewLine.Controls.Add(preview, 1, 0);
            layout.Controls.Add(previewLine, 0, 1);
            // The goal summary is not shown in this layout. The field is nulled so later updates
            // skip it.
            contentPlanGoalSummaryValueLabel = null;
            layout.Controls.Add(CreateCombinedInfoRow("商品类目",
                GetAiGraphicProductCategoryText(), out aiProfileCategoryValueLabel), 0, 2);
            layout.Controls.Add(CreateCombinedInfoRow("识别来源",
                GetAiGraphicClassificationConfidenceText(), out aiProfileConfidenceValueLabel), 0, 3);
            layout.Controls.Add(CreateCombinedInfoRow("待补充属性",
                GetAiGraphicMissingFieldsText(), out aiProfileMissingValueLabel), 0, 4);
            layout.Controls.Add(CreateCombinedInfoRow("核心卖点",
                GetAiGraphicSellingPointsText(), out aiProfileSellingPointsValueLabel), 0, 5);
            layout.Controls.Add(CreateCombinedInfoRow("生成数量", "1套 · " + contentPlanState.PageCount + "张图"), 0, 6);
            layout.Controls.Add(CreateCombinedInfoRow("图片比例", contentPlanState.ImageRatio), 0, 7);
            aiProfileCategoryEditorHost = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(0, 6, 0, 4),
            };
            // The editor host must exist before its actions are reset, because the reset fills
            // this panel.
            ResetAiGraphicInlineCategoryActions();
            layout.Controls.Add(aiProfileCategoryEditorHost, 0, 8);
            // A rule catalog load error takes precedence over everything else. Next comes the
            // fallback rule, then confidence below 0.85. These last two share the same wording, so
            // only high confidence without a fallback reports automatic recognition.
            var reason = !string.IsNullOrWhiteSpace(AiGraphicRuleCatalog.LoadError)
                ? "分类规则配置加载失败，当前使用安全兜底：" + AiGraphicRuleCatalog.LoadError
                : contentPlanState.AppliedFallbackRule
                ? "部分属性未识别，将按通用安全方案生成；缺失参数不会由AI虚构。"
                : aiGraphicClassification != null && aiGraphicClassification.Confidence < 0.85
                ? "部分属性未识别，将按通用安全方案生成；缺失参数不会由AI虚构。"
                : "类目已自动识别；缺失参数不会写入文案、图片或视频提示词。";
            layout.Controls.Add(CreateFiveTip(reason), 0, 9);

            var card = new CardPanel()
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = AppTheme.Panel,
                BorderColor = Color.FromArgb(199, 212, 232),
                BorderWidth = SF(1.1F),
                Radius = S(8),
                Shadow = false,
            };
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// This overload serves rows whose value is never updated later, so the label reference is
        /// discarded.
        /// </summary>
        private Control CreateCombinedInfoRow(string title, string value)
        {
            Label valueLabel;
            return CreateCombinedInfoRow(title, value, out valueLabel);
        }

        private Control CreateCombinedInfoRow(string title, string value, out Label valueLabel)
        {
            var layout = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(1F)));
            layout.Controls.Add(NewLabel(title, 9.5F, FontStyle.Regular,
                AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            valueLabel = NewLabel(value, 9.6F, FontStyle.Regular,
                AppTheme.Text, ContentAlignment.MiddleLeft);
            layout.Controls.Add(valueLabel, 1, 0);
            var divider = new Panel()
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Line,
                Margin = Padding.Empty,
            };
            layout.Controls.Add(divider, 0, 1);
            // The divider spans both columns so the line runs under the title and the value.
            layout.SetColumnSpan(divider, 2);
            return layout;
        }
    }
}
