using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private sealed partial class WorkflowStageSegment : Control
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // One pixel is kept back so the right and bottom border strokes stay inside the
                // client area; the minimum of 2 keeps the polygon valid on tiny sizes.
                int width = Math.Max(2, ClientSize.Width - 1);
                int height = Math.Max(2, ClientSize.Height - 1);
                if (LinearMode)
                {
                    DrawLinear(g, width, height);
                    return;
                }
                // Every segment except the last gets an 18 px arrow point on the right, and every
                // segment except the first gets a 14 px notch on the left, so neighbours interlock
                // like chevrons.
                int arrow = IsLast ? 0 : 18;
                int notch = IsFirst ? 0 : 14;
                List<PointF> points = new List<PointF>();
                points.Add(new PointF(notch, 1));
                points.Add(new PointF(width - arrow, 1));
                if (!IsLast) points.Add(new PointF(width, height / 2f));
                points.Add(new PointF(width - arrow, height));
                points.Add(new PointF(notch, height));
                if (!IsFirst) points.Add(new PointF(0, height / 2f));
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddPolygon(points.ToArray());
                    Color fill = Active ? Color.FromArgb(246, 249, 255) : AppTheme.Panel;
                    Color stroke = Active ? Color.FromArgb(119, 166, 250) : Color.FromArgb(205, 218, 241);
                    using (SolidBrush back = new SolidBrush(fill)) g.FillPath(back, path);
                    using (Pen border = new Pen(stroke, Active ? 1.5f : 1f)) g.DrawPath(border, path);
                }
                // The circle is at least 28 px wide, otherwise 52% of height; at height 80 it is
                // 41.6 px.
                float diameter = Math.Max(28, height * 0.52f);
                float maxCircleWidth = Math.Min(210, width * 0.58f);
                // The circle sits left of centre but never closer than 8 px to the notch; at width
                // 300 the max circle width is 174, giving a left edge of 63.
                float circleLeft = Math.Max(notch + 8, (width - maxCircleWidth) / 2f);
                RectangleF circle = new RectangleF(circleLeft, (height - diameter) / 2f, diameter, diameter);
                Color circleFill = Active ? AppTheme.Primary : AppTheme.Panel;
                Color circleStroke = Active ? AppTheme.Primary : Color.FromArgb(163, 178, 204);
                using (SolidBrush cb = new SolidBrush(circleFill)) g.FillEllipse(cb, circle);
                using (Pen cp = new Pen(circleStroke, 1.2f)) g.DrawEllipse(cp, circle);
                using (Font numberFont = AppTheme.Font(Math.Max(8.8f, height / 7f), FontStyle.Bold))
                using (SolidBrush nb = new SolidBrush(Active ? Color.White : AppTheme.Muted))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(StageNumber ?? string.Empty, numberFont, nb, circle, sf);
                float textGap = Math.Max(10, diameter * 0.28f);
                float textX = circle.Right + textGap;
                // Text keeps at least 20 px width, so on narrow segments it may run past the edge
                // rather than collapsing.
                float textWidth = Math.Max(20, width - textX - 10);
                RectangleF titleRect = new RectangleF(textX, height * 0.17f, textWidth, height * 0.38f);
                RectangleF subtitleRect = new RectangleF(textX, height * 0.52f, textWidth, height * 0.28f);
                using (Font titleFont = AppTheme.Font(Math.Max(9, height / 7.1f), Active ? FontStyle.Bold : FontStyle.Regular))
                using (SolidBrush tb = new SolidBrush(Active ? AppTheme.Primary : AppTheme.Text))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
                    g.DrawString(StageTitle ?? string.Empty, titleFont, tb, titleRect, sf);
                using (Font subFont = AppTheme.Font(Math.Max(7, height / 9.2f), FontStyle.Regular))
                using (SolidBrush sb = new SolidBrush(Active ? Color.FromArgb(104, 126, 166) : AppTheme.Muted))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near })
                    g.DrawString(StageSubtitle ?? string.Empty, subFont, sb, subtitleRect, sf);
            }

            private void DrawLinear(Graphics g, int width, int height)
            {
                g.Clear(AppTheme.Panel);
                // The diameter is 60% of height, clamped to 48–64 px; at height 90 it is 54.
                float diameter = Math.Max(48, Math.Min(64, height * 0.6f));
                float centerX = Math.Min(76, width * 0.23f);
                float centerY = height * 0.43f;
                RectangleF circle = new RectangleF(centerX - diameter / 2f, centerY - diameter / 2f, diameter, diameter);
                float textLeft = circle.Right + 15f;
                float textWidth = Math.Max(42f, width - textLeft - 34f);
                // The trailing connector starts 12 px after the text box and is clamped to the
                // control width.
                float lineStart = Math.Min((float)width, textLeft + textWidth + 12f);
                using (Pen line = new Pen(Color.FromArgb(210, 222, 241), 1.5f))
                {
                    // Connectors are omitted on the outer ends, so the first step has no incoming
                    // line and the last has no outgoing one.
                    if (!IsFirst) g.DrawLine(line, 0, centerY, Math.Max(0, circle.Left - 18), centerY);
                    if (!IsLast) g.DrawLine(line, lineStart, centerY, width, centerY);
                }
                Color fill = Active ? Color.FromArgb(32, 111, 246) : AppTheme.Panel;
                Color stroke = Active ? fill : Color.FromArgb(210, 222, 241);
                using (SolidBrush back = new SolidBrush(fill)) g.FillEllipse(back, circle);
                using (Pen border = new Pen(stroke, 1.6f)) g.DrawEllipse(border, circle);
                string number = StageNumber;
                using (Font numberFont = AppTheme.Font(12.2f, FontStyle.Regular))
                using (SolidBrush numberBrush = new SolidBrush(Active ? Color.White : AppTheme.Muted))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(number ?? string.Empty, numberFont, numberBrush, circle, sf);
                Rectangle text = new Rectangle((int)textLeft, 0, (int)textWidth, (int)(height * 0.86f));
                using (Font titleFont = AppTheme.Font(12.2f, Active ? FontStyle.Bold : FontStyle.Regular))
                    TextRenderer.DrawText(g, StageTitle ?? string.Empty, titleFont, text, Active ? AppTheme.Primary : Color.FromArgb(79, 98, 132), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                if (Active)
                {
                    // The underline is 52% of width clamped to 112–168 px, centred on the circle
                    // and clipped at the left edge.
                    float underlineWidth = Math.Min(168, Math.Max(112, width * 0.52f));
                    RectangleF underline = new RectangleF(Math.Max(0, centerX - underlineWidth / 2f), height - 5f, underlineWidth, 4f);
                    using (SolidBrush lineBrush = new SolidBrush(AppTheme.Primary)) g.FillRectangle(lineBrush, underline);
                }
            }
        }

        private async void RecoverPendingProjectAsync()
        {
            // The flag is set before any await, so a second call while the confirmation is still
            // open returns here instead of showing the prompt twice.
            if (recoveryPromptShown || string.IsNullOrWhiteSpace(pendingRecoveryProjectPath)) return;
            recoveryPromptShown = true;
            AiGraphicDraftProject draft = LoadDraftProject(pendingRecoveryProjectPath);
            // An unreadable recovery file clears the pending path, so the prompt is never offered
            // again for it.
            if (draft == null)
            {
                pendingRecoveryProjectPath = string.Empty;
                return;
            }
            // Button2 is the default, so pressing Enter keeps the draft in the box rather than
            // restoring it.
            DialogResult result = await InlineWorkspaceFeedback.ConfirmAsync(this,
                "检测到上次未正常关闭的 AI 图文项目：\r\n\r\n" + (draft.ProjectName ?? "未命名项目") + "\r\n已生成 " + draft.GenerationCompletedCount + " / " + draft.GenerationPageCount + " 张\r\n\r\n是否恢复到上次自动保存的位置？",
                "恢复 AI 图文项目", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (result == DialogResult.Yes)
                RestoreDraftProject(pendingRecoveryProjectPath, true);
            else if (!IsDisposed && !Disposing)
                ShowAiWorkflowStatus("项目仍保留在草稿箱，可随时继续。");
        }

#if false // uncalled variant of OpenAiGraphicDraftBox (.DraftBox.cs), written against another form
        private void ShowDraftCenter()
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "草稿箱";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ClientSize = new Size(Snap(720), Snap(HasAiWorkflowProject ? 560 : 420));
                Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Surface, Padding = new Padding(16) };
                dialog.Controls.Add(panel);
                Label title = AiLabel("抖音AI图文", 14f, FontStyle.Bold, 0, 0, 220, 28, AppTheme.Text);
                panel.Controls.Add(title);
                Label current = AiLabel(HasAiWorkflowProject ? "当前项目：" + (projectNameTextBox != null ? projectNameTextBox.Text : "未命名项目") : "当前草稿箱", 9f, FontStyle.Regular, 0, 42, Snap(688), 28, AppTheme.Muted);
                panel.Controls.Add(current);
                ListBox list = new ListBox { Left = 0, Top = 78, Width = Snap(688), Height = Snap(HasAiWorkflowProject ? 334 : 240), BackColor = AppTheme.Surface, BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
                panel.Controls.Add(list);

                string root = DraftProjectsRoot();
                try
                {
                    if (Directory.Exists(root))
                    {
                        // Only the 20 most recently written project folders are listed, newest
                        // first; folders without a readable project.json are skipped silently.
                        foreach (string directory in Directory.GetDirectories(root)
                            .Select(path => new { Path = path, Time = new DirectoryInfo(path).LastWriteTimeUtc })
                            .OrderByDescending(item => item.Time)
                            .Select(item => item.Path)
                            .Take(20))
                        {
                            string projectPath = Path.Combine(directory, "project.json");
                            if (!File.Exists(projectPath)) continue;
                            AiGraphicDraftProject draft = LoadDraftProject(projectPath);
                            if (draft == null) continue;
                            list.Items.Add(new AiGraphicDraftListItem(draft, projectPath));
                        }
                    }
                }
                catch (Exception ex)
                {
                    InlineWorkspaceFeedback.Notice(dialog, "草稿箱读取失败：" + ex.Message, "草稿箱", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                RoundedButton cancel = new RoundedButton { Text = "取消", Left = Snap(HasAiWorkflowProject ? 274 : 320), Top = Snap(HasAiWorkflowProject ? 424 : 330), Width = Snap(120), Height = Snap(40), BackColor = AppTheme.PanelAlt, ForeColor = AppTheme.Text, Border = AppTheme.Border };
                RoundedButton restore = new RoundedButton { Text = "恢复选中", Left = Snap(HasAiWorkflowProject ? 414 : 460), Top = Snap(HasAiWorkflowProject ? 424 : 330), Width = Snap(120), Height = Snap(40), BackColor = Color.FromArgb(230, 240, 255), ForeColor = AppTheme.Primary, Border = AppTheme.Border };
                RoundedButton delete = new RoundedButton { Text = "删除选中", Left = Snap(HasAiWorkflowProject ? 554 : 600), Top = restore.Top, Width = Snap(120), Height = Snap(40), BackColor = AppTheme.PanelAlt, ForeColor = AppTheme.Text, Border = AppTheme.Border };
                panel.Controls.Add(cancel);
                panel.Controls.Add(delete);
                panel.Controls.Add(restore);
                // With an empty list both actions start disabled; clicks with no selection return
                // early anyway.
                restore.Enabled = delete.Enabled = list.Items.Count > 0;
                cancel.Click += delegate
                {
                    dialog.DialogResult = DialogResult.Cancel;
                    dialog.Close();
                };
                restore.Click += delegate
                {
                    AiGraphicDraftListItem item = list.SelectedItem as AiGraphicDraftListItem;
                    if (item == null) return;
                    // The chosen path is handed back through Tag; the caller reads it only when
                    // the result is OK.
                    dialog.Tag = item.ProjectPath;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                delete.Click += async delegate
                {
                    AiGraphicDraftListItem item = list.SelectedItem as AiGraphicDraftListItem;
                    if (item == null) return;
                    DialogResult result = await InlineWorkspaceFeedback.ConfirmAsync(dialog, "确定删除该项目草稿及已归档图片吗？\r\n\r\n" + item, "删除草稿", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (result != DialogResult.Yes) return;
                    try
                    {
                        // The delete target is rebuilt from the stored project path and must
                        // resolve to a folder strictly inside the draft root; the trailing
                        // separator stops a sibling such as "Drafts2" from matching a root of
                        // "Drafts".
                        string projectDirectory = Path.GetFullPath(Path.GetDirectoryName(item.ProjectPath));
                        string draftRoot = Path.GetFullPath(DraftProjectsRoot()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        if (!projectDirectory.StartsWith(draftRoot, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("草稿目录校验失败。");
                        // Recursive delete removes the project file together with every archived
                        // image in its folder.
                        Directory.Delete(projectDirectory, true);
                        list.Items.Remove(item);
                        // Buttons are re-evaluated after each removal so that deleting the last
                        // draft leaves nothing to restore or delete.
                        restore.Enabled = delete.Enabled = list.Items.Count > 0;
                    }
                    catch (Exception ex)
                    {
                        InlineWorkspaceFeedback.Notice(dialog, "删除失败：\r\n" + ex.Message, "草稿箱", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                };
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Tag is string)
                    RestoreDraftProject((string)dialog.Tag, false);
            }
        }
#endif

#if false // export button handler; the export (.PublishExport.cs) rests on another object model
        /// <summary>
        /// An async void event handler cannot pass exceptions to a caller, so they are logged here
        /// instead of reaching the UI thread.
        /// </summary>
        private async void ExportAiGraphicPublishPackageSafeAsync()
        {
            try { await ExportAiGraphicPublishPackageAsync(); }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
        }
#endif

        private async void AdvanceAiWorkflowSafeAsync()
        {
            try
            {
                if (currentStage == 0)
                {
                    await WebAdvanceToGenerationAsync();
                    return;
                }
                if (currentStage == 1)
                {
                    // When every page is already generated, Advance just moves on to step 2
                    // instead of starting generation again.
                    if (aiGenerationCompletedCount >= generationPageCount)
                    {
                        ShowStage(2);
                        return;
                    }
                    ShowAiWorkflowStatus("已收到生成请求，正在检查真实内容方案和商品主图…");
                    // A resume index above zero means an earlier run stopped partway, so
                    // generation continues from there rather than restarting.
                    await RunAiGraphicGenerationAsync(aiGenerationResumeIndex > 0);
                    return;
                }
                // Steps 0 and 1 return above, so this only handles step 2 moving to 3, or step 3
                // starting the atlas upload.
                if (currentStage < 3)
                    TryShowStage(currentStage + 1);
                else
                    await StartAiGraphicAtlasUploadAsync(null);
            }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
        }

        private async void NavigateAiWorkflowStageSafeAsync(int index)
        {
            try
            {
                // Every step after the first needs a product that was read successfully; only step
                // 0 stays reachable without one.
                if (index > 0 && selectedSharedProduct == null)
                {
                    if (pageStatusLabel != null)
                    {
                        pageStatusLabel.Visible = true;
                        pageStatusLabel.Text = "请先读取一个已登录店铺中的真实商品。";
                    }
                    InlineWorkspaceFeedback.Notice(this, "请先在“内容方案”左侧选择真实商品，或输入商品链接、商品ID并成功读取后再继续。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (index == 1)
                {
                    await WebAdvanceToGenerationAsync();
                    return;
                }
                // Steps 2 and 3 stay locked until the completed count reaches the page count, e.g.
                // 5 of 6 done blocks both.
                if (index > 1 && aiGenerationCompletedCount < generationPageCount)
                {
                    if (pageStatusLabel != null)
                    {
                        pageStatusLabel.Visible = true;
                        pageStatusLabel.Text = "请先完成全部 " + generationPageCount + " 张图片生成。";
                    }
                    InlineWorkspaceFeedback.Notice(this, "图片还没有全部生成完成，请在“一键生成”步骤继续生成或重试失败任务。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (index == 3)
                {
                    // Entering step 3 first auto-fixes the editor pages; only problems that remain
                    // block the move, and at most six are listed.
                    List<string> problems = NormalizeAndValidateEditorPages();
                    if (problems.Count > 0)
                    {
                        InlineWorkspaceFeedback.Notice(this, "系统已自动修正安全区域和文字裁剪问题，但仍检测到：\r\n\r\n" + string.Join("\r\n", problems.Take(6).ToArray()) + "\r\n\r\n请返回图片编辑后检查对应页面。", "画布安全检查", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    ShowAiWorkflowStatus("全部页面已通过文字裁剪、遮挡和安全区域检查。");
                }
                ShowStage(index);
            }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
        }
    }
}
