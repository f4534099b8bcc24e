/*
 * Owner-drawn WinForms pieces for a plan-setup screen, plus one export helper. RenderStateToBitmap
 * draws an editor page state into a new bitmap of a given size, and two plain holder classes carry
 * upload choices and an image package between other parts of the form. Each painted control turns
 * on user painting and double buffering in its constructor, then in OnPaint lays out badges,
 * titles, icons and cards from ClientSize and its own properties, using AppTheme colours and
 * fonts. The properties are auto-properties, so changing one does not repaint a control until
 * something invalidates it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Net.Http;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WinFormsTimer = System.Windows.Forms.Timer;
using WinFormsUnitTimer = System.Windows.Forms.Timer;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingRectangleF = System.Drawing.RectangleF;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private sealed partial class EditorPosterCanvas : Control
        {
            /// <summary>
            /// Width and height are clamped to at least 1 because Bitmap rejects zero or negative
            /// sizes, so an empty outputSize still gives a 1x1 image. The caller owns the returned
            /// bitmap and must dispose it.
            /// </summary>
            public static Bitmap RenderStateToBitmap(EditorPageState value, Size outputSize)
            {
                var bitmap = new Bitmap(Math.Max(1, outputSize.Width), Math.Max(1, outputSize.Height), PixelFormat.Format24bppRgb);
                // Fixes the DPI metadata at 96 so the saved image reports the same resolution on
                // every machine, whatever the screen scaling.
                bitmap.SetResolution(96f, 96f);
                // The Graphics is disposed before the bitmap is returned, so all drawing is
                // flushed and no drawing context stays open on it.
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    DrawState(graphics, value, bitmap.Size, false);
                }

                return bitmap;
            }

            /// <summary>
            /// Releases inlineFont only on explicit disposal, not during finalization. It is set to
            /// null afterwards so a second Dispose call skips it.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && inlineFont != null)
                {
                    inlineFont.Dispose();
                    inlineFont = null;
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Plain bag of strings with no validation or defaults, so any property may be null when
        /// read.
        /// </summary>
        private sealed class AiGraphicAtlasUploadSelection
        {
            public string ShopName { get; set; }
            public string PlanName { get; set; }
            public string PlanId { get; set; }
            public string AdvertiserId { get; set; }
            public string SessionSlot { get; set; }
            public string MusicFile { get; set; }
            public string MusicUri { get; set; }
            public string MusicUrl { get; set; }
            public string MusicName { get; set; }
        }

        /// <summary>
        /// ImageFiles is not initialised here and stays null until a caller assigns a list.
        /// </summary>
        private sealed class AiGraphicAtlasPackage
        {
            public string TaskId { get; set; }
            public string DirectoryPath { get; set; }
            public List<string> ImageFiles { get; set; }
        }

        /// <summary>
        /// Header row: a filled circle badge holding HeaderNumber, with HeaderTitle on one line to
        /// its right.
        /// </summary>
        private sealed class PlanPanelHeaderControl : Control
        {
            public string HeaderNumber { get; set; }
            public string HeaderTitle { get; set; }

            public PlanPanelHeaderControl()
            {
                // UserPaint with AllPaintingInWmPaint skips the separate background erase, and
                // OptimizedDoubleBuffer avoids flicker. ResizeRedraw repaints the whole control on
                // resize, which is needed because every rectangle is computed from ClientSize.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // The badge is 36x36 at (3,16), so its right edge is x=39. The title below starts
                // at x=49, leaving a 10px gap.
                var badgeRect = new RectangleF(3, 16, 36, 36);
                using (var background = new SolidBrush(AppTheme.Primary))
                {
                    g.FillEllipse(background, badgeRect);
                }
                using (var numberFont = AppTheme.Font(8.7f, FontStyle.Bold))
                using (var numberBrush = new SolidBrush(Color.White))
                using (var centerFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    // A null number or title is drawn as empty text instead of being passed on as
                    // null.
                    g.DrawString(HeaderNumber ?? String.Empty, numberFont, numberBrush, badgeRect, centerFormat);
                }

                // The title spans from x=49 to 3px short of the right edge; for a 300px-wide
                // control that is 49..297. The Max(1) keeps the width positive on very narrow
                // controls.
                var titleRect = new DrawingRectangle(49, 8, Math.Max(1, ClientSize.Width - 52), 54);
                using (var font = AppTheme.Font(11.8f, FontStyle.Bold))
                {
                    // NoPrefix shows '&' literally instead of turning it into a mnemonic
                    // underline.
                    TextRenderer.DrawText(g, HeaderTitle ?? String.Empty, font, titleRect, AppTheme.Text, TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            }
        }

        /// <summary>
        /// Field header: bold HeaderText on the left and a fixed primary-coloured label with a
        /// pencil glyph on the right. Only drawing happens here; no click handling.
        /// </summary>
        private sealed class PlanFieldHeaderControl : Control
        {
            public string HeaderText { get; set; }

            public PlanFieldHeaderControl()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // The title width stops 88px before the right edge so it never overlaps the label
                // box, which starts at Width-82. For a 200px control the title gets 0..112 and the
                // label 118..170.
                var titleRect = new DrawingRectangle(0, 0, Math.Max(1, ClientSize.Width - 88), ClientSize.Height);
                using (var font = AppTheme.Font(9.7f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(g, HeaderText ?? String.Empty, font, titleRect, AppTheme.Text, TextFormatFlags.Left | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }

                // The label is right-aligned in a 52px box ending at Width-30, which leaves room
                // for the glyph anchored at Width-14.
                var editRect = new DrawingRectangle(Math.Max(0, ClientSize.Width - 82), 0, 52, ClientSize.Height);
                using (var font = AppTheme.Font(8.4f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(g, "编辑", font, editRect, AppTheme.Primary, TextFormatFlags.Right | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }

                // All five pencil strokes below are offsets from (iconRight, centerY), so moving
                // the glyph only means changing this anchor. The last stroke is a 13px horizontal
                // underline beneath the pencil.
                var centerY = ClientSize.Height / 2f;
                var iconRight = ClientSize.Width - 14f;
                using (var pen = new Pen(AppTheme.Primary, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(pen, iconRight - 7f, centerY + 5f, iconRight + 2f, centerY - 4f);
                    g.DrawLine(pen, iconRight, centerY - 5f, iconRight + 3f, centerY - 2f);
                    g.DrawLine(pen, iconRight - 8f, centerY + 7f, iconRight - 4f, centerY + 6f);
                    g.DrawLine(pen, iconRight - 8f, centerY + 7f, iconRight - 7f, centerY + 3f);
                    g.DrawLine(pen, iconRight - 8f, centerY + 8f, iconRight + 5f, centerY + 8f);
                }
            }
        }

        /// <summary>
        /// Painted box that looks like a drop-down: rounded white field, optional leading icon,
        /// value text and a trailing chevron. The hand cursor is set here, but no click behaviour
        /// is defined in this class.
        /// </summary>
        private sealed class PlanSelectorControl : Control
        {
            public string IconKind { get; set; }
            public string ValueText { get; set; }

            public PlanSelectorControl()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                // The rectangle is inset by 1.5px so the 1.25px border stroke stays inside the
                // client area instead of being clipped at the edges.
                var rect = new RectangleF(1.5f, 1.5f, Math.Max(2f, ClientSize.Width - 3f), Math.Max(2f, ClientSize.Height - 3f));
                using (var path = BuildRoundedRect(rect, 7f))
                using (var fill = new SolidBrush(Color.White))
                using (var border = new Pen(Color.FromArgb(211, 223, 242), 1.25f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(border, path);
                }

                // IconKind is matched case-insensitively against the two known kinds. Any other
                // non-empty value draws no icon but still moves the text to x=48, leaving a blank
                // gap.
                var hasIcon = !String.IsNullOrEmpty(IconKind);
                if (hasIcon)
                {
                    if (String.Equals(IconKind, "target", StringComparison.OrdinalIgnoreCase))
                    {
                        DrawTargetIcon(g, 24f, ClientSize.Height / 2f);
                    }
                    else if (String.Equals(IconKind, "audience", StringComparison.OrdinalIgnoreCase))
                    {
                        DrawAudienceIcon(g, 24f, ClientSize.Height / 2f);
                    }
                }

                var leftText = hasIcon ? 48 : 18;
                // The text width leaves 43px on the right for the chevron at Width-20. For a 240px
                // control with an icon, the text runs from 48 to 197. The minimum of 20 can push
                // text past the chevron on very narrow controls.
                var textRect = new DrawingRectangle(leftText, 0, Math.Max(20, ClientSize.Width - leftText - 43), ClientSize.Height);
                // The font is created and disposed on every paint rather than taken from AppTheme.
                using (var font = new Font("Microsoft YaHei UI", 9.8f, FontStyle.Regular, GraphicsUnit.Point))
                {
                    TextRenderer.DrawText(
                        g,
                        ValueText ?? String.Empty,
                        font,
                        textRect,
                        Color.FromArgb(43, 55, 78),
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                }

                // The chevron is drawn last, so it sits above any text that reaches into its area.
                DrawChevron(g);
            }

            /// <summary>
            /// Draws two concentric circles of radius 8 and 3.2 around the centre, plus a diagonal
            /// stroke to the upper right. Two short strokes meet at (centerX+9, centerY-9) to form
            /// its arrowhead.
            /// </summary>
            private static void DrawTargetIcon(Graphics g, float centerX, float centerY)
            {
                using (var pen = new Pen(AppTheme.Primary, 1.7f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawEllipse(pen, centerX - 8f, centerY - 8f, 16f, 16f);
                    g.DrawEllipse(pen, centerX - 3.2f, centerY - 3.2f, 6.4f, 6.4f);
                    g.DrawLine(pen, centerX + 1f, centerY - 1f, centerX + 9f, centerY - 9f);
                    g.DrawLine(pen, centerX + 6f, centerY - 9f, centerX + 9f, centerY - 9f);
                    g.DrawLine(pen, centerX + 9f, centerY - 9f, centerX + 9f, centerY - 6f);
                }
            }

            /// <summary>
            /// Draws three figures, each a head circle over a shoulder arc: a larger one in the
            /// middle and smaller ones to the left and right. GDI+ measures angles clockwise from
            /// the positive x-axis, so start angles near 190-200 with sweeps under 180 trace the
            /// upper part of each ellipse, which gives the shoulders.
            /// </summary>
            private static void DrawAudienceIcon(Graphics g, float centerX, float centerY)
            {
                using (var pen = new Pen(AppTheme.Primary, 1.7f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawEllipse(pen, centerX - 3.8f, centerY - 8.5f, 7.6f, 7.6f);
                    g.DrawArc(pen, centerX - 9f, centerY - 1f, 18f, 12f, 192f, 156f);
                    g.DrawEllipse(pen, centerX - 10.5f, centerY - 5.5f, 5.8f, 5.8f);
                    g.DrawArc(pen, centerX - 14f, centerY + 1f, 10f, 8f, 195f, 145f);
                    g.DrawEllipse(pen, centerX + 4.7f, centerY - 5.5f, 5.8f, 5.8f);
                    g.DrawArc(pen, centerX + 4f, centerY + 1f, 10f, 8f, 200f, 140f);
                }
            }

            /// <summary>
            /// Downward V, 8px wide and 4px tall, centred 20px in from the right edge and 1px below
            /// the vertical middle.
            /// </summary>
            private void DrawChevron(Graphics g)
            {
                var centerX = ClientSize.Width - 20f;
                var centerY = (ClientSize.Height / 2f) + 1f;
                using (var pen = new Pen(Color.FromArgb(103, 119, 146), 1.65f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawLine(pen, centerX - 4f, centerY - 2f, centerX, centerY + 2f);
                    g.DrawLine(pen, centerX, centerY + 2f, centerX + 4f, centerY - 2f);
                }
            }

            /// <summary>
            /// Adds four quarter-circle arcs clockwise from the top-left corner; CloseFigure joins
            /// them with straight edges. If the diameter exceeds the rectangle's width or height,
            /// the arcs overlap and the shape distorts. The caller disposes the returned path.
            /// </summary>
            private static GraphicsPath BuildRoundedRect(RectangleF rect, float radius)
            {
                var diameter = radius * 2f;
                var path = new GraphicsPath();
                path.AddArc(rect.Left, rect.Top, diameter, diameter, 180f, 90f);
                path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270f, 90f);
                path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
                path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
                path.CloseFigure();
                return path;
            }
        }

        /// <summary>
        /// Panel that can draw a one-pixel divider on its right edge, used to separate columns.
        /// </summary>
        private sealed class PlanColumnPanel : Panel
        {
            public bool ShowRightDivider { get; set; }

            public PlanColumnPanel()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (!ShowRightDivider)
                {
                    return;
                }

                using (var pen = new Pen(AppTheme.Line, 1f))
                {
                    // The line goes on the last visible pixel column (Width-1) so it is not
                    // clipped. The Max(0) covers a zero-width panel.
                    var x = Math.Max(0, ClientSize.Width - 1);
                    e.Graphics.DrawLine(pen, x, 0, x, ClientSize.Height);
                }
            }
        }

        /// <summary>
        /// Shows a fixed header with a count and three built-in selling-point cards. Nothing here
        /// lets the user edit or reorder the cards; the pencil and drag dots are only drawn.
        /// </summary>
        private sealed class SellingPointEditorControl : Control
        {
            /// <summary>
            /// The cards are drawn in this order and numbered 01, 02, 03. The height maths in
            /// OnPaint assumes exactly three entries.
            /// </summary>
            private readonly string[] sellingPoints = new[]
            {
                "高颜值花朵设计，清新浪漫",
                "便携吸管设计，随时随地补水",
                "精美伴手礼包装，送礼更贴心"
            };

            public SellingPointEditorControl()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                var headerRect = new RectangleF(0, 0, ClientSize.Width, 45f);
                using (var font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold, GraphicsUnit.Point))
                using (var brush = new SolidBrush(AppTheme.Text))
                using (var format = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
                {
                    g.DrawString("核心卖点（3/3）", font, brush, headerRect, format);
                }

                DrawEditAction(g, headerRect);

                const float cardGap = 19f;
                const float listTop = 59f;
                const float minCardHeight = 42f;
                // The list is at least 3*42 + 2*19 = 164px tall; otherwise it fills the height
                // minus 59px on top and 5px at the bottom. At height 300, listHeight is 236 and
                // each card is 66, so cards start at y 59, 144 and 229 and the last ends at 295.
                // At height 150 the 164px minimum wins and the lower cards are clipped.
                var listHeight = Math.Max(minCardHeight * 3 + cardGap * 2, ClientSize.Height - listTop - 5f);
                var cardHeight = Math.Max(minCardHeight, (listHeight - cardGap * 2) / 3f);
                for (var i = 0; i < sellingPoints.Length; i++)
                {
                    var y = listTop + (i * (cardHeight + cardGap));
                    var cardRect = new RectangleF(1, y, Math.Max(8, ClientSize.Width - 2), cardHeight);
                    DrawSellingPointCard(g, cardRect, i, sellingPoints[i]);
                }
            }

            /// <summary>
            /// The label box is 54px wide and ends 23px before the right inset, and the pencil is
            /// centred 15px from the right edge. For a 320px control, the label spans 241..295 and
            /// the pencil centre is at x=303.
            /// </summary>
            private void DrawEditAction(Graphics g, RectangleF headerRect)
            {
                const float rightInset = 2f;
                const float editWidth = 54f;
                const float iconBoxWidth = 23f;
                const float iconCenterOffset = 15f;
                var rightEdge = Math.Max(0f, ClientSize.Width - rightInset);
                var editRect = new RectangleF(rightEdge - iconBoxWidth - editWidth, headerRect.Top, editWidth, headerRect.Height);
                using (var font = new Font("Microsoft YaHei UI", 8.9f, FontStyle.Bold, GraphicsUnit.Point))
                using (var brush = new SolidBrush(AppTheme.Primary))
                using (var format = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                {
                    g.DrawString("编辑", font, brush, editRect, format);
                }

                var cy = headerRect.Top + headerRect.Height / 2f;
                var cx = rightEdge - iconCenterOffset;
                using (var pen = new Pen(AppTheme.Primary, 1.7f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    g.DrawLine(pen, cx - 5f, cy + 5f, cx + 4f, cy - 4f);
                    g.DrawLine(pen, cx + 2f, cy - 5f, cx + 5f, cy - 2f);
                    g.DrawLine(pen, cx - 7f, cy + 7f, cx - 3f, cy + 6f);
                    g.DrawLine(pen, cx - 7f, cy + 7f, cx - 6f, cy + 3f);
                    g.DrawLine(pen, cx - 7f, cy + 8f, cx + 7f, cy + 8f);
                }
            }

            /// <summary>
            /// Each card is laid out left to right: an 8px pad, a 44px index badge, the text, then
            /// a 2x3 grid of drag dots near the right edge.
            /// </summary>
            private static void DrawSellingPointCard(Graphics g, RectangleF cardRect, int index, string text)
            {
                using (var path = BuildRoundedRect(cardRect, 6f))
                using (var fill = new SolidBrush(Color.White))
                using (var pen = new Pen(AppTheme.Line, 1f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }

                const float leftPad = 8f;
                const float textLeftPad = 3f;
                const float badgeWidth = 44f;
                const float dragWidth = 30f;
                const float indexDotGap = 15f;
                const float dragDotSpacing = 5.5f;
                const float dragDotSize = 3.5f;
                var indexRect = new RectangleF(cardRect.Left + leftPad, cardRect.Top, badgeWidth, cardRect.Height);
                using (var font = new Font("Microsoft YaHei UI", 9.3f, FontStyle.Regular, GraphicsUnit.Point))
                using (var brush = new SolidBrush(AppTheme.Muted))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    // The "00" format zero-pads to two digits, so index 0 shows as 01 and index 9
                    // as 10.
                    g.DrawString((index + 1).ToString("00"), font, brush, indexRect, format);
                }

                // The text stops 37px before the card's right edge to keep clear of the dots.
                // NoWrap with EllipsisCharacter keeps it on one line and cuts long text with an
                // ellipsis. The width never drops below 20.
                var textRight = cardRect.Right - dragWidth - 7f;
                var textRect = new RectangleF(indexRect.Right + textLeftPad, cardRect.Top, Math.Max(20f, textRight - indexRect.Right), cardRect.Height);
                using (var font = new Font("Microsoft YaHei UI", 10.2f, FontStyle.Regular, GraphicsUnit.Point))
                using (var brush = new SolidBrush(Color.FromArgb(39, 54, 80)))
                using (var format = new StringFormat
                {
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter,
                    FormatFlags = StringFormatFlags.NoWrap
                })
                {
                    g.DrawString(text, font, brush, textRect, format);
                }

                // The dot columns have left edges at cx-5.5 and cx, and the rows are centred at
                // cy-5.5, cy and cy+5.5. Subtracting half the dot size centres each dot vertically
                // on its row. For a card whose right edge is 300, the columns start at 279.5 and
                // 285.
                var cx = cardRect.Right - indexDotGap;
                var cy = cardRect.Top + cardRect.Height / 2f;
                using (var brush = new SolidBrush(Color.FromArgb(155, 170, 194)))
                {
                    for (var row = -1; row <= 1; row++)
                    {
                        for (var col = -1; col <= 0; col++)
                        {
                            g.FillEllipse(brush, cx + (col * dragDotSpacing), cy + (row * dragDotSpacing) - (dragDotSize / 2f), dragDotSize, dragDotSize);
                        }
                    }
                }
            }

            /// <summary>
            /// Same corner geometry as the selector's helper: four clockwise quarter arcs closed
            /// into one figure, with the caller disposing the path.
            /// </summary>
            private static GraphicsPath BuildRoundedRect(RectangleF rect, float radius)
            {
                var diameter = radius * 2f;
                var path = new GraphicsPath();
                path.AddArc(rect.Left, rect.Top, diameter, diameter, 180f, 90f);
                path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270f, 90f);
                path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
                path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
                path.CloseFigure();
                return path;
            }
        }

        private sealed partial class StoryTileControl : Control
        {
            public int Number { get; set; }
            public string Role { get; set; }

            /// <summary>
            /// Uses the same paint styles as the other painted controls, so the tile redraws fully
            /// on resize without flicker.
            /// </summary>
            public StoryTileControl()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
        }
    }
}
