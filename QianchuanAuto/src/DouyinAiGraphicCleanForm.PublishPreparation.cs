using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Builds one draggable thumbnail for the page-order strip. The caption button comes back
        /// through the out parameter so the caller can restyle it later with
        /// ApplyPublishOrderThumbnailSelection. Card 0 starts with the selected border, but its
        /// caption keeps the default button colours until that method runs.
        /// </summary>
        private Control CreatePublishOrderThumbnail(int index, string role, out RoundedButton caption)
        {
            CardPanel card = new CardPanel
            {
                Size = new Size(S(116), S(222)),
                Margin = SP(index == 0 ? 0 : 4, 2, 4, 2),
                Padding = SP(4, 4, 4, 4),
                BackColor = AppTheme.Panel,
                BorderColor = index == 0 ? AppTheme.Primary : AppTheme.Line,
                BorderWidth = SF(index == 0 ? 1.5F : 1F),
                Radius = S(6),
                Shadow = false,
                Cursor = Cursors.SizeAll
            };
            BufferedTableLayoutPanel layout = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The caption row keeps a fixed 30 scaled pixels, and the image takes all the
            // remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(30)));
            Panel imageShell = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(252, 244, 247),
                Margin = Padding.Empty
            };
            PictureBox picture = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = imageShell.BackColor,
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = Padding.Empty,
                Image = GetEditorImage(index) ?? planProductImage ?? productPortraitImage ?? sampleProductImage
            };
            imageShell.Controls.Add(picture);
            RoundedButton badge = new RoundedButton
            {
                Text = (index + 1).ToString("00"),
                Font = ScaledFont(7F, FontStyle.Bold),
                ForeColor = AppTheme.Primary,
                BackColor = Color.FromArgb(246, 250, 255),
                BorderColor = AppTheme.Primary,
                HoverBackColor = Color.FromArgb(246, 250, 255),
                DownBackColor = Color.FromArgb(246, 250, 255),
                Radius = S(4),
                TabStop = false,
                Cursor = Cursors.SizeAll
            };
            // The badge is placed by absolute location over the docked picture rather than docked
            // itself. It is added after the picture and brought to front so it draws on top of the
            // image.
            badge.Dock = DockStyle.None;
            badge.Size = new Size(S(27), S(22));
            badge.Location = new Point(S(4), S(4));
            badge.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            imageShell.Controls.Add(badge);
            badge.BringToFront();
            layout.Controls.Add(imageShell, 0, 0);
            Panel captionHost = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppTheme.Panel
            };
            RoundedButton captionButton = new RoundedButton
            {
                Text = index == 0 ? "封面" : role.Replace("吸引", string.Empty).Replace("用户", string.Empty).Replace("核心", string.Empty).Replace("证明", string.Empty).Replace("使用", string.Empty).Replace("行动", string.Empty) + "页",
                Font = ScaledFont(7.4F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(S(50), S(24)),
                Radius = S(4),
                TabStop = false,
                Cursor = Cursors.Hand
            };
            // Centres the caption by hand because the host panel has no layout of its own.
            // Math.Max clamps the position to 0, so a host smaller than the button pins the button
            // to the top-left instead of giving it a negative location.
            Action centerCaption = delegate
            {
                captionButton.Location = new Point(
                    Math.Max(0, (captionHost.ClientSize.Width - captionButton.Width) / 2),
                    Math.Max(0, (captionHost.ClientSize.Height - captionButton.Height) / 2));
            };
            captionHost.Controls.Add(captionButton);
            captionHost.Resize += delegate { centerCaption(); };
            // Runs once now as well as on every Resize, because the host has no real size until
            // the table lays it out and the Resize event then fires.
            centerCaption();
            layout.Controls.Add(captionHost, 0, 1);
            card.Controls.Add(layout);
            caption = captionButton;
            return card;
        }

        /// <summary>
        /// Restyles a thumbnail as selected or not. A control that isn't a CardPanel skips the
        /// border update. A null caption returns after the border update, so the border can still
        /// change without a caption.
        /// </summary>
        private void ApplyPublishOrderThumbnailSelection(Control cardControl, RoundedButton caption, bool selected)
        {
            CardPanel card = cardControl as CardPanel;
            if (card != null)
            {
                card.BorderColor = selected ? AppTheme.Primary : AppTheme.Line;
                card.BorderWidth = SF(selected ? 1.5F : 1F);
                card.Invalidate();
            }

            if (caption == null)
            {
                return;
            }
            caption.BackColor = selected ? AppTheme.Primary : AppTheme.Panel;
            caption.ForeColor = selected ? Color.White : AppTheme.Text;
            caption.BorderColor = selected ? AppTheme.Primary : AppTheme.Panel;
            // FlatAppearance.BorderColor is kept in step with BorderColor so both border paths
            // show the same colour.
            caption.FlatAppearance.BorderColor = caption.BorderColor;
            caption.HoverBackColor = selected ? AppTheme.Primary : AppTheme.PanelSoft;
            caption.DownBackColor = selected ? AppTheme.PrimaryDark : AppTheme.PanelSoft;
            caption.Invalidate();
        }

        /// <summary>
        /// Builds the publish preparation panel: title, linked product, summary, steps, action
        /// buttons and tip, stacked in that row order.
        /// </summary>
        private Control BuildPublishPreparationCard()
        {
            Color titleColor = Color.FromArgb(35, 39, 62);
            Color mutedColor = Color.FromArgb(105, 116, 139);
            Color summaryBack = Color.FromArgb(249, 251, 255);
            Color rowLine = Color.FromArgb(220, 230, 246);
            Color green = Color.FromArgb(24, 153, 91);

            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(4, 0, 0, 0),
                Padding = SP(10, 5, 10, 8),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1F),
                Radius = S(7),
                Shadow = false
            };
            BufferedTableLayoutPanel stack = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            // Every row has a fixed scaled height except the steps row, the 100 percent row, which
            // absorbs any extra or missing height.
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, S(42)));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, S(112)));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, S(132)));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, S(62)));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, S(68)));

            Label title = NewLabel("发布准备", 11F, FontStyle.Bold, titleColor, ContentAlignment.MiddleLeft);
            stack.Controls.Add(title, 0, 0);

            BufferedTableLayoutPanel productRow = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            productRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(96)));
            productRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            productRow.RowStyles.Add(new RowStyle(SizeType.Absolute, S(27)));
            productRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            Label relationTitle = NewLabel("关联商品", 8.4F, FontStyle.Bold, mutedColor, ContentAlignment.MiddleLeft);
            productRow.Controls.Add(relationTitle, 0, 0);
            // The cell at (0, 0) holds relationTitle, which spans both columns so the title sits
            // above both the picture and the name.
            productRow.SetColumnSpan(productRow.GetControlFromPosition(0, 0), 2);

            // Assigned to a form field, so each rebuild replaces the reference that other code
            // uses to update the linked product picture.
            publishRelatedProductPicture = new PictureBox
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 3, 8, 3),
                BackColor = Color.FromArgb(252, 244, 247),
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = GetEditorImage(selectedPublishContentIndex) ?? planProductImage ?? productPortraitImage ?? sampleProductImage
            };
            productRow.Controls.Add(publishRelatedProductPicture, 0, 1);

            // A selected shared product's name takes precedence. Otherwise the name comes from the
            // selected publish content.
            publishRelatedProductLabel = NewLabel(selectedSharedProduct == null ? GetPublishContentName(selectedPublishContentIndex) : selectedSharedProduct.Name, 8.8F, FontStyle.Regular, titleColor, ContentAlignment.MiddleLeft);
            productRow.Controls.Add(publishRelatedProductLabel, 1, 1);
            stack.Controls.Add(productRow, 0, 1);

            CardPanel summary = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 4, 0, 4),
                Padding = SP(8, 3, 8, 3),
                BackColor = summaryBack,
                BorderColor = rowLine,
                BorderWidth = SF(1F),
                Radius = S(6),
                Shadow = false
            };
            BufferedTableLayoutPanel summaryStack = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = summary.BackColor,
                Margin = Padding.Empty
            };
            for (int r = 0; r < 3; r++)
            {
                // Three rows at a third each split the summary height evenly.
                summaryStack.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333F));
            }
            summaryStack.Controls.Add(CreatePublishSummaryRow("图片数量", generationPageCount.ToString() + "张", titleColor, summaryBack, mutedColor), 0, 0);
            summaryStack.Controls.Add(CreatePublishSummaryRow("图片比例", contentPlanState.ImageRatio, titleColor, summaryBack, mutedColor), 0, 1);
            // The directory status is fixed text and is not derived from the file system here.
            summaryStack.Controls.Add(CreatePublishSummaryRow("输出目录", "已准备", green, summaryBack, mutedColor), 0, 2);
            summary.Controls.Add(summaryStack);
            stack.Controls.Add(summary, 0, 2);

            BufferedTableLayoutPanel stepsCard = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            stepsCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            stepsCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            stepsCard.RowStyles.Add(new RowStyle(SizeType.Absolute, S(38)));
            stepsCard.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            stepsCard.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            Label stepsTitle = NewLabel("发布步骤", 9F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft);
            stepsCard.Controls.Add(stepsTitle, 0, 0);
            stepsCard.SetColumnSpan(stepsTitle, 2);
            stepsCard.Controls.Add(CreatePublishStepTile("1", PublishStepIconKind.Folder, "选择已有计划"), 0, 1);
            stepsCard.Controls.Add(CreatePublishStepTile("2", PublishStepIconKind.Documents, "上传图片音乐"), 1, 1);
            stepsCard.Controls.Add(CreatePublishStepTile("3", PublishStepIconKind.Monitor, "创建图文素材"), 0, 2);
            stepsCard.Controls.Add(CreatePublishStepTile("4", PublishStepIconKind.UserCheck, "反查计划结果"), 1, 2);
            stack.Controls.Add(stepsCard, 0, 3);

            BufferedTableLayoutPanel publishActions = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            publishActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            publishActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            RoundedButton folderButton = NewButton("打开输出目录", false);
            folderButton.Margin = SP(3, 7, 4, 4);
            folderButton.Font = ScaledFont(7.8F, FontStyle.Bold);
            folderButton.ForeColor = AppTheme.Primary;
            folderButton.BackColor = Color.White;
            folderButton.BorderColor = Color.FromArgb(136, 176, 247);
            folderButton.HoverBackColor = Color.FromArgb(246, 250, 255);
            folderButton.DownBackColor = Color.FromArgb(235, 243, 255);
            folderButton.IconText = string.Empty;
            folderButton.SidebarIcon = SidebarIconKind.PublishFolder;
            folderButton.IconSize = S(22F);
            folderButton.IconForeColor = AppTheme.Primary;
            folderButton.Click += delegate { OpenAiGraphicOutputDirectory(); };
            RoundedButton uploadButton = NewButton("选择计划并上传", false);
            uploadButton.Margin = SP(4, 7, 3, 4);
            uploadButton.Font = ScaledFont(7.8F, FontStyle.Bold);
            uploadButton.ForeColor = AppTheme.Primary;
            uploadButton.BackColor = Color.White;
            uploadButton.BorderColor = Color.FromArgb(136, 176, 247);
            uploadButton.HoverBackColor = Color.FromArgb(246, 250, 255);
            uploadButton.DownBackColor = Color.FromArgb(235, 243, 255);
            uploadButton.IconText = string.Empty;
            uploadButton.SidebarIcon = SidebarIconKind.PublishCheckCircle;
            uploadButton.IconSize = S(22F);
            uploadButton.IconForeColor = AppTheme.Primary;
            // The handler awaits the upload, so the UI thread stays responsive while it runs.
            uploadButton.Click += async delegate { await StartAiGraphicAtlasUploadAsync(null); };
            publishActions.Controls.Add(folderButton, 0, 0);
            publishActions.Controls.Add(uploadButton, 1, 0);
            stack.Controls.Add(publishActions, 0, 4);
            // The tip states what the upload does not do: it creates no new plan and starts no
            // delivery.
            stack.Controls.Add(CreatePublishTip("只会把图文素材加入你确认的已有计划；不会新建计划，也不会自动启动投放。"), 0, 5);

            card.Controls.Add(stack);
            return card;
        }

        /// <summary>
        /// One label/value line. The value is right-aligned in the wider 55 percent column.
        /// </summary>
        private Control CreatePublishSummaryRow(string title, string value, Color valueColor, Color backColor, Color labelColor)
        {
            BufferedTableLayoutPanel row = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = backColor,
                Margin = Padding.Empty
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            row.Controls.Add(NewLabel(title, 8.2F, FontStyle.Bold, labelColor, ContentAlignment.MiddleLeft), 0, 0);
            row.Controls.Add(NewLabel(value, 8.2F, FontStyle.Bold, valueColor, ContentAlignment.MiddleRight), 1, 0);
            return row;
        }

        /// <summary>
        /// A step tile. The number pill sits in the top-left cell, and the icon and text share the
        /// second row, so the pill appears above the icon column.
        /// </summary>
        private Control CreatePublishStepTile(string number, PublishStepIconKind iconKind, string title)
        {
            CardPanel tile = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(3, 3, 3, 3),
                Padding = SP(5, 4, 6, 4),
                BackColor = Color.White,
                BorderColor = Color.FromArgb(220, 230, 246),
                BorderWidth = SF(1F),
                Radius = S(6),
                Shadow = false
            };
            BufferedTableLayoutPanel row = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                BackColor = Color.White,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(25)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(48)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.RowStyles.Add(new RowStyle(SizeType.Absolute, S(21)));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            CardPanel numberPill = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 0, 3, 1),
                Padding = Padding.Empty,
                BackColor = AppTheme.Primary,
                BorderColor = AppTheme.Primary,
                BorderWidth = SF(1F),
                Radius = S(3),
                Shadow = false
            };
            numberPill.Controls.Add(NewLabel(number, 6.8F, FontStyle.Bold, Color.White, ContentAlignment.MiddleCenter));
            row.Controls.Add(numberPill, 0, 0);
            PublishStepIconView icon = new PublishStepIconView
            {
                IconKind = iconKind,
                IconColor = AppTheme.Primary,
                Dock = DockStyle.Fill,
                Margin = SP(0, 0, 3, 0),
                BackColor = Color.White
            };
            row.Controls.Add(icon, 1, 1);
            Label text = NewLabel(title, 8.4F, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft);
            text.Dock = DockStyle.Fill;
            text.Margin = Padding.Empty;
            row.Controls.Add(text, 2, 1);
            tile.Controls.Add(row);
            return tile;
        }

        private Control CreatePublishTip(string text)
        {
            Color back = Color.FromArgb(246, 250, 255);
            CardPanel tip = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(0, 5, 0, 0),
                Padding = SP(7, 5, 9, 5),
                BackColor = back,
                BorderColor = Color.FromArgb(185, 211, 251),
                BorderWidth = SF(1F),
                Radius = S(7),
                Shadow = false
            };
            BufferedTableLayoutPanel row = new BufferedTableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = back,
                Margin = Padding.Empty
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(36)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The button is used only as an icon holder. Its hover and pressed colours match the
            // background, and it takes no tab stop, so it never looks clickable.
            RoundedButton icon = new RoundedButton
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Text = string.Empty,
                BackColor = back,
                ForeColor = AppTheme.Primary,
                BorderColor = back,
                HoverBackColor = back,
                DownBackColor = back,
                SidebarIcon = SidebarIconKind.PublishInfo,
                IconSize = S(19F),
                IconForeColor = AppTheme.Primary,
                Cursor = Cursors.Default,
                TabStop = false,
                Radius = 0
            };
            row.Controls.Add(icon, 0, 0);
            row.Controls.Add(NewLabel(text, 8.3F, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleLeft), 1, 0);
            tip.Controls.Add(row);
            return tip;
        }

        /// <summary>
        /// index must be 0 to 5 to match the six labels, or the lookup throws
        /// IndexOutOfRangeException. The editor receives the 1-based page number, for example index
        /// 2 opens page 3.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control CreateFiveReviewResult(int index)
        {
            string[] labels = new string[] { "01 封面", "02 痛点", "03 卖点", "04 细节", "05 场景", "06 结尾" };
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = SP(4, 4, 4, 4),
                Padding = SP(5, 4, 5, 4),
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                BorderWidth = SF(1F),
                Radius = S(7),
                Shadow = false,
                Cursor = Cursors.Hand
            };
            TableLayoutPanel tile = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            tile.RowStyles.Add(new RowStyle(SizeType.Absolute, S(30)));
            tile.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            tile.RowStyles.Add(new RowStyle(SizeType.Absolute, S(34)));
            tile.Controls.Add(NewLabel(labels[index], 8.4F, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            Control pic = CreateProductPicture();
            pic.Margin = SP(0, 1, 0, 1);
            tile.Controls.Add(pic, 0, 1);
            // The full-width spaces push "需要修改" toward the right edge of the same label. Clicking
            // anywhere on the label, on either phrase, opens the editor.
            Label pass = NewLabel("● 已通过\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000\u3000需要修改", 7.8F, FontStyle.Regular, AppTheme.Success, ContentAlignment.MiddleLeft);
            pass.Cursor = Cursors.Hand;
            // Child controls do not pass clicks to the card, so the status label gets its own
            // handler in addition to the card's.
            pass.Click += delegate
            {
                ShowV1SinglePageEditor(index + 1);
            };
            tile.Controls.Add(pass, 0, 2);
            // This handler fires only for clicks on parts of the card not covered by child
            // controls, such as its padding.
            card.Click += delegate
            {
                ShowV1SinglePageEditor(index + 1);
            };
            card.Controls.Add(tile);
            return card;
        }
#endif

        /// <summary>
        /// Summary card with fixed sample content: 8 rows, made up of a heading, the product, four
        /// info rows, the copy block that takes the remaining height, and the tip.
        /// </summary>
#if false // uncalled variant (another layout/object model)
        private Control BuildFivePublishSummaryCard()
        {
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 8,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = SP(16, 10, 16, 14)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(58)));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(110)));
            // These are rows 2 to 5, one for each CreateFiveInfoRow call below.
            for (int r = 0; r < 4; r++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(52)));
            }
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(72)));

            layout.Controls.Add(NewLabel("发布资料已准备好", 15.2F, FontStyle.Bold, Color.FromArgb(28, 139, 47), ContentAlignment.MiddleLeft), 0, 0);
            TableLayoutPanel product = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            product.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(108)));
            product.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Control pic = CreateProductPicture();
            pic.Margin = SP(0, 4, 10, 6);
            product.Controls.Add(pic, 0, 0);
            // The product name and counts are fixed text, not read from the current plan.
            product.Controls.Add(NewLabel("花朵吸管玻璃杯\r\n6张图 · 1篇文案", 9.5F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 1, 0);
            layout.Controls.Add(product, 0, 1);
            layout.Controls.Add(CreateFiveInfoRow("质量检查", "全部通过", AppTheme.Success), 0, 2);
            layout.Controls.Add(CreateFiveInfoRow("发布店铺", "千川生活馆", AppTheme.Text), 0, 3);
            layout.Controls.Add(CreateFiveInfoRow("发布位置", "抖音图文", AppTheme.Text), 0, 4);
            layout.Controls.Add(CreateFiveInfoRow("发布方式", "半自动确认", AppTheme.Text), 0, 5);
            CardPanel copy = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 8, 0, 8), Padding = SP(10, 7, 10, 7), BackColor = AppTheme.PanelAlt, BorderColor = AppTheme.Line, Radius = S(7), Shadow = false };
            copy.Controls.Add(NewLabel("标题\r\n花朵吸管玻璃杯，清新可爱伴手礼\r\n\r\n#花朵吸管杯   #好物分享   #伴手礼推荐", 8.6F, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft));
            layout.Controls.Add(copy, 0, 6);
            // The tip states that filling is automatic but the final publish click is left to the
            // user.
            layout.Controls.Add(CreateFiveTip("系统会自动填写图片和文案，但不会自动点击最终发布。"), 0, 7);
            return WrapTargetCard(layout);
        }
#endif

        /// <summary>
        /// Three-column page with a middle spacer. The percentages are shares of the width after
        /// the padding, so callers normally pass values that sum to 100, such as 40, 2 and 58.
        /// </summary>
        private TableLayoutPanel CreateFiveStepPage(float leftPercent, float gapPercent, float rightPercent)
        {
            TableLayoutPanel page = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = AppTheme.Bg,
                Margin = Padding.Empty,
                Padding = SP(18, 0, 28, 16)
            };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, leftPercent));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, gapPercent));
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, rightPercent));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            return page;
        }

        /// <summary>
        /// Two-line heading split 58 to 42. The title is bottom-aligned and the subtitle
        /// top-aligned, so the two lines sit close together at the split.
        /// </summary>
        private Control CreateFiveStepHeading(string title, string subtitle)
        {
            TableLayoutPanel heading = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty
            };
            heading.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
            heading.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
            heading.Controls.Add(NewLabel(title, 15.2F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
            heading.Controls.Add(NewLabel(subtitle, 9.6F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            return heading;
        }
    }
}
