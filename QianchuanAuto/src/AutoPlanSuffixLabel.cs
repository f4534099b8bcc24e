/*
 * Draws its text right-aligned. When the text ends in 个, that character is drawn in its own font
 * and colour at the right edge, with the number placed just before it. The label owns the suffix
 * font: setting a new one disposes the old one, and Dispose releases it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class AutoPlanSuffixLabel : Label
    {
        private Font suffixFont;

        internal Color SuffixColor { get; set; }
        internal Font SuffixFont
        {
            get { return suffixFont ?? Font; }
            set
            {
                // Assigning the same instance again returns early; otherwise the code below would
                // dispose the font it is about to keep.
                if (ReferenceEquals(suffixFont, value))
                {
                    return;
                }
                // The old font is disposed on replacement, so a font passed in here must not be
                // reused or shared with other controls afterwards.
                if (suffixFont != null)
                {
                    suffixFont.Dispose();
                }
                suffixFont = value;
                Invalidate();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && suffixFont != null)
            {
                suffixFont.Dispose();
                suffixFont = null;
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The background is painted here because this override does its own text drawing and
            // never calls base.OnPaint.
            OnPaintBackground(e);

            string text = Text ?? string.Empty;
            var suffix = text.EndsWith("个", StringComparison.Ordinal) ? "个" : string.Empty;
            // The suffix and any whitespace before it are removed, so "12 个" yields the number
            // "12".
            string number = suffix.Length == 0 ? text : text.Substring(0, text.Length - suffix.Length).TrimEnd();
            var flags = TextFormatFlags.EndEllipsis |
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // The content area is the client area minus padding, clamped at zero so a very small
            // control gives an empty rectangle instead of negative sizes.
            Rectangle content = new Rectangle(Padding.Left, Padding.Top,
                Math.Max(0, ClientSize.Width - Padding.Horizontal),
                Math.Max(0, ClientSize.Height - Padding.Vertical));
            if (suffix.Length == 0)
            {
                TextRenderer.DrawText(e.Graphics, number, Font, content, ForeColor, flags | TextFormatFlags.Right);
                return;
            }

            Size suffixSize = TextRenderer.MeasureText(e.Graphics, suffix, SuffixFont,
                new Size(Math.Max(1, content.Width), Math.Max(1, content.Height)), flags);
            // For example, a content width of 80 and a suffix width of 14 put the suffix at x
            // 66–80 and the number in a box 64 wide, which leaves a 2-pixel gap.
            int suffixWidth = Math.Min(content.Width, suffixSize.Width);
            Rectangle suffixBounds = new Rectangle(content.Right - suffixWidth,
                content.Top, suffixWidth, content.Height);
            Rectangle numberBounds = new Rectangle(content.Left, content.Top,
                Math.Max(0, content.Width - suffixWidth - 2), content.Height);
            TextRenderer.DrawText(e.Graphics, number, Font, numberBounds, ForeColor, flags | TextFormatFlags.Right);
            // Both parts are right-aligned in their own boxes, so the number sits flush against
            // the gap before the suffix.
            TextRenderer.DrawText(e.Graphics, suffix, SuffixFont,
                suffixBounds, SuffixColor, flags | TextFormatFlags.Right);
        }
    }
}
