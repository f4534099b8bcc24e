/*
 * Draws small vector icons for the batch screens as a WinForms control, without any images. On
 * each paint it takes the largest centered square that fits the control and can fill it with a
 * rounded tile shaded diagonally in the accent color. It then strokes the shape selected by Glyph
 * with a round-capped pen. Every length is a fraction of that square, so the same control scales
 * to any size. The three public properties are read only inside OnPaint, and each rounded outline
 * comes from BatchUiGeometry.RoundPath and is disposed right after it is drawn.
 */
namespace QianchuanAuto
{
    internal sealed class BatchGlyphBox : System.Windows.Forms.Control
    {
        /// <summary>
        /// Selects the shape OnPaint strokes. A value with no matching case below draws only the
        /// tile, or nothing when the tile is off. Setting this or the other two properties does not
        /// repaint by itself; the new value shows at the next paint.
        /// </summary>
        public BatchGlyphKind Glyph { get; set; }
        /// <summary>
        /// Color of the tile gradient when DrawAccentBackground is true, or of the strokes
        /// themselves when it is false.
        /// </summary>
        public System.Drawing.Color AccentColor { get; set; }
        /// <summary>
        /// True paints a filled tile with white strokes on it; false leaves the control see-through
        /// and strokes in AccentColor.
        /// </summary>
        public bool DrawAccentBackground { get; set; }

        public BatchGlyphBox()
        {
            // Defaults give a filled tile in the theme's primary color, so a new box shows a
            // colored icon before any property is set.
            AccentColor = AppTheme.Primary;
            DrawAccentBackground = true;
            // The box only displays an icon, so it is left out of keyboard tab order.
            TabStop = false;
            // ResizeRedraw is needed because every shape is derived from the current size.
            // UserPaint, AllPaintingInWmPaint and OptimizedDoubleBuffer route all drawing through
            // OnPaint into one buffer, so the icon does not flicker.
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint |
                     System.Windows.Forms.ControlStyles.ResizeRedraw |
                     System.Windows.Forms.ControlStyles.SupportsTransparentBackColor |
                     System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
                     System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            // Must follow SetStyle: WinForms rejects a transparent BackColor unless
            // SupportsTransparentBackColor is already set.
            BackColor = System.Drawing.Color.Transparent;
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            // A one-pixel margin is kept on each side, so at 2 pixels or less there is no room
            // left to draw.
            if (Width <= 2 || Height <= 2) { return; }
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The icon square is the smaller side minus the 2-pixel margin, centered in the
            // control. For a 40x30 control, size = min(38, 28) = 28 and bounds = (6, 1, 28, 28).
            int size = System.Math.Max(1, System.Math.Min(Width - 2, Height - 2));
            System.Drawing.Rectangle bounds = new System.Drawing.Rectangle(
                (Width - size) / 2, (Height - size) / 2, size, size);
            if (DrawAccentBackground)
            {
                // Corner radius is a fifth of the square but never below 7; at size 28, 28/5 = 5,
                // so 7 is used. The gradient runs at 45 degrees from an 18% lighter tint at the
                // top-left to the plain accent color at the bottom-right.
                using (System.Drawing.Drawing2D.GraphicsPath path = BatchUiGeometry.RoundPath(bounds, System.Math.Max(7, size / 5)))
                using (System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    bounds, System.Windows.Forms.ControlPaint.Light(AccentColor, .18f), AccentColor, 45f))
                {
                    e.Graphics.FillPath(brush, path);
                }
            }
            // White reads on the filled tile; without a tile the accent color itself is the ink.
            System.Drawing.Color ink = DrawAccentBackground
                ? System.Drawing.Color.White
                : AccentColor;
            // Most shapes sit inside a margin of 24% of the square, at least 5 pixels. Search uses
            // a smaller 18% margin, at least 4, so its lens and handle get more room. At size 28
            // that is 6.72 versus 5.04.
            float inset = Glyph == BatchGlyphKind.Search
                ? System.Math.Max(4f, size * .18f)
                : System.Math.Max(5f, size * .24f);
            // This inner box and its center are shared by the glyphs that do not set their own
            // margin. With bounds (6, 1, 28, 28) and inset 6.72, left = 12.72, right = 27.28 and
            // width = 14.56.
            float left = bounds.Left + inset, top = bounds.Top + inset;
            float right = bounds.Right - inset, bottom = bounds.Bottom - inset;
            float width = right - left, height = bottom - top;
            float centerX = (left + right) / 2, centerY = (top + bottom) / 2;
            // Stroke width grows at 4.5% of the square but never drops below 1.8; at size 28, 1.26
            // is raised to 1.8.
            using (System.Drawing.Pen pen = new System.Drawing.Pen(ink, System.Math.Max(1.8f, size * .045f)))
            {
                // Round caps and joins soften line ends and polyline corners, so the short strokes
                // keep their shape at small sizes.
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                switch (Glyph)
                {
                    // The board starts 12% down and spans 86% of the height. The clip bar at 16%
                    // therefore crosses its top edge. RoundPath is given integer rectangles here,
                    // so the float layout is rounded first.
                    case BatchGlyphKind.Clipboard:
                        using (System.Drawing.Drawing2D.GraphicsPath clip = BatchUiGeometry.RoundPath(
                            System.Drawing.Rectangle.Round(new System.Drawing.RectangleF(left, top + height * .12f, width, height * .86f)), 3))
                        { e.Graphics.DrawPath(pen, clip); }
                        e.Graphics.DrawLine(pen, centerX - width * .22f, top + height * .16f, centerX + width * .22f, top + height * .16f);
                        e.Graphics.DrawLine(pen, left + width * .22f, top + height * .48f, right - width * .22f, top + height * .48f);
                        // The last text line ends farther from the right edge (33% instead of
                        // 22%), so it is shorter than the one above it.
                        e.Graphics.DrawLine(pen, left + width * .22f, top + height * .7f, right - width * .33f, top + height * .7f);
                        break;
                    case BatchGlyphKind.Refresh:
                        // GDI+ measures angles clockwise from the positive x-axis. Starting at 35
                        // degrees and sweeping 255 ends the arc at 290, leaving a gap on the right
                        // where the arrowhead below is placed.
                        e.Graphics.DrawArc(pen, left, top, width, height, 35f, 255f);
                        e.Graphics.DrawLines(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(right - width * .04f, top + height * .13f), new System.Drawing.PointF(right, top + height * .38f), new System.Drawing.PointF(right - width * .26f, top + height * .34f) });
                        break;
                    case BatchGlyphKind.Check:
                        e.Graphics.DrawEllipse(pen, left, top, width, height);
                        // The tick runs from the left middle down to 69% of the height, then up to
                        // the upper right.
                        e.Graphics.DrawLines(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(left + width * .22f, centerY), new System.Drawing.PointF(left + width * .43f, top + height * .69f), new System.Drawing.PointF(right - width * .17f, top + height * .28f) });
                        break;
                    case BatchGlyphKind.Warning:
                        // The triangle uses the full inner box, apex at the top center. The stem
                        // runs from 31% to 63% of the height.
                        e.Graphics.DrawPolygon(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(centerX, top), new System.Drawing.PointF(right, bottom), new System.Drawing.PointF(left, bottom) });
                        e.Graphics.DrawLine(pen, centerX, top + height * .31f, centerX, top + height * .63f);
                        // The dot is a fixed 2-by-2 pixel ellipse, so unlike the other parts it
                        // does not grow with the control.
                        e.Graphics.DrawEllipse(pen, centerX - 1, bottom - height * .18f, 2, 2);
                        break;
                    case BatchGlyphKind.Disk:
                    {
                        // Disk measures from bounds with its own margin of 8% (at least 2), not
                        // from the shared inset. This makes it larger than the default glyphs. The
                        // outline is a trapezoid narrower at the top, with one crossing line at
                        // 70% of its height.
                        float fold = System.Math.Max(2f, size * .08f), diskLeft = bounds.Left + fold, diskTop = bounds.Top + fold, diskRight = bounds.Right - fold, diskBottom = bounds.Bottom - fold, diskWidth = diskRight - diskLeft, diskHeight = diskBottom - diskTop;
                        e.Graphics.DrawPolygon(pen, new System.Drawing.PointF[] {
                            new System.Drawing.PointF(diskLeft + diskWidth * .16f, diskTop + diskHeight * .08f),
                            new System.Drawing.PointF(diskRight - diskWidth * .16f, diskTop + diskHeight * .08f),
                            new System.Drawing.PointF(diskRight, diskBottom - diskHeight * .1f),
                            new System.Drawing.PointF(diskLeft, diskBottom - diskHeight * .1f)});
                        e.Graphics.DrawLine(pen, diskLeft + diskWidth * .16f, diskTop + diskHeight * .7f, diskRight - diskWidth * .16f, diskTop + diskHeight * .7f);
                    }
                        break;
                    case BatchGlyphKind.Revenue:
                    {
                        // Revenue, like the glyphs after it that use bounds, sets its own margin
                        // of 11% (at least 2.2) and its own box w by h. The baseline sits at the
                        // bottom, and the three bars stand at 10%, 37% and 64% across, each taller
                        // than the one before.
                        float chartLeft = System.Math.Max(2.2f, size * .11f), left2 = bounds.Left + chartLeft, top2 = bounds.Top + chartLeft; float right2 = bounds.Right - chartLeft, bottom2 = bounds.Bottom - chartLeft;
                        float w = right2 - left2, h = bottom2 - top2;
                        e.Graphics.DrawLine(pen, left2, bottom2, right2, bottom2);
                        e.Graphics.DrawLine(pen, left2 + w * .1f, bottom2, left2 + w * .1f, top2 + h * .66f);
                        e.Graphics.DrawLine(pen, left2 + w * .37f, bottom2, left2 + w * .37f, top2 + h * .48f);
                        e.Graphics.DrawLine(pen, left2 + w * .64f, bottom2, left2 + w * .64f, top2 + h * .3f);
                        // The trend line ends at the same point that is the corner of the
                        // arrowhead drawn next. The two polylines therefore join into one arrow
                        // pointing to the upper right.
                        e.Graphics.DrawLines(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(left2 + w * .08f, top2 + h * .62f), new System.Drawing.PointF(left2 + w * .42f, top2 + h * .39f), new System.Drawing.PointF(right2 - w * .08f, top2 + h * .08f) });
                        e.Graphics.DrawLines(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(right2 - w * .29f, top2 + h * .1f), new System.Drawing.PointF(right2 - w * .08f, top2 + h * .08f), new System.Drawing.PointF(right2 - w * .1f, top2 + h * .29f) });
                    }
                        break;
                    case BatchGlyphKind.Orders:
                    {
                        float inset2 = System.Math.Max(2.4f, size * .12f);
                        // The receipt starts 1.15 margins down and loses 2.05 margins of height,
                        // so it sits slightly lower than a plain inset rectangle. Rounding to
                        // integers is required for RoundPath.
                        System.Drawing.Rectangle receipt = System.Drawing.Rectangle.Round(new System.Drawing.RectangleF(bounds.Left + inset2, bounds.Top + inset2 * 1.15f, bounds.Width - inset2 * 2, bounds.Height - inset2 * 2.05f));
                        using (System.Drawing.Drawing2D.GraphicsPath outline = BatchUiGeometry.RoundPath(receipt, 2)) { e.Graphics.DrawPath(pen, outline); }
                        // The short line on the top edge spans only the middle 44% of the width.
                        e.Graphics.DrawLine(pen, receipt.Left + receipt.Width * .28f, receipt.Top, receipt.Right - receipt.Width * .28f, receipt.Top);
                        e.Graphics.DrawLine(pen, receipt.Left + receipt.Width * .22f, receipt.Top + receipt.Height * .38f, receipt.Right - receipt.Width * .22f, receipt.Top + receipt.Height * .38f);
                        // A check mark sits in the lower part of the receipt, below one full-width
                        // line at 38%.
                        e.Graphics.DrawLines(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(receipt.Left + receipt.Width * .24f, receipt.Top + receipt.Height * .7f), new System.Drawing.PointF(receipt.Left + receipt.Width * .43f, receipt.Top + receipt.Height * .84f), new System.Drawing.PointF(receipt.Right - receipt.Width * .18f, receipt.Top + receipt.Height * .58f) });
                    }
                        break;
                    case BatchGlyphKind.UnitPrice:
                    {
                        float tagInset = System.Math.Max(2.2f, size * .11f), tagLeft = bounds.Left + tagInset, tagTop = bounds.Top + tagInset, tagRight = bounds.Right - tagInset, tagBottom = bounds.Bottom - tagInset;
                        float tagWidth = tagRight - tagLeft, tagHeight = tagBottom - tagTop;
                        // The tag outline is a five-point polygon with a point at the right and a
                        // cut corner at the lower left.
                        e.Graphics.DrawPolygon(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(tagLeft, tagTop), new System.Drawing.PointF(tagLeft + tagWidth * .58f, tagTop), new System.Drawing.PointF(tagRight, tagTop + tagHeight * .43f), new System.Drawing.PointF(tagLeft + tagWidth * .47f, tagBottom), new System.Drawing.PointF(tagLeft, tagBottom - tagHeight * .34f) });
                        // The hole is 15% of the tag's width and height, kept at least 2 pixels,
                        // so it stays visible on small boxes.
                        e.Graphics.DrawEllipse(pen, tagLeft + tagWidth * .14f, tagTop + tagHeight * .16f, System.Math.Max(2f, tagWidth * .15f), System.Math.Max(2f, tagHeight * .15f));
                        e.Graphics.DrawLine(pen, tagLeft + tagWidth * .3f, tagTop + tagHeight * .49f, tagLeft + tagWidth * .58f, tagTop + tagHeight * .49f);
                    }
                        break;
                    case BatchGlyphKind.Refund:
                    {
                        float arcInset = System.Math.Max(2f, size * .1f);
                        System.Drawing.RectangleF arc = new System.Drawing.RectangleF(bounds.Left + arcInset, bounds.Top + arcInset, bounds.Width - arcInset * 2, bounds.Height - arcInset * 2);
                        // The arc starts at 155 degrees, on the left just below center, and sweeps
                        // 285 degrees clockwise. It ends at 80 degrees near the bottom, leaving
                        // the gap at the lower left. The arrowhead is drawn on the left side of
                        // the arc box.
                        e.Graphics.DrawArc(pen, arc, 155f, 285f);
                        e.Graphics.DrawLines(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(arc.Left + arc.Width * .04f, arc.Top + arc.Height * .28f), new System.Drawing.PointF(arc.Left, arc.Top + arc.Height * .53f), new System.Drawing.PointF(arc.Left + arc.Width * .25f, arc.Top + arc.Height * .5f) });
                        // A horizontal bar across the middle 24% of the arc box at 42% height,
                        // with a vertical stem from its center down to 70%.
                        e.Graphics.DrawLine(pen, arc.Left + arc.Width * .38f, arc.Top + arc.Height * .42f, arc.Right - arc.Width * .38f, arc.Top + arc.Height * .42f);
                        e.Graphics.DrawLine(pen, arc.Left + arc.Width * .5f, arc.Top + arc.Height * .42f, arc.Left + arc.Width * .5f, arc.Top + arc.Height * .7f);
                    }
                        break;
                    case BatchGlyphKind.Spend:
                    {
                        float walletInset = System.Math.Max(2.1f, size * .11f);
                        // The wallet body is pushed down 1.3 margins and shortened by 2.25. A flap
                        // line runs along its top edge, inset 12% on each side.
                        System.Drawing.Rectangle wallet = System.Drawing.Rectangle.Round(new System.Drawing.RectangleF(bounds.Left + walletInset, bounds.Top + walletInset * 1.3f, bounds.Width - walletInset * 2, bounds.Height - walletInset * 2.25f));
                        using (System.Drawing.Drawing2D.GraphicsPath outline = BatchUiGeometry.RoundPath(wallet, 2)) { e.Graphics.DrawPath(pen, outline); }
                        e.Graphics.DrawLine(pen, wallet.Left + wallet.Width * .12f, wallet.Top, wallet.Right - wallet.Width * .12f, wallet.Top);
                        // The pocket takes the right 45% of the wallet, starting 32% down and 42%
                        // tall. It holds a small clasp ellipse kept at least 1.5 pixels wide and
                        // tall.
                        System.Drawing.RectangleF pocket = new System.Drawing.RectangleF(wallet.Left + wallet.Width * .55f, wallet.Top + wallet.Height * .32f, wallet.Width * .45f, wallet.Height * .42f);
                        using (System.Drawing.Drawing2D.GraphicsPath pocketPath = BatchUiGeometry.RoundPath(System.Drawing.Rectangle.Round(pocket), 2)) { e.Graphics.DrawPath(pen, pocketPath); }
                        e.Graphics.DrawEllipse(pen, pocket.Left + pocket.Width * .21f, pocket.Top + pocket.Height * .3f, System.Math.Max(1.5f, pocket.Width * .14f), System.Math.Max(1.5f, pocket.Height * .22f));
                    }
                        break;
                    case BatchGlyphKind.Roi:
                    {
                        float targetInset = System.Math.Max(2.2f, size * .11f);
                        System.Drawing.RectangleF target = new System.Drawing.RectangleF(bounds.Left + targetInset, bounds.Top + targetInset, bounds.Width - targetInset * 2, bounds.Height - targetInset * 2);
                        // The outer ring is 72% of the smaller side of the target box, anchored to
                        // its bottom-left corner. This leaves the top-right corner free for the
                        // arrow.
                        float bull = System.Math.Min(target.Width, target.Height) * .72f;
                        System.Drawing.RectangleF bullseye = new System.Drawing.RectangleF(target.Left, target.Bottom - bull, bull, bull);
                        e.Graphics.DrawEllipse(pen, bullseye);
                        e.Graphics.DrawEllipse(pen, bullseye.Left + bullseye.Width * .25f, bullseye.Top + bullseye.Height * .25f, bullseye.Width * .5f, bullseye.Height * .5f);
                        // The arrow shaft starts just off the ring's center and runs to the
                        // target's top-right corner. There the following polyline draws a
                        // right-angle arrowhead.
                        e.Graphics.DrawLine(pen, bullseye.Left + bullseye.Width * .46f, bullseye.Top + bullseye.Height * .54f, target.Right, target.Top);
                        e.Graphics.DrawLines(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(target.Right - target.Width * .24f, target.Top), new System.Drawing.PointF(target.Right, target.Top), new System.Drawing.PointF(target.Right, target.Top + target.Height * .24f) });
                    }
                        break;
                    case BatchGlyphKind.Megaphone:
                    {
                        // The horn is a six-point outline: a narrow rectangular back that widens
                        // into a flared mouth ending 11% short of the right edge. A short handle
                        // line runs below it, and a 120-degree arc to the right stands for sound.
                        float hornLeft = left + width * .04f, hornRight = right - width * .11f;
                        e.Graphics.DrawPolygon(pen, new System.Drawing.PointF[] {
                            new System.Drawing.PointF(hornLeft, centerY - height * .18f),
                            new System.Drawing.PointF(left + width * .4f, centerY - height * .18f),
                            new System.Drawing.PointF(hornRight, top + height * .1f),
                            new System.Drawing.PointF(hornRight, bottom - height * .1f),
                            new System.Drawing.PointF(left + width * .4f, centerY + height * .18f),
                            new System.Drawing.PointF(hornLeft, centerY + height * .18f)});
                        e.Graphics.DrawLine(pen, left + width * .25f, centerY + height * .2f, left + width * .34f, bottom - height * .03f);
                        e.Graphics.DrawArc(pen, right - width * .19f, centerY - height * .3f, width * .24f, height * .6f, -60f, 120f);
                    }
                        break;
                    case BatchGlyphKind.Profit:
                    {
                        // Each coin is 48% of the width and 18% of the height, at least 2.5 pixels
                        // tall. At width and height 14.56 that is 6.99 by 2.62.
                        float coinWidth = width * .48f, coinHeight = System.Math.Max(2.5f, height * .18f), coinLeft = left + width * .03f;
                        for (int coin = 0; coin < 3; coin++)
                        {
                            float coinTop = bottom - coinHeight * (coin + 1) - height * .02f;
                            e.Graphics.DrawEllipse(pen, coinLeft, coinTop, coinWidth, coinHeight);
                        }
                        // The rising line starts at the right side of the coin stack. It ends at
                        // the shared corner of the right-angle arrowhead drawn next.
                        e.Graphics.DrawLines(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(left + width * .45f, bottom - height * .18f), new System.Drawing.PointF(left + width * .67f, top + height * .42f), new System.Drawing.PointF(right - width * .04f, top + height * .14f) });
                        e.Graphics.DrawLines(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(right - width * .27f, top + height * .14f), new System.Drawing.PointF(right - width * .04f, top + height * .14f), new System.Drawing.PointF(right - width * .04f, top + height * .37f) });
                    }
                        break;
                    case BatchGlyphKind.StoreVerified:
                    {
                        // The storefront box takes the left 70% and lower 60% of the inner box.
                        // The roof polyline overhangs it by 3% on each side.
                        System.Drawing.Rectangle storefront = System.Drawing.Rectangle.Round(new System.Drawing.RectangleF(left + width * .03f, top + height * .34f, width * .7f, height * .6f));
                        e.Graphics.DrawRectangle(pen, storefront);
                        e.Graphics.DrawLines(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(storefront.Left - width * .03f, storefront.Top), new System.Drawing.PointF(storefront.Left + storefront.Width * .12f, top + height * .1f), new System.Drawing.PointF(storefront.Right - storefront.Width * .12f, top + height * .1f), new System.Drawing.PointF(storefront.Right + width * .03f, storefront.Top) });
                        e.Graphics.DrawLine(pen, storefront.Left + storefront.Width * .33f, storefront.Top, storefront.Left + storefront.Width * .33f, storefront.Top + storefront.Height * .2f);
                        e.Graphics.DrawLine(pen, storefront.Left + storefront.Width * .66f, storefront.Top, storefront.Left + storefront.Width * .66f, storefront.Top + storefront.Height * .2f);
                        // The badge circle overlaps the storefront's lower right corner and
                        // carries a small check mark.
                        e.Graphics.DrawEllipse(pen, right - width * .37f, bottom - height * .42f, width * .36f, height * .36f);
                        e.Graphics.DrawLines(pen, new System.Drawing.PointF[] { new System.Drawing.PointF(right - width * .29f, bottom - height * .23f), new System.Drawing.PointF(right - width * .21f, bottom - height * .14f), new System.Drawing.PointF(right - width * .08f, bottom - height * .31f) });
                    }
                        break;
                    case BatchGlyphKind.ProfitPlan:
                    case BatchGlyphKind.LossPlan:
                    {
                        // Both plans share the same axes. ProfitPlan draws a curve climbing to the
                        // upper right, and LossPlan draws the mirrored curve falling to the lower
                        // right.
                        bool rising = Glyph == BatchGlyphKind.ProfitPlan;
                        e.Graphics.DrawLine(pen, left + width * .04f, top + height * .05f, left + width * .04f, bottom - height * .02f);
                        e.Graphics.DrawLine(pen, left + width * .04f, bottom - height * .02f, right - width * .01f, bottom - height * .02f);
                        System.Drawing.PointF[] curve = rising
                            ? new System.Drawing.PointF[] { new System.Drawing.PointF(left + width * .14f, bottom - height * .2f), new System.Drawing.PointF(left + width * .39f, centerY + height * .1f), new System.Drawing.PointF(left + width * .58f, centerY + height * .22f), new System.Drawing.PointF(right - width * .04f, top + height * .12f) }
                            : new System.Drawing.PointF[] { new System.Drawing.PointF(left + width * .14f, top + height * .14f), new System.Drawing.PointF(left + width * .39f, centerY - height * .1f), new System.Drawing.PointF(left + width * .58f, centerY - height * .22f), new System.Drawing.PointF(right - width * .04f, bottom - height * .14f) };
                        e.Graphics.DrawLines(pen, curve);
                        // The arrowhead is anchored at the curve's last point, whichever direction
                        // it took.
                        System.Drawing.PointF end = curve[curve.Length - 1];
                        if (rising)
                        {
                            // Screen y grows downward, so the rising arrow gets a bar to the left
                            // and a bar going down from the tip. Together they form a corner that
                            // points up-right.
                            e.Graphics.DrawLine(pen, end.X - width * .22f, end.Y, end.X, end.Y);
                            e.Graphics.DrawLine(pen, end.X, end.Y, end.X, end.Y + height * .22f);
                        }
                        else
                        {
                            // For the falling curve the vertical bar comes down from above to the
                            // tip, so the corner points down-right.
                            e.Graphics.DrawLine(pen, end.X - width * .22f, end.Y, end.X, end.Y);
                            e.Graphics.DrawLine(pen, end.X, end.Y - height * .22f, end.X, end.Y);
                        }
                    }
                        break;
                    case BatchGlyphKind.Clock:
                    {
                        e.Graphics.DrawEllipse(pen, left, top, width, height);
                        // One hand points straight up to a quarter of the height. The other runs
                        // right and slightly down from the center.
                        e.Graphics.DrawLine(pen, centerX, centerY, centerX, top + height * .25f);
                        e.Graphics.DrawLine(pen, centerX, centerY, right - width * .22f, centerY + height * .14f);
                    }
                        break;
                    case BatchGlyphKind.Log:
                        // The page uses the full inner box with a 3-pixel corner. Three text lines
                        // sit at 35%, 57% and 79%, and the last one is shorter.
                        using (System.Drawing.Drawing2D.GraphicsPath page = BatchUiGeometry.RoundPath(
                            System.Drawing.Rectangle.Round(new System.Drawing.RectangleF(left, top, width, height)), 3))
                        { e.Graphics.DrawPath(pen, page); }
                        e.Graphics.DrawLine(pen, left + width * .22f, top + height * .35f, right - width * .18f, top + height * .35f);
                        e.Graphics.DrawLine(pen, left + width * .22f, top + height * .57f, right - width * .18f, top + height * .57f);
                        e.Graphics.DrawLine(pen, left + width * .22f, top + height * .79f, right - width * .36f, top + height * .79f);
                        break;
                    case BatchGlyphKind.Play:
                        // Play is the only glyph filled rather than stroked, using the ink color
                        // in a brush of its own.
                        using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(ink))
                        { e.Graphics.FillPolygon(brush, new System.Drawing.PointF[] { new System.Drawing.PointF(left + width * .33f, top + height * .18f), new System.Drawing.PointF(left + width * .33f, bottom - height * .18f), new System.Drawing.PointF(right - width * .18f, centerY) }); }
                        break;
                    case BatchGlyphKind.Search:
                        // The lens radius is 34% of the smaller inner side, and its center is
                        // shifted up-left by 9% to leave room for the handle.
                        float eye = System.Math.Min(width, height) * .34f;
                        System.Drawing.PointF focus = new System.Drawing.PointF(centerX - width * .09f, centerY - height * .09f);
                        e.Graphics.DrawEllipse(pen, focus.X - eye, focus.Y - eye, eye * 2, eye * 2);
                        // Offsetting 0.7 radius on both axes puts the handle start about 0.99
                        // radius from the center along the diagonal. The handle therefore begins
                        // at the lens rim and runs to the bottom-right corner of the inner box.
                        System.Drawing.PointF handle = new System.Drawing.PointF(focus.X + eye * .7f, focus.Y + eye * .7f);
                        e.Graphics.DrawLine(pen, handle, new System.Drawing.PointF(right, bottom));
                        break;
                }
            }
        }
    }
}
