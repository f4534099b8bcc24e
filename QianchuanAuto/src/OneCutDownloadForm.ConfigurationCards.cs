/*
 * Builds the form's download and upload configuration cards and a notice card from nested
 * TableLayoutPanels and CardPanels, storing the controls that other members use in form fields.
 * The download card holds the link editor, a link-count label and the output folder. The upload
 * card shows that same folder as a clickable bound-folder row, followed by shop, delivery-type and
 * plan drop-downs, an auto-upload switch and the start button. Both folder rows call
 * ChooseOutputDirectory, so one setting feeds both displays. The upload drop-downs form a chain: a
 * shop change refreshes delivery types, then plans, then saves, and guard flags keep the lower
 * handlers quiet while their lists are being repopulated.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        /// <summary>
        /// Lays out the download card in three rows: a fixed 62px header, a URL area that takes all
        /// remaining height, and a fixed 82px folder row. The result is the outer card, with the
        /// layout nested inside it.
        /// </summary>
        private Control BuildDownloadConfigurationCard()
        {
            CardPanel card = NewCard(new Padding(18, 14, 18, 14), new Padding(0, 0, 7, 10));
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.White,
            };
            // The layout is kept in a field so that it stays reachable after this method returns.
            downloadConfigurationLayout = layout;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));

            TableLayoutPanel headerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.White,
            };
            // A fixed 56px column holds the number badge and the heading fills the rest. The same
            // split is used in the upload card header, so the two headings line up.
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56F));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Control numberBadge = CreateSectionNumberBadge("01");
            headerLayout.Controls.Add(numberBadge, 0, 0);
            headerLayout.Controls.Add(new OneCutSectionHeadingCopy("获取原视频", string.Empty), 1, 0);
            layout.Controls.Add(headerLayout, 0, 0);

            // KeepBorderInsideClient and EnsureCompleteBottomBorder are set with a bottom-border
            // colour that matches BorderColor, so the whole outline, including the bottom edge,
            // draws in one colour.
            CardPanel urlCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 7),
                Padding = new Padding(10, 8, 10, 3),
                Radius = 9,
                BorderWidth = 1.6F,
                Shadow = false,
                BackColor = Color.FromArgb(247, 250, 255),
                BorderColor = Color.FromArgb(203, 216, 234),
                KeepBorderInsideClient = true,
                EnsureCompleteBottomBorder = true,
                CompleteBottomBorderColor = Color.FromArgb(203, 216, 234),
            };
            // The editor takes all height except a fixed 28px strip at the bottom for the
            // link-count label. Both rows copy the card's background so no white seams show inside
            // the tinted card.
            TableLayoutPanel urlLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = urlCard.BackColor,
            };
            urlLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            urlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            Control urlBox = BuildLinkInputEditor(urlCard.BackColor, Color.FromArgb(10, 24, 50), OneCutVisualTheme.WorkflowCaptionFont());
            TableLayoutPanel countRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 2, 0, 0),
                BackColor = urlCard.BackColor,
            };
            countRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The starting text reports zero links and is only a starting value. The font picked
            // by NewLabel is replaced on the next line by the shared caption font, so the 5.8 size
            // passed here does not reach the screen.
            inputCountLabel = NewLabel("已识别 0 条有效链接", 5.8F, FontStyle.Regular, OneCutVisualTheme.WorkflowCaptionColor);
            inputCountLabel.Font = OneCutVisualTheme.WorkflowCaptionFont();
            // Right alignment plus a 2px right padding keeps the count flush with the editor's
            // right edge.
            inputCountLabel.TextAlign = ContentAlignment.MiddleRight;
            inputCountLabel.Padding = new Padding(0, 0, 2, 0);
            countRow.Controls.Add(inputCountLabel, 0, 0);
            urlLayout.Controls.Add(urlBox, 0, 0);
            urlLayout.Controls.Add(countRow, 0, 1);
            urlCard.Controls.Add(urlLayout);
            layout.Controls.Add(urlCard, 0, 1);

            // Three columns are declared but the third is 0px wide, so only two take space. Row 0
            // is exactly one picker-button high and holds the caption. Row 1 fills the rest and
            // holds the path card beside the button.
            TableLayoutPanel folderLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.White,
            };
            folderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            folderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FolderPickerButtonWidth));
            folderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0F));
            folderLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, FolderPickerButtonHeight));
            folderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Label folderLabel = NewLabel("原视频保存文件夹", 5.9F, FontStyle.Regular, Color.FromArgb(41, 62, 93));
            // The caption uses the sidebar navigation font, so it matches the shop, delivery and
            // plan captions in the upload card.
            folderLabel.Font = MainForm.SidebarNavigationFont;
            folderLabel.Margin = new Padding(2, 4, 0, 7);
            folderLayout.Controls.Add(folderLabel, 0, 0);
            CardPanel folderCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 9, 1),
                Padding = new Padding(12, 2, 10, 2),
                Radius = 8,
                BorderWidth = 1.6F,
                Shadow = false,
                BackColor = Color.FromArgb(247, 250, 255),
                BorderColor = Color.FromArgb(158, 190, 232),
            };
            // The path is shown in a Label, not an editable box. AutoEllipsis cuts long paths with
            // "...", and UseMnemonic false keeps any '&' in a folder name visible instead of
            // turning it into an access-key underline.
            outputBox = new Label { Dock = DockStyle.Fill, Margin = Padding.Empty, Text = settings.OutputDirectory, BackColor = folderCard.BackColor, ForeColor = Color.FromArgb(24, 49, 86), Font = AppTheme.WeightedFont(9.4F, 400), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false };
            folderCard.Controls.Add(outputBox);
            outputFolderButton = CreateFolderPickerButton("选择原视频保存文件夹");
            // This is the only way to change the folder from this card. The label itself has no
            // click handler.
            outputFolderButton.Click += (sender, args) => ChooseOutputDirectory();
            folderLayout.Controls.Add(folderCard, 0, 1);
            folderLayout.Controls.Add(outputFolderButton, 1, 1);
            layout.Controls.Add(folderLayout, 0, 2);

            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Lays out the upload card as nine rows. Rows 0, 2, 4, 6 and 8 are fixed (header 62,
        /// folder 76, targets 150, automation, button 72). Rows 1, 3, 5 and 7 get no controls and
        /// each take 25% of the leftover height, so spare space is spread evenly between the
        /// sections instead of stretching any one of them.
        /// </summary>
        private Control BuildUploadConfigurationCard()
        {
            CardPanel card = NewCard(new Padding(16, 12, 16, 12), new Padding(7, 0, 0, 10));
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 9,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.White,
            };
            // Kept in a field so that it stays reachable after this method returns.
            uploadConfigurationLayout = layout;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            // The automation row grows with the navigation font but never drops below 88px. For
            // example, a font height of 20 gives max(88, 64) = 88, while a height of 50 gives
            // max(88, 94) = 94.
            int automationRowHeight = Math.Max(88, MainForm.SidebarNavigationFont.Height + 44);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, automationRowHeight));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 25F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));

            TableLayoutPanel mergeHeader = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.White,
            };
            mergeHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56F));
            mergeHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            Control uploadNumberBadge = CreateSectionNumberBadge("02");
            mergeHeader.Controls.Add(uploadNumberBadge, 0, 0);
            mergeHeader.Controls.Add(new OneCutSectionHeadingCopy("自动上传到千川", string.Empty), 1, 0);
            layout.Controls.Add(mergeHeader, 0, 0);

            // The whole card shows a hand cursor and acts as one large folder-picker target.
            CardPanel folderCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 7),
                Padding = new Padding(10, 5, 10, 5),
                Radius = 9,
                Shadow = false,
                BackColor = Color.FromArgb(247, 250, 255),
                BorderColor = Color.FromArgb(201, 216, 238),
                Cursor = Cursors.Hand,
            };
            // Column 0 is a fixed 46px gap that holds no control. The caption and path stack in
            // column 1, and the picker button sits in column 2, spanning both rows so it stays
            // vertically centred.
            TableLayoutPanel folderLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = folderCard.BackColor,
            };
            folderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46F));
            folderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            folderLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FolderPickerButtonWidth));
            folderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            folderLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            folderLayout.Cursor = Cursors.Hand;
            watchedFolderButton = CreateFolderPickerButton("已绑定下载文件夹");
            folderLayout.Controls.Add(watchedFolderButton, 2, 0);
            folderLayout.SetRowSpan(watchedFolderButton, 2);
            Label watchedFolderCaption = NewLabel("已绑定下载文件夹", 5.8F, FontStyle.Bold, Color.FromArgb(31, 52, 86));
            watchedFolderCaption.Font = AppTheme.WeightedFont(10F, 600);
            watchedFolderCaption.TextAlign = ContentAlignment.MiddleLeft;
            watchedFolderCaption.AutoEllipsis = false;
            watchedFolderCaption.Cursor = Cursors.Hand;
            folderLayout.Controls.Add(watchedFolderCaption, 1, 0);
            // The starting text is the same settings.OutputDirectory shown in the download card,
            // because both rows show one directory.
            watchedFolderLabel = NewLabel(settings.OutputDirectory, 5.0F, FontStyle.Regular, OneCutVisualTheme.WorkflowCaptionColor);
            watchedFolderLabel.Font = OneCutVisualTheme.WorkflowCaptionFont();
            watchedFolderLabel.AutoEllipsis = true;
            watchedFolderLabel.Cursor = Cursors.Hand;
            folderLayout.Controls.Add(watchedFolderLabel, 1, 1);
            // A WinForms click goes only to the control under the pointer and does not bubble up
            // to its parent. For that reason the one handler is attached to the card, its layout,
            // the button and both labels, so a click anywhere on the row opens the folder chooser.
            EventHandler chooseWatchedFolder = (sender, args) => ChooseOutputDirectory();
            folderCard.Click += chooseWatchedFolder;
            folderLayout.Click += chooseWatchedFolder;
            watchedFolderButton.Click += chooseWatchedFolder;
            watchedFolderCaption.Click += chooseWatchedFolder;
            watchedFolderLabel.Click += chooseWatchedFolder;
            folderCard.Controls.Add(folderLayout);
            layout.Controls.Add(folderCard, 0, 2);

            // The 50% rows above and below are empty and centre the fixed middle rows: captions at
            // 42px, drop-downs at 60px and the hint at 28px. The percentage columns split the
            // width 32/26/42 between shop, delivery and plan.
            TableLayoutPanel uploadLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 5,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.White,
            };
            uploadLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            uploadLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26F));
            uploadLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
            uploadLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            uploadLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            uploadLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));
            uploadLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            uploadLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            Label shopLabel = NewLabel("选择店铺", 5.9F, FontStyle.Regular, Color.FromArgb(41, 62, 93));
            shopLabel.Font = MainForm.SidebarNavigationFont;
            shopLabel.Margin = new Padding(4, 4, 0, 7);
            Label deliveryLabel = NewLabel("投放方式", 5.9F, FontStyle.Regular, Color.FromArgb(41, 62, 93));
            deliveryLabel.Font = MainForm.SidebarNavigationFont;
            // Left margins grow from 4 to 8 to 12 so each caption lines up with the text inside
            // its framed drop-down below. The frames use different left margins (0, 6, 6) in
            // addition to their inner padding.
            deliveryLabel.Margin = new Padding(8, 4, 0, 7);
            Label planLabel = NewLabel("选择计划", 5.9F, FontStyle.Regular, Color.FromArgb(41, 62, 93));
            planLabel.Font = MainForm.SidebarNavigationFont;
            planLabel.Margin = new Padding(12, 4, 0, 7);
            uploadLayout.Controls.Add(shopLabel, 0, 1);
            uploadLayout.Controls.Add(deliveryLabel, 1, 1);
            uploadLayout.Controls.Add(planLabel, 2, 1);
            shopBox = CreateUploadComboBox();
            shopBox.Name = "OneCutUploadShop";
            shopBox.AccessibleName = "选择店铺";
            shopBox.Margin = Padding.Empty;
            // The order matters because each list depends on the one before it. Delivery types are
            // rebuilt for the new shop first, and plans are rebuilt only after that, so they see
            // both the new shop and the new delivery type. Only then is the combined choice saved.
            shopBox.SelectedIndexChanged += (sender, args) =>
            {
                RefreshDeliveryTypeOptions(false);
                RefreshPlanOptions(false);
                SaveUploadSettings();
            };
            deliveryTypeBox = CreateUploadComboBox();
            deliveryTypeBox.Name = "OneCutUploadDeliveryType";
            deliveryTypeBox.AccessibleName = "选择投放方式";
            deliveryTypeBox.Margin = Padding.Empty;
            deliveryTypeBox.SelectedIndexChanged += (sender, args) =>
            {
                // While the delivery-type list is being repopulated, selection changes return
                // here. This stops them from rebuilding plans or saving half-updated settings. The
                // shop handler refreshes plans itself right after.
                if (refreshingDeliveryTypeOptions)
                {
                    return;
                }

                RefreshPlanOptions(false);
                SaveUploadSettings();
            };
            planBox = CreateUploadComboBox();
            planBox.Name = "OneCutUploadPlan";
            planBox.AccessibleName = "选择计划";
            planBox.Margin = Padding.Empty;
            // The plan list is rebuilt each time it is opened, and this is the only call in this
            // code that passes true.
            planBox.DropDown += (sender, args) => RefreshPlanOptions(true);
            planBox.SelectedIndexChanged += (sender, args) =>
            {
                // The same guard as above: selections caused by repopulating the plan list are not
                // saved.
                if (refreshingPlanOptions)
                {
                    return;
                }

                SaveUploadSettings();
            };
            // Frame margins give 6px gutters between neighbouring drop-downs, and none on the
            // outer edges, so the row lines up with the card's content edges.
            uploadLayout.Controls.Add(CreateUploadComboFrame(shopBox, new Padding(0, 3, 6, 3)), 0, 2);
            uploadLayout.Controls.Add(CreateUploadComboFrame(deliveryTypeBox, new Padding(6, 3, 6, 3)), 1, 2);
            uploadLayout.Controls.Add(CreateUploadComboFrame(planBox, new Padding(6, 3, 0, 3)), 2, 2);
            uploadTargetHintLabel = new OneCutFitSingleLineLabel
            {
                Text = "先选择投放方式，再选择对应的千川计划",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 1, 0, 1),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = OneCutVisualTheme.WorkflowCaptionColor,
                BackColor = Color.White,
                Font = OneCutVisualTheme.WorkflowCaptionFont(),
                AutoEllipsis = false,
            };
            uploadLayout.Controls.Add(uploadTargetHintLabel, 0, 3);
            // The hint spans all three columns, so it reads as one line under the whole row of
            // drop-downs.
            uploadLayout.SetColumnSpan(uploadTargetHintLabel, 3);
            layout.Controls.Add(uploadLayout, 0, 4);
            CardPanel automationCard = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 0, 4),
                Padding = new Padding(12, 3, 12, 3),
                Radius = 9,
                Shadow = false,
                BackColor = Color.FromArgb(248, 250, 254),
                BorderWidth = 1.15F,
                BorderColor = Color.FromArgb(199, 216, 239),
            };
            // The text fills the left column and a fixed 70px right column holds the switch. The
            // two rows are 32 and 34px. With the card's 3+3 padding and 3+4 margin that totals
            // 79px, which fits inside the 88px minimum row height.
            TableLayoutPanel automationLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = automationCard.BackColor,
            };
            automationLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            automationLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
            automationLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            automationLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            Label autoUploadLabel = NewLabel("下载完成后自动上传", 6.2F, FontStyle.Regular, Color.FromArgb(16, 37, 70));
            autoUploadLabel.Font = AppTheme.WeightedFont(9F, 500);
            autoUploadLabel.Padding = new Padding(0, 1, 0, 1);
            autoUploadLabel.TextAlign = ContentAlignment.MiddleLeft;
            autoUploadLabel.AutoEllipsis = false;
            automationLayout.Controls.Add(autoUploadLabel, 0, 0);
            Label autoUploadHint = NewLabel("优先复用计划已有标题；无标题时按所选方式处理", 5.1F, FontStyle.Regular, OneCutVisualTheme.WorkflowCaptionColor);
            autoUploadHint.Font = OneCutVisualTheme.WorkflowCaptionFont();
            autoUploadHint.Padding = new Padding(0, 1, 0, 1);
            autoUploadHint.TextAlign = ContentAlignment.MiddleLeft;
            autoUploadHint.AutoEllipsis = false;
            automationLayout.Controls.Add(autoUploadHint, 0, 1);
            // Anchor None with Dock None keeps the 54x30 switch at its own size, centred in its
            // two-row cell. It starts hidden.
            autoUploadSwitch = new OneCutToggleSwitch
            {
                Dock = DockStyle.None,
                Anchor = AnchorStyles.None,
                Margin = Padding.Empty,
                Size = new Size(54, 30),
                Checked = settings.AutoUploadEnabled,
                Visible = false,
            };
            // The handler is attached only after the initializer, so setting Checked from the
            // stored setting does not reach AutoUploadSwitchChanged.
            autoUploadSwitch.CheckedChanged += AutoUploadSwitchChanged;
            automationLayout.Controls.Add(autoUploadSwitch, 1, 0);
            automationLayout.SetRowSpan(autoUploadSwitch, 2);
            automationCard.Controls.Add(automationLayout);
            layout.Controls.Add(automationCard, 0, 6);

            startButton = NewButton("开始下载并自动上传", true);
            startButton.Font = OneCutVisualTheme.WeightedFont(9.4F, 600);
            startButton.Radius = 9;
            startButton.SidebarIcon = SidebarIconKind.Link;
            startButton.IconSize = 28;
            startButton.IconForeColor = Color.White;
            startButton.SidebarIconTextGap = 12;
            startButton.CenterSidebarIconAndText = true;
            startButton.DisabledBackColor = Color.FromArgb(238, 243, 250);
            startButton.DisabledBorderColor = Color.FromArgb(220, 229, 241);
            startButton.DisabledForeColor = Color.FromArgb(151, 164, 184);
            startButton.AccessibleName = "开始下载并自动上传";
            startButton.Margin = Padding.Empty;
            // The handler is async, so the UI thread returns to the message loop at the first
            // await that does not complete at once instead of blocking until the tasks are
            // started.
            startButton.Click += async (sender, args) => await StartNewTasksAsync();
            layout.Controls.Add(startButton, 0, 8);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Builds an icon-only folder button. Size, MinimumSize and MaximumSize are all set to the
        /// same value, so the table cell cannot stretch or shrink it. Anchor None with Dock None
        /// centres it in its cell. Because Text is empty, AccessibleName is the only name screen
        /// readers get, and a null argument becomes an empty name.
        /// </summary>
        private static RoundedButton CreateFolderPickerButton(string accessibleName)
        {
            return new RoundedButton
            {
                Text = string.Empty,
                Dock = DockStyle.None,
                Anchor = AnchorStyles.None,
                Size = new Size(FolderPickerButtonWidth, FolderPickerButtonHeight),
                MinimumSize = new Size(FolderPickerButtonWidth, FolderPickerButtonHeight),
                MaximumSize = new Size(FolderPickerButtonWidth, FolderPickerButtonHeight),
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Radius = 8,
                BorderWidth = 1.6F,
                BorderColor = Color.FromArgb(158, 190, 232),
                BackColor = Color.White,
                HoverBackColor = Color.FromArgb(247, 250, 255),
                DownBackColor = Color.FromArgb(232, 241, 255),
                GradientEndColor = Color.Empty,
                ForeColor = Color.FromArgb(37, 112, 246),
                ShowSurface = true,
                UseCompleteOutlineRenderer = true,
                SidebarIcon = SidebarIconKind.PublishFolder,
                IconSize = FolderPickerButtonIconSize,
                SidebarIconLeft = FolderPickerButtonIconLeft,
                SidebarIconTextGap = 4,
                IconBackColor = Color.Empty,
                IconForeColor = Color.FromArgb(37, 112, 246),
                IconBorderColor = Color.Empty,
                TabStop = true,
                AccessibleName = accessibleName ?? string.Empty,
                Cursor = Cursors.Hand,
            };
        }

        /// <summary>
        /// DropDownList allows choosing only from the list, not typing. IntegralHeight false stops
        /// the drop-down height from snapping to whole items. Each 38px item shows, and the
        /// drop-down shows at most 8 at a time. TabStop false leaves these boxes out of keyboard
        /// tab order.
        /// </summary>
        private static ComboBox CreateUploadComboBox()
        {
            return new UploadTargetComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                IntegralHeight = false,
                ItemHeight = 38,
                Font = AppTheme.WeightedFont(9.4F, 400),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(24, 49, 86),
                MaxDropDownItems = 8,
                TabStop = false,
            };
        }

        /// <summary>
        /// Wraps the two-digit label in a badge that fills the 56px header column, with a 10px
        /// right margin as the gap before the heading.
        /// </summary>
        private static Control CreateSectionNumberBadge(string number)
        {
            return new OneCutSectionBadge(number)
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, 10, 3),
                BackColor = Color.White,
            };
        }

        /// <summary>
        /// Puts a combo box inside a rounded frame and places a display surface over it. Both fill
        /// the frame's padded area. The combo is added first, and BringToFront then makes the
        /// surface the top control, so the surface covers the combo. The combo's AccessibleName is
        /// copied when the surface is created, so callers must set it before calling; the upload
        /// card does this for all three boxes.
        /// </summary>
        private static Control CreateUploadComboFrame(ComboBox combo, Padding margin)
        {
            CardPanel frame = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = margin,
                Padding = new Padding(12, 7, 8, 7),
                Radius = 9,
                Shadow = false,
                BackColor = Color.White,
                BorderWidth = 1.15F,
                BorderColor = Color.FromArgb(190, 211, 238),
            };
            // The combo's background is matched to the frame, so any edge not covered by the
            // surface blends with the frame.
            combo.BackColor = frame.BackColor;
            frame.Controls.Add(combo);
            OneCutComboDisplaySurface surface = new OneCutComboDisplaySurface(combo)
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = frame.BackColor,
                AccessibleName = combo.AccessibleName,
            };
            frame.Controls.Add(surface);
            surface.BringToFront();
            return frame;
        }

        /// <summary>
        /// Builds the tinted notice card that explains how the source video relates to the labels.
        /// </summary>
        private Control BuildNotice()
        {
            CardPanel card = NewCard(new Padding(TaskStatusWideTextInnerInset, 10, TaskStatusWideTextInnerInset, 10), new Padding(0, 7, 0, 5));
            card.BackColor = Color.FromArgb(241, 246, 255);
            card.BorderColor = Color.FromArgb(211, 225, 249);
            // Padding is cleared after NewCard, so the notice panel fills the card right to its
            // border.
            card.Padding = Padding.Empty;
            card.Controls.Add(new OneCutNoticePanel
            {
                Dock = DockStyle.Fill,
                BackColor = card.BackColor,
                HeadingText = "首发 / 优质标签说明",
                BodyText = "标签由源视频决定。建议选择原创实拍素材；搬运、二创、画面模糊或含较多水印与贴纸的素材通常无法获得对应标签。",
            });
            return card;
        }
    }
}
