using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Drawing.Drawing2D;
using System.Runtime.Remoting.Contexts;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.Serialization.Json;

namespace QianchuanAuto {
    internal sealed partial class DouyinAiGraphicCleanForm : System.Windows.Forms.Form {
#if false // uncalled variant (another layout/object model)
        private System.Windows.Forms.Control BuildTargetStrategyConfigCard() {
            // Five rows: title, the four plan selectors, the angle allocation, the tone choices
            // and the free-text input, in that order; each Add below targets one of these rows by
            // index.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = AppTheme.Panel, Padding = SP(14, 8, 14, 10), Margin = Padding.Empty };
            // Row heights go through S() so they scale with the display, while the third row takes
            // all remaining height for the allocation list.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48F)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(98F)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(74F)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(92F)));
            root.Controls.Add(NewLabel("营销策略配置", 11.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            TableLayoutPanel selectors = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // Four equal quarter-width columns, one for each selector added below.
            for (int i = 0; i < 4; i++) selectors.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            selectors.Controls.Add(CreatePlanSelectorField("投流类型", "抖音图文投流　⌄"), 0, 0);
            selectors.Controls.Add(CreatePlanSelectorField("生成套数", "3套　⌄"), 1, 0);
            selectors.Controls.Add(CreatePlanSelectorField("每套页数", "6页　⌄"), 2, 0);
            selectors.Controls.Add(CreatePlanSelectorField("画面比例", "3:4竖图　⌄"), 3, 0);
            root.Controls.Add(selectors, 0, 1);
            TableLayoutPanel targets = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            targets.RowStyles.Add(new RowStyle(SizeType.Absolute, S(42F)));
            // One fixed header row plus five rows at 20% each; the five allocation rows share
            // whatever height is left equally, so adding a sixth angle needs both a sixth row and
            // new percentages.
            for (int i = 0; i < 5; i++) targets.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
            // The "100%" total is fixed text; it matches the five shares below only because 20 +
            // 20 + 25 + 20 + 15 add up to 100, so changing any share means updating this label by
            // hand.
            targets.Controls.Add(NewLabel("创意角度分配　　　　　　　　　　　　　　　总占比：100%", 10.1F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            targets.Controls.Add(CreateTargetAllocation("🎁", "福利价值", "优惠福利、限时活动、赠品等吸引行动", 20), 0, 1);
            targets.Controls.Add(CreateTargetAllocation("！", "痛点解决", "直击用户痛点，解决实际困扰", 20), 0, 2);
            targets.Controls.Add(CreateTargetAllocation("▧", "使用场景", "展示产品在真实场景中的使用状态", 25), 0, 3);
            targets.Controls.Add(CreateTargetAllocation("⌕", "细节证明", "细节特写、材质工艺、设计亮点", 20), 0, 4);
            targets.Controls.Add(CreateTargetAllocation("♙", "人群信任", "用户评价、达人推荐、口碑背书", 15), 0, 5);
            root.Controls.Add(targets, 0, 2);
            root.Controls.Add(CreateTargetToneRow(), 0, 3);
            root.Controls.Add(CreateTargetInput("补充要求（选填）", "如需强调特定卖点、避免使用的表达、重点突出的信息等，可在此补充说明..."), 0, 4);
            return WrapTargetCard(root);
        }
#endif
        /// <summary>
        /// Builds one allocation row: icon, title with description, the share shown as "− n +", and
        /// a bar drawn from the same share.
        /// </summary>
        private Control CreateTargetAllocation(string icon, string title, string desc, int percent) {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = SP(0, 3, 0, 3) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(48F)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(92F)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(116F)));
            row.Controls.Add(NewLabel(icon, 17F, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleCenter), 0, 0);
            TableLayoutPanel text = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 48F));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 52F));
            text.Controls.Add(NewLabel(title, 10.2F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            text.Controls.Add(NewLabel(desc, 8.2F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            row.Controls.Add(text, 1, 0);
            // The minus and plus signs are part of one label's text, not separate buttons, so
            // clicking them does nothing in this row.
            row.Controls.Add(NewLabel("−　 " + percent + "　 +", 10.5F, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleCenter), 2, 0);
            // The track is fed percent × 4, so the largest share here (25) fills it to 100 and 20
            // gives 80; this assumes the track's full scale is 100 and that no share goes above
            // 25, otherwise the value overshoots.
            BlueProgressTrack bar = new BlueProgressTrack { Dock = DockStyle.Fill, Value = percent * 4, Margin = SP(8, 19, 4, 19), BackColor = AppTheme.Panel };
            row.Controls.Add(bar, 3, 0);
            return row;
        }
        private Control CreateTargetToneRow() {
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28F)));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            content.Controls.Add(NewLabel("文案语气", 9.6F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            // GetControlFromPosition only finds the title label because it was just added at cell
            // (0, 0); adding another control there first, or moving this line above the Add call,
            // would span the wrong control or pass null.
            content.SetColumnSpan(content.GetControlFromPosition(0, 0), 6);
            string[] tags = new[] { "亲切自然", "专业可信", "活泼有趣", "温暖治愈", "简洁有力", "高端质感" };
            for (int i = 0; i < tags.Length; i++) {
                // Column styles are added one per tag inside the loop, so the column count follows
                // the tag array; six tags at 16.67% each come to about 100%, and a seventh tag
                // would need a seventh column and new percentages.
                content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.67F));
                // Only the first tag is passed true, so "亲切自然" starts as the selected tone.
                RoundedButton btn = NewButton(tags[i], i == 0);
                btn.Margin = SP(0, 2, 6, 2);
                btn.Font = ScaledFont(8.4F, FontStyle.Regular);
                content.Controls.Add(btn, i, 1);
            }
            return content;
        }
        private Control CreateTargetInput(string title, string hint) {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28F)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.Controls.Add(NewLabel(title, 9.5F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            CardPanel input = new CardPanel { Dock = DockStyle.Fill, BackColor = AppTheme.PanelAlt, BorderColor = AppTheme.Line, Radius = S(6), Shadow = false, Padding = SP(10, 6, 10, 6), Margin = Padding.Empty };
            // The "0/300" counter is appended to the hint with padding spaces, so it sits on the
            // same label and does not change as text is typed.
            input.Controls.Add(NewLabel(hint + "　　　　　　　　　　　　　　　　　　　　　　　　　　　　　　　　　　　0/300", 8.2F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft));
            root.Controls.Add(input, 0, 1);
            return root;
        }
#if false // uncalled variant (another layout/object model)
        private Control BuildTargetStrategySide() {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Bg, Margin = Padding.Empty };
            // The summary takes 62% of the side column's height and the compliance card the
            // remaining 38%.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 62F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 38F));
            root.Controls.Add(BuildTargetSummaryCard(), 0, 0);
            Control compliance = BuildTargetComplianceCard();
            // The top margin is set after the card is built so only this card gets the gap under
            // the summary card; WrapTargetCard leaves its margin empty.
            compliance.Margin = SP(0, 10, 0, 0);
            root.Controls.Add(compliance, 0, 1);
            return root;
        }
#endif
#if false // uncalled variant (another layout/object model)
        private Control BuildTargetSummaryCard() {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = AppTheme.Panel, Padding = SP(14, 8, 14, 10), Margin = Padding.Empty };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(52F)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(112F)));
            // Three rows at 33.3% each hold the audience, selling point and goal rows and split
            // the height left after the fixed header and product rows.
            for (int i = 0; i < 3; i++) root.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3F));
            root.Controls.Add(NewLabel("本次策略摘要", 11.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            TableLayoutPanel product = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            product.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(92F)));
            product.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            product.Controls.Add(CreatePlanProductPicture(), 0, 0);
            // The product name and ID share one label, split onto two lines by the CRLF.
            Label productMeta = NewLabel("花朵吸管玻璃杯\r\nID:1000000000000000111", 9.5F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            product.Controls.Add(productMeta, 1, 0);
            root.Controls.Add(product, 0, 1);
            root.Controls.Add(CreateTargetSummaryRow("目标人群", "18-35岁女性，注重颜值、品质\r\n追求生活仪式感"), 0, 2);
            root.Controls.Add(CreateTargetSummaryRow("核心卖点", "高颜值花朵设计、吸管便携、耐\r\n热玻璃材质、精美伴手礼包装"), 0, 3);
            root.Controls.Add(CreateTargetSummaryRow("转化目标", "提升点击率、互动率与商品转化\r\n促进下单购买"), 0, 4);
            return WrapTargetCard(root);
        }
#endif
        private Control CreateTargetSummaryRow(string title, string value) {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = SP(0, 5, 0, 5) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(82F)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.Controls.Add(NewLabel(title, 9.4F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            row.Controls.Add(NewLabel(value, 8.8F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 1, 0);
            return row;
        }
        private Control BuildTargetComplianceCard() {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, BackColor = AppTheme.Panel, Padding = SP(14, 8, 14, 10), Margin = Padding.Empty };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48F)));
            // One header row plus six rows at 16.67% each, one per rule; the rule count and this
            // loop bound must stay equal or rows go missing or empty.
            for (int i = 0; i < 6; i++) root.RowStyles.Add(new RowStyle(SizeType.Percent, 16.67F));
            root.Controls.Add(NewLabel("合规约束", 11.8F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            string[] rules = new[] { "不得含有绝对化用语（如最、第一等）", "不得虚假宣传，确保信息真实可靠", "不得涉及医疗、保健等功效宣传", "不得使用违规极限词与敏感词", "图片与文案需符合广告审核规范", "不得侵犯他人知识产权与肖像权" };
            for (int i = 0; i < rules.Length; i++) {
                // Rules go in rows i + 1 because row 0 holds the heading; only the first rule is
                // drawn in the primary colour.
                root.Controls.Add(NewLabel("•  " + rules[i], 8.6F, FontStyle.Regular, i == 0 ? AppTheme.Primary : AppTheme.Muted, ContentAlignment.MiddleLeft), 0, i + 1);
            }
            return WrapTargetCard(root);
        }
        private Control WrapTargetCard(Control body) {
            // Every target card gets the same scaled border and radius here, so the builders above
            // only supply the body.
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(0.9F), Radius = S(8), Shadow = false };
            card.Controls.Add(body);
            return card;
        }
#if false // uncalled variant (another layout/object model)
        private Control BuildCompactProductSummary() {
            CardPanel card = NewCardPanel();
            card.Margin = Padding.Empty;
            // Unlike the target cards, this card and the column sizes below use raw pixel values
            // without S(), so they do not scale with the display.
            card.Padding = new Padding(12, 11, 12, 11);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116F));
            root.Controls.Add(CreatePlanProductPicture(), 0, 0);
            TableLayoutPanel text = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = new Padding(16, 9, 0, 9) };
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 54F));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 46F));
            text.Controls.Add(NewLabel("花朵杯玻璃水杯带吸管伴手礼杯", 11.4F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            text.Controls.Add(NewLabel("ID: 1000000000000000111", 9.0F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            root.Controls.Add(text, 1, 0);
            RoundedButton reselect = NewButton("修改商品", false);
            reselect.Margin = new Padding(5, 39, 0, 39);
            // Clicking returns the user to stage 0, where a different product can be chosen.
            reselect.Click += delegate { ShowStage(0); };
            root.Controls.Add(reselect, 2, 0);
            card.Controls.Add(root);
            return card;
        }
#endif
#if false // uncalled variant (another layout/object model)
        private Control BuildInsightColumn() {
            Control card = CreatePlanColumnCard(0, true);
            TableLayoutPanel red = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // Rows 3 and 7 receive no control, so they act as fixed spacers between the keyword
            // block and the audience block.
            red.RowStyles.Add(new RowStyle(SizeType.Absolute, 108F));
            red.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            red.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));
            red.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            red.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            red.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));
            red.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            red.Controls.Add(CreatePlanPanelHeader("1", "商品洞察"), 0, 0);
            red.Controls.Add(CreatePlanFieldLabel("商品关键词", true), 0, 1);
            red.Controls.Add(CreatePlanChipRow(new[] { "高颜值", "随手携带", "伴手礼" }), 0, 2);
            // Row 3 is skipped on purpose as a 38-pixel gap before the audience label.
            red.Controls.Add(CreatePlanFieldLabel("目标人群", true), 0, 4);
            red.Controls.Add(CreatePlanChipRow(new[] { "18-35岁女性" }), 0, 5);
            card.Controls.Add(red);
            return card;
        }
#endif
#if false // uncalled variant (another layout/object model)
        private Control BuildStrategyColumn() {
            Control card = CreatePlanColumnCard(0, true);
            TableLayoutPanel blue = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 10, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            blue.RowStyles.Add(new RowStyle(SizeType.Absolute, 108F));
            blue.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            blue.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
            blue.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            blue.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            blue.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
            blue.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            blue.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            blue.RowStyles.Add(new RowStyle(SizeType.Absolute, 250F));
            blue.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            blue.Controls.Add(CreatePlanPanelHeader("2", "营销策略"), 0, 0);
            blue.Controls.Add(CreatePlanFieldLabel("营销目标", false), 0, 1);
            blue.Controls.Add(CreatePlanSelectorBox("target", "种草转化"), 0, 2);
            blue.Controls.Add(CreatePlanFieldLabel("核心人群", false), 0, 4);
            blue.Controls.Add(CreatePlanSelectorBox("audience", "精致生活人群"), 0, 5);
            Control sell = CreateSellingPointEditor();
            // The selling point editor starts at row 7 and spans into row 8, so it gets the
            // 38-pixel row plus the 250-pixel row; rows 3 and 6 stay empty as 24-pixel spacers.
            blue.Controls.Add(sell, 0, 7);
            blue.SetRowSpan(sell, 2);
            card.Controls.Add(blue);
            return card;
        }
#endif
#if false // uncalled variant (another layout/object model)
        private Control BuildStoryboardColumn() {
            Control card = CreatePlanColumnCard(0, false);
            TableLayoutPanel purple = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            purple.RowStyles.Add(new RowStyle(SizeType.Absolute, 108F));
            purple.RowStyles.Add(new RowStyle(SizeType.Absolute, 110F));
            purple.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
            // Row 2 receives no control and serves as an 86-pixel gap above the storyboard strip
            // in row 3.
            purple.RowStyles.Add(new RowStyle(SizeType.Absolute, 285F));
            purple.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            purple.Controls.Add(CreatePlanPanelHeader("3", "图文结构"), 0, 0);
            TableLayoutPanel two = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            two.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            two.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            two.Controls.Add(CreatePlanSelectorField("图文页数", "6页图文　⌄"), 0, 0);
            two.Controls.Add(CreatePlanSelectorField("画幅比例", "9:16 竖图　⌄"), 1, 0);
            purple.Controls.Add(two, 0, 1);
            TableLayoutPanel strip = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, BackColor = AppTheme.Panel, Margin = new Padding(0, 6, 0, 2) };
            for (int i = 0; i < 6; i++) strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.66F));
            string[] labels = new[] { "封面", "痛点", "卖点1", "卖点2", "场景", "收口" };
            // Tiles are numbered from 1 while columns count from 0; the labels array must keep six
            // entries to match the loop and column count.
            for (int i = 0; i < 6; i++) strip.Controls.Add(CreateStoryTile(i + 1, labels[i]), i, 0);
            purple.Controls.Add(strip, 0, 3);
            card.Controls.Add(purple);
            return card;
        }
#endif
#if false // uncalled variant (another layout/object model)
        private Control BuildPlanSummaryCard() {
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = 8, Shadow = false };
            // The 42-pixel top padding leaves room above the heading inside the card; the rows
            // below are a 72-pixel heading, four 132-pixel tiles and a filler row.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = AppTheme.Panel, Padding = new Padding(10, 42, 10, 10) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
            for (int i = 0; i < 4; i++) root.RowStyles.Add(new RowStyle(SizeType.Absolute, 132F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            TableLayoutPanel heading = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            heading.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
            heading.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
            heading.Controls.Add(NewLabel("方案摘要", 11.4F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            heading.Controls.Add(NewLabel("本次生成设置", 8.3F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            root.Controls.Add(heading, 0, 0);
            root.Controls.Add(CreateSummaryTile("▣", "6页图文", "图文页数"), 0, 1);
            root.Controls.Add(CreateSummaryTile("▯", "9:16 竖图", "画幅比例"), 0, 2);
            root.Controls.Add(CreateSummaryTile("◉", "清新粉色", "整体风格"), 0, 3);
            root.Controls.Add(CreateSummaryTile("◷", "约2分钟", "预计生成时间"), 0, 4);
            card.Controls.Add(root);
            return card;
        }
#endif
    }
}
