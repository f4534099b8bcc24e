/*
 * Builds a single window for AI video work from fixed sample content: a header, a row of three
 * mode buttons, a content area and a footer with a status line and two action buttons. ShowMode is
 * the hub: it clamps the mode, highlights the matching mode button, throws away and rebuilds the
 * whole content page, then rewrites the footer button captions and the status text. Every event
 * handler here ends up in one of a few outcomes: it switches mode through ShowMode, writes the
 * status label through SetStatus, opens a file picker, or raises a notice, and no entered data or
 * chosen file is kept. The constructor must build the layout before the first ShowMode call,
 * because ShowMode and SetStatus quietly do nothing while their target controls are still null.
 * Three nested controls draw the placeholder thumbnails, preview scenes and waveform tracks with
 * GDI+ shapes instead of real media.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// The form's only changing state is currentMode plus references to the controls that ShowMode
    /// and SetStatus rewrite; every page is rebuilt from literals on each mode switch.
    /// </summary>
    internal sealed class AiVideoStudioFormLegacy : Form
    {
        /// <summary>
        /// Holds exactly the current page; ShowMode empties it and adds a new page, and treats a
        /// null value as "layout not built yet".
        /// </summary>
        private Panel contentHost;
        /// <summary>
        /// Assigned in BuildFooter; until then SetStatus writes nothing because of its null check.
        /// </summary>
        private Label statusLabel;
        /// <summary>
        /// Caption set per mode by ShowMode; the click runs HandleSecondaryAction, which reads
        /// currentMode at click time, not at build time.
        /// </summary>
        private RoundedButton secondaryAction;
        /// <summary>
        /// Caption set per mode by ShowMode; clicking it in mode 0 moves on to mode 1, in other
        /// modes it shows a notice.
        /// </summary>
        private RoundedButton primaryAction;
        /// <summary>
        /// 0 = create page, 1 = storyboard, 2 = advanced editor; ShowMode clamps into 0..2, and
        /// HandleSecondaryAction/HandlePrimaryAction branch on it.
        /// </summary>
        private int currentMode;
        /// <summary>
        /// Filled in BuildModeBar in column order, so a button's list index equals the mode number
        /// it selects; ShowMode depends on this to highlight the right one.
        /// </summary>
        private readonly List<RoundedButton> modeButtons = new List<RoundedButton>();

        public AiVideoStudioFormLegacy()
        {
            // With scaling off, the absolute row and column sizes used throughout (86, 190, 500 px
            // and so on) stay raw pixels instead of being rescaled by the form.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = AppTheme.Bg;
            ForeColor = AppTheme.Text;
            Font = AppTheme.Font(9.5f, FontStyle.Regular);
            // Order matters: BuildUi creates contentHost and the footer controls that ShowMode(0)
            // fills and retitles; reversed, ShowMode would return at its null guard and leave the
            // content area empty.
            BuildUi();
            ShowMode(0);
        }

        private void BuildUi()
        {
            // Four stacked rows: 86 px header, 62 px mode bar, a 100% row for the page, 72 px
            // footer. With an 800 px client height the page gets 800 − 86 − 62 − 72 = 580 px.
            var root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 4;
            root.BackColor = AppTheme.Bg;
            root.Margin = Padding.Empty;
            root.Padding = Padding.Empty;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            Controls.Add(root);

            // Footer is built last, so statusLabel is still null while the header and mode bar are
            // built; that is harmless because their handlers only call SetStatus later, on clicks.
            root.Controls.Add(BuildHeader(), 0, 0);
            root.Controls.Add(BuildModeBar(), 0, 1);
            // Left empty here; ShowMode inserts the first page.
            contentHost = new Panel();
            contentHost.Dock = DockStyle.Fill;
            contentHost.BackColor = AppTheme.Bg;
            contentHost.Margin = Padding.Empty;
            root.Controls.Add(contentHost, 0, 2);
            // BuildFooter has the side effect of assigning statusLabel, secondaryAction and
            // primaryAction.
            root.Controls.Add(BuildFooter(), 0, 3);
        }

        /// <summary>
        /// Header row: a stretching title block on the left and a fixed 500 px action area on the
        /// right, split into three equal buttons of about 166 px each.
        /// </summary>
        private Control BuildHeader()
        {
            var panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.BackColor = AppTheme.Panel;
            panel.Margin = Padding.Empty;

            var grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 2;
            grid.RowCount = 1;
            grid.BackColor = AppTheme.Panel;
            grid.Padding = new Padding(24, 10, 18, 8);
            grid.Margin = Padding.Empty;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 500));

            var title = new TableLayoutPanel();
            title.Dock = DockStyle.Fill;
            title.ColumnCount = 1;
            title.RowCount = 2;
            title.BackColor = AppTheme.Panel;
            title.Margin = Padding.Empty;
            // A 58/42 split with bottom-aligned title and top-aligned subtitle makes the two lines
            // meet near the middle of the header.
            title.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
            title.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
            title.Controls.Add(Label("AI视频工作台", 17.5f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            title.Controls.Add(Label("视频复刻、图文成片与智能替换，一站式生成带货视频", 9.2f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            grid.Controls.Add(title, 0, 0);

            var actions = new TableLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.ColumnCount = 3;
            actions.RowCount = 1;
            actions.BackColor = AppTheme.Panel;
            actions.Margin = Padding.Empty;
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            var importButton = Button("导入参考视频", false);
            var newImageButton = Button("新建图文视频", false);
            var batchButton = Button("批量生成", true);
            // Only the chosen file name reaches the status line; the path is not stored anywhere.
            importButton.Click += delegate { ChooseReferenceVideo(); };
            // SetStatus runs after ShowMode, so this message replaces the per-mode status text
            // that ShowMode(0) just wrote.
            newImageButton.Click += delegate
            {
                ShowMode(0);
                SetStatus("已切换到图片＋文字生成视频入口。");
            };
            // Same pattern as above: ShowMode(2) writes its own status, which this handler then
            // overwrites.
            batchButton.Click += delegate
            {
                ShowMode(2);
                SetStatus("批量任务界面已就绪；接入模型服务后可提交生成任务。");
            };
            actions.Controls.Add(importButton, 0, 0);
            actions.Controls.Add(newImageButton, 1, 0);
            actions.Controls.Add(batchButton, 2, 0);
            grid.Controls.Add(actions, 1, 0);
            panel.Controls.Add(grid);
            // Added after the grid, so it sits later in the z-order; WinForms docks in reverse
            // z-order, so this 1 px line claims the bottom strip first and the Fill grid takes
            // what remains without overlapping it.
            panel.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = AppTheme.Line });
            return panel;
        }

        /// <summary>
        /// Three fixed 190 px mode buttons, then a stretching column for the right-aligned caption.
        /// </summary>
        private Control BuildModeBar()
        {
            var panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.BackColor = AppTheme.Panel;
            panel.Margin = Padding.Empty;
            var grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 4;
            grid.RowCount = 1;
            grid.BackColor = AppTheme.Panel;
            grid.Padding = new Padding(22, 8, 22, 8);
            grid.Margin = Padding.Empty;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            string[] items = new string[] { "01  新建项目", "02  分镜工作台", "03  高级剪辑" };
            for (int i = 0; i < items.Length; i++)
            {
                // A per-iteration copy is needed because a C# for-loop variable is shared by every
                // closure; without it each button would call ShowMode(3) after the loop, which the
                // clamp turns into mode 2.
                int index = i;
                var button = Button(items[i], false);
                button.Margin = new Padding(0, 0, 10, 0);
                button.Click += delegate { ShowMode(index); };
                // Adding in loop order keeps list index == mode index, which ShowMode uses for
                // highlighting.
                modeButtons.Add(button);
                grid.Controls.Add(button, i, 0);
            }
            grid.Controls.Add(Label("统一项目 · 素材、分镜和生成记录自动衔接", 8.6f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleRight), 3, 0);
            panel.Controls.Add(grid);
            panel.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = AppTheme.Line });
            return panel;
        }

        /// <summary>
        /// Status text stretches in column 0; the two buttons take fixed 190 px and 235 px columns
        /// on the right.
        /// </summary>
        private Control BuildFooter()
        {
            var panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.BackColor = AppTheme.Panel;
            panel.Margin = Padding.Empty;
            var grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 3;
            grid.RowCount = 1;
            grid.BackColor = AppTheme.Panel;
            grid.Padding = new Padding(22, 11, 22, 11);
            grid.Margin = Padding.Empty;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235));

            // This initial text is replaced by the status that ShowMode(0) writes at the end of
            // the constructor.
            statusLabel = Label("AI视频界面已就绪", 9f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft);
            secondaryAction = Button("保存为草稿", false);
            primaryAction = Button("下一步：导入素材", true);
            secondaryAction.Click += delegate { HandleSecondaryAction(); };
            primaryAction.Click += delegate { HandlePrimaryAction(); };
            grid.Controls.Add(statusLabel, 0, 0);
            grid.Controls.Add(secondaryAction, 1, 0);
            grid.Controls.Add(primaryAction, 2, 0);
            panel.Controls.Add(grid);
            // Docked Top and added after the grid, so it is laid out first and gives a 1 px
            // divider above the footer content.
            panel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = AppTheme.Line });
            return panel;
        }

        /// <summary>
        /// Order inside: clamp, restyle mode buttons, swap the page, retitle footer buttons, then
        /// set status. Callers that want their own message must call SetStatus after this.
        /// </summary>
        private void ShowMode(int mode)
        {
            // Guards calls made before BuildUi has created the host; without it the content swap
            // below would throw.
            if (contentHost == null)
            {
                return;
            }
            // Clamp to 0..2: for example mode −1 becomes 0 and mode 5 becomes 2, so currentMode
            // never names a missing page.
            currentMode = Math.Max(0, Math.Min(2, mode));
            for (int i = 0; i < modeButtons.Count; i++)
            {
                // Exactly one button is styled active; when mode is 2, index 2 matches and indices
                // 0 and 1 get the inactive look.
                StyleModeButton(modeButtons[i], i == currentMode);
            }
            // Suspending layout keeps the host from laying out once per removal and once per
            // addition; the finally block resumes it even if a page builder throws.
            contentHost.SuspendLayout();
            try
            {
                // Copies the children into a list first, because Clear empties the collection
                // being read; each old page is then disposed so its controls and handles are
                // released rather than left alive after removal.
                var old = contentHost.Controls.Cast<Control>().ToList();
                contentHost.Controls.Clear();
                foreach (var control in old)
                {
                    control.Dispose();
                }
                // With the clamp above, only mode 2 reaches BuildAdvancedPage.
                Control content = currentMode == 0 ? BuildCreatePage() :
                    currentMode == 1 ? BuildStoryboardPage() : BuildAdvancedPage();
                content.Dock = DockStyle.Fill;
                contentHost.Controls.Add(content);
            }
            finally
            {
                contentHost.ResumeLayout(true);
            }
            // The footer exists once BuildUi has run; the check keeps ShowMode usable even if it
            // were called before the footer was built.
            if (secondaryAction != null && primaryAction != null)
            {
                secondaryAction.Text = currentMode == 0 ? "保存为草稿" :
                    currentMode == 1 ? "预览分镜" : "仅生成选中镜头";
                primaryAction.Text = currentMode == 0 ? "下一步：导入素材" :
                    currentMode == 1 ? "生成当前镜头" : "生成全部镜头";
            }
            // Status texts here are fixed literals per mode, including the shot counts and
            // duration; nothing is computed from the page.
            SetStatus(currentMode == 0 ? "请选择创作方式，可同时启用人物、背景和商品替换。" :
                currentMode == 1 ? "已分析 6 个镜头 · 预计生成 28 秒" :
                "6个镜头 · 已完成4个 · 生成中0个 · 待生成2个");
        }

        /// <summary>
        /// Create page: a 73% card with source choices, replacement options and project settings,
        /// and a 27% card summarising the settings.
        /// </summary>
        private Control BuildCreatePage()
        {
            var page = new TableLayoutPanel();
            page.Dock = DockStyle.Fill;
            page.ColumnCount = 2;
            page.RowCount = 1;
            page.BackColor = AppTheme.Bg;
            page.Padding = new Padding(18, 14, 18, 14);
            page.Margin = Padding.Empty;
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 73));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));

            var left = Card();
            left.Margin = new Padding(0, 0, 12, 0);
            var source = new TableLayoutPanel();
            source.Dock = DockStyle.Fill;
            source.ColumnCount = 1;
            source.RowCount = 5;
            source.BackColor = AppTheme.Panel;
            source.Padding = new Padding(18, 10, 18, 12);
            source.Margin = Padding.Empty;
            // Rows are 48 heading, 190 source cards, 42 sub-heading, remaining space for
            // replacement cards, 76 name/ratio strip. For a 600 px high table with 22 px vertical
            // padding, the replacement row gets 600 − 22 − 48 − 190 − 42 − 76 = 222 px.
            source.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            source.RowStyles.Add(new RowStyle(SizeType.Absolute, 190));
            source.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            source.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            source.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            source.Controls.Add(Label("你想怎样开始？", 13.5f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);

            var sourceButtons = new TableLayoutPanel();
            sourceButtons.Dock = DockStyle.Fill;
            sourceButtons.ColumnCount = 2;
            sourceButtons.RowCount = 1;
            sourceButtons.BackColor = AppTheme.Panel;
            sourceButtons.Margin = Padding.Empty;
            sourceButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            sourceButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Only the first card is passed selected = true, giving it the highlighted border,
            // tinted fill and an 8 px gap to its neighbour.
            sourceButtons.Controls.Add(CreateSourceCard("▶", "上传参考视频复刻", "复刻镜头结构、动作、节奏与文案", "video", true), 0, 0);
            sourceButtons.Controls.Add(CreateSourceCard("▧", "图片＋文字生成视频", "根据商品图片、卖点和文案自动成片", "product", false), 1, 0);
            source.Controls.Add(sourceButtons, 0, 1);
            source.Controls.Add(Label("可选：同时替换视频内容", 11f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 2);
            var replacements = new TableLayoutPanel();
            replacements.Dock = DockStyle.Fill;
            replacements.ColumnCount = 3;
            replacements.RowCount = 1;
            replacements.BackColor = AppTheme.Panel;
            replacements.Margin = Padding.Empty;
            // Three equal columns for the person, background and product cards.
            for (int i = 0; i < 3; i++) replacements.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            replacements.Controls.Add(CreateReplacementCard("替换人物", "替换为已授权的出镜人物", "person", "选择人物"), 0, 0);
            replacements.Controls.Add(CreateReplacementCard("替换背景", "替换为更匹配的场景背景", "background", "选择背景"), 1, 0);
            replacements.Controls.Add(CreateReplacementCard("替换商品", "替换为目标商品或同款变体", "product", "选择商品"), 2, 0);
            source.Controls.Add(replacements, 0, 3);

            var bottom = new TableLayoutPanel();
            bottom.Dock = DockStyle.Fill;
            bottom.ColumnCount = 4;
            bottom.RowCount = 2;
            bottom.BackColor = AppTheme.Panel;
            bottom.Margin = Padding.Empty;
            // Column widths 38/22/20/20: the name box takes the wide column, and the single
            // "ratio" caption in column 1 sits above the first of the three ratio buttons.
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            bottom.Controls.Add(Label("项目名称", 8.6f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            bottom.Controls.Add(Label("输出比例", 8.6f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 1, 0);
            var projectName = TextBox("花朵杯带货视频");
            bottom.Controls.Add(projectName, 0, 1);
            // The 9:16 button uses the primary style and a filled bullet, and the other two use
            // hollow squares, so 9:16 reads as the chosen ratio.
            var ratio916 = Button("●  9:16", true);
            ratio916.Margin = new Padding(6, 4, 6, 4);
            var ratio169 = Button("□  16:9", false);
            ratio169.Margin = new Padding(6, 4, 6, 4);
            var ratio11 = Button("□  1:1", false);
            // No right margin on the last button keeps it flush with the table's right edge.
            ratio11.Margin = new Padding(6, 4, 0, 4);
            bottom.Controls.Add(ratio916, 1, 1);
            bottom.Controls.Add(ratio169, 2, 1);
            bottom.Controls.Add(ratio11, 3, 1);
            source.Controls.Add(bottom, 0, 4);
            left.Controls.Add(source);
            page.Controls.Add(left, 0, 0);

            var right = Card();
            var summary = new TableLayoutPanel();
            summary.Dock = DockStyle.Fill;
            summary.ColumnCount = 1;
            // Nine rows: seven 54 px rows (title plus six summary rows), a 24 px caption row, then
            // the cost card taking the rest; fixed height is 7 × 54 + 24 = 402 px.
            summary.RowCount = 9;
            summary.BackColor = AppTheme.Panel;
            summary.Padding = new Padding(18);
            summary.Margin = Padding.Empty;
            summary.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            // The loop adds rows 1 through 6, which together with the row added just above gives
            // the seven 54 px rows.
            for (int i = 1; i < 7; i++) summary.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            summary.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            summary.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            summary.Controls.Add(Label("本次创作设置", 13f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            summary.Controls.Add(SummaryRow("素材来源", "参考视频", AppTheme.Primary), 0, 1);
            summary.Controls.Add(SummaryRow("人物替换", "已开启", AppTheme.Success), 0, 2);
            summary.Controls.Add(SummaryRow("背景替换", "已开启", AppTheme.Success), 0, 3);
            summary.Controls.Add(SummaryRow("商品替换", "已开启", AppTheme.Success), 0, 4);
            summary.Controls.Add(SummaryRow("预计时长", "30秒", AppTheme.Text), 0, 5);
            summary.Controls.Add(SummaryRow("草稿清晰度", "720P", AppTheme.Text), 0, 6);
            summary.Controls.Add(Label("预计消耗", 8.6f, FontStyle.Bold, AppTheme.Muted, ContentAlignment.BottomLeft), 0, 7);
            // Built directly instead of through Card() because it needs the soft background,
            // radius 9, a top margin and inner padding.
            var costCard = new CardPanel();
            costCard.Dock = DockStyle.Fill;
            costCard.BackColor = AppTheme.PanelSoft;
            costCard.BorderColor = AppTheme.Line;
            costCard.Radius = 9;
            costCard.Shadow = false;
            costCard.Margin = new Padding(0, 8, 0, 0);
            costCard.Padding = new Padding(12);
            // CRLF in the text puts the shot count and the draft note on separate lines inside one
            // label.
            costCard.Controls.Add(Label("6  个镜头\r\n先生成720P草稿，确认后再生成正式视频", 12f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleLeft));
            summary.Controls.Add(costCard, 0, 8);
            right.Controls.Add(summary);
            page.Controls.Add(right, 1, 0);
            return page;
        }

        /// <summary>
        /// Storyboard page in three columns: 27% asset library, 50% centre board, 23% shot
        /// settings.
        /// </summary>
        private Control BuildStoryboardPage()
        {
            var page = new TableLayoutPanel();
            page.Dock = DockStyle.Fill;
            page.ColumnCount = 3;
            page.RowCount = 1;
            page.BackColor = AppTheme.Bg;
            page.Padding = new Padding(14, 12, 14, 12);
            page.Margin = Padding.Empty;
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
            // false selects the widely spaced tab caption of the asset library.
            page.Controls.Add(CreateAssetLibrary(false), 0, 0);

            var center = Card();
            center.Margin = new Padding(10, 0, 10, 0);
            var board = new TableLayoutPanel();
            board.Dock = DockStyle.Fill;
            board.ColumnCount = 1;
            board.RowCount = 3;
            board.BackColor = AppTheme.Panel;
            board.Padding = new Padding(12);
            board.Margin = Padding.Empty;
            board.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            board.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Board rows: 42 px heading, stretching preview/editor row, 178 px shot strip at the
            // bottom.
            board.RowStyles.Add(new RowStyle(SizeType.Absolute, 178));
            board.Controls.Add(Label("分镜预览", 12f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            var upper = new TableLayoutPanel();
            upper.Dock = DockStyle.Fill;
            upper.ColumnCount = 2;
            upper.RowCount = 1;
            upper.BackColor = AppTheme.Panel;
            upper.Margin = Padding.Empty;
            upper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            upper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            // CompareMode = false makes the canvas draw one generated scene across its whole area.
            upper.Controls.Add(new AiVideoPreviewCanvas { Dock = DockStyle.Fill, CompareMode = false, Margin = new Padding(0, 0, 10, 0) }, 0, 0);
            upper.Controls.Add(CreateShotEditor(), 1, 0);
            board.Controls.Add(upper, 0, 1);
            board.Controls.Add(CreateStoryboardStrip(), 0, 2);
            center.Controls.Add(board);
            page.Controls.Add(center, 1, 0);
            page.Controls.Add(CreateShotSettings(), 2, 0);
            return page;
        }

        /// <summary>
        /// Advanced page in three columns: 23% asset library, 56% editor, 21% AI toolbox.
        /// </summary>
        private Control BuildAdvancedPage()
        {
            var page = new TableLayoutPanel();
            page.Dock = DockStyle.Fill;
            page.ColumnCount = 3;
            page.RowCount = 1;
            page.BackColor = AppTheme.Bg;
            page.Padding = new Padding(12, 10, 12, 10);
            page.Margin = Padding.Empty;
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 21));
            // true selects the compact caption, which names the first tab differently.
            page.Controls.Add(CreateAssetLibrary(true), 0, 0);

            var center = Card();
            center.Margin = new Padding(8, 0, 8, 0);
            var editor = new TableLayoutPanel();
            editor.Dock = DockStyle.Fill;
            editor.ColumnCount = 1;
            editor.RowCount = 3;
            editor.BackColor = AppTheme.Panel;
            editor.Padding = new Padding(10);
            editor.Margin = Padding.Empty;
            // Below a 40 px title the remaining height is split 58/42 between the comparison
            // canvas and the timeline.
            editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            editor.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
            editor.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
            editor.Controls.Add(Label("镜头04 / 06 · 使用场景　　　　　　　原视频　　● 生成效果", 11f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            // CompareMode = true splits the canvas into original and generated halves.
            editor.Controls.Add(new AiVideoPreviewCanvas { Dock = DockStyle.Fill, CompareMode = true, Margin = Padding.Empty }, 0, 1);
            editor.Controls.Add(CreateTimeline(), 0, 2);
            center.Controls.Add(editor);
            page.Controls.Add(center, 1, 0);
            page.Controls.Add(CreateAiToolbox(), 2, 0);
            return page;
        }

        /// <summary>
        /// The selected flag changes three things at once: right margin, border colour and
        /// background tint.
        /// </summary>
        private Control CreateSourceCard(string icon, string title, string subtitle, string kind, bool selected)
        {
            var card = Card();
            card.Margin = new Padding(0, 0, selected ? 8 : 0, 8);
            card.BorderColor = selected ? AppTheme.Primary : AppTheme.Line;
            card.BackColor = selected ? Color.FromArgb(248, 251, 255) : AppTheme.Panel;
            var grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 3;
            grid.RowCount = 2;
            // Copies the card colour so the inner table does not paint a different colour over the
            // tinted selected card.
            grid.BackColor = card.BackColor;
            grid.Padding = new Padding(14);
            grid.Margin = Padding.Empty;
            // Columns: 120 px thumbnail, 54 px icon, remaining width for title and subtitle.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            var thumb = new AiVideoAssetThumb { Dock = DockStyle.Fill, Kind = kind, Margin = new Padding(0, 0, 12, 0) };
            grid.Controls.Add(thumb, 0, 0);
            // The thumbnail spans both rows so the title and subtitle stack beside it.
            grid.SetRowSpan(thumb, 2);
            grid.Controls.Add(Label(icon, 18f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter), 1, 0);
            // Looks up the icon label that was just placed at column 1, row 0 to make it span both
            // rows; this depends on that cell holding the icon.
            grid.SetRowSpan(grid.GetControlFromPosition(1, 0), 2);
            grid.Controls.Add(Label(title, 11.4f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 2, 0);
            grid.Controls.Add(Label(subtitle, 8.3f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 2, 1);
            card.Controls.Add(grid);
            // Bound after the grid is added so the recursive BindClick reaches every child; a
            // click anywhere on the card reports the card's title.
            BindClick(card, delegate { SetStatus("已选择：" + title); });
            return card;
        }

        /// <summary>
        /// Replacement card: a toggle across the top, the subtitle and a thumbnail side by side,
        /// and a full-width picker button at the bottom.
        /// </summary>
        private Control CreateReplacementCard(string title, string subtitle, string kind, string buttonText)
        {
            var card = Card();
            card.Margin = new Padding(0, 0, 8, 0);
            var grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 2;
            grid.RowCount = 3;
            grid.BackColor = AppTheme.Panel;
            grid.Padding = new Padding(12);
            grid.Margin = Padding.Empty;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            // The toggle starts checked; its CheckedChanged handler (see Toggle) reports each
            // change in the status line.
            var toggle = Toggle(title, true);
            grid.Controls.Add(toggle, 0, 0);
            grid.SetColumnSpan(toggle, 2);
            grid.Controls.Add(Label(subtitle, 8.1f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            grid.Controls.Add(new AiVideoAssetThumb { Dock = DockStyle.Fill, Kind = kind, Margin = new Padding(8, 0, 0, 0) }, 1, 1);
            var button = Button(buttonText, false);
            button.Margin = new Padding(0, 5, 6, 0);
            // Captures title, so each card's button names its own replacement type in the status
            // text.
            button.Click += delegate { SetStatus(title + "素材选择器已就绪。"); };
            grid.Controls.Add(button, 0, 2);
            grid.SetColumnSpan(button, 2);
            card.Controls.Add(grid);
            return card;
        }

        /// <summary>
        /// Library layout: 42 px header, 52 px tab caption, then five rows of 20% each for the five
        /// sample assets.
        /// </summary>
        private Control CreateAssetLibrary(bool compact)
        {
            var card = Card();
            var panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 1;
            panel.RowCount = 7;
            panel.BackColor = AppTheme.Panel;
            panel.Padding = new Padding(12);
            panel.Margin = Padding.Empty;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            // Rows 2 through 6 add up to 5 × 20% = 100% of the space left after the two fixed
            // rows.
            for (int i = 2; i < 7; i++) panel.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            var head = new TableLayoutPanel();
            head.Dock = DockStyle.Fill;
            head.ColumnCount = 2;
            head.RowCount = 1;
            head.BackColor = AppTheme.Panel;
            head.Margin = Padding.Empty;
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            head.Controls.Add(Label("项目素材", 11.5f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            var upload = Button("＋ 上传素材", false);
            // Opens the same reference-video picker as the header's import button.
            upload.Click += delegate { ChooseReferenceVideo(); };
            head.Controls.Add(upload, 1, 0);
            panel.Controls.Add(head, 0, 0);
            panel.Controls.Add(Label(compact ? "参考视频　人物　商品　背景　音频" : "视频　　人物　　商品　　背景　　音频", 8.4f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleLeft), 0, 1);
            // Fixed sample entries; the kind string decides which placeholder AiVideoAssetThumb
            // draws, and "audio" draws bars.
            panel.Controls.Add(AssetRow("video", "花朵杯产品展示.mp4", "00:30 · 1080×1920"), 0, 2);
            panel.Controls.Add(AssetRow("person", "授权主播人物.jpg", "正面半身 · 已授权"), 0, 3);
            panel.Controls.Add(AssetRow("product", "花朵吸管玻璃杯.png", "800×800 · 商品原图"), 0, 4);
            panel.Controls.Add(AssetRow("background", "明亮生活场景.jpg", "1920×1080"), 0, 5);
            panel.Controls.Add(AssetRow("audio", "轻快活泼背景音乐.mp3", "02:15 · 2.1MB"), 0, 6);
            card.Controls.Add(panel);
            return card;
        }

        /// <summary>
        /// Each asset row has an 82 px thumbnail spanning both rows, then a bold title over a muted
        /// detail line.
        /// </summary>
        private Control AssetRow(string kind, string title, string detail)
        {
            var row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 2;
            row.RowCount = 2;
            row.BackColor = AppTheme.Panel;
            row.Margin = new Padding(0, 4, 0, 4);
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            var thumb = new AiVideoAssetThumb { Dock = DockStyle.Fill, Kind = kind, Margin = new Padding(0, 0, 10, 0) };
            row.Controls.Add(thumb, 0, 0);
            row.SetRowSpan(thumb, 2);
            row.Controls.Add(Label(title, 8.6f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 1, 0);
            row.Controls.Add(Label(detail, 7.7f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 1, 1);
            return row;
        }

        /// <summary>
        /// Shot editor rows: 42 px heading, 48 px duration field, then 34/33/33% of the rest for
        /// description, subtitle and note fields.
        /// </summary>
        private Control CreateShotEditor()
        {
            var card = Card();
            var grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 1;
            grid.RowCount = 5;
            grid.BackColor = AppTheme.Panel;
            grid.Padding = new Padding(12);
            grid.Margin = Padding.Empty;
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
            grid.Controls.Add(Label("镜头03　商品特写　　　　　　重点镜头", 10f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            grid.Controls.Add(Field("镜头时长", "3.0 秒"), 0, 1);
            grid.Controls.Add(Field("镜头描述", "商品特写，展示杯体细节与花朵装饰，突出高颜值设计。"), 0, 2);
            grid.Controls.Add(Field("画面字幕", "花朵装饰｜精致可爱｜食品级材质"), 0, 3);
            grid.Controls.Add(Field("镜头备注", "可选：输入补充要求"), 0, 4);
            card.Controls.Add(grid);
            return card;
        }

        /// <summary>
        /// Six equal cards for the six shots; 6 × 16.667% ≈ 100%.
        /// </summary>
        private Control CreateStoryboardStrip()
        {
            var strip = new TableLayoutPanel();
            strip.Dock = DockStyle.Fill;
            strip.ColumnCount = 6;
            strip.RowCount = 1;
            strip.BackColor = AppTheme.Panel;
            strip.Margin = new Padding(0, 10, 0, 0);
            string[] titles = new string[] { "开场钩子", "人物口播", "商品特写", "使用场景", "卖点展示", "行动引导" };
            string[] kinds = new string[] { "person", "video", "product", "background", "product", "person" };
            for (int i = 0; i < 6; i++)
            {
                // A column style is added on each pass, so the strip ends with six styles matching
                // ColumnCount.
                strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.667f));
                // Copied for the same closure reason as in BuildModeBar; otherwise every card
                // would report shot 07 and read past the end of titles.
                int index = i;
                var card = Card();
                card.Margin = new Padding(3);
                // Index 2 (shot 03) gets the primary border and title colour, matching the shot
                // shown in the shot editor heading.
                card.BorderColor = i == 2 ? AppTheme.Primary : AppTheme.Line;
                var grid = new TableLayoutPanel();
                grid.Dock = DockStyle.Fill;
                grid.ColumnCount = 1;
                grid.RowCount = 3;
                grid.BackColor = AppTheme.Panel;
                grid.Padding = new Padding(5);
                grid.Margin = Padding.Empty;
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                // "00" pads the number: i = 0 gives "01", i = 5 gives "06".
                grid.Controls.Add(Label((i + 1).ToString("00") + "　" + titles[i], 7.7f, FontStyle.Bold, i == 2 ? AppTheme.Primary : AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
                grid.Controls.Add(new AiVideoAssetThumb { Dock = DockStyle.Fill, Kind = kinds[i], Margin = Padding.Empty }, 0, 1);
                // Durations grow by 0.4 s per shot: i = 0 gives 2.8s and i = 5 gives 2.8 + 2.0 =
                // 4.8s; "0.0" rounds away floating-point residue and follows the current culture's
                // decimal separator.
                grid.Controls.Add(Label((2.8 + i * 0.4).ToString("0.0") + "s", 7.6f, FontStyle.Bold, AppTheme.Muted, ContentAlignment.MiddleRight), 0, 2);
                card.Controls.Add(grid);
                BindClick(card, delegate { SetStatus("已选中镜头 " + (index + 1).ToString("00") + " · " + titles[index]); });
                strip.Controls.Add(card, i, 0);
            }
            return strip;
        }

        /// <summary>
        /// Thirteen rows: 48, 34, 46, 34, five 48 px toggle rows, 36, 52, 52, then a stretching row
        /// for the closing note.
        /// </summary>
        private Control CreateShotSettings()
        {
            var card = Card();
            var grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 1;
            grid.RowCount = 13;
            grid.BackColor = AppTheme.Panel;
            grid.Padding = new Padding(14);
            grid.Margin = Padding.Empty;
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            // Rows 4 through 8 hold the five toggles added below.
            for (int i = 4; i < 9; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.Controls.Add(Label("当前镜头设置", 12f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            grid.Controls.Add(Label("画面内容", 9f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 1);
            grid.Controls.Add(Field("画面比例", "9:16　　3:4　　1:1　　16:9"), 0, 2);
            grid.Controls.Add(Label("智能替换", 9f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 3);
            grid.Controls.Add(Toggle("替换人物　授权主播人物.jpg", true), 0, 4);
            grid.Controls.Add(Toggle("替换背景　明亮生活场景.jpg", true), 0, 5);
            grid.Controls.Add(Toggle("替换商品　花朵吸管玻璃杯.png", true), 0, 6);
            grid.Controls.Add(Toggle("保持主体一致性", true), 0, 7);
            grid.Controls.Add(Toggle("生成前人工确认", true), 0, 8);
            grid.Controls.Add(Label("运镜与时长", 9f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 9);
            grid.Controls.Add(Field("运镜方式", "镜头推进"), 0, 10);
            grid.Controls.Add(Field("镜头时长", "3.0 秒"), 0, 11);
            var note = Label("真实生成服务尚未配置。当前版本用于确认UI、素材和分镜流程。", 8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.BottomLeft);
            // Turning ellipsis off lets the long note wrap across lines instead of being cut to
            // one line with "…".
            note.AutoEllipsis = false;
            grid.Controls.Add(note, 0, 12);
            card.Controls.Add(grid);
            return card;
        }

        /// <summary>
        /// Timeline card: the top 50% holds six shot tiles and the rest is split 17/16/17 among
        /// three waveform tracks.
        /// </summary>
        private Control CreateTimeline()
        {
            var card = new CardPanel();
            card.Dock = DockStyle.Fill;
            card.BackColor = Color.FromArgb(250, 252, 255);
            card.BorderColor = AppTheme.Line;
            card.Radius = 8;
            card.Shadow = false;
            card.Margin = new Padding(0, 8, 0, 0);
            card.Padding = new Padding(8);
            var grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 1;
            grid.RowCount = 4;
            grid.BackColor = card.BackColor;
            grid.Margin = Padding.Empty;
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 17));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 16));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 17));
            var shots = new TableLayoutPanel();
            shots.Dock = DockStyle.Fill;
            shots.ColumnCount = 6;
            shots.RowCount = 1;
            shots.BackColor = card.BackColor;
            shots.Margin = Padding.Empty;
            string[] titles = new string[] { "01 开场", "02 口播", "03 特写", "04 场景", "05 卖点", "06 引导" };
            string[] kinds = new string[] { "person", "person", "product", "background", "product", "person" };
            for (int i = 0; i < 6; i++)
            {
                shots.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.667f));
                var shot = new TableLayoutPanel();
                shot.Dock = DockStyle.Fill;
                shot.ColumnCount = 1;
                shot.RowCount = 2;
                // Tile index 3 (shot 04) is highlighted, matching the "04 / 06" heading above the
                // comparison canvas.
                shot.BackColor = i == 3 ? AppTheme.PanelSoft : AppTheme.Panel;
                shot.Margin = new Padding(3);
                shot.Padding = new Padding(4);
                shot.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
                shot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                shot.Controls.Add(Label(titles[i], 7.5f, FontStyle.Bold, i == 3 ? AppTheme.Primary : AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
                shot.Controls.Add(new AiVideoAssetThumb { Dock = DockStyle.Fill, Kind = kinds[i], Margin = Padding.Empty }, 0, 1);
                shots.Controls.Add(shot, i, 0);
            }
            grid.Controls.Add(shots, 0, 0);
            // The three tracks differ only in title and colour; AiWaveTrack derives its wave shape
            // from x and height alone, so all three draw the same pattern.
            grid.Controls.Add(WaveTrack("配音", Color.FromArgb(104, 157, 247)), 0, 1);
            grid.Controls.Add(WaveTrack("字幕", Color.FromArgb(61, 124, 244)), 0, 2);
            grid.Controls.Add(WaveTrack("音乐", Color.FromArgb(139, 177, 246)), 0, 3);
            card.Controls.Add(grid);
            return card;
        }

        /// <summary>
        /// Toolbox rows alternate captions and content; the nine fixed rows add up to 44 + 38 + 64
        /// + 38 + 70 + 38 + 70 + 38 + 84 = 484 px, and the parameters card takes whatever remains.
        /// </summary>
        private Control CreateAiToolbox()
        {
            var card = Card();
            var grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 1;
            grid.RowCount = 10;
            grid.BackColor = AppTheme.Panel;
            grid.Padding = new Padding(12);
            grid.Margin = Padding.Empty;
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.Controls.Add(Label("AI工具箱", 12f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            grid.Controls.Add(Label("复刻设置", 9f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 1);
            grid.Controls.Add(Label("● 镜头结构　 ● 动作节奏　 ● 字幕文案", 8f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleLeft), 0, 2);
            grid.Controls.Add(Label("人物替换", 9f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 3);
            grid.Controls.Add(ReplaceRow("person", "原人物　→　授权主播", "更换人物"), 0, 4);
            grid.Controls.Add(Label("背景替换", 9f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 5);
            grid.Controls.Add(ReplaceRow("background", "当前背景　→　生活场景", "更换背景"), 0, 6);
            grid.Controls.Add(Label("商品替换", 9f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 7);
            grid.Controls.Add(ReplaceRow("product", "原商品　→　花朵吸管杯", "精准合成"), 0, 8);
            var paramsCard = new CardPanel();
            paramsCard.Dock = DockStyle.Fill;
            paramsCard.BackColor = AppTheme.PanelAlt;
            paramsCard.BorderColor = AppTheme.Line;
            paramsCard.Radius = 7;
            paramsCard.Shadow = false;
            paramsCard.Padding = new Padding(10);
            paramsCard.Margin = new Padding(0, 8, 0, 0);
            // Three lines of fixed parameter text in one label, separated by CRLF.
            paramsCard.Controls.Add(Label("生成参数\r\n9:16 竖屏　　720P 草稿\r\n主体一致性　━━━━━━━━ 85%", 8.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft));
            grid.Controls.Add(paramsCard, 0, 9);
            card.Controls.Add(grid);
            return card;
        }

        /// <summary>
        /// Row layout: 54 px thumbnail, stretching description, 82 px action button.
        /// </summary>
        private Control ReplaceRow(string kind, string text, string action)
        {
            var row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 3;
            row.RowCount = 1;
            row.BackColor = AppTheme.PanelAlt;
            row.Padding = new Padding(6);
            row.Margin = Padding.Empty;
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82));
            row.Controls.Add(new AiVideoAssetThumb { Dock = DockStyle.Fill, Kind = kind, Margin = Padding.Empty }, 0, 0);
            row.Controls.Add(Label(text, 7.7f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            var button = Button(action, false);
            // Captures action, so each row's button names its own action in the status text.
            button.Click += delegate { SetStatus(action + "设置已打开。"); };
            row.Controls.Add(button, 2, 0);
            return row;
        }

        private Control WaveTrack(string title, Color color)
        {
            // Only the title and colour vary; the waveform itself is computed in
            // AiWaveTrack.OnPaint.
            return new AiWaveTrack { Dock = DockStyle.Fill, TrackTitle = title, WaveColor = color, Margin = new Padding(0, 2, 0, 2) };
        }

        /// <summary>
        /// Label on the left 55%, right-aligned value on the right 45%, with the value colour
        /// chosen by the caller.
        /// </summary>
        private Control SummaryRow(string title, string value, Color valueColor)
        {
            var row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 2;
            row.RowCount = 1;
            row.BackColor = AppTheme.Panel;
            row.Margin = Padding.Empty;
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            row.Controls.Add(Label(title, 8.5f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            row.Controls.Add(Label(value, 8.7f, FontStyle.Bold, valueColor, ContentAlignment.MiddleRight), 1, 0);
            return row;
        }

        /// <summary>
        /// Read-only field look: an 86 px muted caption and the value inside a rounded box; the
        /// value label wraps instead of ellipsising so long descriptions stay readable.
        /// </summary>
        private Control Field(string title, string value)
        {
            var row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.ColumnCount = 2;
            row.RowCount = 1;
            row.BackColor = AppTheme.Panel;
            row.Margin = new Padding(0, 3, 0, 3);
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.Controls.Add(Label(title, 8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            var box = new CardPanel();
            box.Dock = DockStyle.Fill;
            box.BackColor = AppTheme.PanelAlt;
            box.BorderColor = AppTheme.Line;
            box.Radius = 6;
            box.Shadow = false;
            box.Padding = new Padding(8, 2, 8, 2);
            box.Margin = Padding.Empty;
            var valueLabel = Label(value, 8f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft);
            valueLabel.AutoEllipsis = false;
            box.Controls.Add(valueLabel);
            row.Controls.Add(box, 1, 0);
            return row;
        }

        private CheckBox Toggle(string text, bool value)
        {
            var toggle = new CheckBox();
            toggle.Text = text;
            // Checked is set before the handler below is attached, so building the toggle does not
            // write a status message.
            toggle.Checked = value;
            toggle.Dock = DockStyle.Fill;
            toggle.AutoSize = false;
            toggle.FlatStyle = FlatStyle.Flat;
            toggle.ForeColor = AppTheme.Text;
            toggle.BackColor = Color.Transparent;
            toggle.Font = AppTheme.Font(8.5f, FontStyle.Bold);
            toggle.Padding = new Padding(2, 0, 0, 0);
            toggle.Cursor = Cursors.Hand;
            // Reads toggle.Checked when the event fires, so the message always reflects the new
            // state, with the captured text as prefix.
            toggle.CheckedChanged += delegate { SetStatus(text + (toggle.Checked ? "：已开启" : "：已关闭")); };
            return toggle;
        }

        /// <summary>
        /// Common card shell; callers override margin, border or background as needed, as
        /// CreateSourceCard does for the selected card.
        /// </summary>
        private CardPanel Card()
        {
            return new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 10,
                Shadow = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
        }

        /// <summary>
        /// Every label fills its cell with a transparent background and ellipsis on overflow;
        /// callers turn ellipsis off where text must wrap.
        /// </summary>
        private Label Label(string text, float size, FontStyle style, Color color, ContentAlignment align)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = align,
                Font = AppTheme.Font(size, style),
                ForeColor = color,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                Margin = Padding.Empty
            };
        }

        /// <summary>
        /// Shared button factory; primary selects the theme's emphasised style, and callers may
        /// replace the default 5/4 margin afterwards.
        /// </summary>
        private RoundedButton Button(string text, bool primary)
        {
            var button = new RoundedButton();
            button.Text = text;
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(5, 4, 5, 4);
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.Font = AppTheme.Font(8.6f, FontStyle.Bold);
            AppTheme.StyleButton(button, primary);
            return button;
        }

        /// <summary>
        /// Single-line text box with a fixed border; its text is not read anywhere.
        /// </summary>
        private TextBox TextBox(string text)
        {
            var box = new TextBox();
            box.Text = text;
            box.Dock = DockStyle.Fill;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.Font = AppTheme.Font(9f, FontStyle.Regular);
            box.ForeColor = AppTheme.Text;
            box.BackColor = AppTheme.Panel;
            box.Margin = new Padding(0, 6, 8, 6);
            return box;
        }

        /// <summary>
        /// These colours are assigned after AppTheme.StyleButton, so they are the values the mode
        /// buttons end up with; active buttons get a light blue fill, primary-coloured text and a
        /// blue border.
        /// </summary>
        private void StyleModeButton(RoundedButton button, bool active)
        {
            AppTheme.StyleButton(button, active);
            button.BackColor = active ? Color.FromArgb(239, 246, 255) : AppTheme.Panel;
            button.ForeColor = active ? AppTheme.Primary : AppTheme.Text;
            button.BorderColor = active ? Color.FromArgb(204, 222, 255) : AppTheme.Line;
            button.HoverBackColor = Color.FromArgb(244, 248, 255);
            button.DownBackColor = Color.FromArgb(232, 241, 255);
            // Asks for a repaint so the new colours appear at once.
            button.Invalidate();
        }

        /// <summary>
        /// WinForms does not pass a child's click on to its parent, so the handler is attached to
        /// the control and, recursively, to every descendant present at call time; controls added
        /// later get no handler.
        /// </summary>
        private void BindClick(Control control, Action action)
        {
            // A null control or action ends that branch of the recursion quietly.
            if (control == null || action == null)
            {
                return;
            }
            control.Cursor = Cursors.Hand;
            control.Click += delegate { action(); };
            foreach (Control child in control.Controls)
            {
                BindClick(child, action);
            }
        }

        /// <summary>
        /// The dialog is disposed by the using block whether or not a file is picked; cancelling
        /// leaves the status unchanged.
        /// </summary>
        private void ChooseReferenceVideo()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "选择参考视频";
                // Two filter entries: common video extensions, and all files.
                dialog.Filter = "视频文件|*.mp4;*.mov;*.avi;*.mkv|所有文件|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SetStatus("已选择参考视频：" + Path.GetFileName(dialog.FileName));
                }
            }
        }

        /// <summary>
        /// Only writes a status message chosen by the current mode; nothing is saved or generated
        /// here.
        /// </summary>
        private void HandleSecondaryAction()
        {
            SetStatus(currentMode == 0 ? "草稿已保存到本地项目。" :
                currentMode == 1 ? "分镜预览已更新。" : "已选择镜头04，等待接入AI视频模型。 ");
        }

        /// <summary>
        /// Mode 0 advances to the storyboard; modes 1 and 2 only raise an informational notice.
        /// </summary>
        private void HandlePrimaryAction()
        {
            if (currentMode == 0)
            {
                ShowMode(1);
                // Written after ShowMode(1) so this message replaces that mode's default status
                // text.
                SetStatus("素材配置已保留，已进入分镜工作台。");
                // The return keeps mode 0 from also reaching the notice below.
                return;
            }
            InlineWorkspaceFeedback.Notice(this, "AI视频界面和本地任务框架已经就绪。\r\n\r\n真实生成尚未配置模型服务、API密钥和计费策略，因此本次不会提交生成任务。", "AI视频", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Central place for all status updates; calls made before BuildFooter are dropped by the
        /// null check.
        /// </summary>
        private void SetStatus(string text)
        {
            if (statusLabel != null)
            {
                statusLabel.Text = text;
            }
        }

        /// <summary>
        /// Placeholder thumbnail control; Kind picks among audio bars, a cup, a room, or a person
        /// (with a cup when Kind is "video").
        /// </summary>
        private sealed class AiVideoAssetThumb : Control
        {
            public string Kind { get; set; }

            public AiVideoAssetThumb()
            {
                Kind = "video";
                // User painting with double buffering avoids flicker, and ResizeRedraw repaints
                // the whole control whenever its size changes.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A 1 px inset with width − 3 keeps the outline inside the control: with Width 100
                // the rectangle spans x 1..98 and the pen's extra pixel lands on 98, not past 99.
                // Max(2, …) keeps the size positive for very small controls.
                var bounds = new Rectangle(1, 1, Math.Max(2, Width - 3), Math.Max(2, Height - 3));
                using (var fill = new SolidBrush(Color.FromArgb(247, 250, 255)))
                {
                    g.FillRectangle(fill, bounds);
                }
                using (var border = new Pen(AppTheme.Line))
                {
                    g.DrawRectangle(border, bounds);
                }
                // Case-insensitive checks run in order; null or any other unmatched Kind falls
                // through to the person drawing, and only "video" adds the cup.
                if (string.Equals(Kind, "audio", StringComparison.OrdinalIgnoreCase))
                {
                    DrawAudio(g, bounds);
                    return;
                }
                if (string.Equals(Kind, "product", StringComparison.OrdinalIgnoreCase))
                {
                    DrawCup(g, bounds, true);
                    return;
                }
                if (string.Equals(Kind, "background", StringComparison.OrdinalIgnoreCase))
                {
                    DrawRoom(g, bounds);
                    return;
                }
                DrawPerson(g, bounds, string.Equals(Kind, "video", StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Drawn as three layered ellipses (hair, then face over it, then body), all sized as
            /// fractions of r so the figure scales with the control.
            /// </summary>
            internal static void DrawPerson(Graphics g, Rectangle r, bool withProduct)
            {
                float centerX = r.Left + r.Width * 0.48f;
                float headY = r.Top + r.Height * 0.28f;
                using (var hair = new SolidBrush(Color.FromArgb(55, 43, 47)))
                {
                    g.FillEllipse(hair, centerX - r.Width * 0.18f, headY - r.Height * 0.17f, r.Width * 0.36f, r.Height * 0.38f);
                }
                using (var skin = new SolidBrush(Color.FromArgb(250, 218, 198)))
                {
                    g.FillEllipse(skin, centerX - r.Width * 0.11f, headY - r.Height * 0.1f, r.Width * 0.22f, r.Height * 0.25f);
                }
                using (var body = new SolidBrush(Color.FromArgb(238, 238, 242)))
                {
                    // The body ellipse starts at 50% height and is 58% tall, so it runs 8% past
                    // r's bottom edge.
                    g.FillEllipse(body, centerX - r.Width * 0.27f, r.Top + r.Height * 0.5f, r.Width * 0.54f, r.Height * 0.58f);
                }
                if (withProduct)
                {
                    // The cup box starts at 55% across and 40% down, at least 16×22 px: for a
                    // 100×80 rectangle at the origin that is (55, 32) with size 32×40.
                    DrawCup(g, new Rectangle((int)(r.Left + r.Width * 0.55f), (int)(r.Top + r.Height * 0.4f), Math.Max(16, (int)(r.Width * 0.32f)), Math.Max(22, (int)(r.Height * 0.5f))), true);
                }
            }

            internal static void DrawCup(Graphics g, Rectangle r, bool flower)
            {
                // The cup takes 46% × 62% of its box, at least 12×18, centred: for a 32×40 box,
                // cupWidth = 14.72, cupHeight = 24.8, and x sits 8.64 px in from the left.
                float cupWidth = Math.Max(12f, r.Width * 0.46f);
                float cupHeight = Math.Max(18f, r.Height * 0.62f);
                float x = r.Left + (r.Width - cupWidth) / 2f;
                float y = r.Top + (r.Height - cupHeight) / 2f;
                // Alpha 90 makes the glass translucent so whatever lies behind it still shows
                // through.
                using (var glass = new SolidBrush(Color.FromArgb(90, 212, 226, 239)))
                {
                    g.FillRectangle(glass, x, y + cupHeight * 0.22f, cupWidth, cupHeight * 0.7f);
                }
                using (var outline = new Pen(Color.FromArgb(130, 132, 151), 1.3f))
                {
                    g.DrawRectangle(outline, x, y + cupHeight * 0.22f, cupWidth, cupHeight * 0.7f);
                }
                using (var lid = new SolidBrush(Color.FromArgb(153, 102, 188)))
                {
                    // The same brush paints the lid band (slightly wider than the cup) and the
                    // straw rising above it.
                    g.FillRectangle(lid, x - 2f, y + cupHeight * 0.13f, cupWidth + 4f, cupHeight * 0.16f);
                    g.FillRectangle(lid, x + cupWidth * 0.44f, y - cupHeight * 0.07f, cupWidth * 0.12f, cupHeight * 0.46f);
                    if (flower)
                    {
                        float flowerX = x + cupWidth * 0.58f;
                        float flowerY = y + cupHeight * 0.5f;
                        float petal = Math.Max(3f, cupWidth * 0.18f);
                        // Five petals spaced 72° apart on a circle of radius petal around the
                        // flower centre; petal is at least 3 px so the flower stays visible on
                        // small cups.
                        for (int i = 0; i < 5; i++)
                        {
                            double angle = Math.PI * 2 * i / 5d;
                            g.FillEllipse(lid, flowerX + (float)Math.Cos(angle) * petal - petal / 2f, flowerY + (float)Math.Sin(angle) * petal - petal / 2f, petal, petal);
                        }
                        using (var center = new SolidBrush(Color.FromArgb(244, 203, 100)))
                        {
                            g.FillEllipse(center, flowerX - petal * 0.35f, flowerY - petal * 0.35f, petal * 0.7f, petal * 0.7f);
                        }
                    }
                }
            }

            /// <summary>
            /// Paints over the whole of r (wall, window with a white cross frame, table and two
            /// leaf shapes), so any earlier fill in r is hidden.
            /// </summary>
            internal static void DrawRoom(Graphics g, Rectangle r)
            {
                using (var wall = new SolidBrush(Color.FromArgb(249, 246, 236)))
                {
                    g.FillRectangle(wall, r);
                }
                using (var window = new SolidBrush(Color.FromArgb(219, 238, 245)))
                {
                    g.FillRectangle(window, r.Left + r.Width * 0.12f, r.Top + r.Height * 0.12f, r.Width * 0.42f, r.Height * 0.42f);
                }
                using (var frame = new Pen(Color.White, 2f))
                {
                    g.DrawLine(frame, r.Left + r.Width * 0.33f, r.Top + r.Height * 0.12f, r.Left + r.Width * 0.33f, r.Top + r.Height * 0.54f);
                    g.DrawLine(frame, r.Left + r.Width * 0.12f, r.Top + r.Height * 0.33f, r.Left + r.Width * 0.54f, r.Top + r.Height * 0.33f);
                }
                using (var table = new SolidBrush(Color.FromArgb(205, 177, 145)))
                {
                    g.FillRectangle(table, r.Left + r.Width * 0.25f, r.Top + r.Height * 0.68f, r.Width * 0.58f, r.Height * 0.1f);
                }
                using (var plant = new SolidBrush(Color.FromArgb(102, 161, 111)))
                {
                    g.FillEllipse(plant, r.Left + r.Width * 0.73f, r.Top + r.Height * 0.26f, r.Width * 0.12f, r.Height * 0.28f);
                    g.FillEllipse(plant, r.Left + r.Width * 0.65f, r.Top + r.Height * 0.31f, r.Width * 0.13f, r.Height * 0.24f);
                }
            }

            /// <summary>
            /// Vertical bars every 5 px with height 4 + |sin(x·0.19)| × 26% of r's height on each
            /// side of the middle; for a 40 px tall r the half-height ranges from 4 to 14.4 px.
            /// </summary>
            private static void DrawAudio(Graphics g, Rectangle r)
            {
                using (var pen = new Pen(AppTheme.Primary, 1.5f))
                {
                    float middle = r.Top + r.Height / 2f;
                    for (int x = r.Left + 6; x < r.Right - 5; x += 5)
                    {
                        // Uses the absolute x coordinate, so the pattern depends on where r sits,
                        // not only on its width.
                        float amplitude = 4f + (float)(Math.Abs(Math.Sin(x * 0.19)) * r.Height * 0.26f);
                        g.DrawLine(pen, (float)x, middle - amplitude, (float)x, middle + amplitude);
                    }
                }
            }
        }

        /// <summary>
        /// Preview canvas that draws either one generated scene or, in CompareMode, original and
        /// generated scenes side by side.
        /// </summary>
        private sealed class AiVideoPreviewCanvas : Control
        {
            public bool CompareMode { get; set; }

            public AiVideoPreviewCanvas()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var bounds = new Rectangle(1, 1, Math.Max(2, Width - 3), Math.Max(2, Height - 3));
                if (CompareMode)
                {
                    // Integer halving gives the remainder to the right side: a 201 px width splits
                    // into 100 and 101.
                    var original = new Rectangle(bounds.Left, bounds.Top, bounds.Width / 2, bounds.Height);
                    var generated = new Rectangle(original.Right, bounds.Top, bounds.Width - original.Width, bounds.Height);
                    DrawScene(g, original, false);
                    DrawScene(g, generated, true);
                    using (var divider = new Pen(AppTheme.Primary, 2f))
                    {
                        // The divider sits on the shared edge, drawn after both scenes so neither
                        // one paints over it.
                        g.DrawLine(divider, original.Right, bounds.Top, original.Right, bounds.Bottom);
                    }
                    // Tags come last so they lie on top of the scene drawing.
                    DrawTag(g, original, "原视频", false);
                    DrawTag(g, generated, "生成效果", true);
                }
                else
                {
                    DrawScene(g, bounds, true);
                }
                using (var border = new Pen(AppTheme.Line))
                {
                    g.DrawRectangle(border, bounds);
                }
            }

            /// <summary>
            /// The generated variant paints the room (which covers the background fill) and a
            /// flowered cup; the original keeps the grey fill and draws a plain white box where the
            /// cup would be.
            /// </summary>
            private static void DrawScene(Graphics g, Rectangle r, bool generated)
            {
                using (var background = new SolidBrush(generated ? Color.FromArgb(249, 246, 236) : Color.FromArgb(237, 240, 245)))
                {
                    g.FillRectangle(background, r);
                }
                if (generated)
                {
                    AiVideoAssetThumb.DrawRoom(g, r);
                }
                // The person occupies the middle half of the width and 80% of the height, starting
                // 10% from the top.
                var person = new Rectangle(r.Left + r.Width / 4, r.Top + r.Height / 10, r.Width / 2, r.Height * 4 / 5);
                AiVideoAssetThumb.DrawPerson(g, person, false);
                // Integer arithmetic places the product at 55%/36% of r with at least 28×44 px, so
                // it overlaps the person's right side.
                var product = new Rectangle(r.Left + r.Width * 55 / 100, r.Top + r.Height * 36 / 100, Math.Max(28, r.Width / 5), Math.Max(44, r.Height / 2));
                if (generated)
                {
                    AiVideoAssetThumb.DrawCup(g, product, true);
                }
                else
                {
                    using (var fill = new SolidBrush(Color.White))
                    {
                        g.FillRectangle(fill, product.Left + product.Width / 4, product.Top + product.Height / 3, product.Width / 2, product.Height / 3);
                    }
                    using (var outline = new Pen(Color.FromArgb(160, 166, 177)))
                    {
                        g.DrawRectangle(outline, product.Left + product.Width / 4, product.Top + product.Height / 3, product.Width / 2, product.Height / 3);
                    }
                }
                string caption = generated ? "花朵吸管杯  颜值与实用并存" : "这款杯子颜值很高";
                // A 26 px caption band, 8 px in from the sides and ending 8 px above the bottom
                // edge; its width is at least 20 px.
                var captionRect = new Rectangle(r.Left + 8, r.Bottom - 34, Math.Max(20, r.Width - 16), 26);
                // Alpha 150 makes the dark band semi-transparent over the scene.
                using (var captionBack = new SolidBrush(Color.FromArgb(150, 25, 31, 42)))
                {
                    g.FillRectangle(captionBack, captionRect);
                }
                using (var font = AppTheme.Font(8.2f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(g, caption, font, captionRect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            }

            private static void DrawTag(Graphics g, Rectangle r, string text, bool primary)
            {
                // A fixed 72×26 px tag, 8 px in from the top-left corner of its half.
                var tag = new Rectangle(r.Left + 8, r.Top + 8, 72, 26);
                using (var fill = new SolidBrush(primary ? AppTheme.Primary : Color.FromArgb(95, 104, 121)))
                {
                    g.FillRectangle(fill, tag);
                }
                using (var font = AppTheme.Font(7.8f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(g, text, font, tag, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            }
        }

        /// <summary>
        /// Waveform strip with a title on the left and bars whose shape depends only on x and the
        /// control height.
        /// </summary>
        private sealed class AiWaveTrack : Control
        {
            public string TrackTitle { get; set; }

            public Color WaveColor { get; set; }

            public AiWaveTrack()
            {
                TrackTitle = "音频";
                WaveColor = AppTheme.Primary;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var background = new SolidBrush(Color.FromArgb(237, 244, 255)))
                {
                    // Fills the whole client area, because the wave and title do not cover every
                    // pixel.
                    g.FillRectangle(background, 0, 0, Width, Height);
                }
                using (var font = AppTheme.Font(7.3f, FontStyle.Bold))
                {
                    // The title goes in a 44 px column starting at x = 6; a null title is drawn as
                    // empty text instead of failing.
                    TextRenderer.DrawText(g, TrackTitle ?? string.Empty, font, new Rectangle(6, 0, 44, Height), AppTheme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                }
                using (var pen = new Pen(WaveColor, 1.1f))
                {
                    float middle = Height / 2f;
                    // Bars start at x = 54, clear of the title column, and repeat every 4 px up to
                    // 5 px short of the right edge.
                    for (int x = 54; x < Width - 5; x += 4)
                    {
                        // Half-height is 2 + |sin(x·0.17)·cos(x·0.07)| × max(3, 32% of height): a
                        // 20 px track reaches at most 2 + 6.4 = 8.4 px, while an 8 px track uses
                        // the floor of 3 and reaches at most 5 px.
                        float amplitude = 2f + (float)(Math.Abs(Math.Sin(x * 0.17) * Math.Cos(x * 0.07)) * Math.Max(3f, Height * 0.32f));
                        g.DrawLine(pen, (float)x, middle - amplitude, (float)x, middle + amplitude);
                    }
                }
            }
        }
    }
}
