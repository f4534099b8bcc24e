/*
 * Builds the assistant panel's cards, keeps their sizes in step with the panel, tracks whether the
 * current product's creative plan and visual system are ready and confirmed, drives the workflow
 * step indicator, and builds the bottom action bar. Text cards store a
 * MaterialAssistantMeasuredTextState in their Tag, and creative brief cards store a
 * MaterialCreativeBriefCardState, so ResizeMaterialAssistantCards can find and re-measure them
 * after a width change. Style recommendation cards, found by a QianchuanStyleRecommendation Tag,
 * share whatever height the other children leave. A plan counts as ready only while its JSON,
 * signature and brief count still match the current inputs. Confirmation is a fingerprint copy, so
 * the invalidation methods clear fingerprints, plan fields and the form's generation results.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Builds a two-row card with a fixed-height title row and a detail row that fills the
        /// rest. When danger is true, the border, the title and the detail text all use the same
        /// red; otherwise the title uses the normal text colour and the detail is muted. Null title
        /// or detail shows as empty text.
        /// </summary>
        private Control CreateAssistantMessageCard(string title, string detail, bool danger)
        {
            var border = danger ? Color.FromArgb(220, 53, 69) : AppOutlineTokens.Neutral;
            var titleColor = danger ? Color.FromArgb(220, 53, 69) : AppTheme.Text;
            var card = new CardPanel
            {
                Width = AssistantContentWidth(),
                Height = TemplateY(136),
                Margin = new Padding(0, 0, 0, TemplateY(8)),
                Padding = new Padding(TemplateX(14), TemplateY(12), TemplateX(14), TemplateY(12)),
                BackColor = AppTheme.PanelAlt,
                BorderColor = border,
                BorderWidth = 1,
                Radius = 10,
                Shadow = false
            };
            // Keeps the title row at least 30 pixels tall even when TemplateY scales 34 to a
            // smaller value.
            var titleHeight = Math.Max(30, TemplateY(34));
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = card.BackColor, Margin = Padding.Empty, Padding = Padding.Empty };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, titleHeight));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var titleLabel = new Label
            {
                Text = title ?? string.Empty,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = titleColor,
                BackColor = card.BackColor,
                Font = MaterialWeightedFont(MaterialCardTitleTypeSize(), 600),
                AutoEllipsis = true,
                Margin = Padding.Empty
            };
            var detailLabel = new Label
            {
                Text = detail ?? string.Empty,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = danger ? titleColor : AppTheme.Muted,
                BackColor = card.BackColor,
                Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400),
                AutoEllipsis = false,
                Padding = new Padding(0, TemplateY(4), 0, 0),
                Margin = Padding.Empty
            };
            layout.Controls.Add(titleLabel, 0, 0);
            layout.Controls.Add(detailLabel, 0, 1);
            card.Controls.Add(layout);
            // FixedHeight adds up the parts of the card height that do not depend on the detail
            // text: the card's vertical padding, the title row and the detail label's top padding.
            // The initial height is also recorded as MinimumHeight.
            var state = new MaterialAssistantMeasuredTextState
            {
                Container = card,
                TextLabel = detailLabel,
                Layout = layout,
                TextRowIndex = 1,
                FixedHeight = card.Padding.Vertical + titleHeight + TemplateY(4),
                MinimumHeight = TemplateY(136)
            };
            // The Tag lets ResizeMaterialAssistantCards recognise this card and re-measure it
            // whenever the panel width changes.
            card.Tag = state;
            // Measuring once here gives the card a text-based height before the caller adds it to
            // the panel.
            ApplyAssistantMeasuredTextLayout(state);
            return card;
        }

        /// <summary>
        /// Same layout and measuring as the message card, with fixed neutral styling, a dot before
        /// the title and a waiting line after the detail. Unlike the message card, it has no bottom
        /// margin.
        /// </summary>
        private Control CreateAssistantLoadingCard(string title, string detail)
        {
            var card = new CardPanel
            {
                Width = AssistantContentWidth(),
                Height = TemplateY(170),
                Margin = Padding.Empty,
                Padding = new Padding(TemplateX(14), TemplateY(14), TemplateX(14), TemplateY(14)),
                BackColor = AppTheme.PanelAlt,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1,
                Radius = 10,
                Shadow = false
            };
            var titleHeight = Math.Max(32, TemplateY(36));
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = card.BackColor, Margin = Padding.Empty, Padding = Padding.Empty };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, titleHeight));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var titleLabel = new Label { Text = "●  " + (title ?? string.Empty), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.PrimaryDark, BackColor = card.BackColor, Font = MaterialWeightedFont(MaterialCardTitleTypeSize(), 600), AutoEllipsis = true, Margin = Padding.Empty };
            // The appended waiting sentence is part of the measured label text, so it adds to the
            // card's measured height.
            var detailLabel = new Label { Text = (detail ?? string.Empty) + "\r\n\r\n请稍候，完成后会在本区域继续显示。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, ForeColor = AppTheme.Muted, BackColor = card.BackColor, Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400), AutoEllipsis = false, Padding = new Padding(0, TemplateY(4), 0, 0), Margin = Padding.Empty };
            layout.Controls.Add(titleLabel, 0, 0);
            layout.Controls.Add(detailLabel, 0, 1);
            card.Controls.Add(layout);
            var state = new MaterialAssistantMeasuredTextState
            {
                Container = card,
                TextLabel = detailLabel,
                Layout = layout,
                TextRowIndex = 1,
                FixedHeight = card.Padding.Vertical + titleHeight + TemplateY(4),
                MinimumHeight = TemplateY(170)
            };
            card.Tag = state;
            ApplyAssistantMeasuredTextLayout(state);
            return card;
        }

        /// <summary>
        /// Border width is 0 and the border colour matches the fill, so the swatch shows only the
        /// rounded block of the given colour.
        /// </summary>
        private Panel CreatePaletteSwatch(Color color)
        {
            return new CardPanel
            {
                Width = TemplateX(56),
                Height = TemplateY(26),
                Margin = new Padding(0, 0, TemplateX(8), 0),
                BackColor = color,
                BorderColor = color,
                BorderWidth = 0,
                Radius = TemplateX(4),
                Shadow = false
            };
        }

        /// <summary>
        /// Before the panel exists, this falls back to TemplateX(280). Otherwise it subtracts the
        /// panel's horizontal padding, the scrollbar width when the vertical scrollbar is visible,
        /// and 4 scaled units from the client width, and never goes below TemplateX(200). For
        /// example, if TemplateX returns its input unchanged, a 400-pixel client with 24 pixels of
        /// padding and a visible 17-pixel scrollbar gives 400 - 24 - 17 - 4 = 355.
        /// </summary>
        private int AssistantContentWidth()
        {
            if (materialAssistantPanel == null)
            {
                return TemplateX(280);
            }
            return Math.Max(TemplateX(200), materialAssistantPanel.ClientSize.Width - materialAssistantPanel.Padding.Horizontal - (materialAssistantPanel.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0) - TemplateX(4));
        }

        /// <summary>
        /// Returns early while materialAssistantRendering is set, so the panel's children are not
        /// resized during that phase.
        /// </summary>
        private void ResizeMaterialAssistantCards()
        {
            if (materialAssistantPanel == null || materialAssistantRendering)
            {
                return;
            }
            // The width is computed once before the loop, so every child gets the same value even
            // if resizing a child toggles the scrollbar.
            var width = AssistantContentWidth();
            foreach (Control child in materialAssistantPanel.Controls)
            {
                if (child.Width != width)
                {
                    child.Width = width;
                }
                // A child can carry either kind of state. Text cards are re-measured at the new
                // width, and brief cards re-apply their expansion, expanded only when their Index
                // equals expandedCreativeBriefIndex.
                var textState = child.Tag as MaterialAssistantMeasuredTextState;
                if (textState != null)
                {
                    ApplyAssistantMeasuredTextLayout(textState);
                }
                var briefState = child.Tag as MaterialCreativeBriefCardState;
                if (briefState != null)
                {
                    ApplyCreativeBriefCardExpansion(briefState, briefState.Index == expandedCreativeBriefIndex);
                }
            }
            // Runs last because recommendation heights are derived from the heights the other
            // children were just given.
            ResizeInlineStyleRecommendationCards();
        }

        /// <summary>
        /// Divides the panel's leftover vertical space evenly among the style recommendation cards.
        /// It then shrinks them if the inline use-style button would sit below the visible area.
        /// </summary>
        private void ResizeInlineStyleRecommendationCards()
        {
            if (materialAssistantPanel == null
                || materialAssistantPanel.IsDisposed)
            {
                return;
            }
            var cards = materialAssistantPanel.Controls
                .Cast<Control>()
                .OfType<CardPanel>()
                .Where(card => card.Tag is QianchuanStyleRecommendation)
                .ToList();
            if (cards.Count == 0)
            {
                return;
            }
            // Starts from the panel's vertical padding. Recommendation cards add only their
            // margins, because their heights are what is being solved for. Every other child that
            // is not disposed adds its height plus its margins.
            var fixedHeight = materialAssistantPanel.Padding.Vertical;
            foreach (Control child in materialAssistantPanel.Controls)
            {
                var isRecommendation = child is CardPanel && child.Tag is QianchuanStyleRecommendation;
                if (isRecommendation)
                {
                    fixedHeight += child.Margin.Vertical;
                }
                else if (!child.IsDisposed)
                {
                    fixedHeight += child.Height + child.Margin.Vertical;
                }
            }
            var availableHeight = Math.Max(0, materialAssistantPanel.ClientSize.Height - fixedHeight);
            var minCardHeight = TemplateY(154);
            // Each card gets at least TemplateY(154), even when the even share is smaller. For
            // example, with 500 pixels available, 3 cards and a 154 minimum: 500 / 3 = 166, so
            // base is 166.
            var baseCardHeight = Math.Max(minCardHeight, availableHeight / cards.Count);
            // The pixels lost to integer division go one each to the first cards. Continuing the
            // example, 500 - 166 * 3 = 2, so the cards get 167, 167 and 166. When the minimum
            // wins, base * count is at least the available height and the remainder is 0.
            var remainder = Math.Max(0, availableHeight - baseCardHeight * cards.Count);
            for (var i = 0; i < cards.Count; i++)
            {
                var target = baseCardHeight + (i < remainder ? 1 : 0);
                if (cards[i].Height != target)
                {
                    cards[i].Height = target;
                }
            }
            // Layout must run before the check below so that inlineUseStyleButton.Bottom reflects
            // the new card heights.
            materialAssistantPanel.PerformLayout();
            // The overflow correction applies only when the button exists and the current product
            // has a selected style name.
            if (inlineUseStyleButton != null
                && !inlineUseStyleButton.IsDisposed
                && currentProduct != null
                && !string.IsNullOrWhiteSpace(currentProduct.SelectedStyleName))
            {
                var visibleBottom = materialAssistantPanel.ClientSize.Height - materialAssistantPanel.Padding.Bottom;
                // A positive value is how far the button's bottom edge, plus its bottom margin,
                // lies below the padded visible bottom of the panel.
                var overflow = inlineUseStyleButton.Bottom + inlineUseStyleButton.Margin.Bottom - visibleBottom;
                if (overflow > 0)
                {
                    // The overflow is spread over all cards and rounded up, so the cuts together
                    // cover at least the overflow. For example, 10 pixels over 3 cards cuts 4 from
                    // each, 12 in total. No card goes below TemplateY(132), so the button can
                    // still overflow once the cards reach that height.
                    var reduction = (int)Math.Ceiling((double)overflow / cards.Count);
                    var minimum = TemplateY(132);
                    foreach (var card in cards)
                    {
                        card.Height = Math.Max(minimum, card.Height - reduction);
                    }
                    materialAssistantPanel.PerformLayout();
                }
            }
        }


        /// <summary>
        /// Removes the first child until none remain, detaching each control before disposing it. A
        /// null parent does nothing.
        /// </summary>
        private static void DisposeChildControls(Control parent)
        {
            if (parent == null)
            {
                return;
            }
            while (parent.Controls.Count > 0)
            {
                var child = parent.Controls[0];
                parent.Controls.RemoveAt(0);
                child.Dispose();
            }
        }

        /// <summary>
        /// Falls back to 6 when the count box does not exist or its value is not one of
        /// MaterialImageCountOptions.
        /// </summary>
        private int CurrentRequestedImageCount()
        {
            var value = imageCountBox == null ? 6 : (int)imageCountBox.Value;
            if (!MaterialImageCountOptions.Contains(value))
            {
                return 6;
            }
            return value;
        }

        /// <summary>
        /// All four conditions must hold. A stored plan becomes stale without being cleared when
        /// CurrentCreativePlanSignature changes or when its brief count no longer equals the
        /// requested image count.
        /// </summary>
        private bool IsCreativePlanReady()
        {
            return currentProduct != null
                && !string.IsNullOrWhiteSpace(currentProduct.CreativePlanJson)
                && string.Equals(currentProduct.CreativePlanSignature, CurrentCreativePlanSignature(), StringComparison.Ordinal)
                && CreativeBriefCount(currentProduct.CreativePlanJson) == CurrentRequestedImageCount();
        }

        /// <summary>
        /// In smart planning mode a generated visual system JSON counts as the choice; otherwise a
        /// selected style name does.
        /// </summary>
        private bool HasChosenStyleOrGeneratedVisualSystem(MaterialProduct product)
        {
            if (product == null)
            {
                return false;
            }
            return IsSmartPlanningMode(product)
                ? !string.IsNullOrWhiteSpace(product.GeneratedVisualSystemJson)
                : !string.IsNullOrWhiteSpace(product.SelectedStyleName);
        }

        /// <summary>
        /// Outside smart planning mode, a selected style name counts as confirmed on its own. In
        /// smart mode, the current product also needs a ready plan; any other product skips that
        /// check. The confirmed fingerprint must then equal a non-empty fingerprint exactly. A null
        /// confirmed value is treated as empty, so it never matches.
        /// </summary>
        private bool IsCurrentVisualSystemConfirmed(MaterialProduct product)
        {
            if (product == null)
            {
                return false;
            }
            if (!IsSmartPlanningMode(product))
            {
                return !string.IsNullOrWhiteSpace(product.SelectedStyleName);
            }
            if (ReferenceEquals(product, currentProduct) && !IsCreativePlanReady())
            {
                return false;
            }
            return !string.IsNullOrWhiteSpace(product.VisualSystemFingerprint)
                && string.Equals(product.ConfirmedVisualSystemFingerprint ?? string.Empty, product.VisualSystemFingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// Clearing the confirmed fingerprint makes IsCurrentVisualSystemConfirmed false in smart
        /// mode until ConfirmCurrentVisualSystem runs again.
        /// </summary>
        private static void InvalidateVisualSystemConfirmation(MaterialProduct product)
        {
            if (product != null)
            {
                product.ConfirmedVisualSystemFingerprint = string.Empty;
            }
        }

        /// <summary>
        /// Clears the product's plan, visual system and both fingerprints. It also clears the
        /// form-wide generated assets, failure records, displayed job identifiers and download URL,
        /// and then shows the empty gallery state. A null product returns before the form-wide
        /// state is touched.
        /// </summary>
        private void InvalidateMaterialPlanForReferenceChange(MaterialProduct product)
        {
            if (product == null)
            {
                return;
            }
            product.CreativePlanJson = string.Empty;
            product.CreativePlanSignature = string.Empty;
            product.GeneratedVisualSystemJson = string.Empty;
            product.VisualSystemFingerprint = string.Empty;
            product.ConfirmedVisualSystemFingerprint = string.Empty;
            generatedAssets.Clear();
            failedGenerationSlots.Clear();
            failedGenerationDetails.Clear();
            displayedGenerationJobId = string.Empty;
            displayedGenerationShopKey = string.Empty;
            displayedGenerationProductId = string.Empty;
            downloadPackUrl = null;
            AddEmptyGalleryState();
        }

        /// <summary>
        /// When there is no product, no chosen style or visual system, or no ready plan, this sets
        /// the inline error and re-renders the assistant without confirming anything.
        /// </summary>
        private void ConfirmCurrentVisualSystem()
        {
            if (currentProduct == null
                || !HasChosenStyleOrGeneratedVisualSystem(currentProduct)
                || !IsCreativePlanReady())
            {
                materialInlineError = "AI推荐风格或创意方案尚未准备完成，请先重新策划。";
                RenderAiAssistant();
                return;
            }
            // IsCurrentVisualSystemConfirmed compares this copy with the live fingerprint, so a
            // later fingerprint change un-confirms the system without touching this field. A null
            // fingerprint is stored as empty, which still leaves the system unconfirmed.
            currentProduct.ConfirmedVisualSystemFingerprint = currentProduct.VisualSystemFingerprint ?? string.Empty;
            materialInlineError = string.Empty;
            // The cache is saved right away, and the assistant, plan button, summary and generate
            // button are refreshed, so each one reflects the confirmed state.
            SaveMaterialAiCache();
            RenderAiAssistant();
            RefreshCreativePlanButtonState();
            UpdateTemplateSummary();
            UpdateGenerateButtonEnabledState();
            var styleName = VisualSystemText(currentProduct.GeneratedVisualSystemJson, "style_name");
            // When the visual system JSON has no style_name, the status message falls back to a
            // generic product visual direction.
            SetStatus("已确认AI推荐风格“" + (string.IsNullOrWhiteSpace(styleName) ? "商品视觉方向" : styleName) + "”，现在可以生成" + CurrentRequestedImageCount().ToString(CultureInfo.InvariantCulture) + "张图片。", 100);
        }

        /// <summary>
        /// Clears only the plan JSON and its signature; the visual system and its fingerprints
        /// stay. This differs from InvalidateMaterialPlanForReferenceChange, which also clears
        /// those. Generation results are cleared in both cases, and the cache save is queued rather
        /// than done at once.
        /// </summary>
        private void InvalidateCreativePlanForCountChange()
        {
            var stopwatch = Stopwatch.StartNew();
            if (currentProduct != null)
            {
                currentProduct.CreativePlanJson = string.Empty;
                currentProduct.CreativePlanSignature = string.Empty;
            }
            generatedAssets.Clear();
            failedGenerationSlots.Clear();
            failedGenerationDetails.Clear();
            AddEmptyGalleryState();
            // galleryMs covers the clearing and the empty gallery. assistantMs below is the extra
            // time spent in RenderAiAssistant, found by subtraction from the same stopwatch.
            var galleryMs = stopwatch.ElapsedMilliseconds;
            RenderAiAssistant();
            var assistantMs = stopwatch.ElapsedMilliseconds - galleryMs;
            RefreshCreativePlanButtonState();
            QueueMaterialAiCacheSave();
            // The logged card count includes only gallery children tagged "template-preview" or
            // "generated-asset".
            LogMaterialPerf("GenerationCountChange", stopwatch.ElapsedMilliseconds,
                "count=" + CurrentRequestedImageCount().ToString(CultureInfo.InvariantCulture)
                + ", gallery=" + galleryMs.ToString(CultureInfo.InvariantCulture) + "ms"
                + ", assistant=" + assistantMs.ToString(CultureInfo.InvariantCulture) + "ms"
                + ", cards=" + (galleryPanel == null ? 0 : galleryPanel.Controls.Cast<Control>().Count(control => Equals(control.Tag, "template-preview") || Equals(control.Tag, "generated-asset"))).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Works out the active step from 0 to 3, each later check overriding the earlier ones.
        /// Having a product gives step 1, a chosen style or visual system gives step 2, and step 3
        /// comes from either a ready plan with a confirmed visual system or from generation in
        /// progress or existing assets.
        /// </summary>
        private void RefreshMaterialWorkflow()
        {
            if (materialWorkflowStepLabels == null || materialWorkflowStepCircles == null)
            {
                return;
            }
            var current = 0;
            if (currentProduct != null)
            {
                current = 1;
            }
            if (HasChosenStyleOrGeneratedVisualSystem(currentProduct))
            {
                current = 2;
            }
            if (IsCreativePlanReady() && IsCurrentVisualSystemConfirmed(currentProduct))
            {
                current = 3;
            }
            if (materialImageGenerationInProgress || generatedAssets.Count > 0)
            {
                current = 3;
            }
            var firstControl = materialWorkflowStepLabels.Length > 0 ? materialWorkflowStepLabels[0] : null;
            // Skips repainting when the step is unchanged and the first label is the same
            // instance. Comparing the first control catches the case where the step labels were
            // rebuilt.
            if (current == renderedMaterialWorkflowStep && ReferenceEquals(firstControl, renderedMaterialWorkflowFirstControl))
            {
                return;
            }
            renderedMaterialWorkflowStep = current;
            renderedMaterialWorkflowFirstControl = firstControl;
            // Steps before the current one show a check mark, the current step shows its number
            // with a bolder label, and later steps are grey. For example, with current = 2,
            // bubbles 1 and 2 show ✓, bubble 3 shows "3" highlighted, and bubble 4 shows "4" in
            // grey.
            for (int i = 0; i < materialWorkflowStepLabels.Length; i++)
            {
                var completed = i < current;
                var active = i == current;
                materialWorkflowStepLabels[i].ForeColor = completed || active ? AppTheme.Primary : AppTheme.Muted;
                materialWorkflowStepLabels[i].Font = MaterialWeightedFont(MaterialWorkflowTypeSize(), active ? 600 : 500);
                var bubble = materialWorkflowStepCircles[i];
                bubble.Text = completed ? "✓" : (i + 1).ToString(CultureInfo.InvariantCulture);
                bubble.ForeColor = Color.White;
                bubble.BackColor = completed || active ? AppTheme.Primary : Color.FromArgb(184, 190, 201);
                var roundedBubble = bubble as RoundedButton;
                if (roundedBubble != null)
                {
                    // Setting hover and pressed colours equal to the background keeps the bubbles
                    // from changing colour on mouse interaction.
                    roundedBubble.BorderColor = roundedBubble.BackColor;
                    roundedBubble.HoverBackColor = roundedBubble.BackColor;
                    roundedBubble.DownBackColor = roundedBubble.BackColor;
                }
                bubble.Invalidate();
            }
            if (materialWorkflowStepLines != null)
            {
                for (int i = 0; i < materialWorkflowStepLines.Length; i++)
                {
                    // Connector i is highlighted when i < current. With current = 2, the first two
                    // connectors are highlighted.
                    materialWorkflowStepLines[i].ForeColor = i < current ? AppTheme.Primary : Color.FromArgb(211, 219, 232);
                    materialWorkflowStepLines[i].Invalidate();
                }
            }
        }

        /// <summary>
        /// Returns empty for a null entry, a missing key or a null value. An object[] value is
        /// joined with "、" and skips null items, so ["a", null, "b"] gives "a、b". Any other value
        /// is converted with the invariant culture.
        /// </summary>
        private static string CreativeBriefListValue(Dictionary<string, object> entry, string key)
        {
            if (entry == null)
            {
                return string.Empty;
            }
            object value;
            if (!entry.TryGetValue(key, out value) || value == null)
            {
                return string.Empty;
            }
            var values = value as object[];
            if (values != null)
            {
                return string.Join("、", values
                    .Where(item => item != null)
                    .Select(item => Convert.ToString(item, CultureInfo.InvariantCulture))
                    .ToArray());
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the bottom bar and stores its panels, icon, label and buttons in form fields. The
        /// four columns hold the status area, which takes the remaining width, the save button at
        /// 133 units, a 24-unit gap and the generate button at 192 units.
        /// </summary>
        private Control BuildTemplateBottomPanel()
        {
            var panel = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppOutlineTokens.Neutral,
                BorderWidth = 1,
                Radius = 10,
                Shadow = false,
                Padding = new Padding(TemplateX(20), TemplateY(4), TemplateX(20), TemplateY(4)),
                Margin = new Padding(0, TemplateY(4), 0, 0)
            };
            templateBottomCard = panel;
            var actionLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            templateBottomActionLayout = actionLayout;
            // This percent column is added first, so it becomes column 0; the three fixed columns
            // are appended after the buttons are created.
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            var statusLayout = new TableLayoutPanel
            {
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Left,
                Size = new Size(TemplateX(240), TemplateY(38)),
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            templateBottomStatusLayout = statusLayout;
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(19)));
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(16)));
            statusLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The icon's Tag is a bool flag read by the Paint handler below: false draws a small
            // grey dot, true draws a green circle with a white check mark. Any non-true Tag is
            // drawn as the grey dot.
            templateBottomStatusIcon = new Panel
            {
                Size = new Size(TemplateX(19), TemplateY(19)),
                Anchor = AnchorStyles.None,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Tag = false,
                TabStop = false
            };
            templateBottomStatusIcon.Paint += (sender, args) =>
            {
                var icon = sender as Panel;
                if (icon == null || icon.Width <= 0 || icon.Height <= 0)
                {
                    return;
                }
                args.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var isGreen = Equals(icon.Tag, true);
                if (!isGreen)
                {
                    // The grey dot is a third of the icon's smaller side, never less than 5
                    // pixels, and centred. A 19 by 19 icon gives 19 / 3 = 6.
                    var grey = Math.Max(5, Math.Min(icon.Width, icon.Height) / 3);
                    using (var brush = new SolidBrush(AppTheme.Muted))
                    {
                        args.Graphics.FillEllipse(brush, (icon.Width - grey) / 2, (icon.Height - grey) / 2, grey, grey);
                    }
                    return;
                }
                // The green circle is one pixel smaller than the icon's smaller side, and at least
                // 1 pixel. The pen width is 9.5% of that size but never below 1.4, so an 18-pixel
                // circle gets a pen of about 1.71.
                var size = Math.Max(1, Math.Min(icon.Width, icon.Height) - 1);
                var rect = new Rectangle((icon.Width - size) / 2, (icon.Height - size) / 2, size, size);
                using (var brush = new SolidBrush(Color.FromArgb(18, 168, 90)))
                using (var pen = new Pen(Color.White, Math.Max(1.4f, size * 0.095f)))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    args.Graphics.FillEllipse(brush, rect);
                    // The three points, placed at fractions of the circle's bounds, form the two
                    // strokes of the check mark, so it scales with the icon.
                    args.Graphics.DrawLines(pen, new[]
                    {
                        new PointF(rect.Left + rect.Width * 0.25f, rect.Top + rect.Height * 0.52f),
                        new PointF(rect.Left + rect.Width * 0.43f, rect.Top + rect.Height * 0.69f),
                        new PointF(rect.Left + rect.Width * 0.76f, rect.Top + rect.Height * 0.34f)
                    });
                }
            };
            selectedProductSummaryLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "请选择商品并完成 AI 策划",
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                Font = MaterialWeightedFont(Math.Max(12f, TemplateFontSize(12f)), 500),
                AutoEllipsis = true,
                Tag = "compact-template-summary"
            };
            statusLayout.Controls.Add(templateBottomStatusIcon, 0, 0);
            statusLayout.Controls.Add(selectedProductSummaryLabel, 2, 0);

            // This layout has no separate image, point or action summary labels, so those fields
            // are set to null here.
            selectedImagesSummaryLabel = null;
            selectedPointsSummaryLabel = null;
            generateActionSummaryLabel = null;
            var saveButton = CreateMaterialActionButton("保存配置", false);
            templateSaveConfigurationButton = saveButton;
            saveButton.Click += (param0, param1) =>
            {
                SetStatus("已保留当前生成配置。", 0);
            };
            // The initial caption uses 6, the same default that CurrentRequestedImageCount falls
            // back to.
            generateButton = CreateMaterialActionButton("一键生成" + 6.ToString(CultureInfo.InvariantCulture) + "张图片", true);
            generateButton.Click += (param0, param1) =>
            {
                GenerateMaterialImages();
            };
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(133)));
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(24)));
            actionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(192)));
            // Both buttons share centring, padding, font and text settings; radius and border
            // width are set only when a button is a RoundedButton.
            foreach (var button in new[] { saveButton, generateButton })
            {
                button.Dock = DockStyle.None;
                button.Anchor = AnchorStyles.None;
                button.Margin = Padding.Empty;
                button.Padding = new Padding(TemplateX(12), 0, TemplateX(12), 0);
                button.Font = MaterialWeightedFont(Math.Max(12f, TemplateFontSize(12f)), 600);
                button.TextAlign = ContentAlignment.MiddleCenter;
                button.AutoEllipsis = false;
                button.UseCompatibleTextRendering = false;
                var rounded = button as RoundedButton;
                if (rounded != null)
                {
                    rounded.Radius = 7;
                    rounded.BorderWidth = 2;
                }
            }
            saveButton.Size = new Size(TemplateX(133), TemplateY(38));
            generateButton.Size = new Size(TemplateX(192), TemplateY(38));
            // After the shared styling, the save button gets neutral panel colours for both the
            // flat appearance and the RoundedButton properties, which sets it apart from the
            // primary generate button.
            saveButton.BackColor = AppTheme.Panel;
            saveButton.ForeColor = AppTheme.Text;
            saveButton.FlatAppearance.BorderColor = AppOutlineTokens.Neutral;
            saveButton.FlatAppearance.MouseOverBackColor = AppTheme.PanelSoft;
            saveButton.FlatAppearance.MouseDownBackColor = AppTheme.PanelSoft;
            var roundedSave = saveButton as RoundedButton;
            if (roundedSave != null)
            {
                roundedSave.BorderColor = AppOutlineTokens.Neutral;
                roundedSave.HoverBackColor = AppTheme.PanelSoft;
                roundedSave.DownBackColor = AppTheme.PanelSoft;
            }
            panel.Controls.Add(actionLayout);
            actionLayout.Controls.Add(statusLayout, 0, 0);
            actionLayout.Controls.Add(saveButton, 1, 0);
            actionLayout.Controls.Add(generateButton, 3, 0);
            // ApplyTemplateBottomTextLayout runs whenever the panel resizes, the summary text
            // changes or either button resizes, and once right away so the first layout is already
            // fitted.
            panel.SizeChanged += (param0, param1) => ApplyTemplateBottomTextLayout();
            selectedProductSummaryLabel.TextChanged += (param0, param1) => ApplyTemplateBottomTextLayout();
            foreach (var item in new[] { saveButton, generateButton })
            {
                item.SizeChanged += (param0, param1) => ApplyTemplateBottomTextLayout();
            }
            ApplyTemplateBottomTextLayout();
            return panel;
        }

        /// <summary>
        /// Starts at the larger of preferredSize and minimumSize and steps down by 0.25. It returns
        /// the first font whose single-line text fits within the available width and height, both
        /// clamped to at least 1. For example, preferred 14 and minimum 12 try 14, 13.75 and so on
        /// down to 12. If nothing fits, it returns the minimum-size font even though the text may
        /// still overflow.
        /// </summary>
        private Font FitTemplateBottomFont(string text, int availableWidth, int availableHeight, float preferredSize, float minimumSize, int weight)
        {
            var size = Math.Max(minimumSize, preferredSize);
            var targetWidth = Math.Max(1, availableWidth);
            var targetHeight = Math.Max(1, availableHeight);
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            for (var candidate = size; candidate >= minimumSize; candidate -= 0.25f)
            {
                var font = MaterialWeightedFont(candidate, weight);
                // The proposed size is effectively unbounded and SingleLine is set, so the
                // measurement is the full unwrapped text width to compare against the target.
                var measured = TextRenderer.MeasureText(text ?? string.Empty, font, new Size(int.MaxValue, int.MaxValue), flags);
                if (measured.Width <= targetWidth && measured.Height <= targetHeight)
                {
                    return font;
                }
            }
            return MaterialWeightedFont(minimumSize, weight);
        }
    }
}
