using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {

        /// <summary>
        /// Builds the release-info tab: title, description, topics, a fixed warning, the queue
        /// summary and the save row. The ten row styles below are matched to the row indexes used
        /// in the Controls.Add calls, so inserting a row means shifting every later index.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildReleaseInfoTab()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 10,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 128F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 74F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 136F));
            // Row 8 is the only percent row and is left empty, so it absorbs spare height and
            // pushes the save row to the bottom.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));

            var titleHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            titleHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            titleHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
            titleHeader.Controls.Add(NewLabel("图文名称   AI大模型结果  •", 8.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            var publishTitleButton = NewButton("换一个", false);
            publishTitleButton.Margin = new Padding(4, 2, 0, 0);
            publishTitleButton.Font = AppTheme.Font(8.0F, FontStyle.Bold);
            // Only calls CyclePublishTitleCandidate; the text box is not touched here, so the new
            // title reaches the box only through whatever that method sets.
            publishTitleButton.Click += delegate { CyclePublishTitleCandidate(); };
            titleHeader.Controls.Add(publishTitleButton, 1, 0);
            layout.Controls.Add(titleHeader, 0, 0);

            var titleLine = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel };
            titleLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            titleLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88F));
            // The box starts from workTitleValue, so rebuilding the tab keeps the last edited
            // title instead of resetting it.
            workTitleBox = NewTextBox(workTitleValue, false);
            // The limit of 50 must stay in step with the "/50" counter text built below and in
            // UpdateWorkCounters.
            workTitleBox.MaxLength = 50;
            // Order matters: the field is copied first so that the counter refresh and the queued
            // draft save both see the new text. This also fires when the text is set from code,
            // not just from typing.
            workTitleBox.TextChanged += delegate
            {
                workTitleValue = workTitleBox.Text;
                UpdateWorkCounters();
                QueueDraftAutoSave();
            };
            titleLine.Controls.Add(WrapInput(workTitleBox), 0, 0);
            // The counter is set once from the starting text here. After that, UpdateWorkCounters
            // keeps it current on each change.
            workTitleCountLabel = NewLabel(workTitleBox.TextLength + "/50", 6.8F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter);
            titleLine.Controls.Add(workTitleCountLabel, 1, 0);
            layout.Controls.Add(titleLine, 0, 1);

            layout.Controls.Add(NewLabel("图文作品描述   AI大模型结果  •", 8.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 2);
            var descriptionLine = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.PanelAlt,
                Margin = new Padding(0, 4, 0, 2),
                Padding = new Padding(10, 8, 8, 4)
            };
            descriptionLine.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            descriptionLine.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            // Like the title, this box is seeded from the stored field so its content survives a
            // rebuild of the tab.
            workDescriptionBox = NewTextBox(workDescriptionValue, true);
            // The limit of 1000 must match the "/1000" counter text here and in
            // UpdateWorkCounters.
            workDescriptionBox.MaxLength = 1000;
            workDescriptionBox.BackColor = AppTheme.PanelAlt;
            // This handler also runs when the compact button replaces the text, so trimming
            // updates the stored value and the counter and queues an autosave.
            workDescriptionBox.TextChanged += delegate
            {
                workDescriptionValue = workDescriptionBox.Text;
                UpdateWorkCounters();
                QueueDraftAutoSave();
            };
            descriptionLine.Controls.Add(workDescriptionBox, 0, 0);
            workDescriptionCountLabel = NewLabel(workDescriptionBox.TextLength + "/1000", 7.8F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleRight);
            descriptionLine.Controls.Add(workDescriptionCountLabel, 0, 1);
            layout.Controls.Add(descriptionLine, 0, 3);

            var quickActions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel };
            quickActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            quickActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118F));
            quickActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            var regenButton = NewButton("↻ 重新生成", false);
            regenButton.Margin = new Padding(0, 4, 4, 4);
            regenButton.Font = AppTheme.Font(7.4F, FontStyle.Bold);
            // Async void handler: an exception that escapes
            // RegeneratePublishCopyForCurrentScriptAsync is not observed by any caller here.
            regenButton.Click += async delegate { await RegeneratePublishCopyForCurrentScriptAsync(); };
            var compactButton = NewButton("本地精简", false);
            compactButton.Margin = new Padding(4, 4, 4, 4);
            compactButton.Font = AppTheme.Font(7.7F, FontStyle.Bold);
            // Trims the description to 180 via TrimGraphicText. Assigning Text sends the result
            // through the TextChanged handler above.
            compactButton.Click += delegate
            {
                // The null check guards a click that arrives before the description box exists.
                if (workDescriptionBox != null)
                {
                    workDescriptionBox.Text = TrimGraphicText(workDescriptionBox.Text, 180);
                }
            };
            quickActions.Controls.Add(regenButton, 0, 0);
            quickActions.Controls.Add(compactButton, 1, 0);
            layout.Controls.Add(quickActions, 0, 4);

            var topicPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel };
            topicPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            topicPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            topicPanel.Controls.Add(NewLabel("推荐话题", 8.7F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            var chips = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // Topics are read once, when the tab is built. Later changes to the publish copy do
            // not refresh these chips unless the tab is built again.
            var currentCopy = GetCurrentPublishCopy();
            // A null copy is treated as an empty list. A copy whose Hashtags is null would still
            // fail at the foreach.
            var topics = currentCopy == null ? new List<string>() : currentCopy.Hashtags;
            foreach (var topic in topics)
            {
                chips.Controls.Add(CreateChip(topic));
            }
            // With no topics, a single placeholder chip is shown so the row never looks blank.
            if (topics.Count == 0)
            {
                chips.Controls.Add(CreateChip("请先生成真实话题"));
            }
            topicPanel.Controls.Add(chips, 0, 1);
            layout.Controls.Add(topicPanel, 0, 5);

            var warning = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 5, 0, 5),
                Padding = new Padding(10, 0, 10, 0),
                BackColor = Color.FromArgb(255, 248, 232),
                BorderColor = Color.FromArgb(255, 230, 178),
                Radius = 6,
                Shadow = false
            };
            warning.Controls.Add(NewLabel("●  作品描述保存后无法修改，请确认无误", 8.0F, FontStyle.Bold, Color.FromArgb(229, 143, 0), ContentAlignment.MiddleLeft));
            layout.Controls.Add(warning, 0, 6);

            // BuildUploadQueueSummary shows fixed text, so its ticks do not reflect the real
            // title, description or image state.
            layout.Controls.Add(BuildUploadQueueSummary(), 0, 7);

            var saveRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel };
            saveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
            saveRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F));
            // This button is added with no Click handler, so clicking it does nothing.
            var secondaryButton = NewButton("导出到本地", false);
            secondaryButton.Margin = new Padding(0, 7, 6, 0);
            saveRow.Controls.Add(secondaryButton, 0, 0);
            var primaryButton = NewButton("确认并加入上传队列", true);
            primaryButton.Margin = new Padding(6, 7, 0, 0);
            // Sets the status text and shows a notice. Nothing in this handler enqueues data; the
            // final publish is confirmed by a person in the signed-in page.
            primaryButton.Click += delegate
            {
                pageStatusLabel.Text = "4/4 发布准备 · 已加入半自动上传队列";
                InlineWorkspaceFeedback.Notice(this, "名称、描述和6张图片已加入上传队列。\r\n请在已登录的千川页面完成最终确认。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            saveRow.Controls.Add(primaryButton, 1, 0);
            layout.Controls.Add(saveRow, 0, 9);
            return layout;
        }
#endif

        /// <summary>
        /// Builds the page-edit tab. The title, size, colour and "12/30" counter are fixed starting
        /// text; the counter does not follow edits to the title box.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildPageEditTab()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 9,
                BackColor = AppTheme.Panel,
                Padding = new Padding(2, 6, 2, 2)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            // The last row fills the remaining height, and the save button is docked to its
            // bottom.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            layout.Controls.Add(NewLabel("标题文案", 8.7F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            var titleLine = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.PanelAlt, Margin = new Padding(0, 3, 0, 3), Padding = new Padding(10, 5, 8, 5) };
            titleLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            titleLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54F));
            titleLine.Controls.Add(NewTextBox("高颜值吸管杯，通勤随手带", false), 0, 0);
            titleLine.Controls.Add(NewLabel("12/30", 7.0F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleRight), 1, 0);
            layout.Controls.Add(titleLine, 0, 1);

            layout.Controls.Add(NewLabel("字体大小", 8.7F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 2);
            layout.Controls.Add(CreateSelectorBox("42px"), 0, 3);
            layout.Controls.Add(NewLabel("文字颜色", 8.7F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 4);
            layout.Controls.Add(CreateSelectorBox("■  #1F3B2E"), 0, 5);
            layout.Controls.Add(NewLabel("对齐方式", 8.7F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 6);
            var align = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // Three equal columns, one per alignment button. The values add up to about 100%.
            for (var i = 0; i < 3; i++) align.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            var alignText = new[] { "☰ 左对齐", "☷ 居中", "☰ 右对齐" };
            for (var i = 0; i < alignText.Length; i++)
            {
                var button = NewButton(alignText[i], false);
                // The outer buttons drop their outer margin so the row lines up flush with the
                // fields above it.
                button.Margin = new Padding(i == 0 ? 0 : 3, 3, i == 2 ? 0 : 3, 3);
                // The centre button is drawn as selected. The buttons have no Click handlers, so
                // the highlight never moves.
                if (i == 1)
                {
                    button.ForeColor = AppTheme.Primary;
                    button.BorderColor = AppTheme.Primary;
                }
                align.Controls.Add(button, i, 0);
            }
            layout.Controls.Add(align, 0, 7);
            var pageSave = NewButton("保存本页", true);
            pageSave.Height = 46;
            pageSave.Dock = DockStyle.Bottom;
            pageSave.Margin = new Padding(0, 0, 0, 12);
            // Only changes the status text to a fixed page-01 message; no page data is written
            // here.
            pageSave.Click += delegate { pageStatusLabel.Text = "第01页修改已保存。"; };
            layout.Controls.Add(pageSave, 0, 8);
            return layout;
        }
#endif

        /// <summary>
        /// Builds the upload-settings tab from fixed labels and selector boxes that show a single
        /// preset choice each.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildUploadSettingsTab()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = AppTheme.Panel, Padding = new Padding(2, 6, 2, 2) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 118F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.Controls.Add(NewLabel("投放账号", 8.7F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            layout.Controls.Add(CreateSelectorBox("千川店铺01"), 0, 1);
            layout.Controls.Add(NewLabel("上传方式", 8.7F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 2);
            layout.Controls.Add(CreateSelectorBox("半自动上传 · 最终发布前人工确认"), 0, 3);
            layout.Controls.Add(NewLabel("AI 图文名称与作品描述已生成并保存。\r\n系统负责填写名称、描述和6张图片，最终提交由用户在已登录页面确认。", 8.1F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 4);
            return layout;
        }
#endif

        /// <summary>
        /// Builds the queue card with fixed account and status text. Only the add button has a
        /// handler, and it only changes the status text.
        /// </summary>
        private Control BuildPublishQueuePanel()
        {
            var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), Padding = new Padding(12, 8, 12, 10), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = 7, Shadow = false };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            layout.Controls.Add(NewLabel("上传队列", 10.1F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            layout.Controls.Add(NewLabel("6张素材 · 待上传", 7.7F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 1);
            var summary = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.PanelAlt, Margin = new Padding(0, 3, 0, 5), Padding = new Padding(10, 4, 10, 4) };
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            summary.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            summary.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            summary.Controls.Add(NewLabel("投放账号", 7.4F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            summary.Controls.Add(NewLabel("千川店铺01", 7.7F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleRight), 1, 0);
            summary.Controls.Add(NewLabel("状态", 7.4F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 1);
            summary.Controls.Add(NewLabel("等待确认", 7.7F, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleRight), 1, 1);
            layout.Controls.Add(summary, 0, 2);
            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            var exportButton = NewButton("导出到本地", false);
            exportButton.Margin = new Padding(0, 4, 5, 0);
            var addButton = NewButton("加入上传队列", true);
            addButton.Margin = new Padding(5, 4, 0, 0);
            addButton.Click += delegate { pageStatusLabel.Text = "4/4 发布准备 · 已加入半自动上传队列"; };
            actions.Controls.Add(exportButton, 0, 0);
            actions.Controls.Add(addButton, 1, 0);
            layout.Controls.Add(actions, 0, 3);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Builds the queue summary used in the release tab. Every line is fixed text.
        /// </summary>
        private Control BuildUploadQueueSummary()
        {
            var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6), Padding = new Padding(12, 8, 12, 8), BackColor = AppTheme.PanelAlt, BorderColor = AppTheme.Line, Radius = 7, Shadow = false };
            // BackColor is copied from the card so the table blends into the card's fill.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = card.BackColor };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.Controls.Add(NewLabel("上传队列", 9.2F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            layout.Controls.Add(NewLabel("千川店铺01", 7.8F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleRight), 1, 0);
            layout.Controls.Add(NewLabel("6张图片 · 待上传", 8.0F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 1);
            // GetControlFromPosition only finds the label because it was added at this cell on the
            // line before, so the span call must stay after the Add.
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 1), 2);
            layout.Controls.Add(NewLabel("✓ 名称已填写\u3000\u3000✓ 描述已填写\u3000\u3000✓ 图片校验通过", 7.6F, FontStyle.Bold, AppTheme.Success, ContentAlignment.MiddleLeft), 0, 2);
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 2), 2);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Refreshes both counters. The null checks allow it to run before either tab control has
        /// been created.
        /// </summary>
        private void UpdateWorkCounters()
        {
            if (workTitleCountLabel != null && workTitleBox != null)
            {
                workTitleCountLabel.Text = workTitleBox.TextLength + "/50";
            }
            if (workDescriptionCountLabel != null && workDescriptionBox != null)
            {
                workDescriptionCountLabel.Text = workDescriptionBox.TextLength + "/1000";
            }
        }

        /// <summary>
        /// Builds a fixed poster preview. The 30/40/30 columns keep the poster in the centre column
        /// at 40% of the width.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control CreatePosterCanvas()
        {
            var wrapper = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.FromArgb(243, 246, 251), Padding = new Padding(16, 8, 16, 8) };
            wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            var surface = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(12, 12, 12, 12), BackColor = Color.FromArgb(247, 249, 241), BorderColor = Color.FromArgb(208, 220, 196), Radius = 4, Shadow = true };
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = surface.BackColor };
            // Fixed heights for the headline, subtitle and footer; the product picture takes
            // whatever height is left.
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 92F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            grid.Controls.Add(NewLabel("高颜值吸管杯\r\n通勤随手带", 19.5F, FontStyle.Bold, Color.FromArgb(31, 59, 46), ContentAlignment.MiddleCenter), 0, 0);
            grid.Controls.Add(NewLabel("清新花朵 · 随行好心情", 8.4F, FontStyle.Bold, Color.FromArgb(112, 128, 86), ContentAlignment.MiddleCenter), 0, 1);
            grid.Controls.Add(CreateProductPicture(), 0, 2);
            var footer = NewLabel("颜值与实力并存，通勤路上的小确幸", 8.0F, FontStyle.Bold, Color.White, ContentAlignment.MiddleCenter);
            footer.BackColor = Color.FromArgb(133, 157, 105);
            grid.Controls.Add(footer, 0, 3);
            surface.Controls.Add(grid);
            wrapper.Controls.Add(surface, 1, 0);
            return wrapper;
        }
#endif
    }
}
