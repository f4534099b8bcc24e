/*
 * Runs the one-cut page's local download batches and retries, builds and scales its layout, and
 * gates automatic upload session checks and background batch submissions. It also prepares tasks
 * for direct or background upload and draws the task grid. The activeRuns counter and the
 * startingAutomaticSessionCheck flag are shared so that a local run, a session check and a
 * background batch do not start over one another. Work that finishes off the UI thread, such as
 * cover loading, reaches the controls through SafeInvoke. Grid rows are drawn from the task items,
 * from backgroundRows for queue rows and from the coverImages cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    // The one-cut page's own members that its other pieces call and no piece holds.
    internal sealed partial class OneCutDownloadForm : Form
    {
        /// <summary>
        /// Local path (no background queue): each candidate becomes a row numbered after the
        /// files already in the output folder, and the rows run through RunTaskAsync under one
        /// limiter sized by the performance mode.
        /// </summary>
        private async Task StartCandidateTasksAsync(IList<OneCutInputCandidate> candidates, bool uploadAfterDownload)
        {
            // Refuses to start while a run or a forced session check is under way, while shutting
            // down, or when there is nothing to run, so two batches never share the counter and
            // limiter below.
            if (activeRuns > 0 || startingAutomaticSessionCheck || candidates == null || candidates.Count == 0 || shuttingDown)
            {
                return;
            }
            // Without a usable output folder no numbers are reserved and no rows are added.
            if (!EnsureOutputDirectory()) return;
            // Reserves one consecutive block of numbers for the whole batch; with a first number
            // of 7 and three candidates, the rows get file sequences 7, 8 and 9.
            int firstNumber = OneCutFilePolicy.ReserveDownloadNumbers(settings.OutputDirectory, candidates.Count);
            var created = new List<OneCutTaskItem>();
            for (int index = 0; index < candidates.Count; index++)
            {
                OneCutInputCandidate candidate = candidates[index];
                // When uploading is off, the shop, plan and plan id are left empty, and
                // RetryFailedTasks later reads those empty fields as "download only".
                var item = new OneCutTaskItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    OriginalInput = candidate.OriginalInput,
                    NormalizedInput = candidate.NormalizedValue,
                    IsVideoId = candidate.IsVideoId,
                    OutputDirectory = settings.OutputDirectory,
                    FileNameSequence = firstNumber + index,
                    UseFlatNumberedDownloadName = true,
                    CreatedAt = DateTime.Now,
                    UploadShop = uploadAfterDownload ? settings.UploadShop : string.Empty,
                    UploadPlan = uploadAfterDownload ? settings.UploadPlan : string.Empty,
                    UploadPlanId = uploadAfterDownload ? settings.UploadPlanId : string.Empty
                };
                items.Add(item);
                created.Add(item);
            }
            // Rows are saved and shown before any download starts, so they exist in the records
            // even if the run fails at once.
            SaveRecords();
            RefreshTaskState();
            // Raised only after the rows exist and lowered in the finally block, so input stays
            // locked for exactly the life of the batch, even when a task throws out of WhenAll.
            activeRuns++;
            RefreshInputState();
            // One shared limiter caps how many RunTaskAsync calls download at once; it is disposed
            // only after every task has finished with it.
            var limiter = new SemaphoreSlim(OneCutPerformanceModePolicy.DownloadConcurrency(settings));
            try
            {
                await Task.WhenAll(created.Select(item => RunTaskAsync(item, limiter, uploadAfterDownload)));
            }
            finally
            {
                limiter.Dispose();
                activeRuns--;
                RefreshInputState();
                RefreshTaskState();
            }
        }
            /// <summary>The page: the stepper on top, the download and upload cards side by side, the task list below them.</summary>
        private void BuildUi()
        {
            SuspendLayout();
            // The stepper goes in row 0 and spans both columns; its caption is also the status
            // line that SetStatus writes to.
            stepper = new OneCutStepperPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8), BackColor = AppTheme.Bg };
            pageRoot = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Bg,
                Padding = new Padding(18, 14, 18, 10),
                ColumnCount = 2,
                RowCount = 5,
                Margin = Padding.Empty
            };
            pageRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            pageRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            // Row order matters: ApplyResponsiveLayout resizes RowStyles[1] and RowStyles[2] by
            // index, so these must stay the card row and the notice row.
            pageRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
            pageRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 520F));
            pageRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
            // Only the task row takes a percentage, so it absorbs whatever height the fixed rows
            // leave over.
            pageRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            pageRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            pageRoot.Controls.Add(stepper, 0, 0);
            pageRoot.SetColumnSpan(stepper, 2);
            pageRoot.Controls.Add(BuildDownloadConfigurationCard(), 0, 1);
            pageRoot.Controls.Add(BuildUploadConfigurationCard(), 1, 1);
            Control notice = BuildNotice();
            pageRoot.Controls.Add(notice, 0, 2);
            pageRoot.SetColumnSpan(notice, 2);
            Control tasks = BuildTaskCard();
            pageRoot.Controls.Add(tasks, 0, 3);
            pageRoot.SetColumnSpan(tasks, 2);
            Control protection = BuildProtectionBar();
            pageRoot.Controls.Add(protection, 0, 4);
            pageRoot.SetColumnSpan(protection, 2);
            Controls.Add(pageRoot);
            stepper.SetStep(1, "粘贴抖音链接后开始");
            // Layout was suspended while the tree was built, so it is computed once here instead
            // of after each Add.
            ResumeLayout(true);
        }

        /// <summary>
        /// Scales the fixed rows to the window: the approved workspace (2111x1512) is scale 1, a
        /// smaller window shrinks the configuration row down to 0.6 of its height.
        /// </summary>
        private void ApplyResponsiveLayout()
        {
            // The flag stops a nested call while row heights are changing; a zero-sized or
            // disposed window is skipped so the divisions below never see a degenerate size.
            if (applyingResponsiveLayout || pageRoot == null || IsDisposed || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            applyingResponsiveLayout = true;
            try
            {
                // Takes the tighter of the width and height ratios, multiplies it by 1.5 and
                // clamps the result to the range 0.6 to 1. At half the approved size, 0.5 × 1.5 =
                // 0.75, so the card row becomes 390 and the notice row 57. Any window at two
                // thirds of the approved size or larger stays at scale 1.
                float scale = Math.Max(0.6F, Math.Min(1F, Math.Min(ClientSize.Width / (float)ApprovedWorkspaceWidth, ClientSize.Height / (float)ApprovedWorkspaceHeight) * 1.5F));
                lastResponsiveScale = scale;
                pageRoot.RowStyles[1].Height = (float)Math.Round(520F * scale);
                pageRoot.RowStyles[2].Height = (float)Math.Round(76F * scale);
            }
            finally { applyingResponsiveLayout = false; }
        }

        private void SetStatus(string message)
        {
            SafeInvoke(delegate { if (stepper != null) stepper.SetCaption(message ?? string.Empty); });
        }

        /// <summary>
        /// Runs the action at once on the UI thread; from another thread it is posted with
        /// BeginInvoke. It is dropped when the form is disposing, disposed or has no handle yet, so
        /// late callbacks from background work are lost rather than raised.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (action == null || IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                if (IsHandleCreated) BeginInvoke(action);
                return;
            }
            action();
        }

        private void SetAutoUploadSwitchFromWeb(bool enabled)
        {
            // Assigning an unchanged value is skipped. Otherwise the synchronizing flag is raised
            // only around the assignment, and the finally block clears it even if a change handler
            // throws.
            if (autoUploadSwitch == null || autoUploadSwitch.Checked == enabled) return;
            synchronizingAutoUploadSwitch = true;
            try { autoUploadSwitch.Checked = enabled; }
            finally { synchronizingAutoUploadSwitch = false; }
        }

        private void ShowOneCutError(string message)
        {
            InlineWorkspaceFeedback.Notice(this, message, "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>A background batch starts only while nothing else is downloading, uploading or checking.</summary>
        private bool IsBackgroundBatchReady()
        {
            // An inspection-only coordinator never accepts a batch; any local run, upload or
            // pending session check also blocks one.
            return backgroundCoordinator != null && !backgroundCoordinator.InspectionOnly
                && activeRuns == 0 && activeUploads == 0 && !startingAutomaticSessionCheck;
        }

        private void ShowExclusiveWarningAlert()
        {
            InlineWorkspaceFeedback.Notice(this, "当前有下载、上传或检查正在进行，请等待完成后再提交新的任务队列。", "一刀不剪", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>The forced check before a start applies only to automatic upload with a ready target.</summary>
        private bool IsAutomaticSessionCheckEligible()
        {
            return settings != null && settings.AutoUploadEnabled && !Program.OneCutUiQaEnabled
                && CurrentUploadTargetUiState().Ready;
        }

        private bool BeginAutomaticSessionCheck()
        {
            // Gives false without side effects when a check, batch submission or local run is
            // already in progress. Otherwise the flag is set, and it blocks
            // StartCandidateTasksAsync and IsBackgroundBatchReady until
            // CancelAutomaticSessionCheck clears it.
            if (startingAutomaticSessionCheck || submittingBackgroundBatch || activeRuns > 0 || shuttingDown) return false;
            startingAutomaticSessionCheck = true;
            // Any preflight already running is cancelled so that the forced check starts from a
            // fresh state.
            CancelUploadSessionPreflight();
            return true;
        }

        private void CancelAutomaticSessionCheck()
        {
            startingAutomaticSessionCheck = false;
        }

        /// <summary>The account, advertiser and plan the current selection resolves to; empty when it resolves to none.</summary>
        private string CurrentUploadSessionContext()
        {
            OneCutAccountOption account;
            OneCutPlanOption plan;
            return settings != null && settings.AutoUploadEnabled && TryResolveBackgroundTarget(out account, out plan, false)
                ? UploadSessionPreflightContext(account, plan)
                : string.Empty;
        }

        /// <summary>Runs the upload-session check when automatic upload is on; false (with the reason shown) when it is not ready.</summary>
        private async Task<bool> WaitForUploadSessionPreflightAsync()
        {
            // With automatic upload off or no background coordinator there is nothing to check, so
            // the start is allowed.
            if (settings == null || !settings.AutoUploadEnabled || backgroundCoordinator == null) return true;
            await CheckUploadSessionPreflightAsync(false);
            // The result is read back from the stored preflight state for the current target
            // rather than from the awaited call.
            OneCutUploadSessionCheckResult state = CurrentUploadSessionPreflightState(CurrentUploadTargetUiState());
            if (state.IsReady) return true;
            // When the state carries no message, a generic prompt to re-check the upload session
            // is shown instead.
            SetStatus("任务未开始：" + (string.IsNullOrWhiteSpace(state.Message) ? "请重新检查上传会话。" : state.Message));
            return false;
        }

        /// <summary>Shows the "submitted to the background queue" card the page reads from pendingBackgroundSubmission.</summary>
        private void CompleteBackgroundBatchSubmission(OneCutAccountOption account, OneCutPlanOption plan, int count, string batchId)
        {
            // The inline batch id is what ClearCurrentBatchInline later compares against to decide
            // whether this card should go away.
            inlineBackgroundBatchId = batchId ?? string.Empty;
            pendingBackgroundSubmission = new Dictionary<string, object>
            {
                { "eventId", Guid.NewGuid().ToString("N") },
                { "displayName", plan.PlanName ?? string.Empty },
                { "accountName", account.AccountName ?? string.Empty },
                { "targetPlanName", plan.PlanName ?? string.Empty },
                { "materialCount", count },
                { "batchId", batchId ?? string.Empty },
                { "batchShortId", (batchId ?? string.Empty).Length > 8 ? batchId.Substring(0, 8).ToUpperInvariant() : (batchId ?? string.Empty) },
                { "createdAt", DateTime.Now.ToString("o", CultureInfo.InvariantCulture) }
            };
            stepper.SetStep(1, "已转入后台，不阻塞当前界面");
        }

        /// <summary>Drops the inline background batch card when it belongs to the removed entry.</summary>
        private void ClearCurrentBatchInline(string batchId, string key)
        {
            // Only an exact ordinal match with the inline batch clears the card; an empty id never
            // matches, so it cannot clear a card.
            if (!string.IsNullOrEmpty(batchId) && string.Equals(batchId, inlineBackgroundBatchId, StringComparison.Ordinal))
            {
                inlineBackgroundBatchId = string.Empty;
                pendingBackgroundSubmission = null;
            }
        }

        private void RefreshProgressVisual(OneCutTaskItem item)
        {
            SafeInvoke(delegate
            {
                if (taskGrid == null || item == null) return;
                // The item's position in taskRows is used as its grid row index; the range check
                // skips items that are not listed and indexes past the grid's end.
                int index = taskRows.IndexOf(item);
                if (index >= 0 && index < taskGrid.Rows.Count) taskGrid.InvalidateRow(index);
            });
        }

        /// <summary>Loads a task's cover once (a failed load is not repeated) and repaints its row.</summary>
        private void QueueCoverLoad(OneCutTaskItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.CoverAddress)) return;
            string key = item.Id;
            // Both sets are read and changed under the coverLoadsInFlight lock. A key stays in
            // coverLoadAttempted for good, so a failed or cancelled load is never tried again.
            lock (coverLoadsInFlight)
            {
                if (coverLoadAttempted.Contains(key) || !coverLoadsInFlight.Add(key)) return;
                coverLoadAttempted.Add(key);
            }
            // The load runs on the thread pool; the repaint goes through RefreshProgressVisual,
            // which marshals to the UI thread.
            Task.Run(async () =>
            {
                try
                {
                    Image cover = await OneCutCoverImageLoader.LoadThumbnailAsync(item.CoverAddress, coverLoadCancellation.Token).ConfigureAwait(false);
                    // A null thumbnail is not cached, but the row is still repainted; the cell
                    // painter then falls back to default drawing.
                    if (cover != null) lock (coverImages) coverImages[key] = cover;
                    RefreshProgressVisual(item);
                }
                catch (Exception error) { QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "OneCutFeature.cs OneCutDownloadForm.QueueCoverLoad", null); }
                finally { lock (coverLoadsInFlight) coverLoadsInFlight.Remove(key); }
            });
        }

        /// <summary>The direct (legacy) upload needs the task's shop logged in and its plan resolvable to an id.</summary>
        private bool EnsureUploadTargetForTask(OneCutTaskItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.UploadShop) || string.IsNullOrWhiteSpace(item.UploadPlan)) return false;
            // In UI-QA mode the target counts as ready without consulting the providers, so no ids
            // are written.
            if (Program.OneCutUiQaEnabled) return true;
            // The shop check is made only when a shop provider exists; a null list is treated as
            // empty, so the shop is then rejected.
            if (shopProvider != null && !(shopProvider() ?? Enumerable.Empty<string>()).Contains(item.UploadShop)) return false;
            // Live providers take precedence over the ids stored on the task; without a provider,
            // the stored id is used as is.
            string planId = planIdProvider == null ? item.UploadPlanId : planIdProvider(item.UploadShop, item.UploadPlan);
            string advertiserId = advertiserIdProvider == null ? item.UploadAdvertiserId : advertiserIdProvider(item.UploadShop);
            if (string.IsNullOrWhiteSpace(planId) || string.IsNullOrWhiteSpace(advertiserId)) return false;
            // Resolved ids are written back only after both are known, so a failed resolution
            // leaves the task's ids unchanged.
            item.UploadPlanId = planId;
            item.UploadAdvertiserId = advertiserId;
            item.UploadSessionSlot = sessionSlotProvider == null ? string.Empty : sessionSlotProvider(item.UploadShop);
            return true;
        }

        private bool BindTaskToCurrentForegroundTarget(OneCutTaskItem item)
        {
            if (item == null) return false;
            // The task's shop and plan are overwritten with the current selection before
            // validation, and they stay overwritten even when it fails.
            item.UploadShop = CurrentUploadShop();
            item.UploadPlan = CurrentUploadPlan();
            return EnsureUploadTargetForTask(item);
        }

        /// <summary>Copies what the upload receipt of this operation recorded (ids, stage, verification) onto the task.</summary>
        private void ApplyUploadReceiptToTask(OneCutTaskItem item, string operationId)
        {
            if (item == null || !OneCutUploadOperationPolicy.IsValidOperationId(operationId)) return;
            // A new receipt store is opened on mainDataRoot for each call; a missing receipt
            // leaves the task untouched.
            OneCutUploadReceipt receipt = new OneCutUploadReceiptStore(mainDataRoot).Find(operationId);
            if (receipt == null) return;
            item.UploadOperationId = operationId;
            // Only non-empty receipt fields overwrite the task, so values already on the task
            // survive blank fields in the receipt.
            if (!string.IsNullOrWhiteSpace(receipt.VideoId)) item.UploadedVideoId = receipt.VideoId;
            if (!string.IsNullOrWhiteSpace(receipt.MaterialId)) item.UploadedMaterialId = receipt.MaterialId;
            if (receipt.ProductIds != null && receipt.ProductIds.Length > 0) item.UploadProductIds = receipt.ProductIds;
            if (!string.IsNullOrWhiteSpace(receipt.Stage)) item.UploadStage = receipt.Stage;
            if (receipt.VerifiedAt.HasValue) item.UploadVerifiedAt = receipt.VerifiedAt;
        }

        /// <summary>Waits LegacySessionRetryDelayMilliseconds, then tries the direct upload again; one pending retry per task.</summary>
        private void ScheduleLegacySessionRetry(OneCutTaskItem item)
        {
            if (item == null || shuttingDown) return;
            lock (legacySessionRetrySync)
            {
                // The set holds task ids; an id already present returns without starting a second
                // coordinator for the same task.
                if (!scheduledLegacySessionRetries.Add(item.Id)) return;
            }
            var retry = new LegacySessionRetryCoordinator(this, item);
            // The retry is started without being awaited, so this method returns at once.
            Task.Run(() => retry.RunAsync());
        }

        /// <summary>
        /// A downloaded file handed to the background queue. A previous upload attempt travels with
        /// it only to the same advertiser and plan and only while the file is unchanged.
        /// </summary>
        internal static OneCutBackgroundLocalFileCandidate CreateExistingFileCandidate(OneCutTaskItem item, OneCutUploadReceipt receipt, string advertiserId, string planId)
        {
            // The check is for the file itself, not only for a recorded path, so a deleted
            // download cannot be queued.
            if (item == null || string.IsNullOrWhiteSpace(item.TargetPath) || !File.Exists(item.TargetPath))
                throw new InvalidOperationException("已下载的本地视频不存在，无法转入后台上传。");
            var file = new FileInfo(item.TargetPath);
            var candidate = new OneCutBackgroundLocalFileCandidate
            {
                OriginalInput = string.IsNullOrWhiteSpace(item.OriginalInput) ? file.FullName : item.OriginalInput,
                NormalizedValue = string.IsNullOrWhiteSpace(item.NormalizedInput) ? file.FullName : item.NormalizedInput,
                IsVideoId = item.IsVideoId,
                LocalFilePath = file.FullName,
                Title = item.Title,
                Author = item.Author
            };
            // Any receipt, uploaded video id or start time counts as a prior attempt; without one,
            // a plain file candidate is returned.
            bool priorAttempt = receipt != null || !string.IsNullOrWhiteSpace(item.UploadedVideoId) || item.UploadStartedAt.HasValue;
            if (!priorAttempt) return candidate;
            // Ids recorded on the receipt win over those on the task, and the task's values are
            // used only when the receipt lacks them.
            string sourceAdvertiserId = receipt != null && !string.IsNullOrWhiteSpace(receipt.AdvertiserId) ? receipt.AdvertiserId : item.UploadAdvertiserId;
            string sourcePlanId = receipt != null && !string.IsNullOrWhiteSpace(receipt.PlanId) ? receipt.PlanId : item.UploadPlanId;
            // Null is compared as empty, so a prior attempt with no recorded advertiser matches
            // only a call that also passes none.
            if (!string.Equals(sourceAdvertiserId ?? string.Empty, advertiserId ?? string.Empty, StringComparison.Ordinal))
                throw new InvalidOperationException("该视频此前已上传到其他千川账户，不能转入当前账户的队列。");
            if (!string.Equals(sourcePlanId ?? string.Empty, planId ?? string.Empty, StringComparison.Ordinal))
                throw new InvalidOperationException("该视频此前已提交到其他计划，不能改投当前计划。");
            // The file check needs a receipt: a length of 1048576 recorded against a file now
            // 1048577 bytes long, or a different last-write tick, rejects the reuse.
            if (receipt != null && (receipt.FileLength != file.Length || receipt.FileLastWriteUtcTicks != file.LastWriteTimeUtc.Ticks))
                throw new InvalidOperationException("本地视频在上次上传后已变化，不能复用上次的视频标识。");
            // The carried video id and resume file name also prefer the receipt, falling back to
            // the task's video id and the file's current name.
            candidate.PlatformVideoId = receipt != null && !string.IsNullOrWhiteSpace(receipt.VideoId) ? receipt.VideoId : item.UploadedVideoId;
            candidate.SourceAdvertiserId = sourceAdvertiserId;
            candidate.SourcePlanId = sourcePlanId;
            candidate.HasPriorUploadOutcome = true;
            candidate.ResumeUploadFileName = receipt != null && !string.IsNullOrWhiteSpace(receipt.FileName) ? receipt.FileName : file.Name;
            return candidate;
        }

        /// <summary>Retries every failed or cancelled row together, under one limiter sized by the performance mode.</summary>
        private async void RetryFailedTasks()
        {
            // As an async void handler, every exception is caught and logged here, because nothing
            // awaits this method.
            try
            {
                if (shuttingDown || activeRuns > 0) return;
                // Failed and cancelled rows are retried together; upload-failed rows are not
                // selected here.
                List<OneCutTaskItem> retry = items.Where(item => item.Status == OneCutTaskStatus.Failed || item.Status == OneCutTaskStatus.Cancelled).ToList();
                if (retry.Count == 0) return;
                foreach (OneCutTaskItem item in retry)
                {
                    // Progress, speed and error are reset before the run so rows do not show stale
                    // figures while they wait.
                    item.TransitionTo(OneCutTaskStatus.Waiting);
                    item.ProgressPercent = 0;
                    item.DownloadedBytes = 0L;
                    item.BytesPerSecond = 0d;
                    item.ErrorMessage = string.Empty;
                }
                activeRuns++;
                RefreshInputState();
                var limiter = new SemaphoreSlim(OneCutPerformanceModePolicy.DownloadConcurrency(settings));
                try
                {
                    // Whether each row uploads again is decided from its stored shop and plan, so
                    // rows that were download-only stay download-only.
                    await Task.WhenAll(retry.Select(item => RunTaskAsync(item, limiter,
                        !string.IsNullOrWhiteSpace(item.UploadShop) && !string.IsNullOrWhiteSpace(item.UploadPlan))));
                }
                finally
                {
                    limiter.Dispose();
                    activeRuns--;
                    RefreshInputState();
                    RefreshTaskState();
                }
            }
            catch (Exception error)
            {
                BrowserStability.Log("event-boundary", error);
            }
        }

        private void HandleTaskOperation(object sender, DataGridViewCellEventArgs e)
        {
            // Only clicks on button columns act; header clicks and other cells are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || !(taskGrid.Columns[e.ColumnIndex] is DataGridViewButtonColumn)) return;
            var item = taskGrid.Rows[e.RowIndex].DataBoundItem as OneCutTaskItem;
            // A background queue row acts as its row on the web page does.
            if (item != null && backgroundRows.ContainsKey(item.Id ?? string.Empty)) ExecuteBackgroundWebTaskAction(item.Id.Substring("background:".Length));
            else ExecuteWebTaskAction(item);
        }

        /// <summary>
        /// The stage column is coloured by outcome: red for failures, green once uploaded. A
        /// background queue row shows the queue's own words for its video, stage and operation.
        /// </summary>
        private void HandleTaskFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var item = taskGrid.Rows[e.RowIndex].DataBoundItem as OneCutTaskItem;
            if (item == null) return;
            string property = taskGrid.Columns[e.ColumnIndex].DataPropertyName;
            Dictionary<string, object> background;
            // For queue rows, only the video, stage and operation columns are replaced with the
            // queue's values; other columns keep their bound values.
            if (backgroundRows.TryGetValue(item.Id ?? string.Empty, out background))
                e.Value = property == "VideoInfoDisplay" ? WebMessageText(background, "title") + "  ·  " + WebMessageText(background, "author")
                    : property == "StageDisplay" ? WebMessageText(background, "stage")
                    : property == "OperationText" ? WebMessageText(background, "operation") : e.Value;
            // Colour applies only to the stage column. It follows the item's status whether or not
            // the row comes from the queue, and any other status keeps the default colour.
            if (property != "StageDisplay") return;
            if (item.Status == OneCutTaskStatus.Failed || item.Status == OneCutTaskStatus.UploadFailed) e.CellStyle.ForeColor = Color.FromArgb(224, 92, 75);
            else if (item.Status == OneCutTaskStatus.UploadCompleted || item.Status == OneCutTaskStatus.Completed) e.CellStyle.ForeColor = Color.FromArgb(24, 165, 115);
        }

        /// <summary>The progress column is drawn as a bar; the video column shows the cover beside the text.</summary>
        private void HandleTaskCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var item = taskGrid.Rows[e.RowIndex].DataBoundItem as OneCutTaskItem;
            if (item == null) return;
            string property = taskGrid.Columns[e.ColumnIndex].DataPropertyName;
            if (property == "ProgressDisplay")
            {
                // The progress cell is always drawn by hand; marking it handled stops the grid
                // from drawing its text over the bar.
                e.PaintBackground(e.CellBounds, false);
                PaintProgressCell(e.Graphics, e.CellBounds, item);
                e.Handled = true;
            }
            else if (property == "VideoInfoDisplay")
            {
                Image cover;
                lock (coverImages) coverImages.TryGetValue(item.Id, out cover);
                // Without a cached cover the video cell is left to the grid's default drawing.
                if (cover == null) return;
                e.PaintBackground(e.CellBounds, false);
                // The cover keeps a 9:16 portrait shape inside the row less 12 px; a 60 px row
                // gives a 48 × 27 cover. The height never falls below 16.
                int size = Math.Max(16, e.CellBounds.Height - 12);
                var coverBounds = new Rectangle(e.CellBounds.Left + 8, e.CellBounds.Top + 6, size * 9 / 16, size);
                e.Graphics.DrawImage(cover, coverBounds);
                // The text starts 8 px right of the cover, and its width is kept at least 1 so a
                // narrow column still gives a valid rectangle.
                DrawTaskLeftAlignedText(e.Graphics, Convert.ToString(e.FormattedValue, CultureInfo.CurrentCulture),
                    new Rectangle(coverBounds.Right + 8, e.CellBounds.Top, Math.Max(1, e.CellBounds.Right - coverBounds.Right - 12), e.CellBounds.Height),
                    e.CellStyle.ForeColor, e.CellStyle.Font, 0);
                e.Handled = true;
            }
        }

        /// <summary>A visual-QA row: finished states carry a target file name under the output folder.</summary>
        private OneCutTaskItem CreateQaItem(string title, string author, OneCutTaskStatus status, long totalBytes, long downloadedBytes, int percent, string error)
        {
            // Ids start with "qa-", which is how ApplyQaCoverFixtures finds these rows.
            return new OneCutTaskItem
            {
                Id = "qa-" + Guid.NewGuid().ToString("N"),
                Title = title,
                Author = author,
                Status = status,
                TotalBytes = totalBytes,
                DownloadedBytes = downloadedBytes,
                ProgressPercent = percent,
                ErrorMessage = error ?? string.Empty,
                OriginalInput = "https://v.douyin.com/qa-one-cut/",
                NormalizedInput = "https://v.douyin.com/qa-one-cut/",
                OutputDirectory = settings.OutputDirectory,
                TargetPath = percent >= 100 ? Path.Combine(settings.OutputDirectory ?? string.Empty, title) : string.Empty,
                CreatedAt = DateTime.Now
            };
        }

        /// <summary>Visual-QA rows get drawn covers, so each QA state shows its covers without a network.</summary>
        private void ApplyQaCoverFixtures()
        {
            Color[] tones = { Color.FromArgb(52, 120, 246), Color.FromArgb(24, 165, 115), Color.FromArgb(242, 153, 74), Color.FromArgb(155, 89, 182) };
            int index = 0;
            // Tones are assigned in turn over the QA rows, so the fifth row reuses the first tone.
            foreach (OneCutTaskItem item in items.Where(value => (value.Id ?? string.Empty).StartsWith("qa-", StringComparison.Ordinal)))
            {
                // Each bitmap is 90 × 160, the same 9:16 shape the cell painter draws covers at,
                // filled with a gradient from the tone to white.
                var cover = new Bitmap(90, 160);
                using (Graphics graphics = Graphics.FromImage(cover))
                using (var brush = new LinearGradientBrush(new Rectangle(0, 0, 90, 160), tones[index % tones.Length], Color.White, 90F))
                    graphics.FillRectangle(brush, 0, 0, 90, 160);
                // Any cover already cached for the row is replaced.
                lock (coverImages) coverImages[item.Id] = cover;
                index++;
            }
        }

        /// <summary>Which material-manager tasks a repair may start from: manual repair needs a confirmed size rejection, automatic one a retryable one.</summary>
        private static bool IsMaterialRepairSource(OneCutBackgroundMaterialTask task, bool manual)
        {
            // Manual repair uses the coordinator's manual-repair test; automatic repair uses its
            // retry test.
            return manual ? OneCutBackgroundCoordinator.CanManuallyRepairMaterial(task) : OneCutBackgroundCoordinator.CanRepairMaterialRetry(task);
        }

        /// <summary>Pending material ids already queued as background tasks under their assigned name.</summary>
        private HashSet<string> materialTaskIds
        {
            // The set is rebuilt on every read. Tasks with no snapshot or no assigned name add an
            // empty string, so the set can contain "". Lookups are ordinal and case-sensitive.
            get { return new HashSet<string>(MaterialTasks().Select(task => task.Snapshot == null ? string.Empty : task.Snapshot.AssignedUploadMaterialName ?? string.Empty), StringComparer.Ordinal); }
        }
}
}
