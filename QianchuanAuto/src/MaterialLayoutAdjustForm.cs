/*
 * Windows Forms dialogs and a bridge object for the main form. MaterialLayoutAdjustForm edits a
 * MaterialUiSettings instance in place: each control change copies every value back into it,
 * normalizes it and calls a callback so the caller can preview the new layout. "Save" persists
 * those settings. DashboardBridge passes action strings to MainForm on its UI thread. ReportForm
 * shows read-only text. StoreRulesForm edits per-account thresholds on an AccountSession and
 * writes them back only when "Save" is pressed.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using File = System.IO.File;
using Application = System.Windows.Forms.Application;
using Regex = System.Text.RegularExpressions.Regex;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace QianchuanAuto
{
    /// <summary>
    /// Live editor for material layout settings. Every edit is written straight into the settings
    /// object the caller passed in. Closing without saving therefore keeps the in-memory changes;
    /// only settings.Save() persists them.
    /// </summary>
    internal sealed class MaterialLayoutAdjustForm : Form
    {
        /// <summary>
        /// The caller's own instance, or a fresh default one when null was passed; ApplyControls
        /// mutates it directly.
        /// </summary>
        private readonly MaterialUiSettings settings;
        /// <summary>
        /// Optional preview callback, invoked after each ApplyControls; may be null.
        /// </summary>
        private readonly Action apply;
        private NumericUpDown topBarHeightBox;
        private NumericUpDown leftPanelWidthBox;
        private NumericUpDown shopSelectorHeightBox;
        private NumericUpDown headerHeightBox;
        private NumericUpDown mainImageAreaHeightBox;
        private NumericUpDown instructionAreaHeightBox;
        private NumericUpDown recommendAreaHeightBox;
        private NumericUpDown mainImageMinWidthBox;
        private NumericUpDown mainImageMaxWidthBox;
        private NumericUpDown topTitleFontBox;
        private NumericUpDown topHintFontBox;
        private NumericUpDown productTitleFontBox;
        private NumericUpDown shopLabelFontBox;
        private NumericUpDown shopNameFontBox;
        private NumericUpDown searchFontBox;
        private NumericUpDown instructionTitleFontBox;
        private NumericUpDown templateButtonFontBox;
        private CheckBox topHintBox;
        private CheckBox downloadButtonBox;
        private CheckBox downloadTextBox;
        /// <summary>
        /// True while LoadControls fills the controls. This stops the ValueChanged/CheckedChanged
        /// handlers from applying once per control with a half-loaded mix of values.
        /// </summary>
        private bool loadingControls;

        public MaterialLayoutAdjustForm(MaterialUiSettings settings, Action apply)
        {
            this.settings = settings ?? new MaterialUiSettings();
            this.apply = apply;
            Text = "千川素材界面调节";
            Width = 620;
            Height = 780;
            MinimumSize = new Size(580, 640);
            StartPosition = FormStartPosition.CenterParent;
            BuildUi();
        }

        private void BuildUi()
        {
            AppTheme.ApplyForm(this);
            // Row layout: header in row 0, the 17 numeric rows in 1–17, the three check boxes in
            // 18–20, buttons in 21 and the tip in 22.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 24,
                Padding = new Padding(22),
                BackColor = AppTheme.Bg,
                AutoScroll = true
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            // Twenty fixed rows of 38 pixels, one for each numeric box and check box in rows 1–20.
            for (int i = 1; i <= 20; i++)
            {
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            }
            // Row 21 holds the button strip; the last row takes the remaining height for the tip.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            Label header = new Label
            {
                Text = "可视化微调",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(13, FontStyle.Bold)
            };
            root.Controls.Add(header, 0, 0);
            root.SetColumnSpan(header, 2);

            // Pixel sizes use whole steps. AddNumber clamps a stored value into each range, so a
            // TopBarHeight of 120 displays as 96. The settings object keeps 120 until the first
            // ApplyControls.
            topBarHeightBox = AddNumber(root, "顶部栏高度", 1, settings.TopBarHeight, 58, 96, 1, 0);
            leftPanelWidthBox = AddNumber(root, "左侧栏宽度", 2, settings.LeftPanelWidth, 360, 760, 1, 0);
            shopSelectorHeightBox = AddNumber(root, "店铺选择高度", 3, settings.ShopSelectorHeight, 88, 150, 1, 0);
            headerHeightBox = AddNumber(root, "标题区高度", 4, settings.HeaderHeight, 54, 100, 1, 0);
            mainImageAreaHeightBox = AddNumber(root, "主图区高度", 5, settings.MainImageAreaHeight, 190, 340, 1, 0);
            instructionAreaHeightBox = AddNumber(root, "输入区高度", 6, settings.InstructionAreaHeight, 86, 170, 1, 0);
            recommendAreaHeightBox = AddNumber(root, "推荐区高度", 7, settings.RecommendAreaHeight, 104, 190, 1, 0);
            mainImageMinWidthBox = AddNumber(root, "主图最小宽", 8, settings.MainImageMinWidth, 140, 260, 1, 0);
            mainImageMaxWidthBox = AddNumber(root, "主图最大宽", 9, settings.MainImageMaxWidth, 180, 320, 1, 0);
            // Font sizes are converted from float to decimal for the control and move in 0.2
            // steps, shown with one decimal place.
            topTitleFontBox = AddNumber(root, "顶部标题字号", 10, (decimal)settings.TopTitleFontSize, 10, 16, 0.2m, 1);
            topHintFontBox = AddNumber(root, "顶部说明字号", 11, (decimal)settings.TopHintFontSize, 8, 13, 0.2m, 1);
            productTitleFontBox = AddNumber(root, "商品标题字号", 12, (decimal)settings.ProductTitleFontSize, 9, 15, 0.2m, 1);
            shopLabelFontBox = AddNumber(root, "选择店铺字号", 13, (decimal)settings.ShopLabelFontSize, 8, 13, 0.2m, 1);
            shopNameFontBox = AddNumber(root, "店铺名字号", 14, (decimal)settings.ShopNameFontSize, 8, 13, 0.2m, 1);
            searchFontBox = AddNumber(root, "搜索框字号", 15, (decimal)settings.SearchFontSize, 8, 13, 0.2m, 1);
            instructionTitleFontBox = AddNumber(root, "输入标题字号", 16, (decimal)settings.InstructionTitleFontSize, 8, 13, 0.2m, 1);
            templateButtonFontBox = AddNumber(root, "模板按钮字号", 17, (decimal)settings.TemplateButtonFontSize, 7.5m, 12, 0.2m, 1);

            topHintBox = AddCheck(root, "显示顶部说明文字", 18, settings.ShowTopHint);
            downloadButtonBox = AddCheck(root, "显示下载素材包按钮", 19, settings.ShowDownloadButton);
            downloadTextBox = AddCheck(root, "显示下载按钮文字", 20, settings.ShowDownloadText);

            TableLayoutPanel buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = AppTheme.Bg,
                Padding = new Padding(0, 8, 0, 0)
            };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

            // This local name hides the field apply inside BuildUi. The handlers call
            // ApplyControls, which still uses the field callback.
            RoundedButton apply = CreateActionButton("应用", true);
            apply.Click += delegate(object sender, EventArgs e)
            {
                ApplyControls();
            };
            RoundedButton save = CreateActionButton("保存", true);
            save.Click += delegate(object sender, EventArgs e)
            {
                // Pushing the controls first ensures Save writes the current, normalized values
                // rather than whatever the last event left.
                ApplyControls();
                settings.Save();
                DialogResult = DialogResult.OK;
                Close();
            };
            RoundedButton reset = CreateActionButton("恢复默认", false);
            reset.Click += delegate(object sender, EventArgs e)
            {
                // Defaults are loaded with the change handlers suppressed. The explicit
                // ApplyControls that follows is what copies them into settings and triggers one
                // preview.
                LoadControls(new MaterialUiSettings());
                ApplyControls();
            };
            RoundedButton close = CreateActionButton("关闭", false);
            close.Click += delegate(object sender, EventArgs e)
            {
                Close();
            };

            buttons.Controls.Add(apply, 0, 0);
            buttons.Controls.Add(save, 1, 0);
            buttons.Controls.Add(reset, 2, 0);
            buttons.Controls.Add(close, 3, 0);
            root.Controls.Add(buttons, 0, 21);
            root.SetColumnSpan(buttons, 2);

            Label tip = new Label
            {
                Text = "提示：数值改动后会立即预览；点“保存”后，下次打开软件会继续使用这套排版。",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = AppTheme.Muted,
                Font = AppTheme.Font(9.2f, FontStyle.Regular)
            };
            root.Controls.Add(tip, 0, 22);
            root.SetColumnSpan(tip, 2);
        }

        /// <summary>
        /// Adds a label in column 0 and a numeric box in column 1 of the given row. The value is
        /// clamped because NumericUpDown throws ArgumentOutOfRangeException outside
        /// Minimum..Maximum.
        /// </summary>
        private NumericUpDown AddNumber(TableLayoutPanel root, string label, int row, decimal value, decimal min, decimal max, decimal increment, int decimals)
        {
            Label text = new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted, Font = AppTheme.Font(10f, FontStyle.Bold) };
            // Initializer assignments run in written order, so Minimum and Maximum are set before
            // Value. Setting a left panel width of 360 before Maximum was raised from its default
            // of 100 would throw.
            NumericUpDown box = new NumericUpDown
            {
                Dock = DockStyle.Left,
                Width = 150,
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, value)),
                Increment = increment,
                DecimalPlaces = decimals,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(10f, FontStyle.Bold)
            };
            // The handler is attached after the initial Value is set, so building the form does
            // not trigger ApplyControls.
            box.ValueChanged += delegate(object sender, EventArgs e)
            {
                if (!loadingControls)
                {
                    ApplyControls();
                }
            };
            root.Controls.Add(text, 0, row);
            root.Controls.Add(box, 1, row);
            return box;
        }

        /// <summary>
        /// Adds a check box spanning both columns; each toggle applies immediately unless loading.
        /// </summary>
        private CheckBox AddCheck(TableLayoutPanel root, string text, int row, bool value)
        {
            CheckBox box = new CheckBox
            {
                Text = text,
                Checked = value,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Text,
                BackColor = AppTheme.Bg,
                Font = AppTheme.Font(10f, FontStyle.Bold)
            };
            box.CheckedChanged += delegate(object sender, EventArgs e)
            {
                if (!loadingControls)
                {
                    ApplyControls();
                }
            };
            root.Controls.Add(box, 0, row);
            root.SetColumnSpan(box, 2);
            return box;
        }

        /// <summary>
        /// Font and alignment are assigned after StyleButton, so these values override any it sets.
        /// </summary>
        private RoundedButton CreateActionButton(string text, bool primary)
        {
            RoundedButton button = new RoundedButton { Text = text, Dock = DockStyle.Fill, Height = 40, Margin = new Padding(0, 0, 10, 0) };
            AppTheme.StyleButton(button, primary);
            button.Font = AppTheme.Font(10f, FontStyle.Bold);
            button.TextAlign = ContentAlignment.MiddleCenter;
            return button;
        }

        /// <summary>
        /// Copies a settings object into the controls without firing live updates. A null source
        /// leaves the controls unchanged.
        /// </summary>
        private void LoadControls(MaterialUiSettings source)
        {
            if (source == null)
            {
                return;
            }
            // Normalize mutates source before its values are read.
            source.Normalize();
            loadingControls = true;
            // These assignments are not clamped, so any value outside a control's Minimum..Maximum
            // would throw ArgumentOutOfRangeException.
            topBarHeightBox.Value = source.TopBarHeight;
            leftPanelWidthBox.Value = source.LeftPanelWidth;
            shopSelectorHeightBox.Value = source.ShopSelectorHeight;
            headerHeightBox.Value = source.HeaderHeight;
            mainImageAreaHeightBox.Value = source.MainImageAreaHeight;
            instructionAreaHeightBox.Value = source.InstructionAreaHeight;
            recommendAreaHeightBox.Value = source.RecommendAreaHeight;
            mainImageMinWidthBox.Value = source.MainImageMinWidth;
            mainImageMaxWidthBox.Value = source.MainImageMaxWidth;
            topTitleFontBox.Value = (decimal)source.TopTitleFontSize;
            topHintFontBox.Value = (decimal)source.TopHintFontSize;
            productTitleFontBox.Value = (decimal)source.ProductTitleFontSize;
            shopLabelFontBox.Value = (decimal)source.ShopLabelFontSize;
            shopNameFontBox.Value = (decimal)source.ShopNameFontSize;
            searchFontBox.Value = (decimal)source.SearchFontSize;
            instructionTitleFontBox.Value = (decimal)source.InstructionTitleFontSize;
            templateButtonFontBox.Value = (decimal)source.TemplateButtonFontSize;
            topHintBox.Checked = source.ShowTopHint;
            downloadButtonBox.Checked = source.ShowDownloadButton;
            downloadTextBox.Checked = source.ShowDownloadText;
            loadingControls = false;
        }

        /// <summary>
        /// Rebuilds the whole settings object from all 20 controls on every change, not just the
        /// edited one. It returns early if the controls have not been created yet.
        /// </summary>
        private void ApplyControls()
        {
            if (topBarHeightBox == null)
            {
                return;
            }
            // The integer casts drop fractions; the pixel boxes have zero decimal places, so
            // nothing is lost.
            settings.TopBarHeight = (int)topBarHeightBox.Value;
            settings.LeftPanelWidth = (int)leftPanelWidthBox.Value;
            settings.ShopSelectorHeight = (int)shopSelectorHeightBox.Value;
            settings.HeaderHeight = (int)headerHeightBox.Value;
            settings.MainImageAreaHeight = (int)mainImageAreaHeightBox.Value;
            settings.InstructionAreaHeight = (int)instructionAreaHeightBox.Value;
            settings.RecommendAreaHeight = (int)recommendAreaHeightBox.Value;
            settings.MainImageMinWidth = (int)mainImageMinWidthBox.Value;
            settings.MainImageMaxWidth = (int)mainImageMaxWidthBox.Value;
            settings.TopTitleFontSize = (float)topTitleFontBox.Value;
            settings.TopHintFontSize = (float)topHintFontBox.Value;
            settings.ProductTitleFontSize = (float)productTitleFontBox.Value;
            settings.ShopLabelFontSize = (float)shopLabelFontBox.Value;
            settings.ShopNameFontSize = (float)shopNameFontBox.Value;
            settings.SearchFontSize = (float)searchFontBox.Value;
            settings.InstructionTitleFontSize = (float)instructionTitleFontBox.Value;
            settings.TemplateButtonFontSize = (float)templateButtonFontBox.Value;
            settings.ShowTopHint = topHintBox.Checked;
            settings.ShowDownloadButton = downloadButtonBox.Checked;
            settings.ShowDownloadText = downloadTextBox.Checked;
            // Normalization runs after all fields are written, so the callback sees normalized
            // values. The controls are not reloaded from them afterwards.
            settings.Normalize();
            if (apply != null)
            {
                apply();
            }
        }
    }

    /// <summary>
    /// Object exposed to COM that forwards action strings from its caller to
    /// MainForm.HandleDashboardAction. A null owner makes every call a no-op.
    /// </summary>
    [ComVisible(true)]
    public sealed class DashboardBridge
    {
        private readonly MainForm owner;

        public DashboardBridge(MainForm owner)
        {
            this.owner = owner;
        }

        public void AppAction(string action)
        {
            if (owner == null)
            {
                return;
            }
            try
            {
                // Off the UI thread, BeginInvoke queues the handler and returns at once. An
                // exception inside the queued handler surfaces on the UI thread, not in this
                // catch, which covers only the direct call and BeginInvoke itself.
                if (owner.InvokeRequired)
                {
                    owner.BeginInvoke(new Action<string>(owner.HandleDashboardAction), action);
                }
                else
                {
                    owner.HandleDashboardAction(action);
                }
            }
            catch (Exception exc)
            {
                // The exception is logged to the ignored-exception log with a location tag and
                // swallowed, so the caller never sees a failure.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(exc, "QianchuanAuto.cs:112954 " + "DashboardBridge.AppAction", null);
            }
        }
    }

    /// <summary>
    /// Plain holder for the same five decimal thresholds that StoreRulesForm edits on
    /// AccountSession; it does no validation.
    /// </summary>
    public sealed class ReportSettings
    {
        public decimal TargetRoi { get; set; }
        public decimal TargetCpa { get; set; }
        public decimal DailyCap { get; set; }
        public decimal NoConversionSpend { get; set; }
        public decimal IncreasePercent { get; set; }
    }

    /// <summary>
    /// Read-only, scrollable, multiline text viewer filling the whole form.
    /// </summary>
    internal sealed class ReportForm : Form
    {
        public ReportForm(string title, string content)
        {
            Text = title;
            Width = 900;
            Height = 680;
            StartPosition = FormStartPosition.CenterParent;
            AppTheme.ApplyForm(this);
            TextBox box = new TextBox();
            box.Dock = DockStyle.Fill;
            box.Multiline = true;
            box.ScrollBars = ScrollBars.Both;
            box.ReadOnly = true;
            box.Font = AppTheme.Font(10, FontStyle.Regular);
            AppTheme.StyleTextBox(box);
            // Text is assigned after StyleTextBox, so styling cannot overwrite the content.
            box.Text = content;
            Controls.Add(box);
        }
    }

    /// <summary>
    /// Dialog for one account's automation thresholds. Values reach the session only in Save;
    /// Cancel or closing the window leaves the session untouched. The constructor reads
    /// session.Name, so a null session throws.
    /// </summary>
    internal sealed class StoreRulesForm : Form
    {
        private readonly AccountSession session;
        private NumericUpDown roiBox;
        private NumericUpDown cpaBox;
        private NumericUpDown dailyCapBox;
        private NumericUpDown noConvBox;
        private NumericUpDown increaseBox;

        public StoreRulesForm(AccountSession session)
        {
            this.session = session;
            Text = "店铺规则 - " + session.Name;
            Width = 520;
            Height = 320;
            StartPosition = FormStartPosition.CenterParent;
            BuildUi();
        }

        private void BuildUi()
        {
            AppTheme.ApplyForm(this);
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.BackColor = AppTheme.Bg;
            root.Padding = new Padding(16);
            root.ColumnCount = 2;
            root.RowCount = 6;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Five fixed 38-pixel rows (0–4) for the inputs; row 5 takes the remaining height for
            // the buttons.
            for (int i = 0; i < 5; i++)
            {
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            }
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);

            // Session values are clamped into each range for display. For example, a stored ROI of
            // 150 shows as 100, and saving writes 100 back.
            roiBox = AddDecimal(root, "目标ROI", session.TargetRoi, 0, 100, 2, 0);
            cpaBox = AddDecimal(root, "目标CPA", session.TargetCpa, 0, 100000, 2, 1);
            dailyCapBox = AddDecimal(root, "日消耗上限", session.DailyCap, 0, 1000000, 2, 2);
            noConvBox = AddDecimal(root, "无转化关停", session.NoConversionSpend, 0, 100000, 2, 3);
            increaseBox = AddDecimal(root, "达标加预算%", session.IncreasePercent, 0, 500, 2, 4);

            // Right-to-left flow puts the first-added Save button at the far right, with Cancel to
            // its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            RoundedButton save = new RoundedButton { Text = "保存", Width = 90, Height = 30 };
            AppTheme.StyleButton(save, true);
            save.Click += delegate(object sender, EventArgs e)
            {
                Save();
            };
            RoundedButton cancel = new RoundedButton { Text = "取消", Width = 90, Height = 30 };
            AppTheme.StyleButton(cancel, false);
            cancel.Click += delegate(object sender, EventArgs e)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            buttons.Controls.Add(save);
            buttons.Controls.Add(cancel);
            root.Controls.Add(buttons, 0, 5);
            root.SetColumnSpan(buttons, 2);
        }

        /// <summary>
        /// Adds a label and a two-decimal box on the given row. Increment stays at the
        /// NumericUpDown default of 1.
        /// </summary>
        private NumericUpDown AddDecimal(TableLayoutPanel root, string label, decimal value, decimal min, decimal max, int decimals, int row)
        {
            root.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted }, 0, row);
            // Minimum and Maximum precede Value in the initializer, so a DailyCap of 250000 is
            // clamped against 1000000 rather than the default maximum of 100.
            NumericUpDown box = new NumericUpDown { Dock = DockStyle.Fill, DecimalPlaces = decimals, Minimum = min, Maximum = max, Value = Math.Min(max, Math.Max(min, value)), BackColor = AppTheme.Panel, ForeColor = AppTheme.Text };
            root.Controls.Add(box, 1, row);
            return box;
        }

        /// <summary>
        /// Copies all five control values onto the session at once, already limited by the control
        /// ranges, then closes with OK.
        /// </summary>
        private void Save()
        {
            session.TargetRoi = roiBox.Value;
            session.TargetCpa = cpaBox.Value;
            session.DailyCap = dailyCapBox.Value;
            session.NoConversionSpend = noConvBox.Value;
            session.IncreasePercent = increaseBox.Value;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
