/*
 * Builds a rounded-rectangle GraphicsPath from four corner arcs, falling back to a plain rectangle
 * when the rounding would be too small to draw.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace QianchuanAuto
{
    internal static class BatchUiGeometry
    {
        public static GraphicsPath RoundPath(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            // The corner diameter is twice the radius, capped by the shorter side and kept at
            // least 1; for a 100x40 rect with radius 30 it becomes 40, so the short sides turn
            // into full semicircles.
            int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(rect.Width, rect.Height)));
            if (diameter <= 2)
            {
                path.AddRectangle(rect);
                path.CloseFigure();
                return path;
            }

            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
