/*
 * Holds the ownership and status rules for material-manager upload tasks, plus inline WinForms
 * panels that stand in for message boxes. MaterialManagerPolicy decides whether a task belongs to
 * this workspace by reading "source_workspace" from the task's upload-parameter JSON, and builds
 * every other check on that test. It also assigns upload names and titles, rewrites parameter
 * JSON, maps an upload setting to a request, and turns platform responses into size-failure
 * verdicts. InlineWorkspaceFeedback docks a notice strip at the bottom of a form, or lays a
 * confirmation panel over the whole form. While a confirmation is open, the form's other controls
 * are disabled, and a Task is resolved when the user chooses or when the form closes, is disposed
 * or is hidden.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto {
    internal static class MaterialManagerPolicy {
        internal const string Source = "material-manager";
        /// <summary>
        /// Gives each id that has no assignment yet the pair [names[index % length], names[0]]. The
        /// index moves on for ids that are already assigned, so each id's name depends only on its
        /// position. Example: names {A,B} and ids x,y,z give x:[A,A], y:[B,A], z:[A,A]. An empty
        /// names array leaves the assignments untouched.
        /// </summary>
        internal static void FreezeUploadNames(IEnumerable<string> orderedIds, string[] names, IDictionary<string, string[]> assignments) {
            if (names.Length == 0) { return; }
            int index = 0;
            foreach (string id in orderedIds) {
                if (!assignments.ContainsKey(id)) {
                    assignments[id] = new[] { names[index % names.Length], names[0] };
                }
                index++;
            }
        }
        /// <summary>
        /// Returns the JSON unchanged unless the assignment has exactly two entries and a non-empty
        /// first one. Otherwise the first entry becomes the upload name, the second becomes both
        /// title texts, and the title mode is forced to manual.
        /// </summary>
        internal static string WithUploadName(string json, string[] assignment) {
            if (assignment == null || assignment.Length != 2 || string.IsNullOrEmpty(assignment[0])) {
                return json;
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> parameters = serializer.Deserialize<Dictionary<string, object>>(json);
            parameters["material_upload_name"] = assignment[0];
            parameters["title_initial_manual_text"] = assignment[1];
            parameters["title_manual_text"] = assignment[1];
            parameters["title_mode"] = "manual";
            return serializer.Serialize(parameters);
        }
        /// <summary>
        /// Any value outside 0..10 falls back to 0.
        /// </summary>
        internal static int UploadChoice(int value) { return value < 0 || value > 10 ? 0 : value; }
        /// <summary>
        /// A value of 0 means smart mode with a per-account concurrency of 3, and 1..10 means
        /// custom mode with that concurrency. Example: 5 gives custom/5, while 12 is clamped to 0
        /// and gives smart/3.
        /// </summary>
        internal static void ApplyUploadChoice(OneCutBackgroundBatchRequest request, int value) {
            value = UploadChoice(value);
            request.PerformanceMode = value == 0 ? "smart" : "custom";
            request.UploadConcurrencyPerAccount = value == 0 ? 3 : value;
        }
        /// <summary>
        /// Null JSON is read as an empty object. Invalid JSON, a non-object root or a missing or
        /// different source_workspace all yield false.
        /// </summary>
        internal static bool Owns(string json) {
            try {
                Dictionary<string, object> parameters = new JavaScriptSerializer().DeserializeObject(json ?? "{}") as Dictionary<string, object>;
                return parameters != null && parameters.ContainsKey("source_workspace") && Convert.ToString(parameters["source_workspace"]) == Source;
            } catch { return false; }
        }
        internal static bool Owns(OneCutBackgroundMaterialTask task) {
            return task != null && task.Snapshot != null && Owns(task.Snapshot.UploadParametersJson);
        }
        /// <summary>
        /// An owned task with no target plan id is treated as upload-to-library only.
        /// </summary>
        internal static bool LibraryOnly(OneCutBackgroundMaterialTask task) {
            return Owns(task) && string.IsNullOrWhiteSpace(task.Snapshot.TargetPlanId);
        }
        /// <summary>
        /// Only owned tasks in one of the three finished states may be cleared.
        /// </summary>
        internal static bool CanClear(OneCutBackgroundMaterialTask task) {
            return Owns(task) && (task.Status == OneCutBackgroundTaskStatus.Succeeded
                || task.Status == OneCutBackgroundTaskStatus.Failed
                || task.Status == OneCutBackgroundTaskStatus.Cancelled);
        }
        /// <summary>
        /// Every check must pass for a rejection to count as explicit. The evidence type must be
        /// PLATFORM_SIZE_REJECTED, the HTTP status must be 2xx yet the platform must not have
        /// accepted it, the platform code must be non-empty and not "0", and the stage must be one
        /// of the two upload stages. The response hash must be 64 characters, and the file hash
        /// that was rejected must equal the task's current fingerprint. That last check stops a
        /// rejection recorded for an earlier file from applying to a replaced one.
        /// </summary>
        internal static bool HasExplicitSizeFailure(OneCutBackgroundMaterialTask task) {
            if (!Owns(task) || task.Status != OneCutBackgroundTaskStatus.Failed) { return false; }
            OneCutRemoteEvidence evidence = task.MaterialRemoteSizeRejection;
            if (evidence == null || evidence.FailureType != "PLATFORM_SIZE_REJECTED" || evidence.HttpStatus < 200 || evidence.HttpStatus >= 300
                || evidence.Accepted || string.IsNullOrEmpty(evidence.PlatformCode) || evidence.PlatformCode == "0") {
                return false;
            }
            if (evidence.Stage != "direct-upload" && evidence.Stage != "browser-response") { return false; }
            if (string.IsNullOrEmpty(evidence.ResponseSha256) || evidence.ResponseSha256.Length != 64 || string.IsNullOrEmpty(task.FileFingerprintSha256)
                || task.MaterialRemoteRejectedFileSha256 != task.FileFingerprintSha256) { return false; }
            return MaterialPlatformVerdict.IsExplicitSizeMessage(evidence.FailureReason);
        }
        /// <summary>
        /// Requires both that the coordinator allows automatic repair and that the manual repair
        /// file exists on disk.
        /// </summary>
        internal static bool NeedsVideoPrepare(OneCutBackgroundMaterialTask task) {
            return OneCutBackgroundCoordinator.CanMaterialAutomaticRepairRecover(task) && File.Exists(task.MaterialManualRepairPath);
        }
        /// <summary>
        /// Checks in order that the file exists, that it is non-empty and that one byte can be read
        /// under shared read access. Each failure throws InvalidOperationException with a message
        /// meant for the user.
        /// </summary>
        internal static void ValidateFile(string path) {
            FileInfo file = new FileInfo(path);
            if (!file.Exists) { throw new InvalidOperationException("所选视频不存在，请重新选择。"); }
            if (file.Length == 0) { throw new InvalidOperationException("本地文件为空，请重新选择。"); }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.ReadByte() < 0) { throw new InvalidOperationException("本地文件不可读取。"); }
            }
        }
        /// <summary>
        /// Returns a user-facing reason only for an owned failed task with
        /// VIDEO_METADATA_INCOMPLETE and a platform video id. Every other case returns "".
        /// </summary>
        internal static string ReadbackSizeFailureReason(OneCutBackgroundMaterialTask task) {
            if (!Owns(task) || task.Status != OneCutBackgroundTaskStatus.Failed || task.ErrorCode != "VIDEO_METADATA_INCOMPLETE" || string.IsNullOrEmpty(task.PlatformVideoId)) {
                return "";
            }
            // Only the most recent video-info evidence is used, and it must belong to this video
            // id, be accepted with HTTP 200 and code "0", and carry a 64-digit hex hash.
            OneCutRemoteEvidence evidence = (task.RemoteEvidence ?? new List<OneCutRemoteEvidence>()).LastOrDefault(v => v != null && v.Stage == "video-info");
            if (evidence == null || evidence.VideoId != task.PlatformVideoId || !evidence.Accepted || evidence.HttpStatus != 200 || evidence.PlatformCode != "0"
                || string.IsNullOrEmpty(evidence.ResponseSha256) || evidence.ResponseSha256.Length != 64 || !evidence.ResponseSha256.All(Uri.IsHexDigit)) {
                return "";
            }
            try {
                Dictionary<string, object> metadata = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(evidence.ResponseShape ?? "{}");
                object exists, rawWidth, rawHeight, image;
                int width, height, imageMode;
                // The response shape must report videoObject as true and give integer width,
                // height and imageModeNumeric values. Non-positive sizes, or an image mode above
                // 0, produce no reason.
                if (metadata == null || !metadata.TryGetValue("videoObject", out exists) || !object.Equals(exists, true)
                    || !metadata.TryGetValue("width", out rawWidth) || !metadata.TryGetValue("height", out rawHeight)
                    || !metadata.TryGetValue("imageModeNumeric", out image)
                    || !int.TryParse(Convert.ToString(rawWidth, System.Globalization.CultureInfo.InvariantCulture), out width)
                    || !int.TryParse(Convert.ToString(rawHeight, System.Globalization.CultureInfo.InvariantCulture), out height)
                    || !int.TryParse(Convert.ToString(image, System.Globalization.CultureInfo.InvariantCulture), out imageMode)
                    || width <= 0 || height <= 0 || imageMode > 0) {
                    return "";
                }
                // Square sizes count as landscape.
                bool landscape = width >= height;
                // Landscape uses width bounds 1280–2560 and height bounds 720–1440, and portrait
                // swaps them. Example: 1000×1000 is landscape, so width 1000 < 1280 gives the
                // width reason.
                int minimumLong = landscape ? 1280 : 720, maximumLong = landscape ? 2560 : 1440;
                int minimumShort = landscape ? 720 : 1280, maximumShort = landscape ? 1440 : 2560;
                string reason = width < minimumLong || width > maximumLong ? "宽度应为" + minimumLong + "–" + maximumLong + "像素"
                    : height < minimumShort || height > maximumShort ? "高度应为" + minimumShort + "–" + maximumShort + "像素" : "";
                // The aspect ratio is checked only when both dimensions are in range, with a
                // tolerance just over 0.005. Example: 1920×1080 gives 1.7778, which is 0.0022 from
                // 1.78 and passes, while 1080×1920 gives 0.5625, which is 0.0025 from 0.56 and
                // also passes.
                double ratio = (double)width / height;
                double expected = landscape ? 1.78 : 0.56;
                if (reason.Length == 0 && Math.Abs(ratio - expected) > 0.005000000001) { reason = "宽高比应为" + (landscape ? "16:9" : "9:16"); }
                return reason.Length == 0 ? "" : "千川返回尺寸" + width + "×" + height + "；按千川上传页面规则，" + reason + "。";
            } catch { return ""; }
        }
    }
    internal sealed class MaterialRepairItem {
        internal string Id, OriginalPath, OutputPath, Stage, Message, PendingId;
        internal bool Completed, Manual;
    }
    internal static class InlineWorkspaceFeedback {
        private const string NoticeName = "workspaceInlineNotice";
        private const string ConfirmationName = "workspaceInlineConfirmation";
        /// <summary>
        /// A non-control owner falls back to the active form. A control owner is used directly if
        /// it is a Form, and otherwise its containing form is used.
        /// </summary>
        private static Form Owner(IWin32Window owner) {
            Control control = owner as Control;
            return control == null ? Form.ActiveForm : control as Form ?? control.FindForm();
        }
        internal static void Notice(string message, string title, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.Information) {
            Notice(Form.ActiveForm, message, title, buttons, icon);
        }
        internal static void Notice(IWin32Window owner, string message, string title, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.Information) {
            // Notices never wait for an answer, so any button set other than OK is refused.
            if (buttons != MessageBoxButtons.OK) { throw new ArgumentException("确认操作必须等待用户选择。", "buttons"); }
            Form form = Owner(owner);
            if (form == null || form.IsDisposed || form.Disposing) { return; }
            // Calls from another thread are posted to the form's UI thread and re-enter this
            // method there.
            if (form.InvokeRequired) { form.BeginInvoke((Action)(() => Notice(form, message, title, buttons, icon))); return; }
            // Any previous notice is disposed first, so at most one notice strip is shown per
            // form.
            foreach (Control old in form.Controls.Find(NoticeName, false)) { old.Dispose(); }
            Panel panel = CreatePanel(title, message, false, icon);
            panel.Name = NoticeName;
            panel.Dock = DockStyle.Bottom;
            using (Graphics graphics = form.CreateGraphics()) {
                // The height is 190 pixels scaled by DPI/96 (never below 1×), capped at the larger
                // of 140 and two-thirds of the client height. Example: at 144 DPI the panel wants
                // 285; with a client height of 300 the cap is max(140, 200) = 200, so 200 is used.
                panel.Height = Math.Min((int)Math.Ceiling(190 * Math.Max(1, graphics.DpiY / 96)), Math.Max(140, form.ClientSize.Height * 2 / 3));
            }
            // This lookup depends on CreatePanel naming its button row "feedbackActions".
            FlowLayoutPanel actions = (FlowLayoutPanel)panel.Controls.Find("feedbackActions", true)[0];
            Button dismiss = Button("知道了", "dismissNotice");
            dismiss.Click += (sender, eventArgs) => panel.Dispose();
            actions.Controls.Add(dismiss);
            form.Controls.Add(panel);
            panel.BringToFront();
        }
        internal static Task<DialogResult> ConfirmAsync(IWin32Window owner, string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon = MessageBoxIcon.Question,
                                                       MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button2, CheckedListBox choices = null) {
            // The panel is placed on the top-level form, but the context form's disposal and
            // visibility still end the confirmation.
            Form context = Owner(owner), form = context == null ? null : context.TopLevelControl as Form ?? context;
            // The cancel result is No for YesNo and Cancel for the other supported sets. A missing
            // or disposed form returns it without showing anything.
            DialogResult cancelled = buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.Cancel;
            if (form == null || form.IsDisposed || form.Disposing) { return Task.FromResult(cancelled); }
            if (buttons != MessageBoxButtons.YesNo && buttons != MessageBoxButtons.OKCancel && buttons != MessageBoxButtons.YesNoCancel) {
                throw new ArgumentException("不支持的确认方式。", "buttons");
            }
            // Off the UI thread, the call is rerun on it, and the nested task's result or
            // exception is passed to the returned task.
            if (form.InvokeRequired) {
                TaskCompletionSource<DialogResult> pending = new TaskCompletionSource<DialogResult>();
                form.BeginInvoke((Action)(async () => {
                    try { pending.TrySetResult(await ConfirmAsync(context, message, title, buttons, icon, defaultButton, choices)); }
                    catch (Exception ex) { pending.TrySetException(ex); }
                }));
                return pending.Task;
            }
            // Only one confirmation may be open per form; a second request resolves as cancelled
            // at once.
            if (form.Controls.Find(ConfirmationName, false).Length != 0) { return Task.FromResult(cancelled); }
            TaskCompletionSource<DialogResult> result = new TaskCompletionSource<DialogResult>();
            Panel panel = CreatePanel(title, message, true, icon);
            panel.Name = ConfirmationName;
            panel.Dock = DockStyle.Fill;
            // With a choice list, the message row is replaced by a two-row table. The message gets
            // three lines of height and the list fills the rest.
            if (choices != null) {
                TableLayoutPanel panelContent = (TableLayoutPanel)panel.Controls[0];
                Control bodyControl = panelContent.Controls.Find("feedbackBody", true)[0];
                panelContent.Controls.Remove(bodyControl);
                TableLayoutPanel content = new TableLayoutPanel {
                    Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty
                };
                content.RowStyles.Add(new RowStyle(SizeType.Absolute, bodyControl.Font.Height * 3));
                content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                content.Controls.Add(bodyControl, 0, 0);
                choices.Dock = DockStyle.Fill;
                choices.Font = new System.Drawing.Font("Microsoft YaHei UI", 12F);
                choices.BorderStyle = BorderStyle.FixedSingle;
                choices.CheckOnClick = true;
                content.Controls.Add(choices, 0, 1);
                panelContent.Controls.Add(content, 0, 1);
            }
            // The Enabled state of each existing top-level control is saved before the panel is
            // added, so finish can restore them and the panel itself is never disabled.
            Dictionary<Control, bool> previous = form.Controls.Cast<Control>().ToDictionary(control => control, control => control.Enabled);
            IButtonControl previousAccept = form.AcceptButton, previousCancel = form.CancelButton;
            Control previousFocus = form.ActiveControl;
            bool completed = false;
            FormClosingEventHandler closing = null;
            EventHandler disposed = null, contextChanged = null;
            Action<DialogResult> finish = null;
            // finish runs once, guarded by completed. It detaches every handler, restores the
            // accept and cancel buttons and Enabled states, disposes the panel, returns focus and
            // then sets the result.
            finish = choice => {
                if (completed) { return; }
                completed = true;
                form.FormClosing -= closing;
                form.Disposed -= disposed;
                context.Disposed -= disposed;
                context.VisibleChanged -= contextChanged;
                if (!form.IsDisposed) {
                    form.AcceptButton = previousAccept;
                    form.CancelButton = previousCancel;
                    foreach (KeyValuePair<Control, bool> control in previous) { if (!control.Key.IsDisposed) { control.Key.Enabled = control.Value; } }
                }
                // The caller's list is detached first so that disposing the panel does not dispose
                // it too.
                if (choices != null && choices.Parent != null) { choices.Parent.Controls.Remove(choices); }
                panel.Dispose();
                if (!form.IsDisposed && previousFocus != null && !previousFocus.IsDisposed && previousFocus.CanFocus) { previousFocus.Focus(); }
                result.TrySetResult(choice);
            };
            // Closing the form, disposing either form, or hiding the context all resolve the
            // confirmation as cancelled.
            closing = (sender, eventArgs) => finish(cancelled);
            disposed = (sender, eventArgs) => finish(cancelled);
            contextChanged = (sender, eventArgs) => { if (!context.Visible) { finish(cancelled); } };
            form.FormClosing += closing;
            form.Disposed += disposed;
            context.Disposed += disposed;
            context.VisibleChanged += contextChanged;
            FlowLayoutPanel actions = (FlowLayoutPanel)panel.Controls.Find("feedbackActions", true)[0];
            Button no = Button("取消", "cancelFeedback");
            // With DialogResult.None, clicking the button does not close a modally shown form.
            no.DialogResult = DialogResult.None;
            no.Click += (sender, eventArgs) => finish(cancelled);
            actions.Controls.Add(no);
            Button yes = null;
            // Only YesNoCancel adds a separate No button, which returns DialogResult.No.
            if (buttons == MessageBoxButtons.YesNoCancel) {
                Button declined = Button("否，重新开始", "declineFeedback");
                declined.Click += (sender, eventArgs) => finish(DialogResult.No);
                actions.Controls.Add(declined);
            }
            yes = Button(buttons == MessageBoxButtons.YesNoCancel ? "是，继续上次" : "确认继续", "acceptFeedback");
            yes.BackColor = System.Drawing.Color.FromArgb(22, 113, 80);
            yes.ForeColor = System.Drawing.Color.White;
            // With a choice list, a click is ignored until at least one item is checked. OKCancel
            // yields OK; the other sets yield Yes.
            yes.Click += (sender, eventArgs) => {
                if (choices == null || choices.CheckedItems.Count > 0) { finish(buttons == MessageBoxButtons.OKCancel ? DialogResult.OK : DialogResult.Yes); }
            };
            if (choices != null) {
                yes.Text = "添加选中账户";
                yes.Enabled = choices.CheckedItems.Count > 0;
                // ItemCheck fires before CheckedItems changes, so the count is corrected with the
                // new and current values. Example: unchecking the only checked item gives 1 + 0 −
                // 1 = 0, which disables the button.
                choices.ItemCheck += (sender, eventArgs) => {
                    if (completed) { return; }
                    int checkedCount = choices.CheckedItems.Count + (eventArgs.NewValue == CheckState.Checked ? 1 : 0)
                        - (eventArgs.CurrentValue == CheckState.Checked ? 1 : 0);
                    yes.Enabled = checkedCount > 0;
                };
            }
            actions.Controls.Add(yes);
            foreach (Control control in previous.Keys) { control.Enabled = false; }
            form.Controls.Add(panel);
            panel.BringToFront();
            // Enter triggers cancel, so an accidental Enter never confirms.
            form.AcceptButton = no;
            // Escape goes through the wrapper, which calls finish directly instead of clicking the
            // button.
            form.CancelButton = new CancelButton(no, () => finish(cancelled));
            // If outside code disposes the panel, the pending task still resolves as cancelled.
            panel.Disposed += (sender, eventArgs) => { if (!completed) { finish(cancelled); } };
            no.Focus();
            return result.Task;
        }
        /// <summary>
        /// Lets the form's Escape handling cancel through an action while default-button display is
        /// forwarded to the real button.
        /// </summary>
        private sealed class CancelButton : IButtonControl {
            private readonly Button button; private readonly Action cancel;
            internal CancelButton(Button button, Action cancel) { this.button = button; this.cancel = cancel; }
            public DialogResult DialogResult { get; set; }
            public void NotifyDefault(bool value) { button.NotifyDefault(value); }
            public void PerformClick() { cancel(); }
        }
        private static Button Button(string text, string name) {
            return new Button { Text = text, Name = name, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new System.Drawing.Size(100, 40),
                Padding = new Padding(14, 6, 14, 6), Margin = new Padding(8, 6, 0, 6), Font = new System.Drawing.Font("Microsoft YaHei UI", 10.5F), FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.White, ForeColor = System.Drawing.Color.FromArgb(36,45,41), AccessibleName = text, UseVisualStyleBackColor = false };
        }
        /// <summary>
        /// Builds a panel with three rows: heading, a read-only scrolling body named "feedbackBody"
        /// and a button row named "feedbackActions". Both names are looked up by the callers above.
        /// The colours follow the icon: error, warning or neutral.
        /// </summary>
        private static Panel CreatePanel(string title, string message, bool confirmation, MessageBoxIcon icon) {
            bool error = icon == MessageBoxIcon.Error, warning = icon == MessageBoxIcon.Warning;
            Panel panel = new Panel {
                BackColor = error ? System.Drawing.Color.FromArgb(255, 247, 247) : warning ? System.Drawing.Color.FromArgb(255, 250, 240) : System.Drawing.Color.FromArgb(246, 250, 248),
                Padding = new Padding(16), AccessibleName = confirmation ? "操作确认" : "操作提示"
            };
            TableLayoutPanel content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = System.Drawing.Color.Transparent, Margin = Padding.Empty };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label heading = new Label { Text = title ?? "提示", AutoSize = true, Dock = DockStyle.Fill,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 13.5F, System.Drawing.FontStyle.Bold),
                ForeColor = error ? System.Drawing.Color.FromArgb(153,35,35) : warning ? System.Drawing.Color.FromArgb(116,73,12) : System.Drawing.Color.FromArgb(25,64,47), Margin = new Padding(0,0,0,10) };
            TextBox body = new TextBox { Text = message ?? "", Name = "feedbackBody", ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, BackColor = panel.BackColor, ForeColor = System.Drawing.Color.FromArgb(32,43,38),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 12F), AccessibleName = title ?? "提示内容", TabStop = true };
            // Right-to-left flow puts the first button added at the far right, so Cancel sits
            // rightmost and Confirm is added last.
            FlowLayoutPanel actions = new FlowLayoutPanel {
                Name = "feedbackActions", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Margin = Padding.Empty
            };
            content.Controls.Add(heading, 0, 0);
            content.Controls.Add(body, 0, 1);
            content.Controls.Add(actions, 0, 2);
            panel.Controls.Add(content);
            return panel;
        }
    }
}
