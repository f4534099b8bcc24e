/*
 * Provides custom-painted WinForms surfaces that share one scaled font theme and draw their text
 * with TextRenderer instead of the default control painting. OneCutVisualTheme multiplies each
 * nominal size by a fixed factor before asking AppTheme for a font. The controls built on it are a
 * rounded badge, a centred heading with a caption, single-line labels, a label that colours a
 * trailing integer, and a surface that draws a ComboBox's text and arrow and opens its list. Fonts
 * created during a paint are disposed when that paint ends. The combo surface subscribes to its
 * owner's events in its constructor and detaches them in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QianchuanAuto {
internal static class OneCutVisualTheme {
    /// <summary>
    /// The size constants below are nominal sizes, and each is multiplied by this factor before it
    /// reaches AppTheme, so TaskPrimarySize 7.0 becomes a requested size of about 9.94.
    /// </summary>
    private const float TypographyScale = 1.42F;
    internal const float WorkflowCaptionSize = 6.4F;
    internal const float SectionHeadingSize = 10.0F;
    internal const int SectionHeadingWeight = 600;
    internal const float TaskHeaderSize = 6.7F;
    internal const float TaskPrimarySize = 7.0F;
    internal const float TaskSecondarySize = 6.2F;
    internal const float TaskUtilitySize = 6.5F;
    /// <summary>
    /// The compact sizes are used only by the bool overloads, and only when compact is true.
    /// </summary>
    internal const float CompactTaskPrimarySize = 4.6F;
    internal const float CompactTaskSecondarySize = 4.1F;
    internal const float CompactTaskUtilitySize = 4.8F;

    internal static Color WorkflowCaptionColor { get { return Color.FromArgb(113, 129, 154); } }
    internal static Color SectionHeadingColor { get { return Color.FromArgb(10, 24, 50); } }

    /// <summary>
    /// Each call produces a font for the caller. The painting code in this file wraps these results
    /// in using blocks so that each font is released after one paint.
    /// </summary>
    internal static Font Font(float size, FontStyle style) {
        return AppTheme.Font(size * TypographyScale, style);
    }

    internal static Font WeightedFont(float size, int weight) {
        return AppTheme.WeightedFont(size * TypographyScale, weight);
    }

    internal static Font WorkflowCaptionFont() {
        return Font(WorkflowCaptionSize, FontStyle.Regular);
    }

    internal static Font SectionHeadingFont() {
        // Like the other helpers, this passes SectionHeadingSize to AppTheme after multiplying
        // it by TypographyScale.
        return WeightedFont(SectionHeadingSize, SectionHeadingWeight);
    }

    internal static Font TaskHeaderFont() {
        return Font(TaskHeaderSize, FontStyle.Regular);
    }

    internal static Font TaskPrimaryFont() {
        return Font(TaskPrimarySize, FontStyle.Regular);
    }

    /// <summary>
    /// When compact is true this requests 4.6 scaled to about 6.53; when it is false it gives the
    /// same result as the parameterless overload.
    /// </summary>
    internal static Font TaskPrimaryFont(bool compact) {
        return Font(compact ? CompactTaskPrimarySize : TaskPrimarySize, FontStyle.Regular);
    }

    internal static Font TaskSecondaryFont() {
        return Font(TaskSecondarySize, FontStyle.Regular);
    }

    internal static Font TaskSecondaryFont(bool compact) {
        return Font(compact ? CompactTaskSecondarySize : TaskSecondarySize, FontStyle.Regular);
    }

    internal static Font TaskUtilityFont() {
        return Font(TaskUtilitySize, FontStyle.Regular);
    }

    internal static Font TaskUtilityFont(bool compact) {
        return Font(compact ? CompactTaskUtilitySize : TaskUtilitySize, FontStyle.Regular);
    }
}

/// <summary>
/// Paints a light-blue rounded square centred in the control, with BadgeText centred inside it on a
/// single line.
/// </summary>
internal sealed class OneCutSectionBadge : Control {
    internal string BadgeText { get; set; }

    internal OneCutSectionBadge(string text) {
        BadgeText = text ?? string.Empty;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The side length is capped at 42 when the client area is under 70 pixels tall and at 48
        // otherwise, and it never drops below 20. For a 100×60 client, min(96,56)=56, which the
        // cap reduces to 42. A 10×10 client still gets 20, so the square extends past the right
        // and bottom edges because its origin is clamped at 0.
        int diameter = Math.Min(ClientSize.Height < 70 ? 42 : 48, Math.Max(20, Math.Min(ClientSize.Width - 4, ClientSize.Height - 4)));
        Rectangle bounds = new Rectangle(Math.Max(0, (ClientSize.Width - diameter) / 2), Math.Max(0, (ClientSize.Height - diameter) / 2), diameter, diameter);
        // The corner radius is a quarter of the side, but never less than 7, so a 42-pixel badge
        // gets radius 10.
        using (GraphicsPath path = CreateBadgePath(bounds, Math.Max(7, diameter / 4))) {
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(237, 244, 255))) {
                e.Graphics.FillPath(brush, path);
            }
        }
        // The badge uses 7.0 at the two full sizes (42 and 48) and 6.2 for anything smaller, with
        // both passed through the theme scaling.
        using (Font font = OneCutVisualTheme.WeightedFont(diameter >= 42 ? 7.0F : 6.2F, 600)) {
            TextRenderer.DrawText(e.Graphics, BadgeText, font, bounds, Color.FromArgb(21, 92, 245), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// The path is built from four quarter arcs, starting at the top-left and going clockwise, and
    /// CloseFigure joins the straight edges. The arc diameter is twice the radius, clamped to the
    /// shorter side of the bounds and to at least 2. The caller owns and disposes the returned
    /// path.
    /// </summary>
    private static GraphicsPath CreateBadgePath(Rectangle bounds, int radius) {
        GraphicsPath path = new GraphicsPath();
        int diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180.0F, 90.0F);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270.0F, 90.0F);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0.0F, 90.0F);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90.0F, 90.0F);
        path.CloseFigure();
        return path;
    }
}

/// <summary>
/// Draws a heading line and an optional caption line as one vertically centred block spanning the
/// full width.
/// </summary>
internal sealed class OneCutSectionHeadingCopy : Control {
    internal string HeadingText { get; private set; }
    internal string DescriptionText { get; private set; }

    internal OneCutSectionHeadingCopy(string heading, string description) {
        HeadingText = heading ?? string.Empty;
        DescriptionText = description ?? string.Empty;
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        BackColor = Color.White;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor);
        using (Font headingFont = OneCutVisualTheme.SectionHeadingFont())
        using (Font descriptionFont = OneCutVisualTheme.WorkflowCaptionFont()) {
            TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            Size headingSize = TextRenderer.MeasureText(e.Graphics, HeadingText, headingFont, Size.Empty, flags);
            // Four extra pixels are added to each measured line height, so the lines are not drawn
            // flush against each other.
            int headingHeight = headingSize.Height + 4;
            int contentWidth = Math.Max(1, ClientSize.Width);
            // With no visible description, the heading alone is centred over the whole client
            // height and the two-line layout is skipped.
            if (string.IsNullOrWhiteSpace(DescriptionText)) {
                TextRenderer.DrawText(e.Graphics, HeadingText, headingFont, new Rectangle(0, 0, contentWidth, Math.Max(1, ClientSize.Height)), OneCutVisualTheme.SectionHeadingColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                return;
            }
            Size descSize = TextRenderer.MeasureText(e.Graphics, DescriptionText, descriptionFont, Size.Empty, flags);
            int descHeight = descSize.Height + 4;
            const int gap = 1;
            int groupHeight = headingHeight + gap + descHeight;
            // The block is centred vertically as one group. For example, at height 60 with a
            // heading of 24 and a caption of 18, the group is 24+1+18=43 and starts at
            // (60-43)/2=8. A group taller than the control starts at 0, and the caption runs off
            // the bottom.
            int groupTop = Math.Max(0, (ClientSize.Height - groupHeight) / 2);
            TextRenderer.DrawText(e.Graphics, HeadingText, headingFont, new Rectangle(0, groupTop, contentWidth, headingHeight), OneCutVisualTheme.SectionHeadingColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(e.Graphics, DescriptionText, descriptionFont, new Rectangle(0, groupTop + headingHeight + gap, contentWidth, descHeight), OneCutVisualTheme.WorkflowCaptionColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}

/// <summary>
/// Ignores TextAlign and always centres the text both ways on one line, cutting off overflow with
/// an ellipsis.
/// </summary>
internal sealed class OneCutSingleLineLabel : Label {
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor);
        TextRenderer.DrawText(e.Graphics, Text ?? string.Empty, Font, ClientRectangle, ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// Splits text shaped like "label number" at the last space and draws the number in CountColor. Any
/// other text is drawn whole.
/// </summary>
internal sealed class OneCutStatisticLabel : Label {
    private Color countColor = Color.FromArgb(21, 92, 245);

    public Color CountColor {
        get { return countColor; }
        set {
            // Skipping an unchanged value avoids a needless repaint.
            if (countColor == value) { return; }
            countColor = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        string fullText = Text ?? string.Empty;
        int split = fullText.LastIndexOf(' ');
        int count;
        // The fallback is taken when there is no space, when the space is the first or last
        // character, or when the last word is not an invariant-culture integer. "Pending 12"
        // splits into "Pending" and "12", while "12" or "Pending " is drawn unsplit, honouring
        // TextAlign.
        if (split <= 0 || split >= fullText.Length - 1 || !int.TryParse(fullText.Substring(split + 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)) {
            TextRenderer.DrawText(e.Graphics, fullText, Font, ClientRectangle, ForeColor, BuildFlags(TextAlign));
            return;
        }
        string label = fullText.Substring(0, split);
        string number = fullText.Substring(split + 1);
        TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        Size labelSize = TextRenderer.MeasureText(e.Graphics, label, Font, Size.Empty, flags);
        Size numberSize = TextRenderer.MeasureText(e.Graphics, number, Font, Size.Empty, flags);
        // Measuring the space separately keeps one space's width between the two pieces, because
        // NoPadding measurements include no extra gap.
        Size spaceSize = TextRenderer.MeasureText(e.Graphics, " ", Font, Size.Empty, flags);
        int totalWidth = labelSize.Width + spaceSize.Width + numberSize.Width;
        // Layout happens inside Padding, with the width and height held to at least 1.
        Rectangle content = new Rectangle(Padding.Left, Padding.Top, Math.Max(1, ClientSize.Width - Padding.Horizontal), Math.Max(1, ClientSize.Height - Padding.Vertical));
        int startX = content.Left;
        // For centred alignment, the start is offset by half the spare width: a 200-wide area with
        // 120 of text starts 40 in. Right alignment puts the start at Right minus the total width,
        // so over-long text begins left of the area. In this split path vertical placement is
        // always centred, whatever the TextAlign row.
        if (IsCentered(TextAlign)) {
            startX = content.Left + Math.Max(0, (content.Width - totalWidth) / 2);
        } else if (IsRightAligned(TextAlign)) {
            startX = content.Right - totalWidth;
        }
        TextFormatFlags drawFlags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(e.Graphics, label, Font, new Rectangle(startX, content.Top, labelSize.Width, content.Height), ForeColor, drawFlags);
        // Only the number changes colour, using countColor when enabled and the system grey-text
        // colour when disabled. The label keeps ForeColor.
        TextRenderer.DrawText(e.Graphics, number, Font, new Rectangle(startX + labelSize.Width + spaceSize.Width, content.Top, numberSize.Width, content.Height), Enabled ? countColor : SystemColors.GrayText, drawFlags);
    }

    /// <summary>
    /// Translates the column of the ContentAlignment into a horizontal flag and its row into a
    /// vertical flag, used only for unsplit text.
    /// </summary>
    private static TextFormatFlags BuildFlags(ContentAlignment alignment) {
        TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        if (IsCentered(alignment)) { flags |= TextFormatFlags.HorizontalCenter; }
        else if (IsRightAligned(alignment)) { flags |= TextFormatFlags.Right; }
        else { flags |= TextFormatFlags.Left; }
        if (alignment == ContentAlignment.TopLeft || alignment == ContentAlignment.TopCenter || alignment == ContentAlignment.TopRight) { flags |= TextFormatFlags.Top; }
        else if (alignment == ContentAlignment.BottomLeft || alignment == ContentAlignment.BottomCenter || alignment == ContentAlignment.BottomRight) { flags |= TextFormatFlags.Bottom; }
        else { flags |= TextFormatFlags.VerticalCenter; }
        return flags;
    }

    private static bool IsCentered(ContentAlignment alignment) {
        return alignment == ContentAlignment.TopCenter || alignment == ContentAlignment.MiddleCenter || alignment == ContentAlignment.BottomCenter;
    }

    private static bool IsRightAligned(ContentAlignment alignment) {
        return alignment == ContentAlignment.TopRight || alignment == ContentAlignment.MiddleRight || alignment == ContentAlignment.BottomRight;
    }
}

/// <summary>
/// Paints its owner ComboBox's current text plus a drop-down arrow, and opens the owner's list on a
/// left click or a key press. An owner is required.
/// </summary>
internal sealed class OneCutComboDisplaySurface : Control {
    private readonly ComboBox ownerComboBox;

    public OneCutComboDisplaySurface(ComboBox owner) {
        if (owner == null) {
            throw new ArgumentNullException("owner");
        }
        ownerComboBox = owner;
        TabStop = true;
        Cursor = Cursors.Hand;
        BackColor = Color.White;
        AccessibleRole = AccessibleRole.ComboBox;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer, true);
        // Each of these eight events copies the owner's BackColor and Enabled onto this surface
        // and repaints it. Dispose detaches the same eight handlers.
        ownerComboBox.SelectedIndexChanged += OwnerVisualStateChanged;
        ownerComboBox.TextChanged += OwnerVisualStateChanged;
        ownerComboBox.EnabledChanged += OwnerVisualStateChanged;
        ownerComboBox.FontChanged += OwnerVisualStateChanged;
        ownerComboBox.ForeColorChanged += OwnerVisualStateChanged;
        ownerComboBox.BackColorChanged += OwnerVisualStateChanged;
        ownerComboBox.DropDown += OwnerVisualStateChanged;
        ownerComboBox.DropDownClosed += OwnerVisualStateChanged;
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(BackColor);
        bool enabled = ownerComboBox.Enabled;
        const int preferredButtonWidth = 42;
        const int minimumButtonWidth = 28;
        // The arrow strip is a fifth of the width, clamped to 28–42: width 150 gives 30, width 300
        // gives 42, and width 100 gives 28.
        int buttonWidth = Math.Min(preferredButtonWidth, Math.Max(minimumButtonWidth, ClientSize.Width / 5));
        // The text stops 4 pixels short of the arrow strip and is given a width of at least 1.
        Rectangle textBounds = new Rectangle(0, 0, Math.Max(1, ClientSize.Width - buttonWidth - 4), ClientSize.Height);
        TextRenderer.DrawText(e.Graphics, ownerComboBox.Text ?? string.Empty, ownerComboBox.Font, textBounds, enabled ? ownerComboBox.ForeColor : Color.FromArgb(151, 164, 184), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        int arrowCenterX = ClientRectangle.Right - buttonWidth / 2;
        int arrowCenterY = ClientRectangle.Top + ClientRectangle.Height / 2;
        // The arrow is a 16×9 downward triangle centred in the arrow strip.
        Point[] arrow = new Point[]{new Point(arrowCenterX - 8, arrowCenterY - 4), new Point(arrowCenterX + 8, arrowCenterY - 4), new Point(arrowCenterX, arrowCenterY + 5)};
        using (SolidBrush arrowBrush = new SolidBrush(enabled ? Color.FromArgb(21, 48, 84) : Color.FromArgb(151, 164, 184))) {
            e.Graphics.FillPolygon(arrowBrush, arrow);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        // Only left clicks act, and only while the owner is alive and enabled.
        if (e.Button != MouseButtons.Left || ownerComboBox.IsDisposed || !ownerComboBox.Enabled) {
            return;
        }
        // This surface takes focus first, and then OpenDropDown moves focus to the owner before
        // dropping its list.
        Focus();
        OpenDropDown();
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        // Enter, Space, Down and F4 open the list. Any other key is left to the base handling.
        if (e.KeyCode != Keys.Return && e.KeyCode != Keys.Space && e.KeyCode != Keys.Down && e.KeyCode != Keys.F4) {
            return;
        }
        OpenDropDown();
        // Marking the key handled and suppressing its key press stops the key from also producing
        // a character or further processing.
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    protected override void Dispose(bool disposing) {
        // Detaching here means the owner's events no longer call into a disposed surface.
        if (disposing && ownerComboBox != null) {
            ownerComboBox.SelectedIndexChanged -= OwnerVisualStateChanged;
            ownerComboBox.TextChanged -= OwnerVisualStateChanged;
            ownerComboBox.EnabledChanged -= OwnerVisualStateChanged;
            ownerComboBox.FontChanged -= OwnerVisualStateChanged;
            ownerComboBox.ForeColorChanged -= OwnerVisualStateChanged;
            ownerComboBox.BackColorChanged -= OwnerVisualStateChanged;
            ownerComboBox.DropDown -= OwnerVisualStateChanged;
            ownerComboBox.DropDownClosed -= OwnerVisualStateChanged;
        }
        base.Dispose(disposing);
    }

    private void OpenDropDown() {
        // The keyboard path reaches this method without its own check, so the disposal and enabled
        // guard is repeated here.
        if (ownerComboBox.IsDisposed || !ownerComboBox.Enabled) {
            return;
        }
        ownerComboBox.Focus();
        ownerComboBox.DroppedDown = true;
    }

    private void OwnerVisualStateChanged(object sender, EventArgs e) {
        BackColor = ownerComboBox.BackColor;
        Enabled = ownerComboBox.Enabled;
        // Because the surface mirrors the owner's Enabled state, a disabled owner also disables
        // this control's input and shows the default cursor.
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }
}

/// <summary>
/// Draws one line of text, shrinking the font just for that paint when the text is wider than the
/// label.
/// </summary>
internal sealed class OneCutFitSingleLineLabel : Label {
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor);
        string content = Text ?? string.Empty;
        // One pixel is reserved on each side, which is why drawing starts at x=1.
        int availableWidth = Math.Max(1, ClientSize.Width - 2);
        TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        Size measured = TextRenderer.MeasureText(e.Graphics, content, Font, Size.Empty, flags);
        Font drawFont = Font;
        Font temporaryFont = null;
        try {
            if (measured.Width > availableWidth) {
                // The font shrinks in proportion to the overflow, with 2% slack, and never goes
                // below 4.35. A 9-point font measuring 200 in a 150-pixel area becomes
                // 9×150/200×0.98≈6.62. Very long text can still be wider than the area even at the
                // minimum size.
                float nextSize = Math.Max(4.35F, Font.Size * availableWidth / Math.Max(1F, measured.Width) * 0.98F);
                temporaryFont = new Font(Font.FontFamily, nextSize, Font.Style, GraphicsUnit.Point);
                drawFont = temporaryFont;
            }
            TextRenderer.DrawText(e.Graphics, content, drawFont, new Rectangle(1, 0, availableWidth, ClientSize.Height), ForeColor, flags);
        } finally {
            if (temporaryFont != null) {
                temporaryFont.Dispose();
            }
        }
    }
}
}
