/*
 * Draws an editable poster preview: a background, a product image fitted inside the canvas, a top
 * fade and a title box holding a title and subtitle that the user can select, drag, edit in place,
 * copy or delete through a small toolbar above the box. The legacy canvas keeps the title box in
 * pixel coordinates and creates it lazily. Its mouse handlers move through select, drag and
 * release, and a textbox laid over the title area carries inline edits that are either committed
 * to the title or rolled back to a saved copy. The second canvas keeps every poster setting in one
 * lazily created page state. Each of its setters normalises the value and then reports the change.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private sealed partial class LegacyEditorPosterCanvas : Control
        {
            /// <summary>
            /// Opens text editing if needed, selects the title and raises TitleSelected, then shows
            /// the inline textbox over the main text area with the caret after the last character.
            /// </summary>
            public void BeginInlineEdit()
            {
                if (!EditModeActive) BeginTextEditing();
                EnsureTitleBounds();
                titleSelected = true;
                if (TitleSelected != null) TitleSelected(this, EventArgs.Empty);
                // The snapshot is taken before the textbox text changes, so CancelInlineEdit can
                // restore exactly what was shown before editing began.
                inlineEditOriginal = titleText;
                inlineEditing = true;
                inlineTitleEditor.WordWrap = AutoWrapTitle;
                inlineTitleEditor.Text = titleText;
                // Sizing and font are applied before the editor becomes visible, so it appears
                // already placed over the title rather than at its old position.
                UpdateInlineEditorLayout();
                inlineTitleEditor.Visible = true;
                inlineTitleEditor.BringToFront();
                inlineTitleEditor.Focus();
                inlineTitleEditor.SelectionStart = inlineTitleEditor.TextLength;
                Invalidate();
            }

            /// <summary>
            /// Copies the textbox text into the title, hides the editor and raises
            /// TitleTextChanged. It does nothing when no edit is open, so the mouse-down and delete
            /// paths can call it unconditionally.
            /// </summary>
            private void CommitInlineEdit()
            {
                if (!inlineEditing) return;
                titleText = inlineTitleEditor.Text;
                inlineEditing = false;
                inlineTitleEditor.Visible = false;
                OnTitleTextChanged();
                Invalidate();
            }

            /// <summary>
            /// Restores the text saved by BeginInlineEdit and hides the editor. TitleTextChanged is
            /// still raised, even when the restored text equals the current one.
            /// </summary>
            private void CancelInlineEdit()
            {
                if (!inlineEditing) return;
                inlineEditing = false;
                titleText = inlineEditOriginal;
                inlineTitleEditor.Visible = false;
                OnTitleTextChanged();
                Invalidate();
            }

            private void OnTitleTextChanged()
            {
                if (TitleTextChanged != null) TitleTextChanged(this, EventArgs.Empty);
            }

            /// <summary>
            /// Creates the default box only when none exists: 12% in from the left, 8% down, 76%
            /// wide and 26% tall. On a 400x600 canvas that gives (48, 48, 304, 156). Delete resets
            /// the box to empty, so the next call rebuilds this default.
            /// </summary>
            private void EnsureTitleBounds()
            {
                if (titleBounds.IsEmpty) titleBounds = new RectangleF(Width * 0.12f, Height * 0.08f, Width * 0.76f, Height * 0.26f);
            }

            /// <summary>
            /// The base size is 7.8% of the width, with a minimum of 12 px. With auto-fit on,
            /// titles longer than 14 characters (line breaks ignored) shrink by 14/length, but
            /// never below 62%. Width 400 gives 31.2 px, and a 20-character title gives 31.2 × 0.7
            /// = 21.84 px. A 30-character title hits the 0.62 floor and gives 19.34 px.
            /// </summary>
            private float GetMainFontSize()
            {
                float size = Math.Max(12f, Width * 0.078f);
                if (!AutoFitTitle) return size;
                string t = (titleText ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
                if (t.Length > 14) size *= Math.Max(0.62f, 14f / t.Length);
                return size;
            }

            /// <summary>
            /// The main title uses the upper 67% of the box, less 4 px, inset 12 px on each side
            /// and 8 px from the top. Each dimension is at least 10 px. The box (48, 48, 304, 156)
            /// yields (60, 56, 280, 100.52). This leaves a gap above the subtitle band, which
            /// starts at 69%.
            /// </summary>
            private RectangleF GetMainTextBounds()
            {
                EnsureTitleBounds();
                return new RectangleF(titleBounds.X + 12, titleBounds.Y + 8, Math.Max(10f, titleBounds.Width - 24), Math.Max(10f, titleBounds.Height * 0.67f - 4));
            }

            /// <summary>
            /// The toolbar is at least 27 px tall, and 5.2% of the width when that is larger. Its
            /// width is the larger of 210 px and half the canvas, capped at the title width. It is
            /// centred on the title, kept 2 px inside the canvas sides, and placed above the box
            /// with a gap of at least 5 px. For width 400 and box (48, 48, 304, 156), the result is
            /// (95, 16, 210, 27). A box near the top pushes the bar down to y = 3, where it can
            /// overlap the box.
            /// </summary>
            private RectangleF GetFloatingToolbarBounds()
            {
                EnsureTitleBounds();
                float height = Math.Max(27f, Width * 0.052f);
                float width = Math.Min(titleBounds.Width, Math.Max(210f, Width * 0.50f));
                float left = titleBounds.X + (titleBounds.Width - width) / 2f;
                left = Math.Max(2f, Math.Min(Width - width - 2f, left));
                float top = Math.Max(3f, titleBounds.Y - height - Math.Max(5f, Width * 0.012f));
                return new RectangleF(left, top, width, height);
            }

            /// <summary>
            /// Splits the toolbar into three buttons of 42%, 29% and 29%. The last button takes
            /// whatever width remains, so float rounding leaves no gap at the right edge; 210 px
            /// splits as 88.2, 60.9 and 60.9. The index order matches the labels drawn and the
            /// click branches: edit, copy, delete.
            /// </summary>
            private RectangleF[] GetFloatingToolbarButtons()
            {
                RectangleF r = GetFloatingToolbarBounds();
                float[] ratios = new float[] { 0.42f, 0.29f, 0.29f };
                RectangleF[] result = new RectangleF[ratios.Length];
                float x = r.X;
                for (int i = 0; i < ratios.Length; i++)
                {
                    float w = i == ratios.Length - 1 ? r.Right - x : r.Width * ratios[i];
                    result[i] = new RectangleF(x, r.Y, w, r.Height);
                    x += w;
                }
                return result;
            }

            /// <summary>
            /// Does nothing until both the editor and a non-zero size exist.
            /// </summary>
            private void UpdateInlineEditorLayout()
            {
                if (inlineTitleEditor == null || Width <= 0 || Height <= 0) return;
                Rectangle bounds = Rectangle.Round(GetMainTextBounds());
                inlineTitleEditor.Bounds = bounds;
                float fontSize = GetMainFontSize();
                // The font is rebuilt only when the size drifts by more than 0.5 px, so a drag
                // does not allocate a font on every move. The old font is disposed only after the
                // editor has been given the new one.
                if (inlineTitleFont == null || Math.Abs(inlineTitleFont.Size - fontSize) > 0.5f)
                {
                    var oldFont = inlineTitleFont;
                    inlineTitleFont = new Font("Microsoft YaHei UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                    inlineTitleEditor.Font = inlineTitleFont;
                    if (oldFont != null) oldFont.Dispose();
                }
            }

            /// <summary>
            /// Paints in layers: a pink gradient, the contained product image, and a fade over the
            /// top 43%. When text is visible it then paints a translucent backplate, the title and
            /// subtitle, and in edit mode the selection guides and toolbar. Fonts and brushes are
            /// created per paint and disposed within it.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                RectangleF canvas = new RectangleF(0, 0, Width, Height);
                // An angle of 90 degrees runs the gradient from top to bottom.
                using (System.Drawing.Drawing2D.LinearGradientBrush background = new System.Drawing.Drawing2D.LinearGradientBrush(canvas, Color.FromArgb(255, 228, 233), Color.FromArgb(255, 244, 244), 90))
                    g.FillRectangle(background, canvas);
                if (ProductImage != null) DrawImageContain(g, ProductImage, canvas);
                // The height is kept at least 1 because a LinearGradientBrush cannot be built on a
                // zero-height rectangle.
                float titleMaskHeight = Math.Max(1f, Height * 0.43f);
                using (System.Drawing.Drawing2D.LinearGradientBrush titleMask = new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(0, 0, Width, titleMaskHeight + 1), Color.FromArgb(246, 255, 238, 241), Color.FromArgb(0, 255, 238, 241), System.Drawing.Drawing2D.LinearGradientMode.Vertical))
                    g.FillRectangle(titleMask, 0, 0, Width, titleMaskHeight + 1);
                // With text hidden, the guides and toolbar are skipped along with the text.
                if (!TextContentVisible)
                {
                    return;
                }
                EnsureTitleBounds();
                using (SolidBrush textBackplate = new SolidBrush(Color.FromArgb(92, 255, 246, 247))) g.FillRectangle(textBackplate, titleBounds);
                float mainSize = GetMainFontSize();
                float subSize = Math.Max(7f, Width * 0.034f);
                using (System.Drawing.Font mainFont = new System.Drawing.Font("Microsoft YaHei UI", mainSize, FontStyle.Bold, GraphicsUnit.Pixel))
                using (System.Drawing.Font subFont = new System.Drawing.Font("Microsoft YaHei UI", subSize, FontStyle.Regular, GraphicsUnit.Pixel))
                using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(Color.FromArgb(26, 26, 26)))
                {
                    RectangleF mainBounds = GetMainTextBounds();
                    // While inline editing, the textbox covers the title area, so the title is not
                    // painted beneath it. The subtitle is still drawn.
                    bool useInline = inlineEditing;
                    if (!useInline)
                    {
                        using (System.Drawing.StringFormat format = new System.Drawing.StringFormat())
                        {
                            // Without auto-wrap the title stays on one line, and overflow is cut
                            // with an ellipsis.
                            if (!AutoWrapTitle) format.FormatFlags = StringFormatFlags.NoWrap;
                            format.Trimming = StringTrimming.EllipsisCharacter;
                            g.DrawString(TitleText ?? string.Empty, mainFont, textBrush, mainBounds, format);
                        }
                    }
                    // The subtitle band starts at 69% of the box height and is 28% tall, with the
                    // same 12 px side inset as the title.
                    RectangleF subBounds = new RectangleF(titleBounds.X + 12, titleBounds.Y + titleBounds.Height * 0.69f, titleBounds.Width - 24, titleBounds.Height * 0.28f);
                    g.DrawString(SubtitleText ?? string.Empty, subFont, textBrush, subBounds);
                }
                // The guides are a dashed vertical line through the canvas centre, a horizontal
                // line through the box centre, the box outline and six handles of radius 4 at the
                // corners and the top and bottom midpoints.
                if (EditModeActive && titleSelected)
                {
                    using (Pen guidePen = new Pen(AppTheme.Primary, 1f))
                    {
                        guidePen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                        g.DrawLine(guidePen, Width / 2f, 0, Width / 2f, Height);
                        g.DrawLine(guidePen, 0, titleBounds.Y + titleBounds.Height / 2f, Width, titleBounds.Y + titleBounds.Height / 2f);
                        g.DrawRectangle(guidePen, titleBounds.X, titleBounds.Y, titleBounds.Width, titleBounds.Height);
                        using (SolidBrush handleBrush = new SolidBrush(AppTheme.Primary))
                        {
                            float r = 4f;
                            PointF[] handles = new PointF[] { new PointF(titleBounds.Left, titleBounds.Top), new PointF(titleBounds.Right, titleBounds.Top), new PointF(titleBounds.Left, titleBounds.Bottom), new PointF(titleBounds.Right, titleBounds.Bottom), new PointF(titleBounds.Left + titleBounds.Width / 2f, titleBounds.Top), new PointF(titleBounds.Left + titleBounds.Width / 2f, titleBounds.Bottom) };
                            foreach (PointF handle in handles) g.FillEllipse(handleBrush, handle.X - r, handle.Y - r, r * 2, r * 2);
                        }
                    }
                    DrawFloatingToolbar(g);
                }
            }

            /// <summary>
            /// Draws the bar from the same geometry used by OnMouseDown and OnMouseMove, so the
            /// painted buttons and the clickable areas always coincide. The bar has an offset
            /// shadow, a white panel and a border. The first button is filled with the primary
            /// colour and given a white label; the others get dark labels and inset dividers.
            /// </summary>
            private void DrawFloatingToolbar(Graphics g)
            {
                RectangleF bar = GetFloatingToolbarBounds();
                RectangleF[] buttons = GetFloatingToolbarButtons();
                using (SolidBrush shadow = new SolidBrush(Color.FromArgb(28, 50, 72, 105))) g.FillRectangle(shadow, bar.X + 2, bar.Y + 3, bar.Width, bar.Height);
                using (SolidBrush panel = new SolidBrush(Color.White)) g.FillRectangle(panel, bar);
                using (Pen border = new Pen(Color.FromArgb(176, 204, 247), 1f)) g.DrawRectangle(border, bar.X, bar.Y, bar.Width, bar.Height);
                using (SolidBrush primary = new SolidBrush(AppTheme.Primary)) g.FillRectangle(primary, buttons[0]);
                using (Pen divider = new Pen(Color.FromArgb(225, 233, 246), 1f))
                    for (int i = 1; i < buttons.Length; i++) g.DrawLine(divider, buttons[i].Left, bar.Top + 5, buttons[i].Left, bar.Bottom - 5);
                string[] labels = new string[] { "编辑文字", "复制", "删除" };
                using (System.Drawing.Font font = new System.Drawing.Font("Microsoft YaHei UI", Math.Max(12f, Width * 0.024f + 3f), FontStyle.Bold, GraphicsUnit.Pixel))
                using (SolidBrush white = new SolidBrush(Color.White))
                using (SolidBrush dark = new SolidBrush(Color.FromArgb(38, 48, 66)))
                using (System.Drawing.StringFormat sf = new System.Drawing.StringFormat() { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center })
                    for (int i = 0; i < buttons.Length; i++) g.DrawString(labels[i], font, i == 0 ? white : dark, buttons[i], sf);
            }

            /// <summary>
            /// Scales the image uniformly by the smaller of the two fit ratios and centres it,
            /// never cropping. For example, an 800x600 image in a 400x600 area scales by 0.5 to
            /// 400x300 at (0, 150). An empty image or destination draws nothing.
            /// </summary>
            private static void DrawImageContain(Graphics g, Image image, RectangleF destination)
            {
                if (g == null || image == null || image.Width <= 0 || image.Height <= 0 || destination.Width <= 0 || destination.Height <= 0) return;
                float scale = Math.Min(destination.Width / image.Width, destination.Height / image.Height);
                int width = Math.Max(1, (int)Math.Floor(image.Width * scale));
                int height = Math.Max(1, (int)Math.Floor(image.Height * scale));
                int x = (int)Math.Round(destination.X + (destination.Width - width) / 2f);
                int y = (int)Math.Round(destination.Y + (destination.Height - height) / 2f);
                Rectangle target = new Rectangle(x, y, width, height);
                using (System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes())
                {
                    // Mirrored tiling gives the bicubic filter real edge pixels to sample, instead
                    // of a transparent border that would fade the image edges.
                    attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    g.DrawImage(image, target, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
                }
            }

            /// <summary>
            /// Acts only on the left button while edit mode is active.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left) return;
                if (!EditModeActive) return;
                EnsureTitleBounds();
                // The toolbar sits outside the title box, so its buttons must be tested before the
                // box hit test, and only while the title is selected.
                if (titleSelected)
                {
                    RectangleF[] buttons = GetFloatingToolbarButtons();
                    for (int i = 0; i < buttons.Length; i++)
                    {
                        // Copy skips an empty title because Clipboard.SetText throws on an empty
                        // string; clipboard failures are logged and ignored. Delete first commits
                        // any open edit, then clears both texts, empties the box so
                        // EnsureTitleBounds rebuilds the default later, leaves text editing and
                        // raises TitleDeleted.
                        if (buttons[i].Contains(e.Location)) {
                            if (i == 0) BeginInlineEdit();
                            else if (i == 1) { try { if (!string.IsNullOrEmpty(titleText)) Clipboard.SetText(titleText); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:85625 DouyinAiGraphicCleanForm.LegacyEditorPosterCanvas.OnMouseDown", null); } }
                            else if (i == 2) { CommitInlineEdit(); TitleText = string.Empty; SubtitleText = string.Empty; OnTitleTextChanged(); titleBounds = RectangleF.Empty; EndTextEditing(true); if (TitleDeleted != null) TitleDeleted(this, EventArgs.Empty); }
                            return;
                        }
                    }
                }
                // A press inside the box selects the title and, unless inline editing is open,
                // starts a drag from this point.
                if (titleBounds.Contains(e.Location)) {
                    titleSelected = true;
                    if (TitleSelected != null) TitleSelected(this, EventArgs.Empty);
                    if (!inlineEditing) { dragging = true; dragOrigin = e.Location; Cursor = Cursors.SizeAll; }
                    Invalidate();
                    return;
                }
                // A press elsewhere commits any open edit and clears the selection.
                CommitInlineEdit();
                titleSelected = false;
                Invalidate();
            }
            /// <summary>
            /// Without a drag, this handler only sets the cursor: a hand over toolbar buttons, the
            /// move cursor over the box, and the default elsewhere.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (!EditModeActive) { Cursor = Cursors.Default; return; }
                if (!dragging)
                {
                    bool overAction = false;
                    if (titleSelected) { RectangleF[] buttons = GetFloatingToolbarButtons(); for (int i = 0; i < buttons.Length; i++) if (buttons[i].Contains(e.Location)) { overAction = true; break; } }
                    Cursor = overAction ? Cursors.Hand : (titleBounds.Contains(e.Location) ? Cursors.SizeAll : Cursors.Default); return;
                }
                // Each move applies the delta since the previous event, then resets the origin, so
                // the deltas never accumulate. The box is clamped inside the canvas: for a 304 px
                // box on a 400 px canvas, X stays in [0, 96]. A box wider than the canvas is
                // pinned at 0.
                float dx = e.X - dragOrigin.X;
                float dy = e.Y - dragOrigin.Y;
                titleBounds.X = Math.Max(0, Math.Min(Width - titleBounds.Width, titleBounds.X + dx));
                titleBounds.Y = Math.Max(0, Math.Min(Height - titleBounds.Height, titleBounds.Y + dy));
                dragOrigin = e.Location;
                // Keeps an open inline editor aligned with the moved box.
                UpdateInlineEditorLayout();
                Invalidate();
            }
            /// <summary>
            /// Ends any drag on release of any button.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Cursor = Cursors.Default; }
            /// <summary>
            /// A left double-click inside the box opens inline editing.
            /// </summary>
            protected override void OnMouseDoubleClick(MouseEventArgs e)
            {
                base.OnMouseDoubleClick(e);
                if (e.Button == MouseButtons.Left && titleBounds.Contains(e.Location)) BeginInlineEdit();
            }

            /// <summary>
            /// Only a visible editor needs repositioning. The title box itself stays in pixels and
            /// is not rescaled here.
            /// </summary>
            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                if (inlineEditing) UpdateInlineEditorLayout();
            }

            /// <summary>
            /// Frees the inline font created by UpdateInlineEditorLayout.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && inlineTitleFont != null)
                {
                    inlineTitleFont.Dispose();
                    inlineTitleFont = null;
                }
                base.Dispose(disposing);
            }
        }
        private sealed partial class EditorPosterCanvas : Control
        {
            public event EventHandler EditStarting;
            public event EventHandler StateChanged;
            public event EventHandler LayoutValidationChanged;
            public event EventHandler TitleSelected;
            public event EventHandler TitleTextChanged;
            public event EventHandler TitleDeleted;
            /// <summary>
            /// Holds every page setting. The image and text getters return null or an empty string
            /// without creating it, while the style getters create it through EnsureState.
            /// </summary>
            private EditorPageState state;
            private readonly System.Windows.Forms.TextBox inlineEditor;
            private Font inlineFont;
            private bool inlineEditing;
            private bool dragging;
            private Point dragOrigin;
            private RectangleF dragStartBounds;
            private bool showVerticalGuide;
            private bool showHorizontalGuide;
            private bool compareOriginal;
            private EditorLayerKind selectedLayer;
            /// <summary>
            /// Always positive after the setter; otherwise it becomes 1080x1440.
            /// </summary>
            private Size designSize;

            /// <summary>
            /// A non-positive width or height falls back to 1080x1440 before the layout is
            /// revalidated.
            /// </summary>
            public Size DesignSize
            {
                get { return designSize; }
                set
                {
                    designSize = value.Width > 0 && value.Height > 0 ? value : new Size(1080, 1440);
                    RevalidateLayout();
                }
            }

            public bool AutoWrapTitle { get; set; }

            public bool AutoFitTitle { get; set; }

            public bool TextContentVisible { get; private set; }

            public bool EditModeActive { get; private set; }

            /// <summary>
            /// TitleSelected is raised every time Title is assigned, even if the title was already
            /// selected.
            /// </summary>
            public EditorLayerKind SelectedLayer
            {
                get { return selectedLayer; }
                set
                {
                    selectedLayer = value;
                    if (value == EditorLayerKind.Title && TitleSelected != null)
                        TitleSelected(this, EventArgs.Empty);
                    Invalidate();
                }
            }

            /// <summary>
            /// Each image setter creates the state if needed, then reports the change through
            /// NotifyStateChanged.
            /// </summary>
            public Image BackgroundImage
            {
                get { return state == null ? null : state.BackgroundImage; }
                set { EnsureState(); state.BackgroundImage = value; NotifyStateChanged(); }
            }

            public Image ProductImage
            {
                get { return state == null ? null : state.ProductImage; }
                set { EnsureState(); state.ProductImage = value; NotifyStateChanged(); }
            }

            public Image DecorationImage
            {
                get { return state == null ? null : state.DecorationImage; }
                set { EnsureState(); state.DecorationImage = value; NotifyStateChanged(); }
            }

            /// <summary>
            /// Null becomes an empty string. An ordinal match with the stored text returns early,
            /// so no events fire.
            /// </summary>
            public string TitleText
            {
                get { return state == null ? string.Empty : state.TitleText ?? string.Empty; }
                set
                {
                    EnsureState();
                    var text = value ?? string.Empty;
                    if (string.Equals(state.TitleText, text, StringComparison.Ordinal)) return;
                    state.TitleText = text;
                    // The editor is synced only when not editing, so a programmatic change cannot
                    // overwrite what the user is typing. Its TextChanged handler exits because
                    // inlineEditing is false, so the change is not reported twice.
                    if (!inlineEditing && inlineEditor.Text != text) inlineEditor.Text = text;
                    if (TitleTextChanged != null) TitleTextChanged(this, EventArgs.Empty);
                    NotifyStateChanged();
                }
            }

            /// <summary>
            /// Subtitle changes report only StateChanged, not TitleTextChanged.
            /// </summary>
            public string SubtitleText
            {
                get { return state == null ? string.Empty : state.SubtitleText ?? string.Empty; }
                set {
                    EnsureState();
                    var text = value ?? string.Empty;
                    if (string.Equals(state.SubtitleText, text, StringComparison.Ordinal)) return;
                    state.SubtitleText = text;
                    NotifyStateChanged();
                }
            }

            /// <summary>
            /// A blank or whitespace name falls back to the default font.
            /// </summary>
            public string FontFamilyName
            {
                get { EnsureState(); return state.FontFamilyName; }
                set
                {
                    EnsureState();
                    state.FontFamilyName = string.IsNullOrWhiteSpace(value) ? "Microsoft YaHei UI" : value;
                    NotifyStateChanged();
                }
            }

            /// <summary>
            /// The size is clamped to the range 24 to 160: 200 becomes 160, and 10 becomes 24.
            /// </summary>
            public float TitleFontSize
            {
                get { EnsureState(); return state.TitleFontSize; }
                set
                {
                    EnsureState();
                    state.TitleFontSize = Math.Max(24, Math.Min(160, value));
                    NotifyStateChanged();
                }
            }

            public bool BoldTitle
            {
                get { EnsureState(); return state.BoldTitle; }
                set { EnsureState(); state.BoldTitle = value; NotifyStateChanged(); }
            }

            public Color TextColor
            {
                get { EnsureState(); return state.TextColor; }
                set { EnsureState(); state.TextColor = value; NotifyStateChanged(); }
            }

            public StringAlignment TextAlignment
            {
                get { EnsureState(); return state.TextAlignment; }
                set { EnsureState(); state.TextAlignment = value; NotifyStateChanged(); }
            }

            /// <summary>
            /// Sets defaults, then builds the hidden inline textbox and wires its handlers before
            /// adding it as a child control.
            /// </summary>
            public EditorPosterCanvas()
            {
                DoubleBuffered = true;
                DesignSize = new Size(1080, 1440);
                AutoWrapTitle = true;
                AutoFitTitle = true;
                TextContentVisible = true;
                EditModeActive = true;
                // User painting with optimised double buffering and resize redraw avoids flicker
                // as the canvas is resized or redrawn.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardDoubleClick | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                inlineFont = new Font("Microsoft YaHei UI", 12, FontStyle.Bold, GraphicsUnit.Pixel);
                // MaxLength limits typing to 30 characters but does not limit text assigned in
                // code. AcceptsReturn lets plain Enter insert a line break.
                inlineEditor = new TextBox { Visible = false, Multiline = true, AcceptsReturn = true, WordWrap = true, MaxLength = 30, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(255, 250, 250), ForeColor = Color.FromArgb(26, 26, 26), Font = inlineFont, ScrollBars = ScrollBars.None };
                // While editing, every keystroke is written straight into the state and reported,
                // so the preview follows typing live.
                inlineEditor.TextChanged += (_, __) => {
                    if (!inlineEditing) return;
                    EnsureState();
                    state.TitleText = inlineEditor.Text;
                    if (TitleTextChanged != null) TitleTextChanged(this, EventArgs.Empty);
                    NotifyStateChanged();
                };
                // Escape hides the editor without calling CommitInlineEdit. Ctrl+Enter commits.
                // Both keys are suppressed so the textbox does not act on them.
                inlineEditor.KeyDown += (_, e) => {
                    if (e.KeyCode == Keys.Escape) { inlineEditing = false; inlineEditor.Visible = false; e.SuppressKeyPress = true; }
                    else if (e.KeyCode == Keys.Return && e.Control) { CommitInlineEdit(); e.SuppressKeyPress = true; }
                };
                // Leaving the textbox commits the edit.
                inlineEditor.LostFocus += (_, __) => CommitInlineEdit();
                Controls.Add(inlineEditor);
                EnsureState();
                RevalidateLayout();
            }

            /// <summary>
            /// Creates the state once with the default font, size 72, bold dark text, centred
            /// alignment and default title, subtitle, product and decoration bounds given as values
            /// between 0 and 1. Product and decoration start hidden.
            /// </summary>
            private void EnsureState()
            {
                if (state != null) return;
                state = new EditorPageState
                {
                    TitleText = string.Empty,
                    SubtitleText = string.Empty,
                    FontFamilyName = "Microsoft YaHei UI",
                    TitleFontSize = 72,
                    BoldTitle = true,
                    TextColor = Color.FromArgb(26, 26, 26),
                    TextAlignment = StringAlignment.Center,
                    TitleBounds = new RectangleF(0.10f, 0.07f, 0.80f, 0.18f),
                    SubtitleBounds = new RectangleF(0.12f, 0.26f, 0.76f, 0.08f),
                    ProductBounds = new RectangleF(0.18f, 0.35f, 0.64f, 0.55f),
                    DecorationBounds = new RectangleF(0f, 0f, 1f, 1f),
                    TitleVisible = true,
                    SubtitleVisible = true,
                    ProductVisible = false,
                    DecorationVisible = false,
                    BackgroundVisible = true,
                };
            }

            /// <summary>
            /// Starts empty when the canvas is constructed.
            /// </summary>
            private List<string> layoutWarnings = new List<string>();
        }
    }
}
