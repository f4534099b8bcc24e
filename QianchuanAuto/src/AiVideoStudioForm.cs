/*
 * Builds a three-page wizard window for composing AI product videos. Its six-step bar, cards and
 * previews are filled with fixed sample content and drawn by custom painted controls. InitializeUi
 * lays out the header, step bar, content host and footer once. ShowPage then replaces the content
 * host's single child, and UpdateChrome rewrites the titles, header buttons, footer buttons and
 * status line for that page. Step clicks, footer buttons and cards all go through ShowPage,
 * HandlePrimaryAction and SetStatus, which share currentPage and currentStatusText. BuildWebState
 * and ExecuteWebCommandAsync expose the same state and actions to a host by command name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class AiVideoStudioForm : Form
    {
        /// <summary>
        /// Shared palette for the form and its nested painted controls. Being static lets the
        /// nested classes use it without a form reference. The chrome and the create page draw with
        /// these colors, while the storyboard and generate pages draw mostly with AppTheme colors.
        /// </summary>
        private static readonly Color AiBg = Color.FromArgb(247, 249, 252);
        private static readonly Color AiPanel = Color.White;
        private static readonly Color AiPanelSoft = Color.FromArgb(246, 249, 255);
        private static readonly Color AiLine = Color.FromArgb(221, 232, 247);
        private static readonly Color AiPrimary = Color.FromArgb(11, 107, 253);
        private static readonly Color AiPrimaryDark = Color.FromArgb(4, 83, 224);
        private static readonly Color AiText = Color.FromArgb(22, 36, 56);
        private static readonly Color AiMuted = Color.FromArgb(105, 116, 139);
        private static readonly Color AiSuccess = Color.FromArgb(28, 195, 126);

        /// <summary>
        /// Holds one painted step per entry of stepNames, in the same order, so index i here is
        /// step i+1. UpdateChrome walks this list to mark exactly one step as active.
        /// </summary>
        private readonly List<AiVideoProgressStep> stepButtons;
        private readonly string[] stepNames;
        private Label pageTitle;
        private Label pageSubtitle;
        private FlowLayoutPanel headerActions;
        private FlowLayoutPanel footerActions;
        private Panel contentHost;
        private Label statusLabel;
        private RoundedButton footerSecondary;
        private RoundedButton footerMiddle;
        private RoundedButton footerPrimary;
        /// <summary>
        /// Kept as fields so ApplyResponsiveChromeMetrics can change these heights after the root
        /// table is built. The content row between them is percent-sized and takes whatever height
        /// is left.
        /// </summary>
        private RowStyle headerRowStyle;
        private RowStyle stepRowStyle;
        private RowStyle footerRowStyle;

        /// <summary>
        /// Stays within 0 to 2 whenever ShowPage sets it, and the six steps map onto these three
        /// pages. The compose web command writes it directly without rebuilding the page.
        /// </summary>
        private int currentPage;
        /// <summary>
        /// Mirrors the last SetStatus text even while the status label is hidden on page 0, so
        /// BuildWebState can still report it.
        /// </summary>
        private string currentStatusText;
        /// <summary>
        /// Holds only the file name from the last accepted dialog, without its folder. It is empty
        /// until a file is chosen, and a cancelled dialog leaves the previous name in place.
        /// </summary>
        private string selectedReferenceVideoName;
        private string selectedAssetName;

        public AiVideoStudioForm()
        {
            stepButtons = new List<AiVideoProgressStep>();
            // Six step titles. The step bar creates one AiVideoProgressStep for each and numbers
            // them 01 to 06.
            stepNames = new[] { "创建项目", "导入素材", "AI分析", "智能替换", "生成视频", "审核导出" };
            // Seeds the status with the same text page 0 shows, so BuildWebState returns a
            // meaningful value before any action.
            currentStatusText = "ⓘ  此步骤只创建项目，不会消耗正式生成额度";
            selectedReferenceVideoName = string.Empty;
            selectedAssetName = string.Empty;

            // Must run last: it reads stepNames and the fields set above. It ends by calling
            // ShowPage(0), which needs stepButtons already filled.
            InitializeUi();
        }

        // ================================================================ UI
        private void InitializeUi()
        {
            Text = "AI视频";
            // With no border and Dock Fill the form can sit inside a parent control as a panel.
            // Dock has an effect only in that case.
            FormBorderStyle = FormBorderStyle.None;
            Dock = DockStyle.Fill;
            BackColor = AiBg;
            Font = UiFont(9.2F);
            // Turning off automatic scaling keeps every size below in raw pixels;
            // ApplyResponsiveChromeMetrics applies its own height-based scale instead.
            AutoScaleMode = AutoScaleMode.None;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiBg,
                ColumnCount = 1,
                RowCount = 4,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // These are the base heights at scale 1. ApplyResponsiveChromeMetrics overwrites them
            // with rounded multiples of these same numbers.
            headerRowStyle = new RowStyle(SizeType.Absolute, 112F);
            stepRowStyle = new RowStyle(SizeType.Absolute, 94F);
            footerRowStyle = new RowStyle(SizeType.Absolute, 108F);
            root.RowStyles.Add(headerRowStyle);
            root.RowStyles.Add(stepRowStyle);
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(footerRowStyle);

            // Rows are 0 header, 1 step bar, 2 page content and 3 footer. BuildStepBar and
            // BuildFooter also fill stepButtons and the footer button fields that UpdateChrome
            // relies on.
            root.Controls.Add(BuildHeader(), 0, 0);
            root.Controls.Add(BuildStepBar(), 0, 1);

            contentHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AiBg,
                Padding = new Padding(14, 12, 14, 10)
            };
            root.Controls.Add(contentHost, 0, 2);
            root.Controls.Add(BuildFooter(), 0, 3);

            Controls.Add(root);
            // Re-derives the chrome sizes on every resize. The direct call after it covers the
            // starting size, because no resize has to follow construction.
            SizeChanged += delegate { ApplyResponsiveChromeMetrics(); };
            ApplyResponsiveChromeMetrics();
            // Page 0 is built only now, once contentHost, the header fields and the footer fields
            // all exist.
            ShowPage(0);
        }

        /// <summary>
        /// Computes a scale of client height divided by 1000, clamped to 1 through 1.25, and
        /// multiplies the three fixed row heights and the content padding by it. Any height up to
        /// 1000 keeps the base sizes. Example: a height of 1120 gives scale 1.12, so the header is
        /// 125, the step bar 105 and the footer 121. The padding becomes 16 left and right, 13 top
        /// and 11 bottom.
        /// </summary>
        private void ApplyResponsiveChromeMetrics()
        {
            // Math.Max(1, …) keeps the ratio positive for a zero-height client area, such as a
            // minimized window. The outer clamp then raises it to 1 in any case.
            float scale = Math.Max(1F, Math.Min(1.25F, Math.Max(1, ClientSize.Height) / 1000F));
            if (headerRowStyle != null)
                headerRowStyle.Height = (float)Math.Round(112F * scale);
            if (stepRowStyle != null)
                stepRowStyle.Height = (float)Math.Round(94F * scale);
            if (footerRowStyle != null)
                footerRowStyle.Height = (float)Math.Round(108F * scale);
            if (contentHost != null)
            {
                int horizontal = Math.Max(10, (int)Math.Round(14F * scale));
                contentHost.Padding = new Padding(horizontal,
                    Math.Max(8, (int)Math.Round(12F * scale)),
                    horizontal,
                    Math.Max(8, (int)Math.Round(10F * scale)));
            }
        }

        /// <summary>
        /// Returns a white panel with the title and subtitle on the left. On the right is an empty
        /// right-to-left button strip that UpdateChrome refills for each page.
        /// </summary>
        private Control BuildHeader()
        {
            var header = new Panel { Dock = DockStyle.Fill, BackColor = AiPanel, Padding = new Padding(28, 18, 24, 12) };

            var title = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            title.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            title.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            pageTitle = Label("创建AI带货视频", 20F, FontStyle.Bold, AiText);
            pageTitle.TextAlign = ContentAlignment.MiddleLeft;

            pageSubtitle = Label("选择素材来源，AI将自动完成分析、分镜、替换与生成", 10F, FontStyle.Regular, AiMuted);
            pageSubtitle.TextAlign = ContentAlignment.TopLeft;

            title.Controls.Add(pageTitle, 0, 0);
            title.Controls.Add(pageSubtitle, 0, 1);

            headerActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 440,
                BackColor = AiPanel,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 10, 0, 0)
            };

            // Docking works from the last-added control backward. headerActions, added after
            // title, therefore claims its 440 pixel right strip first, and the Fill title table
            // takes the rest.
            header.Controls.Add(title);
            header.Controls.Add(headerActions);
            return header;
        }

        /// <summary>
        /// Builds the six-column progress bar. Each step's click maps six steps onto three pages:
        /// steps 01–02 open page 0, 03–04 open page 1 and 05–06 open page 2. Clicking 04 therefore
        /// shows the storyboard page, and UpdateChrome then highlights step 03.
        /// </summary>
        private Control BuildStepBar()
        {
            var wrap = new Panel { Dock = DockStyle.Fill, BackColor = AiPanel, Padding = new Padding(26, 8, 24, 0) };
            // Paints a one-pixel divider along the bottom edge, separating the bar from the
            // content row.
            wrap.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var pen = new Pen(AiLine))
                    e.Graphics.DrawLine(pen, 0, wrap.Height - 1, wrap.Width, wrap.Height - 1);
            };

            var bar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                ColumnCount = 6,
                RowCount = 1,
                Padding = Padding.Empty
            };
            for (int i = 0; i < 6; i++)
                bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.6667F));
            bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            for (int i = 0; i < stepNames.Length; i++)
            {
                // A per-iteration copy is needed because a for-loop variable is a single shared
                // variable. A lambda capturing i directly would see 6 once the loop has finished.
                int index = i;
                // The "00" format pads to two digits, so i = 0 gives "01". Only the last step has
                // no dashed connector, because no step follows it.
                var step = new AiVideoProgressStep
                {
                    StepNumber = (i + 1).ToString("00"),
                    TitleText = stepNames[i],
                    Dock = DockStyle.Fill,
                    ShowConnector = i < stepNames.Length - 1,
                    Margin = Padding.Empty,
                    Font = UiFont(11F)
                };
                step.Click += delegate
                {
                    if (index <= 1)
                    {
                        ShowPage(0);
                        return;
                    }
                    if (index <= 3)
                    {
                        ShowPage(1);
                        return;
                    }
                    ShowPage(2);
                };
                stepButtons.Add(step);
                bar.Controls.Add(step, i, 0);
            }

            wrap.Controls.Add(bar);
            return wrap;
        }

        /// <summary>
        /// Builds the footer, with status text filling the left and a right-to-left button strip on
        /// the right. The three buttons are created once here. UpdateChrome changes their text,
        /// width and visibility per page instead of rebuilding them.
        /// </summary>
        private Control BuildFooter()
        {
            var footer = new Panel { Dock = DockStyle.Fill, BackColor = AiPanel, Padding = new Padding(24, 12, 24, 12) };
            footer.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var pen = new Pen(AiLine))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };

            statusLabel = Label("ⓘ  此步骤只创建项目，不会消耗正式生成额度", 9.2F, FontStyle.Regular, AiMuted);
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.TextAlign = ContentAlignment.MiddleCenter;

            footerActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 660,
                BackColor = AiPanel,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            footerPrimary = Button("下一步：导入素材  ›", true);
            footerPrimary.Height = 58;
            footerPrimary.Width = 250;
            footerPrimary.Margin = new Padding(10, 0, 0, 0);
            // Every page's primary action goes through HandlePrimaryAction, which branches on
            // currentPage.
            footerPrimary.Click += delegate { HandlePrimaryAction(); };

            footerMiddle = Button("生成5秒镜头预览", false);
            footerMiddle.Height = 58;
            footerMiddle.Width = 190;
            footerMiddle.Margin = new Padding(10, 0, 0, 0);
            // Shows the same notice as the previewShot web command. It changes neither the page
            // nor the status.
            footerMiddle.Click += delegate
            {
                InlineWorkspaceFeedback.Notice(this,
                    "5秒镜头预览的界面与任务入口已就绪。接入视频生成模型后，将从当前分镜创建低成本预览。",
                    "AI视频",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            };

            footerSecondary = Button("保存为草稿", false);
            footerSecondary.Height = 58;
            footerSecondary.Width = 145;
            footerSecondary.Margin = new Padding(10, 0, 0, 0);
            // The footer draft button only writes a status line, and its text is the same on every
            // page. The saveDraft web command instead picks a page-specific text.
            footerSecondary.Click += delegate { SetStatus("✓  当前AI视频项目已保存为本地草稿"); };

            footer.Controls.Add(statusLabel);
            // Because the flow runs right to left, the primary button added first sits at the far
            // right. The middle button sits to its left, and the secondary button is leftmost.
            footerActions.Controls.Add(footerPrimary);
            footerActions.Controls.Add(footerMiddle);
            footerActions.Controls.Add(footerSecondary);
            // footerActions is added after statusLabel, so it docks first into its 660 pixel right
            // strip. The Fill status label gets the remaining width.
            footer.Controls.Add(footerActions);
            return footer;
        }

        // ================================================================ PAGES
        private void ShowPage(int page)
        {
            // Clamps the request into 0 to 2, so -1 shows page 0 and 5 shows page 2. It then
            // replaces contentHost's child with a freshly built page; no controls or edits from
            // the previous page are kept. Layout is suspended during the swap, so the new page is
            // laid out once, after it is added.
            currentPage = Math.Max(0, Math.Min(2, page));
            contentHost.SuspendLayout();
            contentHost.Controls.Clear();

            // UpdateChrome resets the status line to the page's default text. Any caller that
            // wants a different status must call SetStatus after ShowPage, as HandlePrimaryAction
            // does.
            UpdateChrome();
            if (currentPage == 0)
                contentHost.Controls.Add(BuildCreatePage());
            else if (currentPage == 1)
                contentHost.Controls.Add(BuildStoryboardPage());
            else
                contentHost.Controls.Add(BuildGeneratePage());
            contentHost.ResumeLayout(true);
        }

        /// <summary>
        /// Maps pages 0, 1 and 2 to steps 0, 2 and 4 (shown as 01, 03 and 05). That step alone is
        /// marked active and bold, then each step is invalidated so the change is painted. The
        /// header buttons are rebuilt for the page, and the footer buttons' texts, widths and
        /// visibility are set again.
        /// </summary>
        private void UpdateChrome()
        {
            int activeStep = currentPage == 0 ? 0 : currentPage == 1 ? 2 : 4;
            for (int i = 0; i < stepButtons.Count; i++)
            {
                bool active = i == activeStep;
                stepButtons[i].Active = active;
                stepButtons[i].Font = UiFont(11F, active ? FontStyle.Bold : FontStyle.Regular);
                stepButtons[i].Invalidate();
            }

            // Clearing first stops header buttons from piling up across page switches. Because the
            // panel flows right to left, the first button added ends up rightmost.
            headerActions.Controls.Clear();
            if (currentPage == 0)
            {
                pageTitle.Text = "创建AI带货视频";
                pageSubtitle.Text = "选择素材来源，AI将自动完成分析、分镜、替换与生成";
                AddHeaderAction("生成记录", false, delegate { SetStatus("已打开历史生成记录入口"); });
                AddHeaderAction("我的项目", false, delegate { SetStatus("已打开我的AI视频项目入口"); });
                footerSecondary.Text = "保存为草稿";
                footerSecondary.Visible = true;
                footerMiddle.Visible = false;
                footerPrimary.Text = "下一步：导入素材  ›";
                footerPrimary.Width = 250;
                // Page 0 hides the status label, but SetStatus still records the text, so
                // BuildWebState reports it.
                statusLabel.Visible = false;
                SetStatus("ⓘ  此步骤只创建项目，不会消耗正式生成额度");
                return;
            }
            if (currentPage == 1)
            {
                pageTitle.Text = "AI分析与分镜";
                pageSubtitle.Text = "确认AI拆解结果，逐镜头编辑画面、字幕、运镜与替换素材";
                AddHeaderAction("保存草稿", false, delegate { SetStatus("✓  分镜修改已保存为本地草稿"); });
                footerSecondary.Text = "预览分镜";
                footerSecondary.Visible = true;
                footerMiddle.Text = "生成5秒镜头预览";
                footerMiddle.Visible = true;
                footerPrimary.Text = "确认分镜并进入精细编辑";
                footerPrimary.Width = 250;
                statusLabel.Visible = true;
                // The shot count and video length in this status are fixed text and are not
                // counted from any data.
                SetStatus("✓  已分析 6 个镜头 · 预计成片 28 秒");
                return;
            }
            pageTitle.Text = "AI视频生成与合成";
            pageSubtitle.Text = "全部镜头生成完成后，合成字幕、配音、音乐与转场";
            AddHeaderAction("保存项目", false, delegate { SetStatus("✓  当前生成项目已保存"); });
            AddHeaderAction("生成任务", true, delegate { SetStatus("已打开生成任务列表"); });
            footerSecondary.Text = "重新生成选中镜头";
            footerSecondary.Visible = true;
            footerSecondary.Width = 170;
            footerMiddle.Text = "批量重新生成镜头";
            footerMiddle.Visible = true;
            footerMiddle.Width = 180;
            footerPrimary.Text = "合成完整视频";
            footerPrimary.Width = 240;
            statusLabel.Visible = true;
            SetStatus("✓  6 个镜头 · 已完成 6 个 · 可合成完整视频");
        }

        /// <summary>
        /// Creates a 190 by 50 header button and appends it to headerActions. Only the two page-0
        /// labels get an icon glyph; every other label gets an empty IconText.
        /// </summary>
        private void AddHeaderAction(string text, bool primary, EventHandler handler)
        {
            var btn = Button(text, primary);
            btn.Width = 190;
            btn.Height = 50;
            btn.Margin = new Padding(8, 0, 0, 0);
            btn.Font = UiFont(10.2F, FontStyle.Bold);
            btn.IconText = text == "生成记录" ? "◷" :
                           text == "我的项目" ? "▤" : string.Empty;
            btn.IconSize = 26;
            btn.IconBackColor = AiPanelSoft;
            btn.IconForeColor = AiPrimary;
            btn.IconBorderColor = AiLine;
            btn.TextAlign = ContentAlignment.MiddleCenter;
            btn.Click += handler;
            headerActions.Controls.Add(btn);
        }

        // ---------------- 创建页：素材来源 + 替换选项 + 创作设置 ----------------
        private Control BuildCreatePage()
        {
            // Builds page 0 as a two-column table, 73.5% form and 26.5% sidebar. The root table is
            // docked to the top rather than filled. applyCreatePageLayout sets its height to 99.5%
            // of the canvas whenever the canvas resizes; a 600 pixel canvas gives 597.
            var canvas = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AiBg,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                BackColor = AiBg,
                ColumnCount = 2,
                RowCount = 1
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 73.5F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26.5F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var form = Card();
            form.Margin = new Padding(0, 0, 12, 0);
            var formBody = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                Padding = new Padding(16, 10, 16, 10),
                ColumnCount = 1,
                RowCount = 5
            };
            // The rows are a fixed 70 pixel heading, 44% source cards, a fixed 44 pixel
            // replacement header, 40% replacement cards and 16% project settings. The percent rows
            // share only the height left after the fixed rows.
            formBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            formBody.RowStyles.Add(new RowStyle(SizeType.Percent, 44F));
            formBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            formBody.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            formBody.RowStyles.Add(new RowStyle(SizeType.Percent, 16F));

            formBody.Controls.Add(Label("你想怎样开始？", 13.5F, FontStyle.Bold, AiText), 0, 0);

            var sources = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AiPanel, ColumnCount = 2, RowCount = 1 };
            sources.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            sources.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            sources.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            sources.Controls.Add(CreateSourceCard(true), 0, 0);
            sources.Controls.Add(CreateSourceCard(false), 1, 0);
            formBody.Controls.Add(sources, 0, 1);

            var replaceHeader = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AiPanel, ColumnCount = 2, RowCount = 1 };
            replaceHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
            replaceHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            var replaceTitle = Label("可选：同时替换视频内容", 11.2F, FontStyle.Bold, AiText);
            replaceTitle.TextAlign = ContentAlignment.MiddleLeft;
            var replaceHint = Label("ⓘ  以下选项可自由组合，AI将智能匹配并生成自然效果", 8.4F, FontStyle.Regular, AiMuted);
            replaceHint.TextAlign = ContentAlignment.MiddleRight;
            replaceHeader.Controls.Add(replaceTitle, 0, 0);
            replaceHeader.Controls.Add(replaceHint, 1, 0);
            formBody.Controls.Add(replaceHeader, 0, 2);

            var replaceGroups = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AiPanel, ColumnCount = 3, RowCount = 1 };
            for (int i = 0; i < 3; i++)
                replaceGroups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            replaceGroups.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The third argument selects each card's margins, description text, button label and
            // thumbnail drawing in CreateReplacementCard.
            replaceGroups.Controls.Add(CreateReplacementCard("人物替换", "AI生成|本地上传|人物库", "person"), 0, 0);
            replaceGroups.Controls.Add(CreateReplacementCard("背景替换", "AI生成|本地上传|背景库", "background"), 1, 0);
            replaceGroups.Controls.Add(CreateReplacementCard("商品替换", "本地上传|商品库", "product"), 2, 0);
            formBody.Controls.Add(replaceGroups, 0, 3);

            var bottomSettings = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0, 8, 0, 0)
            };
            bottomSettings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54F));
            bottomSettings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F));
            bottomSettings.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // CreateSettingGroup chooses margins from the title text, so the left group gets
            // spacing on its right and the right group gets spacing on its left.
            bottomSettings.Controls.Add(CreateSettingGroup("项目名称", CreateProjectNameField()), 0, 0);
            bottomSettings.Controls.Add(CreateSettingGroup("输出比例", CreateRatioSelector()), 1, 0);
            formBody.Controls.Add(bottomSettings, 0, 4);
            form.Controls.Add(formBody);

            var sidebar = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AiBg, ColumnCount = 1, RowCount = 3 };
            sidebar.RowStyles.Add(new RowStyle(SizeType.Percent, 62F));
            sidebar.RowStyles.Add(new RowStyle(SizeType.Percent, 28F));
            sidebar.RowStyles.Add(new RowStyle(SizeType.Percent, 10F));

            // The six rows share the height equally at 16.667% each. Their values are fixed text
            // and do not follow the toggles or choices elsewhere on the page.
            var summary = TitledCard("本次创作设置");
            var summaryBody = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                RowCount = 6,
                ColumnCount = 1,
                Padding = new Padding(12, 52, 12, 10)
            };
            for (int i = 0; i < 6; i++)
                summaryBody.RowStyles.Add(new RowStyle(SizeType.Percent, 16.667F));
            summaryBody.Controls.Add(CreateSummaryStatusRow("video", "参考视频", "已选择", AiPrimary), 0, 0);
            summaryBody.Controls.Add(CreateSummaryStatusRow("person", "替换人物", "已开启", AiSuccess), 0, 1);
            summaryBody.Controls.Add(CreateSummaryStatusRow("background", "替换背景", "已开启", AiSuccess), 0, 2);
            summaryBody.Controls.Add(CreateSummaryStatusRow("product", "替换商品", "已开启", AiSuccess), 0, 3);
            summaryBody.Controls.Add(CreateSummaryStatusRow("time", "预计时长", "30秒", AiText), 0, 4);
            summaryBody.Controls.Add(CreateSummaryStatusRow("quality", "清晰度", "720P", AiText), 0, 5);
            summary.Controls.Add(summaryBody);
            sidebar.Controls.Add(summary, 0, 0);
            sidebar.Controls.Add(CreateEstimateCard(), 0, 1);

            root.Controls.Add(form, 0, 0);
            root.Controls.Add(sidebar, 1, 0);
            canvas.Controls.Add(root);
            // Returns early while the canvas has no height, such as before its first layout, so
            // root never gets a zero or negative height. Max and Min keep the result between 1 and
            // the canvas height.
            Action applyCreatePageLayout = delegate
            {
                Size canvasSize = canvas.ClientSize;
                if (canvasSize.Height <= 0)
                    return;
                int rootHeight = (int)Math.Round(canvas.ClientSize.Height * 0.995F);
                root.Height = Math.Max(1, Math.Min(canvas.ClientSize.Height, rootHeight));
            };
            canvas.SizeChanged += delegate
            {
                applyCreatePageLayout();
            };
            // Called once directly because the canvas may already have a size, and SizeChanged
            // fires only on later changes.
            applyCreatePageLayout();
            return canvas;
        }

        /// <summary>
        /// Builds one of the two start-option cards. The reference-video card is drawn as the
        /// chosen one, with a thicker primary border and a filled dot; these are set once here and
        /// clicks never move them. On the reference card, a click on the glyph or anywhere else
        /// opens the video picker. On the other card, either kind of click only sets a status line,
        /// and the two texts differ.
        /// </summary>
        private Control CreateSourceCard(bool referenceVideo)
        {
            var card = Card();
            card.Margin = referenceVideo
                ? new Padding(24, 4, 16, 5)
                : new Padding(20, 4, 0, 5);
            card.BorderColor = referenceVideo ? AiPrimary : AiLine;
            card.BorderWidth = referenceVideo ? 1.5F : 1F;
            // The 1.5 pixel border gets 2 pixels of padding so the body does not paint over it;
            // the 1 pixel border gets 1.
            card.Padding = referenceVideo
                ? new Padding(2)
                : new Padding(1);
            card.Radius = 10;
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                Padding = new Padding(14, 14, 14, 12),
                ColumnCount = 2,
                RowCount = 1
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var thumb = new AiVideoUiThumb
            {
                Dock = DockStyle.Fill,
                Kind = referenceVideo ? "video" : "product-grid",
                Badge = referenceVideo ? "00:30" : string.Empty,
                Margin = referenceVideo
                    ? new Padding(48, 34, 6, 34)
                    : new Padding(42, 34, 8, 34)
            };

            var glyph = new AiVideoUploadGlyph
            {
                Glyph = referenceVideo ? "upload" : "document",
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
                Size = new Size(84, 84),
                MinimumSize = new Size(84, 84),
                Margin = new Padding(0, 0, 0, 4)
            };
            glyph.Click += delegate
            {
                if (referenceVideo)
                {
                    ChooseReferenceVideo();
                    return;
                }
                SetStatus("已选择图片 + 文字生成视频");
            };

            var text = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                Padding = referenceVideo
                    ? new Padding(20, 10, 8, 10)
                    : new Padding(26, 10, 8, 10),
                RowCount = 3,
                ColumnCount = 1
            };
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 44F));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 36F));
            var title = Label(referenceVideo ? "上传参考视频复刻" : "图片 + 文字生成视频", 12.6F, FontStyle.Bold, AiText);
            title.TextAlign = ContentAlignment.BottomLeft;
            var detail = Label(referenceVideo
                ? "复刻镜头结构、动作、\r\n节奏与文案"
                : "根据商品图片、卖点和文案\r\n自动成片", 10.2F, FontStyle.Regular, AiMuted);
            detail.TextAlign = ContentAlignment.TopLeft;
            text.Controls.Add(glyph, 0, 0);
            text.Controls.Add(title, 0, 1);
            text.Controls.Add(detail, 0, 2);

            body.Controls.Add(thumb, 0, 0);
            body.Controls.Add(text, 1, 0);
            card.Controls.Add(body);
            // The dot sits at a fixed 10,10 position inside the card, overlapping the docked body.
            // BringToFront keeps it drawn above the body.
            var dot = new AiVideoChoiceDot
            {
                Active = referenceVideo,
                Location = new Point(10, 10),
                Size = new Size(28, 28)
            };
            card.Controls.Add(dot);
            dot.BringToFront();

            // BindClick wires every control in the card, because a click on a child never reaches
            // its parent. The glyph is excluded since it already has its own handler. A glyph
            // click therefore runs a single handler, and the file dialog opens only once.
            BindClick(card, delegate
            {
                if (referenceVideo)
                {
                    ChooseReferenceVideo();
                    return;
                }
                SetStatus("已选择【图片 + 文字生成视频】，下一步将根据卖点自动拆分镜头");
            }, new Control[] { glyph });
            return card;
        }

        /// <summary>
        /// Builds one replacement card. kind sets the outer margins so the three columns sit evenly
        /// spaced, and it also picks the description, the button label and the thumbnail. For the
        /// description and button, any kind other than person or background is treated as product.
        /// </summary>
        private Control CreateReplacementCard(string title, string sources, string kind)
        {
            var card = Card();
            card.Margin = kind == "product"
                ? new Padding(8, 4, 0, 2)
                : kind == "background"
                    ? new Padding(4, 4, 4, 2)
                    : new Padding(0, 4, 8, 2);
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                Padding = new Padding(12, 8, 12, 10),
                ColumnCount = 1,
                RowCount = 2
            };
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                ColumnCount = 2,
                RowCount = 1
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52F));
            header.Controls.Add(Label(title, 11F, FontStyle.Bold, AiText), 0, 0);
            header.Controls.Add(Toggle(true), 1, 0);
            body.Controls.Add(header, 0, 0);

            var replaceBody = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AiPanel, ColumnCount = 2, RowCount = 1 };
            replaceBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
            replaceBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
            replaceBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var info = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0, 8, 8, 4)
            };
            info.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            info.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            var replacementText = kind == "person"
                ? "替换为更合适的\r\n出镜人物"
                : kind == "background"
                    ? "替换为更匹配的\r\n场景背景"
                    : "替换为目标商品\r\n或同款变体";
            var replacementDetail = Label(replacementText, 8.7F, FontStyle.Regular, AiMuted);
            replacementDetail.TextAlign = ContentAlignment.MiddleLeft;
            info.Controls.Add(replacementDetail, 0, 0);
            var action = Button(kind == "person" ? "选择人物" : kind == "background" ? "选择背景" : "选择商品", false);
            action.Dock = DockStyle.Fill;
            action.Margin = new Padding(0, 6, 8, 3);
            action.Font = UiFont(8.8F, FontStyle.Bold);
            // title is captured by the lambda, so each card's button reports its own name.
            action.Click += delegate { SetStatus("已打开" + title + "素材选择，可使用AI生成、本地上传或素材库"); };
            info.Controls.Add(action, 0, 1);
            replaceBody.Controls.Add(info, 0, 0);
            replaceBody.Controls.Add(new AiVideoUiThumb
            {
                Dock = DockStyle.Fill,
                Kind = kind,
                Margin = new Padding(2, 11, 0, 11)
            }, 1, 0);
            body.Controls.Add(replaceBody, 0, 1);

            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// Stacks a bold caption over an editor, at 36% and 64% of the height. The margins depend
        /// on the exact title: "项目名称" gets 12 pixels on the right, and anything else gets 12 on the
        /// left.
        /// </summary>
        private Control CreateSettingGroup(string titleText, Control editor)
        {
            var group = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                ColumnCount = 1,
                RowCount = 2,
                Margin = titleText == "项目名称" ? new Padding(0, 0, 12, 0) : new Padding(12, 0, 0, 0)
            };
            group.RowStyles.Add(new RowStyle(SizeType.Percent, 36F));
            group.RowStyles.Add(new RowStyle(SizeType.Percent, 64F));
            var label = Label(titleText, 9.2F, FontStyle.Bold, AiText);
            label.TextAlign = ContentAlignment.BottomLeft;
            group.Controls.Add(label, 0, 0);
            // Overwrites any margin the editor already had, leaving a 5 pixel gap under the
            // caption.
            editor.Margin = new Padding(0, 5, 0, 0);
            group.Controls.Add(editor, 0, 1);
            return group;
        }

        /// <summary>
        /// A borderless text box beside a 70 pixel counter column, wrapped in a card. The card
        /// supplies the visible border and the rounded corners.
        /// </summary>
        private Control CreateProjectNameField()
        {
            var card = Card();
            card.Radius = 8;
            card.Shadow = false;
            card.BorderColor = AiLine;
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(10, 3, 8, 3)
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var box = TextBox("花朵杯带货视频", false);
            box.BorderStyle = BorderStyle.None;
            box.Margin = new Padding(0, 6, 6, 4);
            var counter = Label("8/50", 8.1F, FontStyle.Regular, AiMuted);
            counter.TextAlign = ContentAlignment.MiddleRight;
            body.Controls.Add(box, 0, 0);
            body.Controls.Add(counter, 1, 0);
            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// One sidebar summary line: a 40 pixel icon, then the name and value splitting the rest
        /// 55/45, with a light rule painted along the bottom.
        /// </summary>
        private Control CreateSummaryStatusRow(string iconKind, string name, string value, Color valueColor)
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                ColumnCount = 3,
                RowCount = 1
            };
            row.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var pen = new Pen(Color.FromArgb(236, 242, 250)))
                    e.Graphics.DrawLine(pen, 0, row.Height - 1, row.Width, row.Height - 1);
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 40F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));

            var icon = new AiVideoSummaryIcon
            {
                Dock = DockStyle.Fill,
                Kind = iconKind,
                Margin = new Padding(5, 7, 7, 7)
            };
            var nameLabel = Label(name, 8.9F, FontStyle.Regular, AiMuted);
            nameLabel.TextAlign = ContentAlignment.MiddleLeft;
            var valueLabel = Label(value, 8.9F, FontStyle.Regular, valueColor);
            valueLabel.TextAlign = ContentAlignment.MiddleRight;

            row.Controls.Add(icon, 0, 0);
            row.Controls.Add(nameLabel, 1, 0);
            row.Controls.Add(valueLabel, 2, 0);
            return row;
        }

        /// <summary>
        /// A fixed 42 pixel heading row and a fixed 48 pixel note row surround a flexible middle
        /// row. That row holds the cost icon, a large figure and its unit.
        /// </summary>
        private Control CreateEstimateCard()
        {
            var card = Card();
            card.Margin = new Padding(0, 10, 0, 0);
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(18, 12, 18, 14)
            };
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            body.Controls.Add(Label("预计消耗", 12F, FontStyle.Bold, AiText), 0, 0);

            var number = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                ColumnCount = 3,
                RowCount = 1
            };
            number.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
            number.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));
            number.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            number.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            number.Controls.Add(new AiVideoSummaryIcon
            {
                Dock = DockStyle.Fill,
                Kind = "cost",
                Margin = new Padding(3, 9, 7, 9)
            }, 0, 0);
            var money = Label("6", 27F, FontStyle.Regular, AiPrimary);
            money.TextAlign = ContentAlignment.MiddleCenter;
            number.Controls.Add(money, 1, 0);
            var unit = Label("个镜头", 9.7F, FontStyle.Bold, AiText);
            unit.TextAlign = ContentAlignment.MiddleLeft;
            number.Controls.Add(unit, 2, 0);
            body.Controls.Add(number, 0, 1);

            var note = Label("根据镜头数量和复杂度，实际消耗可能调整", 8F, FontStyle.Regular, AiMuted);
            note.TextAlign = ContentAlignment.MiddleLeft;
            body.Controls.Add(note, 0, 2);
            card.Controls.Add(body);
            return card;
        }

        // ---------------- 分镜页：素材库 + 分镜编辑 + 镜头设置 ----------------
        private Control BuildStoryboardPage()
        {
            // Builds page 1 with three columns at 25/50/25: the asset library, a middle card and
            // the shot settings card. The middle card holds a heading, a preview canvas beside the
            // shot editor, and a 188 pixel shot strip. All content is fixed sample data.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Bg,
                ColumnCount = 3,
                RowCount = 1
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            root.Controls.Add(CreateAssetLibrary(), 0, 0);
            var middle = Card();
            middle.Margin = new Padding(10, 0, 10, 0);
            var middleBody = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Padding = new Padding(12, 10, 12, 10), ColumnCount = 1, RowCount = 3 };
            middleBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            middleBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            middleBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 188F));
            middleBody.Controls.Add(Label("分镜预览", 11.4F, FontStyle.Bold, AppTheme.Text), 0, 0);
            var canvasRow = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 2, RowCount = 1 };
            canvasRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46F));
            canvasRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54F));
            canvasRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            canvasRow.Controls.Add(new AiVideoUiCanvas { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 6), CompareMode = false }, 0, 0);
            canvasRow.Controls.Add(CreateShotEditor(), 1, 0);
            middleBody.Controls.Add(canvasRow, 0, 1);
            middleBody.Controls.Add(CreateStoryboardStrip(), 0, 2);
            middle.Controls.Add(middleBody);
            root.Controls.Add(middle, 1, 0);
            root.Controls.Add(CreateShotSettings(), 2, 0);
            return root;
        }

        /// <summary>
        /// Lists four sample assets under a five-tab segment bar. Only the upload button opens a
        /// real file dialog, through ChooseAssetFile.
        /// </summary>
        private Control CreateAssetLibrary()
        {
            var card = TitledCard("项目素材");
            card.Margin = new Padding(0);
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Padding = new Padding(10, 4, 10, 10), ColumnCount = 1, RowCount = 6 };
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            // Row 0 is a fixed 42 pixel tab bar; rows 1 to 5 share the remaining height in 20%
            // slices.
            for (int i = 1; i < 6; i++) body.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
            Control tabs = CreateSegmentBar(new[] { "视频", "人物", "商品", "背景", "音频" }, 0,
                delegate(string value) { SetStatus("素材库已切换到：" + value); });
            body.Controls.Add(tabs, 0, 0);
            body.Controls.Add(CreateAssetRow("product", "花朵杯产品展示.mp4", "1080×1920 · 9.2MB", "00:09"), 0, 1);
            body.Controls.Add(CreateAssetRow("person", "主播口播.mp4", "1080×1920 · 15.3MB", "00:12"), 0, 2);
            body.Controls.Add(CreateAssetRow("background", "生活场景.mp4", "1080×1920 · 12.8MB", "00:10"), 0, 3);
            body.Controls.Add(CreateAssetRow("audio", "轻快活泼背景音乐.mp3", "02:15 · 2.1MB", "♫"), 0, 4);
            var upload = Button("↑  上传素材", false);
            upload.Dock = DockStyle.Top;
            upload.Height = 38;
            upload.Margin = new Padding(0, 10, 0, 0);
            upload.Click += delegate { ChooseAssetFile(); };
            body.Controls.Add(upload, 0, 5);
            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// One asset row: a 102 pixel thumbnail, whose kind picks the drawing and whose badge is
        /// printed bottom-right, then the name over the detail. BindClick makes the whole row,
        /// thumbnail included, report the asset by name.
        /// </summary>
        private Control CreateAssetRow(string kind, string name, string detail, string badge)
        {
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 2, RowCount = 1, Padding = new Padding(0, 4, 0, 4) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 102F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            row.Controls.Add(new AiVideoUiThumb { Dock = DockStyle.Fill, Kind = kind, Badge = badge, Margin = new Padding(0, 0, 8, 0) }, 0, 0);
            var text = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, RowCount = 2, ColumnCount = 1 };
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 56F));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 44F));
            text.Controls.Add(Label(name, 9.1F, FontStyle.Bold, AppTheme.Text), 0, 0);
            text.Controls.Add(Label(detail, 8.1F, FontStyle.Regular, AppTheme.Muted), 0, 1);
            row.Controls.Add(text, 1, 0);
            BindClick(row, delegate { SetStatus("已选中素材：" + name); });
            return row;
        }

        /// <summary>
        /// A two-column form with 110 pixels for labels. The title spans both columns, and the
        /// three text rows share the flexible height 40/35/25.
        /// </summary>
        private Control CreateShotEditor()
        {
            var card = Card();
            card.Margin = new Padding(0, 0, 0, 6);
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Padding = new Padding(12), ColumnCount = 2, RowCount = 5 };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 35F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            var title = Label("镜头03  商品特写", 10.4F, FontStyle.Bold, AppTheme.Text);
            body.SetColumnSpan(title, 2);
            body.Controls.Add(title, 0, 0);
            body.Controls.Add(Label("镜头时长", 8.8F, FontStyle.Regular, AppTheme.Muted), 0, 1);
            body.Controls.Add(Field("3.0 秒"), 1, 1);
            body.Controls.Add(Label("镜头描述", 8.8F, FontStyle.Regular, AppTheme.Muted), 0, 2);
            body.Controls.Add(TextBox("商品特写，展示杯体细节与花朵装饰，突出高颜值设计与材质质感。", true), 1, 2);
            body.Controls.Add(Label("画面字幕", 8.8F, FontStyle.Regular, AppTheme.Muted), 0, 3);
            body.Controls.Add(TextBox("花朵装饰｜精致可爱\r\n食品级材质｜安全放心", true), 1, 3);
            body.Controls.Add(Label("镜头备注", 8.8F, FontStyle.Regular, AppTheme.Muted), 0, 4);
            body.Controls.Add(TextBox("请输入备注（选填）", false), 1, 4);
            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// Six shot cards in equal columns, with shot 03 preselected to match the editor's title.
        /// The outer cards drop their outside margin so the strip lines up with the card edges.
        /// </summary>
        private Control CreateStoryboardStrip()
        {
            var strip = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 6, RowCount = 1, Padding = new Padding(0, 8, 0, 0) };
            for (int i = 0; i < 6; i++) strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.667F));
            strip.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            string[] titles = { "01 开场钩子", "02 人物口播", "03 商品特写", "04 使用场景", "05 卖点展示", "06 行动引导" };
            for (int i = 0; i < 6; i++)
            {
                int index = i;
                var shot = new AiVideoShotCard { Dock = DockStyle.Fill, Index = i, TitleText = titles[i], Selected = i == 2, Margin = new Padding(i == 0 ? 0 : 4, 0, i == 5 ? 0 : 4, 0) };
                // index is a per-iteration copy of the loop variable, so each click names its own
                // shot.
                shot.Click += delegate { SetStatus("已切换到分镜：" + titles[index]); };
                strip.Controls.Add(shot, i, 0);
            }
            return strip;
        }

        /// <summary>
        /// Seven rows: fixed rows for the ratio, the resolution, the heading and two fields. The
        /// replacement list and the feature list share the remaining height 38/62.
        /// </summary>
        private Control CreateShotSettings()
        {
            var card = TitledCard("当前镜头设置");
            card.Margin = new Padding(0);
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Padding = new Padding(12, 4, 12, 10), ColumnCount = 1, RowCount = 7 };
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 38F));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 62F));

            var ratio = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, RowCount = 2, ColumnCount = 1 };
            ratio.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
            ratio.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            ratio.Controls.Add(Label("画面比例", 8.8F, FontStyle.Bold, AppTheme.Text), 0, 0);
            ratio.Controls.Add(CreateSegmentBar(new[] { "9:16", "3:4", "1:1", "16:9" }, 0,
                delegate(string value) { SetStatus("画面比例已设置为 " + value); }), 0, 1);
            body.Controls.Add(ratio, 0, 0);
            body.Controls.Add(Field("1080 × 1920（推荐）"), 0, 1);

            var replacement = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, RowCount = 4, ColumnCount = 1 };
            replacement.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            for (int i = 1; i < 4; i++) replacement.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333F));
            replacement.Controls.Add(Label("智能替换", 9.5F, FontStyle.Bold, AppTheme.Text), 0, 0);
            replacement.Controls.Add(ReplaceSettingRow("人物：授权主播", "主播口播.mp4"), 0, 1);
            replacement.Controls.Add(ReplaceSettingRow("背景：AI生成客厅", "生活场景.mp4"), 0, 2);
            replacement.Controls.Add(ReplaceSettingRow("商品：上传商品图", "花朵杯展示.mp4"), 0, 3);
            body.Controls.Add(replacement, 0, 2);
            body.Controls.Add(Label("运镜与时长", 9.5F, FontStyle.Bold, AppTheme.Text), 0, 3);
            body.Controls.Add(Field("运镜方式：镜头推进"), 0, 4);
            body.Controls.Add(Field("镜头时长：3.0 秒"), 0, 5);
            body.Controls.Add(FeatureList(new[] { "AI拆解镜头结构", "修改描述与字幕", "设置时长与运镜", "生成5秒低清预览" }), 0, 6);

            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// A toggle, a two-line title and asset label, and a 62 pixel change button that only sets
        /// a status line.
        /// </summary>
        private Control ReplaceSettingRow(string title, string asset)
        {
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 3, RowCount = 1, Padding = new Padding(0, 3, 0, 3) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62F));
            row.Controls.Add(Toggle(true), 0, 0);
            var text = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, RowCount = 2, ColumnCount = 1 };
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            text.Controls.Add(Label(title, 8.5F, FontStyle.Regular, AppTheme.Text), 0, 0);
            text.Controls.Add(Label(asset, 7.7F, FontStyle.Regular, AppTheme.Muted), 0, 1);
            row.Controls.Add(text, 1, 0);
            var action = Button("更换", false);
            action.Dock = DockStyle.Fill;
            action.Margin = new Padding(3, 7, 0, 7);
            action.Font = AppTheme.Font(8F, FontStyle.Regular);
            action.Click += delegate { SetStatus("已打开替换素材选择"); };
            row.Controls.Add(action, 2, 0);
            return row;
        }

        // ---------------- 生成页：左预览 + 中工具箱 + 右流程 ----------------
        private Control BuildGeneratePage()
        {
            // Builds page 2 in columns of 59/24/17. The preview card holds a comparison canvas,
            // six finished shot cards and a timeline; the other two columns hold the toolbox and
            // the generation flow.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Bg,
                ColumnCount = 3,
                RowCount = 1
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 59F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 17F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var preview = Card();
            preview.Margin = new Padding(0, 0, 10, 0);
            // After a 32 pixel heading and the fixed 116 pixel row of shot cards, the canvas and
            // the timeline split the remaining height 58/42.
            var previewBody = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Padding = new Padding(10), ColumnCount = 1, RowCount = 4 };
            previewBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            previewBody.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
            previewBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 116F));
            previewBody.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
            previewBody.Controls.Add(Label("镜头04 / 06 · 使用场景", 10.2F, FontStyle.Bold, AppTheme.Text), 0, 0);
            previewBody.Controls.Add(new AiVideoUiCanvas { Dock = DockStyle.Fill, CompareMode = true, Margin = new Padding(0, 0, 0, 6) }, 0, 1);
            previewBody.Controls.Add(CreateCompletedShots(), 0, 2);
            previewBody.Controls.Add(CreateTimeline(), 0, 3);
            preview.Controls.Add(previewBody);
            root.Controls.Add(preview, 0, 0);

            var tools = CreateToolbox();
            tools.Margin = new Padding(0, 0, 10, 0);
            root.Controls.Add(tools, 1, 0);

            root.Controls.Add(CreateGenerationFlow(), 2, 0);
            return root;
        }

        /// <summary>
        /// All six cards are marked completed and shot 04 is selected, matching the heading above
        /// the canvas.
        /// </summary>
        private Control CreateCompletedShots()
        {
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 6, RowCount = 1, Padding = new Padding(0, 5, 0, 4) };
            for (int i = 0; i < 6; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.667F));
            string[] names = { "01 开场", "02 口播", "03 特写", "04 场景", "05 卖点", "06 引导" };
            for (int i = 0; i < 6; i++)
            {
                int index = i;
                var shot = new AiVideoShotCard { Dock = DockStyle.Fill, Index = i, TitleText = names[i], Completed = true, Selected = i == 3, Margin = new Padding(3) };
                shot.Click += delegate { SetStatus("已选中生成镜头：" + names[index]); };
                grid.Controls.Add(shot, i, 0);
            }
            return grid;
        }

        /// <summary>
        /// Four equal tracks with a 58 pixel label column: caption chips, a voice wave, a softer
        /// music wave and transition chips.
        /// </summary>
        private Control CreateTimeline()
        {
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 2, RowCount = 4, Padding = new Padding(0, 5, 0, 0) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            for (int i = 0; i < 4; i++) body.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            body.Controls.Add(Label("字幕", 8.5F, FontStyle.Bold, AppTheme.Text), 0, 0);
            body.Controls.Add(CreateCaptionTrack(), 1, 0);
            body.Controls.Add(Label("配音", 8.5F, FontStyle.Bold, AppTheme.Text), 0, 1);
            body.Controls.Add(new AiVideoUiWave { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) }, 1, 1);
            body.Controls.Add(Label("背景音乐", 8.5F, FontStyle.Bold, AppTheme.Text), 0, 2);
            body.Controls.Add(new AiVideoUiWave { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3), Soft = true }, 1, 2);
            body.Controls.Add(Label("转场", 8.5F, FontStyle.Bold, AppTheme.Text), 0, 3);
            body.Controls.Add(CreateTransitionTrack(), 1, 3);
            return body;
        }

        /// <summary>
        /// The third chip (i == 2) is highlighted with the primary color and white text; the others
        /// use muted text on the soft panel.
        /// </summary>
        private Control CreateCaptionTrack()
        {
            var track = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 4, RowCount = 1 };
            for (int i = 0; i < 4; i++) track.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            string[] texts = { "大家好，欢迎来到…", "今天给大家推荐…", "细节展示", "食品级材质 安全…" };
            for (int i = 0; i < 4; i++)
            {
                var label = Label(texts[i], 7.7F, FontStyle.Regular, i == 2 ? Color.White : AppTheme.Muted);
                label.BackColor = i == 2 ? AppTheme.Primary : AppTheme.PanelSoft;
                label.TextAlign = ContentAlignment.MiddleCenter;
                label.Margin = new Padding(2);
                track.Controls.Add(label, i, 0);
            }
            return track;
        }

        private Control CreateTransitionTrack()
        {
            var track = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 5, RowCount = 1 };
            for (int i = 0; i < 5; i++) track.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            string[] items = { "淡入", "叠化", "推进", "滑动", "淡出" };
            for (int i = 0; i < items.Length; i++)
            {
                var label = Label(items[i], 7.8F, FontStyle.Regular, AppTheme.Muted);
                label.BackColor = AppTheme.PanelSoft;
                label.TextAlign = ContentAlignment.MiddleCenter;
                label.Margin = new Padding(2);
                track.Controls.Add(label, i, 0);
            }
            return track;
        }

        /// <summary>
        /// Three replacement sections and a parameter list. Only the 34 pixel heading row is fixed;
        /// the rest split 22/18/22/38.
        /// </summary>
        private Control CreateToolbox()
        {
            var card = TitledCard("AI工具箱");
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Padding = new Padding(10, 4, 10, 10), ColumnCount = 1, RowCount = 5 };
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 22F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 18F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 22F));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 38F));
            body.Controls.Add(ToolSection("人物替换", "源人物  →  目标人物", "更换人物", "person"), 0, 0);
            body.Controls.Add(ToolSection("背景替换", "当前背景：AI生成客厅", "更换背景", "background"), 0, 1);
            body.Controls.Add(ToolSection("商品替换", "原商品  →  目标商品", "更换商品", "product"), 0, 2);
            body.Controls.Add(Label("生成参数", 9.8F, FontStyle.Bold, AppTheme.Text), 0, 3);
            var parameters = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 1, RowCount = 4 };
            for (int i = 0; i < 4; i++) parameters.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            parameters.Controls.Add(Field("画面比例：9:16 竖屏"), 0, 0);
            parameters.Controls.Add(Field("分辨率：720P 高清"), 0, 1);
            parameters.Controls.Add(Field("主体一致性：85%"), 0, 2);
            parameters.Controls.Add(Field("替换模式：精准合成"), 0, 3);
            body.Controls.Add(parameters, 0, 4);
            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// The title row spans both columns. Below it, a soft panel with a 54 pixel thumbnail and
        /// the description sits beside an 82 pixel action button that only sets a status line.
        /// </summary>
        private Control ToolSection(string title, string description, string action, string kind)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Padding = new Padding(0, 4, 0, 5), ColumnCount = 2, RowCount = 2 };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            var label = Label(title, 9.3F, FontStyle.Bold, AppTheme.Text);
            panel.SetColumnSpan(label, 2);
            panel.Controls.Add(label, 0, 0);
            var content = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.PanelSoft, ColumnCount = 2, RowCount = 1, Padding = new Padding(5) };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54F));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            content.Controls.Add(new AiVideoUiThumb { Dock = DockStyle.Fill, Kind = kind, Margin = new Padding(0, 0, 5, 0) }, 0, 0);
            var detail = Label(description, 7.9F, FontStyle.Regular, AppTheme.Muted);
            detail.TextAlign = ContentAlignment.MiddleLeft;
            content.Controls.Add(detail, 1, 0);
            panel.Controls.Add(content, 0, 1);
            var button = Button(action, false);
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(5, 12, 0, 12);
            button.Font = AppTheme.Font(8F, FontStyle.Regular);
            button.Click += delegate { SetStatus("已打开" + title + "素材配置"); };
            panel.Controls.Add(button, 1, 1);
            return panel;
        }

        /// <summary>
        /// Stacks three titled cards at 40/32/28: the three flow steps with step 2 active, the
        /// compose checklist and the page feature list.
        /// </summary>
        private Control CreateGenerationFlow()
        {
            var column = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Bg, ColumnCount = 1, RowCount = 3 };
            column.RowStyles.Add(new RowStyle(SizeType.Percent, 40F));
            column.RowStyles.Add(new RowStyle(SizeType.Percent, 32F));
            column.RowStyles.Add(new RowStyle(SizeType.Percent, 28F));
            var flow = TitledCard("生成流程");
            var flowBody = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Padding = new Padding(10, 4, 10, 10), ColumnCount = 1, RowCount = 3 };
            for (int i = 0; i < 3; i++) flowBody.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333F));
            flowBody.Controls.Add(FlowStep("1", "批量生成镜头", "已完成 6/6", false), 0, 0);
            flowBody.Controls.Add(FlowStep("2", "合成完整视频", "当前步骤", true), 0, 1);
            flowBody.Controls.Add(FlowStep("3", "审核与导出", "下一步", false), 0, 2);
            flow.Controls.Add(flowBody);
            column.Controls.Add(flow, 0, 0);
            var checks = TitledCard("合成清单");
            checks.Margin = new Padding(0, 10, 0, 0);
            checks.Controls.Add(FeatureList(new[] { "镜头", "字幕", "配音", "背景音乐", "转场" }));
            column.Controls.Add(checks, 0, 1);
            var features = TitledCard("本页功能");
            features.Margin = new Padding(0, 10, 0, 0);
            features.Controls.Add(FeatureList(new[] { "原片 / 效果对比", "重新生成镜头", "合成完整视频", "进入审核导出" }));
            column.Controls.Add(features, 0, 2);
            return column;
        }

        /// <summary>
        /// A flat card whose colors invert when active: a primary background and border with white
        /// text. In that state the white number badge uses the primary color for its digit.
        /// </summary>
        private Control FlowStep(string number, string title, string detail, bool active)
        {
            var step = Card();
            step.Shadow = false;
            step.Margin = new Padding(0, 3, 0, 3);
            step.BackColor = active ? AppTheme.Primary : AppTheme.Panel;
            step.BorderColor = active ? AppTheme.Primary : AppTheme.Line;
            // body copies step.BackColor at creation, so the active blue fills the inner table as
            // well.
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = step.BackColor, ColumnCount = 2, RowCount = 2, Padding = new Padding(8) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
            var badge = Label(number, 9F, FontStyle.Bold, active ? AppTheme.Primary : AppTheme.Text);
            badge.BackColor = Color.White;
            badge.TextAlign = ContentAlignment.MiddleCenter;
            body.SetRowSpan(badge, 2);
            body.Controls.Add(badge, 0, 0);
            body.Controls.Add(Label(title, 8.6F, FontStyle.Bold, active ? Color.White : AppTheme.Text), 1, 0);
            body.Controls.Add(Label(detail, 7.8F, FontStyle.Regular, active ? Color.White : AppTheme.Muted), 1, 1);
            step.Controls.Add(body);
            return step;
        }

        /// <summary>
        /// One row per item, each taking 100/n percent, and each item is prefixed with a check
        /// mark. Math.Max avoids a division by zero, though an empty array simply yields an empty
        /// table.
        /// </summary>
        private Control FeatureList(string[] items)
        {
            var card = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 1, RowCount = items.Length, Padding = new Padding(14, 8, 12, 10) };
            for (int i = 0; i < items.Length; i++)
            {
                card.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / Math.Max(1, items.Length)));
                var item = Label("✓  " + items[i], 8.7F, FontStyle.Regular, AppTheme.Muted);
                item.TextAlign = ContentAlignment.MiddleLeft;
                card.Controls.Add(item, 0, i);
            }
            return card;
        }

        /// <summary>
        /// A two-column name and value line at 48/52, with a light rule painted along its bottom
        /// edge.
        /// </summary>
        private Control SummaryRow(string name, string value, Color valueColor)
        {
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AiPanel, ColumnCount = 2, RowCount = 1 };
            row.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (var pen = new Pen(Color.FromArgb(236, 241, 249)))
                    e.Graphics.DrawLine(pen, 0, row.Height - 1, row.Width, row.Height - 1);
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
            var nameLabel = Label(name, 8.8F, FontStyle.Regular, AiMuted);
            nameLabel.TextAlign = ContentAlignment.MiddleLeft;
            var valueLabel = Label(value, 8.8F, FontStyle.Regular, valueColor);
            valueLabel.TextAlign = ContentAlignment.MiddleRight;
            row.Controls.Add(nameLabel, 0, 0);
            row.Controls.Add(valueLabel, 1, 0);
            return row;
        }

        /// <summary>
        /// Three ratio options with 9:16 selected at first. Choosing one only updates the status
        /// line.
        /// </summary>
        private Control CreateRatioSelector()
        {
            return CreateSegmentBar(new[] { "9:16", "16:9", "1:1" }, 0,
                delegate(string value) { SetStatus("输出比例已设置为 " + value); });
        }

        /// <summary>
        /// Builds a row of equal-width buttons where one looks selected. selected only sets the
        /// initial look, and an index outside the array leaves none selected until a click. Each
        /// click restyles every button in the shared list, marking the clicked one by reference. It
        /// then passes the button's text to onSelect when one was given.
        /// </summary>
        private Control CreateSegmentBar(string[] values, int selected, Action<string> onSelect)
        {
            var bar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                ColumnCount = values.Length,
                RowCount = 1
            };
            for (int i = 0; i < values.Length; i++)
                bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / Math.Max(1, values.Length)));
            bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // Filled during the loop and captured by every click handler, so it already holds all
            // the buttons by the time any click fires.
            var buttons = new List<RoundedButton>();
            for (int i = 0; i < values.Length; i++)
            {
                // A per-iteration copy, so each handler reports its own text.
                string value = values[i];
                var button = Button(value, false);
                button.Dock = DockStyle.Fill;
                button.Margin = new Padding(2);
                StyleSegmentButton(button, i == selected);
                button.Click += delegate
                {
                    foreach (RoundedButton item in buttons)
                        StyleSegmentButton(item, object.ReferenceEquals(item, button));
                    if (onSelect != null)
                        onSelect(value);
                };
                buttons.Add(button);
                bar.Controls.Add(button, i, 0);
            }
            return bar;
        }

        /// <summary>
        /// Returns a card whose first child is a 50 pixel title label docked at the top. Content
        /// that callers add later fills the area below it.
        /// </summary>
        private CardPanel TitledCard(string title)
        {
            var card = Card();
            var label = Label(title, 12F, FontStyle.Bold, AiText);
            label.Dock = DockStyle.Top;
            label.Height = 50;
            label.Padding = new Padding(16, 11, 8, 5);
            card.Controls.Add(label);
            label.SendToBack();
            // Each later add puts the new control at the back of the z-order, so that it would dock
            // before the title. Sending the title back again makes it dock first, so it keeps the
            // top strip.
            card.ControlAdded += delegate { label.SendToBack(); };
            return card;
        }

        // ================================================================ 基础控件
        private CardPanel Card()
        {
            // Base card used by most panels: fill dock, palette border, 12 pixel radius, no
            // shadow, and 1 pixel padding that keeps children inside the border. Callers adjust
            // these values afterwards as needed.
            return new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanel,
                BorderColor = AiLine,
                Radius = 12,
                Shadow = false,
                Margin = Padding.Empty,
                Padding = new Padding(1)
            };
        }

        /// <summary>
        /// Label factory. The label fills its cell, shows an ellipsis when text does not fit, and
        /// has a transparent background so the parent's color shows through. Callers often override
        /// TextAlign afterwards.
        /// </summary>
        private Label Label(string text, float size, FontStyle style, Color color)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Font = UiFont(size, style),
                ForeColor = color,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
        }

        /// <summary>
        /// Primary buttons are solid blue with white bold text, and a darker blue on hover and
        /// press. The others are white with a light border. TabStop is off, so the Tab key skips
        /// these buttons.
        /// </summary>
        private RoundedButton Button(string text, bool primary)
        {
            var button = new RoundedButton
            {
                Text = text,
                Radius = 8,
                Margin = Padding.Empty,
                TabStop = false,
                Font = UiFont(9.1F, primary ? FontStyle.Bold : FontStyle.Regular)
            };
            button.BackColor = primary ? AiPrimary : AiPanel;
            button.ForeColor = primary ? Color.White : AiText;
            button.BorderColor = primary ? AiPrimary : AiLine;
            button.HoverBackColor = primary ? AiPrimaryDark : AiPanelSoft;
            button.DownBackColor = primary ? AiPrimaryDark : Color.FromArgb(235, 243, 255);
            return button;
        }

        /// <summary>
        /// Multi-line boxes get a vertical scroll bar and single-line ones get none. All boxes
        /// share the palette colors and a small font.
        /// </summary>
        private TextBox TextBox(string value, bool multiline = false)
        {
            return new TextBox
            {
                Text = value,
                Dock = DockStyle.Fill,
                Multiline = multiline,
                ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
                Margin = new Padding(2, 4, 2, 4),
                ForeColor = AiText,
                BackColor = AiPanel,
                BorderStyle = BorderStyle.FixedSingle,
                Font = UiFont(8.8F)
            };
        }

        /// <summary>
        /// A field look-alike: a soft-colored panel holding a single label, not an editable
        /// control.
        /// </summary>
        private Control Field(string value)
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = AiPanelSoft,
                Margin = new Padding(2, 4, 2, 4),
                Padding = new Padding(9, 0, 8, 0)
            };
            var label = Label(value, 8.6F, FontStyle.Regular, AiText);
            label.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(label);
            return panel;
        }

        /// <summary>
        /// Wraps the painted switch with fixed margins and a hand cursor; on sets its starting
        /// Checked state.
        /// </summary>
        private Control Toggle(bool on)
        {
            return new AiVideoSwitch
            {
                Dock = DockStyle.Fill,
                Checked = on,
                Margin = new Padding(4, 7, 4, 7),
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Creates a new font on each call using a named system face. If that construction throws,
        /// AppTheme.Font supplies one of the same size and style instead.
        /// </summary>
        private static Font UiFont(float size, FontStyle style = FontStyle.Regular)
        {
            try { return new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Point); }
            catch { return AppTheme.Font(size, style); }
        }

        /// <summary>
        /// A selected segment gets a pale blue fill, blue text and border, and a bold font. Hover
        /// and press colors are the same in both states. Invalidate forces the repaint, since only
        /// properties changed.
        /// </summary>
        private void StyleSegmentButton(RoundedButton button, bool active)
        {
            button.BackColor = active ? Color.FromArgb(241, 247, 255) : AiPanel;
            button.ForeColor = active ? AiPrimary : AiText;
            button.BorderColor = active ? AiPrimary : AiLine;
            button.HoverBackColor = Color.FromArgb(244, 248, 255);
            button.DownBackColor = Color.FromArgb(232, 241, 255);
            button.Font = UiFont(8.2F, active ? FontStyle.Bold : FontStyle.Regular);
            button.Invalidate();
        }

        /// <summary>
        /// Attaches handler to root and to every descendant, depth first. Controls listed in except
        /// are skipped, but their children are still visited. A click on a child does not reach its
        /// parent, so this makes the whole area respond. Controls added to root later are not
        /// wired, and a null root or handler does nothing.
        /// </summary>
        private void BindClick(Control root, EventHandler handler, params Control[] except)
        {
            if (root == null || handler == null)
                return;
            // Contains uses the default Equals, which for controls compares reference identity.
            if (except == null || !except.Contains(root))
                root.Click += handler;
            foreach (Control child in root.Controls)
                BindClick(child, handler, except);
        }

        /// <summary>
        /// Opens a modal picker owned by this form. On OK it stores only the file name and reports
        /// it; Cancel returns with the name and status unchanged. The using block disposes the
        /// dialog on both paths.
        /// </summary>
        private void ChooseReferenceVideo()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "选择参考视频";
                dialog.Filter = "视频文件|*.mp4;*.mov;*.avi;*.mkv|所有文件|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                selectedReferenceVideoName = Path.GetFileName(dialog.FileName);
                SetStatus("✓  已导入参考视频：" + selectedReferenceVideoName);
            }
        }

        /// <summary>
        /// Same flow as ChooseReferenceVideo, with a wider filter covering video, image and audio
        /// extensions. The last chosen file replaces the previous name.
        /// </summary>
        private void ChooseAssetFile()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "上传AI视频素材";
                dialog.Filter = "支持的素材|*.mp4;*.mov;*.avi;*.jpg;*.jpeg;*.png;*.webp;*.mp3;*.wav|所有文件|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                selectedAssetName = Path.GetFileName(dialog.FileName);
                SetStatus("✓  已添加素材：" + selectedAssetName);
            }
        }

        /// <summary>
        /// Advances from page 0 to 1 and from page 1 to 2; on page 2 it only shows an information
        /// notice. On the 1-to-2 step, the status is set after ShowPage because ShowPage resets it
        /// to the page default.
        /// </summary>
        private void HandlePrimaryAction()
        {
            if (currentPage == 0)
            {
                ShowPage(1);
                return;
            }
            if (currentPage == 1)
            {
                ShowPage(2);
                SetStatus("✓  已确认分镜，可继续调整镜头后合成完整视频");
                return;
            }
            InlineWorkspaceFeedback.Notice(this,
                "完整视频合成任务入口已就绪。\r\n\r\n当前版本完成了项目、素材替换、分镜编辑、镜头生成和合成流程界面；接入视频生成、人物一致性、背景替换与商品替换模型后即可执行真实生成。",
                "AI视频生成与合成",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// The field stores "" for null. The null check lets the method run before BuildFooter has
        /// created the label.
        /// </summary>
        private void SetStatus(string text)
        {
            currentStatusText = text ?? string.Empty;
            if (statusLabel != null)
                statusLabel.Text = text;
        }

        /// <summary>
        /// Snapshot for a host: the current page number (0 to 2) and three strings, each "" rather
        /// than null. The values are taken at call time, so later changes do not alter a dictionary
        /// already returned.
        /// </summary>
        internal Dictionary<string, object> BuildWebState()
        {
            return new Dictionary<string, object>
            {
                { "page", currentPage },
                { "status", currentStatusText ?? string.Empty },
                { "referenceVideoName", selectedReferenceVideoName ?? string.Empty },
                { "assetName", selectedAssetName ?? string.Empty }
            };
        }

        /// <summary>
        /// Runs one named command, matched case-insensitively after trimming. All work happens
        /// synchronously, and the method returns an already completed task. An unknown name throws
        /// before any task is returned, so the caller gets an exception rather than a faulted task.
        /// </summary>
        internal Task ExecuteWebCommandAsync(string command, Dictionary<string, object> payload)
        {
            string cmd = (command ?? string.Empty).Trim();
            if (string.Equals(cmd, "setPage", StringComparison.OrdinalIgnoreCase))
            {
                object pageValue;
                // Defaults to the current page, so setPage without a usable page value rebuilds
                // the page already shown. Convert.ToInt32 accepts numbers or numeric strings, and
                // a double rounds to even, so 1.5 gives 2. A non-numeric string throws before
                // anything changes. ShowPage then clamps the result, so 7 shows page 2.
                int requestedPage = currentPage;
                if (payload != null && payload.TryGetValue("page", out pageValue) && pageValue != null)
                    requestedPage = Convert.ToInt32(pageValue, CultureInfo.InvariantCulture);
                ShowPage(requestedPage);
            }
            else if (string.Equals(cmd, "chooseReferenceVideo", StringComparison.OrdinalIgnoreCase))
            {
                ChooseReferenceVideo();
            }
            else if (string.Equals(cmd, "chooseAsset", StringComparison.OrdinalIgnoreCase))
            {
                ChooseAssetFile();
            }
            else if (string.Equals(cmd, "saveDraft", StringComparison.OrdinalIgnoreCase))
            {
                // Picks the same message as the page's own save button, with the page-0 text as
                // the fallback.
                SetStatus(currentPage == 1
                    ? "✓  分镜修改已保存为本地草稿"
                    : currentPage == 2
                        ? "✓  当前生成项目已保存"
                        : "✓  当前AI视频项目已保存为本地草稿");
            }
            else if (string.Equals(cmd, "previewShot", StringComparison.OrdinalIgnoreCase))
            {
                InlineWorkspaceFeedback.Notice(this,
                    "5秒镜头预览的界面与任务入口已就绪。接入视频生成模型后，将从当前分镜创建低成本预览。",
                    "AI视频",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else if (string.Equals(cmd, "compose", StringComparison.OrdinalIgnoreCase))
            {
                // Sets the page number without calling ShowPage, so HandlePrimaryAction takes its
                // page-2 branch and shows the compose notice. The displayed page and chrome are
                // not rebuilt, while currentPage and BuildWebState now report 2.
                currentPage = 2;
                HandlePrimaryAction();
            }
            else if (string.Equals(cmd, "setStatus", StringComparison.OrdinalIgnoreCase))
            {
                object statusValue;
                // A missing text key leaves the status unchanged; a null value clears it to empty.
                if (payload != null && payload.TryGetValue("text", out statusValue))
                    SetStatus(statusValue == null ? string.Empty : Convert.ToString(statusValue, CultureInfo.InvariantCulture));
            }
            else
            {
                // The message includes the trimmed command name, so an empty or blank command
                // reports an empty name.
                throw new InvalidOperationException("不支持的AI视频页面命令：" + cmd);
            }
            return Task.FromResult(true);
        }

        // ================================================================ 步骤按钮
        private sealed class AiVideoProgressStep : Control
        {
            /// <summary>
            /// Plain auto-properties that do not repaint when set. UpdateChrome calls Invalidate
            /// itself after changing Active.
            /// </summary>
            public string StepNumber { get; set; }
            public string TitleText { get; set; }
            public bool Active { get; set; }
            public bool ShowConnector { get; set; }

            public AiVideoProgressStep()
            {
                StepNumber = "01";
                TitleText = string.Empty;
                DoubleBuffered = true;
                BackColor = AiPanel;
                Cursor = Cursors.Hand;
            }

            /// <summary>
            /// Paints a numbered circle, the title to its right, a dashed connector toward the
            /// right edge, and a blue underline at the bottom when active. The circle diameter is
            /// Height minus 46, clamped to 46 through 64. At Height 86 it is 46, its top is max(6,
            /// 20 − 2) = 18, and the title starts at x 66. The underline is titleX + 112 clamped to
            /// 92 through 190, which gives 178 here.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int circleDiameter = Math.Min(64, Math.Max(46, Height - 46));
                Rectangle circle = new Rectangle(8, Math.Max(6, (Height - circleDiameter) / 2 - 2), circleDiameter, circleDiameter);
                int titleX = circle.Right + 12;
                // Centers the font's line height on the circle. If the font is taller than the
                // circle, the title starts at the circle's top.
                int titleY = circle.Top + Math.Max(0, (circle.Height - Font.Height) / 2);

                using (var fill = new SolidBrush(Active ? AiPrimary : AiPanel))
                using (var border = new Pen(Active ? AiPrimary : AiLine, 1.2F))
                {
                    g.FillEllipse(fill, circle);
                    g.DrawEllipse(border, circle);
                }
                using (var numberFont = UiFont(10.6F))
                using (var numberBrush = new SolidBrush(Active ? Color.White : AiMuted))
                {
                    SizeF size = g.MeasureString(StepNumber, numberFont);
                    g.DrawString(StepNumber, numberFont, numberBrush,
                        circle.Left + (circle.Width - size.Width) / 2F,
                        circle.Top + (circle.Height - size.Height) / 2F);
                }
                using (var titleBrush = new SolidBrush(Active ? AiPrimary : AiMuted))
                    g.DrawString(TitleText, Font, titleBrush, titleX, titleY);

                if (ShowConnector)
                {
                    // The connector starts 14 pixels after the measured title, but no later than
                    // 22 pixels from the right edge. It ends 10 pixels from that edge.
                    SizeF titleSize = g.MeasureString(TitleText, Font);
                    int connectorStart = Math.Min(Width - 22, titleX + (int)Math.Ceiling(titleSize.Width) + 14);
                    if (connectorStart < Width - 12)
                    {
                        using (var dash = new Pen(AiLine, 1.1F))
                        {
                            dash.DashStyle = DashStyle.Dash;
                            g.DrawLine(dash, connectorStart, circle.Top + circle.Height / 2, Width - 10, circle.Top + circle.Height / 2);
                        }
                    }
                }
                if (Active)
                {
                    using (var underline = new SolidBrush(AiPrimary))
                        g.FillRectangle(underline, 6, Math.Max(0, Height - 5), Math.Min(190, Math.Max(92, titleX + 112)), 5);
                }
            }
        }

        /// <summary>
        /// A CheckBox drawn as a pill switch. User painting replaces the normal box and text, while
        /// clicks still toggle Checked through the base class. OnCheckedChanged then requests a
        /// repaint.
        /// </summary>
        private sealed class AiVideoSwitch : CheckBox
        {
            public AiVideoSwitch()
            {
                AutoSize = false;
                Text = string.Empty;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnCheckedChanged(EventArgs e)
            {
                base.OnCheckedChanged(e);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Clears to the parent's background, or to the palette panel color when there is
                // no parent, because nothing else paints the area outside the track.
                g.Clear(Parent != null ? Parent.BackColor : AiPanel);

                // The track is Height − 4 clamped to 18–24 and Width − 4 clamped to 34–44,
                // centered. Example: a 44 by 22 control gives an 18 by 40 track at left 2, top 2.
                // The knob is 12 pixels, at x 5 when off and at x 27 when on.
                int trackHeight = Math.Min(24, Math.Max(18, Height - 4));
                int trackWidth = Math.Min(44, Math.Max(34, Width - 4));
                int left = (Width - trackWidth) / 2;
                int top = (Height - trackHeight) / 2;
                using (var path = AiVideoUiThumb.RoundRectangle(new Rectangle(left, top, trackWidth, trackHeight), trackHeight / 2))
                using (var background = new SolidBrush(Checked ? AiPrimary : Color.FromArgb(205, 215, 229)))
                    g.FillPath(background, path);

                int thumb = trackHeight - 6;
                int thumbLeft = Checked ? left + trackWidth - thumb - 3 : left + 3;
                using (var brush = new SolidBrush(Color.White))
                    g.FillEllipse(brush, thumbLeft, top + 3, thumb, thumb);
            }
        }

        /// <summary>
        /// Radio-style dot: a white circle with a gray or blue ring, plus a filled blue center when
        /// Active. At the 28 by 28 size used here, the ring is 23 by 23 at 2,2 and the center is 15
        /// by 15 at 6,6.
        /// </summary>
        private sealed class AiVideoChoiceDot : Control
        {
            public bool Active { get; set; }

            public AiVideoChoiceDot()
            {
                DoubleBuffered = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle bounds = new Rectangle(2, 2, Math.Max(4, Width - 5), Math.Max(4, Height - 5));
                using (var white = new SolidBrush(Color.White))
                    g.FillEllipse(white, bounds);
                using (var border = new Pen(Active ? AiPrimary : Color.FromArgb(183, 194, 212), 1.5F))
                    g.DrawEllipse(border, bounds);
                if (Active)
                {
                    Rectangle inner = new Rectangle(bounds.Left + 4, bounds.Top + 4, Math.Max(2, bounds.Width - 8), Math.Max(2, bounds.Height - 8));
                    using (var primary = new SolidBrush(AiPrimary))
                        g.FillEllipse(primary, inner);
                }
            }
        }

        /// <summary>
        /// A line icon inside a pale circle. When Glyph is document, compared case-insensitively,
        /// it draws a page with a folded corner and two text lines in the text color. Otherwise it
        /// draws an upward arrow over an open tray in the primary color.
        /// </summary>
        private sealed class AiVideoUploadGlyph : Control
        {
            public string Glyph { get; set; }

            public AiVideoUploadGlyph()
            {
                Glyph = "upload";
                DoubleBuffered = true;
                BackColor = AiPanel;
                Cursor = Cursors.Hand;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The diameter is the smaller side minus 4, clamped to 36–80; the 84 by 84 size
                // set by CreateSourceCard gives 80. The glyph lines use fixed offsets of up to 14
                // pixels from the center, so they do not scale with the circle.
                int diameter = Math.Max(36, Math.Min(80, Math.Min(Width - 4, Height - 4)));
                Rectangle circle = new Rectangle((Width - diameter) / 2, (Height - diameter) / 2, diameter, diameter);
                using (var fill = new SolidBrush(Color.FromArgb(247, 250, 255)))
                    g.FillEllipse(fill, circle);
                using (var border = new Pen(Color.FromArgb(213, 225, 244), 1.2F))
                    g.DrawEllipse(border, circle);

                Color lineColor = string.Equals(Glyph, "document", StringComparison.OrdinalIgnoreCase) ? AiText : AiPrimary;
                using (var pen = new Pen(lineColor, 2.1F))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    int cx = circle.Left + circle.Width / 2;
                    int cy = circle.Top + circle.Height / 2;
                    if (string.Equals(Glyph, "document", StringComparison.OrdinalIgnoreCase))
                    {
                        int left = cx - 10, top = cy - 14, right = cx + 10, bottom = cy + 14;
                        g.DrawLine(pen, left, top, cx + 4, top);
                        g.DrawLine(pen, cx + 4, top, right, cy - 8);
                        g.DrawLine(pen, right, cy - 8, right, bottom);
                        g.DrawLine(pen, right, bottom, left, bottom);
                        g.DrawLine(pen, left, bottom, left, top);
                        g.DrawLine(pen, cx + 4, top, cx + 4, cy - 8);
                        g.DrawLine(pen, cx + 4, cy - 8, right, cy - 8);
                        g.DrawLine(pen, left + 4, cy, right - 4, cy);
                        g.DrawLine(pen, left + 4, cy + 6, right - 4, cy + 6);
                    }
                    else
                    {
                        g.DrawLine(pen, cx, cy - 14, cx, cy + 5);
                        g.DrawLine(pen, cx, cy - 14, cx - 7, cy - 7);
                        g.DrawLine(pen, cx, cy - 14, cx + 7, cy - 7);
                        g.DrawLine(pen, cx - 12, cy + 3, cx - 12, cy + 13);
                        g.DrawLine(pen, cx - 12, cy + 13, cx + 12, cy + 13);
                        g.DrawLine(pen, cx + 12, cy + 13, cx + 12, cy + 3);
                    }
                }
            }
        }

        /// <summary>
        /// Small line icons for the summary rows. Kind is compared exactly, with case. Any value
        /// not matched, including the default video, draws a frame with a play triangle.
        /// </summary>
        private sealed class AiVideoSummaryIcon : Control
        {
            public string Kind { get; set; }

            public AiVideoSummaryIcon()
            {
                Kind = "video";
                DoubleBuffered = true;
                BackColor = AiPanel;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The icon box is the smaller side minus 2, clamped to 16–24 and centered; every
                // shape is placed relative to it.
                int size = Math.Max(16, Math.Min(24, Math.Min(Width - 2, Height - 2)));
                Rectangle r = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
                using (var pen = new Pen(AiPrimary, 1.6F))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    if (Kind == "person")
                    {
                        g.DrawEllipse(pen, r.Left + r.Width / 3, r.Top + 1, r.Width / 3, r.Height / 3);
                        g.DrawArc(pen, r.Left + 3, r.Top + r.Height / 2, r.Width - 6, r.Height / 2, 185, 170);
                    }
                    else if (Kind == "background")
                    {
                        g.DrawRectangle(pen, r.Left + 1, r.Top + 2, r.Width - 3, r.Height - 4);
                        g.DrawEllipse(pen, r.Left + 4, r.Top + 5, 4, 4);
                        g.DrawLines(pen, new[]
                        {
                            new Point(r.Left + 3, r.Bottom - 5),
                            new Point(r.Left + r.Width / 2, r.Top + r.Height / 2),
                            new Point(r.Right - 3, r.Bottom - 5)
                        });
                    }
                    else if (Kind == "product")
                    {
                        g.DrawRectangle(pen, r.Left + 3, r.Top + 7, r.Width - 6, r.Height - 9);
                        g.DrawArc(pen, r.Left + r.Width / 3, r.Top + 1, r.Width / 3, 12, 180, 180);
                    }
                    else if (Kind == "time")
                    {
                        g.DrawEllipse(pen, r.Left + 2, r.Top + 2, r.Width - 4, r.Height - 4);
                        g.DrawLine(pen, r.Left + r.Width / 2, r.Top + 6, r.Left + r.Width / 2, r.Top + r.Height / 2);
                        g.DrawLine(pen, r.Left + r.Width / 2, r.Top + r.Height / 2, r.Right - 5, r.Top + r.Height / 2 + 3);
                    }
                    else if (Kind == "quality")
                    {
                        g.DrawRectangle(pen, r.Left + 2, r.Top + 2, r.Width - 4, r.Height - 4);
                        g.DrawRectangle(pen, r.Left + 7, r.Top + 7, r.Width - 14, r.Height - 14);
                    }
                    else if (Kind == "cost")
                    {
                        // Draws three stacked coin ellipses, each band pixels tall and band pixels
                        // apart, joined on the left. For a 24 pixel box, band is max(4, 4) = 4, so
                        // the coins start at top + 2, + 6 and + 10.
                        int band = Math.Max(4, r.Height / 5);
                        for (int i = 0; i < 3; i++)
                        {
                            int y = r.Top + 2 + i * band;
                            g.DrawEllipse(pen, r.Left + 2, y, r.Width - 4, band);
                            if (i < 2)
                                g.DrawLine(pen, r.Left + 2, y + band / 2, r.Left + 2, y + band + band / 2);
                        }
                    }
                    else
                    {
                        g.DrawRectangle(pen, r.Left + 2, r.Top + 4, r.Width - 6, r.Height - 8);
                        Point[] play = new[]
                        {
                            new Point(r.Left + r.Width / 2 - 2, r.Top + 8),
                            new Point(r.Left + r.Width / 2 - 2, r.Bottom - 8),
                            new Point(r.Right - 5, r.Top + r.Height / 2)
                        };
                        g.DrawPolygon(pen, play);
                    }
                }
            }
        }

        /// <summary>
        /// A thumbnail that paints a demo photo when the image files load, and a vector drawing
        /// otherwise. Video, person and background use strips of one sheet; product and
        /// product-grid use the product images. Any other kind draws audio bars. Video adds a play
        /// button, and a non-empty Badge adds a dark label at the bottom-right. The static helpers
        /// are reused by the canvas, the shot card and the switch.
        /// </summary>
        private sealed class AiVideoUiThumb : Control
        {
            public string Kind { get; set; }
            public string Badge { get; set; }

            public AiVideoUiThumb()
            {
                Kind = "person";
                Badge = string.Empty;
                DoubleBuffered = true;
                ResizeRedraw = true;
                BackColor = AppTheme.PanelSoft;
                Margin = Padding.Empty;
            }

            /// <summary>
            /// A process-wide image cache shared by all thumbnails. The lock guards these fields,
            /// and demoAssetsScanned makes sure the files are read at most once.
            /// </summary>
            private static readonly object DemoAssetLock = new object();
            private static Image demoPeopleRoomSheet;
            private static Image demoProduct;
            private static Image[] demoProductSet;
            private static bool demoAssetsScanned;

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle r = ClientRectangle;
                using (var bg = new SolidBrush(Color.FromArgb(245, 249, 255))) g.FillRectangle(bg, r);

                // The fallback drawings run only when no loaded image fits the kind; person and
                // video share the person drawing.
                if (!TryDrawDemoPhoto(g, r))
                {
                    if (Kind == "person" || Kind == "video") DrawPerson(g, r);
                    else if (Kind == "product" || Kind == "product-grid") DrawProduct(g, r, Kind == "product-grid");
                    else if (Kind == "background") DrawRoom(g, r);
                    else DrawAudio(g, r);
                }
                if (Kind == "video")
                {
                    // The play button's diameter is a third of the smaller side, clamped to 30–52,
                    // and it is drawn over the photo or drawing. Its triangle spans from 2/5 of
                    // the circle's width to 1/4 in from its right edge.
                    int size = Math.Max(30, Math.Min(52, Math.Min(r.Width, r.Height) / 3));
                    Rectangle circle = new Rectangle(r.Left + (r.Width - size) / 2, r.Top + (r.Height - size) / 2, size, size);
                    using (var bg = new SolidBrush(Color.FromArgb(175, 25, 34, 50))) g.FillEllipse(bg, circle);
                    Point[] tri = { new Point(circle.Left + circle.Width * 2 / 5, circle.Top + circle.Height / 4), new Point(circle.Left + circle.Width * 2 / 5, circle.Bottom - circle.Height / 4), new Point(circle.Right - circle.Width / 4, circle.Top + circle.Height / 2) };
                    using (var bg = new SolidBrush(Color.White)) g.FillPolygon(bg, tri);
                }
                if (!string.IsNullOrEmpty(Badge))
                {
                    using (var fill = new SolidBrush(Color.FromArgb(190, 25, 31, 45)))
                    using (var font = AppTheme.Font(7.3F, FontStyle.Bold))
                    {
                        SizeF s = g.MeasureString(Badge, font);
                        // The badge box is 8 pixels wider than the measured text and 18 pixels
                        // high, ending 2 pixels from the right and bottom edges. Math.Max keeps it
                        // from starting left of or above the control.
                        g.FillRectangle(fill, Math.Max(0, r.Right - s.Width - 10), Math.Max(0, r.Bottom - 20), s.Width + 8, 18);
                        g.DrawString(Badge, font, Brushes.White, Math.Max(2, r.Right - s.Width - 6), Math.Max(1, r.Bottom - 18));
                    }
                }
            }

            /// <summary>
            /// Draws a photo for the current Kind when one is available and returns true; false
            /// tells OnPaint to use a vector drawing instead. The cached references are copied
            /// under the lock, and drawing happens outside it.
            /// </summary>
            private bool TryDrawDemoPhoto(Graphics g, Rectangle target)
            {
                EnsureDemoAssets();
                Image peopleSheet;
                Image product;
                Image[] productSet;
                lock (DemoAssetLock)
                {
                    peopleSheet = demoPeopleRoomSheet;
                    product = demoProduct;
                    productSet = demoProductSet;
                }
                if ((Kind == "video" || Kind == "person" || Kind == "background") && peopleSheet != null)
                {
                    // The sheet is split into three equal vertical strips. Video uses the left
                    // strip, person the middle and background the right, which also takes any
                    // leftover pixels. For a 1000 pixel wide sheet, the strips start at 0, 333 and
                    // 666, and the last is 334 wide.
                    int segmentWidth = Math.Max(1, peopleSheet.Width / 3);
                    int segment = Kind == "video" ? 0 : (Kind == "person" ? 1 : 2);
                    int sourceX = segment * segmentWidth;
                    int sourceWidth = segment == 2 ? peopleSheet.Width - sourceX : segmentWidth;
                    DrawImageCover(g, peopleSheet, target, new Rectangle(sourceX, 0, sourceWidth, peopleSheet.Height), 8);
                    return true;
                }
                if ((Kind == "product" || Kind == "product-grid") && product != null)
                {
                    Rectangle sourceRect = ProductFocusRectangle(product);
                    // Above 80 pixels wide, product-grid draws a 2 by 2 grid filled in row order
                    // from the product set, using the first product for any missing slot. Example,
                    // 150 by 120: the gap is max(3, 4) = 4 and the cells are 73 by 58. The second
                    // column starts at +77 and the second row at +62.
                    if (Kind == "product-grid" && target.Width > 80)
                    {
                        int gap = Math.Max(3, Math.Min(target.Width, target.Height) / 30);
                        int cellWidth = Math.Max(1, (target.Width - gap) / 2);
                        int cellHeight = Math.Max(1, (target.Height - gap) / 2);
                        for (int row = 0; row < 2; row++)
                        {
                            for (int column = 0; column < 2; column++)
                            {
                                Rectangle cell = new Rectangle(target.Left + column * (cellWidth + gap), target.Top + row * (cellHeight + gap), cellWidth, cellHeight);
                                int index = row * 2 + column;
                                Image image = productSet != null && index < productSet.Length && productSet[index] != null ? productSet[index] : product;
                                DrawImageCover(g, image, cell, ProductFocusRectangle(image), 7);
                            }
                        }
                    }
                    else
                    {
                        DrawImageCover(g, product, target, sourceRect, 8);
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Loads the demo images once per process. The flag is set before any loading, so files
            /// that are missing or fail on the first scan are never tried again. If none of
            /// product-demo-1 to 4 loads, the single product-demo file becomes the product and the
            /// set stays empty.
            /// </summary>
            private static void EnsureDemoAssets()
            {
                lock (DemoAssetLock)
                {
                    if (demoAssetsScanned) return;
                    demoAssetsScanned = true;
                    string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "ai-video");
                    demoPeopleRoomSheet = LoadImageCopy(Path.Combine(directory, "people-room-sheet.png"));
                    var products = new List<Image>();
                    for (int i = 1; i <= 4; i++)
                    {
                        Image item = LoadImageCopy(Path.Combine(directory, "product-demo-" + i + ".png"));
                        if (item != null) products.Add(item);
                    }
                    demoProductSet = products.ToArray();
                    demoProduct = demoProductSet.Length > 0 ? demoProductSet[0] : LoadImageCopy(Path.Combine(directory, "product-demo.png"));
                }
            }

            /// <summary>
            /// Returns an in-memory copy of the image, or null when the file is missing or any step
            /// throws. Copying into a new Bitmap lets the stream close at once, since an image from
            /// Image.FromStream needs its stream kept open. FileShare.ReadWrite allows the read
            /// while another process holds the file open for writing.
            /// </summary>
            private static Image LoadImageCopy(string path)
            {
                try
                {
                    if (!File.Exists(path)) return null;
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (Image source = Image.FromStream(stream))
                        return new Bitmap(source);
                }
                catch { return null; }
            }

            /// <summary>
            /// Crops 28% from the left, 10% from the top and 3% from both the right and the bottom.
            /// For a 1000 by 800 image this is the rectangle at 280,80 sized 690 by 696. Width and
            /// height never drop below 1.
            /// </summary>
            private static Rectangle ProductFocusRectangle(Image image)
            {
                int left = image.Width * 28 / 100;
                int top = image.Height * 10 / 100;
                int width = Math.Max(1, image.Width - left - image.Width * 3 / 100);
                int height = Math.Max(1, image.Height - top - image.Height * 3 / 100);
                return new Rectangle(left, top, width, height);
            }

            /// <summary>
            /// Draws source into destination as a cover fit. The source is center-cropped to the
            /// destination's aspect ratio, scaled to fill it, and clipped to a rounded rectangle.
            /// Example: 690 by 696 into 200 by 100 (ratio 2) keeps the full width and a height of
            /// round(690 / 2) = 345, starting 175 pixels down. Empty rectangles draw nothing.
            /// </summary>
            private static void DrawImageCover(Graphics g, Image image, Rectangle destination, Rectangle source, int radius)
            {
                if (destination.Width <= 0 || destination.Height <= 0 || source.Width <= 0 || source.Height <= 0)
                    return;
                float sourceRatio = (float)source.Width / source.Height;
                float destinationRatio = (float)destination.Width / destination.Height;
                Rectangle cropped = source;
                if (sourceRatio > destinationRatio)
                {
                    int width = Math.Max(1, (int)Math.Round(source.Height * destinationRatio));
                    cropped.X += Math.Max(0, (source.Width - width) / 2);
                    cropped.Width = Math.Min(source.Width, width);
                }
                else if (sourceRatio < destinationRatio)
                {
                    int height = Math.Max(1, (int)Math.Round(source.Width / destinationRatio));
                    cropped.Y += Math.Max(0, (source.Height - height) / 2);
                    cropped.Height = Math.Min(source.Height, height);
                }
                // The clip, interpolation and pixel offset are restored afterwards, so later
                // drawing on the same Graphics is unaffected. The Region returned by Clip is a
                // copy, and it is disposed after being put back.
                Region oldClip = g.Clip;
                using (var path = RoundRectangle(destination, radius))
                {
                    g.SetClip(path);
                    InterpolationMode oldInterpolation = g.InterpolationMode;
                    PixelOffsetMode oldOffset = g.PixelOffsetMode;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(image, destination, cropped, GraphicsUnit.Pixel);
                    g.InterpolationMode = oldInterpolation;
                    g.PixelOffsetMode = oldOffset;
                }
                g.Clip = oldClip;
                oldClip.Dispose();
            }

            /// <summary>
            /// Draws a cartoon presenter over the room scene, with sizes tied to the box's smaller
            /// side. For a 100 by 100 box, the face radius is 23, the face height 29, and the face
            /// starts 17 pixels down. The shirt ellipse is sized to run 18 pixels past the bottom
            /// edge.
            /// </summary>
            internal static void DrawPerson(Graphics g, Rectangle r)
            {
                DrawRoom(g, r);
                int cx = r.Left + r.Width / 2;
                int modelSize = Math.Max(10, Math.Min(r.Width, r.Height));
                int faceRadius = Math.Max(16, modelSize * 23 / 100);
                int faceHeight = Math.Max(20, faceRadius * 13 / 10);
                int faceTop = r.Top + Math.Max(9, r.Height * 17 / 100);
                using (var hair = new SolidBrush(Color.FromArgb(67, 43, 38)))
                using (var skin = new SolidBrush(Color.FromArgb(255, 224, 204)))
                using (var shirt = new SolidBrush(Color.FromArgb(242, 236, 247)))
                using (var shadow = new SolidBrush(Color.FromArgb(252, 218, 198)))
                {
                    g.FillEllipse(hair, cx - faceRadius * 3 / 5, faceTop - faceHeight / 7, faceRadius * 6 / 5, faceHeight * 7 / 5);
                    g.FillEllipse(skin, cx - faceRadius / 2, faceTop, faceRadius, faceHeight);
                    g.FillRectangle(shadow, cx - faceRadius / 6, faceTop + faceHeight - 2, faceRadius / 3, Math.Max(5, faceHeight / 3));
                    int chestY = faceTop + faceHeight + Math.Max(3, faceHeight / 5);
                    Rectangle body = new Rectangle(cx - Math.Max(22, r.Width * 22 / 100), chestY, Math.Max(44, r.Width * 44 / 100), Math.Max(24, r.Bottom - chestY + 18));
                    g.FillEllipse(shirt, body);
                    using (var eye = new Pen(Color.FromArgb(63, 45, 43), Math.Max(1f, faceRadius / 28f)))
                    using (var mouth = new Pen(Color.FromArgb(194, 92, 98), Math.Max(1f, faceRadius / 30f)))
                    {
                        int eyeY = faceTop + faceHeight * 45 / 100;
                        g.DrawLine(eye, cx - faceRadius / 4, eyeY, cx - faceRadius / 7, eyeY);
                        g.DrawLine(eye, cx + faceRadius / 7, eyeY, cx + faceRadius / 4, eyeY);
                        g.DrawArc(mouth, cx - faceRadius / 8, faceTop + faceHeight * 62 / 100, faceRadius / 4, Math.Max(3, faceHeight / 7), 5, 170);
                    }
                }
            }

            /// <summary>
            /// Fills a warm gradient and scatters nine dots across the lower third. Their positions
            /// step by 37 and 19 pixels modulo the box size, so the pattern is the same on every
            /// repaint. When grid is set and the box is wider than 80 pixels, four cups go in the
            /// quadrants; otherwise one cup is centered.
            /// </summary>
            internal static void DrawProduct(Graphics g, Rectangle r, bool grid)
            {
                using (var fill = new LinearGradientBrush(r, Color.FromArgb(255, 250, 247), Color.FromArgb(250, 255, 239), 70F))
                    g.FillRectangle(fill, r);
                using (var accent = new SolidBrush(Color.FromArgb(255, 226, 229)))
                using (var green = new SolidBrush(Color.FromArgb(214, 235, 187)))
                {
                    int dot = Math.Max(3, Math.Min(r.Width, r.Height) / 18);
                    for (int i = 0; i < 9; i++)
                    {
                        int x = r.Left + 4 + (i * 37) % Math.Max(8, r.Width - 8);
                        int y = r.Top + r.Height * 2 / 3 + (i * 19) % Math.Max(6, r.Height / 3 - 4);
                        g.FillEllipse(i % 2 == 0 ? accent : green, x, y, dot, dot);
                    }
                }
                if (grid && r.Width > 80)
                {
                    int half = r.Width / 2;
                    DrawCup(g, new Rectangle(r.Left + 4, r.Top + 4, half - 8, r.Height / 2 - 6));
                    DrawCup(g, new Rectangle(r.Left + half + 2, r.Top + 4, half - 7, r.Height / 2 - 6));
                    DrawCup(g, new Rectangle(r.Left + 4, r.Top + r.Height / 2 + 2, half - 8, r.Height / 2 - 6));
                    DrawCup(g, new Rectangle(r.Left + half + 2, r.Top + r.Height / 2 + 2, half - 7, r.Height / 2 - 6));
                    return;
                }
                DrawCup(g, r);
            }

            /// <summary>
            /// Cup width is 2/5 of the box clamped to 10–58, and height is 3/5 clamped to 18–86,
            /// centered and nudged 3 pixels down. The straw, translucent body, lid, outline, band
            /// and four-petal flower are drawn in that order, so later shapes cover earlier ones.
            /// </summary>
            internal static void DrawCup(Graphics g, Rectangle r)
            {
                int width = Math.Max(10, Math.Min(r.Width * 2 / 5, 58));
                int height = Math.Max(18, Math.Min(r.Height * 3 / 5, 86));
                int x = r.Left + (r.Width - width) / 2;
                int y = r.Top + (r.Height - height) / 2 + 3;
                using (var cup = new SolidBrush(Color.FromArgb(185, 221, 238, 248)))
                using (var purple = new SolidBrush(Color.FromArgb(137, 77, 160)))
                using (var stroke = new Pen(Color.FromArgb(118, 74, 144), Math.Max(2, width / 12)))
                using (var outline = new Pen(Color.FromArgb(151, 115, 176), 1.5F))
                {
                    g.DrawLine(stroke, x + width / 2, y - Math.Max(8, height / 4), x + width / 2, y + height / 4);
                    using (var body = RoundRectangle(new Rectangle(x, y, width, height), Math.Max(3, width / 5)))
                        g.FillPath(cup, body);
                    g.FillEllipse(purple, x - 2, y - 4, width + 4, Math.Max(7, height / 7));
                    using (var body = RoundRectangle(new Rectangle(x, y, width, height), Math.Max(3, width / 5)))
                        g.DrawPath(outline, body);
                    using (var band = new SolidBrush(Color.FromArgb(115, 247, 204, 210)))
                        g.FillRectangle(band, x + 3, y + height * 3 / 5, Math.Max(2, width - 6), Math.Max(3, height / 5 - 4));
                    int petalDia = Math.Max(8, width / 3);
                    int centerX = x + width / 2 - petalDia / 2;
                    int centerY = y + height / 3;
                    using (var petal = new SolidBrush(Color.FromArgb(230, 160, 195)))
                    using (var core = new SolidBrush(Color.FromArgb(255, 211, 74)))
                    {
                        g.FillEllipse(petal, centerX - petalDia / 3, centerY, petalDia, petalDia);
                        g.FillEllipse(petal, centerX + petalDia / 3, centerY, petalDia, petalDia);
                        g.FillEllipse(petal, centerX, centerY - petalDia / 3, petalDia, petalDia);
                        g.FillEllipse(petal, centerX, centerY + petalDia / 3, petalDia, petalDia);
                        g.FillEllipse(core, centerX + petalDia / 3, centerY + petalDia / 3, Math.Max(4, petalDia / 2), Math.Max(4, petalDia / 2));
                    }
                }
            }

            /// <summary>
            /// Builds a closed rounded-rectangle path, which the caller must dispose. The corner
            /// arc's diameter is twice the radius, but never more than the shorter side and never
            /// under 2. Radius 10 on a 12 pixel tall rectangle therefore gives 12.
            /// </summary>
            internal static GraphicsPath RoundRectangle(Rectangle rect, int radius)
            {
                GraphicsPath path = new GraphicsPath();
                int arc = Math.Max(2, Math.Min(radius * 2, Math.Min(rect.Width, rect.Height)));
                path.AddArc(rect.Left, rect.Top, arc, arc, 180, 90);
                path.AddArc(rect.Right - arc, rect.Top, arc, arc, 270, 90);
                path.AddArc(rect.Right - arc, rect.Bottom - arc, arc, arc, 0, 90);
                path.AddArc(rect.Left, rect.Bottom - arc, arc, arc, 90, 90);
                path.CloseFigure();
                return path;
            }

            /// <summary>
            /// Draws a room: a gradient wall, a floor band from 76% of the height, a window, a
            /// sofa, and a two-leaf plant with its pot on the floor line. Every position is a
            /// percentage of the box, with minimum sizes for very small boxes.
            /// </summary>
            internal static void DrawRoom(Graphics g, Rectangle r)
            {
                using (var background = new LinearGradientBrush(r, Color.FromArgb(252, 249, 244), Color.FromArgb(241, 247, 244), 0F))
                using (var wall = new SolidBrush(Color.FromArgb(224, 204, 177)))
                using (var plant = new SolidBrush(Color.FromArgb(104, 154, 106)))
                using (var sofa = new SolidBrush(Color.FromArgb(228, 215, 199)))
                using (var glass = new SolidBrush(Color.FromArgb(241, 249, 255)))
                {
                    g.FillRectangle(background, r);
                    int floor = r.Top + r.Height * 76 / 100;
                    g.FillRectangle(wall, r.Left, floor, r.Width, Math.Max(1, r.Bottom - floor));
                    Rectangle window = new Rectangle(r.Left + r.Width * 58 / 100, r.Top + r.Height * 10 / 100, Math.Max(14, r.Width * 30 / 100), Math.Max(15, r.Height * 28 / 100));
                    g.FillRectangle(glass, window);
                    using (var line = new Pen(Color.FromArgb(218, 228, 236), 1F))
                    {
                        g.DrawRectangle(line, window);
                        g.DrawLine(line, window.Left + window.Width / 2, window.Top, window.Left + window.Width / 2, window.Bottom);
                    }
                    Rectangle sofaRect = new Rectangle(r.Left + r.Width * 52 / 100, r.Top + r.Height * 56 / 100, Math.Max(18, r.Width * 40 / 100), Math.Max(10, r.Height * 18 / 100));
                    using (var path = RoundRectangle(sofaRect, Math.Max(3, sofaRect.Height / 4)))
                        g.FillPath(sofa, path);
                    int plantX = r.Left + r.Width * 9 / 100;
                    int plantY = r.Top + r.Height * 30 / 100;
                    g.FillEllipse(plant, plantX, plantY, Math.Max(7, r.Width / 8), Math.Max(12, r.Height / 3));
                    g.FillEllipse(plant, plantX + Math.Max(5, r.Width / 12), plantY + Math.Max(3, r.Height / 16), Math.Max(7, r.Width / 9), Math.Max(12, r.Height / 3));
                    using (var pot = new SolidBrush(Color.FromArgb(207, 169, 133)))
                        g.FillRectangle(pot, plantX + Math.Max(3, r.Width / 16), floor - Math.Max(8, r.Height / 9), Math.Max(8, r.Width / 9), Math.Max(8, r.Height / 9));
                }
            }

            /// <summary>
            /// Draws vertical bars every 5 pixels. Each bar's height is 5 plus (x × 7) modulo half
            /// the height (at least 8), so it stays fixed for a given position.
            /// </summary>
            private static void DrawAudio(Graphics g, Rectangle r)
            {
                using (var pen = new Pen(AppTheme.Primary, 2f))
                {
                    int mid = r.Top + r.Height / 2;
                    for (int x = r.Left + 4; x < r.Right - 4; x += 5)
                    {
                        int h = 5 + ((x * 7) % Math.Max(8, r.Height / 2));
                        g.DrawLine(pen, x, mid - h / 2, x, mid + h / 2);
                    }
                }
            }
        }

        /// <summary>
        /// A large preview canvas. Both modes reserve the bottom 35 pixels for a player bar.
        /// CompareMode splits the scene into an original half and a generated half, with labels, a
        /// blue divider and captions; the right half takes any odd leftover pixel. Otherwise it
        /// draws one full-width scene with a caption.
        /// </summary>
        private sealed class AiVideoUiCanvas : Control
        {
            public bool CompareMode { get; set; }

            public AiVideoUiCanvas()
            {
                DoubleBuffered = true;
                BackColor = Color.FromArgb(238, 242, 248);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle outer = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
                if (CompareMode)
                {
                    Rectangle left = new Rectangle(outer.Left, outer.Top, outer.Width / 2, outer.Height - 35);
                    Rectangle right = new Rectangle(outer.Left + outer.Width / 2, outer.Top, outer.Width - outer.Width / 2, outer.Height - 35);
                    AiVideoUiThumb.DrawPerson(g, left);
                    AiVideoUiThumb.DrawPerson(g, right);
                    AiVideoUiThumb.DrawCup(g, new Rectangle(right.Left + right.Width / 2, right.Top + right.Height / 2, right.Width / 3, right.Height / 2));
                    DrawBadge(g, "原视频", left.Left + 8, left.Top + 8, Color.FromArgb(120, 40, 45, 55));
                    DrawBadge(g, "生成效果", right.Left + 8, right.Top + 8, AppTheme.Primary);
                    using (var divider = new Pen(AppTheme.Primary, 2f)) g.DrawLine(divider, right.Left, right.Top, right.Left, right.Bottom);
                    DrawCaption(g, left, "这款杯子颜值很高");
                    DrawCaption(g, right, "花朵吸管杯 颜值与实用并存");
                }
                else
                {
                    Rectangle full = new Rectangle(outer.Left, outer.Top, outer.Width, outer.Height - 35);
                    AiVideoUiThumb.DrawPerson(g, full);
                    AiVideoUiThumb.DrawCup(g, new Rectangle(full.Left + full.Width / 2, full.Top + full.Height / 2, full.Width / 3, full.Height / 2));
                    DrawCaption(g, full, "颜值与实用并存的花朵吸管杯");
                }
                DrawPlayer(g, new Rectangle(outer.Left, outer.Bottom - 34, outer.Width, 34));
                using (var line = new Pen(AppTheme.Line)) g.DrawRectangle(line, outer);
            }

            /// <summary>
            /// The badge box is the measured text width plus 14 pixels, and 24 pixels high; the
            /// text starts 7 pixels in and 4 pixels down.
            /// </summary>
            private static void DrawBadge(Graphics g, string text, int x, int y, Color color)
            {
                using (var font = AppTheme.Font(8f, FontStyle.Bold))
                using (var brush = new SolidBrush(color))
                {
                    SizeF size = g.MeasureString(text, font);
                    g.FillRectangle(brush, x, y, size.Width + 14, 24);
                    g.DrawString(text, font, Brushes.White, x + 7, y + 4);
                }
            }

            /// <summary>
            /// Centers the caption 28 pixels above the scene's bottom, or starts it 4 pixels in
            /// when it is wider than the scene. A dark copy drawn one pixel down and right gives it
            /// a shadow.
            /// </summary>
            private static void DrawCaption(Graphics g, Rectangle scene, string text)
            {
                using (var font = AppTheme.Font(8.8f, FontStyle.Bold))
                using (var shadow = new SolidBrush(Color.FromArgb(180, 0, 0, 0)))
                {
                    SizeF size = g.MeasureString(text, font);
                    int x = scene.Left + Math.Max(4, (scene.Width - (int)size.Width) / 2);
                    int y = scene.Bottom - 28;
                    g.DrawString(text, font, shadow, x + 1, y + 1);
                    g.DrawString(text, font, Brushes.White, x, y);
                }
            }

            /// <summary>
            /// A fixed player bar: a play icon, a gray track with a blue portion reaching half the
            /// width (at least 48 pixels), and a fixed time label 110 pixels from the right.
            /// </summary>
            private static void DrawPlayer(Graphics g, Rectangle bar)
            {
                using (var brush = new SolidBrush(AppTheme.Panel)) g.FillRectangle(brush, bar);
                using (var font = AppTheme.Font(8.2f, FontStyle.Regular))
                using (var text = new SolidBrush(AppTheme.Text))
                using (var muted = new SolidBrush(AppTheme.Muted))
                {
                    g.DrawString("▶", font, text, bar.Left + 12, bar.Top + 9);
                    g.DrawString("00:12 / 00:30", font, muted, bar.Right - 110, bar.Top + 9);
                }
                using (var line = new Pen(AppTheme.Line, 3f)) g.DrawLine(line, bar.Left + 42, bar.Top + 17, bar.Right - 125, bar.Top + 17);
                using (var progress = new Pen(AppTheme.Primary, 3f)) g.DrawLine(progress, bar.Left + 42, bar.Top + 17, bar.Left + Math.Max(48, bar.Width / 2), bar.Top + 17);
            }
        }

        /// <summary>
        /// A storyboard shot tile. Indexes 2 and 4 draw a product scene, and the others draw a
        /// person. Completed adds a green check, and Selected adds a tinted fill with a 2 pixel
        /// blue border. Setting these properties does not repaint the tile by itself.
        /// </summary>
        private sealed class AiVideoShotCard : Control
        {
            public int Index { get; set; }
            public string TitleText { get; set; }
            public bool Selected { get; set; }
            public bool Completed { get; set; }

            public AiVideoShotCard()
            {
                TitleText = string.Empty;
                DoubleBuffered = true;
                Cursor = Cursors.Hand;
                BackColor = AppTheme.Panel;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle outer = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
                using (var bg = new SolidBrush(Selected ? Color.FromArgb(240, 246, 255) : AppTheme.Panel)) g.FillRectangle(bg, outer);
                // The picture leaves 24 pixels at the top for the title, 24 at the bottom and 5 on
                // each side. It never shrinks below 10 by 10.
                Rectangle thumb = new Rectangle(outer.Left + 5, outer.Top + 24, Math.Max(10, outer.Width - 10), Math.Max(10, outer.Height - 48));
                if (Index == 2 || Index == 4) AiVideoUiThumb.DrawProduct(g, thumb, false);
                else AiVideoUiThumb.DrawPerson(g, thumb);
                using (var font = AppTheme.Font(7.5f, FontStyle.Bold))
                using (var brush = new SolidBrush(AppTheme.Text))
                    g.DrawString(TitleText, font, brush, outer.Left + 6, outer.Top + 5);
                if (Completed)
                {
                    using (var brush = new SolidBrush(Color.FromArgb(25, 181, 90)))
                        g.FillEllipse(brush, outer.Right - 20, outer.Top + 5, 14, 14);
                    using (var font = AppTheme.Font(7f, FontStyle.Bold)) g.DrawString("✓", font, Brushes.White, outer.Right - 18, outer.Top + 5);
                }
                using (var pen = new Pen(Selected ? AppTheme.Primary : AppTheme.Line, Selected ? 2f : 1f)) g.DrawRectangle(pen, outer);
            }
        }

        /// <summary>
        /// A decorative waveform with bars every 3 pixels. Each height is 2 plus (x × 11 + offset)
        /// modulo Height − 5 (at least 4). Soft uses a lighter blue and a different offset, so the
        /// voice and music tracks look different.
        /// </summary>
        private sealed class AiVideoUiWave : Control
        {
            public bool Soft { get; set; }

            public AiVideoUiWave()
            {
                DoubleBuffered = true;
                BackColor = Color.FromArgb(244, 248, 255);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                int mid = Height / 2;
                using (var pen = new Pen(Soft ? Color.FromArgb(155, 190, 244) : Color.FromArgb(96, 151, 245), 1.2F))
                    for (int x = 2; x < Width - 2; x += 3)
                    {
                        int h = 2 + (x * 11 + (Soft ? 9 : 3)) % Math.Max(4, Height - 5);
                        g.DrawLine(pen, x, mid - h / 2, x, mid + h / 2);
                    }
            }
        }
    }
}
