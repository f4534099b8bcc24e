using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto {
    internal sealed partial class DouyinAiGraphicCleanForm : Form {
        // V1 版本的上传确认右侧预览：不使用绿色步骤图，不显示“上传完成/待发布”状态。
        // 下半部分保持为“登录页 → 填写图文 → 用户检查 → 最终发布”的中性说明流程，
        // 用户仍需手动点击最终发布。
#if false // uncalled variant (another layout/object model)
        private Control BuildV1UploadConfirmationCard() {
            // Eight rows, top to bottom: title, shop, product, upload position, title input, page
            // strip, stepper and reminder. Only the stepper row (index 6) is percent-sized, so it
            // absorbs any extra height. All fixed sizes go through S() and SP() so they scale
            // together.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, BackColor = AppTheme.Panel, Padding = SP(12f, 8f, 12f, 10f), Margin = Padding.Empty };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44f)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(70f)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(105f)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(62f)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(76f)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(150f)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(66f)));

            root.Controls.Add(NewLabel("上传确认", 11.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            root.Controls.Add(CreatePlanSelectorField("目标店铺", "千川生活馆"), 0, 1);

            TableLayoutPanel productRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            productRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(92f)));
            productRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            productRow.Controls.Add(CreatePlanProductPicture(), 0, 0);
            productRow.Controls.Add(NewLabel("花朵杯玻璃水杯带吸管伴手礼杯\r\nID:1000000000000000111", 8.5f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            root.Controls.Add(productRow, 0, 2);

            root.Controls.Add(NewLabel("上传位置\u3000\u3000◉ 抖音图文\u3000\u3000○ 千川素材", 8.5f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 3);
            root.Controls.Add(CreateTargetInput("图文标题", "花朵吸管玻璃水杯，清新可爱伴手礼"), 0, 4);

            TableLayoutPanel pageStrip = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            pageStrip.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28f)));
            pageStrip.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // Three equal columns of 33.33% for the three page thumbnails. The label on row 0
            // spans all three.
            for (int i = 0; i < 3; i++) pageStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            Label sequence = NewLabel("页面顺序（可拖拽调整）", 8.6f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            pageStrip.Controls.Add(sequence, 0, 0);
            pageStrip.SetColumnSpan(sequence, 3);
            for (int i = 0; i < 3; i++) {
                CardPanel thumb = new CardPanel { Dock = DockStyle.Fill, Margin = SP(3f, 3f, 3f, 0f), Padding = SP(5f, 4f, 5f, 4f), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = S(6f), Shadow = false };
                TableLayoutPanel thumbInner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
                thumbInner.RowStyles.Add(new RowStyle(SizeType.Absolute, S(24f)));
                thumbInner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                thumbInner.Controls.Add(NewLabel((i+1) + "\u3000第" + (i+1) + "页", 7.5f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleLeft), 0, 0);
                // Uses the portrait image when one is set, otherwise the sample product image. All
                // three thumbnails show the same picture.
                thumbInner.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = productPortraitImage ?? sampleProductImage, BackColor = Color.FromArgb(253,244,247) }, 0, 1);
                thumb.Controls.Add(thumbInner);
                pageStrip.Controls.Add(thumb, i, 1);
            }
            root.Controls.Add(pageStrip, 0, 5);

            TableLayoutPanel stepper = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            for (int i = 0; i < 4; i++) stepper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            string[] plainSteps = new string[] { "1\r\n打开登录页", "2\r\n填写图文", "3\r\n用户检查", "4\r\n最终发布" };
            // Only step 4, the final publish, is drawn in the primary colour. It marks the step
            // the user must perform, because the system never clicks it.
            for (int i = 0; i < 4; i++) stepper.Controls.Add(NewLabel(plainSteps[i], 8.0f, FontStyle.Bold, i == 3 ? AppTheme.Primary : AppTheme.Text, ContentAlignment.MiddleCenter), i, 0);
            root.Controls.Add(stepper, 0, 6);

            CardPanel reminder = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0f, 6f, 0f, 0f), Padding = SP(8f, 6f, 8f, 6f), BackColor = Color.FromArgb(246,250,255), BorderColor = Color.FromArgb(185,211,251), Radius = S(6f), Shadow = false };
            // This reminder, together with the neutral stepper, keeps the card from showing any
            // "uploaded" or "pending publish" state.
            reminder.Controls.Add(NewLabel("ⓘ 系统不会自动点击最终发布，请由用户确认。", 8.0f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleLeft));
            root.Controls.Add(reminder, 0, 7);
            return WrapTargetCard(root);
        }
#endif

        // V3 生成中：不使用绿色主题，保留蓝色进度条、蓝色按钮和淡雅背景。
#if false // uncalled variant (another layout/object model)
        private Control BuildGenerationStage() {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Bg, Margin = Padding.Empty };
            // A fixed 142-pixel progress band on top, with the content row taking the remaining
            // height. Unlike the V1 card, these sizes are not passed through S().
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 142f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(BuildProgressCard(), 0, 0);

            TableLayoutPanel content = TwoColumns(68f, 32f);
            // The top margin separates the gallery from the progress card without changing the 142
            // row.
            content.Margin = new Padding(0, 8, 0, 0);
            content.Controls.Add(BuildGenerationGallery(), 0, 0);
            content.Controls.Add(BuildQuickReviewCard(), 1, 0);
            root.Controls.Add(content, 0, 1);
            return root;
        }
#endif

        private Control BuildProgressCard() {
            CardPanel card = NewCardPanel();
            card.Margin = Padding.Empty;
            card.Padding = new Padding(22, 14, 22, 14);
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 94f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154f));

            CardPanel iconCard = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(4, 6, 14, 6), Padding = new Padding(10), BackColor = Color.FromArgb(239, 245, 255), BorderColor = Color.FromArgb(220, 232, 252), Radius = 40, Shadow = false };
            CardPanel icon = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(6), Padding = Padding.Empty, BackColor = AppTheme.Primary, BorderColor = AppTheme.Primary, Radius = 28, Shadow = false };
            icon.Controls.Add(NewLabel("▣", 15.5f, FontStyle.Bold, Color.White, ContentAlignment.MiddleCenter));
            iconCard.Controls.Add(icon);
            row.Controls.Add(iconCard, 0, 0);

            TableLayoutPanel center = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            center.RowStyles.Add(new RowStyle(SizeType.Percent, 38f));
            center.RowStyles.Add(new RowStyle(SizeType.Percent, 32f));
            center.RowStyles.Add(new RowStyle(SizeType.Percent, 30f));
            center.Controls.Add(NewLabel("正在生成 6 页图文", 13.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            TableLayoutPanel progressRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            progressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            progressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64f));
            // The fixed 83 matches the "83%" label and "5/6 已完成" below it, since 5 ÷ 6 ≈ 83%. Keep
            // these three values in step.
            BlueProgressTrack progress = new BlueProgressTrack { Dock = DockStyle.Fill, Value = 83, Margin = new Padding(0, 12, 10, 10), BackColor = AppTheme.Panel };
            progressRow.Controls.Add(progress, 0, 0);
            progressRow.Controls.Add(NewLabel("83%", 9.5f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleLeft), 1, 0);
            center.Controls.Add(progressRow, 0, 1);
            center.Controls.Add(NewLabel("●  5/6 已完成\u3000\u3000\u3000◷  耗时 01:36", 8.2f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 2);
            row.Controls.Add(center, 1, 0);

            RoundedButton hide = NewButton("▢  后台运行", false);
            hide.Margin = new Padding(10, 34, 0, 34);
            row.Controls.Add(hide, 2, 0);
            card.Controls.Add(row);
            return card;
        }

#if false // uncalled variant (another layout/object model)
        private Control BuildGenerationGallery() {
            CardPanel card = NewCardPanel();
            card.Margin = Padding.Empty;
            card.Padding = Padding.Empty;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(NewLabel("生成结果", 11f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            // The header label is padded after it is added, by fetching it back from cell (0, 0).
            root.GetControlFromPosition(0,0).Padding = new Padding(18, 0, 0, 0);
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, BackColor = AppTheme.Panel, Padding = new Padding(12,0,12,12), Margin = Padding.Empty };
            for (int i = 0; i < 3; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            for (int i = 0; i < 2; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            string[] captions = new string[] { "花朵杯\r\n浪漫绽放每一刻", "真实花朵\r\n遇见自然之美", "耐高温玻璃\r\n冷热皆宜", "贴心设计\r\n细节更懂你", "随行好物\r\n办公通勤都适宜", "美好生活\r\n从一杯花茶开始" };
            for (int i = 0; i < 6; i++) {
                // Places six tiles three per row: tile i goes to column i % 3, row i / 3, so tile
                // 4 (i = 3) lands at (0, 1). The last argument is true for the first five tiles
                // only, which matches the 5/6 completed shown in the progress card.
                grid.Controls.Add(CreateGenerationTile(i + 1, captions[i], i < 5), i % 3, i / 3);
            }
            root.Controls.Add(grid, 0, 1);
            card.Controls.Add(root);
            return card;
        }
#endif

#if false // uncalled variant (another layout/object model)
        private Control BuildQuickReviewCard() {
            CardPanel card = NewCardPanel();
            card.Margin = new Padding(8, 0, 0, 0);
            card.Padding = Padding.Empty;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, BackColor = AppTheme.Panel, Padding = new Padding(16, 0, 16, 14) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            // A zero-height eighth row. Rows 0 to 6 hold content, so this row leaves nothing to
            // stretch below the actions.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
            root.Controls.Add(NewLabel("快速审核", 11f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            root.Controls.Add(NewLabel("当前审核：第 01 页", 8.7f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 1);
            Control cur = CreateGenerationTile(1, "花朵杯\r\n浪漫绽放每一刻", true);
            cur.Margin = new Padding(44, 2, 44, 8);
            root.Controls.Add(cur, 0, 2);
            root.Controls.Add(CreateCheckRow("商品一致", "商品主体、颜色、款式与来源商品一致"), 0, 3);
            root.Controls.Add(CreateCheckRow("文字安全", "文案合规，无违禁词或敏感信息"), 0, 4);
            root.Controls.Add(CreateCheckRow("画面清晰", "画面清晰美观，无模糊或变形"), 0, 5);
            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            RoundedButton regen = NewButton("重新生成本页", false);
            regen.Margin = new Padding(0, 4, 5, 4);
            RoundedButton open = NewButton("打开精修", false);
            open.Margin = new Padding(5, 4, 0, 4);
            // Moves to the publish stage and then selects page settings. The order matters because
            // ShowStage(2) is expected to supply the tab host that ShowPublishTab needs. If the
            // host does not exist yet, the tab call simply returns.
            open.Click += delegate {
                ShowStage(2);
                ShowPublishTab(0);
            };
            actions.Controls.Add(regen, 0, 0);
            actions.Controls.Add(open, 1, 0);
            root.Controls.Add(actions, 0, 6);
            card.Controls.Add(root);
            return card;
        }
#endif

        // V3 发布准备：页面编辑 / 上传设置卡片化。
#if false // uncalled variant (another layout/object model)
        private Control BuildPublishStage() {
            TableLayoutPanel root = TwoColumns(68f, 32f);
            root.Controls.Add(BuildMaterialPreviewCard(), 0, 0);
            root.Controls.Add(BuildPublishSideCard(), 1, 0);
            return root;
        }
#endif

#if false // uncalled variant (another layout/object model)
        private Control BuildMaterialPreviewCard() {
            CardPanel card = NewCardPanel();
            card.Margin = Padding.Empty;
            card.Padding = Padding.Empty;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = AppTheme.Panel, Padding = new Padding(14, 0, 14, 10), Margin = Padding.Empty };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 126f));

            TableLayoutPanel headerText = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            headerText.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
            headerText.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
            headerText.Controls.Add(NewLabel("素材预览", 11f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            headerText.Controls.Add(NewLabel("选择页面后可进行轻量精修", 7.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            root.Controls.Add(headerText, 0, 0);

            // Seven columns: five fixed tool slots, a percent spacer that absorbs extra width, and
            // a fixed page label at the right. Column 5 is left empty on purpose.
            TableLayoutPanel toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72f));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72f));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72f));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84f));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84f));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
            toolbar.Controls.Add(NewToolbarLabel("T  文字"), 0, 0);
            toolbar.Controls.Add(NewToolbarLabel("▧  图片"), 1, 0);
            toolbar.Controls.Add(NewToolbarLabel("▨  背景"), 2, 0);
            toolbar.Controls.Add(NewToolbarLabel("↶  撤销"), 3, 0);
            toolbar.Controls.Add(NewToolbarLabel("↷  重做"), 4, 0);
            toolbar.Controls.Add(NewLabel("第 01 页", 8.0f, FontStyle.Bold, AppTheme.Muted, ContentAlignment.MiddleRight), 6, 0);
            root.Controls.Add(toolbar, 0, 1);
            root.Controls.Add(CreatePosterCanvas(), 0, 2);
            root.Controls.Add(CreateThumbnailStrip(), 0, 3);
            card.Controls.Add(root);
            return card;
        }
#endif

#if false // uncalled variant (another layout/object model)
        private Control BuildPublishSideCard() {
            // The button list is filled again on every build. Clearing it first keeps
            // ShowPublishTab from styling buttons left over from an earlier build, and keeps list
            // index i matched to tab i.
            publishTabButtons.Clear();
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Padding = new Padding(14, 4, 14, 14) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The queue panel keeps a fixed 214 height at the bottom, and the tab host in row 1
            // takes the remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 214f));

            TableLayoutPanel tabs = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            for (int i = 0; i < 2; i++) tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            string[] names = new string[] { "页面设置", "上传设置" };
            for (int i = 0; i < names.Length; i++) {
                // Copy the loop variable so that each click handler keeps its own tab index.
                int index = i;
                RoundedButton tab = NewButton(names[i], false);
                tab.Margin = new Padding(2, 2, 2, 6);
                tab.Click += delegate { ShowPublishTab(index); };
                publishTabButtons.Add(tab);
                tabs.Controls.Add(tab, i, 0);
            }
            root.Controls.Add(tabs, 0, 0);

            publishTabHost = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            root.Controls.Add(publishTabHost, 0, 1);
            root.Controls.Add(BuildPublishQueuePanel(), 0, 2);

            CardPanel card = NewCardPanel();
            card.Margin = new Padding(8, 0, 0, 0);
            card.Padding = Padding.Empty;
            card.Controls.Add(root);
            // Set to 0 straight away so the field is already valid before the deferred
            // ShowPublishTab(0) runs.
            currentPublishTab = 0;
            // Deferred to the message loop so the tab content is built only after this card has
            // been returned and attached. The IsDisposed check drops the call if the form closed
            // first.
            BeginInvoke(new Action(delegate { if (!IsDisposed) ShowPublishTab(0); }));
            return card;
        }
#endif

#if false // uncalled variant (another layout/object model)
        private void ShowPublishTab(int index) {
            // Guard for calls before BuildPublishSideCard has created the host, or after it was
            // disposed. The quick review's open button can call this at any time, so it may arrive
            // here early.
            if (publishTabHost == null || publishTabHost.IsDisposed) return;
            // Clamp to the two tabs: 0 is page settings and 1 is upload settings. For example, -3
            // becomes 0 and 5 becomes 1, so any index passed in selects an existing tab.
            currentPublishTab = Math.Max(0, Math.Min(1, index));
            // Take a copy of the children first. Controls.Clear only detaches them, so each old
            // tab body is disposed afterwards to release its handles, and every switch builds
            // fresh content.
            List<Control> old = publishTabHost.Controls.Cast<Control>().ToList();
            publishTabHost.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            Control content = currentPublishTab == 0 ? BuildPageEditTab() : BuildUploadSettingsTab();
            content.Dock = DockStyle.Fill;
            publishTabHost.Controls.Add(content);
            // Restyle every tab button on each call so that exactly one shows the active colours.
            // StyleButton resets the base look before the active or idle colours are applied over
            // it.
            for (int i = 0; i < publishTabButtons.Count; i++) {
                bool active = i == currentPublishTab;
                AppTheme.StyleButton(publishTabButtons[i], false);
                publishTabButtons[i].BackColor = active ? AppTheme.PanelSoft : AppTheme.Panel;
                publishTabButtons[i].ForeColor = active ? AppTheme.Primary : AppTheme.Muted;
                publishTabButtons[i].BorderColor = active ? Color.FromArgb(151,187,251) : AppTheme.Line;
            }
        }
#endif
    }
}
