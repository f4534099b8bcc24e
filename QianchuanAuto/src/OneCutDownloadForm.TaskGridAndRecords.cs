using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        private static void PaintProgressCell(Graphics graphics, Rectangle bounds, OneCutTaskItem item)
        {
            // Clamped to 0..100 so an out-of-range progress value cannot overflow the bar or show
            // a negative fill.
            int percent = Math.Max(0, Math.Min(100, item.ProgressPercent));
            using (var font = OneCutVisualTheme.TaskUtilityFont(IsCompactTaskRow(bounds)))
            {
                const int barHeight = 8;
                // Keep the bar and percentage aligned as one compact, centered group. Do not stretch the bar
                // to a fixed distance from the right edge; TextRenderer's expected "100%" width gives the text a
                // stable slot while preserving enough visible space between the two elements.
                int percentSlotWidth = Math.Max(
                    FolderPickerButtonHeight,
                    TextRenderer.MeasureText(
                        "100%",
                        font,
                        new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width + 4);
                const int groupGap = 8;
                // 16 px is reserved for side padding; the bar is never narrower than 44 px, even
                // in very narrow cells.
                int availableWidth = Math.Max(44, bounds.Width - 16 - percentSlotWidth - groupGap);
                // Bar width stays within 44..116. Example: a 200 px cell with a 40 px percent slot
                // gives min(116, 200-16-40-8=136) = 116.
                int barWidth = Math.Max(44, Math.Min(116, availableWidth));
                int groupWidth = barWidth + groupGap + percentSlotWidth;
                // Centres the bar plus the percent as one group, with at least 4 px left inset
                // when the group is wider than the cell.
                int groupLeft = bounds.Left + Math.Max(4, (bounds.Width - groupWidth) / 2);
                var barBounds = new Rectangle(
                    groupLeft,
                    bounds.Top + bounds.Height / 2 - barHeight / 2,
                    barWidth,
                    barHeight);

                using (var track = OneCutRoundPath(barBounds, barHeight / 2))
                using (var trackBrush = new SolidBrush(Color.FromArgb(232, 238, 247)))
                    graphics.FillPath(trackBrush, track);

                // At 0% no fill is drawn, because the minimum fill width below would otherwise
                // show a sliver.
                if (percent > 0)
                {
                    var fill = new Rectangle(
                        barBounds.Left,
                        barBounds.Top,
                        Math.Max(barHeight / 2, barBounds.Width * percent / 100),
                        barBounds.Height);
                    using (var fillPath = OneCutRoundPath(fill, barHeight / 2))
                    using (var fillBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                        fill,
                        Color.FromArgb(21, 108, 245),
                        Color.FromArgb(93, 74, 242),
                        System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                        graphics.FillPath(fillBrush, fillPath);
                }

                DrawTaskLeftAlignedText(
                    graphics,
                    percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%",
                    new Rectangle(
                        barBounds.Right + groupGap,
                        bounds.Top,
                        percentSlotWidth,
                        bounds.Height),
                    Color.FromArgb(69, 91, 125),
                    font,
                    0);
            }
        }

        private static void DrawCellText(
            Graphics graphics,
            string text,
            Rectangle bounds,
            Color color,
            System.Drawing.ContentAlignment alignment,
            float size,
            FontStyle style)
        {
            using (var font = OneCutVisualTheme.Font(size, style))
                DrawCellText(graphics, text, bounds, color, alignment, font);
        }

        private static void DrawCellText(
            Graphics graphics,
            string text,
            Rectangle bounds,
            Color color,
            System.Drawing.ContentAlignment alignment,
            Font font)
        {
            var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            if (alignment == System.Drawing.ContentAlignment.MiddleCenter)
                flags |= TextFormatFlags.HorizontalCenter;
            else if (alignment == System.Drawing.ContentAlignment.MiddleRight)
                flags |= TextFormatFlags.Right;
            // Eight px of horizontal padding on each side; NoPrefix keeps '&' literal in task
            // titles.
            TextRenderer.DrawText(graphics, text ?? string.Empty, font, Rectangle.Inflate(bounds, -8, 0), color, flags);
        }

        private static void DrawTaskLeftAlignedText(
            Graphics graphics,
            string text,
            Rectangle bounds,
            Color color,
            Font font,
            int leftInset)
        {
            var textBounds = new Rectangle(
                bounds.Left + leftInset,
                bounds.Top,
                Math.Max(10, bounds.Width - leftInset - 4),
                bounds.Height);
            TextRenderer.DrawText(
                graphics,
                text ?? string.Empty,
                font,
                textBounds,
                color,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        }

        private static bool IsCompactTaskRow(Rectangle bounds)
        {
            return bounds.Height < 64;
        }

        private static bool IsCompactTaskStatusColumn(int width)
        {
            return width < 220;
        }

        private static int TaskStatusPillLeftInsetForWidth(int width)
        {
            return IsCompactTaskStatusColumn(width) ? 4 : TaskStatusWidePillLeftInset;
        }

        private static int TaskStatusTextInnerInsetForWidth(int width)
        {
            return IsCompactTaskStatusColumn(width) ? 6 : TaskStatusWideTextInnerInset;
        }

        private static int TaskStatusTextLeftInsetForWidth(int width)
        {
            return TaskStatusPillLeftInsetForWidth(width) + TaskStatusTextInnerInsetForWidth(width);
        }

        private static void DrawTaskCenteredText(Graphics graphics, string text, Rectangle bounds, Color color, Font font)
        {
            TextRenderer.DrawText(graphics, text ?? string.Empty, font, Rectangle.Inflate(bounds, -4, 0), color, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }

        private static System.Drawing.Drawing2D.GraphicsPath OneCutRoundPath(Rectangle bounds, int radius)
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            // The diameter is capped at the shorter side, so arcs never overlap, and is at least
            // 2, so a zero radius still gives a valid path.
            int diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        private void PauseTask(OneCutTaskItem item)
        {
            OneCutPauseGate gate;
            // Only tasks that own a pause gate can be paused; tasks without a running worker are
            // ignored.
            if (item == null || !pauseGates.TryGetValue(item.Id, out gate))
                return;
            // A task can only be paused while it is in the Downloading state. In any other state
            // (finished, failed, cancelled, still resolving, or already paused) nothing is changed.
            // Resume remains the only operation that leaves Paused.
            if (item.Status != OneCutTaskStatus.Downloading)
                return;
            // The gate closes before the status changes, so the worker stops before the row shows
            // Paused.
            gate.Pause();
            item.TransitionTo(OneCutTaskStatus.Paused);
            RefreshTaskState();
        }

        private void ResumeTask(OneCutTaskItem item)
        {
            OneCutPauseGate gate;
            if (item == null || !pauseGates.TryGetValue(item.Id, out gate))
                return;
            // Resume is valid only from Paused; anything else leaves the task unchanged.
            if (item.Status != OneCutTaskStatus.Paused)
                return;
            // Status moves back to Downloading before the gate opens, so a worker released by
            // Resume never observes a Paused item.
            item.TransitionTo(OneCutTaskStatus.Downloading);
            gate.Resume();
            RefreshTaskState();
        }

        private void CancelTask(OneCutTaskItem item)
        {
            System.Threading.CancellationTokenSource cancellation;
            // Only tasks with a live cancellation source are cancelled; finished tasks are left as
            // they are.
            if (item != null && cancellations.TryGetValue(item.Id, out cancellation))
                cancellation.Cancel();
        }

        private void TogglePauseAll()
        {
            // One decision for the whole list: if any task is downloading, every downloading task
            // is paused, otherwise every paused task is resumed. Mixed lists therefore pause
            // first.
            bool shouldPause = items.Any(item => item.Status == OneCutTaskStatus.Downloading);
            // Iterates a copy because PauseTask and ResumeTask refresh the grid and may change the
            // task list while looping.
            foreach (var item in items.ToList())
            {
                if (shouldPause && item.Status == OneCutTaskStatus.Downloading)
                    PauseTask(item);
                else if (!shouldPause && item.Status == OneCutTaskStatus.Paused)
                    ResumeTask(item);
            }
        }

        private void CancelAll()
        {
            // Copies the values because a cancelled worker may remove its own entry from the
            // dictionary while this loop runs.
            foreach (var cancellation in cancellations.Values.ToList())
                cancellation.Cancel();
        }

        private System.Threading.Tasks.Task ClearAllTaskRecordsAsync()
        {
            if (clearingTaskRecords)
                return System.Threading.Tasks.Task.FromResult(false);
            if (submittingBackgroundBatch)
            {
                InlineWorkspaceFeedback.Notice(this, "任务正在提交到后台队列，请稍候再清空记录。", "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return System.Threading.Tasks.Task.FromResult(false);
            }

            // Reentrancy guard: a second clear request while this one runs returns false instead
            // of cancelling and saving twice.
            clearingTaskRecords = true;
            try
            {
                // Nothing to clear when there are no visible rows and no background summary counts
                // any task; the finally block still resets the reentrancy flag.
                if (items.Count == 0 && !GetBackgroundSummaries().Any(value => value.TotalCount > 0))
                    return System.Threading.Tasks.Task.FromResult(false);

                // Cancel every known in-process download first. A task may be Failed while its worker is
                // still cancelling, so visible status alone cannot identify all workers that still own files.
                foreach (var cancellation in cancellations.Values.ToList())
                {
                    // Cancel can throw when the source was already disposed by a finished worker;
                    // one failure is logged so the remaining workers are still cancelled and the
                    // records are still cleared.
                    try { cancellation.Cancel(); }
                    catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "OneCutDownloadForm.ClearAllTaskRecordsAsync", null); }
                }
                if (activeUploads > 0)
                    CancelActiveUpload("用户清空了全部任务记录");

                ClearOneCutBackgroundRecords();
                items.Clear();
                inlineBackgroundBatchId = string.Empty;
                pendingBackgroundSubmission = null;
                SaveRecords();
                RefreshTaskState();
                RefreshInputState();
                return System.Threading.Tasks.Task.FromResult(true);
            }
            finally
            {
                clearingTaskRecords = false;
            }
        }

        private async System.Threading.Tasks.Task DeleteTaskRecordWithConfirmation(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return;

            // A background queue row is removed from the queue after the same confirmation; an
            // unknown or already removed task returns without showing a dialog.
            string batchId = string.Empty, localTaskId = string.Empty;
            if (id.StartsWith("background:", StringComparison.Ordinal))
            {
                OneCutBackgroundMaterialTask task = backgroundCoordinator == null
                    || !OneCutBackgroundUiPolicy.TryParseTaskKey(id.Substring("background:".Length), inlineBackgroundBatchId, out batchId, out localTaskId)
                    ? null
                    : backgroundCoordinator.GetDisplayTasks(batchId).FirstOrDefault(value => string.Equals(value.LocalTaskId, localTaskId, StringComparison.Ordinal));
                if (task == null || !await ConfirmDeleteTaskRecordAsync(task.Title, BackgroundTaskStageDisplay(task),
                    task.Status == OneCutBackgroundTaskStatus.Resolving || task.Status == OneCutBackgroundTaskStatus.Downloading
                    || task.Status == OneCutBackgroundTaskStatus.Uploading || task.Status == OneCutBackgroundTaskStatus.WaitingConfirmation))
                    return;
                backgroundCoordinator.DeleteTask(batchId, localTaskId);
                RefreshTaskState();
                return;
            }

            // Looks up by exact ordinal id on a snapshot; an unknown or already removed id returns
            // without showing a dialog.
            var index = items.ToList().FindIndex(candidate => string.Equals(candidate.Id, id, StringComparison.Ordinal));
            if (index < 0)
                return;

            var item = items[index];
            bool isActiveTask = item.Status == OneCutTaskStatus.Downloading
                || item.Status == OneCutTaskStatus.Resolving
                || item.Status == OneCutTaskStatus.Uploading;
            if (!await ConfirmDeleteTaskRecordAsync(
                item.Title,
                item.StageDisplay,
                isActiveTask))
            {
                return;
            }

            // Deleting an unfinished task is destructive: cancel its download first, and
            // cancel the 千川 upload for an uploading task before removing it.
            CancelTask(item);
            // Status is read after CancelTask, so an uploading task still has its upload
            // cancelled, because cancelling the download token does not change the status here.
            if (item.Status == OneCutTaskStatus.Uploading)
                CancelActiveUpload("用户删除了正在上传的任务记录");

            items.Remove(item);
            // Passes the Douyin link, or the target path when there is none, as the key for the
            // inline batch entry.
            ClearCurrentBatchInline(null, string.IsNullOrWhiteSpace(item.NormalizedInput) ? item.TargetPath : item.NormalizedInput);
            SaveRecords();
            RefreshTaskState();
        }

#if ONECUT_SNAPSHOT_TASK_MODEL // Uncalled; written for a coordinator snapshot API this coordinator does not have (the task center deletes background records).
        private async System.Threading.Tasks.Task DeleteBackgroundTaskRecordWithConfirmationAsync(string taskKey)
        {
            if (string.IsNullOrWhiteSpace(taskKey))
                return;
            var snapshot = backgroundCoordinator == null ? null : backgroundCoordinator.GetSnapshot();
            var item = Program.OneCutUiQaEnabled
                ? GetQaBackgroundTasks().FirstOrDefault(value => string.Equals(value.TaskKey, taskKey, StringComparison.Ordinal))
                : snapshot == null ? null : snapshot.Tasks.FirstOrDefault(candidate => string.Equals(candidate.TaskKey, taskKey, StringComparison.Ordinal));
            if (item == null)
                return;

            bool isActiveTask = item.Status == OneCutBackgroundTaskStatus.Resolving
                || item.Status == OneCutBackgroundTaskStatus.ReadyToUpload
                || item.Status == OneCutBackgroundTaskStatus.DownloadingFull
                || item.Status == OneCutBackgroundTaskStatus.Downloaded
                || item.Status == OneCutBackgroundTaskStatus.WaitingUploadSlot
                || item.Status == OneCutBackgroundTaskStatus.Uploading;
            if (!await ConfirmDeleteTaskRecordAsync(
                item.AdTitle ?? item.TaskNumber ?? "这个后台任务",
                item.StatusText ?? item.Status.ToString(),
                isActiveTask))
            {
                return;
            }

            if (Program.OneCutUiQaEnabled)
            {
                // QA UI tests exercise this exact confirmation/removal path without launching the
                // live downloader. Remove only the visible QA row; normal records still use the
                // dedicated batch cancellation below.
                var qaTasks = GetQaBackgroundTasks();
                if (qaTasks.Remove(item))
                {
                    RefreshBackgroundResultList();
                    RefreshTaskState();
                }
                return;
            }

            // While a batch is being submitted, a batch-bound record is not deleted, so the queue
            // cannot re-add it afterwards; records without a batch id are not affected.
            if (submittingBackgroundBatch && !string.IsNullOrWhiteSpace(item.BatchId))
            {
                InlineWorkspaceFeedback.Notice(this, "后台队列正在接收本批任务。为避免删除后被重复入队，请稍后再删除。", "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (backgroundCoordinator != null)
            {
                // A record with no batch id is removed on its own; a batch-bound record cancels
                // its whole batch.
                if (string.IsNullOrWhiteSpace(item.BatchId))
                {
                    if (backgroundCoordinator.RemoveTaskRecord(item.TaskKey))
                    {
                        RefreshBackgroundResultList();
                        RefreshTaskState();
                    }
                    return;
                }
                // The current batch id is read before CancelBatch, because cancelling may clear it
                // and the comparison below would then miss.
                string currentBatchId = backgroundCoordinator.CurrentBatchId;
                backgroundCoordinator.CancelBatch(item.BatchId);
                // Inline state stops only when the cancelled batch is the one this form or the
                // coordinator currently drives.
                if (string.Equals(inlineBackgroundBatchId, item.BatchId, StringComparison.Ordinal)
                    || string.Equals(currentBatchId, item.BatchId, StringComparison.Ordinal))
                    StopInlineBackgroundBatchState();
                RefreshBackgroundResultList();
                RefreshTaskState();
            }
        }

#endif
        private async System.Threading.Tasks.Task<bool> ConfirmDeleteTaskRecordAsync(string title, string stage, bool isActive)
        {
            string safeTitle = string.IsNullOrWhiteSpace(title) ? "这个任务" : title;
            string safeStage = string.IsNullOrWhiteSpace(stage) ? "等待处理" : stage;
            // Yield lets the click handler return before the modal dialog opens; after resuming, a
            // form closed in the meantime makes this return false rather than show a dialog on a
            // disposed owner.
            await System.Threading.Tasks.Task.Yield();
            if (IsDisposed)
                return false;
            var result = OneCutFluentTaskDialog.Show(
                this,
                "确认删除任务",
                "将移除「" + safeTitle + "」的本地历史记录。",
                isActive
                    ? "任务正在处理，删除会立即终止后续操作。\n当前状态：" + safeStage + "。\n本地已下载文件不会被删除。"
                    : "当前状态：" + safeStage + "。\n本地已下载文件不会被删除。",
                null,
                "删除任务",
                "保留任务",
                false,
                false,
                false);
            // Only an explicit Yes deletes; closing the dialog counts as keep.
            return result == DialogResult.Yes;
        }

        private void ShowTaskContextMenu(int rowIndex)
        {
            var item = rowIndex >= 0 && rowIndex < taskGrid.Rows.Count
                ? taskGrid.Rows[rowIndex].DataBoundItem as OneCutTaskItem
                : null;
            if (item == null)
                return;

            var menu = new ContextMenuStrip();
            var cancel = menu.Items.Add("取消任务");
            // Cancel is enabled only while the task still has a cancellation source.
            cancel.Enabled = cancellations.ContainsKey(item.Id);
            cancel.Click += (sender, eventArgs) => CancelTask(item);

            var open = menu.Items.Add("打开所在目录");
            // Both menu entries check the file on disk, because a recorded path may point to a
            // file that has been moved.
            open.Enabled = !string.IsNullOrWhiteSpace(item.TargetPath) && System.IO.File.Exists(item.TargetPath);
            open.Click += (sender, eventArgs) => OpenTaskDirectory(item);
            menu.Items.Add(new ToolStripSeparator());
            var delete = menu.Items.Add("删除任务记录");
            // Delete is disabled during batch submission, which matches the guard used for
            // background deletes.
            delete.Enabled = !submittingBackgroundBatch;
            delete.Click += async (sender, eventArgs) =>
            {
                try
                {
                    await DeleteTaskRecordWithConfirmation(item.Id);
                }
                catch (Exception exception)
                {
                    ShowOneCutError("删除任务失败：" + OneCutSafeError(exception));
                }
            };
            // Dispose the menu whenever it is closed.
            menu.Closed += (sender, eventArgs) => menu.Dispose();
            menu.Show(Cursor.Position);
        }

        private void RefreshTaskState()
        {
            // Labels are not created yet while the form initialises; refreshing before that would
            // throw.
            if (completedCountLabel == null)
                return;
            // The grid and the counts take the page's own tasks and the background queue's
            // together; the grid is rebound only when the set of rows changed.
            List<OneCutTaskItem> rows = items.Concat(BackgroundTaskRows()).ToList();
            if (!rows.SequenceEqual(taskRows))
            {
                taskRows.RaiseListChangedEvents = false;
                taskRows.Clear();
                rows.ForEach(taskRows.Add);
                taskRows.RaiseListChangedEvents = true;
                taskRows.ResetBindings();
            }
            completedCountLabel.Text = "全部 " + rows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            downloadingCountLabel.Text = "下载中 " + rows.Count(item => item.Status == OneCutTaskStatus.Downloading || item.Status == OneCutTaskStatus.Resolving).ToString(System.Globalization.CultureInfo.InvariantCulture);
            uploadPendingCountLabel.Text = "待上传 " + rows.Count(item => OneCutTaskBucketPolicy.IsPendingUpload(item.Status)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            uploadingCountLabel.Text = "上传中 " + rows.Count(item => item.Status == OneCutTaskStatus.Uploading).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // This label is named retryCountLabel but shows the completed-upload count.
            retryCountLabel.Text = "已完成 " + rows.Count(item => OneCutTaskBucketPolicy.IsUploadCompleted(item.Status)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            uploadFailedCountLabel.Text = "失败 " + rows.Count(item => item.Status == OneCutTaskStatus.Failed || item.Status == OneCutTaskStatus.UploadFailed).ToString(System.Globalization.CultureInfo.InvariantCulture);
            emptyPanel.Visible = false;
            taskGrid.Visible = true;
            pauseAllButton.Enabled = items.Any(item => item.Status == OneCutTaskStatus.Downloading || item.Status == OneCutTaskStatus.Paused);
            pauseAllButton.Text = items.Any(item => item.Status == OneCutTaskStatus.Downloading) ? "全部暂停" : "全部继续";
            // The cancel-all button is enabled only by failed or cancelled tasks, not by running
            // ones.
            cancelAllButton.Enabled = rows.Any(item => item.Status == OneCutTaskStatus.Failed || item.Status == OneCutTaskStatus.UploadFailed || item.Status == OneCutTaskStatus.Cancelled);
            clearButton.Enabled = !submittingBackgroundBatch && (
                items.Count > 0
                || GetBackgroundSummaries().Any(value => value.TotalCount > 0));
            taskGrid.Refresh();
        }

        /// <summary>
        /// The queue's tasks as grid rows, made from the rows the web page gets. A row keeps its
        /// object from the last refresh, so the grid redraws it in place.
        /// </summary>
        private IEnumerable<OneCutTaskItem> BackgroundTaskRows()
        {
            backgroundRows.Clear();
            IList<OneCutBackgroundBatchSummary> summaries;
            foreach (Dictionary<string, object> task in BackgroundPresentation(out summaries))
            {
                string id = WebMessageText(task, "id");
                OneCutTaskItem row = taskRows.FirstOrDefault(value => value.Id == id) ?? new OneCutTaskItem { Id = id };
                backgroundRows[id] = task;
                row.UploadShop = WebMessageText(task, "shop");
                row.UploadPlan = WebMessageText(task, "plan");
                row.ProgressPercent = WebMessageInteger(task, "progress", 0, 0, 100);
                row.Status = (OneCutTaskStatus)Enum.Parse(typeof(OneCutTaskStatus), WebMessageText(task, "status"));
                yield return row;
            }
        }

        private void LoadHistory()
        {
            bool normalized = false;
            foreach (var item in store.LoadTasks())
            {
                // Receipts are applied first, so a persisted upload confirmation wins over
                // whatever status was stored.
                ApplyUploadReceiptToTask(item, item.UploadOperationId);
                if (OneCutUploadCompletionPolicy.HasPersistedConfirmation(item))
                {
                    item.Status = OneCutTaskStatus.UploadCompleted;
                    item.ProgressPercent = 100;
                    item.ErrorMessage = string.Empty;
                    if (item.UploadVerifiedAt.HasValue)
                        item.CompletedAt = item.UploadVerifiedAt;
                    normalized = true;
                }
                else if (item.Status == OneCutTaskStatus.Completed || item.Status == OneCutTaskStatus.UploadCompleted)
                {
                    bool missingReceipt = item.Status == OneCutTaskStatus.UploadCompleted;
                    item.Status = OneCutTaskStatus.UploadPending;
                    item.ProgressPercent = 100;
                    if (missingReceipt)
                        item.ErrorMessage = "未取得完整的千川上传及计划绑定凭据，已按待上传处理。";
                    normalized = true;
                }
                else if (item.Status == OneCutTaskStatus.UploadFailed)
                {
                    // Any other UploadFailed stage keeps its stored error message unchanged.
                    if (string.Equals(item.UploadStage, "plan_bound", StringComparison.Ordinal))
                        item.ErrorMessage = "上次已取得计划绑定回执；重试时只做计划素材复核，不会重复上传。";
                    else if (string.Equals(item.UploadStage, "video_registered", StringComparison.Ordinal))
                        item.ErrorMessage = "上次已取得千川素材ID；为避免重复素材，重试时先复核目标计划。";
                    else if (string.Equals(item.UploadStage, "file_attached", StringComparison.Ordinal))
                        item.ErrorMessage = "上次文件已交给千川但结果不确定；软件已冻结自动重传，避免重复素材。";
                }
                items.Add(item);
            }
            // History is rewritten only when some status was changed, and never in QA mode, so QA
            // runs leave stored records untouched.
            if (normalized && !Program.OneCutUiQaEnabled)
            {
                try { store.SaveTasks(items.ToList()); }
                catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "OneCutFeature.cs:9656 OneCutDownloadForm.LoadHistory", null); }
            }
        }

        private void SaveRecords()
        {
            if (Program.OneCutUiQaEnabled)
                return;
            try { store.SaveTasks(items.ToList()); }
            catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "OneCutFeature.cs:9663 OneCutDownloadForm.SaveRecords", null); }
        }

        private void ChooseOutputDirectory()
        {
            using (var dialog = new FolderBrowserDialog
            {
                Description = "选择完整原视频下载目录",
                SelectedPath = settings.OutputDirectory,
                ShowNewFolderButton = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                // Stored as a full path so relative selections do not depend on the working
                // directory.
                settings.OutputDirectory = System.IO.Path.GetFullPath(dialog.SelectedPath);
                outputBox.Text = settings.OutputDirectory;
                if (watchedFolderLabel != null)
                    watchedFolderLabel.Text = settings.OutputDirectory;
                // A failed save only warns; the new directory stays in effect for this session.
                try { store.SaveSettings(settings); }
                catch (Exception exception) { InlineWorkspaceFeedback.Notice(this, "保存下载目录失败：" + exception.Message, "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                RefreshInputState();
            }
        }

        private bool EnsureOutputDirectory()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(settings.OutputDirectory))
                    throw new System.IO.IOException("下载目录为空。");
                System.IO.Directory.CreateDirectory(settings.OutputDirectory);
                // A random file name makes the write test unlikely to collide with an existing
                // file or with another probe running at the same time.
                var probe = System.IO.Path.Combine(settings.OutputDirectory, ".one-cut-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                // Creating and deleting a real file proves the folder can be written to, which
                // CreateDirectory alone does not show.
                using (System.IO.File.Create(probe))
                {
                }
                System.IO.File.Delete(probe);
                return true;
            }
            catch (Exception exception)
            {
                InlineWorkspaceFeedback.Notice(this, "下载目录不可写：" + exception.Message, "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void OpenOutputDirectory()
        {
            if (!EnsureOutputDirectory())
                return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(settings.OutputDirectory) { UseShellExecute = true });
            }
            catch (Exception exception)
            {
                InlineWorkspaceFeedback.Notice(this, "无法打开下载目录：" + exception.Message, "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenTaskFile(OneCutTaskItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.TargetPath) || !System.IO.File.Exists(item.TargetPath))
            {
                InlineWorkspaceFeedback.Notice(this, "文件不存在或已被移动。", "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(item.TargetPath) { UseShellExecute = true }); }
            catch (Exception exception) { InlineWorkspaceFeedback.Notice(this, "无法打开文件：" + exception.Message, "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void OpenTaskDirectory(OneCutTaskItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.TargetPath) || !System.IO.File.Exists(item.TargetPath))
                return;
            // Quotes the path so that paths with spaces still select the right file.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + item.TargetPath + "\"") { UseShellExecute = true }); }
            catch (Exception exception) { InlineWorkspaceFeedback.Notice(this, "无法打开文件目录：" + exception.Message, "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private static string OneCutSafeError(Exception exception)
        {
            if (exception == null)
                return "未知错误";
            string message = System.Text.RegularExpressions.Regex.Replace(
                exception.Message ?? "任务失败",
                @"(?i)(token|cookie|authorization)\s*[:=]\s*[^\s,;，；]+",
                "$1=[REDACTED]");
            message = System.Text.RegularExpressions.Regex.Replace(message, @"https?://[^\s]+", "[源地址已隐藏]");
            // Truncated to 180 characters after masking, so a cut cannot leave part of a secret
            // unmasked.
            var safe = message.Length <= 180 ? message : message.Substring(0, 180);
            return OneCutResolverUserMessagePolicy.Normalize(safe);
        }
        internal bool HasUiWork
        {
            get
            {
                return
                    activeRuns > 0 ||
                    activeUploads > 0 ||
                    refreshingBackgroundPlans ||
                    submittingBackgroundBatch ||
                    startingAutomaticSessionCheck ||
                    shuttingDown ||
                    items.Any(item =>
                        item.Status == OneCutTaskStatus.Completed ||
                        item.Status == OneCutTaskStatus.UploadPending ||
                        item.Status == OneCutTaskStatus.Downloading ||
                        item.Status == OneCutTaskStatus.Resolving ||
                        item.Status == OneCutTaskStatus.Uploading) ||
                    (backgroundCoordinator != null && backgroundCoordinator.HasUiWork);
            }
        }
        internal bool HasRunningWorkForUpdate
        {
            get
            {
                return
                    activeRuns > 0 ||
                    activeUploads > 0 ||
                    refreshingBackgroundPlans ||
                    submittingBackgroundBatch ||
                    startingAutomaticSessionCheck ||
                    shuttingDown ||
                    items.Any(item =>
                        item.Status == OneCutTaskStatus.Downloading ||
                        item.Status == OneCutTaskStatus.Resolving ||
                        item.Status == OneCutTaskStatus.Uploading) ||
                    (backgroundCoordinator != null && backgroundCoordinator.HasRunningWorkForUpdate);
            }
        }
        internal System.Collections.Generic.Dictionary<string, object> BuildWebState()
        {
            if (backgroundCoordinator == null)
                return BuildWebStateCore();
            System.Collections.Generic.Dictionary<string, object> state;
            // Returns null when the coordinator cannot give a consistent presentation read at this
            // moment; callers must handle null.
            return backgroundCoordinator.TryReadPresentation(BuildWebStateCore, out state) ? state : null;
        }
    }
}
