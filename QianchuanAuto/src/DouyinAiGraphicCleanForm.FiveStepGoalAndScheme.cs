using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Net.Http;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Web;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Builds the goal step: the goal cards on the left and the recommendation card on the
        /// right. Column 1 of the page is left empty, so the cards go into columns 0 and 2; the
        /// page is made with widths 64, 2 and 34.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildFiveStepGoalStage()
        {
            TableLayoutPanel root = CreateFiveStepPage(64, 2, 34);

            TableLayoutPanel target = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = AppTheme.Panel,
                Margin = Padding.Empty, Padding = SP(20, 10, 20, 14)
            };
            // The heading row keeps a fixed scaled height, and the card grid takes all the space
            // left below it.
            target.RowStyles.Add(new RowStyle(SizeType.Absolute, S(92)));
            target.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            target.Controls.Add(CreateFiveStepHeading("你希望这套图文达到什么效果？", "只选一个目标，其他内容由AI自动完成"), 0, 0);
            TableLayoutPanel cards = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty
            };
            // Two equal columns and two equal rows give four cards of the same size. A fifth goal
            // would need a new row or column added here; otherwise the panel would grow on its
            // own.
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            cards.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            cards.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Only the first card gets true for both flags, so it is the goal that starts out
            // chosen. The recommendation card beside it describes this same goal, so the two
            // should be changed together.
            cards.Controls.Add(CreateFiveGoalCard("♡✦", "高颜值种草", "先吸引注意，再展示产品亮点", true, true), 0, 0);
            cards.Controls.Add(CreateFiveGoalCard("▢", "促进下单", "突出核心卖点和购买理由", false, false), 1, 0);
            cards.Controls.Add(CreateFiveGoalCard("⌂", "场景共鸣", "用真实使用场景打动用户", false, false), 0, 1);
            cards.Controls.Add(CreateFiveGoalCard("◇", "送礼推荐", "突出包装、心意和礼物价值", false, false), 1, 1);
            target.Controls.Add(cards, 0, 1);
            root.Controls.Add(WrapTargetCard(target), 0, 0);
            root.Controls.Add(BuildFiveGoalReasonCard(), 2, 0);
            return root;
        }
#endif

        /// <summary>
        /// Builds the right-hand card for the goal step. It has five rows: title, picture with
        /// reason text, caption, the points to highlight, and a tip pinned to the bottom.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildFiveGoalReasonCard()
        {
            TableLayoutPanel card = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = AppTheme.Panel,
                Margin = Padding.Empty, Padding = SP(18, 10, 18, 14)
            };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(58)));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(188)));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(52)));
            // Only the points row is percent-sized. Every other row is a fixed scaled height, so
            // on a short window the points row is the only one that shrinks.
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(74)));

            card.Controls.Add(NewLabel("AI 推荐理由", 16, FontStyle.Bold, Color.FromArgb(28, 125, 38), ContentAlignment.MiddleLeft), 0, 0);
            TableLayoutPanel reason = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty
            };
            // The picture column is a fixed scaled width, and the reason text takes the rest. The
            // line breaks in the text are chosen for this width.
            reason.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(152)));
            reason.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Control bottle = CreateProductPicture();
            bottle.Margin = SP(0, 8, 12, 10);
            reason.Controls.Add(bottle, 0, 0);
            reason.Controls.Add(NewLabel("这款商品颜值突出，\r\n适合用清新视觉快速吸引\r\n18-35岁女性用户。", 10.2f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            card.Controls.Add(reason, 0, 1);
            card.Controls.Add(NewLabel("系统将自动突出", 10.2f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 2);
            TableLayoutPanel points = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Margin = Padding.Empty
            };
            // The three shares add up to 100 (33.33 + 33.33 + 33.34) so the three rows fill the
            // panel with no leftover gap.
            points.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
            points.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
            points.RowStyles.Add(new RowStyle(SizeType.Percent, 33.34f));
            points.Controls.Add(CreateFiveCheckRow("花朵高颜值设计"), 0, 0);
            points.Controls.Add(CreateFiveCheckRow("吸管直饮双用"), 0, 1);
            points.Controls.Add(CreateFiveCheckRow("送礼自用皆宜"), 0, 2);
            card.Controls.Add(points, 0, 3);
            card.Controls.Add(CreateFiveTip("不知道怎么选？保持AI推荐即可。"), 0, 4);
            return WrapTargetCard(card);
        }
#endif

        /// <summary>
        /// Builds the scheme step, using a 72 / 2 / 26 page split. The recommended scheme takes 66%
        /// of the space left under the heading, and the two alternatives share the other 34%.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildFiveStepSchemeStage()
        {
            TableLayoutPanel root = CreateFiveStepPage(72, 2, 26);
            TableLayoutPanel target = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel,
                Margin = Padding.Empty, Padding = SP(10, 8, 10, 10)
            };
            target.RowStyles.Add(new RowStyle(SizeType.Absolute, S(72)));
            target.RowStyles.Add(new RowStyle(SizeType.Percent, 66));
            target.RowStyles.Add(new RowStyle(SizeType.Percent, 34));
            target.Controls.Add(CreateFiveStepHeading("AI已经为你搭好方案", "这里只确认顺序、文案和版式；真正的图片将在下一步统一生成"), 0, 0);
            target.Controls.Add(CreateFiveRecommendedScheme(), 0, 1);
            TableLayoutPanel alternatives = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = SP(0, 8, 0, 0)
            };
            alternatives.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            alternatives.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // The last argument only controls which side gets the inner margin, so the two
            // alternative cards have a gap between them. See CreateFiveAlternativeScheme.
            alternatives.Controls.Add(CreateFiveAlternativeScheme("方案B · 真实好物", "更偏场景与信任感", 1), 0, 0);
            alternatives.Controls.Add(CreateFiveAlternativeScheme("方案C · 简约高级", "更偏留白与质感", 2), 1, 0);
            target.Controls.Add(alternatives, 0, 2);
            root.Controls.Add(WrapTargetCard(target), 0, 0);
            root.Controls.Add(BuildFiveSchemeSettingsCard(), 2, 0);
            return root;
        }
#endif

        /// <summary>
        /// Shows the recommended scheme. It has a primary-colored border and a 1.6 scaled border
        /// width, which set it apart from the plain-bordered alternatives.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control CreateFiveRecommendedScheme()
        {
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = SP(10, 4, 10, 8),
                BackColor = AppTheme.Panel, BorderColor = AppTheme.Primary, BorderWidth = SF(1.6f), Radius = S(8), Shadow = false
            };
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(42)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            TableLayoutPanel top = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty
            };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Fixed widths for the "结构预览" tag and the dot marker. The scheme name column takes
            // whatever width is left.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(92)));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(36)));
            top.Controls.Add(NewLabel("方案A · 清新种草  （AI推荐）", 10.6f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            Label preview = NewLabel("结构预览", 8.2f, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter);
            top.Controls.Add(preview, 1, 0);
            top.Controls.Add(NewLabel("●", 13, FontStyle.Bold, AppTheme.Primary, ContentAlignment.MiddleCenter), 2, 0);
            layout.Controls.Add(top, 0, 0);
            TableLayoutPanel pages = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty
            };
            // Six pages, and each column gets 16.666% of the width. The index is passed to
            // CreateFiveSchemePage, which reads from fixed six-item arrays, so this count must not
            // go above the length of those arrays.
            for (int i = 0; i < 6; i++)
            {
                pages.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666f));
                pages.Controls.Add(CreateFiveSchemePage(i), i, 0);
            }
            layout.Controls.Add(pages, 0, 1);
            card.Controls.Add(layout);
            return card;
        }
#endif

        /// <summary>
        /// The index must be from 0 to 5. Any other value throws IndexOutOfRangeException from the
        /// arrays below.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control CreateFiveSchemePage(int index)
        {
            string[] titles = { "01 封面吸引", "02 用户痛点", "03 核心卖点", "04 细节证明", "05 使用场景", "06 行动引导" };
            // Each slogan lines up with the title at the same index. A "\n" splits a slogan onto
            // two lines inside the fixed 25-unit row.
            string[] slogans = { "颜值心动", "你是否也有\n这些困扰？", "高颜值花朵杯", "细节见品质", "随时随地", "心动不如行动" };
            TableLayoutPanel page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Margin = SP(3, 0, 3, 0)
            };
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, S(25)));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, S(25)));
            // Page 3 uses the normal text color for its slogan, and every other page uses the
            // accent color.
            page.Controls.Add(NewLabel(slogans[index], 7.6f, FontStyle.Bold, index == 3 ? AppTheme.Text : Color.FromArgb(183, 42, 135), ContentAlignment.MiddleCenter), 0, 0);
            Control picture = CreateProductPicture();
            picture.Margin = SP(1, 0, 1, 0);
            page.Controls.Add(picture, 0, 1);
            page.Controls.Add(NewLabel(titles[index], 7.2f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleCenter), 0, 2);
            return page;
        }
#endif

        /// <summary>
        /// With offset 1, the card gets a right margin of 5 and no left margin. Any other value
        /// gives a left margin of 5 instead. This way, two side-by-side cards leave a single 5-unit
        /// gap between them and stay flush with the outer edges.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control CreateFiveAlternativeScheme(string title, string subtitle, int offset)
        {
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill, Margin = SP(offset == 1 ? 0 : 5, 0, offset == 1 ? 5 : 0, 0), Padding = SP(8, 5, 8, 5),
                BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(1), Radius = S(7), Shadow = false
            };
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(NewLabel(title + "   ·   " + subtitle, 8.7f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            TableLayoutPanel thumbs = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty
            };
            // Draws six identical product thumbnails to match the six pages of the recommended
            // scheme. The columns use the same 16.666% split, so the thumbnails line up under it.
            for (int i = 0; i < 6; i++)
            {
                thumbs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666f));
                Control picture = CreateProductPicture();
                picture.Margin = SP(2, 0, 2, 0);
                thumbs.Controls.Add(picture, i, 0);
            }
            layout.Controls.Add(thumbs, 0, 1);
            card.Controls.Add(layout);
            return card;
        }
#endif

        /// <summary>
        /// Builds the summary card for the scheme step. It has nine rows: title, preview, five info
        /// rows, a filler row, and a tip.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildFiveSchemeSettingsCard()
        {
            TableLayoutPanel card = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, BackColor = AppTheme.Panel,
                Margin = Padding.Empty, Padding = SP(16, 10, 16, 14)
            };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(58)));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(146)));
            // Adds the five fixed-height rows for the info entries at rows 2 to 6. Adding or
            // removing an entry means changing both this count and RowCount.
            for (int i = 0; i < 5; i++) card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(50)));
            // Row 7 is the only percent-sized row. It holds an empty panel that pushes the tip
            // down to the bottom row.
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(72)));

            card.Controls.Add(NewLabel("本次生成设置", 15, FontStyle.Bold, Color.FromArgb(28, 125, 38), ContentAlignment.MiddleLeft), 0, 0);
            TableLayoutPanel preview = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty
            };
            // The 7 / 58 / 35 split leaves columns 0 and 2 empty. Only the middle column holds the
            // picture, which places it a bit left of center.
            preview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 7));
            preview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            preview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            Control bottle = CreateProductPicture();
            bottle.Margin = SP(0, 4, 0, 8);
            preview.Controls.Add(bottle, 1, 0);
            card.Controls.Add(preview, 0, 1);
            card.Controls.Add(CreateFiveInfoRow("内容目标", "高颜值种草", AppTheme.Text), 0, 2);
            card.Controls.Add(CreateFiveInfoRow("推荐风格", "清新自然", AppTheme.Text), 0, 3);
            // These values are fixed text. They are not read from the page count or the chosen
            // goal in this step.
            card.Controls.Add(CreateFiveInfoRow("生成数量", "1套 · 6张图", AppTheme.Text), 0, 4);
            card.Controls.Add(CreateFiveInfoRow("图片比例", "1:1 方图", AppTheme.Text), 0, 5);
            card.Controls.Add(CreateFiveInfoRow("预计耗时", "约2分钟", AppTheme.Text), 0, 6);
            card.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel }, 0, 7);
            card.Controls.Add(CreateFiveTip("不修改也可以，AI推荐方案适合直接生成。"), 0, 8);
            return WrapTargetCard(card);
        }
#endif

        /// <summary>
        /// Builds the generation step with a 74 / 2 / 24 page split. The task grid fills the only
        /// percent-sized row under the fixed heading, settings and action rows.
        /// </summary>
        private Control BuildFiveStepGenerationStage()
        {
            TableLayoutPanel root = CreateFiveStepPage(74, 2, 24);
            TableLayoutPanel target = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = AppTheme.Panel,
                Margin = Padding.Empty, Padding = SP(16, 8, 16, 12)
            };
            target.RowStyles.Add(new RowStyle(SizeType.Absolute, S(70)));
            target.RowStyles.Add(new RowStyle(SizeType.Absolute, S(184)));
            target.RowStyles.Add(new RowStyle(SizeType.Absolute, S(43)));
            target.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            target.Controls.Add(CreateFiveStepHeading("一键生成图文", "选择生成数量，系统将自动编排图片顺序"), 0, 0);
            target.Controls.Add(BuildGenerationTaskSettings(), 0, 1);
            TableLayoutPanel actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(145)));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.Controls.Add(NewLabel("图片生成任务", 11, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            actions.Controls.Add(NewLabel("确认内容后再开始生成，不会提前消耗生成次数", 8.2f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 1, 0);
            target.Controls.Add(actions, 0, 2);
            // The grid is placed inside its own host panel, and both are kept in fields. This lets
            // other code swap the grid control inside the host without rebuilding the whole stage.
            generationTaskGridHost = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            generationTaskGridControl = BuildGenerationTaskGrid();
            generationTaskGridControl.Dock = DockStyle.Fill;
            generationTaskGridHost.Controls.Add(generationTaskGridControl);
            target.Controls.Add(generationTaskGridHost, 0, 3);
            root.Controls.Add(WrapTargetCard(target), 0, 0);
            root.Controls.Add(BuildGenerationTaskSummaryCard(), 2, 0);
            return root;
        }
    }
}
