/*
 * Builds and runs the one-cut workspace form: the constructor creates every piece of shared state,
 * loads stored settings, builds the UI and wires timer and window events that keep the task grid
 * and upload targets current. RequestShutdown runs when the form closes and tears down in a fixed
 * order: it cancels task tokens, releases pause gates, cancels the upload and preflight, stops
 * cover loads, disposes cover images and saves the task list. Upload progress is written as
 * tab-separated lines to a log under the data root. The remaining members load fixed visual-test
 * scenarios and expose grid and button metrics, and only do so when the UI test mode is enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto {
    internal sealed partial class OneCutDownloadForm : Form {
        /// <summary>
        /// Every collection, lock and limiter is created before BuildUi, because BuildUi and the
        /// refresh calls after it run against this state. A null resolver or download service is
        /// replaced by a built-in fallback. The other providers are stored as given and may stay
        /// null, and the code below checks the coordinator and the plan refresh provider before it
        /// uses them.
        /// </summary>
        internal OneCutDownloadForm(string dataRoot, IOneCutVideoResolver videoResolver,
                                    IOneCutDownloadService downloadService,
                                    Func<string, IEnumerable<string>> qianchuanPlanProvider = null,
                                    Func<IEnumerable<string>> loggedShopProvider = null,
                                    Func<string, string, string> qianchuanPlanIdProvider = null,
                                    Func<string, string> qianchuanAdvertiserIdProvider = null,
                                    Func<string, string> qianchuanSessionSlotProvider = null,
                                    OneCutQianchuanUploadHandler uploadHandler = null,
                                    OneCutBackgroundCoordinator coordinator = null,
                                    Func<IList<OneCutAccountOption>> accountOptionsProvider = null,
                                    Func<string, IList<OneCutPlanOption>> planOptionsProvider = null,
                                    Func<string, Task<bool>> planRefreshProvider = null) {
            items = new BindingList<OneCutTaskItem>();
            taskRows = new BindingList<OneCutTaskItem>();
            // Background rows use exact, case-sensitive keys, while the account and plan maps
            // further down ignore case.
            backgroundRows = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            cancellations = new Dictionary<string, CancellationTokenSource>();
            pauseGates = new Dictionary<string, OneCutPauseGate>();
            coverImages = new Dictionary<string, Image>(StringComparer.Ordinal);
            coverLoadsInFlight = new HashSet<string>(StringComparer.Ordinal);
            coverLoadAttempted = new HashSet<string>(StringComparer.Ordinal);
            coverMetadataLoadsInFlight = new HashSet<string>(StringComparer.Ordinal);
            coverMetadataLoadAttempted = new HashSet<string>(StringComparer.Ordinal);
            // Cover metadata loads share a semaphore with two slots, so at most two holders run at
            // once, and a Release beyond two throws SemaphoreFullException.
            coverMetadataLimiter = new SemaphoreSlim(2, 2);
            coverLoadCancellation = new CancellationTokenSource();
            backgroundAccountKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            lastResponsiveScale = 1F;
            lastBackgroundPlanRefreshAccountId = string.Empty;
            lastBackgroundPlanRefreshSucceededAccountId = string.Empty;
            backgroundPlanRefreshTimedOutScope = string.Empty;
            backgroundPlanRefreshMessage = "计划同步后保留，更新请点击“刷新计划”";
            synchronizedBackgroundPlanAccounts = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            retainedBackgroundPlanLists = new Dictionary<string, OneCutPlanListSnapshot>(StringComparer.OrdinalIgnoreCase);
            loadedBackgroundPlanListScopes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            backgroundPlanRefreshScope = string.Empty;
            backgroundPlanRefreshRequests = new Dictionary<string, Task<bool>>(StringComparer.OrdinalIgnoreCase);
            lockedPlanVerificationAccountId = string.Empty;
            lockedPlanVerificationPlanId = string.Empty;
            // Upload work shares a single-slot semaphore, so at most one holder is in the guarded
            // section at a time.
            uploadLimiter = new SemaphoreSlim(1, 1);
            uploadCancellationStateSync = new object();
            uploadDiagnosticSync = new object();
            legacySessionRetrySync = new object();
            scheduledLegacySessionRetries = new HashSet<string>(StringComparer.Ordinal);
            uploadCancellationReason = string.Empty;
            uploadTargetSelectionToken = string.Empty;
            uploadSessionPreflightSync = new object();
            // The session preflight starts as a not_checked placeholder result, and it stays that
            // way until a real check replaces it.
            uploadSessionPreflight = new OneCutUploadSessionCheckResult {
                Status = "not_checked", Code = "NOT_CHECKED", Message = "请选择店铺和计划后检查上传会话。"
            };
            inlineBackgroundBatchId = string.Empty;
            cachedPresentationRevision = -1L;
            materialAccountId = "";
            materialPlanId = "";
            materialTitle = "";
            materialUseFileName = true;
            materialThumbnails = new Dictionary<string, string>();
            materialThumbnailGate = new SemaphoreSlim(1, 1);
            materialPending = new Dictionary<string, string>();
            materialOriginalPaths = new Dictionary<string, string>();
            materialPendingOrder = new Dictionary<string, long>();
            materialPendingNames = new Dictionary<string, string[]>();
            materialNotice = "选择视频或文件夹，将本地素材上传到千川。";
            materialRepairItems = new List<MaterialRepairItem>();
            materialRepairBlocked = new HashSet<string>();
            materialRepairStoppedIds = new HashSet<string>();
            // Fallbacks mean that resolver and downloader are never null after construction, even
            // when the caller passes null.
            resolver = videoResolver ?? new UnavailableOneCutVideoResolver();
            downloader = downloadService ?? new HttpOneCutDownloadService();
            mainDataRoot = dataRoot;
            planProvider = qianchuanPlanProvider;
            shopProvider = loggedShopProvider;
            planIdProvider = qianchuanPlanIdProvider;
            advertiserIdProvider = qianchuanAdvertiserIdProvider;
            sessionSlotProvider = qianchuanSessionSlotProvider;
            qianchuanUploadHandler = uploadHandler;
            backgroundCoordinator = coordinator;
            backgroundAccountOptionsProvider = accountOptionsProvider;
            backgroundPlanOptionsProvider = planOptionsProvider;
            backgroundPlanRefreshProvider = planRefreshProvider;
            // The store is built from dataRoot and settings are loaded before the UI is built.
            // Visual-test fixtures are cleared from the store on every normal start.
            store = new OneCutStore(dataRoot);
            settings = store.LoadSettings();
            if(!Program.OneCutUiQaEnabled) store.RemoveVisualQaFixtures();
            Text="一刀不剪";
            AccessibleName = "一刀不剪工作区";
            MinimumSize = new Size(920, 640);
            // Automatic scaling is turned off, and sizing is handled by ApplyResponsiveLayout,
            // whose last scale starts at 1.
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            AppTheme.ApplyForm(this);
            BuildUi();
            // Every size change re-runs the responsive layout.
            SizeChanged += delegate{ApplyResponsiveLayout();};
            RefreshUploadTargets(false);
            LoadHistory();
            ApplyPlaceholder();
            RefreshInputState();
            RefreshTaskState();
            // The grid and counts follow the background queue while the page is shown: a change
            // of the queue's presentation revision is drawn at the next tick.
            if(backgroundCoordinator != null) {
                // Each tick checks the queue every 500 ms. shownRevision lives in the closure and
                // starts at -1, so the first visible tick redraws unless the revision also happens
                // to be -1. The timer is disposed together with the form.
                var queueTimer = new System.Windows.Forms.Timer { Interval = 500 };
                long shownRevision = -1L;
                queueTimer.Tick += delegate {
                    if(!Visible || backgroundCoordinator.PresentationRevision == shownRevision) return;
                    shownRevision = backgroundCoordinator.PresentationRevision;
                    RefreshTaskState();
                };
                queueTimer.Start();
                Disposed += delegate { queueTimer.Dispose(); };
            }
            // Closing the form always goes through RequestShutdown. That method guards itself, so
            // a later explicit call does nothing.
            FormClosing += delegate{RequestShutdown();};
            // The refresh is posted with BeginInvoke, so it runs after the Shown handler returns
            // and not inside it. The plan refresh is started without being awaited.
            Shown += delegate {
                if(IsDisposed || Disposing) return;
                BeginInvoke((MethodInvoker)delegate{
                    RefreshUploadTargets(true);
                    ApplyResponsiveLayout();
                    if(backgroundPlanRefreshProvider != null) RefreshPlansFromHostAsync(false);
                });
            };
            // BeginInvoke needs a window handle, so the handler returns early without one.
            // Visibility and disposal are checked again inside the posted delegate, because they
            // can change before it runs.
            VisibleChanged += delegate {
                if(!Visible || IsDisposed || Disposing || !IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate {
                    if(Visible && !IsDisposed && !Disposing) {
                        RefreshUploadTargets(true);
                        ApplyResponsiveLayout();
                        if(backgroundPlanRefreshProvider != null) RefreshPlansFromHostAsync(false);
                    }
                });
            };
        }

        /// <summary>
        /// This overload supplies only the background-queue dependencies and passes null for the
        /// six plan, shop, id, session-slot and upload-handler parameters.
        /// </summary>
        internal OneCutDownloadForm(string dataRoot, IOneCutVideoResolver videoResolver,
                                    IOneCutDownloadService downloadService,
                                    OneCutBackgroundCoordinator coordinator,
                                    Func<IList<OneCutAccountOption>> accountOptionsProvider,
                                    Func<string, IList<OneCutPlanOption>> planOptionsProvider,
                                    Func<string, Task<bool>> planRefreshProvider)
            : this(dataRoot, videoResolver, downloadService, null, null, null, null, null, null,
                   coordinator, accountOptionsProvider, planOptionsProvider, planRefreshProvider) {
        }

        /// <summary>
        /// The shuttingDown flag makes repeated calls do nothing. Each step sits in its own try
        /// block, so one failure is logged and the remaining steps still run. The dictionaries are
        /// copied with ToList before iterating, so a cancellation callback that changes them cannot
        /// break the loop. Pause gates are resumed only after all tokens are cancelled, so anything
        /// a gate releases already sees a cancelled token. Tasks are saved last and are skipped in
        /// test mode.
        /// </summary>
        public void RequestShutdown() {
            if(shuttingDown) return;
            shuttingDown = true;
            foreach(CancellationTokenSource cts in cancellations.Values.ToList()) {
                try { cts.Cancel(); } catch(Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:4962 OneCutDownloadForm.RequestShutdown"); }
            }
            foreach(OneCutPauseGate gate in pauseGates.Values.ToList()) {
                try { gate.Resume(); } catch(Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:4966 OneCutDownloadForm.RequestShutdown"); }
            }
            CancelActiveUpload("程序正在关闭");
            CancelUploadSessionPreflight();
            try { coverLoadCancellation.Cancel(); } catch(Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:4970 OneCutDownloadForm.RequestShutdown"); }
            // Cover images are disposed before the cache and the in-flight and attempted sets are
            // cleared, so nothing still holds an image after shutdown.
            foreach(Image image in coverImages.Values.ToList()) {
                try { image.Dispose(); } catch(Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:4973 OneCutDownloadForm.RequestShutdown"); }
            }
            coverImages.Clear();
            coverLoadsInFlight.Clear();
            coverLoadAttempted.Clear();
            coverMetadataLoadsInFlight.Clear();
            coverMetadataLoadAttempted.Clear();
            if(!Program.OneCutUiQaEnabled) {
                try { store.SaveTasks(items.ToList()); } catch(Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:4982 OneCutDownloadForm.RequestShutdown"); }
            }
        }

        /// <summary>
        /// The active source is read and the reason is recorded under the lock, but Cancel is
        /// called outside it, so registered callbacks run without holding the lock. The reason is
        /// written only while the source is not yet cancelled, which keeps the first reason. A
        /// blank reason becomes the default user-cancel text, and others are trimmed: " 程序正在关闭 " is
        /// stored as "程序正在关闭". With no active upload the method records nothing and returns.
        /// </summary>
        private void CancelActiveUpload(string reason) {
            CancellationTokenSource active;
            lock(uploadCancellationStateSync) {
                active = uploadCancellation;
                if(active != null && !active.IsCancellationRequested) {
                    uploadCancellationReason = string.IsNullOrWhiteSpace(reason)
                        ? "用户取消上传" : reason.Trim();
                }
            }
            if(active == null) return;
            try { active.Cancel(); } catch(Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:4996 OneCutDownloadForm.CancelActiveUpload"); }
        }

        /// <summary>
        /// When no reason was ever recorded, the method returns a generic upstream-cancel text, so
        /// callers always get a non-blank string.
        /// </summary>
        private string ReadUploadCancellationReason() {
            lock(uploadCancellationStateSync) {
                return string.IsNullOrWhiteSpace(uploadCancellationReason)
                    ? "上游任务发出取消信号" : uploadCancellationReason;
            }
        }

        /// <summary>
        /// Each record is one line of seven tab-separated fields: local ISO "o" timestamp, phase,
        /// item id, shop, plan, operation id and message. The clean delegate turns each run of CR,
        /// LF or tab into a single space and trims, so "a\r\n\tb" becomes "a b" and no field can
        /// add a line or a column. A null item gives empty fields. Every failure is logged and
        /// swallowed, so writing a diagnostic never throws to the caller.
        /// </summary>
        private void AppendUploadDiagnostic(OneCutTaskItem item, string phase, string message) {
            try {
                Func<string, string> clean = delegate (string value) {
                    return Regex.Replace(value ?? string.Empty, @"[\r\n\t]+", " ").Trim();
                };
                string line = string.Join("\t", new[] {
                    DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                    clean(phase),
                    clean(item == null ? string.Empty : item.Id),
                    clean(item == null ? string.Empty : item.UploadShop),
                    clean(item == null ? string.Empty : item.UploadPlan),
                    clean(item == null ? string.Empty : item.UploadOperationId),
                    clean(message)
                }) + Environment.NewLine;
                // When mainDataRoot is null, the path becomes relative and resolves against the
                // current directory.
                string path = Path.Combine(mainDataRoot ?? string.Empty, "one_cut", "upload_operations.log");
                // The per-form lock serializes directory creation and appends, so lines from
                // concurrent uploads are not interleaved. The file is written as UTF-8 without a
                // byte order mark.
                lock(uploadDiagnosticSync) {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line, new System.Text.UTF8Encoding(false));
                }
            } catch(Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:5032 OneCutDownloadForm.AppendUploadDiagnostic"); }
        }

        /// <summary>
        /// This can be called from any thread. Off the UI thread the refresh is posted with
        /// BeginInvoke. If no handle exists yet, the request is dropped. If the form is torn down
        /// between the checks and the post, the ObjectDisposedException or
        /// InvalidOperationException is logged and ignored.
        /// </summary>
        public void RefreshUploadTargetsFromHost() {
            if(IsDisposed || Disposing) return;
            if(InvokeRequired) {
                if(!IsHandleCreated) return;
                try { BeginInvoke((MethodInvoker)delegate {
                    if(!IsDisposed && !Disposing) RefreshUploadTargets(true);
                }); }
                catch(ObjectDisposedException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:5051 OneCutDownloadForm.RefreshUploadTargetsFromHost"); }
                catch(InvalidOperationException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:5052 OneCutDownloadForm.RefreshUploadTargetsFromHost"); }
                return;
            }
            RefreshUploadTargets(true);
        }

        /// <summary>
        /// This does nothing outside test mode. Otherwise it cancels running tasks, empties the
        /// list and seeds a fixed scenario chosen by the normalized state: null becomes "initial",
        /// and the value is trimmed and lowercased, so " Analyzed " selects "analyzed". An unknown
        /// state leaves the list empty with the sample link still in the input box.
        /// </summary>
        internal void ApplyVisualQaState(string state) {
            if(!Program.OneCutUiQaEnabled) return;
            foreach(var cts in cancellations.Values.ToList()) {
                try { cts.Cancel(); } catch(Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:5206 OneCutDownloadForm.ApplyVisualQaState"); }
            }
            items.Clear();
            RemovePlaceholder();
            inputBox.Text = "https://v.douyin.com/qa-one-cut/";
            // The initial states share four items, add a failed fifth item unless the state is
            // initial-four, and add five cancelled records for initial-ten. That gives initial 5
            // rows, initial-four 4 and initial-ten 10.
            string mode=(state ?? "initial").Trim().ToLowerInvariant(); if(mode=="initial"||mode=="initial-four"||mode=="initial-ten"){inputBox.Clear();ApplyPlaceholder();items.Add(CreateQaItem("夏季女装卖点展示_001.mp4","已保存到监听文件夹",OneCutTaskStatus.UploadPending,90596966,90596966,52,string.Empty));items.Add(CreateQaItem("商品细节近景_002.mp4","素材正在上传到千川",OneCutTaskStatus.Uploading,67947725,67947725,78,string.Empty));items.Add(CreateQaItem("模特侧身展示_003.mp4","正在获取原视频文件",OneCutTaskStatus.Downloading,95525274,34389098,36,string.Empty));items.Add(CreateQaItem("上身效果对比_004.mp4","已下载，等待进入上传队列",OneCutTaskStatus.UploadPending,77070336,77070336,50,string.Empty));if(mode!="initial-four")items.Add(CreateQaItem("通勤实拍片段_005.mp4","网络中断，等待手动重试",OneCutTaskStatus.UploadFailed,107688755,107688755,67,"网络中断，等待手动重试"));if(mode=="initial-ten"){items.Add(CreateQaItem("任务记录_006.mp4","任务已取消",OneCutTaskStatus.Cancelled,0,0,0,"任务已取消，未写入最终文件。"));items.Add(CreateQaItem("任务记录_007.mp4","任务已取消",OneCutTaskStatus.Cancelled,0,0,0,"任务已取消，未写入最终文件。"));items.Add(CreateQaItem("任务记录_008.mp4","任务已取消",OneCutTaskStatus.Cancelled,0,0,0,"任务已取消，未写入最终文件。"));items.Add(CreateQaItem("任务记录_009.mp4","任务已取消",OneCutTaskStatus.Cancelled,0,0,0,"任务已取消，未写入最终文件。"));items.Add(CreateQaItem("任务记录_010.mp4","任务已取消",OneCutTaskStatus.Cancelled,0,0,0,"任务已取消，未写入最终文件。"));}stepper.SetStep(1,"保存到指定目录");}
            else if (mode == "analyzed") {
                items.Add(CreateQaItem("夏日户外新品实拍", BrandRuntime.Text("创爆优选"), OneCutTaskStatus.Ready, 86507520L, 0L, 0, string.Empty));
                items.Add(CreateQaItem("轻量通勤包完整展示", "品牌旗舰店", OneCutTaskStatus.Ready, 63438848L, 0L, 0, string.Empty));
                stepper.SetStep(2, "已获取 2 条");
            } else if (mode == "downloading") {
                // The received bytes match the progress value: 41523609 / 86507520 ≈ 0.48, shown
                // as 48.
                items.Add(CreateQaItem("夏日户外新品实拍", BrandRuntime.Text("创爆优选"), OneCutTaskStatus.Downloading, 86507520L, 41523609L, 48, string.Empty));
                // 3.0 * 1024 * 1024 gives 3145728 bytes per second.
                items[0].BytesPerSecond = 3.0 * 1024 * 1024;
                items.Add(CreateQaItem("轻量通勤包完整展示", "品牌旗舰店", OneCutTaskStatus.Waiting, 63438848L, 0L, 0, string.Empty));
                stepper.SetStep(3, "正在下载 1 / 2");
            } else if (mode == "completed") {
                items.Add(CreateQaItem("夏日户外新品实拍", BrandRuntime.Text("创爆优选"), OneCutTaskStatus.UploadPending, 86507520L, 86507520L, 100, string.Empty));
                items.Add(CreateQaItem("轻量通勤包完整展示", "品牌旗舰店", OneCutTaskStatus.UploadPending, 63438848L, 63438848L, 100, string.Empty));
                stepper.SetStep(4, "已下载 2 条，等待上传");
            } else if (mode == "error") {
                items.Add(CreateQaItem("等待获取视频信息", string.Empty, OneCutTaskStatus.Failed, 0L, 0L, 0, resolver.AvailabilityMessage));
                stepper.SetStep(1, "解析失败，可重试");
            } else if (mode == "scroll-overflow") {
                // This fills the box with 18 lines numbered 01 to 18 using the "00" format, then
                // puts the caret at the start and scrolls there, so the scrollbar starts at the
                // top.
                inputBox.Lines = Enumerable.Range(1, 18)
                    .Select(delegate(int index) { return "界面滚动验收内容 " + index.ToString("00", CultureInfo.InvariantCulture); }).ToArray();
                inputBox.SelectionStart = 0;
                inputBox.SelectionLength = 0;
                inputBox.ScrollToCaret();
                stepper.SetStep(1, "滚动条视觉验收");
            } else if (mode == "background-submitted") {
                inputBox.Clear();
                ApplyPlaceholder();
                // The batchShortId value is the first eight characters of batchId.
                pendingBackgroundSubmission = new Dictionary<string, object> {
                    { "eventId", "visual-qa-background-submitted" },
                    { "displayName", "A计划" },
                    { "accountName", "示例店铺B" },
                    { "targetPlanName", "1.94" },
                    { "materialCount", 500 },
                    { "batchId", "A8F3C219000000000000000000000000" },
                    { "batchShortId", "A8F3C219" },
                    { "createdAt", DateTime.Now.ToString("o", CultureInfo.InvariantCulture) }
                };
                if(shopBox != null) {
                    shopBox.Items.Clear();
                    shopBox.Items.Add("示例店铺B");
                    shopBox.SelectedIndex = 0;
                }
                if(deliveryTypeBox != null) {
                    // The flag stays true while the delivery options are replaced and selected.
                    // The finally block clears it even if one of those steps throws.
                    refreshingDeliveryTypeOptions = true;
                    try {
                        deliveryTypeBox.Items.Clear();
                        deliveryTypeBox.Items.Add("放量投放");
                        deliveryTypeBox.Items.Add("控成本投放");
                        deliveryTypeBox.SelectedItem = "控成本投放";
                    } finally {
                        refreshingDeliveryTypeOptions = false;
                    }
                }
                if(planBox != null) {
                    planBox.Items.Clear();
                    planBox.Items.Add("1.94");
                    planBox.SelectedIndex = 0;
                }
                OneCutTaskItem firstQaCover = CreateQaItem("#各个大学宿舍环境 #毛毡防潮垫 #床位宿舍", "示例优品精选", OneCutTaskStatus.UploadCompleted, 189687398L, 189687398L, 100, string.Empty);
                firstQaCover.UploadShop = "示例店铺B";
                firstQaCover.UploadPlan = "1.94";
                OneCutTaskItem secondQaCover = CreateQaItem("坚持梳头按摩，真的不一样 #梳头 #梳子", "示例作者", OneCutTaskStatus.UploadCompleted, 91540685L, 91540685L, 100, string.Empty);
                secondQaCover.UploadShop = "示例店铺B";
                secondQaCover.UploadPlan = "1.94";
                items.Add(firstQaCover);
                items.Add(secondQaCover);
                stepper.SetStep(1, "已转入后台，不阻塞当前界面");
            }
            // Cover fixtures are applied after the scenario's items exist.
            ApplyQaCoverFixtures();
            // The service label turns green with the ready text when the resolver is available,
            // and red with the not-configured text otherwise.
            if(serviceStateLabel!=null){serviceStateLabel.Text=resolver.IsAvailable?"●  解析与上传服务已就绪":"●  解析服务未配置";serviceStateLabel.ForeColor=resolver.IsAvailable?Color.FromArgb(24,165,115):Color.FromArgb(224,92,75);}RefreshInputState();RefreshTaskState();
            // The layout is posted rather than run directly, so it runs after the grid has taken
            // in the new rows. A form without a handle skips it.
            if(IsHandleCreated && !IsDisposed && !Disposing) BeginInvoke((MethodInvoker)delegate {
                if(!IsDisposed && !Disposing) ApplyResponsiveLayout();
            });
        }


        /// <summary>
        /// The row index is clamped to the grid's range, so -5 becomes 0 and 99 on a ten-row grid
        /// becomes 9. Layout and Refresh then make the scroll visible at once.
        /// </summary>
        internal void ScrollTasksForVisualQa(int rowIndex) {
            if(!Program.OneCutUiQaEnabled || taskGrid==null || taskGrid.Rows.Count==0) return;
            int safe=Math.Max(0,Math.Min(taskGrid.Rows.Count-1,rowIndex));
            taskGrid.FirstDisplayedScrollingRowIndex=safe;
            taskGrid.PerformLayout();
            taskGrid.Refresh();
        }
        /// <summary>
        /// This returns -1 when the grid is missing or empty, or when reading the property throws.
        /// </summary>
        internal int VisualQaFirstDisplayedTaskRowIndex {
            get { if(taskGrid==null||taskGrid.Rows.Count==0) return -1; try { return taskGrid.FirstDisplayedScrollingRowIndex; } catch { return -1; } }
        }
        internal int VisualQaDisplayedTaskRowCount {
            get { if(taskGrid==null) return 0; try { return taskGrid.DisplayedRowCount(false); } catch { return 0; } }
        }
        /// <summary>
        /// With no rows, the template row height is reported instead.
        /// </summary>
        internal int VisualQaTaskRowHeight { get { return taskGrid==null?0:(taskGrid.Rows.Count>0?taskGrid.Rows[0].Height:taskGrid.RowTemplate.Height); } }
        internal int VisualQaTaskGridHeight { get { return taskGrid==null?0:taskGrid.ClientSize.Height; } }
        internal int VisualQaTaskHeaderHeight { get { return taskGrid==null?0:taskGrid.ColumnHeadersHeight; } }
        internal int VisualQaTaskRowMinimumHeight { get { return taskGrid==null||taskGrid.Rows.Count==0?0:taskGrid.Rows[0].MinimumHeight; } }
        internal int VisualQaCompactTaskTextHeight {
            // Both fonts are created for the call and disposed afterwards. The result is their
            // summed heights plus 2.
            get { using(Font primary=OneCutVisualTheme.TaskPrimaryFont(true)) using(Font secondary=OneCutVisualTheme.TaskSecondaryFont(true)) return primary.Height+secondary.Height+2; }
        }
        internal float VisualQaResponsiveScale { get { return lastResponsiveScale; } }
        internal int VisualQaOutputFolderButtonWidth { get { return outputFolderButton==null?0:outputFolderButton.Width; } }
        internal int VisualQaOutputFolderButtonHeight { get { return outputFolderButton==null?0:outputFolderButton.Height; } }
        internal int VisualQaWatchedFolderButtonWidth { get { return watchedFolderButton==null?0:watchedFolderButton.Width; } }
        internal int VisualQaWatchedFolderButtonHeight { get { return watchedFolderButton==null?0:watchedFolderButton.Height; } }
        /// <summary>
        /// This is true only when both buttons exist and every listed appearance value is equal.
        /// Border widths are floats, so they are compared within 0.001. Colors are compared by
        /// ToArgb, because Color equality also compares names, and named and unnamed colors with
        /// the same value would otherwise differ.
        /// </summary>
        internal bool VisualQaFolderButtonsMatch {
            get {
                return outputFolderButton!=null && watchedFolderButton!=null &&
                    outputFolderButton.Size==watchedFolderButton.Size &&
                    outputFolderButton.Radius==watchedFolderButton.Radius &&
                    Math.Abs(outputFolderButton.BorderWidth-watchedFolderButton.BorderWidth)<0.001F &&
                    outputFolderButton.BorderColor.ToArgb()==watchedFolderButton.BorderColor.ToArgb() &&
                    outputFolderButton.BackColor.ToArgb()==watchedFolderButton.BackColor.ToArgb() &&
                    outputFolderButton.HoverBackColor.ToArgb()==watchedFolderButton.HoverBackColor.ToArgb() &&
                    outputFolderButton.DownBackColor.ToArgb()==watchedFolderButton.DownBackColor.ToArgb() &&
                    outputFolderButton.IconForeColor.ToArgb()==watchedFolderButton.IconForeColor.ToArgb() &&
                    outputFolderButton.IconBackColor.ToArgb()==watchedFolderButton.IconBackColor.ToArgb() &&
                    outputFolderButton.IconBorderColor.ToArgb()==watchedFolderButton.IconBorderColor.ToArgb() &&
                    outputFolderButton.SidebarIcon==watchedFolderButton.SidebarIcon &&
                    outputFolderButton.IconSize==watchedFolderButton.IconSize &&
                    outputFolderButton.SidebarIconLeft==watchedFolderButton.SidebarIconLeft &&
                    outputFolderButton.ShowSurface==watchedFolderButton.ShowSurface;
            }
        }
        /// <summary>
        /// The task filter font is read from the completed-count label. When the label or its font
        /// is missing, these return an empty name and a size of 0.
        /// </summary>
        internal string VisualQaTaskFilterFontFamily { get { return completedCountLabel==null||completedCountLabel.Font==null?"":completedCountLabel.Font.FontFamily.Name; } }
        internal float VisualQaTaskFilterFontSize { get { return completedCountLabel==null||completedCountLabel.Font==null?0F:completedCountLabel.Font.SizeInPoints; } }

    }
}
