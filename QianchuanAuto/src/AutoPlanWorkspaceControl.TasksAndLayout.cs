/*
 * Reads values pushed from the web surface and applies them to form controls, and keeps the daily
 * budget at or above a floor that depends on the delivery mode. It also maintains the in-memory
 * `tasks` list and its saved JSON file: pauses confirmed by a verified inventory are reconciled
 * into task history, a failed save rolls the list back, and tasks can be removed for an account
 * both in memory and on disk. Manual refreshes are deduplicated or queued while publishing,
 * product refresh or plan-status refresh flags are set. It builds the four-row page (header,
 * statistics, main area, task queue) inside a scrolling host and releases thumbnails, fonts and
 * cancellation sources on dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        /// <summary>
        /// Tries invariant culture first so "12.5" parses the same on any locale, then falls back
        /// to the current culture. A null control or unparsable text leaves the value untouched.
        /// Otherwise the number is clamped into the control's range, so with Maximum 100 the text
        /// "250" sets 100.
        /// </summary>
        private static void SetWebNumericValue(NumericUpDown control, string value)
        {
            if (control == null) return;
            decimal parsed;
            if (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed)
                && !decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
            {
                return;
            }
            // NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so
            // the clamp must come before the assignment.
            control.Value = Math.Max(control.Minimum, Math.Min(control.Maximum, parsed));
        }

        /// <summary>
        /// The mode is normalized before the ordinal comparisons, so only the normalized text is
        /// matched. One mode gets 30, two others get 300, and any other text, including empty,
        /// falls through to 1.
        /// </summary>
        private static decimal MinimumDailyBudgetForMode(string mode)
        {
            mode = NormalizeAutoPlanDeliveryMode(mode);
            if (string.Equals(mode, "放量投放", StringComparison.Ordinal)) return 30m;
            if (string.Equals(mode, "全域投放", StringComparison.Ordinal)
                || string.Equals(mode, "乘方投放", StringComparison.Ordinal)) return 300m;
            return 1m;
        }

        private static decimal DailyBudgetAfterDeliveryModeSelection(string mode, decimal currentBudget)
        {
            // Selecting a delivery mode is an explicit choice, so its minimum is applied even when the current
            // budget is larger.
            return MinimumDailyBudgetForMode(mode);
        }

        /// <summary>
        /// Moves the budget box floor to the selected mode's minimum and then resets the value to
        /// that minimum. For example, switching to a 300 mode while the box holds 500 sets Minimum
        /// to 300 and Value to 300. A null mode box is treated as empty text, giving a minimum of
        /// 1.
        /// </summary>
        private void ApplyDailyBudgetForSelectedMode()
        {
            if (dailyBudgetBox == null) return;
            string mode = deliveryModeBox == null ? string.Empty : deliveryModeBox.Text;
            decimal minimum = MinimumDailyBudgetForMode(mode);
            // Minimum is set before the value is chosen, so the clamp on the next lines already
            // uses the new floor; NumericUpDown also raises Value itself when the new Minimum
            // exceeds it.
            dailyBudgetBox.Minimum = minimum;
            decimal selected = DailyBudgetAfterDeliveryModeSelection(mode, dailyBudgetBox.Value);
            // Clamping against the box's current range keeps the following assignment from
            // throwing.
            selected = Math.Max(dailyBudgetBox.Minimum, Math.Min(dailyBudgetBox.Maximum, selected));
            if (dailyBudgetBox.Value != selected) dailyBudgetBox.Value = selected;
        }

        /// <summary>
        /// Returns an empty string for a null payload, a missing key or a null value. Otherwise it
        /// converts with invariant culture, so a number such as 1.5 comes back as "1.5" and not in
        /// a locale format.
        /// </summary>
        private static string WebPayloadText(Dictionary<string, object> payload, string key)
        {
            object value;
            if (payload == null || !payload.TryGetValue(key, out value) || value == null) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts a real bool, or text that bool.TryParse understands ("true" or "False" in any
        /// case). Anything else, including a number such as 1, gives false.
        /// </summary>
        private static bool WebPayloadBool(Dictionary<string, object> payload, string key)
        {
            object value;
            if (payload == null || !payload.TryGetValue(key, out value) || value == null) return false;
            if (value is bool) return (bool)value;
            bool parsed;
            if (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed)) return parsed;
            return false;
        }

        /// <summary>
        /// A string is rejected explicitly because it is itself IEnumerable and would otherwise be
        /// split into characters. Null items are skipped. The result is always a new list, empty
        /// when the key is absent.
        /// </summary>
        private static List<string> WebPayloadStrings(Dictionary<string, object> payload, string key)
        {
            object value;
            var result = new List<string>();
            if (payload == null || !payload.TryGetValue(key, out value) || value == null) return result;
            IEnumerable values = value as IEnumerable;
            if (values == null || value is string) return result;
            foreach (object item in values)
            {
                if (item == null) continue;
                result.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
            }
            return result;
        }

        /// <summary>
        /// The boolean returned by SaveTasks is discarded, so callers cannot tell whether the write
        /// succeeded.
        /// </summary>
        public void PersistTasks()
        {
            SaveTasks();
        }

        /// <summary>
        /// Returns true when the caller must not start the refresh now. A product refresh already
        /// running, or a status refresh running for this same account, drops the request as a
        /// duplicate without queuing it. If any publish or refresh is busy otherwise, the command
        /// is queued under the current account identity and a notice is shown. It returns false
        /// only when all three flags are clear.
        /// </summary>
        private bool QueueManualRefreshIfBusy(string command)
        {
            // A status refresh is treated as a duplicate only when `executingStatusShop` equals
            // the current account's identity. A status refresh running for a different shop leads
            // to queuing instead.
            if ((command == "refreshProducts" && refreshing)
                || (command == "refreshPlanStatuses" && planStatusRefreshing
                    && executingStatusShop == AccountIdentity(CurrentAccount())))
            {
                return true;
            }
            if (!publishing && !refreshing && !planStatusRefreshing) return false;
            manualRefreshQueue.Enqueue(AccountIdentity(CurrentAccount()), command);
            // The wording depends on whether publishing is one of the operations being waited on.
            taskActionStatusLabel.Text = publishing
                ? "刷新已排队，当前创建及暂停操作结束后会重新获取平台最新数据。"
                : "刷新已排队，当前同步完成后会重新获取平台最新数据。";
            taskActionStatusLabel.ForeColor = AutoPlanInfoBlue;
            if (webSurface != null) webSurface.NotifyStateChanged();
            return true;
        }

        /// <summary>
        /// Ignores null or unverified inventories. The task list is serialized to JSON before any
        /// change, so that if saving fails the in-memory list can be put back to what was last
        /// persisted.
        /// </summary>
        internal void ReconcileConfirmedPauses(string shopId, string advertiserId, string sessionSlot, AutoPlanPacketInventory inventory)
        {
            if (inventory == null || !inventory.Verified) return;
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            // The snapshot must be taken before the first Reconcile call mutates any record.
            string before = serializer.Serialize(tasks);
            bool changed = false;
            foreach (AutoPlanTaskRecord task in tasks.Where(item => item != null))
            {
                // Each task is reconciled against the whole list. `changed` only accumulates, so
                // every task is still visited after the first change.
                if (AutoPlanHistoryCorrection.Reconcile(task, tasks, inventory, shopId, advertiserId, sessionSlot)) changed = true;
            }
            // Correct is placed on the left of the `||` so it runs even when reconciliation
            // already changed something.
            changed = AutoPlanHistoryCorrection.Correct(tasks) || changed;
            if (!changed) return;
            // On a failed save the list is refilled with new instances deserialized from the
            // snapshot, not with the original record objects.
            if (!SaveTasks())
            {
                tasks.Clear();
                tasks.AddRange(serializer.Deserialize<List<AutoPlanTaskRecord>>(before));
                return;
            }
            foreach (AutoPlanTaskRecord task in tasks)
            {
                // Every identity of every task is written into the status map. When two tasks
                // share an identity, the later task in the list wins.
                foreach (string identity in TaskIdentities(task)) publishStatusByIdentity[identity] = task.CreationStatus;
            }
            RefreshTaskQueue();
            if (webSurface != null) webSurface.NotifyStateChanged();
            // The batch summary is redrawn only when nothing is publishing, a completed batch
            // exists, and the label still shows that summary, recognized by its text prefix. This
            // keeps newer status messages from being overwritten.
            if (!publishing && lastCompletedPublishBatch != null && taskActionStatusLabel != null
                && taskActionStatusLabel.Text.StartsWith("本批发布完成：", StringComparison.Ordinal))
            {
                UpdateCompletedPublishSummary(lastCompletedPublishBatch);
            }
        }

        /// <summary>
        /// Removes tasks that match any of the three identifiers, drops the catalog snapshot stored
        /// under shopKey, then saves and redraws the queue; the save result is not checked.
        /// </summary>
        internal void RemoveAccountData(string platformShopId, string shopKey, string sessionSlot)
        {
            tasks.RemoveAll(task => AutoPlanTaskMatchesAccount(task, platformShopId, shopKey, sessionSlot));
            if (!string.IsNullOrWhiteSpace(shopKey)) catalogSnapshots.Remove(shopKey);
            SaveTasks();
            RefreshTaskQueue();
        }

        /// <summary>
        /// Works directly on the saved tasks file. It returns true when the file does not exist and
        /// false on any exception. The new content is written to a uniquely named temporary file
        /// and then swapped in, so an error during the write leaves the existing file as it was. A
        /// null dataRoot resolves the file name against the current directory.
        /// </summary>
        internal static bool RemovePersistedAccountTasks(string dataRoot, string platformShopId, string shopKey, string sessionSlot)
        {
            string path = Path.Combine(dataRoot ?? string.Empty, "qianchuan_auto_plan_tasks_v1.json");
            try
            {
                if (!File.Exists(path)) return true;
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                // A null document or a null Tasks list is replaced with an empty one, so the
                // rewritten file is always a valid document.
                var document = serializer.Deserialize<AutoPlanTaskDocument>(File.ReadAllText(path, Encoding.UTF8)) ?? new AutoPlanTaskDocument();
                if (document.Tasks == null) document.Tasks = new List<AutoPlanTaskRecord>();
                document.Tasks.RemoveAll(task => AutoPlanTaskMatchesAccount(task, platformShopId, shopKey, sessionSlot));
                string temporary = path + ".tmp." + Guid.NewGuid().ToString("N");
                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                File.WriteAllText(temporary, serializer.Serialize(document), new UTF8Encoding(false));
                // File.Replace needs an existing destination and is called with no backup file;
                // Move covers the case where the file is absent at this point.
                if (File.Exists(path)) File.Replace(temporary, path, null, true);
                else File.Move(temporary, path);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A task matches when any one non-blank identifier equals the task's corresponding field
        /// after trimming, ignoring case. For example, a shopKey of " ABC " matches a task whose
        /// ShopKey is "abc". Blank identifiers never match, so passing all three blank matches
        /// nothing.
        /// </summary>
        private static bool AutoPlanTaskMatchesAccount(AutoPlanTaskRecord task, string platformShopId, string shopKey, string sessionSlot)
        {
            if (task == null) return false;
            platformShopId = (platformShopId ?? string.Empty).Trim();
            shopKey = (shopKey ?? string.Empty).Trim();
            sessionSlot = (sessionSlot ?? string.Empty).Trim();
            return (!string.IsNullOrWhiteSpace(platformShopId) && string.Equals((task.PlatformShopId ?? string.Empty).Trim(), platformShopId, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(shopKey) && string.Equals((task.ShopKey ?? string.Empty).Trim(), shopKey, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(sessionSlot) && string.Equals((task.SessionSlot ?? string.Empty).Trim(), sessionSlot, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each cancellation source is read into a local and its field cleared before Cancel runs.
        /// The publish source is also disposed. Thumbnail images are disposed before the dictionary
        /// and both tracking sets are cleared, followed by the placeholder image and the grid
        /// fonts.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                remoteProductThumbnails.Dispose();
                var publish = publishCancellation;
                publishCancellation = null;
                if (publish != null)
                {
                    publish.Cancel();
                    publish.Dispose();
                }
                var load = productLoadCancellation;
                productLoadCancellation = null;
                // The synchronization generation is incremented and the queued flag cleared in the
                // same step as canceling the product load.
                accountSynchronizationGeneration++;
                accountSynchronizationQueued = false;
                if (load != null) load.Cancel();
                foreach (Image image in thumbnails.Values) if (image != null) image.Dispose();
                thumbnails.Clear();
                thumbnailLoadsInFlight.Clear();
                thumbnailLoadAttempted.Clear();
                if (thumbnailPlaceholder != null) thumbnailPlaceholder.Dispose();
                if (productGridNameFont != null) productGridNameFont.Dispose();
                if (productGridIdFont != null) productGridIdFont.Dispose();
                if (productGridStatusFont != null) productGridStatusFont.Dispose();
                if (thumbnailPlaceholderFont != null) thumbnailPlaceholderFont.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The page is a fixed-size table placed at the origin rather than docked, so the
        /// AutoScroll host scrolls whenever the page is larger than the view. Its height of 1576 is
        /// the four row heights 157 + 214 + 1038 + 137 = 1546 plus the 30-pixel bottom padding. The
        /// last three row styles are kept in fields so other code can change their heights later.
        /// </summary>
        private void BuildUi()
        {
            scrollHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = AutoPlanCanvas, Padding = Padding.Empty };
            Controls.Add(scrollHost);
            page = new MainBufferedTableLayoutPanel
            {
                Location = Point.Empty,
                Width = 2135,
                Height = 1576,
                ColumnCount = 1, RowCount = 4, BackColor = AutoPlanCanvas,
                Padding = new Padding(26, 0, 59, 30),
                Margin = Padding.Empty
            };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 157f));
            pageStatisticsRowStyle = new RowStyle(SizeType.Absolute, 214f);
            page.RowStyles.Add(pageStatisticsRowStyle);
            pageMainAreaRowStyle = new RowStyle(SizeType.Absolute, 1038f);
            page.RowStyles.Add(pageMainAreaRowStyle);
            pageTaskQueueRowStyle = new RowStyle(SizeType.Absolute, 137f);
            page.RowStyles.Add(pageTaskQueueRowStyle);
            page.Controls.Add(BuildHeader(), 0, 0);
            page.Controls.Add(BuildStatistics(), 0, 1);
            page.Controls.Add(BuildMainArea(), 0, 2);
            page.Controls.Add(BuildTaskQueue(), 0, 3);
            scrollHost.Controls.Add(page);
            // Width is recalculated on every host resize and once immediately so the first layout
            // already matches the host.
            scrollHost.Resize += delegate { ApplyResponsivePageWidth(); };
            ApplyResponsivePageWidth();
        }

        /// <summary>
        /// Title and subtitle use absolute bounds, and the two action buttons are anchored
        /// top-right. The Resize handler places them from the right edge: a 2050-pixel-wide header
        /// puts the login check at x 1550 and the back button at x 1804, matching their initial
        /// bounds. That leaves a 22-pixel gap between the buttons and 8 pixels to the edge.
        /// Math.Max(0, …) stops them going negative on narrow widths.
        /// </summary>
        private Control BuildHeader()
        {
            headerLayout = new MainBufferedPanel { Dock = DockStyle.Fill, BackColor = AutoPlanCanvas, Margin = Padding.Empty };
            var title = new Label
            {
                Text = "自动创建千川计划",
                Bounds = new Rectangle(12, 24, 1040, 59),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = AppTheme.WeightedFont(19.4f, 600),
                ForeColor = AutoPlanStrongText,
                BackColor = Color.Transparent,
                AutoEllipsis = false
            };
            var subtitle = new Label
            {
                Text = "复用全软件共享商品库，批量为符合条件的商品生成计划任务",
                Bounds = new Rectangle(17, 89, 1180, 40),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = AppTheme.Font(10.8f, FontStyle.Regular),
                ForeColor = AutoPlanBodyText,
                BackColor = Color.Transparent,
                AutoEllipsis = true
            };
            headerLayout.Controls.Add(title);
            headerLayout.Controls.Add(subtitle);
            loginStateLabel = new Label
            {
                Text = "千川登录待验证",
                Bounds = new Rectangle(1200, 30, 300, 63),
                TextAlign = ContentAlignment.MiddleRight,
                Font = AppTheme.Font(8.2f, FontStyle.Regular),
                ForeColor = Color.FromArgb(225, 113, 15),
                AutoEllipsis = true,
                Visible = false
            };
            var checkLogin = CreateButton("检查千川登录", false);
            checkLogin.Dock = DockStyle.None;
            checkLogin.Bounds = new Rectangle(1550, 30, 232, 63);
            checkLogin.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            checkLogin.Margin = Padding.Empty;
            StyleHeaderActionButton(checkLogin, "✓");
            // Re-reads the current account, refreshes the login display and product decisions,
            // then reports the result in green when login is ready and in orange otherwise,
            // including when there is no current account.
            checkLogin.Click += delegate
            {
                AutoPlanAccountContext current = CurrentAccount();
                RefreshLoginState(current);
                RefreshAccountPresentation(current);
                UpdateProductDecisionsAndPreview();
                taskActionStatusLabel.Text = current != null && current.QianchuanLoginReady
                    ? "已确认当前千川账户登录状态正常。"
                    : "登录状态尚未就绪，请返回投放管理完成登录、绑定或同步。";
                taskActionStatusLabel.ForeColor = current != null && current.QianchuanLoginReady
                    ? AppTheme.Success : Color.FromArgb(225, 113, 15);
            };
            var back = CreateButton("返回投放管理", false);
            back.Dock = DockStyle.None;
            back.Bounds = new Rectangle(1804, 30, 238, 63);
            back.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            back.Margin = Padding.Empty;
            StyleHeaderActionButton(back, "←");
            back.Click += delegate
            {
                // Does nothing when no return callback was supplied.
                if (returnToAccount != null) returnToAccount();
            };
            headerLayout.Controls.Add(checkLogin);
            headerLayout.Controls.Add(back);
            headerLayout.Resize += delegate
            {
                checkLogin.Bounds = new Rectangle(Math.Max(0, headerLayout.ClientSize.Width - 500), 30, 232, 63);
                back.Bounds = new Rectangle(Math.Max(0, headerLayout.ClientSize.Width - 246), 30, 238, 63);
            };
            return headerLayout;
        }

        /// <summary>
        /// Three cards sit in columns 0, 2 and 4, sized 40/30/30 percent. Columns 1 and 3 are fixed
        /// 28-pixel gutters left empty. `statisticCards` is cleared before the cards are added, so
        /// rebuilding does not duplicate entries. Only the store card receives a hint label the
        /// caller keeps a reference to.
        /// </summary>
        private Control BuildStatistics()
        {
            statisticsLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = AutoPlanCanvas, Margin = new Padding(17, 0, 79, 15) };
            statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28f));
            statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28f));
            statisticsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
            currentStoreValue = new Label();
            currentStoreHint = new Label();
            productTotalValue = new Label();
            eligibleValue = new Label();
            skippedValue = new Label();
            Color greenDeep = AutoPlanStrongText;
            Control store = BuildStatisticCard("当前店铺", currentStoreValue, greenDeep, AutoPlanPrimary, "绑定店铺与千川账户", AutoPlanMetricKind.Store, currentStoreHint);
            Control total = BuildStatisticCard("商品总数", productTotalValue, greenDeep, AutoPlanPrimary, "来自共享商品库", AutoPlanMetricKind.Product, null);
            Control eligible = BuildStatisticCard("可创建", eligibleValue, Color.FromArgb(18, 166, 98), Color.FromArgb(0, 171, 91), "尚未创建千川计划", AutoPlanMetricKind.Eligible, null);
            store.Margin = Padding.Empty;
            total.Margin = Padding.Empty;
            eligible.Margin = Padding.Empty;
            statisticCards.Clear();
            statisticCards.Add(store);
            statisticCards.Add(total);
            statisticCards.Add(eligible);
            statisticsLayout.Controls.Add(store, 0, 0);
            statisticsLayout.Controls.Add(total, 2, 0);
            statisticsLayout.Controls.Add(eligible, 4, 0);
            return statisticsLayout;
        }

        /// <summary>
        /// Builds a card with a fixed 124-pixel icon column and a text column split into a 40-pixel
        /// title row, a value row that fills the rest, and a 38-pixel hint row. The value label
        /// shows "—" until it is updated. The store value uses a smaller font, 16.8 against 19.
        /// </summary>
        private Control BuildStatisticCard(string title, Label valueLabel, Color valueColor, Color iconColor, string hint, AutoPlanMetricKind iconKind, Label dynamicHint)
        {
            var card = NewCard();
            card.Margin = Padding.Empty;
            card.Radius = 16;
            card.BorderWidth = 1f;
            card.BorderColor = AutoPlanPanelLine;
            card.BackColor = Color.FromArgb(255, 255, 255);
            card.Shadow = false;
            var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(20, 20, 20, 20), BackColor = Color.Transparent };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 124f));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            content.Controls.Add(new AutoPlanMetricIcon { Dock = DockStyle.Fill, Kind = iconKind, CircleColor = iconColor, Margin = new Padding(0, 12, 10, 63) }, 0, 0);
            var text = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent, Margin = Padding.Empty };
            text.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            text.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            text.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            text.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = AppTheme.WeightedFont(9.6f, 500), ForeColor = AutoPlanStrongText }, 0, 0);
            valueLabel.Text = "—";
            valueLabel.Dock = DockStyle.Fill;
            valueLabel.TextAlign = ContentAlignment.MiddleLeft;
            valueLabel.Font = AppTheme.WeightedFont(iconKind == AutoPlanMetricKind.Store ? 16.8f : 19f, 700);
            valueLabel.ForeColor = valueColor;
            valueLabel.AutoEllipsis = true;
            text.Controls.Add(valueLabel, 0, 1);
            // When a dynamic hint label is passed, that same label is styled and placed, so the
            // caller's reference can update the hint text later; otherwise a new label is created.
            Label descriptor = dynamicHint ?? new Label();
            descriptor.Text = hint;
            descriptor.Dock = DockStyle.Fill;
            descriptor.TextAlign = ContentAlignment.MiddleLeft;
            descriptor.Font = AppTheme.Font(8.5f, FontStyle.Regular);
            descriptor.ForeColor = AutoPlanMutedText;
            descriptor.AutoEllipsis = true;
            text.Controls.Add(descriptor, 0, 2);
            content.Controls.Add(text, 1, 0);
            card.Controls.Add(content);
            return card;
        }

        /// <summary>
        /// The product catalog takes a fixed 1369-pixel column, a 13-pixel gutter follows, and the
        /// rules and preview card fills the remaining width. The second row is 0 percent, so it
        /// takes no height.
        /// </summary>
        private Control BuildMainArea()
        {
            mainAreaLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, BackColor = AutoPlanCanvas, Margin = Padding.Empty };
            mainAreaLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1369f));
            mainAreaLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 13f));
            mainAreaLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            mainAreaLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            mainAreaLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 0f));
            productCatalogCard = BuildProductCatalog();
            rulesPreviewCard = BuildRulesAndPreview();
            productCatalogCard.Margin = new Padding(0, 0, 0, 14);
            rulesPreviewCard.Margin = new Padding(0, 0, 0, 11);
            mainAreaLayout.Controls.Add(productCatalogCard, 0, 0);
            mainAreaLayout.Controls.Add(rulesPreviewCard, 2, 0);
            return mainAreaLayout;
        }
    }
}
