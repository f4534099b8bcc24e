using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>An entry of the page's drop-down: the combo item it stands for and its text.</summary>
    internal sealed class AutoPlanDropDownOption
    {
        internal AutoPlanDropDownOption(object value, string text)
        {
            Value = value;
            Text = text ?? string.Empty;
        }

        internal object Value { get; private set; }
        internal string Text { get; private set; }
    }

    /// <summary>A task-queue counter: a caption above a coloured number, with an optional divider on the right.</summary>
    internal sealed class AutoPlanQueueMetricLabel : Control
    {
        private string caption = string.Empty;
        private string valueText = string.Empty;
        private Color valueColor = Color.Black;
        private bool showSeparator;

        internal AutoPlanQueueMetricLabel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }

        internal string Caption { get { return caption; } set { caption = value ?? string.Empty; Invalidate(); } }
        internal string ValueText { get { return valueText; } set { valueText = value ?? string.Empty; Invalidate(); } }
        internal Color ValueColor { get { return valueColor; } set { valueColor = value; Invalidate(); } }
        internal bool ShowSeparator { get { return showSeparator; } set { showSeparator = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle bounds = ClientRectangle;
            int half = bounds.Height / 2;
            TextRenderer.DrawText(e.Graphics, caption, Font, new Rectangle(0, 0, bounds.Width, half), ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
            using (Font valueFont = new Font(Font.FontFamily, Font.Size + 2f, FontStyle.Bold))
                TextRenderer.DrawText(e.Graphics, valueText, valueFont, new Rectangle(0, half, bounds.Width, bounds.Height - half), valueColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.EndEllipsis);
            if (!showSeparator) return;
            using (Pen pen = new Pen(AppTheme.Line))
                e.Graphics.DrawLine(pen, bounds.Right - 1, bounds.Top + 8, bounds.Right - 1, bounds.Bottom - 8);
        }
    }

    /// <summary>The downward chevron at the right of a drop-down field.</summary>
    internal sealed class AutoPlanChevronIcon : Control
    {
        private Color glyphColor = Color.Gray;

        internal AutoPlanChevronIcon()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        }

        internal Color GlyphColor { get { return glyphColor; } set { glyphColor = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            float cx = Width / 2f, cy = Height / 2f;
            using (Pen pen = new Pen(glyphColor, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                e.Graphics.DrawLines(pen, new[] { new PointF(cx - 5, cy - 2.5f), new PointF(cx, cy + 2.5f), new PointF(cx + 5, cy - 2.5f) });
        }
    }

    /// <summary>A filled circle holding a white "i": the catalog state's marker.</summary>
    internal class AutoPlanInfoIcon : Control
    {
        private Color circleColor = Color.SteelBlue;

        internal AutoPlanInfoIcon()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
        }

        internal Color CircleColor { get { return circleColor; } set { circleColor = value; Invalidate(); } }

        protected RectangleF CircleBounds()
        {
            float size = Math.Max(4f, Math.Min(Width, Height) - 4f);
            return new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF circle = CircleBounds();
            circle.Inflate(-circle.Width * 0.2f, -circle.Height * 0.2f);
            using (SolidBrush brush = new SolidBrush(circleColor)) e.Graphics.FillEllipse(brush, circle);
            DrawGlyph(e.Graphics, circle, "i");
        }

        protected void DrawGlyph(Graphics graphics, RectangleF circle, string glyph)
        {
            using (Font font = AppTheme.WeightedFont(Math.Max(6f, circle.Height * 0.42f), 700))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                graphics.DrawString(glyph, font, Brushes.White, circle, format);
        }
    }

    /// <summary>The round badge of a statistic card, one glyph per metric.</summary>
    internal sealed class AutoPlanMetricIcon : AutoPlanInfoIcon
    {
        private AutoPlanMetricKind kind;

        internal AutoPlanMetricKind Kind { get { return kind; } set { kind = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent == null ? SystemColors.Control : Parent.BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF circle = CircleBounds();
            using (SolidBrush brush = new SolidBrush(CircleColor)) e.Graphics.FillEllipse(brush, circle);
            string glyph = kind == AutoPlanMetricKind.Store ? "店" : kind == AutoPlanMetricKind.Product ? "品"
                : kind == AutoPlanMetricKind.Eligible ? "✓" : "!";
            DrawGlyph(e.Graphics, circle, glyph);
        }
    }

    /// <summary>A row of the page's drop-down list; the selected row is tinted.</summary>
    internal sealed class AutoPlanDropDownItem : Control
    {
        private bool isSelected;
        private bool hover;

        internal AutoPlanDropDownItem()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            Cursor = Cursors.Hand;
        }

        internal bool IsSelected { get { return isSelected; } set { isSelected = value; Invalidate(); } }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Color back = isSelected ? Color.FromArgb(232, 241, 255) : hover ? Color.FromArgb(245, 249, 255) : AppTheme.Panel;
            using (SolidBrush brush = new SolidBrush(back)) e.Graphics.FillRectangle(brush, ClientRectangle);
            Rectangle text = new Rectangle(12, 0, Math.Max(0, Width - 24), Height);
            TextRenderer.DrawText(e.Graphics, Text, Font, text, isSelected ? AppTheme.Primary : ForeColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>Draws the drop-down host without the default border and image margin.</summary>
    internal sealed class AutoPlanDropDownRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using (SolidBrush brush = new SolidBrush(AppTheme.Panel)) e.Graphics.FillRectangle(brush, e.AffectedBounds);
        }
    }
}
