/*
 * Shows a borderless modal dialog that takes a license key and hands it to an activation callback.
 * ShowActivation is the entry point: it dims and disables the owner, works out a DPI and
 * screen-fitted layout scale, runs the dialog modally, then restores the owner and returns both
 * the DialogResult and any successful activation result. Inside the dialog, BuildDialogUi lays out
 * every control with ScalePixel, and BeginActivation validates the key, locks the controls while
 * the callback runs, and closes with OK only when a successful, active membership result arrives.
 * The activationInProgress flag is shared by the click, text, Escape and closing handlers to block
 * cancelling mid-request.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class LicenseActivationDialog : Form
    {
        /// <summary>
        /// Win32 class style that asks the window manager to draw a drop shadow under the frameless
        /// window; it is OR-ed into the class style in CreateParams.
        /// </summary>
        private const int CsDropShadow = 0x20000;
        /// <summary>
        /// Used both as the form background and the painted border color; with Padding(1) it shows
        /// as a one-pixel frame around the docked panels.
        /// </summary>
        private static readonly Color DialogBorder = Color.FromArgb(220, 228, 240);
        private static readonly Color Primary = Color.FromArgb(23, 100, 255);
        private static readonly Color Muted = Color.FromArgb(101, 120, 153);

        /// <summary>
        /// Single factor applied to every hard-coded pixel size through ScalePixel; fixed for the
        /// life of the dialog because it is set only in the constructor.
        /// </summary>
        private readonly float layoutScale;
        private readonly Func<string, Task<LicenseActivationResult>> activationCommand;
        private CardPanel inputFrame;
        private CueTextBox licenseInput;
        private Label statusLabel;
        private RoundedButton activateButton;
        private Button cancelButton;
        private Button closeButton;
        private Image keyIconImage;
        private Image closeIconImage;
        /// <summary>
        /// True from the moment a valid-length key is submitted until a failure result comes back;
        /// it stays true after success, so the closing guard relies on DialogResult being OK at
        /// that point.
        /// </summary>
        private bool activationInProgress;

        internal LicenseActivationDialog(
            int ownerDpi,
            Rectangle workingArea,
            Func<string, Task<LicenseActivationResult>> activateLicense)
        {
            if (activateLicense == null) throw new ArgumentNullException("activateLicense");
            // DPI is mapped to a 1.0–2.5 factor, then damped to 38% and capped at 1.25 so the
            // dialog grows less than the DPI does. Example: 144 DPI gives 1.5, then 1 + 0.5 × 0.38
            // = 1.19; 240 DPI gives 2.5, then 1.57, clamped to 1.25.
            float dpiScale = Math.Max(1.0f, Math.Min(2.5f, ownerDpi / 96f));
            float uiScale = Math.Max(1f, Math.Min(1.25f, 1f + ((dpiScale - 1f) * 0.38f)));
            // These limits keep the 520×380 design plus a 32-pixel margin on each side inside the
            // working area, but never go below 0.82. Example: a 1920×1040 area gives 3.57 and
            // 2.57, so the DPI-based 1.19 wins. A 500-pixel-wide area gives 0.838, shrinking the
            // dialog.
            float maximumFitScale = Math.Max(0.82f, (workingArea.Width - 64f) / 520f);
            float maximumHeightScale = Math.Max(0.82f, (workingArea.Height - 64f) / 380f);
            layoutScale = Math.Max(0.82f, Math.Min(uiScale, Math.Min(maximumFitScale, maximumHeightScale)));
            activationCommand = activateLicense;

            Name = "licenseActivationDialog";
            AccessibleName = "激活与版本";
            Text = "激活与版本";
            // Automatic scaling is off because every size is already multiplied by layoutScale;
            // letting WinForms rescale as well would double it.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ShowIcon = false;
            ControlBox = false;
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = DialogBorder;
            ForeColor = AppTheme.Text;
            Font = AppTheme.Font(10f);
            Padding = new Padding(1);
            // Form-level key preview lets HandleDialogKeyDown see Escape even while the text box
            // has focus.
            KeyPreview = true;
            DoubleBuffered = true;

            BuildDialogUi();
            AcceptButton = activateButton;
            CancelButton = cancelButton;
            // Focus and selection wait for Shown because the text box cannot take focus before the
            // form is visible.
            Shown += delegate { licenseInput.Focus(); licenseInput.SelectAll(); };
            KeyDown += HandleDialogKeyDown;
            FormClosing += HandleDialogFormClosing;
        }

        internal LicenseActivationResult ActivationResult { get; private set; }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                createParams.ClassStyle |= CsDropShadow;
                return createParams;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateRoundedRegion();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF borderRectangle = new RectangleF(0.5f, 0.5f, Math.Max(1f, ClientSize.Width - 1.5f), Math.Max(1f, ClientSize.Height - 1.5f));
            using (GraphicsPath borderPath = CreateRoundedPath(borderRectangle, ScalePixel(18)))
            using (Pen borderPen = new Pen(DialogBorder, 1.2f))
            {
                borderPen.Alignment = PenAlignment.Inset;
                e.Graphics.DrawPath(borderPen, borderPath);
            }
        }

        /// <summary>
        /// Returns the modal result and, through the out parameter, the dialog's ActivationResult.
        /// That result stays null unless an activation succeeded. Every change made to the owner is
        /// undone in the finally block, even if showing the dialog throws.
        /// </summary>
        internal static DialogResult ShowActivation(
            Form owner,
            Func<string, Task<LicenseActivationResult>> activateLicense,
            out LicenseActivationResult activationResult)
        {
            activationResult = null;
            ExitConfirmationShadeForm shade = null;
            bool ownerDisabledForDialog = false;
            try
            {
                // The shade is only layered over an owner that is actually on screen. A failure
                // while creating or showing it is swallowed, and the dialog then opens without a
                // shade.
                if (owner != null && !owner.IsDisposed && owner.Visible
                    && owner.WindowState != FormWindowState.Minimized)
                {
                    try
                    {
                        shade = new ExitConfirmationShadeForm(owner, true);
                        shade.Show(owner);
                        shade.BringToFront();
                        shade.Update();
                        // The owner is only re-enabled later if it was enabled here; an owner that
                        // was already disabled is left as it was.
                        if (owner.Enabled)
                        {
                            owner.Enabled = false;
                            ownerDisabledForDialog = true;
                        }
                    }
                    catch
                    {
                        if (shade != null) shade.Dispose();
                        shade = null;
                    }
                }

                // DPI is floored at 96 so a zero or low report cannot shrink the dialog below its
                // design size. Without a usable owner, the primary screen is used, with 1920×1080
                // as a last resort.
                int ownerDpi = owner != null && !owner.IsDisposed
                    ? Math.Max(96, AdaptiveDisplayLayout.DeviceDpi(owner))
                    : 96;
                Rectangle workingArea = owner != null && !owner.IsDisposed
                    ? Screen.FromControl(owner).WorkingArea
                    : (Screen.PrimaryScreen == null
                        ? new Rectangle(0, 0, 1920, 1080)
                        : Screen.PrimaryScreen.WorkingArea);

                using (LicenseActivationDialog dialog = new LicenseActivationDialog(
                    ownerDpi,
                    workingArea,
                    activateLicense))
                {
                    // When a shade exists it becomes the dialog's owner, so the dialog stacks
                    // above the shade, which in turn stacks above the real owner.
                    DialogResult result = owner == null || owner.IsDisposed
                        ? dialog.ShowDialog()
                        : (shade == null ? dialog.ShowDialog(owner) : dialog.ShowDialog(shade));
                    activationResult = dialog.ActivationResult;
                    return result;
                }
            }
            finally
            {
                // The owner is re-enabled before the shade closes so that an enabled window is
                // there to take focus back; otherwise activation could move to another
                // application.
                if (ownerDisabledForDialog && owner != null && !owner.IsDisposed)
                {
                    try
                    {
                        owner.Enabled = true;
                        owner.Update();
                    }
                    catch (Exception editStateException) { QianchuanDiagnostics.IgnoredExceptionLog.Write(editStateException, "QianchuanAuto.cs:23731 LicenseActivationDialog.ShowActivation", null); }
                }
                if (shade != null)
                {
                    try { shade.Close(); }
                    catch (Exception editFlowException) { QianchuanDiagnostics.IgnoredExceptionLog.Write(editFlowException, "QianchuanAuto.cs:23738 LicenseActivationDialog.ShowActivation", null); }
                    shade.Dispose();
                }
                if (owner != null && !owner.IsDisposed)
                {
                    try { owner.Activate(); }
                    catch (Exception editFlowException) { QianchuanDiagnostics.IgnoredExceptionLog.Write(editFlowException, "QianchuanAuto.cs:23744 LicenseActivationDialog.ShowActivation", null); }
                }
            }
        }

        /// <summary>
        /// Positions are absolute, in design pixels at scale 1, all passed through ScalePixel. The
        /// header is 68 high, and the content rows sit at 14, 70, 107, 163, 196 and 255 within the
        /// content panel, inside a 380-high client area.
        /// </summary>
        private void BuildDialogUi()
        {
            int dialogWidth = ScalePixel(520);
            int dialogHeight = ScalePixel(380);
            int horizontalMargin = ScalePixel(28);
            int contentWidth = dialogWidth - horizontalMargin * 2;
            ClientSize = new Size(dialogWidth, dialogHeight);

            // The title label is made 48 design pixels narrower than the content width, leaving
            // room for the 32-pixel close button at the right edge.
            Panel header = new Panel { Dock = DockStyle.Top, Height = ScalePixel(68), BackColor = Color.White };
            header.Controls.Add(new Label
            {
                AutoSize = false,
                Text = "激活与版本",
                Font = AppTheme.WeightedFont(13.8f, 600),
                ForeColor = Color.FromArgb(20, 36, 64),
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(horizontalMargin, 0),
                Size = new Size(contentWidth - ScalePixel(48), header.Height)
            });
            closeIconImage = LoadImageCopy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "icons", "license-close.png"));
            // Its DialogResult of Cancel lets a click close the modal form directly; it is
            // disabled while a request runs, so it cannot cancel a pending activation.
            closeButton = new Button
            {
                Name = "licenseActivationCloseButton",
                AccessibleName = "关闭激活与版本窗口",
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                Cursor = Cursors.Hand,
                TabStop = false,
                Image = closeIconImage,
                ImageAlign = ContentAlignment.MiddleCenter,
                Location = new Point(dialogWidth - horizontalMargin - ScalePixel(32), Math.Max(1, (header.Height - ScalePixel(32)) / 2)),
                Size = new Size(ScalePixel(32), ScalePixel(32))
            };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(242, 246, 252);
            closeButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(232, 238, 247);
            header.Controls.Add(closeButton);
            // A one-pixel docked strip acts as the divider under the header.
            header.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Color.FromArgb(233, 238, 246) });

            Panel content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

            CardPanel versionFrame = new CardPanel
            {
                Name = "licenseVersionFrame",
                AccessibleName = "当前软件版本",
                Shadow = false,
                Radius = ScalePixel(9),
                BorderWidth = 1f,
                BorderColor = Color.FromArgb(213, 226, 248),
                BackColor = Color.FromArgb(246, 249, 255),
                Location = new Point(horizontalMargin, ScalePixel(14)),
                Size = new Size(contentWidth, ScalePixel(50))
            };
            versionFrame.Controls.Add(new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Padding = new Padding(ScalePixel(14), 0, ScalePixel(14), 0),
                Text = "软件版本 V1.59  ·  技术版本 " + Application.ProductVersion + "  ·  未激活时为免费版",
                Font = AppTheme.WeightedFont(9.4f, 500),
                ForeColor = Color.FromArgb(42, 91, 178),
                TextAlign = ContentAlignment.MiddleLeft
            });
            content.Controls.Add(versionFrame);

            content.Controls.Add(new Label
            {
                AutoSize = false,
                Text = "请输入激活码，激活后即可使用全部功能",
                Font = AppTheme.Font(10.2f),
                ForeColor = Muted,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(horizontalMargin, ScalePixel(70)),
                Size = new Size(contentWidth, ScalePixel(30))
            });

            // Kept as a field because the input's focus, text and validation handlers recolor its
            // border: blue on focus, grey on leave, red on error.
            inputFrame = new CardPanel
            {
                Name = "licenseActivationInputFrame",
                AccessibleName = "卡密输入框",
                Shadow = false,
                Radius = ScalePixel(9),
                BorderWidth = 1f,
                BorderColor = Color.FromArgb(206, 217, 233),
                BackColor = Color.White,
                Location = new Point(horizontalMargin, ScalePixel(107)),
                Size = new Size(contentWidth, ScalePixel(52))
            };
            keyIconImage = LoadImageCopy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "icons", "license-key.png"));
            PictureBox keyIcon = new PictureBox
            {
                Location = new Point(ScalePixel(15), ScalePixel(13)),
                Size = new Size(ScalePixel(26), ScalePixel(26)),
                BackColor = Color.White,
                Image = keyIconImage,
                SizeMode = PictureBoxSizeMode.Zoom,
                TabStop = false
            };
            licenseInput = new CueTextBox
            {
                Name = "licenseCodeInput",
                AccessibleName = "请输入卡密",
                CueText = "请输入卡密",
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(25, 43, 72),
                Font = AppTheme.Font(11f),
                Location = new Point(ScalePixel(53), ScalePixel(14)),
                Size = new Size(contentWidth - ScalePixel(73), ScalePixel(28)),
                MaxLength = 160,
                TabIndex = 0
            };
            licenseInput.Enter += delegate
            {
                inputFrame.BorderColor = Color.FromArgb(77, 139, 255);
                inputFrame.Invalidate();
            };
            licenseInput.Leave += delegate
            {
                inputFrame.BorderColor = Color.FromArgb(206, 217, 233);
                inputFrame.Invalidate();
            };
            // Typing clears only an error message. The check compares ForeColor with the red error
            // color, so progress and success messages stay visible. Both colors are built with
            // FromArgb, so value equality holds.
            licenseInput.TextChanged += delegate
            {
                if (!activationInProgress
                    && statusLabel != null
                    && statusLabel.ForeColor == Color.FromArgb(218, 67, 76))
                {
                    SetStatus(string.Empty, Muted);
                }
            };
            inputFrame.Controls.Add(keyIcon);
            inputFrame.Controls.Add(licenseInput);
            content.Controls.Add(inputFrame);

            statusLabel = new Label
            {
                Name = "licenseActivationStatus",
                AccessibleName = "激活状态",
                AutoSize = false,
                Text = string.Empty,
                Font = AppTheme.Font(9.1f),
                ForeColor = Muted,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(horizontalMargin, ScalePixel(163)),
                Size = new Size(contentWidth, ScalePixel(30))
            };
            content.Controls.Add(statusLabel);

            activateButton = new RoundedButton
            {
                Name = "licenseActivationSubmitButton",
                AccessibleName = "立即激活",
                Text = "立即激活",
                Location = new Point(horizontalMargin, ScalePixel(196)),
                Size = new Size(contentWidth, ScalePixel(48)),
                Radius = ScalePixel(9),
                TabIndex = 1
            };
            AppTheme.StyleButton(activateButton, true);
            activateButton.BackColor = Primary;
            activateButton.BorderColor = Primary;
            activateButton.Font = AppTheme.WeightedFont(10.5f, 600);
            // Also reachable through Enter, because the constructor makes this button the form's
            // AcceptButton.
            activateButton.Click += BeginActivation;
            content.Controls.Add(activateButton);

            cancelButton = new Button
            {
                Name = "licenseActivationCancelButton",
                AccessibleName = "暂不激活，继续使用免费版",
                Text = "暂不激活",
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(94, 113, 145),
                Font = AppTheme.Font(9.7f),
                Cursor = Cursors.Hand,
                Location = new Point((dialogWidth - ScalePixel(120)) / 2, ScalePixel(255)),
                Size = new Size(ScalePixel(120), ScalePixel(38)),
                TabIndex = 2
            };
            cancelButton.FlatAppearance.BorderSize = 0;
            cancelButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(246, 249, 253);
            cancelButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(236, 242, 250);
            content.Controls.Add(cancelButton);

            // Content (Fill) is added before the header (Top). Docking lays out the last-added
            // control first, so the header claims its strip and the content fills the rest.
            Controls.Add(content);
            Controls.Add(header);
        }

        /// <summary>
        /// Runs as an async void event handler, so the outer catch logs any exception instead of
        /// letting it escape to the message loop. The early return blocks re-entry from repeated
        /// clicks or Enter presses while a request is pending.
        /// </summary>
        private async void BeginActivation(object sender, EventArgs e)
        {
            try
            {
                if (activationInProgress) return;
                // A null Text counts as empty, and surrounding whitespace does not count toward
                // the 16-character minimum; e.g. " ABCD " counts as length 4 and is rejected
                // without calling the callback.
                string licenseKey = (licenseInput.Text ?? string.Empty).Trim();
                if (licenseKey.Length < 16)
                {
                    SetStatus("请输入完整卡密（至少 16 位）", Color.FromArgb(218, 67, 76));
                    inputFrame.BorderColor = Color.FromArgb(238, 129, 135);
                    inputFrame.Invalidate();
                    licenseInput.Focus();
                    return;
                }

                activationInProgress = true;
                // Controls are locked before the await so the key cannot change and the dialog
                // cannot be cancelled while the callback runs.
                SetInteractiveEnabled(false);
                SetStatus("正在验证卡密，请稍候…", Primary);
                LicenseActivationResult result;
                try
                {
                    result = await activationCommand(licenseKey);
                }
                catch
                {
                    result = LicenseActivationResult.Fail("激活请求未完成，请检查网络后重试", false, "");
                }
                // Continuations resume on the UI thread after the await, but the form may have
                // been disposed in the meantime; touching controls then would throw.
                if (IsDisposed) return;
                // Success needs both flags true. A null result or a blank message falls back to a
                // generic failure text, and the input is re-enabled and selected for a retry.
                if (result == null || !result.Success || !result.MembershipActive)
                {
                    activationInProgress = false;
                    SetInteractiveEnabled(true);
                    SetStatus(result == null || string.IsNullOrWhiteSpace(result.Message)
                        ? "激活未完成，服务器未返回有效会员授权"
                        : result.Message, Color.FromArgb(218, 67, 76));
                    inputFrame.BorderColor = Color.FromArgb(238, 129, 135);
                    inputFrame.Invalidate();
                    licenseInput.Focus();
                    licenseInput.SelectAll();
                    return;
                }

                // ActivationResult is set only here, so ShowActivation reports null for every
                // failed or cancelled run.
                ActivationResult = result;
                SetStatus(result.Message, Color.FromArgb(18, 166, 109));
                activateButton.Text = "激活成功";
                // The 700 ms pause keeps the success message readable before closing.
                // activationInProgress stays true, so Escape and the buttons remain inert during
                // it.
                await BrowserStability.DelayAsync(700);
                if (IsDisposed) return;
                // Setting OK before Close is what lets HandleDialogFormClosing allow the close
                // while activationInProgress is still true.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        private void SetInteractiveEnabled(bool enabled)
        {
            licenseInput.Enabled = enabled;
            activateButton.Enabled = enabled;
            cancelButton.Enabled = enabled;
            closeButton.Enabled = enabled;
        }

        private void SetStatus(string text, Color color)
        {
            statusLabel.Text = text ?? string.Empty;
            statusLabel.ForeColor = color;
        }

        /// <summary>
        /// Escape is ignored during a request. Otherwise it closes with Cancel, and the key is
        /// suppressed so the text box does not also receive it.
        /// </summary>
        private void HandleDialogKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Escape || activationInProgress) return;
            DialogResult = DialogResult.Cancel;
            e.Handled = true;
            e.SuppressKeyPress = true;
            Close();
        }

        /// <summary>
        /// This is the single guard for every close path, including the close and cancel buttons
        /// and Escape. Any close during a request is vetoed unless it is the success close. A close
        /// that set no result is reported as Cancel.
        /// </summary>
        private void HandleDialogFormClosing(object sender, FormClosingEventArgs e)
        {
            if (activationInProgress && DialogResult != DialogResult.OK)
            {
                e.Cancel = true;
                return;
            }
            if (DialogResult == DialogResult.None)
            {
                DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Rounds to the nearest pixel and never returns less than 1. Example: at a scale of 1.19,
        /// 520 becomes 619 and 1 stays 1.
        /// </summary>
        private int ScalePixel(int value)
        {
            return Math.Max(1, (int)Math.Round(value * layoutScale));
        }

        /// <summary>
        /// The window region clips the frameless form to rounded corners and is rebuilt on every
        /// resize. The old region is disposed only after the new one is assigned, so the form never
        /// holds a disposed region.
        /// </summary>
        private void UpdateRoundedRegion()
        {
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            using (GraphicsPath path = CreateRoundedPath(
                new RectangleF(0, 0, ClientSize.Width, ClientSize.Height),
                ScalePixel(18)))
            {
                Region old = Region;
                Region = new Region(path);
                if (old != null) old.Dispose();
            }
        }

        /// <summary>
        /// Builds the outline clockwise from the top-left corner, one 90-degree arc per corner. The
        /// diameter is twice the radius, limited to the shorter side and at least 2. Example: a
        /// radius of 18 on a 619×452 rectangle gives 36-pixel arcs; on a 20×20 rectangle they
        /// shrink to 20.
        /// </summary>
        private static GraphicsPath CreateRoundedPath(RectangleF rectangle, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float diameter = Math.Max(2f, Math.Min(radius * 2f, Math.Min(rectangle.Width, rectangle.Height)));
            path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
            path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
            path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Image.FromStream needs its stream to stay open for the image's lifetime, so the image is
        /// copied into a new Bitmap and the file is released at once. A missing or unreadable file
        /// yields null, and the button or picture box then shows no image.
        /// </summary>
        private static Image LoadImageCopy(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image source = Image.FromStream(stream))
                {
                    return new Bitmap(source);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The dialog owns both icon copies, so it disposes them here; controls that display them
        /// do not dispose their Image.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && keyIconImage != null)
            {
                keyIconImage.Dispose();
                keyIconImage = null;
            }
            if (disposing && closeIconImage != null)
            {
                closeIconImage.Dispose();
                closeIconImage = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A text box that shows grey hint text while it is empty, using the native cue-banner
        /// message.
        /// </summary>
        private sealed class CueTextBox : TextBox
        {
            private const int EmSetCueBanner = 0x1501;
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, string lParam);

            internal string CueText { get; set; }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                // The cue must be sent after the native handle exists. A wParam of 1 keeps the
                // hint visible while the box has focus, which matters because the dialog focuses
                // this box as soon as it is shown. Setting CueText after the handle is created has
                // no effect.
                if (!String.IsNullOrWhiteSpace(CueText)) SendMessage(Handle, EmSetCueBanner, new IntPtr(1), CueText);
            }
        }
    }
}
