using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Forms;
using System.Linq;

namespace QianchuanAuto {
    internal sealed partial class DouyinAiGraphicCleanForm : Form {
        private Control CreateV1TaskCard(string title, string status, string detail, bool active) {
            // The active card gets a light blue fill and the primary border; the inner table
            // copies card.BackColor so the fill is not hidden behind it.
            var card = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 4, 0, 4), Padding = SP(8, 7, 8, 7), BackColor = active ? Color.FromArgb(247, 251, 255) : AppTheme.Panel, BorderColor = active ? AppTheme.Primary : AppTheme.Line, Radius = S(7), Shadow = false };
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = card.BackColor, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(72)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            // The active card prefers the portrait image and the others prefer the sample, each
            // falling back to the other, so the active card can look different from the rest when
            // both images exist.
            var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = active ? (productPortraitImage ?? sampleProductImage) : (sampleProductImage ?? productPortraitImage), Margin = SP(0, 0, 8, 0), BackColor = AppTheme.PanelSoft };
            row.Controls.Add(picture, 0, 0); row.SetRowSpan(picture, 3);
            row.Controls.Add(NewLabel(title, 8.7f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            row.Controls.Add(NewLabel(status, 8.3f, FontStyle.Bold, active ? AppTheme.Primary : AppTheme.Success, ContentAlignment.MiddleLeft), 1, 1);
            row.Controls.Add(NewLabel(detail, 7.7f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 1, 2);
            card.Controls.Add(row);
            return card;
        }

        private Control CreateV1PipelineStep(string number, string title, string status, Color color) {
            var step = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            step.RowStyles.Add(new RowStyle(SizeType.Percent, 44));
            step.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            step.RowStyles.Add(new RowStyle(SizeType.Percent, 26));
            step.Controls.Add(NewLabel(number, 14, FontStyle.Bold, color, ContentAlignment.MiddleCenter), 0, 0);
            step.Controls.Add(NewLabel(title, 8.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter), 0, 1);
            step.Controls.Add(NewLabel(status, 7.6f, FontStyle.Regular, color, ContentAlignment.MiddleCenter), 0, 2);
            return step;
        }

        private Control CreateV1GenerationPreview(int number, string title, bool completed, bool active) {
            // The active preview also gets a thicker border; the inner panel reuses the card
            // colour for the same reason as the task card.
            var card = new CardPanel { Dock = DockStyle.Fill, Margin = SP(4, 3, 4, 3), Padding = SP(5, 4, 5, 4), BackColor = active ? Color.FromArgb(247, 251, 255) : AppTheme.Panel, BorderColor = active ? AppTheme.Primary : AppTheme.Line, BorderWidth = active ? SF(1.3f) : SF(0.8f), Radius = S(6), Shadow = false };
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, BackColor = card.BackColor, Margin = Padding.Empty };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28)));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, S(36)));
            panel.Controls.Add(NewLabel(number.ToString("00") + "\u3000" + title, 7.8f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            // Pages 1 to 4 show the product image; page 5 shows a text-layout placeholder and any
            // later number shows the quality-check placeholder.
            if (number <= 4) panel.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = productPortraitImage ?? sampleProductImage, BackColor = Color.FromArgb(253, 244, 247), Margin = SP(0, 2, 0, 2) }, 0, 1);
            else panel.Controls.Add(NewLabel(number == 5 ? "▤\r\n文字排版" : "▣\r\n质量检查", 13, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter), 0, 1);
            // Completed takes precedence over active, so a card marked both shows as done.
            panel.Controls.Add(NewLabel(completed ? "✓ 已完成" : active ? "○ 生成中 8/12" : "等待中", 7.7f, FontStyle.Bold, completed ? AppTheme.Success : active ? AppTheme.Primary : AppTheme.Muted, ContentAlignment.MiddleCenter), 0, 2);
            card.Controls.Add(panel);
            return card;
        }

#if false // uncalled variant (another layout/object model)
        private Control BuildV1ReviewStage() {
            // Columns 1 and 3 are fixed-width gutters; the percent columns share the remaining
            // width, 22/52/26.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = AppTheme.Bg, Margin = Padding.Empty, Padding = SP(18, 0, 18, 14) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(12)));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(12)));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26));

            var schemeCard = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = AppTheme.Panel, Padding = SP(10, 8, 10, 10), Margin = Padding.Empty };
            schemeCard.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48)));
            // Rows 1 to 3 each get a fixed height for one scheme card, matching the three schemes
            // added below; row 4 takes the remaining space for the page summary.
            for (int i = 1; i < 4; i++) schemeCard.RowStyles.Add(new RowStyle(SizeType.Absolute, S(156)));
            schemeCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var schemeHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            schemeHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); schemeHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(92)));
            schemeHeader.Controls.Add(NewLabel("图文方案", 11.5f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            var newScheme = NewButton("＋ 新建方案", false); newScheme.Margin = SP(2, 5, 0, 5); newScheme.Font = ScaledFont(7.8f, FontStyle.Bold);
            schemeHeader.Controls.Add(newScheme, 1, 0);
            schemeCard.Controls.Add(schemeHeader, 0, 0);
            schemeCard.Controls.Add(CreateV1ReviewSchemeCard("方案A · 高颜值种草", "预计点击率：9.2%", "质量得分：92", true), 0, 1);
            schemeCard.Controls.Add(CreateV1ReviewSchemeCard("方案B · 好物推荐风", "预计点击率：7.8%", "质量得分：86", false), 0, 2);
            schemeCard.Controls.Add(CreateV1ReviewSchemeCard("方案C · 场景礼品风", "预计点击率：6.4%", "质量得分：78", false), 0, 3);
            schemeCard.Controls.Add(NewLabel("共 3 套方案 · 已选中方案 A\r\n上一页\u3000\u30001 / 1\u3000\u3000下一页", 8, FontStyle.Regular, AppTheme.Muted, ContentAlignment.BottomCenter), 0, 4);
            root.Controls.Add(WrapTargetCard(schemeCard), 0, 0);

            var resultCard = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Padding = SP(10, 8, 10, 10), Margin = Padding.Empty };
            resultCard.RowStyles.Add(new RowStyle(SizeType.Absolute, S(52))); resultCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var resultHeader = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            resultHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); resultHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(102))); resultHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(120)));
            resultHeader.Controls.Add(NewLabel("方案A · 高颜值种草\u3000\u3000质量得分：92", 11, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            var compare = NewButton("对比方案", false); compare.Margin = SP(3, 5, 3, 5); compare.Font = ScaledFont(8, FontStyle.Bold);
            resultHeader.Controls.Add(compare, 1, 0);
            var rebuildAll = NewButton("批量重生成", false); rebuildAll.Margin = SP(3, 5, 0, 5); rebuildAll.Font = ScaledFont(8, FontStyle.Bold);
            resultHeader.Controls.Add(rebuildAll, 2, 0);
            resultCard.Controls.Add(resultHeader, 0, 0);
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            for (int i = 0; i < 3; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Fixed per-image scores shown on the result cards, in page order 01 to 06.
            var scores = new[] { 95, 92, 90, 92, 91, 90 };
            // Six cards fill a 3 by 2 grid row by row: index i goes to column i % 3 and row i / 3,
            // for example i = 4 lands in column 1, row 1. The scores array must have at least six
            // entries.
            for (int i = 0; i < 6; i++) grid.Controls.Add(CreateV1ReviewResultCard(i + 1, scores[i]), i % 3, i / 3);
            resultCard.Controls.Add(grid, 0, 1);
            root.Controls.Add(WrapTargetCard(resultCard), 2, 0);

            var side = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Bg, Margin = Padding.Empty };
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 57)); side.RowStyles.Add(new RowStyle(SizeType.Percent, 43));
            side.Controls.Add(BuildV1QualityCard(), 0, 0);
            var publish = BuildV1PublishCopyCard();
            // The top margin separates the publish card from the quality card above it, as the
            // side column has no gap column of its own.
            publish.Margin = SP(0, 10, 0, 0);
            side.Controls.Add(publish, 0, 1);
            root.Controls.Add(side, 4, 0);
            return root;
        }
#endif

        private Control CreateV1ReviewSchemeCard(string title, string metric, string score, bool selected) {
            // A selected scheme is marked by fill, border colour and a thicker border, plus the
            // suffix added to its title below.
            var card = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 4, 0, 4), Padding = SP(8, 7, 8, 7), BackColor = selected ? Color.FromArgb(247, 251, 255) : AppTheme.Panel, BorderColor = selected ? AppTheme.Primary : AppTheme.Line, BorderWidth = selected ? SF(1.4f) : SF(0.8f), Radius = S(7), Shadow = false };
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, BackColor = card.BackColor, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(78))); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 34)); row.RowStyles.Add(new RowStyle(SizeType.Percent, 22)); row.RowStyles.Add(new RowStyle(SizeType.Percent, 22)); row.RowStyles.Add(new RowStyle(SizeType.Percent, 22));
            var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = productPortraitImage ?? sampleProductImage, BackColor = Color.FromArgb(253, 244, 247), Margin = SP(0, 0, 8, 0) };
            row.Controls.Add(picture, 0, 0); row.SetRowSpan(picture, 4);
            row.Controls.Add(NewLabel(title + (selected ? "\u3000已选" : string.Empty), 8.6f, FontStyle.Bold, selected ? AppTheme.Primary : AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            row.Controls.Add(NewLabel("图片：6张\u3000文案：1篇", 7.5f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 1, 1);
            row.Controls.Add(NewLabel(metric, 7.8f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 1, 2);
            row.Controls.Add(NewLabel(score, 8f, FontStyle.Bold, AppTheme.Success, ContentAlignment.MiddleLeft), 1, 3);
            card.Controls.Add(row);
            return card;
        }

#if false // uncalled variant (another layout/object model)
        private Control CreateV1ReviewResultCard(int number, int score) {
            var card = new CardPanel { Dock = DockStyle.Fill, Margin = SP(4, 4, 4, 4), Padding = SP(5, 5, 5, 5), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = S(7), Shadow = false };
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            row.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28))); row.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); row.RowStyles.Add(new RowStyle(SizeType.Absolute, S(40)));
            // Full-width spaces push the score toward the right edge of the header row, since the
            // label holds a single string.
            row.Controls.Add(NewLabel(number.ToString("00") + "\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000评分：" + score, 7.8f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            row.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = productPortraitImage ?? sampleProductImage, BackColor = Color.FromArgb(253, 244, 247), Margin = SP(0, 2, 0, 2) }, 0, 1);
            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var open = NewButton("打开", false); open.Margin = SP(0, 3, 3, 0); open.Font = ScaledFont(7.8f, FontStyle.Bold);
            // The card's 1-based number is captured by the lambda, so each Open button opens the
            // editor on its own page.
            open.Click += (_, __) => ShowV1SinglePageEditor(number);
            var download = NewButton("下载", false); download.Margin = SP(3, 3, 0, 0); download.Font = ScaledFont(7.8f, FontStyle.Bold);
            actions.Controls.Add(open, 0, 0); actions.Controls.Add(download, 1, 0);
            row.Controls.Add(actions, 0, 2);
            card.Controls.Add(row);
            return card;
        }
#endif

        private Control BuildV1QualityCard() {
            var card = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = AppTheme.Panel, Padding = SP(10, 8, 10, 10), Margin = Padding.Empty };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48)));
            // Five equal 20 percent rows follow the header, one per quality check added below.
            for (int i = 1; i < 6; i++) card.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            card.Controls.Add(NewLabel("质量检查\u3000\u30005项通过，1项需确认", 10.7f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            card.Controls.Add(CreateV1QualityRow("●", "商品保真", "主图与商品一致", true), 0, 1);
            card.Controls.Add(CreateV1QualityRow("●", "文字清晰", "文案清晰可读，无遮挡", true), 0, 2);
            card.Controls.Add(CreateV1QualityRow("●", "尺寸规范", "1080 × 1440，比例3:4", true), 0, 3);
            card.Controls.Add(CreateV1QualityRow("●", "重复度", "图片重复度低于20%", true), 0, 4);
            card.Controls.Add(CreateV1QualityRow("!", "违禁词", "“限时立减”需要确认", false), 0, 5);
            return WrapTargetCard(card);
        }

        private Control CreateV1QualityRow(string icon, string title, string detail, bool pass) {
            // A failed check uses a warm fill and border so it stands out from the passing rows;
            // the inner panel copies that fill.
            var row = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 3, 0, 3), Padding = SP(8, 5, 8, 5), BackColor = pass ? AppTheme.Panel : Color.FromArgb(255, 250, 241), BorderColor = pass ? AppTheme.Line : Color.FromArgb(246, 207, 146), Radius = S(6), Shadow = false };
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = row.BackColor, Margin = Padding.Empty };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(30))); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 52)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 48));
            var iconLabel = NewLabel(icon, 10f, FontStyle.Bold, pass ? AppTheme.Success : Color.FromArgb(235, 143, 24), ContentAlignment.MiddleCenter);
            panel.Controls.Add(iconLabel, 0, 0); panel.SetRowSpan(iconLabel, 2);
            // The padding before the status word is made of full-width spaces and differs between
            // pass and fail, so the status text sits at roughly the same place in both.
            panel.Controls.Add(NewLabel(title + (pass ? "\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000通过" : "\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000需确认"), 8.4f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            panel.Controls.Add(NewLabel(detail, 7.6f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft), 1, 1);
            row.Controls.Add(panel);
            return row;
        }

        private Control BuildV1PublishCopyCard() {
            var card = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = AppTheme.Panel, Padding = SP(10, 7, 10, 9), Margin = Padding.Empty };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(42))); card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(55))); card.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); card.RowStyles.Add(new RowStyle(SizeType.Absolute, S(54)));
            card.Controls.Add(NewLabel("发布文案\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000复制全部", 10.7f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            card.Controls.Add(CreateTargetInput("标题", "花朵吸管杯，颜值与实用并存的伴手礼优选"), 0, 1);
            var body = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 4, 0, 4), Padding = SP(8, 7, 8, 7), BackColor = AppTheme.PanelAlt, BorderColor = AppTheme.Line, Radius = S(6), Shadow = false };
            body.Controls.Add(NewLabel("高颜值花朵吸管杯，耐热玻璃材质，清新配色，大口径易清洗。吸管设计畅饮更轻松，送礼自用皆宜。", 8, FontStyle.Regular, AppTheme.Text, ContentAlignment.TopLeft));
            card.Controls.Add(body, 0, 2);
            card.Controls.Add(NewLabel("#花朵吸管杯\u3000#高颜值水杯\r\n#伴手礼推荐\u3000#好物分享", 7.9f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleLeft), 0, 3);
            return WrapTargetCard(card);
        }

#if false // uncalled variant (another layout/object model)
        private void ShowV1SinglePageEditor(int selectedPage) {
            // Without a content host there is nowhere to put the editor, so the navigation shell
            // and row heights are also left untouched.
            if (contentHost == null) return;
            contentHost.SuspendLayout();
            try {
                // Snapshot the children into a list before clearing, because disposing while
                // enumerating the live collection would change it mid-loop; Clear only detaches
                // controls, so each one is disposed explicitly to release its handles and fonts.
                var oldControls = contentHost.Controls.Cast<Control>().ToList();
                contentHost.Controls.Clear();
                // Disposal happens after Clear so no disposed control is still parented to
                // contentHost while layout is suspended.
                foreach (var oldControl in oldControls) oldControl.Dispose();
                // The editor is built and added while layout is suspended, so contentHost performs
                // a single layout pass in ResumeLayout(true) instead of one per change.
                var editor = BuildV1SinglePageEditor(selectedPage);
                editor.Dock = DockStyle.Fill;
                contentHost.Controls.Add(editor);
            } finally {
                contentHost.ResumeLayout(true);
            }
            // The stage navigation is hidden and its row collapsed, since the editor replaces the
            // whole stage view rather than sitting under it.
            if (stageNavigationShell != null) stageNavigationShell.Visible = false;
            if (rootLayout != null) {
                // These values assume rootLayout has at least four rows and that they are
                // percent-sized; the visible rows 0 and 2 sum to 100 (9.5 + 90.5) so the editor
                // fills everything below the header.
                rootLayout.RowStyles[0].Height = 9.5f;
                rootLayout.RowStyles[1].Height = 0f;
                rootLayout.RowStyles[2].Height = 90.5f;
                rootLayout.RowStyles[3].Height = 0f;
            }
        }
#endif
    }
}
