/*
 * Builds the rounded-card input widgets and the batch-recovery state used by the auto-plan
 * workspace. The combo and number surfaces do not place the wrapped ComboBox or NumericUpDown
 * inside the card. They show a borderless TextBox or Label that mirrors it, and event handlers
 * keep the wrapped control as the holder of the value. The delivery-mode buttons work the same
 * way: they write to deliveryModeBox and restyle themselves from its selection events. Each host
 * disposes the control it stands in for when the host itself is disposed. The recovery part finds
 * the latest unfinished batch for the current advertiser, hashes it into a stamp and builds the
 * guidance text and flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        /// <summary>
        /// The card shows either an editable TextBox (free-text DropDown combos) or a clickable
        /// Label (DropDownList combos), plus a chevron. The combo is never added to the card, so
        /// its text and selection are read and written only through the handlers below.
        /// </summary>
        private static Control BuildComboSurface(ComboBox combo, Padding margin)
        {
            CardPanel host = NewCard();
            host.Radius = 7;
            host.Shadow = false;
            host.BorderColor = AutoPlanInputLine;
            host.BorderWidth = 1F;
            host.Padding = Padding.Empty;
            host.Margin = margin;
            host.Cursor = Cursors.Hand;
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(12, 0, 4, 0), Margin = Padding.Empty, BackColor = Color.Transparent };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34F));
            TextBox editor = null;
            Label valueLabel = null;
            Control primary;
            // One flag is shared by both sync directions. While it is set, the combo-to-surface
            // and surface-to-combo handlers ignore the events they raise on each other, which
            // stops the two from feeding back into each other.
            bool synchronizing = false;
            if (combo.DropDownStyle == ComboBoxStyle.DropDown)
            {
                editor = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = AppTheme.Panel, ForeColor = AutoPlanBodyText, Font = combo.Font, Margin = new Padding(0, 11, 0, 7), Text = combo.Text };
                // Typing pushes the editor text into the combo. The flag stops the combo's
                // TextChanged from running syncText and writing the same text back into the editor
                // mid-edit.
                editor.TextChanged += delegate
                {
                    if (synchronizing) return;
                    synchronizing = true;
                    combo.Text = editor.Text;
                    synchronizing = false;
                };
                primary = editor;
            }
            else
            {
                valueLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent, ForeColor = AutoPlanBodyText, Font = combo.Font, Margin = Padding.Empty, AutoEllipsis = true, Cursor = Cursors.Hand, Text = combo.Text };
                primary = valueLabel;
            }
            AutoPlanChevronIcon arrow = new AutoPlanChevronIcon { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Color.Transparent, GlyphColor = AutoPlanMutedText, Cursor = Cursors.Hand, TabStop = false };
            // Copies the combo text to whichever surface exists. The editor is only reassigned
            // when its text differs by ordinal comparison, so an already matching editor is left
            // untouched.
            Action syncText = delegate
            {
                if (synchronizing) return;
                synchronizing = true;
                if (valueLabel != null) valueLabel.Text = combo.Text;
                if (editor != null && !string.Equals(editor.Text, combo.Text, StringComparison.Ordinal)) editor.Text = combo.Text;
                synchronizing = false;
            };
            // Does nothing while the combo is disabled. Each item becomes an option whose display
            // text is its current-culture string, and the combo's current text is passed as the
            // value to mark.
            EventHandler openOptions = delegate
            {
                if (!combo.Enabled) return;
                List<AutoPlanDropDownOption> options = combo.Items.Cast<object>().Select(delegate (object raw)
                {
                    return new AutoPlanDropDownOption(raw, Convert.ToString(raw, CultureInfo.CurrentCulture));
                }).ToList();
                ShowAutoPlanDropDown(host, options, combo.Text, combo.Font, delegate (AutoPlanDropDownOption option)
                {
                    combo.SelectedItem = option.Value;
                    // Called directly, so the surface refreshes even when picking the already
                    // selected item raises no selection event.
                    syncText();
                });
            };
            // The editor is not wired to open the list, so in free-text mode a click in the text
            // area edits the text. The arrow and the card still open the options.
            arrow.Click += openOptions;
            host.Click += openOptions;
            if (valueLabel != null) valueLabel.Click += openOptions;
            combo.SelectedIndexChanged += delegate { syncText(); };
            combo.TextChanged += delegate { syncText(); };
            // Only the card and the chevron follow the combo's enabled state. The editor or label
            // is not changed here.
            combo.EnabledChanged += delegate
            {
                host.Enabled = combo.Enabled;
                arrow.Enabled = combo.Enabled;
            };
            layout.Controls.Add(primary, 0, 0);
            layout.Controls.Add(arrow, 1, 0);
            host.Controls.Add(layout);
            // The card owns the combo's lifetime because the combo is not among its children.
            host.Disposed += delegate { if (!combo.IsDisposed) combo.Dispose(); };
            syncText();
            return host;
        }

        /// <summary>
        /// Controls other than NumericUpDown are simply docked into the card. A NumericUpDown is
        /// replaced on screen by a TextBox that formats and parses its value.
        /// </summary>
        private static Control BuildInputSurface(Control input, Padding margin)
        {
            CardPanel host = NewCard();
            host.Radius = 7;
            host.Shadow = false;
            host.BorderColor = AutoPlanInputLine;
            host.BorderWidth = 1F;
            host.Padding = new Padding(12, 5, 8, 5);
            host.Margin = margin;
            NumericUpDown number = input as NumericUpDown;
            if (number == null)
            {
                input.Dock = DockStyle.Fill;
                input.Margin = Padding.Empty;
                host.Controls.Add(input);
                return host;
            }
            TextBox editor = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = AppTheme.Panel, ForeColor = AutoPlanBodyText, Font = number.Font, Margin = new Padding(0, 6, 0, 4), TextAlign = HorizontalAlignment.Left };
            Action syncText = delegate
            {
                // The format comes from DecimalPlaces, using invariant culture and no thousands
                // separator. For example, Value 1234.5 with 2 places gives "1234.50", and with 0
                // places the "0" format rounds it to "1235". A Tag of "currency" prefixes the
                // result, giving "¥1234.50".
                string value = number.Value.ToString(number.DecimalPlaces > 0 ? "F" + number.DecimalPlaces.ToString(CultureInfo.InvariantCulture) : "0", CultureInfo.InvariantCulture);
                editor.Text = string.Equals(Convert.ToString(number.Tag), "currency", StringComparison.Ordinal) ? "¥" + value : value;
            };
            Action commit = delegate
            {
                // Strips the currency sign and commas, then tries invariant parsing before
                // current-culture parsing. For example, "¥1,234.5" becomes "1234.5" and parses to
                // 1234.5. Unparsable text simply restores the display from the unchanged value.
                string raw = (editor.Text ?? string.Empty).Trim().Replace("¥", string.Empty).Replace(",", string.Empty);
                decimal parsed;
                if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) && !decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
                {
                    syncText();
                    return;
                }
                // The value is clamped first because the NumericUpDown.Value setter throws outside
                // Minimum to Maximum. With Maximum 1000, an input of 1234.5 stores 1000.
                number.Value = Math.Max(number.Minimum, Math.Min(number.Maximum, parsed));
                // Needed when the clamped value equals the old one: ValueChanged does not fire
                // then, and the editor would otherwise keep the typed text.
                syncText();
            };
            editor.Enter += delegate { editor.SelectAll(); };
            editor.Leave += delegate { commit(); };
            // Return commits without leaving the field. Suppressing the key press keeps it from
            // reaching the TextBox.
            editor.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                commit();
                e.Handled = true;
                e.SuppressKeyPress = true;
            };
            number.ValueChanged += delegate { syncText(); };
            host.Click += delegate { editor.Focus(); };
            host.Controls.Add(editor);
            host.Disposed += delegate { if (!number.IsDisposed) number.Dispose(); };
            syncText();
            return host;
        }

        /// <summary>
        /// The three buttons only set deliveryModeBox.SelectedItem. Their highlight is recomputed
        /// from the box's text on each selection change, so the box stays the single holder of the
        /// chosen mode. If its text matches none of the three labels, no button is highlighted.
        /// </summary>
        private Control BuildDeliveryModeSelector()
        {
            TableLayoutPanel host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 5, 0, 5), BackColor = Color.Transparent };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334F));
            RoundedButton full = CreateButton("全域投放", false);
            RoundedButton volume = CreateButton("放量投放", false);
            RoundedButton multiply = CreateButton("乘方投放", false);
            full.Margin = Padding.Empty;
            volume.Margin = Padding.Empty;
            multiply.Margin = Padding.Empty;
            full.Radius = 7;
            volume.Radius = 7;
            multiply.Radius = 7;
            Action refreshStyles = delegate
            {
                StyleDeliveryModeButton(full, string.Equals(deliveryModeBox.Text, "全域投放", StringComparison.Ordinal));
                StyleDeliveryModeButton(volume, string.Equals(deliveryModeBox.Text, "放量投放", StringComparison.Ordinal));
                StyleDeliveryModeButton(multiply, string.Equals(deliveryModeBox.Text, "乘方投放", StringComparison.Ordinal));
            };
            full.Click += delegate { deliveryModeBox.SelectedItem = "全域投放"; };
            volume.Click += delegate { deliveryModeBox.SelectedItem = "放量投放"; };
            multiply.Click += delegate { deliveryModeBox.SelectedItem = "乘方投放"; };
            deliveryModeBox.SelectedIndexChanged += delegate { refreshStyles(); };
            host.Controls.Add(full, 0, 0);
            host.Controls.Add(volume, 1, 0);
            host.Controls.Add(multiply, 2, 0);
            // deliveryModeBox is not a child of this host, so the host disposes it explicitly.
            host.Disposed += delegate { if (!deliveryModeBox.IsDisposed) deliveryModeBox.Dispose(); };
            refreshStyles();
            return host;
        }

        /// <summary>
        /// Selected buttons get the filled primary look and unselected ones the outlined panel
        /// look. The font is reset each time, overriding the one set by CreateButton.
        /// </summary>
        private static void StyleDeliveryModeButton(RoundedButton button, bool selected)
        {
            button.BackColor = selected ? AutoPlanPrimary : AppTheme.Panel;
            button.ForeColor = selected ? Color.White : AutoPlanBodyText;
            button.BorderColor = selected ? AutoPlanPrimary : AutoPlanInputLine;
            button.HoverBackColor = selected ? Color.FromArgb(0, 72, 222) : Color.FromArgb(247, 250, 255);
            button.DownBackColor = selected ? Color.FromArgb(0, 64, 198) : Color.FromArgb(238, 244, 255);
            button.Font = AppTheme.WeightedFont(9.4F, 700);
            button.Invalidate();
        }

        /// <summary>
        /// Tolerates null so callers can pass buttons that may not have been created yet.
        /// </summary>
        private static void StyleAutoPlanPrimaryButton(RoundedButton button)
        {
            if (button == null) return;
            button.BackColor = AutoPlanPrimary;
            button.ForeColor = Color.White;
            button.BorderColor = AutoPlanPrimary;
            button.HoverBackColor = Color.FromArgb(0, 72, 222);
            button.DownBackColor = Color.FromArgb(0, 64, 198);
            button.Font = AppTheme.WeightedFont(11.2F, 600);
            button.Radius = 8;
        }

        /// <summary>
        /// Starts with the value text "0"; the height is fixed at 45 and the width is given by the
        /// caller.
        /// </summary>
        private static AutoPlanQueueMetricLabel CreateQueueMetricLabel(string caption, Color valueColor, int width, bool showSeparator)
        {
            return new AutoPlanQueueMetricLabel
            {
                Caption = caption,
                ValueText = "0",
                ValueColor = valueColor,
                ShowSeparator = showSeparator,
                Width = width,
                Height = 45,
                Margin = Padding.Empty,
                Font = AppTheme.WeightedFont(9.4F, 500),
                ForeColor = AutoPlanBodyText
            };
        }

        /// <summary>
        /// The placeholder is stored as the box's own text, and searchPlaceholderActive tells it
        /// apart from real input. Activating fills the box only when it is blank or already shows
        /// the placeholder. Deactivating clears the box only if the placeholder is showing, so user
        /// text is never wiped.
        /// </summary>
        private void SetSearchPlaceholder(bool active)
        {
            if (searchBox == null) return;
            if (active)
            {
                if (!string.IsNullOrWhiteSpace(searchBox.Text) && !searchPlaceholderActive) return;
                searchPlaceholderActive = true;
                searchBox.Text = SearchPlaceholder;
                searchBox.ForeColor = AutoPlanMutedText;
                // Puts the caret at the start so the muted placeholder is not shown as selected.
                searchBox.Select(0, 0);
            }
            else if (searchPlaceholderActive)
            {
                searchPlaceholderActive = false;
                searchBox.Text = string.Empty;
                searchBox.ForeColor = AutoPlanBodyText;
            }
        }

        private static RoundedButton CreateScopeButton(string text, bool selected)
        {
            RoundedButton button = new RoundedButton { Text = text, Radius = 6, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            ApplyScopeButtonStyle(button, selected);
            return button;
        }

        /// <summary>
        /// Selection changes only the text and border colours, hover colour and font weight. The
        /// background stays the panel colour in both states.
        /// </summary>
        private static void ApplyScopeButtonStyle(RoundedButton button, bool selected)
        {
            if (button == null) return;
            button.BackColor = AppTheme.Panel;
            button.ForeColor = selected ? AutoPlanPrimary : AutoPlanStrongText;
            button.BorderColor = selected ? AutoPlanPrimary : AutoPlanInputLine;
            button.HoverBackColor = selected ? Color.FromArgb(247, 250, 255) : AppTheme.PanelAlt;
            button.DownBackColor = Color.FromArgb(235, 243, 255);
            button.Font = AppTheme.WeightedFont(9.2F, selected ? 700 : 600);
            button.Invalidate();
        }
        /// <summary>
        /// Keeps the catalog store box as a one-item list holding the account's trimmed shop name,
        /// or "未绑定店铺" when there is no account or the name is blank.
        /// </summary>
        private void SetCatalogStore(AutoPlanAccountContext account)
        {
            if (catalogStoreBox == null) return;
            string shopName = account == null || string.IsNullOrWhiteSpace(account.ShopName) ? "未绑定店铺" : account.ShopName.Trim();
            // Returns early when the single item already matches, which avoids clearing the list
            // and re-raising selection for no change.
            if (catalogStoreBox.Items.Count == 1 && string.Equals(Convert.ToString(catalogStoreBox.Items[0]), shopName, StringComparison.Ordinal)) return;
            catalogStoreBox.BeginUpdate();
            try
            {
                catalogStoreBox.Items.Clear();
                catalogStoreBox.Items.Add(shopName);
                catalogStoreBox.SelectedIndex = 0;
            }
            finally { catalogStoreBox.EndUpdate(); }
        }

        /// <summary>
        /// Null becomes empty, and the value is trimmed before measuring. "12345678" gives "5678",
        /// while a value of 4 characters or fewer, such as "abc", is returned whole.
        /// </summary>
        private static string LastFour(string value)
        {
            value = (value ?? string.Empty).Trim();
            return value.Length <= 4 ? value : value.Substring(value.Length - 4);
        }
        private static CardPanel NewCard() { return new CardPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, BorderColor = AutoPlanPanelLine, BorderWidth = 1F, Radius = 16, Shadow = false }; }
        private static RoundedButton CreateButton(string text, bool primary) { RoundedButton b = new RoundedButton { Text = text, Dock = DockStyle.Fill, Radius = 8, Font = AppTheme.Font(9F, FontStyle.Bold) }; AppTheme.StyleButton(b, primary); return b; }
        /// <summary>
        /// Null values give an empty list. The first item is selected only when there is at least
        /// one.
        /// </summary>
        private static ComboBox CreateCombo(IEnumerable<string> values) { ComboBox c = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, IntegralHeight = false, Margin = new Padding(0, 3, 0, 3) }; AppTheme.StyleComboBox(c); c.Items.AddRange((values ?? Enumerable.Empty<string>()).Cast<object>().ToArray()); if (c.Items.Count > 0) c.SelectedIndex = 0; return c; }
        /// <summary>
        /// Initializer order matters here: Minimum and Maximum are set before Value, and Value is
        /// clamped, so the setter never sees an out-of-range number.
        /// </summary>
        private static NumericUpDown CreateNumber(decimal min, decimal max, decimal value, int decimals) { return new NumericUpDown { Dock = DockStyle.Fill, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), DecimalPlaces = decimals, ThousandsSeparator = true, Font = AppTheme.Font(9.2F, FontStyle.Regular), BackColor = AppTheme.Panel, ForeColor = AppTheme.Text, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 3, 0, 3) }; }
        /// <summary>
        /// Puts the caption in column 0 and the control in column 1 of the given row.
        /// </summary>
        private static void AddField(TableLayoutPanel layout, int row, string label, Control control) { layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = AppTheme.WeightedFont(9F, 600), ForeColor = AutoPlanBodyText }, 0, row); layout.Controls.Add(control, 1, row); }
        private static Label SectionTitle(string text) { return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = AppTheme.WeightedFont(12.2F, 700), ForeColor = AutoPlanStrongText }; }
        /// <summary>
        /// A 1-pixel divider row sits above the title, and the title's top padding spaces it away
        /// from the line.
        /// </summary>
        private static Control BuildPreviewSectionTitle()
        {
            TableLayoutPanel host = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            host.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = AutoPlanPanelLine, Margin = Padding.Empty }, 0, 0);
            Label title = SectionTitle("创建预览");
            title.Padding = new Padding(0, 14, 0, 0);
            host.Controls.Add(title, 0, 1);
            return host;
        }

        /// <summary>
        /// Starts at the dash placeholder until a preview value is set.
        /// </summary>
        private static Label NewPreviewValue(Color color, float size)
        {
            return new AutoPlanSuffixLabel
            {
                Text = "—",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppTheme.WeightedFont(size, 700),
                ForeColor = color,
                SuffixColor = AutoPlanMutedText,
                SuffixFont = AppTheme.WeightedFont(8.6F, 500),
                AutoEllipsis = true
            };
        }

        private static void AddPreviewRow(TableLayoutPanel layout, int row, string label, Label value)
        {
            layout.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = AppTheme.WeightedFont(9.4F, 500),
                ForeColor = AutoPlanBodyText,
                AutoEllipsis = true
            }, 0, row);
            layout.Controls.Add(value, 1, row);
        }
        /// <summary>
        /// Defaults to 1 before the box exists. The decimal-to-int cast truncates any fraction.
        /// </summary>
        private int PlansPerProduct { get { return plansPerProductBox == null ? 1 : (int)plansPerProductBox.Value; } }

        /// <summary>
        /// All four conditions must hold: an account exists, its shop identity is trusted, the
        /// Qianchuan login is ready and an advertiser ID is set.
        /// </summary>
        private bool BatchWritesEnabled
        {
            get
            {
                AutoPlanAccountContext account = CurrentAccount();
                return account != null && account.HasTrustedShopIdentity &&
                    account.QianchuanLoginReady && !String.IsNullOrWhiteSpace(account.AdvertiserId);
            }
        }
        /// <summary>
        /// Among the visible tasks for the current advertiser, picks the most recently created one
        /// that has a batch ID and can still be sent or needs review. It then returns every task of
        /// that batch, whatever its state, ordered by BatchSequence. With no account, no advertiser
        /// ID or no such task, it returns an empty list.
        /// </summary>
        private List<AutoPlanTaskRecord> RecoveryBatch()
        {
            AutoPlanAccountContext account = CurrentAccount();
            if (account == null || string.IsNullOrWhiteSpace(account.AdvertiserId)) return new List<AutoPlanTaskRecord>();
            List<AutoPlanTaskRecord> current = VisibleTasksForCurrentAccount().Where(t => t.AdvertiserId == account.AdvertiserId).ToList();
            AutoPlanTaskRecord latest = current.Where(t => !String.IsNullOrWhiteSpace(t.BatchId) &&
                (AutoPlanMultiBatch.CanSend(t) || AutoPlanMultiBatch.NeedsReview(t))).OrderByDescending(t => t.CreatedAt).FirstOrDefault();
            return latest != null ? current.Where(t => t.BatchId == latest.BatchId).OrderBy(t => t.BatchSequence).ToList() : new List<AutoPlanTaskRecord>();
        }
        /// <summary>
        /// SHA-256 over the account identity joined with the JSON of the whole batch, as uppercase
        /// hex without dashes. Any change to a serialized task field or to the account gives a
        /// different stamp. An empty batch yields an empty stamp.
        /// </summary>
        private string RecoveryStamp(IList<AutoPlanTaskRecord> batch)
        {
            if (batch.Count == 0) return String.Empty;
            string text = AccountIdentity(CurrentAccount()) + "|" + new JavaScriptSerializer().Serialize(batch);
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }
        /// <summary>
        /// Builds the dictionary read by the web surface: stamp, message, the remaining and pending
        /// counts, the review flags, and the blocked flags and reason.
        /// </summary>
        private Dictionary<string, object> BuildBatchRecoveryState()
        {
            List<AutoPlanTaskRecord> batch = RecoveryBatch();
            List<AutoPlanTaskRecord> pending = batch.Where(AutoPlanMultiBatch.NeedsReview).ToList();
            int remaining = batch.Count(AutoPlanMultiBatch.CanSend);
            List<string> names = pending.Select(t =>
            {
                string productId = t.ProductId ?? "";
                // Product IDs shorter than 4 characters show "未知". This differs from LastFour,
                // which returns short values whole.
                string tail = productId.Length >= 4 ? productId.Substring(productId.Length - 4) : "未知";
                return "商品尾号 " + tail + " 的计划“" + (t.PlanName ?? "名称缺失") + "”" +
                       (AutoPlanPacketContract.IsStableId(t.AdId) ? "（计划 ID：" + t.AdId + "）" : "（计划 ID 尚未核实）");
            }).Distinct().ToList();
            // When there are pending tasks, the wording branches twice. It depends on whether
            // every pending task allows a manual pause review, and on whether any tasks remain
            // unsent. With no pending tasks the text is empty here.
            string text = pending.Count == 0 ? String.Empty : "上一批有 " + pending.Count + (pending.All(AutoPlanMultiBatch.CanManuallyReviewPause) ? " 个计划没确认是否已暂停。请先到千川后台检查" : " 个计划的创建结果或暂停状态没确认。请先到千川后台检查") + String.Join("、", names) + "，确认已暂停后点【重新核对暂停状态】。" + (pending.All(AutoPlanMultiBatch.CanManuallyReviewPause) ? "软件仍读不到但你已确认暂停时，可勾选确认，再点【我已到千川核实】。" : "计划身份或商品绑定尚未核实，请先重新读取；不能直接重发原任务。") + (remaining > 0 ? "核实成功再【继续剩余 " + remaining + " 个】，或【放弃这一批剩余】停止剩余计划。" : "剩余计划已停止，但尚未核实的计划仍需检查。");
            // With nothing awaiting review but tasks still unsent, the message instead asks the
            // user to continue or abandon the batch before starting a new one.
            if (pending.Count == 0 && remaining > 0) text = "上一批还有 " + remaining + " 个计划没有发送，请点【继续剩余 " + remaining + " 个】或【放弃这一批剩余】，不能叠加新批次。";
            // The message is blanked while publishing or while the publication confirmation is
            // open. The counts and flags are still returned.
            if (publishing || publicationConfirmationOpen) text = String.Empty;
            // canReview requires at least one pending task, since All on an empty list would be
            // true. busy and abandonBusy check the resume and abandon variants of the blocked
            // reason separately.
            return new Dictionary<string, object> { { "stamp", RecoveryStamp(batch) }, { "message", text }, { "remaining", remaining }, { "pending", pending.Count }, { "canReview", pending.Count > 0 && pending.All(AutoPlanMultiBatch.CanManuallyReviewPause) }, { "manualReviewed", batch.Any(AutoPlanMultiBatch.HasManualPauseReview) }, { "busy", BatchRecoveryBlockedReason(false).Length > 0 }, { "abandonBusy", BatchRecoveryBlockedReason(true).Length > 0 }, { "resumeBlockedReason", BatchRecoveryBlockedReason(false) } };
        }
        private string BatchRecoveryBlockedReason(bool abandon)
        {
            AutoPlanAccountContext account = CurrentAccount();
            // Because && binds tighter than ||, product loading counts only when an account
            // exists, and it is OR-ed with refreshing into a single flag.
            return AutoPlanMultiBatch.RecoveryBlockedReason(publishing, publicationConfirmationOpen, refreshing || account != null && account.ProductReadLoading, planStatusRefreshing, abandon);
        }
        /// <summary>
        /// Returns false with no side effects when nothing blocks. Otherwise it shows the reason in
        /// the task status label, notifies the web surface and returns true, so callers can stop
        /// there.
        /// </summary>
        private bool ReportBatchRecoveryBlocked(bool abandon)
        {
            string reason = BatchRecoveryBlockedReason(abandon);
            if (reason.Length == 0) return false;
            taskActionStatusLabel.Text = reason;
            if (webSurface != null) webSurface.NotifyStateChanged();
            return true;
        }
    }
}
