using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Image = System.Drawing.Image;

namespace QianchuanAuto
{
internal sealed partial class DouyinAiGraphicCleanForm : Form
{
    private Control BuildBottomBar()
    {
        Panel bar = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = Padding.Empty };
        bottomLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = SP(19, 18, 29, 18) };
        bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(168)));
        bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(138)));
        bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(352)));
        pageStatusLabel = NewLabel("界面已就绪", 8.7f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft);
        pageStatusLabel.Visible = false;
        bottomLayout.Controls.Add(pageStatusLabel, 0, 0);

        draftButton = NewButton("保存草稿", false);
        draftButton.Margin = Padding.Empty;
        draftButton.IconText = "▣"; draftButton.IconSize = S(21f); draftButton.IconBackColor = AppTheme.Panel; draftButton.IconForeColor = AppTheme.Text; draftButton.Font = ScaledFont(13, FontStyle.Bold);
        draftButton.Click += delegate {
            // With no product selected, the button acts as "open draft box" instead of saving.
            // ShowStage sets its text to match.
            if (selectedSharedProduct == null) { OpenAiGraphicDraftBox(); }
            else {
                // On the editor stage each manual save bumps editorVersion first, which is why the
                // button reads "save as new version" there.
                if (currentStage == 2) { editorVersion++; UpdateEditorVersionState(); }
                SaveCurrentDraft(true, true);
            }
        };
        bottomLayout.Controls.Add(draftButton, 1, 0);
        previousButton = NewButton("← 上一步", false);
        previousButton.Margin = new Padding(16, 0, 16, 0);
        // Clamped at 0 so stage 0 cannot go back further. ShowStage also hides this button there.
        previousButton.Click += delegate { ShowStage(Math.Max(0, currentStage - 1)); };
        // This shares cell (1,0) with draftButton. ShowStage moves both with SetCellPosition for
        // each stage, so the order of adding them decides nothing lasting.
        bottomLayout.Controls.Add(previousButton, 1, 0);


        publishExportButton = NewButton("导出发布包", false);
        publishExportButton.Margin = SP(12, 0, 12, 0);
        publishExportButton.Font = ScaledFont(10, FontStyle.Bold);
        publishExportButton.ForeColor = AppTheme.Primary;
        publishExportButton.BackColor = Color.White;
        publishExportButton.BorderColor = AppTheme.Primary;
        publishExportButton.HoverBackColor = Color.FromArgb(246, 250, 255);
        publishExportButton.Visible = false;
#if false // the export package rests on another object model (.PublishExport.cs ExportAiGraphicPublishPackageAsync, excluded)
        publishExportButton.Click += async delegate { await AppendPublishOutputAsync(); };
#endif
        bottomLayout.Controls.Add(publishExportButton, 2, 0);
        nextButton = NewButton("下一步", true);
        nextButton.Margin = Padding.Empty;
        nextButton.Font = ScaledFont(13, FontStyle.Bold);
        nextButton.Click += delegate { AdvanceAiWorkflowSafeAsync(); };
        bottomLayout.Controls.Add(nextButton, 3, 0);
        bar.Controls.Add(bottomLayout);
        Panel topLine = new Panel { Dock = DockStyle.Top, Height = 2, BackColor = AppTheme.Line };
        bar.Controls.Add(topLine); topLine.BringToFront();
        return bar;

    }

    /// <summary>
    /// async void: any failure from the product-context check is caught below and shown in the
    /// status label. The stage changes only if that check succeeds.
    /// </summary>
    private async void TryShowStage(int index)
    {
        bool shown = false;
        try
        {
            await EnsureSelectedSharedProductGraphicContextAsync(null);
            shown = true;
        }
        catch (Exception ex)
        {
            if (pageStatusLabel != null)
            {
                // Falls back to a fixed message when the exception has no readable text.
                pageStatusLabel.Text = string.IsNullOrWhiteSpace(ex.Message) ? "商品不存在或保存失败" : ex.Message;
            }
        }
        if (shown)
        {
            ShowStage(index);
        }
    }
    private void ShowStage(int index)
    {
        // Every stage after 0 needs a selected product, so without one any request falls back to
        // stage 0.
        if (index > 0 && selectedSharedProduct == null) { index = 0; }
        // Going back to stage 0 or 1 while the web content-plan shell is on is handed to the WebContentPlanRequested
        // handler instead of the WinForms pages. The requested stage is clamped to 0..1 in
        // webRequestedStage, and nothing local changes.
        if (index <= 1 && currentStage > index && WebContentPlanShellEnabled && WebContentPlanRequested != null)
        {
            webRequestedStage = Math.Max(0, Math.Min(1, index));
            WebContentPlanRequested(this, EventArgs.Empty);
            return;
        }
        if (contentHost == null) return;

        int target = Math.Max(0, Math.Min(3, index));
        // In lightweight entry with the web shell, stage 0 has no WinForms page. Only currentStage
        // is set, and the bottom bar and stage buttons keep their previous state.
        if (lightweightGraphicEntry && WebContentPlanShellEnabled && target == 0)
        {
            currentStage = 0;
            return;
        }
        EnsureGraphicReferenceImages();
        // Re-showing the current stage does nothing once a page is hosted. The Count check lets
        // the very first call build stage 0 even though currentStage already starts at 0.
        if (target == currentStage && contentHost.Controls.Count > 0) return;
        currentStage = target;
        contentHost.SuspendLayout();
        try
        {
            Control page;
            if (!stagePageCache.TryGetValue(currentStage, out page))
            {
                if (currentStage > 2)
                {
                    // Stage workspaces 0-2 stay cached for instant navigation.
                    List<Control> oldDeepStagePages = contentHost.Controls.Cast<Control>().Where(control => !stagePageCache.Values.Contains(control)).ToList();
                    foreach (Control control in oldDeepStagePages) { contentHost.Controls.Remove(control); control.Dispose(); }
                }
                page = BuildStagePage(currentStage);
                page.Dock = DockStyle.Fill;
                page.Visible = false;
                contentHost.Controls.Add(page);
                // Only stages 0-2 go into the cache. The publish page is rebuilt on every visit.
                if (currentStage >= 0 && currentStage <= 2) { stagePageCache[currentStage] = page; }
            }
            page.Bounds = contentHost.ClientRectangle;

            // Anything not the target and not cached is disposed here, including a deep page left
            // from an earlier visit, so leaving stage 3 always frees it.
            List<Control> stalePages = contentHost.Controls.Cast<Control>().Where(control => !object.ReferenceEquals(control, page) && !stagePageCache.Values.Contains(control)).ToList();
            foreach (Control control in stalePages) { contentHost.Controls.Remove(control); control.Dispose(); }
            // Cached pages stay in the host but hidden, so exactly one page is visible after each
            // switch.
            foreach (Control control in contentHost.Controls) { control.Visible = object.ReferenceEquals(control, page); }
            page.BringToFront();
        }
        finally { contentHost.ResumeLayout(false); }
        if (rootLayout != null)
        {
            rootLayout.RowStyles[0].SizeType = SizeType.Absolute;
            rootLayout.RowStyles[0].Height = S(87);
            rootLayout.RowStyles[1].SizeType = SizeType.Absolute;
            rootLayout.RowStyles[1].Height = S(86);
            rootLayout.RowStyles[2].SizeType = SizeType.Percent;
            rootLayout.RowStyles[2].Height = 100;
            rootLayout.RowStyles[3].SizeType = SizeType.Absolute;
            rootLayout.RowStyles[3].Height = S(92);
        }
        if (stageNavigationShell != null)
        {
            stageNavigationShell.Visible = true;
            stageNavigationShell.RowStyles[0].Height = 0;
            stageNavigationShell.RowStyles[1].Height = 100;
            stageNavigationShell.RowStyles[2].Height = 0;
        }
        for (int i = 0; i < stageButtons.Count; i++) { stageButtons[i].LinearMode = true; ApplyStageState(stageButtons[i], i == currentStage, i < currentStage); }
        if (headerTitleLabel != null) { headerTitleLabel.Text = "AI图文创作"; headerSubtitleLabel.Text = "选择真实商品，确定内容方向，一站式生成图文"; }
        previousButton.Enabled = currentStage > 0;
        previousButton.Visible = currentStage > 0;
        previousButton.Text = currentStage == 1 ? "返回内容方案" : currentStage == 2 ? "返回生成列表" : currentStage == 3 ? "返回图片编辑" : "← 上一步";
        draftButton.Visible = currentStage <= 3;
        draftButton.Text = selectedSharedProduct == null ? "打开草稿箱" : currentStage == 2 ? "保存为新版本" : currentStage == 3 ? "保存发布内容" : "保存草稿";
        draftButton.IconText = currentStage >= 2 ? string.Empty : "▣";
        publishExportButton.Visible = currentStage == 3;
        nextButton.Visible = true;
        if (bottomLayout != null)
        {
            bool productWorkspace = currentStage == 0;
            if (productWorkspace)
            {
                bottomLayout.SetCellPosition(pageStatusLabel, new TableLayoutPanelCellPosition(0, 0));
                bottomLayout.SetCellPosition(draftButton, new TableLayoutPanelCellPosition(1, 0));
                bottomLayout.SetCellPosition(previousButton, new TableLayoutPanelCellPosition(1, 0));
                bottomLayout.SetCellPosition(publishExportButton, new TableLayoutPanelCellPosition(2, 0));
                bottomLayout.SetCellPosition(nextButton, new TableLayoutPanelCellPosition(3, 0));
                bottomLayout.ColumnStyles[0].SizeType = SizeType.Absolute; bottomLayout.ColumnStyles[0].Width = S(168);
                bottomLayout.ColumnStyles[1].SizeType = SizeType.Absolute; bottomLayout.ColumnStyles[1].Width = S(138);
                bottomLayout.ColumnStyles[2].SizeType = SizeType.Percent; bottomLayout.ColumnStyles[2].Width = 100;
                bottomLayout.ColumnStyles[3].SizeType = SizeType.Absolute; bottomLayout.ColumnStyles[3].Width = S(352);
                draftButton.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                draftButton.Width = S(138); draftButton.Margin = SP(0, 0, 12, 0);
            }
            else
            {
                bottomLayout.SetCellPosition(draftButton, new TableLayoutPanelCellPosition(currentStage >= 1 ? 1 : 0, 0));
                bottomLayout.SetCellPosition(pageStatusLabel, new TableLayoutPanelCellPosition(1, 0));
                bottomLayout.SetCellPosition(previousButton, new TableLayoutPanelCellPosition(currentStage >= 1 ? 0 : 1, 0));
                bottomLayout.SetCellPosition(publishExportButton, new TableLayoutPanelCellPosition(2, 0));
                bottomLayout.SetCellPosition(nextButton, new TableLayoutPanelCellPosition(3, 0));
                bottomLayout.ColumnStyles[0].SizeType = SizeType.Absolute;
                bottomLayout.ColumnStyles[1].SizeType = SizeType.Percent;
                bottomLayout.ColumnStyles[2].SizeType = SizeType.Absolute;
                bottomLayout.ColumnStyles[3].SizeType = SizeType.Absolute;
                // Column widths per stage. Column 0 holds the back button (159 on stage 1, 230 on
                // stages 2-3). Column 2 holds the export button and is only opened on stage 3.
                // Column 1 takes the rest.
                bottomLayout.ColumnStyles[0].Width = currentStage <= 3 ? S(currentStage >= 2 ? 230 : 159) : 0;
                bottomLayout.ColumnStyles[1].Width = 100;
                bottomLayout.ColumnStyles[2].Width = currentStage == 3 ? S(230) : 0;
                bottomLayout.ColumnStyles[3].Width = S(currentStage >= 2 ? 310 : 276);
                if (currentStage > 0) { previousButton.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left; previousButton.Width = S(currentStage >= 2 ? 198 : 159); }
                draftButton.Anchor = currentStage == 1 ? AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left : currentStage >= 2 ? AnchorStyles.Top | AnchorStyles.Bottom : AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                draftButton.Width = S(currentStage >= 2 ? 310 : 159);
                draftButton.Margin = currentStage == 1 ? SP(16, 0, 0, 0) : Padding.Empty;
            }
            pageStatusLabel.Visible = false;
            publishExportButton.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // The old Font is disposed only after the new one is assigned, so the control never
            // holds a disposed font. Each call to ShowStage creates fresh fonts, so skipping the
            // dispose would leak GDI handles.
            Font oldDraftFont = draftButton.Font; draftButton.Font = ScaledFont(currentStage >= 2 ? 10 : (productWorkspace ? 9.5f : 13), FontStyle.Bold); if (oldDraftFont != null) { oldDraftFont.Dispose(); }
            Font oldNextFont = nextButton.Font; nextButton.Font = ScaledFont(currentStage >= 2 ? 10 : (productWorkspace ? 11.5f : 13), FontStyle.Bold); if (oldNextFont != null) { oldNextFont.Dispose(); }
        }
        // One label per stage, indexed by currentStage, which is always 0..3 here. Example: with
        // generationPageCount = 6, stage 0 reads "下一步：生成6张图文  〉".
        string[] labels = new[] { "下一步：生成" + generationPageCount + "张图文  〉", "开始生成" + generationPageCount + "张图片  〉", "保存并进入导出发布  〉", "选择计划并自动上传  〉" };
        nextButton.Text = labels[currentStage];
        // Builds text such as "02/04  title  ·  subtitle". On stage 0 it is replaced by the
        // save-status text, and it stays hidden on the other stages.
        pageStatusLabel.Text = (currentStage + 1).ToString("00") + "/" + 4.ToString("00") + "  " + StageTitles[currentStage] + "  ·  " + StageSubtitles[currentStage];
        if (currentStage == 0) { pageStatusLabel.Text = selectedSharedProduct == null ? "选择商品后自动保存方案" : "✓  方案已自动保存"; pageStatusLabel.Visible = true; }
        // Stage 1 refreshes its generation list in place. Every other stage only updates which AI
        // actions are enabled.
        if (currentStage == 1) { RefreshGenerationStageInPlace(true); } else { UpdateAiActionAvailability(); }
        QueueAdjacentStageWarmup();
        QueueDraftAutoSave();

    }

    private Control BuildStagePage(int stage)
    {
        switch (stage)
        {
            case 0: return BuildIntegratedContentPlanStage();
            case 1: return BuildFiveStepGenerationStage();
            case 2: return BuildFiveStepEditorStage();
            // Any stage above 2 builds the publish page. ShowStage clamps the target to 3.
            default: return BuildFiveStepPublishStage();
        }
    }


    private void QueueAdjacentStageWarmup()
    {
        if (adjacentStageWarmupQueued || IsDisposed || !IsHandleCreated) { return; }
        // Only stages 1 and 2 warm each other, since users move back and forth between generation
        // and editing. Other stages warm nothing.
        int stageToWarm = currentStage == 1 ? 2 : (currentStage == 2 ? 1 : -1);
        if (stageToWarm < 0 || stagePageCache.ContainsKey(stageToWarm)) { return; }
        // This flag stops repeated ShowStage calls from queueing more than one build. It is
        // cleared first when the callback runs, before any early return, so a later warm-up can
        // still be queued.
        adjacentStageWarmupQueued = true;
        BeginInvoke(new Action(delegate
        {
            adjacentStageWarmupQueued = false;
            // State is checked again when the callback runs, because the form may have closed or
            // the user may have already opened that stage before the posted build runs.
            if (IsDisposed || contentHost == null || contentHost.IsDisposed || stagePageCache.ContainsKey(stageToWarm)) { return; }
            contentHost.SuspendLayout();
            try
            {
                Control page = BuildStagePage(stageToWarm);
                page.Dock = DockStyle.Fill;
                page.Visible = false;
                contentHost.Controls.Add(page);
                page.Bounds = contentHost.ClientRectangle;
                stagePageCache[stageToWarm] = page;
            }
            finally { contentHost.ResumeLayout(false); }
        }));
    }

    private Control BuildIntegratedContentPlanStage()
    {
        // Clears the bindings before the workspace builders register new ones, so a rebuilt stage
        // 0 doesn't keep entries for disposed controls.
        integratedProductLibraryMode = true;
        integratedDirectionBindings.Clear();
        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = AppTheme.Bg, Margin = Padding.Empty, Padding = SP(19, 0, 29, 19) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(18)));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(18)));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 31));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(BuildIntegratedProductLibrary(), 0, 0);
        root.Controls.Add(BuildIntegratedPlanWorkspace(), 2, 0);
        root.Controls.Add(BuildIntegratedAiAssistant(), 4, 0);
        Action refreshIntegratedContentPlan = delegate
        {
            if (IsDisposed || Disposing) { return; }
            ResizeSharedProductChoiceCards();
            RefreshIntegratedContentPlanUi();
        };
        // Sizing cards and refreshing the plan are deferred until the new page has been added and
        // laid out. Without a window handle BeginInvoke would throw, so the refresh waits for
        // HandleCreated.
        if (IsHandleCreated) { BeginInvoke(refreshIntegratedContentPlan); }
        else
        {
            EventHandler refreshAfterHandleCreated = null;
            refreshAfterHandleCreated = delegate(object sender, EventArgs e)
            {
                // Unsubscribes first so the refresh runs only once, even if the handle is created
                // again later.
                HandleCreated -= refreshAfterHandleCreated;
                if (!IsDisposed && !Disposing) { BeginInvoke(refreshIntegratedContentPlan); }
            };
            HandleCreated += refreshAfterHandleCreated;
        }
        return root;
    }
}
}
