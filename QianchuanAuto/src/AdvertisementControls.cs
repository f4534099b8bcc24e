/*
 * Provides a clickable, keyboard-focusable advertisement picture loaded from a file into memory,
 * and a flat close button meant to sit inside it as a child. The picture box paints its image in
 * Zoom layout and then invalidates every child, so each close button repaints afterwards. When the
 * button's parent is a PictureBox with an image, the button redraws the part of the fitted image
 * under its own bounds to look transparent, then draws a white cross on top. The picture box owns
 * both the image and its backing stream, and disposes them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class AdvertisementCloseButton : Button
    {
        /// <summary>
        /// Set on mouse enter and cleared on leave; it only raises the cross's alpha from 210 to
        /// 255.
        /// </summary>
        private bool hovered;

        internal AdvertisementCloseButton()
        {
            // User painting with double buffering lets OnPaint draw the whole face, background
            // included, without flicker; the flat style with a zero border keeps the base Button
            // chrome from showing.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hovered = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var advertisement = Parent as PictureBox;
            if (advertisement == null || advertisement.Image == null)
            {
                base.OnPaintBackground(e);
                return;
            }

            var image = advertisement.Image;
            // Repeats the parent's Zoom layout: the scale is the smaller of the two size ratios,
            // so the image keeps its aspect ratio and is centred. For example, a 400x100 client
            // with a 200x100 image gives scale min(2, 1) = 1, size 200x100 and offset (100, 0).
            // Subtracting the button's Left and Top moves that rectangle into the button's own
            // coordinates, so the slice beneath the button lines up.
            var scale = Math.Min((double)advertisement.ClientSize.Width / image.Width,
                (double)advertisement.ClientSize.Height / image.Height);
            var width = (int)(image.Width * scale);
            var height = (int)(image.Height * scale);
            var imageArea = new Rectangle(
                (advertisement.ClientSize.Width - width) / 2 - Left,
                (advertisement.ClientSize.Height - height) / 2 - Top,
                width, height);
            // Filling with the parent's BackColor first covers the letterbox bands that the image
            // leaves empty.
            e.Graphics.Clear(advertisement.BackColor);
            e.Graphics.DrawImage(image, imageArea);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The background is painted here as well, so the parent image is redrawn beneath the
            // cross on every paint.
            OnPaintBackground(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var center = Width / 2f;
            var middle = Height / 2f;
            // The half-length of each stroke is 15% of the width, with a minimum of 3. A 24-pixel
            // button gives 3.6, so the strokes span from 8.4 to 15.6 around the centre, and the
            // pen is max(1.3, 24/18) ≈ 1.33 wide.
            var icon = Math.Max(3f, Width * .15f);
            using (var pen = new Pen(Color.FromArgb(hovered ? 255 : 210, Color.White), Math.Max(1.3f, Width / 18f)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                e.Graphics.DrawLine(pen, center - icon, middle - icon, center + icon, middle + icon);
                e.Graphics.DrawLine(pen, center + icon, middle - icon, center - icon, middle + icon);
            }

            if (Focused && ShowFocusCues)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics,
                    Rectangle.Inflate(ClientRectangle, -2, -2), Color.White, Color.Transparent);
            }
        }
    }

    internal sealed class AdvertisementPictureBox : PictureBox
    {
        private readonly MemoryStream animationStream;

        internal AdvertisementPictureBox(string path)
        {
            // Windows GDI+ owns an Image created from a file and keeps that file open for the
            // Image's entire lifetime, so hand GDI+ a closed-file in-memory copy instead of a
            // path-backed stream. Keep the stream alive for GIF animation frame switching and
            // release it on dispose or on any load failure before the Image is assigned.
            animationStream = new MemoryStream(File.ReadAllBytes(path), false);
            try { Image = Image.FromStream(animationStream); }
            catch { animationStream.Dispose(); throw; }
            // Zoom keeps the aspect ratio and centres the image, which is the layout the close
            // button's background calculation reproduces.
            SizeMode = PictureBoxSizeMode.Zoom;
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.Link;
            // TabStop and the Selectable style let the box take keyboard focus, which both the key
            // handling and the focus rectangle depend on.
            TabStop = true;
            SetStyle(ControlStyles.Selectable, true);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter or Space acts as a click; SuppressKeyPress stops the key from also raising
            // KeyPress.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                OnClick(EventArgs.Empty);
            }

            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Ask each child close control to repaint its own transparent target above the
            // newly-painted advertisement.
            foreach (Control child in Controls) child.Invalidate();

            // The focus rectangle is drawn after the image so it stays visible on top of it.
            if (Focused && ShowFocusCues)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -2, -2));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Image is cleared before it is disposed, so the base control holds no reference
                // to a disposed Image; the stream is disposed only after the image.
                var oldImage = Image;
                Image = null;
                if (oldImage != null) oldImage.Dispose();
                animationStream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
