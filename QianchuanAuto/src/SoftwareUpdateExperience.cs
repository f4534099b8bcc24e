/*
 * Drives the desktop update experience. A static Start builds the update operations around one
 * client and keeps a single instance. That instance attaches a "check for updates" entry to
 * whichever form the owner delegate returns and polls every 500 ms from a WinForms timer. Each
 * tick maintains entries, shows a pending previous-update result first, then either runs workflow
 * reminders or starts an automatic session check. Session snapshots and workflow changes reach
 * Changed and FlowChanged, which move onto the active form's UI thread, decide whether the notice
 * is wanted, render it and build a workflow when a release is available. The wanted flag, notice
 * and workflow are shared by all these paths, and Dispose unhooks them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static System.String;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class SoftwareUpdateExperience : IDisposable
    {
        /// <summary>
        /// Set by Start; while it is non-null, later Start calls return before creating another
        /// client.
        /// </summary>
        static SoftwareUpdateExperience current;
        /// <summary>
        /// Called on every tick and change to find the form to attach to and follow; it may return
        /// null or a different form over time.
        /// </summary>
        readonly System.Func<Form> owner;
        readonly string version;
        readonly SoftwareUpdateSession session;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 };
        /// <summary>
        /// One entry panel per attached form; Attach's key check prevents duplicates, and Tick
        /// prunes forms that have been disposed.
        /// </summary>
        readonly Dictionary<Form, Panel> entries = new Dictionary<Form, Panel>();
        /// <summary>
        /// Kept beside entries so each form's ControlAdded handler can be unsubscribed when the
        /// form is pruned or at Dispose.
        /// </summary>
        readonly Dictionary<Form, ControlEventHandler> entryAddedHandlers = new Dictionary<Form, ControlEventHandler>();
        SoftwareUpdateNotice notice;
        /// <summary>
        /// wanted means the notice should be shown; availability, automatic failures, manual
        /// checks, reminders and previous results set it, while dismissal or a deferred workflow
        /// clears it.
        /// </summary>
        bool wanted, disposed;
        /// <summary>
        /// Set once a timer check has started and never reset, so later Failed snapshots also open
        /// the notice.
        /// </summary>
        bool automaticStarted;
        DateTime nextCheck;
        readonly System.Action closeForUpdate;
        readonly Func<Task<bool>> ready;
        readonly Func<IDisposable> hold;
        readonly SoftwareUpdateOperations operations;
        /// <summary>
        /// Built only when a snapshot reports an available release and operations exist;
        /// CheckManuallyAsync disposes it when it has failed.
        /// </summary>
        SoftwareUpdateWorkflow workflow;
        readonly Func<Task<SoftwareUpdateResultNotice>> readPrevious;
        readonly Action<SoftwareUpdateResultNotice> acknowledgePrevious;
        readonly Action<string> openInstaller;
        SoftwareUpdateResultNotice previousResult;
        /// <summary>
        /// readingPrevious pauses Tick during the read, previousReadStarted keeps Tick from
        /// starting it again, and previousReadDismissed lets a manual check made meanwhile suppress
        /// the result.
        /// </summary>
        bool readingPrevious, openingInstaller, previousReadDismissed, previousReadStarted;

        /// <summary>
        /// Returns early when an instance exists or owner or close is null. The default blocking
        /// check yields no reasons when ready reports true and no optional component is busy;
        /// otherwise it yields one reason, either the component download or running tasks and
        /// unsaved page content.
        /// </summary>
        internal static void Start(Func<Form> owner, string version, Action close, Func<Task<bool>> ready, Func<IDisposable> hold, Func<Task<string[]>> blockingReasons = null)
        {
            if (current != null || owner == null || close == null) return;
            var client = new DorberelAutoUpdateClient(version);
            var operations = new SoftwareUpdateOperations
            {
                Estimate = client.EstimateDownloadAsync,
                Prepare = client.PrepareAsync,
                Discover = () => Task.Run(() => client.Discover()),
                BlockingReasons = blockingReasons ?? (async () =>
                    ready != null && await ready() && !OptionalComponentFeatures.Busy
                        ? new string[0]
                        : new[] { OptionalComponentFeatures.Busy ? "组件下载" : "运行中的任务或尚未保存的页面内容" }),
                AcquireHold = () => hold?.Invoke(),
                FreezeCommands = () => new SoftwareUpdateWindowHold(),
                Writable = client.CanInstallWithoutElevation,
                RetryLimitReached = client.UpdateRetryLimitReached,
                RequireRestartConfirmation = true,
                Launch = (prepared, latest) =>
                {
                    // The prepared download address is refreshed against the latest release before
                    // launching; the delegate returns null on success and the failure text
                    // otherwise.
                    client.RefreshPreparedDownloadAddress(prepared, latest);
                    return client.TryLaunchUpdater(prepared, out var failure) ? null : failure;
                },
                Close = close
            };
            // Preview delegates are set only when this variable is exactly "1", which turns on the
            // Preview property.
            if (Environment.GetEnvironmentVariable("DORBEREL_UPDATE_DESKTOP_PREVIEW") == "1")
            {
                operations.PreviewDownload = client.PreviewDownloadAsync;
                operations.PreviewCompleted = client.PreviewCompleted;
            }
            // Discovery and the previous-result read both run on the thread pool; the token can
            // stop discovery only before it begins.
            current = new SoftwareUpdateExperience(owner, version, token => Task.Run(() => client.Discover(), token), close, ready, hold, operations, () => Task.Run(() => client.ReadPreviousResult()),
                client.AcknowledgePreviousResult, target =>
                {
                    // Opening a download page throws while local update acceptance is requested;
                    // OpenInstallerAsync catches this and hides the installer button.
                    if (ElleLix.LocalUpdateAcceptance.Requested) throw new InvalidOperationException();
                    Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                });
            current.Start();
        }

        /// <summary>
        /// Stores the collaborators, wraps discover in a session and subscribes to session changes
        /// and timer ticks; nothing runs until Start. Null optional arguments disable the workflow,
        /// the previous-result notice or installer opening respectively.
        /// </summary>
        internal SoftwareUpdateExperience(Func<Form> provider, string currentVersion, Func<CancellationToken, Task<SoftwareUpdateDiscovery>> discover,
            Action close, Func<Task<bool>> safe, Func<IDisposable> acquire, SoftwareUpdateOperations updateOperations = null,
            Func<Task<SoftwareUpdateResultNotice>> previous = null, Action<SoftwareUpdateResultNotice> acknowledge = null, Action<string> open = null)
        {
            owner = provider;
            version = currentVersion;
            closeForUpdate = close;
            ready = safe;
            hold = acquire;
            operations = updateOperations;
            readPrevious = previous;
            acknowledgePrevious = acknowledge;
            openInstaller = open;
            session = new SoftwareUpdateSession(discover);
            session.Changed += Changed;
            timer.Tick += Tick;
        }

        internal SoftwareUpdateSession Session => session;
        internal SoftwareUpdateNotice Notice => notice;
        internal SoftwareUpdateWorkflow Workflow => workflow;
        bool Preview => operations != null && operations.PreviewDownload != null;

        internal void Start()
        {
            // The first automatic check waits 2.5 seconds; Tick compares against this UTC time.
            nextCheck = DateTime.UtcNow.AddMilliseconds(2500);
            Attach(owner());
            timer.Start();
            Application.ApplicationExit += OnExit;
            // Reads the previous result immediately only outside preview mode and off the login
            // form; otherwise Tick starts the read once a non-login form is active.
            if (!Preview && readPrevious != null && !(owner() is DorberelLoginForm)) ShowPreviousResultAsync();
        }

        void Attach(Form form)
        {
            // Null, disposed or already attached forms are ignored, so calling Attach on every
            // tick costs little after the first time.
            if (form == null || form.IsDisposed || entries.ContainsKey(form)) return;
            float scale;
            // Sizes scale by DPI relative to 96, never below 1; at 144 DPI the scale is 1.5 and
            // the login corner becomes 204 by 48 pixels.
            using (var measure = form.CreateGraphics())
                scale = Math.Max(1, measure.DpiX / 96f);

            if (form is DorberelLoginForm)
            {
                var corner = new Panel
                {
                    Name = "softwareUpdateEntry", Width = (int)(136 * scale), Height = (int)(32 * scale),
                    BackColor = System.Drawing.Color.White,
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom
                };
                // Placed 24 scaled pixels from the right edge, flush with the bottom; the anchors
                // keep it there when the form resizes.
                corner.Location = new System.Drawing.Point(form.ClientSize.Width - corner.Width - (int)(24 * scale), form.ClientSize.Height - corner.Height);
                var link = new LinkLabel
                {
                    Name = "checkSoftwareUpdate", Text = "检查更新", Dock = DockStyle.Fill,
                    TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                    LinkBehavior = LinkBehavior.HoverUnderline, LinkColor = SoftwareUpdateNotice.BrandBlue,
                    ActiveLinkColor = SoftwareUpdateNotice.BrandBlue,
                    Font = new System.Drawing.Font("Microsoft YaHei UI", 22 * scale, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel), TabStop = true
                };
                link.LinkClicked += async (sender, args) => await CheckManuallyAsync();
                corner.Controls.Add(link);
                // An empty hidden badge lets Tick read Controls["updateBadge"] on every entry
                // without getting null.
                corner.Controls.Add(new Label { Name = "updateBadge", Text = "", Visible = false, Width = 0 });
                form.Controls.Add(corner);
                corner.BringToFront();
                entries.Add(form, corner);
                // A control added later could cover the corner, so each addition brings it back to
                // the front.
                ControlEventHandler handler = (sender, args) => { if (!disposed && !corner.IsDisposed) corner.BringToFront(); };
                entryAddedHandlers.Add(form, handler);
                form.ControlAdded += handler;
                return;
            }

            var bar = new Panel
            {
                Name = "softwareUpdateEntry", Dock = DockStyle.Top, Height = (int)(46 * scale),
                BackColor = System.Drawing.Color.FromArgb(246, 248, 252), Padding = new Padding(8, 3, 8, 3)
            };
            var button = new Button
            {
                Name = "checkSoftwareUpdate", Text = "检查更新", Dock = DockStyle.Right, Width = (int)(148 * scale),
                FlatStyle = FlatStyle.Flat, Font = new System.Drawing.Font("Microsoft YaHei UI", 22 * scale, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel),
                ForeColor = System.Drawing.Color.FromArgb(30, 75, 140), BackColor = System.Drawing.Color.White
            };
            button.Click += async (sender, args) => await CheckManuallyAsync();
            var badge = new Label
            {
                Name = "updateBadge", Text = "●", ForeColor = System.Drawing.Color.FromArgb(215, 45, 55),
                Dock = DockStyle.Right, Width = 26, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Visible = false, Font = button.Font
            };
            bar.Controls.Add(badge);
            bar.Controls.Add(button);
            form.Controls.Add(bar);
            // Sending the bar to the back makes it dock first, so it claims the top edge ahead of
            // the form's other docked controls.
            bar.SendToBack();
            entries.Add(form, bar);
            // Adding a control changes the z-order, so the bar is pushed back and the layout
            // redone to keep it outermost.
            ControlEventHandler barHandler = (sender, args) =>
            {
                if (!disposed && !bar.IsDisposed)
                {
                    bar.SendToBack();
                    form.PerformLayout();
                }
            };
            entryAddedHandlers.Add(form, barHandler);
            form.ControlAdded += barHandler;
        }

        async void Tick(object sender, EventArgs args)
        {
            // Nothing runs while the previous result is being read, so a check or reminder cannot
            // overwrite that notice.
            if (disposed || readingPrevious) return;
            var active = owner();
            Attach(active);

            // Preview mode only keeps entries and the notice positioned: no previous result,
            // pruning, reminders or automatic checks.
            if (Preview)
            {
                if (active != null && entries.TryGetValue(active, out var previewEntry) && active is DorberelLoginForm) previewEntry.BringToFront();
                if (notice != null && !notice.IsDisposed) notice.Follow(active, wanted);
                return;
            }

            // On the login form only the corner and notice are maintained and no check runs; child
            // index 0 is the front of the z-order.
            if (active is DorberelLoginForm)
            {
                if (entries.TryGetValue(active, out var loginEntry) && active.Controls.GetChildIndex(loginEntry) != 0)
                    loginEntry.BringToFront();
                if (notice != null && !notice.IsDisposed) notice.Follow(active, wanted);
                return;
            }

            if (!previousReadStarted && readPrevious != null)
            {
                ShowPreviousResultAsync();
                return;
            }

            // ToArray copies the disposed forms first, so the dictionaries can be changed inside
            // the loop.
            foreach (var form in entries.Keys.Where(f => f.IsDisposed).ToArray())
            {
                if (entryAddedHandlers.TryGetValue(form, out var handler)) form.ControlAdded -= handler;
                entryAddedHandlers.Remove(form);
                entries.Remove(form);
            }

            // Recreates the notice when it was closed but is still wanted.
            if (wanted && (notice == null || notice.IsDisposed)) EnsureNotice();
            if (notice != null && !notice.IsDisposed) notice.Follow(active, wanted);
            // While a previous result is shown and wanted, badges, reminders and checks wait until
            // it is acknowledged.
            if (previousResult != null && wanted) return;

            if (workflow != null)
            {
                // With a workflow, every entry shows its badge except during installation, and the
                // automatic check is skipped.
                foreach (var entry in entries.Values)
                    entry.Controls["updateBadge"].Visible = workflow.State.Phase != SoftwareUpdatePhase.Installing;
                if (workflow.RemindIfDue())
                {
                    wanted = true;
                    EnsureNotice();
                    notice.RenderFlow(workflow, version);
                    notice.Follow(active, true);
                }
                return;
            }

            // Skipped before the due time or while a check runs; the next one is set 1,800,000 ms
            // (30 minutes) after this one starts.
            if (DateTime.UtcNow < nextCheck || session.Snapshot.Stage == SoftwareUpdateStage.Checking) return;
            nextCheck = DateTime.UtcNow.AddMilliseconds(1800000);
            automaticStarted = true;
            // Results arrive through Changed; cancellation here is swallowed.
            try { await session.CheckAsync(); }
            catch (OperationCanceledException) { }
        }

        internal async Task CheckManuallyAsync()
        {
            if (disposed) return;
            // Prevents a previous-result read still in flight from showing its notice afterwards.
            previousReadDismissed = true;
            AcknowledgePrevious();
            wanted = true;
            EnsureNotice();
            notice.Follow(owner(), true);
            // A finished preview only shows the completion view.
            if (Preview && operations.PreviewCompleted?.Invoke() == true)
            {
                notice.RenderPreviewComplete();
                return;
            }
            // A live, non-failed workflow is shown again instead of rechecking; a failed one is
            // disposed so the new check can build a fresh workflow.
            if (workflow != null && workflow.State.Phase != SoftwareUpdatePhase.Failed)
            {
                notice.RenderFlow(workflow, version);
                return;
            }
            if (workflow != null)
            {
                workflow.Dispose();
                workflow = null;
            }
            try { await session.CheckAsync(); }
            catch (OperationCanceledException) { }
        }

        void EnsureNotice()
        {
            if (notice != null && !notice.IsDisposed) return;
            notice = new SoftwareUpdateNotice();
            // The primary button checks again when there is no workflow or it has failed, and
            // otherwise requests the update and re-renders.
            notice.Check.Click += async (sender, args) =>
            {
                if (workflow == null || workflow.State.Phase == SoftwareUpdatePhase.Failed) await CheckManuallyAsync();
                else
                {
                    await workflow.RequestUpdateAsync();
                    // The await may outlast the instance or the notice, so both are checked again
                    // before rendering.
                    if (!disposed && notice != null && !notice.IsDisposed) notice.RenderFlow(workflow, version);
                }
            };
            notice.Dismiss.Click += (sender, args) => DismissNotice();
            notice.Installer.Click += async (sender, args) => await OpenInstallerAsync();
            // Only a user close counts as dismissal; closes by the program or system leave wanted
            // unchanged.
            notice.FormClosing += (sender, args) =>
            {
                if (args.CloseReason == CloseReason.UserClosing && !disposed) DismissNotice();
            };
            notice.Render(session.Snapshot, version);
        }

        void DismissNotice()
        {
            wanted = false;
            AcknowledgePrevious();
            if (workflow == null) return;
            var phase = workflow.State.Phase;
            // Deferral is skipped while downloading, verifying, ready or preview-complete, so work
            // already underway is not deferred.
            if (phase != SoftwareUpdatePhase.Downloading && phase != SoftwareUpdatePhase.Verifying &&
                phase != SoftwareUpdatePhase.Ready && phase != SoftwareUpdatePhase.PreviewComplete) workflow.Defer();
        }

        void Changed(SoftwareUpdateSnapshot state)
        {
            if (disposed) return;
            var active = owner();
            // The event may arrive off the UI thread; it is dropped without a usable active form
            // and otherwise re-posted to that form's thread.
            if (active == null || active.IsDisposed || !active.IsHandleCreated) return;
            if (active.InvokeRequired) { active.BeginInvoke((MethodInvoker)(() => Changed(state))); return; }
            // An available release always opens the notice; a failure opens it only after an
            // automatic check has started.
            if (state.Stage == SoftwareUpdateStage.Available || (automaticStarted && state.Stage == SoftwareUpdateStage.Failed))
                wanted = true;
            // Quiet states only update a notice that already exists.
            if (!wanted && notice == null) return;
            EnsureNotice();
            notice.Render(state, version);
            notice.Follow(active, wanted);
            if (state.Stage == SoftwareUpdateStage.Available && operations != null)
            {
                // Every Available snapshot builds a new workflow for its release and replaces the
                // current one.
                workflow = new SoftwareUpdateWorkflow(operations, state.Release);
                workflow.Changed += FlowChanged;
                BeginOffer();
            }
        }

        async void BeginOffer()
        {
            // Captured before awaiting, so the result renders only when this workflow is still
            // current after initialization.
            var offeredWorkflow = workflow;
            try
            {
                await offeredWorkflow.InitializeAsync();
                if (!disposed && ReferenceEquals(offeredWorkflow, workflow)) FlowChanged(offeredWorkflow.State);
            }
            catch (OperationCanceledException) { }
        }

        async void ShowPreviousResultAsync()
        {
            previousReadStarted = true;
            // Set before awaiting so Tick stays paused; finally always clears it, and exceptions
            // from the read are swallowed.
            readingPrevious = true;
            try
            {
                var result = await readPrevious();
                // Nothing shows if the instance was disposed, a manual check began meanwhile, or
                // there is no previous result.
                if (disposed || previousReadDismissed || result == null) return;
                previousResult = result;
                wanted = true;
                EnsureNotice();
                // Rendered as a Failed snapshot, then the heading and version text are replaced
                // with previous-attempt wording and its target version.
                notice.Render(new SoftwareUpdateSnapshot(SoftwareUpdateStage.Failed, null, result.Message), version);
                notice.Heading.Text = "上次更新未完成";
                notice.Versions.Text += "\r\n上次更新目标：内部 " + result.TargetVersion;
                notice.Follow(owner(), true);
            }
            catch { }
            finally { readingPrevious = false; }
        }

        void AcknowledgePrevious()
        {
            var known = previousResult;
            if (known == null) return;
            // Cleared before calling the delegate, so each result is acknowledged at most once;
            // delegate exceptions are ignored.
            previousResult = null;
            try { acknowledgePrevious?.Invoke(known); }
            catch { }
        }

        internal async Task OpenInstallerAsync()
        {
            if (disposed || openingInstaller) return;
            // Blocks re-entry while discovery is awaited, and the button stays disabled for that
            // time.
            openingInstaller = true;
            EnsureNotice();
            notice.Installer.Enabled = false;
            // The target comes from the workflow's release, or else from the previous result.
            var target = workflow != null ? workflow.Release.Version : previousResult?.TargetVersion;
            var status = "暂时无法下载，请稍后重试或联系客服。";
            try
            {
                if (!IsNullOrEmpty(target) && operations != null && openInstaller != null)
                {
                    var discovery = await operations.Discover();
                    // Read again after the await; if the workflow or previous result changed
                    // meanwhile, target no longer equals latest and nothing opens.
                    var latest = workflow != null ? workflow.Release.Version : previousResult?.TargetVersion;
                    var address = SoftwareUpdateInstaller.ForTarget(discovery, target);
                    if (!disposed && target == latest && !IsNullOrEmpty(address))
                    {
                        openInstaller(address);
                        status = "已打开下载页面。下载好后，请先退出软件再安装。";
                    }
                    else notice.Installer.Visible = false;
                }
            }
            catch
            {
                status = "暂时无法下载，请稍后重试或联系客服。";
                notice.Installer.Visible = false;
            }
            finally
            {
                openingInstaller = false;
                if (!disposed && notice != null && !notice.IsDisposed)
                {
                    notice.Installer.Enabled = true;
                    // The detail shows the workflow message, else the previous-result message,
                    // else the session message, then the status, which stays the failure text
                    // unless the page opened.
                    notice.Detail.Text = (workflow != null ? workflow.State.Message : previousResult == null ? session.Snapshot.Message : previousResult.Message) + "\r\n" + status;
                }
            }
        }

        void FlowChanged(SoftwareUpdateFlowState state)
        {
            if (disposed || workflow == null) return;
            var active = owner();
            if (active == null || active.IsDisposed || !active.IsHandleCreated) return;
            if (active.InvokeRequired) { active.BeginInvoke((MethodInvoker)(() => FlowChanged(state))); return; }
            // A deferred workflow turns wanted off, so the notice is followed as not wanted.
            if (workflow.Deferred) wanted = false;
            EnsureNotice();
            notice.RenderFlow(workflow, version);
            notice.Follow(active, wanted);
        }

        void OnExit(object sender, EventArgs args) { Dispose(); }

        public void Dispose()
        {
            // Repeated calls return here; the timer stops first so no more ticks fire, then
            // events, session, workflow, notice and entry panels are released.
            if (disposed) return;
            disposed = true;
            timer.Stop();
            timer.Dispose();
            Application.ApplicationExit -= OnExit;
            session.Changed -= Changed;
            session.Dispose();
            if (workflow != null) workflow.Dispose();
            if (notice != null && !notice.IsDisposed) notice.Finish();
            foreach (var pair in entryAddedHandlers)
                pair.Key.ControlAdded -= pair.Value;
            entryAddedHandlers.Clear();
            foreach (var entry in entries)
                if (!entry.Value.IsDisposed)
                    entry.Value.Dispose();
            entries.Clear();
        }
    }
}
