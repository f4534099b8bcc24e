/*
 * Shows a window that lists background batch summaries taken from the coordinator and lets the
 * user pause, resume, cancel or retry failed items of the selected batch. An 800 ms UI-thread
 * timer calls RefreshRows, which rebuilds the bound list and restores the current row by BatchId.
 * Each button passes a coordinator method to WithSelectedAsync, which runs it on the thread pool
 * with the current row's BatchId and then refreshes the list. The form only reads summaries and
 * forwards commands; batch state stays in the coordinator.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed class OneCutBackgroundTaskCenterForm : Form
    {
        /// <summary>
        /// Supplies the summaries and handles the batch commands. It is not null-checked here; if
        /// it is null, RefreshRows returns at once and the grid stays empty.
        /// </summary>
        private readonly OneCutBackgroundCoordinator coordinator;
        /// <summary>
        /// Grid data source. RefreshRows clears and refills it on every refresh, so rows never keep
        /// edits or identity between ticks.
        /// </summary>
        private readonly BindingList<OneCutBackgroundBatchSummary> rows = new BindingList<OneCutBackgroundBatchSummary>();
        private readonly DataGridView grid = new DataGridView();
        /// <summary>
        /// WinForms timer, so Tick runs on the UI thread and RefreshRows can touch the grid
        /// directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// BuildUi must run before the first RefreshRows because the grid is bound to rows and its
        /// columns are created there. The timer starts only after the first fill.
        /// </summary>
        public OneCutBackgroundTaskCenterForm(OneCutBackgroundCoordinator value)
        {
            coordinator = value;
            Text = "后台任务中心";
            MinimumSize = new Size(980, 560);
            Size = new Size(1180, 680);
            StartPosition = FormStartPosition.CenterParent;
            AppTheme.ApplyForm(this);
            BuildUi();
            RefreshRows();
            refreshTimer.Interval = 800;
            refreshTimer.Tick += delegate { RefreshRows(); };
            refreshTimer.Start();
            // Stopping and disposing on close prevents ticks after the window is gone; RefreshRows
            // also checks IsDisposed.
            FormClosed += delegate { refreshTimer.Stop(); refreshTimer.Dispose(); };
        }

        private void BuildUi()
        {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 3, ColumnCount = 1, BackColor = AppTheme.Bg };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty, BackColor = AppTheme.Bg };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330));
            header.Controls.Add(new Label { Text = "后台任务中心", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(10, 28, 58), Font = AppTheme.WeightedFont(17f, 700) }, 0, 0);
            header.Controls.Add(new Label { Text = "上传完成不等于启动投放；正式启动仍需人工确认", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = AppTheme.Muted, Font = AppTheme.Font(8.2f, FontStyle.Regular) }, 1, 0);
            root.Controls.Add(header, 0, 0);

            grid.Dock = DockStyle.Fill; grid.ReadOnly = true; grid.AllowUserToAddRows = false; grid.AllowUserToDeleteRows = false; grid.AutoGenerateColumns = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false; grid.RowHeadersVisible = false;
            AppTheme.StyleGrid(grid);
            // AutoGenerateColumns is off, so only these eight columns appear. Each
            // DataPropertyName must match a public property of the summary type. Fill weights
            // share spare width; for example, the 2f reason column gets about four times the width
            // of a .45f count column, but never less than its minimum.
            AddColumn("账号", "AccountName", 110, .8f); AddColumn("目标计划", "TargetPlanName", 170, 1.2f); AddColumn("下载", "DownloadDisplay", 82, .55f); AddColumn("上传", "UploadDisplay", 82, .55f); AddColumn("成功", "SuccessCount", 70, .45f); AddColumn("失败", "FailedCount", 70, .45f); AddColumn("状态", "StateDisplay", 110, .75f); AddColumn("失败原因/提示", "FailureSummary", 260, 2f);
            grid.DataSource = rows;
            root.Controls.Add(grid, 0, 1);

            TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, Padding = new Padding(0, 8, 0, 0), Margin = Padding.Empty, BackColor = AppTheme.Bg };
            // The 100% column at index 4 stays empty and acts as a spacer, pushing the close
            // button in column 5 to the right edge.
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            // The handler is async void, so anything that escapes WithSelectedAsync is logged here
            // instead of leaving the event handler.
            RoundedButton pause = ActionButton("暂停"); pause.Click += async delegate { try { await WithSelectedAsync(coordinator.PauseBatch); } catch (Exception ex) { BrowserStability.Log("event-boundary", ex); } };
            RoundedButton resume = ActionButton("继续"); resume.Click += async delegate { try { await WithSelectedAsync(coordinator.ResumeBatch); } catch (Exception ex) { BrowserStability.Log("event-boundary", ex); } };
            RoundedButton cancel = ActionButton("取消"); cancel.Click += async delegate { try { await WithSelectedAsync(coordinator.CancelBatch); } catch (Exception ex) { BrowserStability.Log("event-boundary", ex); } };
            RoundedButton retry = ActionButton("仅重试失败项"); retry.Click += async delegate { try { await WithSelectedAsync(coordinator.RetryFailed); } catch (Exception ex) { BrowserStability.Log("event-boundary", ex); } };
            RoundedButton close = ActionButton("关闭"); close.Click += delegate { Close(); };
            actions.Controls.Add(pause, 0, 0); actions.Controls.Add(resume, 1, 0); actions.Controls.Add(cancel, 2, 0); actions.Controls.Add(retry, 3, 0); actions.Controls.Add(close, 5, 0);
            root.Controls.Add(actions, 0, 2);
            Controls.Add(root);
        }

        private RoundedButton ActionButton(string text)
        {
            RoundedButton button = new RoundedButton { Text = text, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0), Radius = 8, Font = AppTheme.Font(8.5f, FontStyle.Bold) };
            AppTheme.StyleButton(button, false);
            return button;
        }

        private void AddColumn(string header, string property, int minimum, float weight)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = property, MinimumWidth = minimum, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = weight });
        }

        /// <summary>
        /// Does nothing when there is no current row or the bound item is not a summary. The grid
        /// is disabled while the action runs, so the selection cannot change underneath it.
        /// </summary>
        private async Task WithSelectedAsync(Action<string> action)
        {
            if (grid.CurrentRow == null)
            {
                return;
            }
            OneCutBackgroundBatchSummary row = grid.CurrentRow.DataBoundItem as OneCutBackgroundBatchSummary;
            if (row == null)
            {
                return;
            }
            grid.Enabled = false;
            try
            {
                // The coordinator method runs off the UI thread, so PauseBatch, ResumeBatch,
                // CancelBatch and RetryFailed must tolerate being called from a pool thread.
                await Task.Run(() => action(row.BatchId));
                // The form may have been closed during the await, so every UI access after it
                // checks IsDisposed first.
                if (!IsDisposed)
                {
                    RefreshRows();
                }
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    // Failures from the coordinator are shown to the user rather than logged. Only
                    // the message text is shown.
                    InlineWorkspaceFeedback.Notice(this, "后台任务操作失败：" + ex.Message, "后台任务中心", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                if (!IsDisposed)
                {
                    grid.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the list from a fresh GetSummaries call and keeps the user's selection by
        /// BatchId instead of by index. For example, if batch B was current at index 0 and the
        /// coordinator now returns [A, B], the second row becomes current again.
        /// </summary>
        private void RefreshRows()
        {
            if (coordinator == null || IsDisposed)
            {
                return;
            }
            string selectedId = grid.CurrentRow == null ? string.Empty : (grid.CurrentRow.DataBoundItem as OneCutBackgroundBatchSummary) == null ? string.Empty : ((OneCutBackgroundBatchSummary)grid.CurrentRow.DataBoundItem).BatchId;
            // With notifications off, Clear plus N Adds produce a single ResetBindings refresh
            // instead of N+1 list-change events that would redraw the grid.
            rows.RaiseListChangedEvents = false;
            try
            {
                rows.Clear();
                foreach (OneCutBackgroundBatchSummary row in coordinator.GetSummaries())
                {
                    rows.Add(row);
                }
            }
            finally
            {
                rows.RaiseListChangedEvents = true;
                rows.ResetBindings();
            }
            // If nothing was selected before, the grid keeps whatever current row the reset gave
            // it, usually the first row.
            if (!string.IsNullOrWhiteSpace(selectedId))
            {
                foreach (DataGridViewRow row in grid.Rows)
                {
                    OneCutBackgroundBatchSummary summary = row.DataBoundItem as OneCutBackgroundBatchSummary;
                    if (summary != null && string.Equals(summary.BatchId, selectedId, StringComparison.Ordinal))
                    {
                        row.Selected = true;
                        // Setting CurrentCell moves the current row, which is what
                        // WithSelectedAsync reads; setting Selected alone would only highlight the
                        // row.
                        grid.CurrentCell = row.Cells[0];
                        break;
                    }
                }
            }
        }
    }
}
