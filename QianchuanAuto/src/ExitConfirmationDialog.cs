/*
 * Asks the user to confirm quitting through a modal borderless card sized from the owner's DPI and
 * its screen work area. ShowConfirmation is the entry point: it blocks re-entry with a static
 * flag, builds the form, and, when the owner is visible and not minimized, turns it into an
 * overlay the size of the owner, whose background is a bitmap captured from the owner with the
 * card centered on it. Without an owner, or when no bitmap comes back, the card stays a standalone
 * rounded window with a native drop shadow. After the modal loop the owner is hidden and disabled
 * on OK, or re-enabled on any other result if it started enabled. The nested button and glyph
 * classes paint themselves with rounded GDI+ paths.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QianchuanAuto
{
    // ExitConfirmationDialog presents the exit confirmation card, drawn over a
    // snapshot of the owner window when the owner is visible.
    internal sealed class ExitConfirmationDialog : Form
    {
        private static readonly Color DialogBorder = Color.FromArgb(220, 228, 240);
        private static readonly Color Danger = Color.FromArgb(255, 77, 79);
        private static readonly Color DangerHover = Color.FromArgb(245, 34, 45);
        private static readonly Color DangerPressed = Color.FromArgb(207, 19, 34);
        private const int CsDropShadow = 0x00020000;
        private const int WsExComposited = 0x02000000;
        /// <summary>
        /// Stays set for the whole time ShowConfirmation runs, so a second call made during the
        /// modal loop returns Cancel at once instead of stacking another dialog.
        /// </summary>
        private static bool confirmationOpen;

        /// <summary>
        /// Owned by this form once taken from the shade form; it is drawn as the whole background
        /// and disposed in Dispose.
        /// </summary>
        private Bitmap ownerSnapshot;
        /// <summary>
        /// Null in standalone mode; non-null means overlay mode, and CreateParams, OnResize and
        /// OnPaint all branch on it.
        /// </summary>
        private Panel dialogSurface;
        private Form overlayOwner;
        /// <summary>
        /// Owner's Enabled state captured in PrepareOwnerOverlay, so FormClosing re-enables only an
        /// owner that was enabled to begin with.
        /// </summary>
        private bool overlayOwnerWasEnabled;
        /// <summary>
        /// Single factor applied to every dp size through ScalePixel and to the font sizes; it is
        /// fixed for the form's lifetime.
        /// </summary>
        private readonly float layoutScale;
        private ExitActionButton continueButton;
        private ExitActionButton confirmButton;

        /// <summary>
        /// Blocks until the desktop compositor presents its next frame; it is called after Refresh
        /// in the Shown handler, where any exception it throws is caught.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmFlush")]
        private static extern int DwmFlush();

        /// <summary>
        /// Falls back to 96 DPI and the primary screen's work area, or to a fixed 1920 x 1080
        /// rectangle when no primary screen is reported.
        /// </summary>
        internal ExitConfirmationDialog()
            : this(96, Screen.PrimaryScreen == null
                ? new Rectangle(0, 0, 1920, 1080)
                : Screen.PrimaryScreen.WorkingArea)
        {
        }

        internal ExitConfirmationDialog(int ownerDpi, Rectangle workingArea)
        {
            // Sizes are component dp values; the owner DPI scales the card in pixels.
            // The cap keeps the exact 840 x 320 card inside smaller window work areas.
            float dpiScale = Math.Max(1f, Math.Min(2.5f, ownerDpi / 96f));
            // Each fit ratio leaves a 32 px margin on every side. Example: an owner at 144 DPI on
            // a 1366 x 728 work area gives dpiScale 1.5, widthFit 1302/840 = 1.55 and heightFit
            // 664/320 = 2.08, so layoutScale is 1.5. On a 600 px wide area widthFit is 0.64 and is
            // raised to the 0.82 floor, so the card can then be wider than the area.
            float widthFit = Math.Max(0.82f, (workingArea.Width - 64f) / 840f);
            float heightFit = Math.Max(0.82f, (workingArea.Height - 64f) / 320f);
            layoutScale = Math.Max(0.82f, Math.Min(dpiScale, Math.Min(widthFit, heightFit)));

            Name = "exitConfirmationDialog";
            AccessibleName = "确认退出软件";
            Text = "确认退出软件";
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ShowIcon = false;
            ControlBox = false;
            MinimizeBox = false;
            MaximizeBox = false;
            // With Padding(1) and the card docked to fill, this color shows as a one-pixel ring
            // around the white card.
            BackColor = DialogBorder;
            ForeColor = AppTheme.Text;
            // The pixel font is set after AutoScaleMode.None is active so it
            // keeps its proportions on high-DPI screens.
            Font = new Font("Microsoft YaHei UI", 16F * layoutScale, FontStyle.Regular, GraphicsUnit.Pixel);
            Padding = new Padding(1);
            // Lets HandleDialogKeyDown see key presses before the focused child control does.
            KeyPreview = true;
            DoubleBuffered = true;

            // BuildDialogUi must run before AcceptButton and CancelButton are set, because it
            // creates the two buttons they point to.
            BuildDialogUi(workingArea);
            AcceptButton = confirmButton;
            CancelButton = continueButton;
            // The continue button, not the confirm button, starts with focus. In overlay mode
            // Refresh paints synchronously and DwmFlush waits for that frame to be composed; a
            // failing flush is logged and otherwise ignored.
            Shown += delegate
            {
                if (continueButton != null && !continueButton.IsDisposed) continueButton.Focus();
                if (dialogSurface != null) {
                    Refresh();
                    try { DwmFlush(); }
                    catch (Exception failure) {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(failure, "QianchuanAuto.cs:23249 ExitConfirmationDialog.ExitConfirmationDialog", null);
                    }
                }
            };
            KeyDown += HandleDialogKeyDown;
            // Any close that did not set a result is treated as Cancel. This runs before
            // ShowDialog returns, so an overlay owner is already hidden on OK, or re-enabled and
            // repainted otherwise, while the dialog closes; ShowConfirmation's finally block then
            // applies the same rule to every owner.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (DialogResult == DialogResult.None) DialogResult = DialogResult.Cancel;
                if (overlayOwner != null && !overlayOwner.IsDisposed) {
                    if (DialogResult == DialogResult.OK) overlayOwner.Hide();
                    else if (overlayOwnerWasEnabled) { overlayOwner.Enabled = true; overlayOwner.Update(); }
                }
            };
        }

        /// <summary>
        /// Read when the window handle is created, so the shadow branch depends on whether
        /// PrepareOwnerOverlay ran before that. WS_EX_COMPOSITED has the system paint the window
        /// and its children through one off-screen buffer.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // The native shadow is only used for the standalone card; when the
                // card sits on the owner snapshot it supplies its own border.
                if (dialogSurface == null) p.ClassStyle |= CsDropShadow;
                p.ExStyle |= WsExComposited;
                return p;
            }
        }

        /// <summary>
        /// Standalone mode clips the window to a rounded region that matches its new size; overlay
        /// mode keeps the full-size window and re-centers the card panel instead.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (dialogSurface == null) UpdateRoundedRegion();
            else CenterDialogSurface();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (dialogSurface == null) PaintDialogBorder(e.Graphics, ClientSize);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (ownerSnapshot != null)
            {
                // Draw the immutable owner snapshot in one surface operation.
                e.Graphics.DrawImageUnscaled(ownerSnapshot, Point.Empty);
                // Returning here skips the base BackColor fill entirely; the bitmap is drawn at
                // the origin without scaling and lines up with the form, whose bounds came from
                // the same shade form.
                return;
            }
            base.OnPaintBackground(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Nulling the field after disposal makes OnPaintBackground fall back to the base
                // fill if it runs afterwards.
                if (ownerSnapshot != null)
                {
                    ownerSnapshot.Dispose();
                    ownerSnapshot = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>Draws a dedicated, single-pixel rounded border.</summary>
        private void PaintDialogBorder(Graphics graphics, Size size)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Insetting by half a pixel and shrinking by 1.5 keeps the antialiased 1.25 px inset
            // stroke inside the area, and Math.Max keeps the rectangle at least 1 x 1. Example: an
            // 840 x 320 client gives an 838.5 x 318.5 rectangle with a 20 px corner radius at
            // scale 1.
            RectangleF rect = new RectangleF(0.5f, 0.5f, Math.Max(1f, size.Width - 1.5f), Math.Max(1f, size.Height - 1.5f));
            using (GraphicsPath path = CreateRoundedPath(rect, ScalePixel(20)))
            using (Pen border = new Pen(DialogBorder, 1.25f))
            {
                border.Alignment = PenAlignment.Inset;
                graphics.DrawPath(border, path);
            }
        }

        private void CenterDialogSurface()
        {
            if (dialogSurface == null) return;
            // Integer centering, clamped at zero so a card larger than the window is pinned to the
            // top-left. Example: a 1920 x 1040 window and an 840 x 320 card put it at (540, 360).
            dialogSurface.Location = new Point(
                Math.Max(0, (ClientSize.Width - dialogSurface.Width) / 2),
                Math.Max(0, (ClientSize.Height - dialogSurface.Height) / 2));
        }

        private void PrepareOwnerOverlay(Form owner)
        {
            Bitmap blurredWindow;
            Rectangle windowBounds;
            // The shade form is used only to read the owner's window bounds and to hand over its
            // bitmap; it is disposed at the end of this block, while the returned bitmap is
            // disposed by this form's Dispose.
            using (ExitConfirmationShadeForm scrim = new ExitConfirmationShadeForm(owner, false))
            {
                windowBounds = scrim.Bounds;
                blurredWindow = scrim.DetachSnapshot();
            }
            // A null bitmap leaves the dialog in standalone mode: no field has changed yet, so the
            // rounded region and drop shadow stay in effect.
            if (blurredWindow == null) return;
            // The surface takes the form's current client size and its 1 px padding, so it becomes
            // the bordered card the form itself used to be.
            Panel surface = new Panel {
                Name = "exitDialogSurface",
                Size = ClientSize,
                Padding = Padding,
                BackColor = DialogBorder
            };
            // Clipping the panel to the same rounded shape keeps the captured bitmap visible past
            // the card's corners.
            using (GraphicsPath candidateClientPath = CreateRoundedPath(
                new RectangleF(0f, 0f, surface.Width, surface.Height),
                ScalePixel(20))) {
                surface.Region = new Region(candidateClientPath);
            }
            surface.SuspendLayout();
            // ToArray copies the collection first, because adding a control to the surface removes
            // it from this form's Controls while the loop is still running.
            foreach (Control control in Controls.Cast<Control>().ToArray()) {
                surface.Controls.Add(control);
            }
            surface.ResumeLayout(true);
            // dialogSurface is assigned before Bounds changes, so the OnResize that follows
            // centers the card instead of rebuilding the rounded window region.
            dialogSurface = surface;
            ownerSnapshot = blurredWindow;
            overlayOwner = owner;
            overlayOwnerWasEnabled = owner.Enabled;
            // The form's rounded region is removed and disposed so the enlarged window covers the
            // whole owner area.
            Region oldRegion = Region;
            Region = null;
            if (oldRegion != null) oldRegion.Dispose();
            Padding = Padding.Empty;
            // CenterParent would otherwise move the window when it is shown, putting the bitmap
            // out of line with the owner underneath.
            StartPosition = FormStartPosition.Manual;
            Bounds = windowBounds;
            // Standalone mode draws the border in OnPaint; in overlay mode the same border is
            // drawn on the surface.
            surface.Paint += delegate(object sender, PaintEventArgs e) {
                PaintDialogBorder(e.Graphics, surface.ClientSize);
            };
            Controls.Add(surface);
            CenterDialogSurface();
        }

        /// <summary>
        /// Reading Handle forces each window to be created, and the recursion covers the whole
        /// control tree.
        /// </summary>
        private static void PrepareControlHandles(Control control)
        {
            _ = control.Handle;
            foreach (Control child in control.Controls) PrepareControlHandles(child);
        }

        /// <summary>
        /// Returns the dialog's result, or Cancel when another confirmation is already open, and
        /// leaves the owner hidden and disabled after OK.
        /// </summary>
        internal static DialogResult ShowConfirmation(Form owner)
        {
            if (confirmationOpen) return DialogResult.Cancel;
            confirmationOpen = true;
            DialogResult result = DialogResult.None;
            // Captured before anything changes, so the finally block re-enables only an owner that
            // started out enabled.
            bool originalEnabled = owner != null && !owner.IsDisposed && owner.Enabled;
            try
            {
                // An owner reporting less than 96 DPI is treated as 96.
                int ownerDpi = owner == null || owner.IsDisposed
                    ? 96 : Math.Max(96, AdaptiveDisplayLayout.DeviceDpi(owner));
                Rectangle workingArea = owner == null || owner.IsDisposed
                    ? (Screen.PrimaryScreen == null
                        ? new Rectangle(0, 0, 1920, 1080)
                        : Screen.PrimaryScreen.WorkingArea)
                    : Screen.FromControl(owner).WorkingArea;
                using (ExitConfirmationDialog form = new ExitConfirmationDialog(ownerDpi, workingArea))
                {
                    if (owner != null && !owner.IsDisposed) {
                        form.Owner = owner;
                        // TopMost mirrors the owner, so a topmost owner cannot sit above its own
                        // dialog.
                        form.TopMost = owner.TopMost;
                    }
                    // The overlay is prepared only for a live, visible, non-minimized owner;
                    // otherwise the dialog stays standalone.
                    if (owner != null && !owner.IsDisposed
                            && owner.Visible
                            && owner.WindowState != FormWindowState.Minimized) {
                        form.PrepareOwnerOverlay(owner);
                    }
                    // Layout and handle creation are forced after the overlay choice, so any
                    // handle created here reads the final mode in CreateParams, and the whole
                    // control tree exists before the modal loop starts.
                    form.PerformLayout();
                    PrepareControlHandles(form);
                    // The result is kept in a variable because the finally block reads it.
                    result = owner == null || owner.IsDisposed
                        ? form.ShowDialog()
                        : form.ShowDialog(owner);
                    return result;
                }
            }
            finally
            {
                // The nested finally clears confirmationOpen even if changing the owner throws, so
                // a failure here cannot block every later confirmation.
                try {
                    if (owner != null && !owner.IsDisposed) {
                        // OK hides and disables the owner; any other result re-enables it only if
                        // it started enabled, and otherwise Enabled is not touched here.
                        if (result == DialogResult.OK) {
                            owner.Hide();
                            owner.Enabled = false;
                        } else if (originalEnabled) {
                            owner.Enabled = true;
                        }
                    }
                } finally {
                    confirmationOpen = false;
                }
            }
        }

        private void BuildDialogUi(Rectangle workingArea)
        {
            // Setting ClientSize raises OnResize while dialogSurface is still null, which gives
            // the standalone window its rounded region.
            ClientSize = new Size(ScalePixel(840), ScalePixel(320));
            Panel card = new Panel {
                Dock = DockStyle.Fill,
                BackColor = Color.White
            };

            // The card's width is the client width minus the 1 px padding on each side, 838 at
            // scale 1.
            int innerWidth = ClientSize.Width - Padding.Horizontal;
            int padding = ScalePixel(40);
            Font titleFont = new Font("Microsoft YaHei", 26F * layoutScale, FontStyle.Bold, GraphicsUnit.Pixel);
            Font bodyFont = new Font("Microsoft YaHei", 26F * layoutScale, FontStyle.Regular, GraphicsUnit.Pixel);
            Font buttonFont = new Font("Microsoft YaHei", 20F * layoutScale, FontStyle.Bold, GraphicsUnit.Pixel);

            ExitGlyphControl glyph = new ExitGlyphControl();
            glyph.Location = new Point(padding, padding);
            glyph.Size = new Size(ScalePixel(56), ScalePixel(56));

            // The title sits right of the glyph at x 116 (40 padding + 56 glyph + 20 gap) with the
            // glyph's 56 height, so MiddleLeft centers it on the glyph.
            Label title = new Label {
                Name = "exitQuestion",
                Text = BrandRuntime.Text("确定退出创爆?"),
                Font = titleFont,
                ForeColor = Color.FromArgb(28, 44, 69),
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(ScalePixel(116), padding),
                Size = new Size(ScalePixel(424), ScalePixel(56)),
                AutoSize = false,
                UseCompatibleTextRendering = false
            };

            // AutoSize lets the label take its text's width; it starts below the title row at y
            // 116.
            Label description = new Label {
                Name = "exitDescription",
                Text = "退出后，正在进行的账户同步、视频处理和上传任务将停止。",
                Font = bodyFont,
                ForeColor = Color.FromArgb(104, 119, 143),
                TextAlign = ContentAlignment.TopLeft,
                Location = new Point(padding, ScalePixel(116)),
                AutoSize = true,
                UseCompatibleTextRendering = false
            };

            // Its x puts the 44 px button 20 px inside the card's right edge (838 - 64 = 774 at
            // scale 1). Its Cancel result closes the dialog just as continuing does, and the white
            // BackColor replaces the one set by its constructor.
            CloseGlyphButton closeButton = new CloseGlyphButton();
            closeButton.Name = "exitDialogCloseButton";
            closeButton.AccessibleName = "关闭并继续使用软件";
            closeButton.BackColor = Color.White;
            closeButton.DialogResult = DialogResult.Cancel;
            closeButton.Location = new Point(innerWidth - ScalePixel(64), ScalePixel(18));
            closeButton.Size = new Size(ScalePixel(44), ScalePixel(44));

            int buttonWidth = ScalePixel(158);
            int buttonHeight = ScalePixel(58);
            // buttonRight is the confirm button's left edge: 838 - 40 - 158 = 640 at scale 1, with
            // the continue button 18 px further left at 464. buttonTop is 320 - 2 - 40 - 58 = 220,
            // so both buttons end 40 px above the card's bottom.
            int buttonRight = innerWidth - padding - buttonWidth;
            int buttonTop = ClientSize.Height - Padding.Vertical - padding - buttonHeight;

            continueButton = new ExitActionButton();
            continueButton.Name = "exitContinueButton";
            continueButton.AccessibleName = "继续使用软件";
            continueButton.Text = "继续使用";
            continueButton.Font = buttonFont;
            continueButton.IsConfirmAction = false;
            continueButton.BackColor = Color.FromArgb(33, 101, 245);
            continueButton.ForeColor = Color.White;
            continueButton.Location = new Point(buttonRight - ScalePixel(18) - buttonWidth, buttonTop);
            continueButton.Size = new Size(buttonWidth, buttonHeight);
            continueButton.DialogResult = DialogResult.Cancel;
            // Continue comes first in tab order; the close button has TabStop turned off.
            continueButton.TabIndex = 0;

            confirmButton = new ExitActionButton();
            confirmButton.Name = "exitConfirmButton";
            confirmButton.AccessibleName = "确认退出软件";
            confirmButton.Text = "确认退出";
            confirmButton.Font = buttonFont;
            confirmButton.IsConfirmAction = true;
            confirmButton.BackColor = Danger;
            confirmButton.ForeColor = Color.White;
            confirmButton.Location = new Point(buttonRight, buttonTop);
            confirmButton.Size = new Size(buttonWidth, buttonHeight);
            // AcceptButton, the Enter handling and this button all map to OK, the one result
            // ShowConfirmation treats as exiting.
            confirmButton.DialogResult = DialogResult.OK;
            confirmButton.TabIndex = 1;

            card.Controls.Add(glyph);
            card.Controls.Add(title);
            card.Controls.Add(description);
            card.Controls.Add(continueButton);
            card.Controls.Add(confirmButton);
            card.Controls.Add(closeButton);
            Controls.Add(card);
        }

        /// <summary>
        /// Rounds the scaled value and never returns less than 1. Example: 20 at scale 1.5 gives
        /// 30; 20 at the 0.82 floor gives 16.4, rounded to 16.
        /// </summary>
        private int ScalePixel(int value)
        {
            return Math.Max(1, (int)Math.Round(value * layoutScale));
        }

        private void HandleDialogKeyDown(object sender, KeyEventArgs e)
        {
            // Escape and unmodified Enter both set the result and close the form directly; marking
            // the key handled and suppressed stops it from also reaching the focused control.
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                e.Handled = true;
                e.SuppressKeyPress = true;
                Close();
                return;
            }
            // Enter with Shift, Ctrl or Alt held falls through unhandled.
            if (e.KeyCode == Keys.Return && e.Modifiers == Keys.None)
            {
                DialogResult = DialogResult.OK;
                e.Handled = true;
                e.SuppressKeyPress = true;
                Close();
            }
        }

        private void UpdateRoundedRegion()
        {
            // Skipped for a zero-sized client, where no region could be built.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            using (GraphicsPath path = CreateRoundedPath(new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), ScalePixel(20)))
            {
                // The old region is disposed only after the new one is assigned, so the form never
                // holds a disposed region.
                Region oldRegion = Region;
                Region = new Region(path);
                if (oldRegion != null) oldRegion.Dispose();
            }
        }

        private static GraphicsPath CreateRoundedPath(RectangleF rectangle, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            // The diameter is twice the radius, capped by the shorter side so opposite arcs never
            // overlap and floored at 2 so AddArc gets a nonzero size. Example: radius 20 on a 60 x
            // 40 rectangle gives diameter 40, turning the short sides into full semicircles.
            float diameter = Math.Max(2f, Math.Min(radius * 2f, Math.Min(rectangle.Width, rectangle.Height)));
            // The arcs run clockwise from the top-left corner; the path joins each arc to the one
            // before it with a straight edge, and CloseFigure adds the last edge.
            path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
            path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
            path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Paints a pale rounded tile with an open bracket and a right-pointing arrow, all placed
        /// as fractions of the control size, so the drawing scales with whatever size BuildDialogUi
        /// assigns.
        /// </summary>
        private sealed class ExitGlyphControl : Control
        {
            internal ExitGlyphControl()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
                // Default size only; BuildDialogUi replaces it with a scaled 56.
                Size = new Size(48, 48);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Width - 1 and Height - 1 keep the fill's right and bottom edges inside the
                // control.
                Rectangle rectangle = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
                // The radius is a quarter of the width but at least 12: 14 for a 56 px glyph,
                // which gives diameter 28.
                using (GraphicsPath path = CreateRoundedPath(rectangle, Math.Max(12, Width / 4)))
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(255, 239, 235)))
                {
                    e.Graphics.FillPath(fill, path);
                }
                // The stroke width grows with the control but never falls below 1.8: a 56 px glyph
                // gives 1.56, raised to 1.8, and an 84 px glyph gives 2.33.
                using (Pen pen = new Pen(Danger, Math.Max(1.8f, Width / 36f)))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    // Bracket: a vertical stroke at 37% of the width between 33% and 68% of the
                    // height, with short top and bottom strokes out to 51%.
                    float left = Width * 0.37f;
                    float top = Height * 0.33f;
                    float bottom = Height * 0.68f;
                    e.Graphics.DrawLine(pen, left, top, left, bottom);
                    e.Graphics.DrawLine(pen, left, top, Width * 0.51f, top);
                    e.Graphics.DrawLine(pen, left, bottom, Width * 0.51f, bottom);
                    float centerY = Height * 0.50f;
                    float arrowStart = Width * 0.45f;
                    float arrowEnd = Width * 0.68f;
                    // Arrow shaft from 45% to 68% of the width at mid-height; the two head strokes
                    // start at 59% and meet at its tip.
                    e.Graphics.DrawLine(pen, arrowStart, centerY, arrowEnd, centerY);
                    e.Graphics.DrawLine(pen, Width * 0.59f, Height * 0.42f, arrowEnd, centerY);
                    e.Graphics.DrawLine(pen, arrowEnd, centerY, Width * 0.59f, Height * 0.58f);
                }
            }

            /// <summary>
            /// Integer counterpart of the outer CreateRoundedPath with the same diameter rule, used
            /// for the glyph's integer rectangle.
            /// </summary>
            private static GraphicsPath CreateRoundedPath(Rectangle rectangle, int radius)
            {
                GraphicsPath path = new GraphicsPath();
                int diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height)));
                path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
                path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
                path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
                path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();
                return path;
            }
        }

        /// <summary>
        /// Paints the rounded action button itself; hover and pressed only change the fill color
        /// chosen in OnPaint.
        /// </summary>
        private sealed class ExitActionButton : Button
        {
            private bool hover;
            private bool pressed;

            internal bool IsConfirmAction { get; set; }

            internal ExitActionButton()
            {
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                UseVisualStyleBackColor = false;
                Cursor = Cursors.Hand;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                hover = true;
                Invalidate();
                base.OnMouseEnter(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                // Leaving also clears pressed, so dragging off a held button drops the pressed
                // color.
                hover = false;
                pressed = false;
                Invalidate();
                base.OnMouseLeave(e);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                // Only the left mouse button counts as pressed; any other button clears the
                // pressed look.
                pressed = e.Button == MouseButtons.Left;
                Invalidate();
                base.OnMouseDown(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                pressed = false;
                Invalidate();
                base.OnMouseUp(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Clearing with the parent's color makes the area outside the rounded path blend
                // into the white card.
                e.Graphics.Clear(Parent == null ? Color.White : Parent.BackColor);
                RectangleF fillRect = new RectangleF(0.75f, 0.75f, Math.Max(1f, Width - 1.5f), Math.Max(1f, Height - 1.5f));
                // The radius follows the height: 58 x 0.1904762 ≈ 11.05 at scale 1, and never
                // below 6.
                float radius = Math.Max(6f, Height * 0.1904762f);
                // Pressed wins over hover. The confirm button uses the three red shades and the
                // continue button three blues.
                Color fill = IsConfirmAction
                    ? (pressed ? DangerPressed : hover ? DangerHover : Danger)
                    : (pressed ? Color.FromArgb(17, 78, 218) : hover ? Color.FromArgb(34, 105, 255) : Color.FromArgb(33, 101, 245));
                // The confirm border matches its current fill, while the continue border stays at
                // the resting blue even when hovered or pressed.
                Color border = IsConfirmAction ? fill : Color.FromArgb(33, 101, 245);
                using (GraphicsPath path = CreateRoundedPath(fillRect, radius))
                using (SolidBrush brush = new SolidBrush(fill))
                using (Pen pen = new Pen(border, IsConfirmAction ? 1.25f : 1f))
                {
                    pen.Alignment = PenAlignment.Inset;
                    e.Graphics.FillPath(brush, path);
                    e.Graphics.DrawPath(pen, path);
                }
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (SolidBrush textBrush = new SolidBrush(Color.White))
                using (StringFormat format = new StringFormat {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                    FormatFlags = StringFormatFlags.NoWrap
                })
                {
                    // Text is drawn centered on one line in white whatever ForeColor is; a null
                    // Text draws as empty.
                    e.Graphics.DrawString(Text ?? string.Empty, Font, textBrush, ClientRectangle, format);
                }
            }
        }

        /// <summary>
        /// Flat close button drawn as an X, with a light rounded highlight on hover and a slightly
        /// darker one while pressed.
        /// </summary>
        private sealed class CloseGlyphButton : Button
        {
            private bool hover;
            private bool pressed;

            internal CloseGlyphButton()
            {
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                BackColor = AppTheme.Panel;
                Cursor = Cursors.Hand;
                // Kept out of the Tab order; it can still be clicked.
                TabStop = false;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                hover = true;
                Invalidate();
                base.OnMouseEnter(e);
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                hover = false;
                pressed = false;
                Invalidate();
                base.OnMouseLeave(e);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                pressed = e.Button == MouseButtons.Left;
                Invalidate();
                base.OnMouseDown(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                pressed = false;
                Invalidate();
                base.OnMouseUp(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Clears with its own BackColor, which BuildDialogUi sets to white to match the
                // card.
                e.Graphics.Clear(BackColor);
                RectangleF rect = new RectangleF(0.5f, 0.5f, Math.Max(1f, Width - 1.5f), Math.Max(1f, Height - 1.5f));
                if (hover || pressed)
                {
                    // The highlight's corner radius is a fixed 8 px and does not scale with the
                    // dialog.
                    using (GraphicsPath path = CreateRoundedPath(rect, 8f))
                    using (SolidBrush brush = new SolidBrush(pressed
                        ? Color.FromArgb(232, 238, 247)
                        : Color.FromArgb(242, 246, 252)))
                    {
                        e.Graphics.FillPath(brush, path);
                    }
                }
                float center = ClientSize.Width / 2f;
                float middle = ClientSize.Height / 2f;
                // Each arm is 16% of the shorter side and at least 4.2: a 44 px button gives 7.04,
                // so the X spans about 14 px. The 1.55 px stroke is fixed.
                float arm = Math.Max(4.2f, Math.Min(ClientSize.Width, ClientSize.Height) * 0.16f);
                using (Pen cross = new Pen(Color.FromArgb(94, 113, 145), 1.55f))
                {
                    cross.StartCap = LineCap.Round;
                    cross.EndCap = LineCap.Round;
                    e.Graphics.DrawLine(cross, center - arm, middle - arm, center + arm, middle + arm);
                    e.Graphics.DrawLine(cross, center + arm, middle - arm, center - arm, middle + arm);
                }
            }
        }
    }
}
