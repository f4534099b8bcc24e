/*
 * Builds one window that walks a user through nine steps of producing a product's image-and-text
 * post, from product import to an upload queue, using nested TableLayoutPanel and FlowLayoutPanel
 * grids filled with hard-coded text. The constructor builds a fixed four-row shell once: a header,
 * a step bar, a content host and a bottom bar. ShowPage is the only path that changes the content.
 * It clamps the index, disposes the old page and asks BuildPage for a newly built one, then
 * restyles the step buttons, the previous and next buttons and the status label. Because each
 * visit rebuilds its page, nothing typed into a page's fields survives navigation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>
    /// A-set composite visual shell for the Douyin AI graphic generation workflow.
    /// This form intentionally uses predefined sample content only.
    /// </summary>
    internal sealed class DouyinAiGraphicForm : Form
    {
        /// <summary>
        /// Titles of the nine steps, in order. The array length sets the step bar's column count,
        /// the number of step buttons, the clamp in ShowPage and the last-step test on the next
        /// button. Positions here must match the cases in BuildPage. Index 8 is reached through its
        /// default branch, so any extra title added without a new case would also open the upload
        /// queue page.
        /// </summary>
        private static readonly string[] PageTitles = new[]
        {
            "商品导入", "商品资料确认", "AI商品理解", "营销策略", "图文结构编排",
            "生成进度", "生成结果审核", "单页图文编辑器", "半自动上传队列"
        };

        /// <summary>
        /// Master copy of the product picture, loaded once before the UI is built and null when no
        /// file was found or loading failed. Controls never receive this instance directly.
        /// CreateProductPicture hands each picture box its own Bitmap copy, so this object is owned
        /// only by the form and freed in Dispose.
        /// </summary>
        private readonly Image sampleProductImage;
        /// <summary>
        /// Step buttons in page order, filled once by BuildStepNavigation. ShowPage restyles them
        /// by position, so item i must be the button for page i.
        /// </summary>
        private readonly List<RoundedButton> stepButtons = new List<RoundedButton>();
        /// <summary>
        /// Holds the current page and nothing else; it stays null until BuildUi creates it, which
        /// ShowPage checks before doing any work.
        /// </summary>
        private Panel contentHost;
        private Label pageStatusLabel;
        private RoundedButton previousButton;
        private RoundedButton nextButton;
        private TextBox productLinkBox;
        /// <summary>
        /// Index of the page on screen. ShowPage always keeps it between 0 and PageTitles.Length -
        /// 1, and the previous and next handlers compute their targets from it.
        /// </summary>
        private int currentPageIndex;

        /// <summary>
        /// The order of these steps matters. The image must exist before any page builder reads
        /// sampleProductImage. ShowPage(0) needs contentHost, the step buttons, pageStatusLabel and
        /// the previous and next buttons, all of which BuildUi creates.
        /// </summary>
        public DouyinAiGraphicForm()
        {
            // Automatic scaling is turned off, so the many absolute pixel sizes below (row
            // heights, card widths, column widths) are used exactly as written rather than being
            // scaled for font or DPI.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = AppTheme.Bg;
            ForeColor = AppTheme.Text;
            Font = AppTheme.Font(9.2F, FontStyle.Regular);
            sampleProductImage = LoadSampleProductImage();
            BuildUi();
            ShowPage(0);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the master image needs explicit disposal. Child controls are disposed by
            // base.Dispose through the control tree, and each picture box frees its own Bitmap
            // copy in its Disposed handler.
            if (disposing && sampleProductImage != null) sampleProductImage.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed shell of four rows: a 92-pixel header, a 68-pixel step bar, the content
        /// host taking all remaining height and a 68-pixel bottom bar. With 14 pixels of padding
        /// above and below, a client area 768 pixels high leaves about 768 - 28 - 92 - 68 - 68 =
        /// 512 pixels for the content row.
        /// </summary>
        private void BuildUi()
        {
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.BackColor = AppTheme.Bg;
            root.ColumnCount = 1;
            root.RowCount = 4;
            root.Padding = new Padding(18, 14, 18, 14);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
            Controls.Add(root);

            root.Controls.Add(BuildHeader(), 0, 0);
            root.Controls.Add(BuildStepNavigation(), 0, 1);

            // The content host is a plain Panel rather than a direct page cell, so ShowPage can
            // clear and refill it without touching the root grid; each page is docked to fill it.
            contentHost = new Panel();
            contentHost.Dock = DockStyle.Fill;
            contentHost.Margin = new Padding(0, 8, 0, 8);
            contentHost.BackColor = AppTheme.Bg;
            root.Controls.Add(contentHost, 0, 2);

            root.Controls.Add(BuildBottomBar(), 0, 3);
        }

        /// <summary>
        /// Five-column header: the title block at a fixed 290 pixels, the link box taking whatever
        /// width is left, then three fixed-width buttons of 126, 126 and 150 pixels. On a grid 1200
        /// pixels wide the link box gets 1200 - 290 - 126 - 126 - 150 = 508 pixels.
        /// </summary>
        private Control BuildHeader()
        {
            CardPanel card = NewCardPanel();
            card.Margin = new Padding(0);
            card.Padding = new Padding(18, 10, 18, 10);

            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.BackColor = AppTheme.Panel;
            grid.ColumnCount = 5;
            grid.RowCount = 1;
            grid.Margin = Padding.Empty;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            card.Controls.Add(grid);

            TableLayoutPanel titleBox = new TableLayoutPanel();
            titleBox.Dock = DockStyle.Fill;
            titleBox.RowCount = 2;
            titleBox.ColumnCount = 1;
            titleBox.BackColor = AppTheme.Panel;
            titleBox.Margin = Padding.Empty;
            titleBox.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            titleBox.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The upper row is 40 pixels and bottom-aligned while the subtitle row takes the rest
            // and is top-aligned, so the two lines of text sit close together near the middle of
            // the header.
            titleBox.Controls.Add(NewLabel("抖音AI图文", 16.5F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            titleBox.Controls.Add(NewLabel("商品理解、营销策略、图文生产与上传闭环", 8.6F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            grid.Controls.Add(titleBox, 0, 0);

            CardPanel linkBox = new CardPanel();
            linkBox.Dock = DockStyle.Fill;
            linkBox.Margin = new Padding(10, 10, 10, 10);
            linkBox.Padding = new Padding(12, 8, 12, 7);
            linkBox.BackColor = AppTheme.PanelAlt;
            linkBox.BorderColor = AppTheme.Line;
            linkBox.Radius = 9;
            linkBox.Shadow = false;
            // The text box has no border of its own and uses the card's background, so the rounded
            // CardPanel around it supplies the visible frame.
            productLinkBox = new TextBox();
            productLinkBox.Dock = DockStyle.Fill;
            productLinkBox.BorderStyle = BorderStyle.None;
            productLinkBox.BackColor = linkBox.BackColor;
            productLinkBox.ForeColor = AppTheme.Muted;
            productLinkBox.Font = AppTheme.Font(9F, FontStyle.Regular);
            // The box starts with hint text in the muted colour. The Enter handler clears it only
            // when the text equals the hint exactly, so anything the user typed is kept. The Leave
            // handler puts the hint back when the box is empty or whitespace only, which also
            // drops a whitespace-only entry.
            productLinkBox.Text = "粘贴抖音商品链接或商品ID";
            productLinkBox.Enter += delegate { if (productLinkBox.Text == "粘贴抖音商品链接或商品ID") { productLinkBox.Clear(); productLinkBox.ForeColor = AppTheme.Text; } };
            productLinkBox.Leave += delegate { if (string.IsNullOrWhiteSpace(productLinkBox.Text)) { productLinkBox.Text = "粘贴抖音商品链接或商品ID"; productLinkBox.ForeColor = AppTheme.Muted; } };
            linkBox.Controls.Add(productLinkBox);
            grid.Controls.Add(linkBox, 1, 0);

            RoundedButton loadButton = NewButton("读取商品", true);
            loadButton.Margin = new Padding(6, 10, 0, 10);
            // The handler sets the status text and then moves to the product confirmation step
            // (index 1) through ShowPage. It does not read the link box.
            loadButton.Click += delegate
            {
                pageStatusLabel.Text = "已读取商品资料，请确认价格、规格与主图。";
                ShowPage(1);
            };
            grid.Controls.Add(loadButton, 2, 0);

            RoundedButton syncButton = NewButton("同步商品", false);
            syncButton.Margin = new Padding(6, 10, 0, 10);
            // Only changes the status label. The product list is built again only when a page that
            // shows it is rebuilt.
            syncButton.Click += delegate { pageStatusLabel.Text = "商品列表已刷新（当前为UI演示数据）。"; };
            grid.Controls.Add(syncButton, 3, 0);

            RoundedButton outputButton = NewButton("打开输出目录", false);
            outputButton.Margin = new Padding(6, 10, 0, 10);
            // Looks for the jobs folder under the root picked by ResolveSoftwareRoot. If the
            // folder exists it is opened through the shell, which on Windows shows it in Explorer.
            // Otherwise an inline notice says the output folder has not been created yet.
            outputButton.Click += delegate
            {
                string path = Path.Combine(ResolveSoftwareRoot(), "qianchuan-material-mvp", "jobs");
                if (Directory.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                else InlineWorkspaceFeedback.Notice(this, "输出目录尚未创建。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            };
            grid.Controls.Add(outputButton, 4, 0);

            return card;
        }

        /// <summary>
        /// One equal-width column per title: with nine titles each column gets 100 / 9 ≈ 11.1
        /// percent. Each caption is the one-based step number padded to two digits, a space and the
        /// title, so index 0 becomes "01 " followed by the first title.
        /// </summary>
        private Control BuildStepNavigation()
        {
            CardPanel card = NewCardPanel();
            card.Margin = new Padding(0, 8, 0, 0);
            card.Padding = new Padding(8, 7, 8, 7);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = PageTitles.Length;
            layout.RowCount = 1;
            layout.BackColor = AppTheme.Panel;
            layout.Margin = Padding.Empty;
            for (int index = 0; index < PageTitles.Length; index++)
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / PageTitles.Length));

            for (int index = 0; index < PageTitles.Length; index++)
            {
                // The loop index is copied into a new local on each pass so every click handler
                // keeps its own page number. A for-loop variable is shared by all iterations, so
                // capturing it directly would make every button see the final value,
                // PageTitles.Length.
                int captured = index;
                RoundedButton button = NewButton((index + 1).ToString("00") + " " + PageTitles[index], false);
                button.Margin = new Padding(3);
                // This overrides the 8.8-point font NewButton sets, because nine captions have to
                // fit in about one ninth of the width each.
                button.Font = AppTheme.Font(8.1F, FontStyle.Bold);
                button.Click += delegate { ShowPage(captured); };
                stepButtons.Add(button);
                layout.Controls.Add(button, index, 0);
            }

            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Four columns: the status label stretches, then the save button (138 pixels), the
        /// previous button (138) and the next button (190). The next column is wider because
        /// ShowPage puts the following step's title into its caption.
        /// </summary>
        private Control BuildBottomBar()
        {
            CardPanel card = NewCardPanel();
            card.Margin = new Padding(0);
            card.Padding = new Padding(12, 8, 12, 8);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 4;
            layout.RowCount = 1;
            layout.BackColor = AppTheme.Panel;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));

            // This one status label is written by handlers in the header, on the pages and in this
            // bar, and ShowPage rewrites it on every page change.
            pageStatusLabel = NewLabel("界面已就绪", 8.8F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft);
            layout.Controls.Add(pageStatusLabel, 0, 0);

            RoundedButton saveButton = NewButton("保存草稿", false);
            saveButton.Margin = new Padding(4, 0, 4, 0);
            // Only changes the status text; nothing is written to disk.
            saveButton.Click += delegate { pageStatusLabel.Text = "草稿已保存（UI演示）。"; };
            layout.Controls.Add(saveButton, 1, 0);

            previousButton = NewButton("← 上一步", false);
            previousButton.Margin = new Padding(4, 0, 4, 0);
            // Math.Max keeps the target at 0 or above. ShowPage clamps the index again and
            // disables this button on the first page.
            previousButton.Click += delegate { ShowPage(Math.Max(0, currentPageIndex - 1)); };
            layout.Controls.Add(previousButton, 2, 0);

            nextButton = NewButton("下一步 →", true);
            nextButton.Margin = new Padding(4, 0, 0, 0);
            nextButton.Click += delegate
            {
                // On the last step there is no page after it. Instead of calling ShowPage, the
                // handler shows a notice that the user confirms the final semi-automatic upload on
                // a page where they are already logged in, then returns. On every other step it
                // moves forward by one.
                if (currentPageIndex >= PageTitles.Length - 1)
                {
                    InlineWorkspaceFeedback.Notice(this, "半自动上传由用户在已登录页面完成最终确认。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                ShowPage(currentPageIndex + 1);
            };
            layout.Controls.Add(nextButton, 3, 0);

            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Single entry point for changing steps. The index is clamped first: with nine titles, -1
        /// becomes 0 and 12 becomes 8. The host's contents are then replaced, and the navigation is
        /// restyled last. The early return covers calls made before BuildUi has created
        /// contentHost.
        /// </summary>
        private void ShowPage(int index)
        {
            if (contentHost == null) return;
            currentPageIndex = Math.Max(0, Math.Min(PageTitles.Length - 1, index));
            // Layout is suspended while the old page is removed and the new one is added, so the
            // host lays itself out once in ResumeLayout(true) rather than after each change. The
            // finally block makes sure layout resumes even if a page builder throws.
            contentHost.SuspendLayout();
            try
            {
                // The children are copied into a list before Clear, because Clear only detaches
                // controls without disposing them. Disposing each old page frees its controls, and
                // through the PictureBox Disposed handlers it also frees their Bitmap copies.
                // Skipping this would leave every visited page's controls alive.
                List<Control> old = contentHost.Controls.Cast<Control>().ToList();
                contentHost.Controls.Clear();
                foreach (Control control in old) control.Dispose();
                // BuildPage receives the clamped currentPageIndex, not the raw argument, so it
                // only ever sees values from 0 to 8.
                Control page = BuildPage(currentPageIndex);
                page.Dock = DockStyle.Fill;
                contentHost.Controls.Add(page);
            }
            finally
            {
                contentHost.ResumeLayout(true);
            }

            // Buttons before the current step get the completed style, the current one the active
            // style and later ones the idle style. For currentPageIndex 3, buttons 0 to 2 are
            // completed, button 3 is active and buttons 4 to 8 are idle.
            for (int item = 0; item < stepButtons.Count; item++)
            {
                bool active = item == currentPageIndex;
                ApplyStepState(stepButtons[item], active, item < currentPageIndex);
            }
            previousButton.Enabled = currentPageIndex > 0;
            // On the last step currentPageIndex + 1 would be past the end of PageTitles, so the
            // condition checks for the last index first and uses a fixed "start semi-automatic
            // upload" caption. On step 0 the caption is "下一步：" followed by PageTitles[1].
            nextButton.Text = currentPageIndex == PageTitles.Length - 1 ? "开始半自动上传" : "下一步：" + PageTitles[currentPageIndex + 1];
            // The status reads as the two-digit step number and title after "当前：", for example
            // "当前：03 " plus the third title, followed by a fixed suffix.
            pageStatusLabel.Text = "当前：" + (currentPageIndex + 1).ToString("00") + " " + PageTitles[currentPageIndex] + "　·　A套界面UI";
        }

        /// <summary>
        /// Maps a page index to its builder, and every call returns newly created controls. Index 8
        /// and any other value not listed fall to the default branch and get the upload queue page.
        /// </summary>
        private Control BuildPage(int index)
        {
            switch (index)
            {
                case 0: return BuildImportPage();
                case 1: return BuildProductConfirmPage();
                case 2: return BuildProductInsightPage();
                case 3: return BuildStrategyPage();
                case 4: return BuildStoryboardPage();
                case 5: return BuildProgressPage();
                case 6: return BuildReviewPage();
                case 7: return BuildEditorPage();
                default: return BuildUploadQueuePage();
            }
        }

        /// <summary>
        /// Three columns at 28, 46 and 26 percent. On the left is the product list. In the middle
        /// are two entry tiles and a strip of four flow steps. On the right is a column of
        /// explanation cards.
        /// </summary>
        private Control BuildImportPage()
        {
            TableLayoutPanel grid = ThreeColumns(28F, 46F, 26F);
            grid.Controls.Add(BuildProductListCard(), 0, 0);

            TableLayoutPanel middle = new TableLayoutPanel();
            middle.Dock = DockStyle.Fill;
            middle.RowCount = 3;
            middle.ColumnCount = 1;
            middle.BackColor = AppTheme.Panel;
            middle.Padding = new Padding(18);
            // The middle panel has a 58-pixel caption row, and the remaining height is split 58 to
            // 42 between the entry tiles and the flow strip.
            middle.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            middle.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
            middle.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
            middle.Controls.Add(NewLabel("选择商品来源，完成四步图文生产流程", 10F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);

            TableLayoutPanel tiles = new TableLayoutPanel();
            tiles.Dock = DockStyle.Fill;
            tiles.ColumnCount = 2;
            tiles.RowCount = 1;
            tiles.BackColor = AppTheme.Panel;
            tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            tiles.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            // The link tile moves to step 2, like the header's read button. The shop tile only
            // updates the status text.
            tiles.Controls.Add(CreateActionTile("链", "从链接或ID读取", "读取标题、主图、卖点和规格", delegate { ShowPage(1); }), 0, 0);
            tiles.Controls.Add(CreateActionTile("同", "从本店同步商品", "适合多商品连续批量生产", delegate { pageStatusLabel.Text = "本店商品已同步。"; }), 1, 0);
            middle.Controls.Add(tiles, 0, 1);

            TableLayoutPanel flow = new TableLayoutPanel();
            flow.Dock = DockStyle.Fill;
            flow.ColumnCount = 4;
            flow.RowCount = 1;
            flow.BackColor = AppTheme.PanelSoft;
            flow.Padding = new Padding(12);
            // Four equal columns of 25 percent each, one per flow step added below.
            for (int index = 0; index < 4; index++) flow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            flow.Controls.Add(CreateFlowStep("1", "确认商品", "核对商品事实"), 0, 0);
            flow.Controls.Add(CreateFlowStep("2", "营销策略", "确定人群角度"), 1, 0);
            flow.Controls.Add(CreateFlowStep("3", "图文结构", "编排页面顺序"), 2, 0);
            flow.Controls.Add(CreateFlowStep("4", "生成审核", "质检并导出"), 3, 0);
            middle.Controls.Add(flow, 0, 2);

            grid.Controls.Add(CreateSectionCard("开始生产抖音图文", "支持链接读取与本店商品同步两种入口", middle), 1, 0);

            // Info cards have fixed sizes, so the column scrolls vertically when they don't fit.
            // WrapContents false keeps them in a single column instead of wrapping into a second
            // one.
            FlowLayoutPanel info = new FlowLayoutPanel();
            info.Dock = DockStyle.Fill;
            info.FlowDirection = FlowDirection.TopDown;
            info.WrapContents = false;
            info.AutoScroll = true;
            info.BackColor = AppTheme.Panel;
            info.Padding = new Padding(16);
            info.Controls.Add(CreateInfoBlock("链接或ID读取", "适合临时商品与指定商品，一键读取页面信息。", AppTheme.Primary));
            info.Controls.Add(CreateInfoBlock("本店同步商品", "适合连续生产多个商品，商品与店铺天然关联。", AppTheme.Success));
            info.Controls.Add(CreateInfoBlock("数据安全保障", "只用于图文生产，不保存账号密码，不自动发布。", Color.FromArgb(126, 87, 194)));
            info.Controls.Add(CreateInfoBlock("最近读取", "花朵杯玻璃水杯带吸管伴手礼杯", Color.FromArgb(255, 153, 51)));
            grid.Controls.Add(CreateSectionCard("商品来源说明", "选择适合本次任务的商品入口", info), 2, 0);
            return grid;
        }

        private Control BuildProductConfirmPage()
        {
            // Confirmation page: the product list, an editable form of product facts, and a
            // preview column with the main picture, thumbnails and risk notes.
            TableLayoutPanel grid = ThreeColumns(25F, 46F, 29F);
            grid.Controls.Add(BuildProductListCard(), 0, 0);

            TableLayoutPanel form = new TableLayoutPanel();
            form.Dock = DockStyle.Fill;
            form.ColumnCount = 2;
            form.RowCount = 5;
            form.BackColor = AppTheme.Panel;
            form.Padding = new Padding(14);
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            // Four fixed rows of 102 pixels hold the fields, and a fifth percent row takes up the
            // leftover height, so the fields keep their size when the window grows.
            for (int index = 0; index < 4; index++) form.RowStyles.Add(new RowStyle(SizeType.Absolute, 102F));
            form.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            form.Controls.Add(CreateField("商品名称", "花朵杯玻璃水杯带吸管伴手礼杯", "页面读取"), 0, 0);
            // GetControlFromPosition is called right after the add, so it returns the name field
            // just placed at column 0, row 0, which is then spread across both columns. The next
            // fields start on row 1.
            form.SetColumnSpan(form.GetControlFromPosition(0, 0), 2);
            form.Controls.Add(CreateField("商品类目", "水杯 / 杯具 / 运动水壶", "页面读取"), 0, 1);
            // A badge reading "需要确认" is drawn in orange by CreateField; any other non-empty badge
            // uses the primary colour.
            form.Controls.Add(CreateField("当前价格", "¥29.90", "需要确认"), 1, 1);
            form.Controls.Add(CreateField("核心卖点", "高颜值花朵设计、吸管便携、透明杯身", "需要确认"), 0, 2);
            form.Controls.Add(CreateField("适用人群", "学生、上班族、礼品送礼人群", "需要确认"), 1, 2);
            form.Controls.Add(CreateField("材质", "高硼硅玻璃 + 食品级吸管", "页面读取"), 0, 3);
            form.Controls.Add(CreateField("规格", "容量500ml，尺寸以商品页为准", "需要确认"), 1, 3);
            grid.Controls.Add(CreateSectionCard("确认商品资料", "生成前核对关键事实，避免AI编造价格和规格", form), 1, 0);

            TableLayoutPanel preview = new TableLayoutPanel();
            preview.Dock = DockStyle.Fill;
            preview.RowCount = 3;
            preview.ColumnCount = 1;
            preview.BackColor = AppTheme.Panel;
            preview.Padding = new Padding(14);
            // Preview rows: the picture gets 58 percent of the leftover height, the thumbnail
            // strip a fixed 86 pixels and the fact notes 42 percent.
            preview.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
            preview.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            preview.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
            preview.Controls.Add(CreateProductPicture(), 0, 0);
            preview.Controls.Add(CreateThumbnailStrip(5), 0, 1);
            FlowLayoutPanel facts = new FlowLayoutPanel();
            facts.Dock = DockStyle.Fill;
            facts.FlowDirection = FlowDirection.TopDown;
            facts.WrapContents = false;
            facts.BackColor = AppTheme.PanelAlt;
            facts.Padding = new Padding(12);
            // Fact notes use NewAutoLabel because FlowLayoutPanel children need a fixed size;
            // NewLabel's Fill docking suits table cells instead.
            facts.Controls.Add(NewAutoLabel("✓ 主图清晰，商品主体完整", AppTheme.Success, true));
            facts.Controls.Add(NewAutoLabel("△ 当前优惠信息需要人工确认", Color.FromArgb(230, 139, 39), true));
            facts.Controls.Add(NewAutoLabel("△ 容量与材质应以详情页证据为准", Color.FromArgb(230, 139, 39), true));
            preview.Controls.Add(facts, 0, 2);
            grid.Controls.Add(CreateSectionCard("商品理解 / 参考图片", "主图、详情图与事实风险", preview), 2, 0);
            return grid;
        }

        private Control BuildProductInsightPage()
        {
            // Insight page: five fixed-width report cards, one marked as a warning, beside a
            // column with the product picture, a facts table and a red risk note.
            TableLayoutPanel grid = ThreeColumns(24F, 51F, 25F);
            grid.Controls.Add(BuildProductListCard(), 0, 0);

            FlowLayoutPanel reports = new FlowLayoutPanel();
            reports.Dock = DockStyle.Fill;
            reports.FlowDirection = FlowDirection.TopDown;
            reports.WrapContents = false;
            reports.AutoScroll = true;
            reports.BackColor = AppTheme.Panel;
            reports.Padding = new Padding(12);
            reports.Controls.Add(CreateInsightCard("核心卖点", "便携吸管　高颜值花朵装饰　透明杯身　伴手礼场景", "置信度 92%", false));
            reports.Controls.Add(CreateInsightCard("目标人群", "学生党　甜美风格女生　年轻职场女性　礼品购买者", "置信度 88%", false));
            reports.Controls.Add(CreateInsightCard("购买动机", "好看实用　拍照出片　送礼体面　提升生活幸福感", "置信度 86%", false));
            // Only the purchase-obstacles card passes warning true, which gives it a pink border
            // and a red title in CreateInsightCard.
            reports.Controls.Add(CreateInsightCard("购买阻力", "玻璃易碎　容量偏小　清洗吸管麻烦　价格偏高", "置信度 78%", true));
            reports.Controls.Add(CreateInsightCard("使用场景", "日常饮水　上学上班携带　办公室使用　节日伴手礼", "置信度 90%", false));
            grid.Controls.Add(CreateSectionCard("AI商品理解报告", "结构化识别卖点、人群、动机、阻力与场景", reports), 1, 0);

            TableLayoutPanel product = new TableLayoutPanel();
            product.Dock = DockStyle.Fill;
            product.RowCount = 3;
            product.ColumnCount = 1;
            product.BackColor = AppTheme.Panel;
            product.Padding = new Padding(12);
            product.RowStyles.Add(new RowStyle(SizeType.Percent, 48F));
            product.RowStyles.Add(new RowStyle(SizeType.Percent, 30F));
            product.RowStyles.Add(new RowStyle(SizeType.Percent, 22F));
            product.Controls.Add(CreateProductPicture(), 0, 0);
            // The facts table gets 30 percent of this column's height and shares it among five
            // rows of 20 percent each.
            product.Controls.Add(CreateFactsTable(), 0, 1);
            product.Controls.Add(CreateInfoBlock("风险提示", "不得虚构容量、促销、赠品和绝对化功效。", Color.FromArgb(229, 83, 83)), 0, 2);
            grid.Controls.Add(CreateSectionCard("商品事实与图片", "AI识别结果仍需用户确认", product), 2, 0);
            return grid;
        }

        private Control BuildStrategyPage()
        {
            // This page has no product list. Strategy templates sit on the left, the configuration
            // in the middle and a summary on the right, at 25, 50 and 25 percent.
            TableLayoutPanel grid = ThreeColumns(25F, 50F, 25F);
            FlowLayoutPanel styles = new FlowLayoutPanel();
            styles.Dock = DockStyle.Fill;
            styles.FlowDirection = FlowDirection.TopDown;
            styles.WrapContents = false;
            styles.AutoScroll = true;
            styles.BackColor = AppTheme.Panel;
            styles.Padding = new Padding(12);
            // Exactly one card is passed selected true. The selection is only drawn and can't be
            // changed, because the cards have no click handlers.
            styles.Controls.Add(CreateOptionCard("高点击种草", "用强钩子快速吸引点击", true));
            styles.Controls.Add(CreateOptionCard("商品卡转化", "突出卖点与价值，促进下单", false));
            styles.Controls.Add(CreateOptionCard("场景共鸣", "从真实使用场景切入", false));
            styles.Controls.Add(CreateOptionCard("福利价值", "强化优惠和购买理由", false));
            styles.Controls.Add(CreateOptionCard("细节证明", "用材质与工艺建立信任", false));
            grid.Controls.Add(CreateSectionCard("策略模板", "选择适合本次投流目标的策略", styles), 0, 0);

            TableLayoutPanel config = new TableLayoutPanel();
            config.Dock = DockStyle.Fill;
            config.RowCount = 3;
            config.ColumnCount = 1;
            config.BackColor = AppTheme.Panel;
            config.Padding = new Padding(14);
            // Configuration rows: a 102-pixel row of four settings, the allocation list filling
            // the middle, and a 136-pixel free-text requirement field at the bottom.
            config.RowStyles.Add(new RowStyle(SizeType.Absolute, 102F));
            config.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            config.RowStyles.Add(new RowStyle(SizeType.Absolute, 136F));
            TableLayoutPanel row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 4;
            row.RowCount = 1;
            row.BackColor = AppTheme.Panel;
            for (int index = 0; index < 4; index++) row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            row.Controls.Add(CreateField("投流类型", "抖音图文投流", ""), 0, 0);
            row.Controls.Add(CreateField("生成套数", "3套", ""), 1, 0);
            row.Controls.Add(CreateField("每套页数", "6页", ""), 2, 0);
            row.Controls.Add(CreateField("画面比例", "3:4竖图", ""), 3, 0);
            config.Controls.Add(row, 0, 0);
            TableLayoutPanel rules = new TableLayoutPanel();
            rules.Dock = DockStyle.Fill;
            rules.RowCount = 5;
            rules.ColumnCount = 1;
            rules.BackColor = AppTheme.PanelSoft;
            rules.Padding = new Padding(10);
            for (int index = 0; index < 5; index++) rules.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
            // The five shares are fixed numbers that add up to 20 + 20 + 25 + 20 + 15 = 100. They
            // are only shown as text, so changing one does not adjust the others.
            rules.Controls.Add(CreateAllocationRow("福利价值", "优惠、赠品与购买价值", 20), 0, 0);
            rules.Controls.Add(CreateAllocationRow("痛点解决", "直击用户顾虑并给出答案", 20), 0, 1);
            rules.Controls.Add(CreateAllocationRow("使用场景", "展示真实生活使用画面", 25), 0, 2);
            rules.Controls.Add(CreateAllocationRow("细节证明", "材质、结构与品质说明", 20), 0, 3);
            rules.Controls.Add(CreateAllocationRow("人群信任", "身份认同与服务保障", 15), 0, 4);
            config.Controls.Add(rules, 0, 1);
            config.Controls.Add(CreateField("补充要求（选填）", "保持商品外观不变，文案简洁，避免绝对化表达。", ""), 0, 2);
            grid.Controls.Add(CreateSectionCard("营销策略配置", "按营销角度分配图文变体", config), 1, 0);

            FlowLayoutPanel summary = new FlowLayoutPanel();
            summary.Dock = DockStyle.Fill;
            summary.FlowDirection = FlowDirection.TopDown;
            summary.WrapContents = false;
            summary.AutoScroll = true;
            summary.BackColor = AppTheme.Panel;
            summary.Padding = new Padding(14);
            summary.Controls.Add(CreateInfoBlock("本次策略摘要", "3套 × 6页；核心人群：年轻女性、学生、办公室人群。", AppTheme.Primary));
            summary.Controls.Add(CreateInfoBlock("核心钩子", "高颜值吸管杯，让喝水也有仪式感。", Color.FromArgb(126, 87, 194)));
            summary.Controls.Add(CreateInfoBlock("转化目标", "图文点击后进入商品卡并完成购买。", AppTheme.Success));
            summary.Controls.Add(CreateInfoBlock("合规约束", "不使用最好、第一、百分百有效等绝对化用语。", Color.FromArgb(230, 139, 39)));
            grid.Controls.Add(CreateSectionCard("策略摘要", "生成前确认策略方向", summary), 2, 0);
            return grid;
        }

        private Control BuildStoryboardPage()
        {
            // Storyboard page, with columns at 20, 60 and 20 percent: the variant list, the page
            // sequence and the settings for the current page.
            TableLayoutPanel grid = ThreeColumns(20F, 60F, 20F);
            FlowLayoutPanel variants = new FlowLayoutPanel();
            variants.Dock = DockStyle.Fill;
            variants.FlowDirection = FlowDirection.TopDown;
            variants.WrapContents = false;
            variants.AutoScroll = true;
            variants.BackColor = AppTheme.Panel;
            variants.Padding = new Padding(12);
            variants.Controls.Add(CreateOptionCard("方案A · 高颜值种草", "清新治愈风，突出颜值与氛围感", true));
            variants.Controls.Add(CreateOptionCard("方案B · 办公室场景", "职场通勤，突出便携和实用", false));
            variants.Controls.Add(CreateOptionCard("方案C · 伴手礼价值", "礼品送人，突出心意与品质", false));
            variants.Controls.Add(CreateInfoBlock("方案信息", "预计6页 · 约420字 · 生成时间约45秒", AppTheme.Primary));
            grid.Controls.Add(CreateSectionCard("图文套装方案", "选择一套后编排页面顺序", variants), 0, 0);

            // Left-to-right flow with WrapContents off and AutoScroll on keeps the six 178-pixel
            // story cards in one row that scrolls sideways. Each card with its 5-pixel margins
            // needs 188 pixels, so the row needs 6 × 188 = 1128 pixels plus padding before the
            // scroll bar goes away.
            FlowLayoutPanel pages = new FlowLayoutPanel();
            pages.Dock = DockStyle.Fill;
            pages.FlowDirection = FlowDirection.LeftToRight;
            pages.WrapContents = false;
            pages.AutoScroll = true;
            pages.BackColor = AppTheme.Panel;
            pages.Padding = new Padding(10);
            pages.Controls.Add(CreateStoryCard("01", "封面钩子", "颜值开挂！喝水都变甜了"));
            pages.Controls.Add(CreateStoryCard("02", "用户痛点", "普通水杯，喝水没动力？"));
            pages.Controls.Add(CreateStoryCard("03", "核心卖点", "高颜值花朵设计，安全好用"));
            pages.Controls.Add(CreateStoryCard("04", "细节证明", "每一处细节都很用心"));
            pages.Controls.Add(CreateStoryCard("05", "使用场景", "上班通勤，随手带着走"));
            pages.Controls.Add(CreateStoryCard("06", "行动引导", "高颜值好物，值得拥有"));
            grid.Controls.Add(CreateSectionCard("方案A · 图文结构", "拖动可调整页面顺序", pages), 1, 0);

            TableLayoutPanel inspector = new TableLayoutPanel();
            inspector.Dock = DockStyle.Fill;
            inspector.RowCount = 6;
            inspector.ColumnCount = 1;
            inspector.AutoScroll = true;
            inspector.BackColor = AppTheme.Panel;
            inspector.Padding = new Padding(12);
            // Five field rows of 90 pixels plus a 54-pixel button row come to 504 pixels before
            // padding. AutoScroll is set so the column can scroll when it is shorter than that.
            for (int index = 0; index < 5; index++) inspector.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));
            inspector.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            inspector.Controls.Add(CreateField("页面角色", "封面钩子", ""), 0, 0);
            inspector.Controls.Add(CreateField("主标题文案", "颜值开挂！喝水都变甜了", ""), 0, 1);
            inspector.Controls.Add(CreateField("副标题文案", "花朵吸管杯，陪你可爱一整天", ""), 0, 2);
            inspector.Controls.Add(CreateField("图片来源", "AI生成（推荐）", ""), 0, 3);
            inspector.Controls.Add(CreateField("版式模板", "竖版大图居中", ""), 0, 4);
            RoundedButton applyButton = NewButton("应用到所有页面", false);
            applyButton.Margin = new Padding(5);
            inspector.Controls.Add(applyButton, 0, 5);
            grid.Controls.Add(CreateSectionCard("当前页设置", "第1/6页", inspector), 2, 0);
            return grid;
        }

        private Control BuildProgressPage()
        {
            // Progress page: a task list, an overall progress bar, five step tiles, six preview
            // cards and a details column, all with fixed values.
            TableLayoutPanel grid = ThreeColumns(22F, 55F, 23F);
            FlowLayoutPanel tasks = new FlowLayoutPanel();
            tasks.Dock = DockStyle.Fill;
            tasks.FlowDirection = FlowDirection.TopDown;
            tasks.WrapContents = false;
            tasks.AutoScroll = true;
            tasks.BackColor = AppTheme.Panel;
            tasks.Padding = new Padding(12);
            tasks.Controls.Add(CreateInfoBlock("花朵杯图文任务", "3套 × 6页　·　生成中 68%", AppTheme.Primary));
            tasks.Controls.Add(CreateInfoBlock("办公室场景图", "2套 × 6页　·　等待中", AppTheme.Muted));
            tasks.Controls.Add(CreateInfoBlock("伴手礼价值图", "1套 × 6页　·　已完成", AppTheme.Success));
            grid.Controls.Add(CreateSectionCard("任务队列", "后台任务不会因切换页面而丢失", tasks), 0, 0);

            TableLayoutPanel progress = new TableLayoutPanel();
            progress.Dock = DockStyle.Fill;
            progress.RowCount = 3;
            progress.ColumnCount = 1;
            progress.BackColor = AppTheme.Panel;
            progress.Padding = new Padding(16);
            progress.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
            progress.RowStyles.Add(new RowStyle(SizeType.Absolute, 118F));
            progress.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            TableLayoutPanel progressBox = new TableLayoutPanel();
            progressBox.Dock = DockStyle.Fill;
            progressBox.RowCount = 2;
            progressBox.ColumnCount = 1;
            progressBox.BackColor = AppTheme.Panel;
            progressBox.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            progressBox.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            // The percentage is moved to the right by full-width spaces inside the same label
            // rather than by a separate right-aligned label, so where it lands depends on the
            // font's character widths.
            progressBox.Controls.Add(NewLabel("总体进度　　　　　　　　　　　　　　　　　　　　　　　　　68%", 11F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            ProgressBar bar = new ProgressBar();
            bar.Dock = DockStyle.Fill;
            // 68 lies inside the ProgressBar default range of 0 to 100. A value outside Minimum
            // and Maximum would throw ArgumentOutOfRangeException.
            bar.Value = 68;
            bar.Style = ProgressBarStyle.Continuous;
            bar.Margin = new Padding(0, 4, 0, 4);
            progressBox.Controls.Add(bar, 0, 1);
            progress.Controls.Add(progressBox, 0, 0);
            TableLayoutPanel steps = new TableLayoutPanel();
            steps.Dock = DockStyle.Fill;
            steps.ColumnCount = 5;
            steps.RowCount = 1;
            steps.BackColor = AppTheme.PanelSoft;
            steps.Padding = new Padding(8);
            for (int index = 0; index < 5; index++) steps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            steps.Controls.Add(CreateFlowStep("✓", "商品理解", "已完成"), 0, 0);
            steps.Controls.Add(CreateFlowStep("✓", "营销策略", "已完成"), 1, 0);
            steps.Controls.Add(CreateFlowStep("3", "场景图片", "生成中 8/12"), 2, 0);
            steps.Controls.Add(CreateFlowStep("4", "文字排版", "等待中"), 3, 0);
            steps.Controls.Add(CreateFlowStep("5", "质量检查", "等待中"), 4, 0);
            progress.Controls.Add(steps, 0, 1);
            // The preview grid goes in the last row, which takes whatever height is left after the
            // 72-pixel and 118-pixel rows above it.
            progress.Controls.Add(CreateGenerationPreviewGrid(), 0, 2);
            grid.Controls.Add(CreateSectionCard("正在生成图文素材", "预计剩余时间 00:02:18", progress), 1, 0);

            FlowLayoutPanel detail = new FlowLayoutPanel();
            detail.Dock = DockStyle.Fill;
            detail.FlowDirection = FlowDirection.TopDown;
            detail.WrapContents = false;
            detail.AutoScroll = true;
            detail.BackColor = AppTheme.Panel;
            detail.Padding = new Padding(12);
            detail.Controls.Add(CreateInfoBlock("任务详情", "输出：3套×6页\r\n画面比例：3:4\r\n画质：1K", AppTheme.Primary));
            detail.Controls.Add(CreateInfoBlock("费用预估", "预计消耗 216 算力，完成后以实际为准。", Color.FromArgb(126, 87, 194)));
            detail.Controls.Add(CreateInfoBlock("实时日志", "14:30 商品理解完成\r\n14:31 营销策略完成\r\n14:32 正在生成第8张图片", AppTheme.Success));
            detail.Controls.Add(CreateInfoBlock("后台运行", "关闭当前页面不会丢失任务。", Color.FromArgb(230, 139, 39)));
            grid.Controls.Add(CreateSectionCard("任务详情", "任务ID：AI20260716001", detail), 2, 0);
            return grid;
        }

        private Control BuildReviewPage()
        {
            // Review page: three variant cards on the left, a gallery of six generated pages in
            // the middle and quality-check results on the right.
            TableLayoutPanel grid = ThreeColumns(20F, 58F, 22F);
            FlowLayoutPanel schemes = new FlowLayoutPanel();
            schemes.Dock = DockStyle.Fill;
            schemes.FlowDirection = FlowDirection.TopDown;
            schemes.WrapContents = false;
            schemes.AutoScroll = true;
            schemes.BackColor = AppTheme.Panel;
            schemes.Padding = new Padding(12);
            schemes.Controls.Add(CreateOptionCard("方案A · 高颜值种草", "综合评分：95分", true));
            schemes.Controls.Add(CreateOptionCard("方案B · 场景生活风", "综合评分：88分", false));
            schemes.Controls.Add(CreateOptionCard("方案C · 礼品送礼向", "综合评分：82分", false));
            grid.Controls.Add(CreateSectionCard("图文方案（共3套）", "选择方案查看整套图文", schemes), 0, 0);

            TableLayoutPanel gallery = new TableLayoutPanel();
            gallery.Dock = DockStyle.Fill;
            gallery.ColumnCount = 3;
            gallery.RowCount = 2;
            gallery.BackColor = AppTheme.Panel;
            gallery.Padding = new Padding(8);
            for (int index = 0; index < 3; index++) gallery.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            for (int index = 0; index < 2; index++) gallery.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            string[] titles = new[] { "颜值爆表", "喝水也要仪式感", "办公桌上的小确幸", "随身带着超方便", "送礼不出错", "细节见品质" };
            // Six cards fill a 3 × 2 grid at column index % 3 and row index / 3, so index 4 lands
            // in column 1, row 1. Card numbers are index + 1, and scores count down from 96: 96,
            // 95, and so on to 91.
            for (int index = 0; index < 6; index++)
                gallery.Controls.Add(CreateGalleryCard(index + 1, titles[index], 96 - index), index % 3, index / 3);
            grid.Controls.Add(CreateSectionCard("方案A · 高颜值种草", "生成完成，可全选、下载或重新生成", gallery), 1, 0);

            FlowLayoutPanel qc = new FlowLayoutPanel();
            qc.Dock = DockStyle.Fill;
            qc.FlowDirection = FlowDirection.TopDown;
            qc.WrapContents = false;
            qc.AutoScroll = true;
            qc.BackColor = AppTheme.Panel;
            qc.Padding = new Padding(12);
            qc.Controls.Add(NewAutoLabel("✓ 商品保真　通过", AppTheme.Success, true));
            qc.Controls.Add(NewAutoLabel("✓ 文字清晰　通过", AppTheme.Success, true));
            qc.Controls.Add(NewAutoLabel("✓ 尺寸规范　通过", AppTheme.Success, true));
            qc.Controls.Add(NewAutoLabel("✓ 重复度　通过", AppTheme.Success, true));
            qc.Controls.Add(NewAutoLabel("△ 违禁词　需要确认", Color.FromArgb(230, 139, 39), true));
            qc.Controls.Add(CreateField("发布标题", "高颜值花朵杯，喝水也要有仪式感", ""));
            qc.Controls.Add(CreateField("推荐话题", "#花朵杯 #高颜值水杯 #伴手礼杯", ""));
            RoundedButton queueButton = NewButton("加入上传队列", true);
            queueButton.Width = 250;
            queueButton.Height = 46;
            // Jumps straight to the last step (index 8), past the single-page editor.
            queueButton.Click += delegate { ShowPage(8); };
            qc.Controls.Add(queueButton);
            grid.Controls.Add(CreateSectionCard("质量检查", "5项通过，1项需要确认", qc), 2, 0);
            return grid;
        }

        private Control BuildEditorPage()
        {
            // Editor page: a list of pages with the third one highlighted, a toolbar above a page
            // preview, and a property column.
            TableLayoutPanel grid = ThreeColumns(20F, 55F, 25F);
            FlowLayoutPanel pages = new FlowLayoutPanel();
            pages.Dock = DockStyle.Fill;
            pages.FlowDirection = FlowDirection.TopDown;
            pages.WrapContents = false;
            pages.AutoScroll = true;
            pages.BackColor = AppTheme.Panel;
            pages.Padding = new Padding(10);
            // Rows are numbered 1 to 6 and number 3 is passed as selected. CreateEditorPageRow
            // also picks its caption text by number 3, so both checks have to change together.
            for (int index = 1; index <= 6; index++) pages.Controls.Add(CreateEditorPageRow(index, index == 3));
            grid.Controls.Add(CreateSectionCard("页面列表（6页）", "当前编辑第3页", pages), 0, 0);

            TableLayoutPanel canvasArea = new TableLayoutPanel();
            canvasArea.Dock = DockStyle.Fill;
            canvasArea.RowCount = 2;
            canvasArea.ColumnCount = 1;
            canvasArea.BackColor = AppTheme.PanelAlt;
            canvasArea.Padding = new Padding(12);
            canvasArea.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            canvasArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            TableLayoutPanel toolbar = new TableLayoutPanel();
            toolbar.Dock = DockStyle.Fill;
            toolbar.ColumnCount = 5;
            toolbar.RowCount = 1;
            toolbar.BackColor = AppTheme.Panel;
            for (int index = 0; index < 5; index++) toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            string[] tools = new[] { "撤销", "重做", "适应画布", "100%", "对比原图" };
            for (int index = 0; index < tools.Length; index++)
            {
                RoundedButton tool = NewButton(tools[index], false);
                tool.Margin = new Padding(3);
                toolbar.Controls.Add(tool, index, 0);
            }
            canvasArea.Controls.Add(toolbar, 0, 0);
            canvasArea.Controls.Add(CreateEditorCanvas(), 0, 1);
            grid.Controls.Add(CreateSectionCard("单页图文编辑", "花朵杯玻璃水杯 · 第3页", canvasArea), 1, 0);

            TableLayoutPanel editor = new TableLayoutPanel();
            editor.Dock = DockStyle.Fill;
            editor.RowCount = 9;
            editor.ColumnCount = 1;
            editor.AutoScroll = true;
            editor.BackColor = AppTheme.Panel;
            editor.Padding = new Padding(12);
            // Rows 0 to 4 are 86 pixels tall for the five text fields. Rows 5 to 8 are 50 pixels
            // tall for the four action buttons, which are placed at row index + 5.
            for (int index = 0; index < 5; index++) editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            for (int index = 5; index < 9; index++) editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            editor.Controls.Add(CreateField("标题", "高颜值吸管杯，通勤随手带", ""), 0, 0);
            editor.Controls.Add(CreateField("副标题", "花朵造型｜便携随行｜颜值在线", ""), 0, 1);
            editor.Controls.Add(CreateField("字体", "思源黑体 CN / 加粗", ""), 0, 2);
            editor.Controls.Add(CreateField("字号", "72　　行距 1.2", ""), 0, 3);
            editor.Controls.Add(CreateField("颜色", "#6B3E2E　　居中对齐", ""), 0, 4);
            string[] editorActions = new[] { "替换背景", "只重排文字", "局部重新生成", "保存为新版本" };
            for (int index = 0; index < editorActions.Length; index++)
            {
                // Only the last action, saving as a new version, gets the primary style.
                RoundedButton button = NewButton(editorActions[index], index == editorActions.Length - 1);
                button.Margin = new Padding(5, 4, 5, 4);
                button.Dock = DockStyle.Top;
                button.Height = 42;
                // A MaximumSize width of 0 leaves the width unlimited while capping the height at
                // 42, so the top-docked button does not grow to fill the 50-pixel row.
                button.MaximumSize = new Size(0, 42);
                editor.Controls.Add(button, 0, index + 5);
            }
            grid.Controls.Add(CreateSectionCard("内容 / 样式 / 图层", "编辑后保存为新版本", editor), 2, 0);
            return grid;
        }

        private Control BuildUploadQueuePage()
        {
            // Unlike the other pages this one does not use ThreeColumns. A 114-pixel strip of four
            // metric cards sits above a 74-to-26 split between the upload grid and the
            // confirmation column.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.RowCount = 2;
            root.ColumnCount = 1;
            root.BackColor = AppTheme.Bg;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 114F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            TableLayoutPanel metrics = new TableLayoutPanel();
            metrics.Dock = DockStyle.Fill;
            metrics.ColumnCount = 4;
            metrics.RowCount = 1;
            metrics.BackColor = AppTheme.Bg;
            for (int index = 0; index < 4; index++) metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            metrics.Controls.Add(CreateMetricCard("待上传", "3", AppTheme.Primary), 0, 0);
            metrics.Controls.Add(CreateMetricCard("上传中", "1", Color.FromArgb(70, 130, 245)), 1, 0);
            metrics.Controls.Add(CreateMetricCard("已完成", "12", AppTheme.Success), 2, 0);
            metrics.Controls.Add(CreateMetricCard("失败", "1", Color.FromArgb(229, 83, 83)), 3, 0);
            root.Controls.Add(metrics, 0, 0);

            TableLayoutPanel content = new TableLayoutPanel();
            content.Dock = DockStyle.Fill;
            content.ColumnCount = 2;
            content.RowCount = 1;
            content.BackColor = AppTheme.Bg;
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 74F));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26F));
            content.Controls.Add(CreateSectionCard("上传任务", "半自动填充图片和文案，用户完成最终发布", CreateUploadGrid()), 0, 0);

            FlowLayoutPanel confirm = new FlowLayoutPanel();
            confirm.Dock = DockStyle.Fill;
            confirm.FlowDirection = FlowDirection.TopDown;
            confirm.WrapContents = false;
            confirm.AutoScroll = true;
            confirm.BackColor = AppTheme.Panel;
            confirm.Padding = new Padding(12);
            confirm.Controls.Add(CreateField("目标店铺", "小仙女的好物店", ""));
            confirm.Controls.Add(CreateField("关联商品", "花朵杯玻璃水杯带吸管伴手礼杯", ""));
            confirm.Controls.Add(CreateField("上传位置", "抖音图文 / 商品图文", ""));
            confirm.Controls.Add(CreateField("图文标题", "高颜值花朵杯，送礼自用都合适", ""));
            confirm.Controls.Add(CreateInfoBlock("半自动发布流程", "1 打开已登录页面\r\n2 填充图片与文案\r\n3 用户检查\r\n4 用户手动完成最终发布", AppTheme.Primary));
            confirm.Controls.Add(CreateInfoBlock("安全提示", "系统不会自动点击最终发布。", Color.FromArgb(230, 139, 39)));
            RoundedButton uploadButton = NewButton("开始半自动上传", true);
            uploadButton.Width = 260;
            uploadButton.Height = 46;
            // Shows a notice only; no page is opened or filled here.
            uploadButton.Click += delegate
            {
                InlineWorkspaceFeedback.Notice(this, "UI已就绪；真实页面填充能力将在后端和RPA接口阶段接入。", "半自动上传", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            };
            confirm.Controls.Add(uploadButton);
            content.Controls.Add(CreateSectionCard("上传确认", "请确认店铺、商品与页面顺序", confirm), 1, 0);
            root.Controls.Add(content, 0, 1);
            return root;
        }

        /// <summary>
        /// Used as the left column of the first three steps, and built from scratch each time one
        /// of those pages is shown.
        /// </summary>
        private Control BuildProductListCard()
        {
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 2;
            layout.ColumnCount = 1;
            layout.BackColor = AppTheme.Panel;
            layout.Padding = new Padding(10);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // The search box starts with muted hint text. Unlike the header's link box, it has no
            // Enter or Leave handlers.
            TextBox search = new TextBox();
            search.Dock = DockStyle.Fill;
            search.Text = "搜索商品名称或ID";
            search.ForeColor = AppTheme.Muted;
            search.BackColor = AppTheme.PanelAlt;
            search.BorderStyle = BorderStyle.FixedSingle;
            search.Font = AppTheme.Font(9F, FontStyle.Regular);
            search.Margin = new Padding(0, 2, 0, 8);
            layout.Controls.Add(search, 0, 0);

            FlowLayoutPanel list = new FlowLayoutPanel();
            list.Dock = DockStyle.Fill;
            list.FlowDirection = FlowDirection.TopDown;
            list.WrapContents = false;
            list.AutoScroll = true;
            list.BackColor = AppTheme.Panel;
            string[] names = new[] { "花朵杯玻璃水杯带吸管伴手礼杯", "卫生间置物架收纳架落地厕所洗漱架", "高品质水龙头过滤棉", "德国品质冷热水龙头过滤器", "夏季男士超薄透气短袜", "白色袜子女短袜纯色网眼", "情侣男鞋夏季外穿拖鞋", "轻奢时尚情侣凉鞋" };
            // Each row's ID text is "ID:" plus a fixed 19-digit starting value minus index ×
            // 913581, formatted with the invariant culture. Index 0 keeps the starting value and
            // index 1 is 913581 less. The long arithmetic keeps the value in range for all eight
            // rows. Only the first row is drawn as selected.
            for (int index = 0; index < names.Length; index++)
                list.Controls.Add(CreateProductRow(names[index], "ID:" + (1000000000000000111L - index * 913581L).ToString(CultureInfo.InvariantCulture), index == 0));
            list.Resize += delegate
            {
                // Rows inside a flow panel keep a fixed width, so on every resize each row is set
                // to the panel's client width minus 24 pixels, but never below 220. A client width
                // of 300 gives 276, and 200 gives 220. Until this runs, rows keep the 330 pixels
                // set in CreateProductRow.
                foreach (Control child in list.Controls) child.Width = Math.Max(220, list.ClientSize.Width - 24);
            };
            layout.Controls.Add(list, 0, 1);
            return CreateSectionCard("商品列表", "共13条 · 第1/2页", layout);
        }

        /// <summary>
        /// Fixed 330 × 74 card holding a two-column grid: a 50-pixel tile that spans both rows,
        /// then the title above the ID in a 55-to-45 split. The selected flag changes the
        /// background, border, tile character and tile colours together.
        /// </summary>
        private Control CreateProductRow(string title, string id, bool selected)
        {
            CardPanel row = new CardPanel();
            row.Width = 330;
            row.Height = 74;
            row.Margin = new Padding(0, 0, 0, 7);
            row.Padding = new Padding(10, 7, 10, 7);
            row.BackColor = selected ? AppTheme.PanelSoft : AppTheme.Panel;
            row.BorderColor = selected ? AppTheme.Primary : AppTheme.Line;
            row.Radius = 8;
            row.Shadow = false;
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 2;
            layout.RowCount = 2;
            layout.BackColor = row.BackColor;
            layout.Margin = Padding.Empty;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            Label tile = new Label();
            tile.Text = selected ? "杯" : "商";
            tile.Dock = DockStyle.Fill;
            tile.BackColor = selected ? Color.FromArgb(255, 236, 242) : AppTheme.PanelAlt;
            tile.ForeColor = selected ? Color.FromArgb(194, 82, 121) : AppTheme.Primary;
            tile.Font = AppTheme.Font(12F, FontStyle.Bold);
            tile.TextAlign = ContentAlignment.MiddleCenter;
            tile.Margin = new Padding(0, 0, 8, 0);
            layout.Controls.Add(tile, 0, 0);
            layout.SetRowSpan(tile, 2);
            layout.Controls.Add(NewLabel(title, 8.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 1, 0);
            layout.Controls.Add(NewLabel(id, 7.8F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 1, 1);
            row.Controls.Add(layout);
            return row;
        }

        /// <summary>
        /// Each call makes a new Bitmap copy of the shared image, so every picture box owns its own
        /// copy. It can dispose that copy without affecting sampleProductImage or other boxes. When
        /// no image was loaded, a two-line text label is shown instead.
        /// </summary>
        private Control CreateProductPicture()
        {
            Panel host = new Panel();
            host.Dock = DockStyle.Fill;
            host.BackColor = Color.FromArgb(255, 239, 244);
            host.Padding = new Padding(8);
            host.Margin = new Padding(0, 0, 0, 8);
            if (sampleProductImage != null)
            {
                PictureBox picture = new PictureBox();
                picture.Dock = DockStyle.Fill;
                picture.SizeMode = PictureBoxSizeMode.Zoom;
                picture.BackColor = host.BackColor;
                picture.Image = new Bitmap(sampleProductImage);
                // The Disposed handler frees this box's copy when ShowPage disposes the page.
                // Without it, each page rebuild would leave its bitmaps for the finalizer to
                // collect.
                picture.Disposed += delegate { if (picture.Image != null) picture.Image.Dispose(); };
                host.Controls.Add(picture);
            }
            else
            {
                host.Controls.Add(NewLabel("花朵吸管玻璃杯\r\n商品主图", 16F, FontStyle.Bold, Color.FromArgb(150, 76, 112), ContentAlignment.MiddleCenter));
            }
            return host;
        }

        /// <summary>
        /// Makes count columns of 100 / count percent each, so 5 gives 20 percent. The first
        /// thumbnail is highlighted with a pink fill and a primary border, and each label is the
        /// two-digit one-based position. With count 0 the loop does not run and the strip is empty.
        /// </summary>
        private Control CreateThumbnailStrip(int count)
        {
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = count;
            layout.RowCount = 1;
            layout.BackColor = AppTheme.Panel;
            layout.Padding = new Padding(0, 6, 0, 6);
            for (int index = 0; index < count; index++)
            {
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / count));
                CardPanel thumb = new CardPanel();
                thumb.Dock = DockStyle.Fill;
                thumb.Margin = new Padding(3);
                thumb.Padding = new Padding(3);
                thumb.BackColor = index == 0 ? Color.FromArgb(255, 239, 244) : AppTheme.PanelAlt;
                thumb.BorderColor = index == 0 ? AppTheme.Primary : AppTheme.Line;
                thumb.Radius = 6;
                thumb.Shadow = false;
                thumb.Controls.Add(NewLabel((index + 1).ToString("00"), 8F, FontStyle.Bold, index == 0 ? AppTheme.Primary : AppTheme.Muted, ContentAlignment.MiddleCenter));
                layout.Controls.Add(thumb, index, 0);
            }
            return layout;
        }

        /// <summary>
        /// Each entry is a "label|value" string, split on the bar into a bold label cell and a
        /// value cell. Five rows of 20 percent each fill the table. An entry without a bar has only
        /// one part and would throw at parts[1].
        /// </summary>
        private Control CreateFactsTable()
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.ColumnCount = 2;
            table.RowCount = 5;
            table.BackColor = AppTheme.PanelAlt;
            table.Padding = new Padding(8);
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76F));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            string[] facts = new[] { "材质|高硼硅玻璃", "容量|约500ml", "颜色|紫色 / 粉色", "功能|吸管饮水", "人群|女性 / 学生" };
            for (int index = 0; index < facts.Length; index++)
            {
                string[] parts = facts[index].Split('|');
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
                table.Controls.Add(NewLabel(parts[0], 8F, FontStyle.Bold, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, index);
                table.Controls.Add(NewLabel(parts[1], 8F, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 1, index);
            }
            return table;
        }

        /// <summary>
        /// Six cards in a 3 × 2 grid. Indexes 0 to 2 are shown as done, with a green border and
        /// success-coloured text. Index 3 is shown as in progress and indexes 4 and 5 as waiting.
        /// Each card's text is the two-digit number, a line break and the state.
        /// </summary>
        private Control CreateGenerationPreviewGrid()
        {
            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 3;
            grid.RowCount = 2;
            grid.BackColor = AppTheme.Panel;
            grid.Padding = new Padding(6);
            for (int index = 0; index < 3; index++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            for (int index = 0; index < 2; index++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            for (int index = 0; index < 6; index++)
            {
                CardPanel card = new CardPanel();
                card.Dock = DockStyle.Fill;
                card.Margin = new Padding(5);
                card.Padding = new Padding(6);
                card.BackColor = AppTheme.PanelAlt;
                card.BorderColor = index < 3 ? Color.FromArgb(174, 226, 206) : AppTheme.Line;
                card.Radius = 7;
                card.Shadow = false;
                string text = index < 3 ? (index + 1).ToString("00") + "\r\n已完成" : index == 3 ? "04\r\n生成中…" : (index + 1).ToString("00") + "\r\n等待中";
                card.Controls.Add(NewLabel(text, 9F, FontStyle.Bold, index < 3 ? AppTheme.Success : AppTheme.Primary, ContentAlignment.MiddleCenter));
                grid.Controls.Add(card, index % 3, index / 3);
            }
            return grid;
        }

        private Control CreateGalleryCard(int number, string title, int score)
        {
            CardPanel card = new CardPanel();
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(6);
            card.Padding = new Padding(7);
            card.BackColor = AppTheme.Panel;
            card.BorderColor = AppTheme.Line;
            card.Radius = 8;
            card.Shadow = false;
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 3;
            layout.ColumnCount = 1;
            layout.BackColor = AppTheme.Panel;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            layout.Controls.Add(NewLabel("☑ " + number.ToString("00") + "　" + score + "分", 8.2F, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleLeft), 0, 0);
            layout.Controls.Add(CreateProductPicture(), 0, 1);
            layout.Controls.Add(NewLabel(title + "　　打开　下载", 8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter), 0, 2);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Fixed 178 × 440 card. The fixed rows take 34 + 32 + 66 + 38 = 170 pixels, which leaves
        /// about 440 - 16 padding - 170 = 254 pixels for the product picture in the percent row.
        /// </summary>
        private Control CreateStoryCard(string number, string role, string copy)
        {
            CardPanel card = new CardPanel();
            card.Width = 178;
            card.Height = 440;
            card.Margin = new Padding(5);
            card.Padding = new Padding(8);
            card.BackColor = AppTheme.Panel;
            card.BorderColor = AppTheme.Line;
            card.Radius = 8;
            card.Shadow = false;
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 5;
            layout.ColumnCount = 1;
            layout.BackColor = AppTheme.Panel;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            layout.Controls.Add(NewLabel(number, 10F, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter), 0, 0);
            layout.Controls.Add(NewLabel(role, 9F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter), 0, 1);
            layout.Controls.Add(CreateProductPicture(), 0, 2);
            layout.Controls.Add(NewLabel(copy, 8.2F, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleCenter), 0, 3);
            layout.Controls.Add(NewLabel("编辑　　替换　　⋮⋮", 8F, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter), 0, 4);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Selection controls the colours and font weight. The caption text is chosen separately by
        /// number == 3, so the highlighted row and the special caption only match while page 3 is
        /// the selected one.
        /// </summary>
        private Control CreateEditorPageRow(int number, bool selected)
        {
            CardPanel card = new CardPanel();
            card.Width = 260;
            card.Height = 82;
            card.Margin = new Padding(0, 0, 0, 7);
            card.Padding = new Padding(10);
            card.BackColor = selected ? AppTheme.PanelSoft : AppTheme.Panel;
            card.BorderColor = selected ? AppTheme.Primary : AppTheme.Line;
            card.Radius = 7;
            card.Shadow = false;
            card.Controls.Add(NewLabel(number.ToString("00") + "　" + (number == 3 ? "高颜值吸管杯\r\n通勤随手带" : "图文页面预览"), 9F, selected ? FontStyle.Bold : FontStyle.Regular, selected ? AppTheme.Primary : AppTheme.Text, ContentAlignment.MiddleLeft));
            return card;
        }

        /// <summary>
        /// Centres a page preview in the middle 64 percent column between 18 percent gutters.
        /// Inside it, a 156-pixel framed title sits above the product picture, which fills the
        /// middle, and an 82-pixel feature line at the bottom.
        /// </summary>
        private Control CreateEditorCanvas()
        {
            TableLayoutPanel background = new TableLayoutPanel();
            background.Dock = DockStyle.Fill;
            background.ColumnCount = 3;
            background.RowCount = 1;
            background.BackColor = Color.FromArgb(238, 241, 247);
            background.Padding = new Padding(14);
            background.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
            background.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64F));
            background.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
            CardPanel page = new CardPanel();
            page.Dock = DockStyle.Fill;
            page.Margin = Padding.Empty;
            page.Padding = new Padding(14);
            page.BackColor = Color.FromArgb(255, 239, 244);
            page.BorderColor = Color.FromArgb(168, 196, 246);
            page.Radius = 4;
            page.Shadow = true;
            TableLayoutPanel content = new TableLayoutPanel();
            content.Dock = DockStyle.Fill;
            content.RowCount = 3;
            content.ColumnCount = 1;
            content.BackColor = page.BackColor;
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 156F));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));
            Label title = NewLabel("高颜值吸管杯，\r\n通勤随手带", 23F, FontStyle.Bold, Color.FromArgb(107, 62, 46), ContentAlignment.MiddleCenter);
            title.BorderStyle = BorderStyle.FixedSingle;
            content.Controls.Add(title, 0, 0);
            content.Controls.Add(CreateProductPicture(), 0, 1);
            content.Controls.Add(NewLabel("食品级材质　｜　密封防漏　｜　便携随手　｜　多色可选", 8.2F, FontStyle.Bold, Color.FromArgb(140, 93, 79), ContentAlignment.MiddleCenter), 0, 2);
            page.Controls.Add(content);
            background.Controls.Add(page, 1, 0);
            return background;
        }

        /// <summary>
        /// Eight text columns and five fixed rows. Rows.Add takes its values in column order, so
        /// each row must give eight values in the same order as the Columns.Add calls above. The
        /// selection column holds a text box character rather than a checkbox cell, and NewGrid
        /// makes the grid read-only.
        /// </summary>
        private Control CreateUploadGrid()
        {
            DataGridView grid = NewGrid();
            grid.Columns.Add("Selected", "选择");
            grid.Columns.Add("Cover", "封面");
            grid.Columns.Add("Product", "商品");
            grid.Columns.Add("Shop", "目标店铺");
            grid.Columns.Add("Type", "上传类型");
            grid.Columns.Add("Pages", "页数");
            grid.Columns.Add("Status", "状态");
            grid.Columns.Add("Action", "操作");
            grid.Rows.Add("☐", "01", "花朵杯玻璃水杯带吸管伴手礼杯", "拾光家居小铺", "商品图文", "6页", "待确认", "查看详情");
            grid.Rows.Add("☐", "02", "花朵杯玻璃水杯带吸管伴手礼杯", "小仙女的好物店", "商品图文", "6页", "正在填写", "继续填写");
            grid.Rows.Add("☐", "03", "花朵杯玻璃水杯带吸管伴手礼杯", "优选生活馆", "商品图文", "6页", "等待用户发布", "查看详情");
            grid.Rows.Add("☐", "04", "花朵杯玻璃水杯带吸管伴手礼杯", "美好日用精选", "商品图文", "6页", "已完成", "查看结果");
            grid.Rows.Add("☐", "05", "花朵杯玻璃水杯带吸管伴手礼杯", "家居心选", "商品图文", "6页", "已完成", "查看结果");
            return grid;
        }

        /// <summary>
        /// Metric card with the title in the upper 45 percent and a large coloured value in the
        /// lower 55 percent. The 10-pixel right and bottom margins space the four cards apart.
        /// </summary>
        private Control CreateMetricCard(string title, string value, Color color)
        {
            CardPanel card = NewCardPanel();
            card.Margin = new Padding(0, 0, 10, 10);
            card.Padding = new Padding(18, 12, 18, 12);
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 2;
            layout.ColumnCount = 1;
            layout.BackColor = AppTheme.Panel;
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            layout.Controls.Add(NewLabel(title, 9F, FontStyle.Bold, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            layout.Controls.Add(NewLabel(value, 21F, FontStyle.Bold, color, ContentAlignment.MiddleLeft), 0, 1);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Entry tile whose whole surface acts as one button. WinForms click events don't bubble up
        /// to parent controls, so the same handler is attached to the card and to each label in its
        /// layout. A null action is ignored rather than called.
        /// </summary>
        private Control CreateActionTile(string icon, string title, string subtitle, Action action)
        {
            CardPanel card = NewCardPanel();
            card.Margin = new Padding(8);
            card.Padding = new Padding(18);
            card.Cursor = Cursors.Hand;
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 3;
            layout.ColumnCount = 1;
            layout.BackColor = AppTheme.Panel;
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 38F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 35F));
            layout.Controls.Add(NewLabel(icon, 20F, FontStyle.Bold, AppTheme.Primary, ContentAlignment.BottomCenter), 0, 0);
            layout.Controls.Add(NewLabel(title, 11F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter), 0, 1);
            layout.Controls.Add(NewLabel(subtitle, 8.3F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopCenter), 0, 2);
            card.Controls.Add(layout);
            EventHandler click = delegate { if (action != null) action(); };
            card.Click += click;
            foreach (Control child in layout.Controls) child.Click += click;
            return card;
        }

        /// <summary>
        /// Flow step tile: a large number or check mark, a title and a muted subtitle. The 30-pixel
        /// title row sits between two percent rows.
        /// </summary>
        private Control CreateFlowStep(string number, string title, string subtitle)
        {
            TableLayoutPanel step = new TableLayoutPanel();
            step.Dock = DockStyle.Fill;
            step.RowCount = 3;
            step.ColumnCount = 1;
            step.BackColor = AppTheme.PanelSoft;
            step.Margin = new Padding(5);
            step.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            step.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            step.RowStyles.Add(new RowStyle(SizeType.Percent, 35F));
            step.Controls.Add(NewLabel(number, 13F, FontStyle.Bold, AppTheme.Primary, ContentAlignment.BottomCenter), 0, 0);
            step.Controls.Add(NewLabel(title, 8.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter), 0, 1);
            step.Controls.Add(NewLabel(subtitle, 7.6F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopCenter), 0, 2);
            return step;
        }

        /// <summary>
        /// The height is 138 pixels when the text contains a CRLF break and 108 pixels otherwise.
        /// Only the two-character \r\n sequence counts, so text with a lone \n keeps the short
        /// height. The fixed 330-pixel width suits the flow columns these cards are stacked in.
        /// </summary>
        private Control CreateInfoBlock(string title, string text, Color color)
        {
            CardPanel card = new CardPanel();
            card.Width = 330;
            card.Height = text.Contains("\r\n") ? 138 : 108;
            card.Margin = new Padding(0, 0, 0, 10);
            card.Padding = new Padding(14, 10, 14, 10);
            card.BackColor = AppTheme.PanelAlt;
            card.BorderColor = AppTheme.Line;
            card.Radius = 8;
            card.Shadow = false;
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 2;
            layout.ColumnCount = 1;
            layout.BackColor = card.BackColor;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.Controls.Add(NewLabel(title, 9.2F, FontStyle.Bold, color, ContentAlignment.MiddleLeft), 0, 0);
            layout.Controls.Add(NewLabel(text, 8F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Fixed 610 × 126 card. The title and the confidence share the first row in a 70-to-30
        /// split, and the chip line and a fixed hint below span both columns. The warning flag
        /// changes only the border and title colours.
        /// </summary>
        private Control CreateInsightCard(string title, string chips, string confidence, bool warning)
        {
            CardPanel card = new CardPanel();
            card.Width = 610;
            card.Height = 126;
            card.Margin = new Padding(0, 0, 0, 10);
            card.Padding = new Padding(14, 10, 14, 10);
            card.BackColor = AppTheme.Panel;
            card.BorderColor = warning ? Color.FromArgb(246, 197, 197) : AppTheme.Line;
            card.Radius = 8;
            card.Shadow = false;
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 3;
            layout.ColumnCount = 2;
            layout.BackColor = AppTheme.Panel;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.Controls.Add(NewLabel(title, 9.6F, FontStyle.Bold, warning ? Color.FromArgb(211, 72, 72) : AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            layout.Controls.Add(NewLabel(confidence, 8.2F, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleRight), 1, 0);
            layout.Controls.Add(NewLabel(chips, 8.2F, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleLeft), 0, 1);
            // GetControlFromPosition right after each add returns the label just placed, so it can
            // span both columns; the hint row below gets the same treatment.
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 1), 2);
            layout.Controls.Add(NewLabel("点击“编辑”可修正AI判断，所有营销表达以已确认商品事实为准。", 7.8F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 2);
            layout.SetColumnSpan(layout.GetControlFromPosition(0, 2), 2);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Selected cards get a filled-dot prefix, the soft background and primary-coloured title
        /// and border; unselected cards get an open dot and plain colours.
        /// </summary>
        private Control CreateOptionCard(string title, string subtitle, bool selected)
        {
            CardPanel card = new CardPanel();
            card.Width = 310;
            card.Height = 112;
            card.Margin = new Padding(0, 0, 0, 10);
            card.Padding = new Padding(14);
            card.BackColor = selected ? AppTheme.PanelSoft : AppTheme.Panel;
            card.BorderColor = selected ? AppTheme.Primary : AppTheme.Line;
            card.Radius = 8;
            card.Shadow = false;
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 2;
            layout.ColumnCount = 1;
            layout.BackColor = card.BackColor;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.Controls.Add(NewLabel((selected ? "● " : "○ ") + title, 9.4F, FontStyle.Bold, selected ? AppTheme.Primary : AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            layout.Controls.Add(NewLabel(subtitle, 8F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Three columns: a 116-pixel title, a stretching subtitle and an 84-pixel share shown as
        /// the number plus "%", so 25 becomes "25%".
        /// </summary>
        private Control CreateAllocationRow(string title, string subtitle, int percent)
        {
            TableLayoutPanel row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 3;
            row.RowCount = 1;
            row.BackColor = AppTheme.Panel;
            row.Margin = new Padding(0, 2, 0, 2);
            row.Padding = new Padding(10, 4, 10, 4);
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84F));
            row.Controls.Add(NewLabel(title, 8.6F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            row.Controls.Add(NewLabel(subtitle, 7.8F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 1, 0);
            row.Controls.Add(NewLabel(percent + "%", 9F, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter), 2, 0);
            return row;
        }

        /// <summary>
        /// Two-column field. The badge column is 82 pixels wide when the badge has text and 0 when
        /// it is empty or whitespace, so a missing badge takes no space. The text box spans both
        /// columns below the label. In table cells Fill docking sizes the field; the 310 × 86 size
        /// is only its starting size.
        /// </summary>
        private Control CreateField(string label, string value, string badge)
        {
            TableLayoutPanel field = new TableLayoutPanel();
            field.Width = 310;
            field.Height = 86;
            field.Dock = DockStyle.Fill;
            field.RowCount = 2;
            field.ColumnCount = 2;
            field.BackColor = AppTheme.Panel;
            field.Margin = new Padding(5);
            field.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            field.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, string.IsNullOrWhiteSpace(badge) ? 0F : 82F));
            field.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            field.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            field.Controls.Add(NewLabel(label, 8.4F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            if (!string.IsNullOrWhiteSpace(badge))
                field.Controls.Add(NewLabel(badge, 7.2F, FontStyle.Bold, badge == "需要确认" ? Color.FromArgb(230, 139, 39) : AppTheme.Primary, ContentAlignment.MiddleRight), 1, 0);
            TextBox box = new TextBox();
            box.Dock = DockStyle.Fill;
            box.Text = value;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.BackColor = AppTheme.PanelAlt;
            box.ForeColor = AppTheme.Text;
            box.Font = AppTheme.Font(8.6F, FontStyle.Regular);
            box.Margin = new Padding(0, 2, 0, 2);
            field.Controls.Add(box, 0, 1);
            field.SetColumnSpan(box, 2);
            return field;
        }

        /// <summary>
        /// Puts content under a 62-pixel header with a title and subtitle, inside a card. The
        /// content's Dock is forced to Fill here, so any docking a caller set is overridden. The
        /// 10-pixel right margin separates neighbouring columns.
        /// </summary>
        private Control CreateSectionCard(string title, string subtitle, Control content)
        {
            CardPanel card = NewCardPanel();
            card.Margin = new Padding(0, 0, 10, 0);
            card.Padding = new Padding(0);
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.RowCount = 2;
            layout.ColumnCount = 1;
            layout.BackColor = AppTheme.Panel;
            layout.Margin = Padding.Empty;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.RowCount = 2;
            header.ColumnCount = 1;
            header.BackColor = AppTheme.Panel;
            header.Padding = new Padding(14, 6, 14, 5);
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            header.Controls.Add(NewLabel(title, 10.2F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            header.Controls.Add(NewLabel(subtitle, 7.8F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            layout.Controls.Add(header, 0, 0);
            content.Dock = DockStyle.Fill;
            layout.Controls.Add(content, 0, 1);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Column percentages are relative weights. Every caller in this form passes three that add
        /// up to 100, for example 28 + 46 + 26, and all pages fill the single 100 percent row.
        /// </summary>
        private TableLayoutPanel ThreeColumns(float first, float second, float third)
        {
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.ColumnCount = 3;
            layout.RowCount = 1;
            layout.BackColor = AppTheme.Bg;
            layout.Margin = Padding.Empty;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, first));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, second));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, third));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            return layout;
        }

        private CardPanel NewCardPanel()
        {
            // Shared base for the header, step bar, bottom bar and section cards: docked to fill,
            // panel background, line-coloured border, radius 9 and no shadow.
            return new CardPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = 9, Shadow = false };
        }

        /// <summary>
        /// The font is set after StyleButton, so whatever StyleButton applies, the button ends up
        /// with this 8.8-point bold font until a caller changes it, as BuildStepNavigation does.
        /// </summary>
        private RoundedButton NewButton(string text, bool primary)
        {
            RoundedButton button = new RoundedButton();
            button.Text = text;
            button.Dock = DockStyle.Fill;
            button.Radius = 8;
            button.TextAlign = ContentAlignment.MiddleCenter;
            AppTheme.StyleButton(button, primary);
            button.Font = AppTheme.Font(8.8F, FontStyle.Bold);
            return button;
        }

        /// <summary>
        /// Labels from this helper fill their cell, and AutoEllipsis cuts text that doesn't fit
        /// with an ellipsis rather than letting it overflow. The transparent background lets the
        /// parent's colour show through.
        /// </summary>
        private Label NewLabel(string text, float size, FontStyle style, Color color, ContentAlignment align)
        {
            Label label = new Label();
            label.Text = text;
            label.Dock = DockStyle.Fill;
            label.TextAlign = align;
            label.Font = AppTheme.Font(size, style);
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            label.AutoEllipsis = true;
            return label;
        }

        /// <summary>
        /// Fixed 300 × 34 label for FlowLayoutPanel columns, where a docked label from NewLabel
        /// would not get a usable size. The bold flag picks the font weight.
        /// </summary>
        private Label NewAutoLabel(string text, Color color, bool bold)
        {
            Label label = new Label();
            label.Text = text;
            label.Width = 300;
            label.Height = 34;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Font = AppTheme.Font(8.2F, bold ? FontStyle.Bold : FontStyle.Regular);
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            label.AutoEllipsis = true;
            return label;
        }

        /// <summary>
        /// Read-only grid with whole-row selection, no row headers and no adding, deleting or
        /// resizing of rows. EnableHeadersVisualStyles is turned off so the header colours set
        /// below take effect; otherwise visual styles draw the headers in the system theme.
        /// RowTemplate.Height applies to rows added after this call, which covers all rows in
        /// CreateUploadGrid.
        /// </summary>
        private DataGridView NewGrid()
        {
            DataGridView grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.BorderStyle = BorderStyle.None;
            grid.BackgroundColor = AppTheme.Panel;
            grid.GridColor = AppTheme.Line;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.ColumnHeadersHeight = 44;
            grid.RowTemplate.Height = 62;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = AppTheme.PanelSoft;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = AppTheme.Text;
            grid.ColumnHeadersDefaultCellStyle.Font = AppTheme.Font(8.4F, FontStyle.Bold);
            grid.DefaultCellStyle.BackColor = AppTheme.Panel;
            grid.DefaultCellStyle.ForeColor = AppTheme.Text;
            grid.DefaultCellStyle.SelectionBackColor = AppTheme.PanelSoft;
            grid.DefaultCellStyle.SelectionForeColor = AppTheme.Primary;
            grid.DefaultCellStyle.Font = AppTheme.Font(8F, FontStyle.Regular);
            return grid;
        }

        /// <summary>
        /// StyleButton sets the base look, and the colours are then overridden by state. The active
        /// state is checked first, so it wins over completed. Invalidate requests a repaint so the
        /// new colours appear right away.
        /// </summary>
        private void ApplyStepState(RoundedButton button, bool active, bool completed)
        {
            AppTheme.StyleButton(button, active);
            if (active)
            {
                button.BackColor = AppTheme.PanelSoft;
                button.ForeColor = AppTheme.Primary;
                button.BorderColor = Color.FromArgb(174, 202, 252);
            }
            else if (completed)
            {
                button.BackColor = Color.FromArgb(238, 250, 246);
                button.ForeColor = AppTheme.Success;
                button.BorderColor = Color.FromArgb(187, 231, 216);
            }
            else
            {
                button.BackColor = AppTheme.Panel;
                button.ForeColor = AppTheme.Muted;
                button.BorderColor = AppTheme.Line;
            }
            button.Invalidate();
        }

        /// <summary>
        /// Tries the startup folder, its parent and a fixed drive path, in that order, with
        /// duplicates dropped case-insensitively. It returns a copy of the first image found at a
        /// fixed job subpath. It returns null when no candidate exists or loading fails.
        /// </summary>
        private static Image LoadSampleProductImage()
        {
            try
            {
                string start = Application.StartupPath;
                DirectoryInfo parent = Directory.GetParent(start);
                List<string> roots = new List<string> { start };
                if (parent != null) roots.Add(parent.FullName);
                roots.Add(@"E:\千川软件");
                foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    string candidate = Path.Combine(root, "qianchuan-material-mvp", "jobs", "qc_20260714_224037_9386adfa", "raw_uploads", "upload_01.png");
                    if (!File.Exists(candidate)) continue;
                    // Image.FromFile keeps the file locked until the image is disposed. Copying
                    // into a new Bitmap and disposing the loaded one through using frees the file
                    // and keeps the pixels.
                    using (Image loaded = Image.FromFile(candidate))
                        return new Bitmap(loaded);
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreadable image or an access error, is written to the
                // ignored-exception log. The method then returns null, and pages show the text
                // label in place of the picture.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:92539 DouyinAiGraphicForm.LoadSampleProductImage", null);
            }
            return null;
        }

        /// <summary>
        /// Checks the startup folder first, then its parent, keyed on whether the material folder
        /// exists under each. If neither has it, the fixed drive path is returned without being
        /// checked, so the output button tests whether the folder exists before opening it.
        /// </summary>
        private static string ResolveSoftwareRoot()
        {
            string start = Application.StartupPath;
            if (Directory.Exists(Path.Combine(start, "qianchuan-material-mvp"))) return start;
            DirectoryInfo parent = Directory.GetParent(start);
            if (parent != null && Directory.Exists(Path.Combine(parent.FullName, "qianchuan-material-mvp"))) return parent.FullName;
            return @"E:\千川软件";
        }
    }
}
