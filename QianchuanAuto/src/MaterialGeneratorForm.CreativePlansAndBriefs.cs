/*
 * Builds the assistant panel's creative-plan view from `currentProduct.CreativePlanJson`, lets the
 * user edit one plan's final_prompt, and builds section-title blocks whose height follows their
 * measured text. `RenderInlineCreativePlans` parses the JSON array and creates one collapsible
 * card per object entry. Each card stores a `MaterialCreativeBriefCardState` in its `Tag`, and
 * `ToggleCreativeBriefCard` later finds cards through that `Tag`. The shared field
 * `expandedCreativeBriefIndex` decides which single card is open. It also decides which plan
 * `EditCurrentCreativeFinalPrompt` opens. That editor validates the text, writes it back into the
 * parsed array, re-serializes the whole plan list, saves the cache and rebuilds the assistant
 * view. `MaterialFailureStageTitle` maps an error message to a short stage title by keyword
 * matching.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Adds the header row to `materialAssistantPanel` first, then one card per plan, so the
        /// header sits above the cards. The header is added before the JSON is parsed, so a plan
        /// list that fails to parse still shows the header with no cards below it.
        /// </summary>
        private void RenderInlineCreativePlans()
        {
            var header = new TableLayoutPanel
            {
                Width = AssistantContentWidth(),
                Height = TemplateY(46),
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                // Spacing between the action row and the creative cards.
                Margin = new Padding(0, 0, 0, TemplateY(10)),
                Padding = Padding.Empty,
                Tag = "assistant-card"
            };
            // The title column takes whatever width is left after the two fixed-width button
            // columns (88 and 104 template units).
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(88)));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(104)));
            // The count in the title comes from `CreativeBriefCount` rather than from the cards
            // built below.
            header.Controls.Add(new Label
            {
                Text = "创意方案  " + CreativeBriefCount(currentProduct.CreativePlanJson).ToString(CultureInfo.InvariantCulture) + "套",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(TemplateX(2), TemplateY(2), 0, TemplateY(2)),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialCardTitleTypeSize(), 600),
                AutoEllipsis = false,
                UseCompatibleTextRendering = false
            }, 0, 0);
            var editFinalPromptBtn = CreateMaterialActionButton("编辑文案", false);
            StyleCreativePlanHeaderActionButton(editFinalPromptBtn);
            // The edit dialog opens the currently expanded plan, or the first plan when none is
            // expanded.
            editFinalPromptBtn.Click += delegate { EditCurrentCreativeFinalPrompt(); };
            header.Controls.Add(CreateCreativePlanHeaderActionHost(editFinalPromptBtn), 1, 0);
            var regenerateButton = CreateMaterialActionButton("AI重置文案", false);
            StyleCreativePlanHeaderActionButton(regenerateButton);
            // The handler is an async delegate so the click can await `RegeneratePendingPlanAsync`
            // without blocking the UI thread.
            regenerateButton.Click += async delegate { await RegeneratePendingPlanAsync(); };
            header.Controls.Add(CreateCreativePlanHeaderActionHost(regenerateButton), 2, 0);
            materialAssistantPanel.Controls.Add(header);
            object[] briefs;
            // A null plan string is treated as an empty array, which yields no cards. A parse
            // error, or a JSON root that is not an array, leaves `briefs` null and stops after the
            // header.
            try { briefs = new JavaScriptSerializer().DeserializeObject(currentProduct.CreativePlanJson ?? "[]") as object[]; }
            catch { briefs = null; }
            if (briefs == null) return;

            // Collapsed cards retain their title while their summary body is hidden.
            for (int i = 0; i < briefs.Length; i++)
            {
                // Entries that are not JSON objects are skipped, but `i` still advances, so
                // numbering keeps the array position. For example, `[obj, "x", obj]` gives cards
                // 01 and 03.
                var entry = briefs[i] as Dictionary<string, object>;
                if (entry == null) continue;
                // A `for` loop variable is shared by all iterations, so each closure needs its own
                // copy; otherwise every card would toggle index `briefs.Length`.
                int capturedIndex = i;
                float outlineWidth = 2f;
                // The inset becomes the card's top and bottom padding, so content sits just inside
                // the drawn outline.
                int cardInset = MaterialInteractiveOutlineInset();
                var card = new CardPanel
                {
                    Width = AssistantContentWidth(),
                    Margin = new Padding(0, 0, 0, TemplateY(8)),
                    Padding = new Padding(TemplateX(10), cardInset, TemplateX(10), cardInset),
                    BackColor = AppTheme.Panel,
                    BorderColor = AppOutlineTokens.Neutral,
                    BorderWidth = outlineWidth,
                    Radius = 7,
                    Shadow = false,
                    Cursor = Cursors.Hand,
                    Name = "materialCreativeBriefCard" + (i + 1).ToString("00", CultureInfo.InvariantCulture),
                    AccessibleName = "创意方案卡片 " + (i + 1).ToString("00", CultureInfo.InvariantCulture),
                    AccessibleRole = AccessibleRole.PushButton
                };
                string concept = CreativeBriefValue(entry, "concept_name");
                var cardLayout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    BackColor = card.BackColor,
                    Margin = Padding.Empty,
                    // CardPanel already owns the outline inset.
                    Padding = Padding.Empty
                };
                // The header row is the 36-unit collapsed height minus the card's vertical
                // padding, so padding plus header equals the collapsed card height. `Math.Max`
                // keeps the row at least 1 px when the padding is larger.
                cardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(1, TemplateY(36) - card.Padding.Vertical)));
                // The body row starts at zero height; `ApplyCreativeBriefCardExpansion` sizes it
                // when the card opens.
                cardLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
                var headerLayout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 1,
                    BackColor = card.BackColor,
                    Margin = Padding.Empty,
                    // Keep the standard 36px header band, but place all
                    // text and chevrons immediately under the CardPanel outline.
                    Padding = Padding.Empty,
                    Cursor = Cursors.Hand
                };
                headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(28)));
                var title = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = AppTheme.Text,
                    BackColor = card.BackColor,
                    Font = MaterialWeightedFont(MaterialCardTitleTypeSize(), 600),
                    AutoEllipsis = false,
                    Padding = Padding.Empty,
                    Cursor = Cursors.Hand
                };
                // The arrow's font size is the larger of the control size and the meta size plus
                // 2.
                var arrow = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = AppTheme.Text,
                    BackColor = card.BackColor,
                    // The hit target remains 36×28, while the glyph uses a heavy weight.
                    Font = MaterialWeightedFont(Math.Max(MaterialControlTypeSize(), MaterialMetaTypeSize() + 2f), 700),
                    AutoEllipsis = false,
                    Padding = Padding.Empty,
                    Cursor = Cursors.Hand,
                    Name = "materialCreativeBriefArrow" + (i + 1).ToString("00", CultureInfo.InvariantCulture),
                    AccessibleRole = AccessibleRole.PushButton
                };
                headerLayout.Controls.Add(title, 0, 0);
                headerLayout.Controls.Add(arrow, 1, 0);
                var body = new Label
                {
                    // Long Chinese summaries must never be clipped to one line.
                    // The label is full-width, wraps by its measured width and
                    // lets TableLayoutPanel advance every later control/card below.
                    Dock = DockStyle.Fill,
                    Text = BuildCreativeBriefSummaryText(entry),
                    // Top-align multiline text. MiddleLeft reserves the full
                    // row height and creates a visible blank band above the
                    // first line when only one row of shortened text is shown.
                    TextAlign = ContentAlignment.TopLeft,
                    ForeColor = AppTheme.Text,
                    BackColor = card.BackColor,
                    Font = MaterialUnifiedControlTextFont(),
                    AutoEllipsis = false,
                    Padding = new Padding(0, TemplateY(2), 0, TemplateY(4)),
                    Cursor = Cursors.Hand,
                    Visible = false
                };
                cardLayout.Controls.Add(headerLayout, 0, 0);
                cardLayout.Controls.Add(body, 0, 1);
                card.Controls.Add(cardLayout);
                // The state keeps references to every part of the card so expansion can be
                // re-applied later without searching the control tree.
                var state = new MaterialCreativeBriefCardState
                {
                    Index = i,
                    Concept = concept,
                    Card = card,
                    Layout = cardLayout,
                    HeaderLayout = headerLayout,
                    TitleLabel = title,
                    ArrowLabel = arrow,
                    BodyLabel = body
                };
                // `ToggleCreativeBriefCard` finds cards by this `Tag` type. The header row's `Tag`
                // is a string, so the header is skipped there.
                card.Tag = state;
                // WinForms does not pass a child control's `Click` up to its parent, so every
                // layer of the card gets the same handler to make the whole card clickable.
                Action toggle = delegate { ToggleCreativeBriefCard(capturedIndex); };
                card.Click += delegate { toggle(); };
                cardLayout.Click += delegate { toggle(); };
                headerLayout.Click += delegate { toggle(); };
                title.Click += delegate { toggle(); };
                arrow.Click += delegate { toggle(); };
                body.Click += delegate { toggle(); };
                // The initial open or closed state is applied before the card joins the panel, so
                // the card is added at its final height.
                ApplyCreativeBriefCardExpansion(state, expandedCreativeBriefIndex == i);
                materialAssistantPanel.Controls.Add(card);
            }
        }

        /// <summary>
        /// Builds the full labelled description of one plan, one "label：value" line per non-blank
        /// field. The template line joins id and name with a space, so when both are empty it
        /// becomes " " and is dropped. The copy line is "headline / subcopy", or just the headline
        /// when subcopy is blank. A blank headline with a subcopy gives " / subcopy".
        /// </summary>
        private static string BuildCreativeBriefDetailText(Dictionary<string, object> entry)
        {
            var builder = new StringBuilder();
            AppendCreativeBriefDetail(builder, "所选模板", CreativeBriefValue(entry, "template_id") + " " + CreativeBriefValue(entry, "ai_graphic_template_name"));
            AppendCreativeBriefDetail(builder, "参考图", CreativeBriefListValue(entry, "reference_image_indices"));
            AppendCreativeBriefDetail(builder, "视觉媒介", CreativeBriefValue(entry, "media_type"));
            AppendCreativeBriefDetail(builder, "传播目标", CreativeBriefValue(entry, "objective"));
            AppendCreativeBriefDetail(builder, "主卖点", CreativeBriefValue(entry, "primary_selling_point"));
            AppendCreativeBriefDetail(builder, "场景", CreativeBriefValue(entry, "scene"));
            AppendCreativeBriefDetail(builder, "构图", CreativeBriefValue(entry, "composition"));
            AppendCreativeBriefDetail(builder, "镜头", CreativeBriefValue(entry, "camera"));
            AppendCreativeBriefDetail(builder, "光线", CreativeBriefValue(entry, "lighting"));
            AppendCreativeBriefDetail(builder, "配色", CreativeBriefValue(entry, "palette"));
            string headline = CreativeBriefValue(entry, "headline");
            string subcopy = CreativeBriefValue(entry, "subcopy");
            AppendCreativeBriefDetail(builder, "文案", string.IsNullOrWhiteSpace(subcopy) ? headline : headline + " / " + subcopy);
            AppendCreativeBriefDetail(builder, "文案区域", CreativeBriefValue(entry, "text_zone"));
            AppendCreativeBriefDetail(builder, "准确文案", CreativeBriefListValue(entry, "exact_copy"));
            AppendCreativeBriefDetail(builder, "差异化", CreativeBriefValue(entry, "differentiation"));
            AppendCreativeBriefDetail(builder, "禁止事项", CreativeBriefListValue(entry, "must_avoid"));
            AppendCreativeBriefDetail(builder, "组合后提交的 final_prompt", CreativeBriefValue(entry, "final_prompt"));
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Builds the short text shown in an expanded card: selling point, scene, camera, then
        /// composition. Blank fields are left out.
        /// </summary>
        private static string BuildCreativeBriefSummaryText(Dictionary<string, object> entry)
        {
            var builder = new StringBuilder();
            AppendCreativeBriefDetail(builder, "主卖点", CreativeBriefValue(entry, "primary_selling_point"));
            AppendCreativeBriefDetail(builder, "场景", CreativeBriefValue(entry, "scene"));
            AppendCreativeBriefDetail(builder, "镜头", CreativeBriefValue(entry, "camera"));
            AppendCreativeBriefDetail(builder, "构图", CreativeBriefValue(entry, "composition"));
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Checks are ordered and the first match wins. A credit error found by
        /// `AiImageCreditError.Message` comes before any keyword. For example, a message containing
        /// both "网络" and "JSON" is reported as a connection failure because that check runs first.
        /// A null error is matched as an empty string and falls through to the generic title.
        /// </summary>
        private static string MaterialFailureStageTitle(string error)
        {
            if (!string.IsNullOrWhiteSpace(AiImageCreditError.Message(error, null)))
            {
                return "算力不足";
            }
            string value = error ?? string.Empty;
            if (value.IndexOf("商品分析", StringComparison.OrdinalIgnoreCase) >= 0) return "商品识别失败";
            if (value.IndexOf("连接", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Remote end", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("网络", StringComparison.OrdinalIgnoreCase) >= 0) return "AI大模型连接失败";
            if (value.IndexOf("JSON", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("解析", StringComparison.OrdinalIgnoreCase) >= 0) return "JSON解析失败";
            if (value.IndexOf("final_prompt", StringComparison.OrdinalIgnoreCase) >= 0) return "final_prompt校验失败";
            if (value.IndexOf("参考图", StringComparison.OrdinalIgnoreCase) >= 0) return "参考图读取或匹配失败";
            if (value.IndexOf("gpt-image-2", StringComparison.OrdinalIgnoreCase) >= 0 || value.IndexOf("图片生成", StringComparison.OrdinalIgnoreCase) >= 0) return "gpt-image-2生成失败";
            return "执行失败";
        }

        /// <summary>
        /// Opens a modal editor for one plan's final_prompt. The same serializer, with
        /// `MaxJsonLength` raised to `int.MaxValue`, parses the plan list and later writes it back,
        /// so its limits apply both ways.
        /// </summary>
        private void EditCurrentCreativeFinalPrompt()
        {
            if (currentProduct == null || string.IsNullOrWhiteSpace(currentProduct.CreativePlanJson)) return;
            JavaScriptSerializer serializer = new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 100
            };
            object[] briefs;
            try { briefs = serializer.DeserializeObject(currentProduct.CreativePlanJson) as object[]; }
            catch { return; }
            if (briefs == null || briefs.Length == 0) return;
            // The index is clamped into the array. "Nothing expanded" (-1) becomes 0, and a stale
            // index past the end becomes the last plan, e.g. 5 with three plans becomes 2.
            int index = Math.Max(0, Math.Min(briefs.Length - 1, expandedCreativeBriefIndex < 0 ? 0 : expandedCreativeBriefIndex));
            // `entry` is the dictionary inside `briefs`, so edits to it change the array that is
            // re-serialized on save.
            Dictionary<string, object> entry = briefs[index] as Dictionary<string, object>;
            if (entry == null) return;
            // A form shown with `ShowDialog` is not disposed when it closes, so the `using` block
            // releases it and its controls.
            using (var dialog = new Form())
            {
                dialog.Text = "编辑第 " + (index + 1).ToString(CultureInfo.InvariantCulture) + " 套 final_prompt";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(860, 680);
                dialog.MinimumSize = new Size(720, 520);
                dialog.BackColor = AppTheme.Bg;
                dialog.ShowIcon = false;
                dialog.ShowInTaskbar = false;
                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    RowCount = 3,
                    ColumnCount = 1,
                    Padding = new Padding(16),
                    BackColor = AppTheme.Bg
                };
                // The fixed 54 px instruction and button rows leave all remaining height to the
                // editor row.
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
                layout.Controls.Add(new Label
                {
                    Text = "编辑组合后的最终提示词 · 保存后将直接提交给 gpt-image-2\r\n必须保留“商品身份锚点：”开头、准确文案和当前参考图约束。",
                    Dock = DockStyle.Fill,
                    ForeColor = AppTheme.Text,
                    Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400)
                }, 0, 0);
                var editor = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ScrollBars = ScrollBars.Vertical,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = Color.White,
                    ForeColor = AppTheme.Text,
                    Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400),
                    Text = BriefString(entry, "final_prompt")
                };
                layout.Controls.Add(editor, 0, 1);
                // In right-to-left flow the first control added sits rightmost, so Save appears to
                // the right of Cancel.
                var buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    BackColor = AppTheme.Bg,
                    Padding = new Padding(0, 10, 0, 0)
                };
                var saveButton = CreateMaterialActionButton("保存提示词", true);
                saveButton.Width = 128;
                // `Dock` is cleared so the flow panel honours the fixed button widths.
                saveButton.Dock = DockStyle.None;
                var cancelButton = CreateMaterialActionButton("取消", false);
                cancelButton.Width = 96;
                cancelButton.Dock = DockStyle.None;
                // The Cancel button's `DialogResult` closes the dialog with Cancel. `CancelButton`
                // below maps Esc to the same button.
                cancelButton.DialogResult = DialogResult.Cancel;
                // Checks run in order and stop at the first failure. The text must be non-blank.
                // It must start with the anchor phrase, with leading whitespace allowed. It must
                // contain no unfilled template variable. Its length must be 260–3000 characters,
                // counted on the untrimmed text, so 250 characters fails. Finally, every
                // `exact_copy` string must appear verbatim under ordinal comparison.
                saveButton.Click += delegate
                {
                    string value = editor.Text ?? string.Empty;
                    string error = null;
                    if (string.IsNullOrWhiteSpace(value)) error = "final_prompt 不能为空。";
                    else if (!value.TrimStart().StartsWith("商品身份锚点：", StringComparison.Ordinal)) error = "final_prompt 必须以“商品身份锚点：”开头。";
                    else if (ContainsUnfilledMaterialPromptVariable(value)) error = "final_prompt 仍含未填写的模板变量。";
                    else if (value.Length < 260 || value.Length > 3000) error = "final_prompt 应为完整指令，长度必须在260至3000字符之间。";
                    else
                    {
                        // When the plan has no `exact_copy` items the loop does nothing and the
                        // text passes.
                        foreach (string exactText in ObjectStringList(entry, "exact_copy"))
                        {
                            if (value.IndexOf(exactText, StringComparison.Ordinal) < 0)
                            {
                                error = "final_prompt 必须逐字保留准确文案：“" + exactText + "”。";
                                break;
                            }
                        }
                    }
                    // On a failed check the notice appears over the dialog and the dialog stays
                    // open with the text unchanged.
                    if (!string.IsNullOrWhiteSpace(error))
                    {
                        InlineWorkspaceFeedback.Notice(dialog, error, "提示词校验未通过", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // The plan JSON is rewritten before `SaveMaterialAiCache` runs, so the saved
                    // cache holds the new prompt together with the `manual_prompt_edited` flag.
                    entry["final_prompt"] = value;
                    entry["manual_prompt_edited"] = true;
                    currentProduct.CreativePlanJson = serializer.Serialize(briefs);
                    SaveMaterialAiCache();
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                buttons.Controls.Add(saveButton);
                buttons.Controls.Add(cancelButton);
                layout.Controls.Add(buttons, 0, 2);
                dialog.Controls.Add(layout);
                dialog.CancelButton = cancelButton;
                // Only a successful save returns OK. The assistant is then re-rendered so the
                // cards rebuild from the updated JSON, and the inline error is cleared.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    materialInlineError = string.Empty;
                    RenderAiAssistant();
                    SetStatus("第 " + (index + 1).ToString(CultureInfo.InvariantCulture) + " 套 final_prompt 已更新；生成时仍会原样提交。", 100);
                }
            }
        }

        /// <summary>
        /// A newline is written only before the second and later entries, so the result has no
        /// leading blank line. Values are trimmed, and blank values add nothing.
        /// </summary>
        private static void AppendCreativeBriefDetail(StringBuilder builder, string label, string value)
        {
            if (builder == null || string.IsNullOrWhiteSpace(value)) return;
            if (builder.Length > 0) builder.AppendLine();
            builder.Append(label).Append("：").Append(value.Trim());
        }

        /// <summary>
        /// Clicking the open card sets the index to -1, collapsing everything. Clicking another
        /// card opens it and closes the rest, so at most one card is expanded.
        /// </summary>
        private void ToggleCreativeBriefCard(int index)
        {
            if (materialAssistantPanel == null || materialAssistantPanel.IsDisposed) return;
            expandedCreativeBriefIndex = expandedCreativeBriefIndex == index ? -1 : index;
            Control activeCard = null;
            // Reading `Handle` on a control without a handle would create one, so the redraw
            // freeze is sent only when the handle already exists.
            bool repaintPanel = materialAssistantPanel.IsHandleCreated;
            if (repaintPanel)
            {
                // Freeze painting while every card inside the FlowLayoutPanel is
                // reparented to its final location. This prevents the visible
                // "tall panel + short title baseline" frame during layout recalculation.
                SendMessage(materialAssistantPanel.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            }
            materialAssistantPanel.SuspendLayout();
            try
            {
                // Each card is re-applied, not just the two that changed, so every card ends in
                // agreement with the new index.
                foreach (Control item in materialAssistantPanel.Controls)
                {
                    var state = item.Tag as MaterialCreativeBriefCardState;
                    if (state == null) continue;
                    bool expanded = state.Index == expandedCreativeBriefIndex;
                    ApplyCreativeBriefCardExpansion(state, expanded);
                    if (expanded) activeCard = state.Card;
                }
            }
            finally
            {
                // Layout is resumed in `finally`, so an exception cannot leave the panel with
                // layout suspended and redraw turned off.
                materialAssistantPanel.ResumeLayout(true);
                if (repaintPanel && !materialAssistantPanel.IsDisposed)
                {
                    // Turning redraw back on does not repaint by itself. `Invalidate(true)` and
                    // `Update` repaint the panel and all its children at once.
                    SendMessage(materialAssistantPanel.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                    materialAssistantPanel.Invalidate(true);
                    materialAssistantPanel.Update();
                }
            }
            materialAssistantPanel.PerformLayout();
            // After a collapse `activeCard` stays null, so the panel does not scroll.
            if (activeCard != null && !activeCard.IsDisposed) materialAssistantPanel.ScrollControlIntoView(activeCard);
        }

        /// <summary>
        /// Resets colours, border and texts for one card, then sets its height. A collapsed card is
        /// exactly the 36-unit header. An expanded card adds a body height measured from the
        /// wrapped summary text. The table row and the card height are both updated, so the layout
        /// and the outline agree.
        /// </summary>
        private void ApplyCreativeBriefCardExpansion(MaterialCreativeBriefCardState state, bool expanded)
        {
            if (state == null || state.Card == null || state.Card.IsDisposed) return;
            var card = state.Card;
            Color neutralBackground = AppTheme.Panel;
            card.BackColor = neutralBackground;
            card.BorderColor = expanded ? AppOutlineTokens.Active : AppOutlineTokens.Neutral;
            // Use one nominal interactive-outline thickness in both states.
            card.BorderWidth = 2f;
            card.Radius = 7;
            state.Layout.BackColor = neutralBackground;
            state.HeaderLayout.BackColor = neutralBackground;
            state.TitleLabel.BackColor = neutralBackground;
            state.ArrowLabel.BackColor = neutralBackground;
            state.BodyLabel.BackColor = neutralBackground;
            state.BodyLabel.AutoEllipsis = false;
            // The title is the two-digit position, two spaces, then the concept name, e.g. "01
            // name".
            state.TitleLabel.Text = (state.Index + 1).ToString("00", CultureInfo.InvariantCulture) + "  " + state.Concept;
            state.ArrowLabel.Text = expanded ? "▲" : "▼";
            state.ArrowLabel.AccessibleName = "创意方案 " + (state.Index + 1).ToString("00", CultureInfo.InvariantCulture) + (expanded ? " 收起" : " 展开");
            state.BodyLabel.Visible = expanded;
            int collapsedHeaderHeight = TemplateY(36);
            // Despite its name, this value is the header row height: the collapsed height minus
            // the card's vertical padding. It is re-applied on every call so the header row
            // follows any padding change.
            int cardInset = System.Math.Max(1, collapsedHeaderHeight - card.Padding.Vertical);
            state.Layout.RowStyles[0].Height = cardInset;
            if (!expanded)
            {
                state.Layout.RowStyles[1].Height = 0;
                card.Height = collapsedHeaderHeight;
                card.Invalidate();
                return;
            }

            // Expanded cards measure the complete dynamic summary.
            int measuredWidth = System.Math.Max(
                TemplateX(150),
                card.ClientSize.Width - card.Padding.Horizontal - state.BodyLabel.Padding.Horizontal - TemplateX(2));
            Size requestedTextSize = TextRenderer.MeasureText(
                state.BodyLabel.Text ?? string.Empty,
                state.BodyLabel.Font,
                new Size(measuredWidth, int.MaxValue),
                // NoPadding is deliberate: the visible inset comes from Label.Padding.
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // The body gets at least one line of font height plus padding. For example, if the
            // template helpers return their argument, 60 px of measured text with 6 px label
            // padding gives 60 + 6 + 2 = 68, and the card becomes 36 + 68 = 104.
            int bodyHeight = System.Math.Max(
                state.BodyLabel.Font.Height + state.BodyLabel.Padding.Vertical,
                requestedTextSize.Height + state.BodyLabel.Padding.Vertical + TemplateY(2));
            int expandedHeight = collapsedHeaderHeight + bodyHeight;
            // Keep the table row and the outer card height in sync.
            state.Layout.RowStyles[1].Height = bodyHeight;
            card.Height = expandedHeight;
            card.Invalidate();
        }

        /// <summary>
        /// Fits a container to its wrapped text. It measures the label at the container's inner
        /// width, with a minimum of 150 units. It then sets the text row to an absolute height and
        /// makes the container `FixedHeight` + text height, but no less than `MinimumHeight`. For
        /// example, a `FixedHeight` of 34 with a text height of 50 gives 84, which beats a minimum
        /// of 78.
        /// </summary>
        private void ApplyAssistantMeasuredTextLayout(MaterialAssistantMeasuredTextState state)
        {
            if (state == null || state.Container == null || state.Container.IsDisposed || state.TextLabel == null || state.TextLabel.IsDisposed) return;
            int textWidth = System.Math.Max(
                TemplateX(150),
                state.Container.ClientSize.Width - state.Container.Padding.Horizontal - state.TextLabel.Padding.Horizontal - TemplateX(4));
            Size requested = TextRenderer.MeasureText(
                state.TextLabel.Text ?? string.Empty,
                state.TextLabel.Font,
                new Size(textWidth, int.MaxValue),
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            int textHeight = System.Math.Max(
                state.TextLabel.Font.Height + TemplateY(4),
                requested.Height + state.TextLabel.Padding.Vertical + TemplateY(6));
            // Mutate the existing row style in place.
            if (state.Layout != null && !state.Layout.IsDisposed
                && state.TextRowIndex >= 0 && state.TextRowIndex < state.Layout.RowStyles.Count)
            {
                state.Layout.RowStyles[state.TextRowIndex].SizeType = SizeType.Absolute;
                state.Layout.RowStyles[state.TextRowIndex].Height = textHeight;
            }
            state.Container.Height = System.Math.Max(state.MinimumHeight, state.FixedHeight + textHeight);
        }

        /// <summary>
        /// Builds a title over a muted description. The description row starts at 44 units, but the
        /// measurement below replaces that height. The container never drops below its initial 78
        /// units. The measured state is kept in `Tag` next to the control.
        /// </summary>
        private Control CreateAssistantSectionTitle(string title, string detail)
        {
            // The title row is at least 30 px, whatever the template scale.
            int titleHeight = System.Math.Max(30, TemplateY(34));
            var layout = new TableLayoutPanel
            {
                Width = AssistantContentWidth(),
                // 主标题 + 两行说明必须自动有足够高度。
                Height = TemplateY(78),
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Margin = new Padding(0, 0, 0, 8)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, titleHeight));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(44)));
            layout.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialCardTitleTypeSize(), 600)
            }, 0, 0);
            var body = new Label
            {
                Text = detail,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400),
                AutoEllipsis = false
            };
            layout.Controls.Add(body, 0, 1);
            var measured = new MaterialAssistantMeasuredTextState
            {
                Container = layout,
                TextLabel = body,
                Layout = layout,
                TextRowIndex = 1,
                FixedHeight = titleHeight,
                MinimumHeight = TemplateY(78)
            };
            layout.Tag = measured;
            ApplyAssistantMeasuredTextLayout(measured);
            return layout;
        }

        /// <summary>
        /// Same layout as `CreateAssistantSectionTitle`, plus a style-cycle button in a second
        /// column that is at least 154 px wide. The description spans both columns, which matches
        /// the full container width used for measuring. The button is stored in
        /// `inlineCycleStyleButton`, replacing any earlier reference each time this runs.
        /// </summary>
        private Control CreateAssistantSectionTitleWithCycle(string title, string detail)
        {
            int titleHeight = System.Math.Max(32, TemplateY(36));
            var layout = new TableLayoutPanel
            {
                Width = AssistantContentWidth(),
                Height = TemplateY(80),
                RowCount = 2,
                ColumnCount = 2,
                BackColor = AppTheme.Panel,
                Margin = new Padding(0, 0, 0, 6)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, System.Math.Max(TemplateX(172), 154)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, titleHeight));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(44)));
            layout.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = MaterialWeightedFont(MaterialCardTitleTypeSize(), 600)
            }, 0, 0);
            inlineCycleStyleButton = CreateMaterialActionButton(CurrentStyleCycleButtonText(), true);
            inlineCycleStyleButton.Dock = DockStyle.Fill;
            // Align button with title visually - add small padding
            inlineCycleStyleButton.Margin = new Padding(4, 0, 0, 2);
            inlineCycleStyleButton.Padding = new Padding(8, 0, 8, 0); // No vertical padding to prevent clipping
            inlineCycleStyleButton.Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600);
            inlineCycleStyleButton.AutoEllipsis = false;
            inlineCycleStyleButton.TabStop = false;
            // Each click calls `CycleStyleRecommendation` with `true`.
            inlineCycleStyleButton.Click += delegate { CycleStyleRecommendation(true); };
            layout.Controls.Add(inlineCycleStyleButton, 1, 0);
            var body = new Label
            {
                Text = detail,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400),
                AutoEllipsis = false
            };
            layout.Controls.Add(body, 0, 1);
            layout.SetColumnSpan(body, 2);
            var measured = new MaterialAssistantMeasuredTextState
            {
                Container = layout,
                TextLabel = body,
                Layout = layout,
                TextRowIndex = 1,
                FixedHeight = titleHeight,
                MinimumHeight = TemplateY(80)
            };
            layout.Tag = measured;
            ApplyAssistantMeasuredTextLayout(measured);
            return layout;
        }
    }
}
