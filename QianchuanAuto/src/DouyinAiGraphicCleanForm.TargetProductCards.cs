using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
namespace QianchuanAuto
{
    /// <summary>
    /// 抖音 AI 作图工具的 UI 风格工作台。
    /// 使用本地示例商品素材作为 UI 展示。
    /// </summary>
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>选择商品卡片：输入与搜索样式。</summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildProductSelectionCard()
        {
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = AppTheme.Panel, Padding = SP(22f, 21f, 24f, 45f), Margin = Padding.Empty };
            // There are six rows: the input field (0), a spacer (1), the action buttons (2), a
            // spacer (3), the product card (4), and a percent row (5) that absorbs leftover
            // height. Rows 1, 3 and 5 hold no control. The fixed heights keep the card layout
            // stable when the window grows.
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(80f)));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(23f)));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(50f)));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(29f)));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(352f)));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // 搜索样式输入区域（本地 UI，无解析功能）
            CardPanel field = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = SP(16f, 9f, 12f, 9f), BackColor = AppTheme.PanelAlt, BorderColor = AppTheme.Line, BorderWidth = SF(0.92f), Radius = S(8f), Shadow = false };
            TableLayoutPanel fieldContent = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = field.BackColor, Margin = Padding.Empty };
            fieldContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            fieldContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(34f)));
            fieldContent.RowStyles.Add(new RowStyle(SizeType.Percent, 54f));
            fieldContent.RowStyles.Add(new RowStyle(SizeType.Percent, 46f));
            productLinkBox = NewTextBox("粘贴抖音商品链接或商品ID", false);
            productLinkBox.Font = ScaledFont(12f, FontStyle.Regular);
            productLinkBox.ForeColor = AppTheme.Muted;
            productLinkBox.BackColor = field.BackColor;
            // The placeholder is plain text compared by value. Focus clears the box only while it
            // still shows exactly this string, so real input is never wiped on re-entry. If this
            // literal changes, the matching one in the Leave handler must change with it.
            productLinkBox.Enter += delegate { if (productLinkBox.Text == "粘贴抖音商品链接或商品ID") { productLinkBox.Clear(); productLinkBox.ForeColor = AppTheme.Text; } };
            // On leaving with empty or whitespace-only text, the placeholder comes back in the
            // muted colour. A blank value is therefore never left in the box.
            productLinkBox.Leave += delegate { if (string.IsNullOrWhiteSpace(productLinkBox.Text)) { productLinkBox.Text = "粘贴抖音商品链接或商品ID"; productLinkBox.ForeColor = AppTheme.Muted; } };
            fieldContent.Controls.Add(productLinkBox, 0, 0);
            fieldContent.Controls.Add(NewLabel("如：https://v.douyin.com/xxxxxx 或 3791234567890123456", 10f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 1);
            Label clearLabel = NewLabel("×", 14f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter);
            clearLabel.Cursor = Cursors.Hand;
            // Clearing empties the text but does not touch ForeColor. The Leave handler restores
            // the placeholder later if the box is left empty.
            clearLabel.Click += delegate { productLinkBox.Clear(); productLinkBox.Focus(); };
            fieldContent.Controls.Add(clearLabel, 1, 0);
            // The clear mark spans both rows so it stays vertically centred against the input and
            // the example line together.
            fieldContent.SetRowSpan(clearLabel, 2);
            field.Controls.Add(fieldContent);
            content.Controls.Add(field, 0, 0);

            // 操作按钮区域
            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // The middle absolute column is an empty 21-unit gap between the two buttons. The two
            // percent columns, 48.1 + 51.9 = 100, split the remaining width.
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48.1f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(21f)));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 51.9f));
            RoundedButton readProduct = NewButton("读取商品", true);
            readProduct.Margin = Padding.Empty;
            readProduct.Font = ScaledFont(12.2f, FontStyle.Bold);
            // Both buttons only change the status text. They do not read or sync any product data.
            readProduct.Click += delegate { pageStatusLabel.Text = "商品资料已读取，请确认后进入策略。"; };
            RoundedButton sync = NewButton("同步商品", false);
            sync.Margin = Padding.Empty;
            sync.Font = ScaledFont(12.2f, FontStyle.Bold);
            sync.Click += delegate { pageStatusLabel.Text = "已同步本店商品（UI演示）。"; };
            actions.Controls.Add(readProduct, 0, 0);
            actions.Controls.Add(sync, 2, 0);
            content.Controls.Add(actions, 0, 2);

            // 当前商品信息卡片
            CardPanel resultCard = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = SP(16f, 21f, 16f, 26f), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(0.92f), Radius = S(8f), Shadow = false };
            TableLayoutPanel resultGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // Column 0 holds the photo at a fixed width and column 1 is an empty 22-unit gutter.
            // The info grid in column 2 takes all remaining width.
            resultGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(182f)));
            resultGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(22f)));
            resultGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Control photo = CreateProductPicture();
            photo.Margin = Padding.Empty;
            resultGrid.Controls.Add(photo, 0, 0);
            TableLayoutPanel infoGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // The title row has a fixed height of 58. The four info rows share the rest equally, 4
            // × 25 = 100 percent.
            infoGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, S(58f)));
            for (int i = 0; i < 4; i++) infoGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            infoGrid.Controls.Add(NewLabel("花朵杯玻璃水杯带吸管伴手礼杯", 12f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            infoGrid.Controls.Add(CreateTargetProductInfoRow("商品ID", "1000000000000000111  ▣", AppTheme.Muted, true), 0, 1);
            infoGrid.Controls.Add(CreateTargetProductInfoRow("售价", "¥29.9", Color.FromArgb(255, 31, 31), true), 0, 2);
            infoGrid.Controls.Add(CreateTargetProductInfoRow("规格", "4款", AppTheme.Text, true), 0, 3);
            // The last info row passes false, so no divider line is drawn under the final entry.
            infoGrid.Controls.Add(CreateTargetProductInfoRow("状态", "资料已读取  ✓", AppTheme.Success, false), 0, 4);
            resultGrid.Controls.Add(infoGrid, 2, 0);
            resultCard.Controls.Add(resultGrid);
            content.Controls.Add(resultCard, 0, 4);

            return CreateTargetSectionCard("选择商品", true, content);
        }
#endif

        /// <summary>最近商品卡片：示例商品列表。</summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildRecentProductsCard()
        {
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = AppTheme.Panel, Padding = SP(21f, 16f, 23f, 14f), Margin = Padding.Empty };
            // Four fixed 132-unit item rows come first, then a 100 percent filler row, then the
            // 41-unit button row. Extra height goes to the filler, so the button stays pinned to
            // the bottom.
            for (int i = 0; i < 4; i++) content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(132f)));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(41f)));
            content.Controls.Add(CreateTargetRecentProduct("05-24 10:30", true), 0, 0);
            content.Controls.Add(CreateTargetRecentProduct("05-23 16:45", true), 0, 1);
            content.Controls.Add(CreateTargetRecentProduct("05-22 09:18", true), 0, 2);
            // Only the fourth item omits its divider, so no line appears above the filler row.
            content.Controls.Add(CreateTargetRecentProduct("05-21 14:22", false), 0, 3);
            RoundedButton allBtn = NewButton("查看全部商品      〉", false);
            allBtn.Margin = Padding.Empty;
            allBtn.BackColor = AppTheme.Panel;
            allBtn.BorderColor = AppTheme.Line;
            allBtn.ForeColor = AppTheme.Text;
            allBtn.Font = ScaledFont(11.2f, FontStyle.Regular);
            allBtn.HoverBackColor = AppTheme.PanelSoft;
            allBtn.Click += delegate { pageStatusLabel.Text = "已展开最近商品（UI演示）。"; };
            content.Controls.Add(allBtn, 0, 5);
            return CreateTargetSectionCard("最近商品", false, content);
        }
#endif

        /// <summary>商品理解摘要卡片：显示示例文案。</summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildProductUnderstandingCard()
        {
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, BackColor = AppTheme.Panel, Padding = SP(15f, 0f, 9f, 19f), Margin = Padding.Empty };
            CardPanel summaryCard = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = SP(12f, 7f, 12f, 7f), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(0.92f), Radius = S(8f), Shadow = false };
            TableLayoutPanel rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // The four summary rows split the height equally, 4 × 25 = 100 percent. The
            // descriptions use explicit line breaks rather than word wrap to control where lines
            // end.
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            rows.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            rows.Controls.Add(CreateUnderstandingRow("◎", "目标人群", "18-35岁女性，关注颜值、品质与\r\n生活仪式感的年轻群体，适合作\r\n为日常自用或礼品赠送。", true), 0, 0);
            rows.Controls.Add(CreateUnderstandingRow("◇", "核心卖点", "高颜值花朵设计，吸管便携不洒漏；\r\n耐热玻璃材质，安全耐用；精美伴手\r\n礼包装，送礼体面又贴心。", true), 0, 1);
            rows.Controls.Add(CreateUnderstandingRow("▣", "使用场景", "日常饮水、办公学习、户外出行、\r\n下午茶时光、节日送礼等多场景\r\n适用。", true), 0, 2);
            // The last row passes false, so the summary card's own border closes it without a
            // divider line above it.
            rows.Controls.Add(CreateUnderstandingRow("⬡", "风险提示", "玻璃制品请轻拿轻放，避免碰撞；\r\n请勿骤冷骤热，建议手洗。", false), 0, 3);
            summaryCard.Controls.Add(rows);
            content.Controls.Add(summaryCard, 0, 0);
            return CreateTargetSectionCard("商品理解摘要", false, content);
        }
#endif

        private Control CreateTargetRecentProduct(string time, bool divider)
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(119f)));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            // The divider row collapses to height 0 when no divider is wanted, so every item keeps
            // the same two-row grid. The text row, at 100 percent, then takes the full height.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, divider ? S(1f) : 0));
            // The thumbnail falls back from the recent thumbnail to the portrait to the sample
            // image. The first non-null image wins. If all three are null, the box shows only
            // PanelAlt.
            PictureBox thumb = new PictureBox { Width = S(99f), Height = S(110f), Anchor = AnchorStyles.Left, BackColor = AppTheme.PanelAlt, SizeMode = PictureBoxSizeMode.CenterImage, Margin = Padding.Empty, Image = recentThumbnailImage ?? productPortraitImage ?? sampleProductImage };
            panel.Controls.Add(thumb, 0, 0);
            TableLayoutPanel text = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = SP(0f, 15f, 0f, 11f) };
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 44f));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 18f));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 18f));
            text.Controls.Add(NewLabel("花朵杯玻璃水杯\r\n带吸管伴手礼杯", 10.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            text.Controls.Add(NewLabel("ID:1000000000000000111", 8.7f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 1);
            text.Controls.Add(NewLabel("¥29.9", 8.7f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 2);
            text.Controls.Add(NewLabel(time, 8.7f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 3);
            panel.Controls.Add(text, 1, 0);
            // The divider goes in row 1 and spans both columns, so the line runs under the
            // thumbnail as well as the text.
            if (divider) { Panel line = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Line, Margin = Padding.Empty }; panel.Controls.Add(line, 0, 1); panel.SetColumnSpan(line, 2); }
            return panel;
        }

        private Control CreateTargetProductInfoRow(string label, string value, Color valueColor, bool divider)
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(78f)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            row.RowStyles.Add(new RowStyle(SizeType.Absolute, divider ? S(1f) : 0));
            row.Controls.Add(NewLabel(label, 10f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 0);
            row.Controls.Add(NewLabel(value, 10.2f, FontStyle.Regular, valueColor, ContentAlignment.MiddleLeft), 1, 0);
            // The divider spans both columns so it runs under both the label and the value.
            if (divider) { Panel line = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Line, Margin = Padding.Empty }; row.Controls.Add(line, 0, 1); row.SetColumnSpan(line, 2); }
            return row;
        }

        private Control CreateUnderstandingRow(string icon, string title, string description, bool divider)
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = SP(0f, 9f, 0f, 0f) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(44f)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            row.RowStyles.Add(new RowStyle(SizeType.Absolute, divider ? S(1f) : 0));
            Label iconLabel = NewLabel(icon, 17f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.TopCenter);
            iconLabel.Padding = SP(0f, 5f, 0f, 0f);
            // Ellipsis is turned off so the icon glyph is never replaced by "...". The same
            // applies to the multi-line description below.
            iconLabel.AutoEllipsis = false;
            row.Controls.Add(iconLabel, 0, 0);
            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, S(36f)));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            body.Controls.Add(NewLabel(title, 11.4f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            Label desc = NewLabel(description, 10.1f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft);
            desc.AutoEllipsis = false;
            body.Controls.Add(desc, 0, 1);
            row.Controls.Add(body, 1, 0);
            // The divider spans the icon column and the body column, so each separator runs the
            // full row width.
            if (divider) { Panel line = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Line, Margin = Padding.Empty }; row.Controls.Add(line, 0, 1); row.SetColumnSpan(line, 2); }
            return row;
        }

        /// <summary>
        /// 策略阶段布局：模板、配置与侧栏三列。
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildPlanStage()
        {
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = AppTheme.Bg, Margin = Padding.Empty, Padding = SP(18f, 0f, 18f, 14f) };
            // There are five columns: templates (25.5 percent), a 12-unit gutter, config (46.5
            // percent), a 12-unit gutter, and the side panel (28 percent). The percentages add up
            // to 100 and share the width left after the two fixed gutters.
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25.5f));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(12f)));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46.5f));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(12f)));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28f));

            // 左侧：策略模板
            content.Controls.Add(BuildTargetTemplateCard(), 0, 0);
            // 中间：策略配置
            content.Controls.Add(BuildTargetStrategyConfigCard(), 2, 0);
            // 右侧：策略侧栏
            content.Controls.Add(BuildTargetStrategySide(), 4, 0);
            return content;
        }
#endif

        private Control BuildTargetTemplateCard()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, BackColor = AppTheme.Panel, Padding = SP(14f, 8f, 14f, 12f), Margin = Padding.Empty };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, S(46f)));
            // A fixed 46-unit heading row, five template rows at 20 percent each (5 × 20 = 100),
            // and a fixed 50-unit hint row at the bottom.
            for (int i = 0; i < 5; i++) panel.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, S(50f)));
            panel.Controls.Add(NewLabel("策略模板", 11.8f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            // Only the first template is marked selected, so exactly one card shows the highlight
            // colours and the check mark. The last argument is the image index that
            // CreateTargetTemplate switches on.
            panel.Controls.Add(CreateTargetTemplate("高点击种草", "以高吸引力开场，突出亮点\r\n激发兴趣，提升点击率", true, 0), 0, 1);
            panel.Controls.Add(CreateTargetTemplate("商品卡转化", "结构化卖点呈现，强化利益点\r\n促进下单转化", false, 1), 0, 2);
            panel.Controls.Add(CreateTargetTemplate("场景共鸣", "结合生活场景，引发情感共鸣\r\n增强代入感", false, 2), 0, 3);
            panel.Controls.Add(CreateTargetTemplate("福利价值", "突出优惠福利与限时价值\r\n刺激用户行动", false, 3), 0, 4);
            panel.Controls.Add(CreateTargetTemplate("细节证明", "放大产品细节与工艺\r\n建立品质信任", false, 4), 0, 5);
            panel.Controls.Add(NewLabel("💡  选择策略模板后，可在右侧自定义调整。", 8.4f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 0, 6);
            return WrapTargetCard(panel);
        }

        private Control CreateTargetTemplate(string title, string description, bool selected, int imageIndex)
        {
            // Selection only changes appearance: a light fill, a Primary border and a thicker 1.5
            // border width. A hand cursor is set, but this method attaches no click handler.
            CardPanel card = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0f, 4f, 0f, 4f), Padding = SP(8f, 8f, 8f, 8f), BackColor = selected ? Color.FromArgb(248, 251, 255) : AppTheme.Panel, BorderColor = selected ? AppTheme.Primary : AppTheme.Line, BorderWidth = selected ? SF(1.5f) : SF(0.9f), Radius = S(7f), Shadow = false, Cursor = Cursors.Hand };
            // The inner panels copy the card's BackColor so the selected tint fills the whole card
            // instead of only its padding.
            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = card.BackColor, Margin = Padding.Empty };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(78f)));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Only template index 3 prefers sampleProductImage, and only when it is loaded. Every
            // other index, and index 3 without a sample, uses the recent thumbnail, then the
            // portrait. If both are null, the PictureBox shows just its background colour.
            PictureBox image = new PictureBox { Dock = DockStyle.Fill, Margin = SP(0f, 0f, 10f, 0f), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(245, 247, 251), Image = imageIndex == 3 && sampleProductImage != null ? sampleProductImage : (recentThumbnailImage ?? productPortraitImage) };
            body.Controls.Add(image, 0, 0);
            TableLayoutPanel text = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = card.BackColor, Margin = Padding.Empty };
            // The title gets 42 percent of the height and the description 58 percent, because the
            // description holds two explicit lines.
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
            // The selected title is padded with spaces so the check mark sits near the right edge.
            // Its position depends on the label width and font, not on any alignment setting.
            text.Controls.Add(NewLabel(title + (selected ? "                                      ✓" : ""), 10.4f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            Label desc = NewLabel(description, 8.5f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft);
            desc.AutoEllipsis = false;
            text.Controls.Add(desc, 0, 1);
            body.Controls.Add(text, 1, 0);
            card.Controls.Add(body);
            return card;
        }
    }
}
