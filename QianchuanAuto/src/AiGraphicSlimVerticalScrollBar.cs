/*
 * Custom-painted WinForms controls for a themed UI. The slim scroll bar mirrors one
 * ScrollableControl's vertical scroll state: it listens to the target's events and recomputes the
 * thumb in RefreshThumb. It writes drags, track clicks and wheel turns back through
 * AutoScrollPosition. The other classes are a double-buffered picture box, a rounded status badge,
 * a dropdown-like property field, a three-segment alignment picker, a timer-driven loading
 * spinner, and a workspace that raises a one-shot event once it has painted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace QianchuanAuto {

/// <summary>
/// Thumb-only scroll bar bound to a single target for its whole life; it hides itself whenever the
/// target cannot scroll and disposes itself when the target is disposed.
/// </summary>
internal sealed class AiGraphicSlimVerticalScrollBar : Control {
    private readonly ScrollableControl target;
    /// <summary>
    /// True from a mouse-down on the thumb until the next mouse-up; it keeps the hover colour while
    /// the pointer is outside the control.
    /// </summary>
    private bool dragging;
    private bool hovering;
    /// <summary>
    /// The pointer Y and the scroll value at drag start; every move is computed from this origin
    /// rather than step by step, so rounding does not accumulate.
    /// </summary>
    private int dragStartY;
    private int dragStartValue;
    /// <summary>
    /// Thumb geometry in client pixels, written only by RefreshThumb and read by painting and
    /// hit-testing; a height of 0 means there is nothing to draw.
    /// </summary>
    private int thumbTop;
    private int thumbHeight;

    public AiGraphicSlimVerticalScrollBar(ScrollableControl targetControl) {
        if (targetControl == null) { throw new ArgumentNullException("targetControl"); }
        target = targetControl;
        ThumbColor = Color.FromArgb(141, 150, 166);
        HoverThumbColor = AppTheme.Muted;
        ThumbInset = 4;
        ThumbWidth = 5;
        MinimumThumbHeight = 28;
        BackColor = AppTheme.Panel;
        TabStop = false;
        // UserPaint with double buffering lets OnPaint draw everything without flicker, and
        // ResizeRedraw repaints the control after every resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Each of these target events funnels into RefreshThumb, so the thumb follows the scroll
        // value, content changes, size and handle creation.
        target.Scroll += new ScrollEventHandler(HandleTargetChanged);
        target.SizeChanged += new EventHandler(HandleTargetChanged);
        target.Layout += new LayoutEventHandler(HandleTargetLayout);
        target.ControlAdded += new ControlEventHandler(HandleTargetChanged);
        target.ControlRemoved += new ControlEventHandler(HandleTargetChanged);
        target.MouseWheel += new MouseEventHandler(HandleTargetChanged);
        target.HandleCreated += new EventHandler(HandleTargetChanged);
        target.Disposed += new EventHandler(HandleTargetDisposed);
    }

    public Color ThumbColor { get; set; }
    public Color HoverThumbColor { get; set; }
    public int ThumbInset { get; set; }
    public int ThumbWidth { get; set; }
    public int MinimumThumbHeight { get; set; }

    protected override void Dispose(bool disposing) {
        // Removal with new delegate instances works because delegate equality compares method and
        // target object; the step is skipped once the target is already disposed.
        if (disposing && target != null && !target.IsDisposed) {
            target.Scroll -= new ScrollEventHandler(HandleTargetChanged);
            target.SizeChanged -= new EventHandler(HandleTargetChanged);
            target.Layout -= new LayoutEventHandler(HandleTargetLayout);
            target.ControlAdded -= new ControlEventHandler(HandleTargetChanged);
            target.ControlRemoved -= new ControlEventHandler(HandleTargetChanged);
            target.MouseWheel -= new MouseEventHandler(HandleTargetChanged);
            target.HandleCreated -= new EventHandler(HandleTargetChanged);
            target.Disposed -= new EventHandler(HandleTargetDisposed);
        }
        base.Dispose(disposing);
    }

    private void HandleTargetChanged(object sender, EventArgs e) {
        RefreshThumb();
    }

    /// <summary>
    /// Refreshes now and again through a posted call, which runs after the current message is
    /// handled and so sees scroll ranges settled by the rest of the layout pass.
    /// </summary>
    private void HandleTargetLayout(object sender, LayoutEventArgs e) {
        RefreshThumb();
        // BeginInvoke needs a live window handle, so posting is skipped before handle creation or
        // after disposal.
        if (!IsHandleCreated || IsDisposed) { return; }
        try {
            BeginInvoke(new Action(RefreshThumb));
        } catch (Exception ignoredLayoutException) {
            QianchuanDiagnostics.IgnoredExceptionLog.Write(ignoredLayoutException, "QianchuanAuto.cs:4240 AiGraphicSlimVerticalScrollBar.HandleTargetLayout", null);
        }
    }

    private void HandleTargetDisposed(object sender, EventArgs e) {
        if (!IsDisposed) { Dispose(); }
    }

    protected override void OnSizeChanged(EventArgs e) {
        base.OnSizeChanged(e);
        RefreshThumb();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // Nothing is drawn when the target cannot scroll or no thumb was computed, leaving only
        // the background.
        if (!CanScroll() || thumbHeight <= 0 || Width <= 0 || Height <= 0) { return; }
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Width is clamped to between 2 and the control width, and the inset is pulled left so the
        // thumb fits; e.g. Width 8, ThumbWidth 5, inset 4 gives w 5 and x 3.
        int w = Math.Max(2, Math.Min(ThumbWidth, Width));
        int x = Math.Max(0, Math.Min(Width - w, ThumbInset));
        Rectangle thumbRect = new Rectangle(x, thumbTop, w, Math.Max(2, thumbHeight));
        // Half the narrower side gives fully round ends; with w 5, integer division makes the
        // radius 2.
        int radius = Math.Max(1, Math.Min(w / 2, thumbRect.Height / 2));
        using (GraphicsPath path = CreateRoundedRect(thumbRect, radius)) {
            using (SolidBrush brush = new SolidBrush(dragging || hovering ? HoverThumbColor : ThumbColor)) {
                e.Graphics.FillPath(brush, path);
            }
        }
    }

    protected override void OnMouseEnter(EventArgs e) {
        base.OnMouseEnter(e);
        hovering = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        // While dragging, leaving the control keeps the hover look; OnMouseUp recomputes it
        // afterwards.
        if (dragging) { return; }
        hovering = false;
        Invalidate();
    }

    /// <summary>
    /// Builds a closed outline from four quarter arcs, clockwise from the top-left; the diameter is
    /// clamped to at least 2 and at most the shorter side, e.g. radius 2 on 5x40 gives d 4.
    /// </summary>
    private static GraphicsPath CreateRoundedRect(Rectangle bounds, int radius) {
        GraphicsPath path = new GraphicsPath();
        int d = Math.Max(2, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        path.AddArc(bounds.Left, bounds.Top, d, d, 180F, 90F);
        path.AddArc(bounds.Right - d, bounds.Top, d, d, 270F, 90F);
        path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 0F, 90F);
        path.AddArc(bounds.Left, bounds.Bottom - d, d, d, 90F, 90F);
        path.CloseFigure();
        return path;
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        // Only the left button acts, and only while the target has something to scroll.
        if (e.Button != MouseButtons.Left || !CanScroll()) { return; }
        Focus();
        // The hit test includes both thumb edges; a hit starts a drag and captures the mouse so
        // moves outside the control still arrive.
        if (e.Y >= thumbTop && e.Y <= thumbTop + thumbHeight) {
            dragging = true;
            dragStartY = e.Y;
            dragStartValue = CurrentValue();
            Capture = true;
            return;
        }
        // A click above the thumb pages up by LargeChange, and a click below pages down.
        SetTargetValue(CurrentValue() + (e.Y < thumbTop ? -PageChange() : PageChange()));
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (!dragging || !CanScroll()) { return; }
        // A pixel delta maps to scroll units by scrollTravel / trackTravel; e.g. Height 200 and
        // thumb 50 give track 150, and with range 600 a 30px drag adds 120. The Max(1) avoids
        // dividing by zero when the thumb fills the height.
        int trackTravel = Math.Max(1, Height - thumbHeight);
        int scrollTravel = ScrollableMaximum();
        SetTargetValue(dragStartValue + (int)Math.Round((double)(e.Y - dragStartY) * scrollTravel / trackTravel));
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        // Any button release ends a drag and releases capture.
        dragging = false;
        Capture = false;
        // Hover is recomputed from the pointer position because OnMouseLeave ignored leaving
        // during the drag.
        hovering = ClientRectangle.Contains(e.Location);
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e) {
        base.OnMouseWheel(e);
        if (!CanScroll()) { return; }
        // One notch is SystemInformation.MouseWheelScrollDelta; partial deltas truncate to 0. A
        // Delta of -120 with SmallChange 10 and 3 lines adds 30, scrolling down.
        int wheelSteps = e.Delta == 0 ? 0 : e.Delta / SystemInformation.MouseWheelScrollDelta;
        int smallChange = Math.Max(1, target.VerticalScroll.SmallChange);
        int lines = Math.Max(1, SystemInformation.MouseWheelScrollLines);
        SetTargetValue(CurrentValue() - wheelSteps * smallChange * lines);
    }

    private bool CanScroll() {
        // Scrolling needs a live target whose own vertical bar is visible and whose range is above
        // zero.
        return target != null && !target.IsDisposed && target.VerticalScroll.Visible && ScrollableMaximum() > 0;
    }

    private int ScrollableMaximum() {
        if (target == null || target.IsDisposed) { return 0; }
        // In WinForms scroll semantics the highest reachable Value is Maximum - LargeChange + 1;
        // e.g. Maximum 999 and LargeChange 400 give 600.
        return Math.Max(0, target.VerticalScroll.Maximum - target.VerticalScroll.LargeChange + 1);
    }

    private int CurrentValue() {
        if (target == null || target.IsDisposed) { return 0; }
        // Clamps the target's raw value into 0..ScrollableMaximum so thumb math never leaves the
        // track.
        return Math.Max(0, Math.Min(ScrollableMaximum(), target.VerticalScroll.Value));
    }

    private int PageChange() {
        if (target == null || target.IsDisposed) { return 1; }
        return Math.Max(1, target.VerticalScroll.LargeChange);
    }

    private void SetTargetValue(int value) {
        if (target == null || target.IsDisposed) { return; }
        // Out-of-range requests from paging, dragging or the wheel are clamped before they are
        // written.
        int clamped = Math.Max(0, Math.Min(ScrollableMaximum(), value));
        // AutoScrollPosition is set with positive offsets; the horizontal offset is always set to
        // 0 here.
        target.AutoScrollPosition = new Point(0, clamped);
        // The thumb is moved right after the write instead of waiting for one of the target's
        // events.
        RefreshThumb();
    }

    private void RefreshThumb() {
        if (IsDisposed) { return; }
        bool canScroll = CanScroll();
        // Visibility follows CanScroll, so the bar appears and disappears with the target's scroll
        // range.
        if (Visible != canScroll) { Visible = canScroll; }
        if (!canScroll || Height <= 0) {
            thumbTop = 0;
            thumbHeight = 0;
            Invalidate();
            return;
        }
        // Thumb height is Height * page / total, at least MinimumThumbHeight and at most Height;
        // e.g. Height 200, Maximum 999 and LargeChange 400 give 80.
        int total = Math.Max(1, target.VerticalScroll.Maximum + 1);
        int page = Math.Max(1, target.VerticalScroll.LargeChange);
        thumbHeight = Math.Max(MinimumThumbHeight, (int)Math.Round(Height * page / (double)total));
        thumbHeight = Math.Min(Height, thumbHeight);
        int trackTravel = Math.Max(0, Height - thumbHeight);
        int scrollTravel = ScrollableMaximum();
        // The top is proportional to the value; e.g. track 120 with value 300 of 600 gives
        // thumbTop 60.
        thumbTop = scrollTravel <= 0 ? 0 : (int)Math.Round(trackTravel * CurrentValue() / (double)scrollTravel);
        Invalidate();
    }
}


/// <summary>
/// PictureBox with double buffering and resize redraw; UpdateStyles applies the changed styles to
/// an existing window.
/// </summary>
internal sealed class MaterialBufferedPictureBox : PictureBox {
    public MaterialBufferedPictureBox() {
        DoubleBuffered = true;
        ResizeRedraw = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        UpdateStyles();
    }
}


/// <summary>
/// Rounded badge with a one-pixel border and single-line centred text; SupportsTransparentBackColor
/// allows the transparent background set below.
/// </summary>
internal sealed class PublishStatusBadge : Control {
    public Color FillColor { get; set; }
    public Color BorderColor { get; set; }
    public int Radius { get; set; }

    public PublishStatusBadge() {
        FillColor = Color.White;
        BorderColor = AppTheme.Line;
        Radius = 5;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent;
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The rectangle is one pixel smaller than the client area so the right and bottom border
        // stays visible; inset pen alignment keeps the stroke inside the path.
        Rectangle rect = new Rectangle(0, 0, Math.Max(1, ClientSize.Width - 1), Math.Max(1, ClientSize.Height - 1));
        using (GraphicsPath path = CreateRoundPath(rect, Radius))
        using (SolidBrush brush = new SolidBrush(FillColor))
        using (Pen pen = new Pen(BorderColor, 1F)) {
            pen.Alignment = PenAlignment.Inset;
            e.Graphics.FillPath(brush, path);
            e.Graphics.DrawPath(pen, path);
        }
        // Text is centred over the whole client area; NoPrefix draws '&' literally instead of as a
        // mnemonic.
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    private static GraphicsPath CreateRoundPath(Rectangle rect, int radius) {
        GraphicsPath path = new GraphicsPath();
        // The diameter is clamped as in the scroll bar helper, so tiny badges still get a closed
        // rounded figure.
        int d = Math.Max(2, Math.Min(radius * 2, Math.Min(rect.Width, rect.Height)));
        path.AddArc(rect.Left, rect.Top, d, d, 180F, 90F);
        path.AddArc(rect.Right - d, rect.Top, d, d, 270F, 90F);
        path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0F, 90F);
        path.AddArc(rect.Left, rect.Bottom - d, d, d, 90F, 90F);
        path.CloseFigure();
        return path;
    }
}

/// <summary>
/// Field-like box that draws text, an optional colour square and an optional chevron; it draws only
/// and does not handle clicks itself.
/// </summary>
internal sealed class EditorPropertyBox : Control {
    public bool ShowChevron { get; set; }
    public bool ShowColorSwatch { get; set; }
    public Color SwatchColor { get; set; }
    public Color BorderColor { get; set; }
    public int Radius { get; set; }

    public EditorPropertyBox() {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = AppTheme.Panel;
        ForeColor = AppTheme.Text;
        BorderColor = AppTheme.Line;
        SwatchColor = Color.FromArgb(26, 26, 26);
        Radius = 5;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle rect = new Rectangle(0, 0, Math.Max(1, ClientSize.Width - 1), Math.Max(1, ClientSize.Height - 1));
        // A disabled box uses fixed grey tones instead of the configured colours.
        Color fill = Enabled ? BackColor : Color.FromArgb(248, 250, 253);
        Color border = Enabled ? BorderColor : Color.FromArgb(218, 226, 239);
        Color text = Enabled ? ForeColor : Color.FromArgb(156, 168, 188);
        using (GraphicsPath path = CreateRoundPath(rect, Radius))
        using (SolidBrush brush = new SolidBrush(fill))
        using (Pen pen = new Pen(border, 1.2F)) {
            pen.Alignment = PenAlignment.Inset;
            e.Graphics.FillPath(brush, path);
            e.Graphics.DrawPath(pen, path);
        }
        // Text starts 11px from the left, or 9px after the swatch when one is shown.
        int leftText = 11;
        if (ShowColorSwatch) {
            // The swatch is height minus 12, clamped to 14..24; a height of 32 gives 20, placed at
            // x 10, so text starts at 39.
            int size = Math.Max(14, Math.Min(24, ClientSize.Height - 12));
            Rectangle swatch = new Rectangle(10, (ClientSize.Height - size) / 2, size, size);
            using (SolidBrush swatchBrush = new SolidBrush(Enabled ? SwatchColor : Color.FromArgb(150, 156, 166))) {
                e.Graphics.FillRectangle(swatchBrush, swatch);
            }
            leftText = swatch.Right + 9;
        }
        // The right padding leaves room for the chevron glyph so ellipsised text does not run
        // under it.
        int rightPadding = ShowChevron ? 24 : 4;
        Rectangle textRect = new Rectangle(leftText, 1, Math.Max(1, ClientSize.Width - leftText - rightPadding), Math.Max(1, ClientSize.Height - 2));
        TextRenderer.DrawText(e.Graphics, Text ?? string.Empty, Font, textRect, text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        if (ShowChevron) {
            // The chevron sits in a 20px-wide box starting 25px from the right edge.
            Rectangle chevronRect = new Rectangle(Math.Max(0, ClientSize.Width - 25), 1, 20, Math.Max(1, ClientSize.Height - 2));
            TextRenderer.DrawText(e.Graphics, "⌄", Font, chevronRect, Enabled ? AppTheme.Muted : text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    private static GraphicsPath CreateRoundPath(Rectangle rect, int radius) {
        GraphicsPath path = new GraphicsPath();
        // Unlike the other helpers the diameter may fall to 1, and diameters of 2 or less fall
        // back to a plain rectangle.
        int d = Math.Max(1, Math.Min(radius * 2, Math.Min(rect.Width, rect.Height)));
        if (d <= 2) {
            path.AddRectangle(rect);
            path.CloseFigure();
            return path;
        }
        path.AddArc(rect.Left, rect.Top, d, d, 180F, 90F);
        path.AddArc(rect.Right - d, rect.Top, d, d, 270F, 90F);
        path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0F, 90F);
        path.AddArc(rect.Left, rect.Bottom - d, d, d, 90F, 90F);
        path.CloseFigure();
        return path;
    }
}

/// <summary>
/// Three-segment picker whose selected index is always 0, 1 or 2 and starts at 1.
/// </summary>
internal sealed class EditorAlignmentSelector : Control {
    private int selectedIndex = 1;
    public event EventHandler SelectedIndexChanged;
    public int SelectedIndex {
        get { return selectedIndex; }
        set {
            // Values are clamped into 0..2, and the repaint and event happen only on a real
            // change; the event is raised after Invalidate.
            int v = Math.Max(0, Math.Min(2, value));
            if (selectedIndex == v) { return; }
            selectedIndex = v;
            Invalidate();
            if (SelectedIndexChanged != null) { SelectedIndexChanged(this, EventArgs.Empty); }
        }
    }

    public EditorAlignmentSelector() {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = AppTheme.Panel;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (ClientSize.Width <= 0) { return; }
        // e.X * 3 / Width maps a click to its third; e.g. width 90 and X 61 give 183 / 90 = 2.
        SelectedIndex = Math.Max(0, Math.Min(2, e.X * 3 / ClientSize.Width));
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(BackColor);
        Rectangle outer = new Rectangle(0, 0, Math.Max(1, ClientSize.Width - 1), Math.Max(1, ClientSize.Height - 1));
        int segmentWidth = Math.Max(1, ClientSize.Width / 3);
        // The last segment takes the leftover pixels; width 100 gives segments of 33, 33 and 34.
        Rectangle selectedRect = new Rectangle(selectedIndex * segmentWidth, 0, selectedIndex == 2 ? ClientSize.Width - selectedIndex * segmentWidth : segmentWidth, ClientSize.Height);
        using (SolidBrush selectedBrush = new SolidBrush(Enabled ? AppTheme.Primary : Color.FromArgb(238, 242, 248)))
            e.Graphics.FillRectangle(selectedBrush, selectedRect);
        using (Pen pen = new Pen(Enabled ? Color.FromArgb(194, 208, 230) : Color.FromArgb(218, 226, 239), 1F)) {
            pen.Alignment = PenAlignment.Inset;
            e.Graphics.DrawRectangle(pen, outer);
            // The dividers sit at one and two segment widths, matching the segment bounds used for
            // filling and glyphs.
            e.Graphics.DrawLine(pen, segmentWidth, 0, segmentWidth, ClientSize.Height - 1);
            e.Graphics.DrawLine(pen, segmentWidth * 2, 0, segmentWidth * 2, ClientSize.Height - 1);
        }
        for (int i = 0; i < 3; i++) {
            DrawAlignmentGlyph(e.Graphics, i, segmentWidth, i == selectedIndex);
        }
    }

    private void DrawAlignmentGlyph(Graphics g, int index, int segmentWidth, bool selected) {
        int start = index * segmentWidth;
        int end = index == 2 ? ClientSize.Width : start + segmentWidth;
        int center = (start + end) / 2;
        Color color = Enabled ? (selected ? Color.White : AppTheme.Primary) : Color.FromArgb(156, 168, 188);
        using (Pen pen = new Pen(color, 1.6F)) {
            for (int row = 0; row < 3; row++) {
                int length = row == 1 ? 13 : 18;
                int x;
                if (index == 0) { x = center - 9; }
                else if (index == 1) { x = center - length / 2; }
                else { x = center + 9 - length; }
                int y = ClientSize.Height / 2 - 7 + row * 7;
                g.DrawLine(pen, x, y, x + length, y);
            }
        }
    }
}
/// <summary>
/// Spinner of five dots on a circle whose brightest dot advances every 120 ms, with a caption
/// underneath.
/// </summary>
internal sealed class MaterialLoadingPanel : Panel {
    private readonly Timer animationTimer;
    private int frame;
    /// <summary>
    /// Null or whitespace assignments restore this default caption.
    /// </summary>
    private string loadingText = "加载中...";

    public MaterialLoadingPanel() {
        BackColor = AppTheme.Panel;
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        animationTimer = new Timer();
        animationTimer.Interval = 120;
        animationTimer.Tick += delegate {
            // The frame cycles 0..4, one step per dot, and each tick repaints.
            frame = (frame + 1) % 5;
            Invalidate();
        };
    }

    public string LoadingText {
        get { return loadingText; }
        set {
            loadingText = string.IsNullOrWhiteSpace(value) ? "加载中..." : value;
            Invalidate();
        }
    }

    public void StartAnimation() {
        // Repeated calls are harmless; the timer is started only when it is stopped.
        if (!animationTimer.Enabled) { animationTimer.Start(); }
    }

    protected override void OnVisibleChanged(EventArgs e) {
        base.OnVisibleChanged(e);
        // The timer runs only while the panel is visible and has a parent, so hidden spinners cost
        // no ticks.
        UpdateTimerState();
    }

    protected override void OnParentChanged(EventArgs e) {
        base.OnParentChanged(e);
        UpdateTimerState();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            animationTimer.Stop();
            animationTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    private void UpdateTimerState() {
        if (Visible && Parent != null && !IsDisposed) {
            StartAnimation();
        } else {
            animationTimer.Stop();
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        float cx = ClientSize.Width / 2f;
        // The circle centre is raised 16px so the caption, drawn at cy + 36, fits below it.
        float cy = ClientSize.Height / 2f - 16f;
        float radius = 21f;
        for (int i = 0; i < 5; i++) {
            // Age is 0 for the dot at index frame and rises around the circle; age 0 gives alpha
            // 223 and size 13.2, while age 4 gives alpha 95 and size 10.
            int age = (i - frame + 5) % 5;
            int alpha = 95 + (4 - age) * 32;
            float size = 10f + (4 - age) * 0.8f;
            // Angles start at the top (-π/2) and step 72°, which runs clockwise on screen because
            // y grows downward.
            double angle = -Math.PI / 2d + i * Math.PI * 2d / 5d;
            float x = cx + (float)Math.Cos(angle) * radius - size / 2f;
            float y = cy + (float)Math.Sin(angle) * radius - size / 2f;
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(Math.Min(235, alpha), 102, 170, 246)))
                g.FillEllipse(brush, x, y, size, size);
        }
        // The font is created for each paint and disposed at the end of it.
        using (Font font = AppTheme.Font(10.5F, FontStyle.Regular))
        using (SolidBrush brush = new SolidBrush(Color.FromArgb(180, 190, 205)))
        using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near }) {
            RectangleF textRect = new RectangleF(0, cy + 36f, ClientSize.Width, 30f);
            g.DrawString(loadingText, font, brush, textRect, format);
        }
    }
}

/// <summary>
/// Panel that raises FirstPaintCompleted once after it, or a child reporting through it, has
/// painted.
/// </summary>
internal sealed class MaterialStartupLoadingWorkspace : Panel {
    /// <summary>
    /// Set on the first successful report and cleared by PrepareForDisplay to arm the next one.
    /// </summary>
    private bool firstPaintReported;

    public MaterialStartupLoadingWorkspace() {
        BackColor = AppTheme.Bg;
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    internal event Action FirstPaintCompleted;

    internal void PrepareForDisplay() {
        firstPaintReported = false;
        // Invalidating with children forces a fresh paint, which can fire the re-armed report.
        Invalidate(true);
    }

    /// <summary>
    /// A child's paint counts as well, so the event can fire before this panel paints itself.
    /// </summary>
    internal void NotifyChildPaintCompleted() {
        ReportFirstPaintCompleted();
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        ReportFirstPaintCompleted();
    }

    private void ReportFirstPaintCompleted() {
        // No report while the panel is hidden, disposed or without a handle; the flag stays clear,
        // so a later paint retries.
        if (firstPaintReported || !Visible || IsDisposed || !IsHandleCreated) { return; }
        // The flag is set before the subscriber check, so a paint with no subscriber still
        // consumes the one-shot.
        firstPaintReported = true;
        Action handler = FirstPaintCompleted;
        if (handler == null) { return; }
        try {
            // The handler is posted to run after the paint returns and rechecks disposal and
            // visibility at that time; the handler captured at report time is the one invoked.
            BeginInvoke(new Action(() => {
                if (!IsDisposed && Visible) { handler(); }
            }));
        } catch (Exception ignoredPaintException) {
            QianchuanDiagnostics.IgnoredExceptionLog.Write(ignoredPaintException, "QianchuanAuto.cs:4777 MaterialStartupLoadingWorkspace.ReportFirstPaintCompleted", null);
        }
    }

    protected override void Dispose(bool disposing) {
        // Subscribers are dropped on disposal so the panel no longer references them.
        if (disposing) { FirstPaintCompleted = null; }
        base.Dispose(disposing);
    }
}
}
