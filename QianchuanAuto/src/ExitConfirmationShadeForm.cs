using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// A borderless window laid exactly over the owner window that shows a blurred, darkened
    /// picture of it, so a modal card above it stands out. With displayed false it is only used
    /// to take that picture and the owner's bounds (DetachSnapshot hands the bitmap over).
    /// </summary>
    internal sealed class ExitConfirmationShadeForm : Form
    {
        private Bitmap snapshot;

        public ExitConfirmationShadeForm(Form owner, bool displayed)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            ShowIcon = false;
            ControlBox = false;
            Text = string.Empty;
            BackColor = Color.FromArgb(15, 23, 42);
            Bounds = owner.Bounds;
            TopMost = owner.TopMost;
            if (displayed) Owner = owner;
            snapshot = Capture(owner);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>Returns the picture and leaves this form without it; the caller disposes it.</summary>
        internal Bitmap DetachSnapshot()
        {
            Bitmap detached = snapshot;
            snapshot = null;
            return detached;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (snapshot != null) e.Graphics.DrawImageUnscaled(snapshot, Point.Empty);
            else base.OnPaintBackground(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && snapshot != null)
            {
                snapshot.Dispose();
                snapshot = null;
            }
            base.Dispose(disposing);
        }

        private static Bitmap Capture(Form owner)
        {
            int width = owner.Width, height = owner.Height;
            if (width <= 0 || height <= 0) return null;
            try
            {
                using (Bitmap window = new Bitmap(width, height))
                {
                    owner.DrawToBitmap(window, new Rectangle(0, 0, width, height));
                    // Blur: shrink to an eighth and stretch back with bilinear filtering.
                    using (Bitmap small = new Bitmap(Math.Max(1, width / 8), Math.Max(1, height / 8)))
                    {
                        using (Graphics g = Graphics.FromImage(small))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            g.DrawImage(window, new Rectangle(0, 0, small.Width, small.Height));
                        }
                        Bitmap result = new Bitmap(width, height);
                        using (Graphics g = Graphics.FromImage(result))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            g.PixelOffsetMode = PixelOffsetMode.Half;
                            g.DrawImage(small, new Rectangle(0, 0, width, height));
                            using (SolidBrush veil = new SolidBrush(Color.FromArgb(110, 15, 23, 42)))
                                g.FillRectangle(veil, 0, 0, width, height);
                        }
                        return result;
                    }
                }
            }
            catch (Exception error)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "ExitConfirmationShadeForm.Capture", null);
                return null;
            }
        }
    }
}
