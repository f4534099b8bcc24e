/*
 * Draws rounded, optionally shadowed and bordered cards for the WinForms pages. CardPanel paints
 * its whole client area in the parent's colour first, then stacks the shadow layers, the filled
 * body, the border and an optional straight bottom line, all shaped by CreateRoundPath and the
 * Corners flags. Radius, Shadow, BorderColor and BorderWidth invalidate when set; the other
 * options take effect on the next paint, except Corners set through RoundedPanel, which repaints
 * at once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// Bit flags so corners combine: TopLeft | TopRight, value 3, rounds only the top edge.
    /// </summary>
    [Flags]
    internal enum RoundedCorners
    {
        None = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomRight = 4,
        BottomLeft = 8,
        All = TopLeft | TopRight | BottomRight | BottomLeft
    }

    /// <summary>
    /// The white rounded card every page is built from: a rounded body in BackColor with an
    /// optional soft drop shadow and a border. The corners outside the body show the parent's
    /// colour.
    /// </summary>
    internal class CardPanel : Panel
    {
        private const int ShadowDepth = 4;
        private int radius = 8;
        private bool shadow = true;
        private Color borderColor = AppTheme.Line;
        private float borderWidth = 1f;

        public CardPanel()
        {
            // User painting with double buffering avoids flicker from drawing the background and
            // body in separate steps; ResizeRedraw repaints the whole card on resize because the
            // rounded shape depends on its size.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = AppTheme.Panel;
            Corners = RoundedCorners.All;
        }

        public int Radius { get { return radius; } set { radius = Math.Max(0, value); Invalidate(); } }

        public bool Shadow { get { return shadow; } set { shadow = value; Invalidate(); } }

        public Color BorderColor { get { return borderColor; } set { borderColor = value; Invalidate(); } }

        public float BorderWidth { get { return borderWidth; } set { borderWidth = Math.Max(0f, value); Invalidate(); } }

        internal RoundedCorners Corners { get; set; }

        /// <summary>Insets the border by half its width so a thick border is not clipped.</summary>
        public bool KeepBorderInsideClient { get; set; }

        /// <summary>Draws the bottom edge again as a straight line so it survives pixel snapping.</summary>
        public bool EnsureCompleteBottomBorder { get; set; }

        public Color CompleteBottomBorderColor { get; set; }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Fills the full client rectangle with the parent's colour so the area outside the
            // rounded body, including the shadow strip, blends in; a translucent parent colour is
            // swapped for the opaque panel colour because this fill is painted solid.
            Color outside = Parent != null ? Parent.BackColor : AppTheme.Bg;
            if (outside.A < 255) outside = AppTheme.Panel;
            using (SolidBrush brush = new SolidBrush(outside)) e.Graphics.FillRectangle(brush, ClientRectangle);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle body = BodyBounds();
            // Nothing is drawn when the body is too small for a shape: with the shadow on, a
            // control 6 pixels high or less, or 2 pixels wide or less, stops here.
            if (body.Width <= 1 || body.Height <= 1) return;
            if (shadow)
            {
                // Four copies of the body shifted 4, 3, 2 and 1 pixels down, each at alpha 10,
                // overlap so the shade is densest just below the body and fades toward the bottom;
                // the body painted next covers their upper parts.
                for (int i = ShadowDepth; i >= 1; i--)
                {
                    Rectangle layer = new Rectangle(body.X, body.Y + i, body.Width, body.Height);
                    using (GraphicsPath path = CreateRoundPath(layer, radius, Corners))
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(10, 28, 62, 120)))
                        g.FillPath(brush, path);
                }
            }
            using (GraphicsPath path = CreateRoundPath(body, radius, Corners))
            using (SolidBrush fill = new SolidBrush(BackColor.A == 0 ? AppTheme.Panel : BackColor))
                g.FillPath(fill, path);
            if (borderWidth > 0f && !borderColor.IsEmpty && borderColor.A > 0)
            {
                RectangleF edge = body;
                // A pen is centred on its path, so for width 2 the rectangle shrinks by 1 on each
                // side and the whole stroke lands inside the body.
                if (KeepBorderInsideClient) edge.Inflate(-borderWidth / 2f, -borderWidth / 2f);
                using (GraphicsPath path = CreateRoundPath(Rectangle.Round(edge), radius, Corners))
                using (Pen pen = new Pen(borderColor, borderWidth))
                    g.DrawPath(pen, path);
            }
            if (EnsureCompleteBottomBorder)
            {
                Color bottom = CompleteBottomBorderColor.IsEmpty ? borderColor : CompleteBottomBorderColor;
                // Centres the pen on the last body row; the line runs from radius pixels in from
                // the left to radius+1 in from the right, keeping it on the straight part between
                // the bottom corner arcs. Antialiasing is turned off so the line falls on whole
                // pixels.
                float y = body.Bottom - Math.Max(1f, borderWidth) / 2f;
                g.SmoothingMode = SmoothingMode.None;
                using (Pen pen = new Pen(bottom, Math.Max(1f, borderWidth)))
                    g.DrawLine(pen, body.Left + radius, y, body.Right - radius - 1, y);
            }
            base.OnPaint(e);
        }

        private Rectangle BodyBounds()
        {
            // Width-1 and Height-1 keep the right and bottom edge strokes inside the client area;
            // with the shadow on, the bottom ShadowDepth pixels are left for it.
            Rectangle body = new Rectangle(0, 0, Width - 1, Height - 1);
            if (shadow) body.Height -= ShadowDepth;
            return body;
        }

        internal static GraphicsPath CreateRoundPath(Rectangle rect, int radius, RoundedCorners corners)
        {
            GraphicsPath path = new GraphicsPath();
            // The arc diameter is capped by the shorter side so arcs never overlap: radius 8 on a
            // 100x40 rectangle gives d=16, while radius 30 gives d=40.
            int d = Math.Min(radius * 2, Math.Min(rect.Width, rect.Height));
            // Radius 0, or a rectangle one pixel thin, ends here with a plain rectangle.
            if (d <= 1)
            {
                path.AddRectangle(rect);
                return path;
            }
            // A square corner adds a zero-length line at the corner point, so the path still
            // passes through that corner and CloseFigure joins the edges there.
            if ((corners & RoundedCorners.TopLeft) != 0) path.AddArc(rect.Left, rect.Top, d, d, 180, 90); else path.AddLine(rect.Left, rect.Top, rect.Left, rect.Top);
            if ((corners & RoundedCorners.TopRight) != 0) path.AddArc(rect.Right - d, rect.Top, d, d, 270, 90); else path.AddLine(rect.Right, rect.Top, rect.Right, rect.Top);
            if ((corners & RoundedCorners.BottomRight) != 0) path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0, 90); else path.AddLine(rect.Right, rect.Bottom, rect.Right, rect.Bottom);
            if ((corners & RoundedCorners.BottomLeft) != 0) path.AddArc(rect.Left, rect.Bottom - d, d, d, 90, 90); else path.AddLine(rect.Left, rect.Bottom, rect.Left, rect.Bottom);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>A card whose rounded corners can be chosen one by one.</summary>
    internal sealed class RoundedPanel : CardPanel
    {
        /// <summary>
        /// Hides the base property to add Invalidate, so changing corners here repaints at once;
        /// setting Corners through a CardPanel reference does not.
        /// </summary>
        public new RoundedCorners Corners { get { return base.Corners; } set { base.Corners = value; Invalidate(); } }
    }
}
