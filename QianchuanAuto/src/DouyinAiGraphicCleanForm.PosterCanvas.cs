/*
 * Keeps a private poster-page state of five layers (background, product, decoration, title,
 * subtitle) and paints it scaled to the control. Layer bounds are stored as fractions of the
 * canvas size. Public setters, the reset methods and mouse drags change that state and then call
 * NotifyStateChanged, which rebuilds the cached layout warnings, repaints and raises StateChanged
 * and LayoutValidationChanged. In edit mode the mouse handlers hit-test the layers and drag the
 * selected one, snapping it to the centre lines. A title text box opened by double-click writes
 * its text back only when CommitInlineEdit runs. Static helpers check a state against a 5%–95%
 * safe area, clamp it into that area and render it to any Graphics at any size.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private sealed partial class EditorPosterCanvas : Control
        {
            public void ApplyState(EditorPageState value)
            {
                // The canvas keeps the result of Clone rather than the caller's object; a null
                // argument yields a new default state.
                state = (value ?? new EditorPageState()).Clone();
                EnsureStateDefaults(state);
                // An open inline edit is dropped without committing, so text typed but not yet
                // committed is lost when a new state is applied.
                inlineEditing = false;
                inlineEditor.Visible = false;
                inlineEditor.Text = state.TitleText ?? string.Empty;
                TextContentVisible = state.TitleVisible || state.SubtitleVisible;
                // Applying a state raises only LayoutValidationChanged, not StateChanged, so
                // StateChanged listeners are not told about a load.
                RevalidateLayout();
                Invalidate();
                if (LayoutValidationChanged != null) LayoutValidationChanged(this, EventArgs.Empty);
            }

            public EditorPageState CaptureState()
            {
                EnsureState();
                // Hands out Clone's result rather than the live field.
                return state.Clone();
            }

            /// <summary>
            /// Fills missing values in place. A zero or negative width or height resets the whole
            /// rectangle, not just that side. For example, a title width of 0 gives (0.10, 0.07,
            /// 0.80, 0.18): 10% in from the left, 80% wide, 18% tall.
            /// </summary>
            private static void EnsureStateDefaults(EditorPageState value)
            {
                if (value == null) return;
                // The fallback font family here matches the one CreateSafeFont uses.
                if (string.IsNullOrWhiteSpace(value.FontFamilyName)) value.FontFamilyName = "Microsoft YaHei UI";
                if (value.TitleFontSize <= 0) value.TitleFontSize = 72;
                if (value.TitleBounds.Width <= 0 || value.TitleBounds.Height <= 0) value.TitleBounds = new RectangleF(0.10f, 0.07f, 0.80f, 0.18f);
                if (value.SubtitleBounds.Width <= 0 || value.SubtitleBounds.Height <= 0) value.SubtitleBounds = new RectangleF(0.12f, 0.26f, 0.76f, 0.08f);
                if (value.ProductBounds.Width <= 0 || value.ProductBounds.Height <= 0) value.ProductBounds = new RectangleF(0.18f, 0.35f, 0.64f, 0.55f);
                if (value.DecorationBounds.Width <= 0 || value.DecorationBounds.Height <= 0) value.DecorationBounds = new RectangleF(0, 0, 1, 1);
                if (value.TextColor == Color.Empty) value.TextColor = Color.FromArgb(26, 26, 26);
            }

            public void BeginTextEditing()
            {
                EditModeActive = true;
                TextContentVisible = true;
                // Background is not a text target, so the selection moves to the title.
                if (selectedLayer == EditorLayerKind.Background) selectedLayer = EditorLayerKind.Title;
                Invalidate();
            }

            public void EndTextEditing(bool keepTextVisible)
            {
                // Commits first so any text typed in the open editor is kept before edit mode is
                // left.
                CommitInlineEdit();
                EditModeActive = false;
                // Text stays visible if the caller asks for it or if either text layer is still
                // visible; any drag in progress is cancelled.
                TextContentVisible = keepTextVisible || IsLayerVisible(EditorLayerKind.Title) || IsLayerVisible(EditorLayerKind.Subtitle);
                dragging = false;
                Invalidate();
            }

            public void BeginInlineEdit()
            {
                EnsureState();
                // A locked or hidden title cannot be edited; in that case no event is raised and
                // nothing changes.
                if (state.TitleLocked || !state.TitleVisible) return;
                // EditStarting is raised before any state or selection changes.
                if (EditStarting != null) EditStarting(this, EventArgs.Empty);
                selectedLayer = EditorLayerKind.Title;
                EditModeActive = true;
                TextContentVisible = true;
                inlineEditing = true;
                inlineEditor.Text = state.TitleText ?? string.Empty;
                UpdateInlineEditorLayout();
                inlineEditor.Visible = true;
                inlineEditor.BringToFront();
                inlineEditor.Focus();
                // Places the caret after the existing text.
                inlineEditor.SelectionStart = inlineEditor.TextLength;
                if (TitleSelected != null) TitleSelected(this, EventArgs.Empty);
                Invalidate();
            }

            private void CommitInlineEdit()
            {
                // Does nothing unless the editor is open, so EndTextEditing can call it
                // unconditionally.
                if (!inlineEditing) return;
                inlineEditing = false;
                inlineEditor.Visible = false;
                EnsureState();
                // The editor text replaces the title even when empty; ValidateState then reports
                // an empty-title warning.
                state.TitleText = inlineEditor.Text;
                if (TitleTextChanged != null) TitleTextChanged(this, EventArgs.Empty);
                NotifyStateChanged();
            }

            public void ResetTitleBounds()
            {
                EnsureState();
                // Unlike ResetLayerBounds, this does not raise EditStarting first.
                state.TitleBounds = new RectangleF(0.10f, 0.07f, 0.80f, 0.18f);
                NotifyStateChanged();
            }

            /// <summary>
            /// Restores all four movable rectangles to the same defaults EnsureStateDefaults uses,
            /// raising EditStarting before the change.
            /// </summary>
            public void ResetLayerBounds()
            {
                if (EditStarting != null) EditStarting(this, EventArgs.Empty);
                EnsureState();
                state.TitleBounds = new RectangleF(0.10f, 0.07f, 0.80f, 0.18f);
                state.SubtitleBounds = new RectangleF(0.12f, 0.26f, 0.76f, 0.08f);
                state.ProductBounds = new RectangleF(0.18f, 0.35f, 0.64f, 0.55f);
                state.DecorationBounds = new RectangleF(0, 0, 1, 1);
                NotifyStateChanged();
            }

            public void ToggleOriginalComparison()
            {
                // While on, DrawState stops after the background image, so product, decoration and
                // text are hidden.
                compareOriginal = !compareOriginal;
                Invalidate();
            }

            /// <summary>
            /// Any kind not matched, including Background itself, reads the background flag.
            /// </summary>
            public bool IsLayerVisible(EditorLayerKind kind)
            {
                EnsureState();
                if (kind == EditorLayerKind.Title) return state.TitleVisible;
                if (kind == EditorLayerKind.Subtitle) return state.SubtitleVisible;
                if (kind == EditorLayerKind.Product) return state.ProductVisible;
                if (kind == EditorLayerKind.Decoration) return state.DecorationVisible;
                return state.BackgroundVisible;
            }

            public bool IsLayerLocked(EditorLayerKind kind)
            {
                EnsureState();
                if (kind == EditorLayerKind.Title) return state.TitleLocked;
                if (kind == EditorLayerKind.Subtitle) return state.SubtitleLocked;
                if (kind == EditorLayerKind.Product) return state.ProductLocked;
                if (kind == EditorLayerKind.Decoration) return state.DecorationLocked;
                return state.BackgroundLocked;
            }

            /// <summary>
            /// Any kind not matched writes the background flag; every call notifies listeners, even
            /// when the value does not change.
            /// </summary>
            public void SetLayerVisible(EditorLayerKind kind, bool visible)
            {
                EnsureState();
                if (kind == EditorLayerKind.Title) state.TitleVisible = visible;
                else if (kind == EditorLayerKind.Subtitle) state.SubtitleVisible = visible;
                else if (kind == EditorLayerKind.Product) state.ProductVisible = visible;
                else if (kind == EditorLayerKind.Decoration) state.DecorationVisible = visible;
                else state.BackgroundVisible = visible;
                NotifyStateChanged();
            }

            public void SetLayerLocked(EditorLayerKind kind, bool locked)
            {
                EnsureState();
                if (kind == EditorLayerKind.Title) state.TitleLocked = locked;
                else if (kind == EditorLayerKind.Subtitle) state.SubtitleLocked = locked;
                else if (kind == EditorLayerKind.Product) state.ProductLocked = locked;
                else if (kind == EditorLayerKind.Decoration) state.DecorationLocked = locked;
                else state.BackgroundLocked = locked;
                NotifyStateChanged();
            }

            public List<string> ValidateCurrentLayout()
            {
                // Returns a copy of the warnings cached by the last RevalidateLayout; it does not
                // recheck.
                return layoutWarnings.ToList();
            }

            /// <summary>
            /// All geometry checks run on normalized bounds against a safe rectangle that leaves a
            /// 5% margin on every side. Hidden layers are skipped. EnsureStateDefaults writes into
            /// the argument, which is why RevalidateLayout passes a clone.
            /// </summary>
            public static List<string> ValidateState(EditorPageState value, Size outputSize)
            {
                List<string> warnings = new List<string>();
                if (value == null)
                {
                    warnings.Add("页面没有可用编辑数据");
                    return warnings;
                }

                EnsureStateDefaults(value);
                RectangleF safe = new RectangleF(0.05f, 0.05f, 0.90f, 0.90f);
                if (value.TitleVisible)
                {
                    if (!ContainsRectangle(safe, value.TitleBounds)) warnings.Add("标题超出安全区域");
                    if (string.IsNullOrWhiteSpace(value.TitleText)) warnings.Add("标题内容为空");
                }
                if (value.SubtitleVisible)
                {
                    if (!ContainsRectangle(safe, value.SubtitleBounds)) warnings.Add("副标题超出安全区域");
                    if (string.IsNullOrWhiteSpace(value.SubtitleText)) warnings.Add("副标题内容为空");
                }
                if (value.ProductVisible && !ContainsRectangle(safe, value.ProductBounds)) warnings.Add("商品图片超出安全区域");
                // Overlap is measured against the smaller rectangle. With the default bounds the
                // title ends at 0.25 and the product starts at 0.35, so the ratio is 0 and no
                // warning is raised.
                if (value.ProductVisible && value.TitleVisible && IntersectionRatio(value.ProductBounds, value.TitleBounds) > 0.16f) warnings.Add("商品图片遮挡标题");
                if (value.ProductVisible && value.SubtitleVisible && IntersectionRatio(value.ProductBounds, value.SubtitleBounds) > 0.20f) warnings.Add("商品图片遮挡副标题");
                if (value.TitleVisible && value.SubtitleVisible && IntersectionRatio(value.TitleBounds, value.SubtitleBounds) > 0.18f) warnings.Add("标题与副标题相互遮挡");
                if (value.TitleVisible && !string.IsNullOrWhiteSpace(value.TitleText))
                {
                    // Each dimension is clamped to at least 1 pixel so the scaling and measuring
                    // below never use a zero width.
                    Size effectiveSize = new Size(Math.Max(1, outputSize.Width), Math.Max(1, outputSize.Height));
                    RectangleF titleBounds = ToPixels(value.TitleBounds, effectiveSize);
                    using (Bitmap sample = new Bitmap(1, 1))
                    using (Graphics graphics = Graphics.FromImage(sample))
                    using (Font font = CreateSafeFont(value.FontFamilyName, value.TitleFontSize * effectiveSize.Width / 1080f, value.BoldTitle ? FontStyle.Bold : FontStyle.Regular))
                    {
                        // Measures the wrapped text at the bounds width, allowing 12% overflow. At
                        // 1080×1440 the default title box is 259.2 px tall, so a warning appears
                        // above about 290.3 px.
                        SizeF measured = graphics.MeasureString(value.TitleText, font, Math.Max(1, (int)titleBounds.Width));
                        if (measured.Height > titleBounds.Height * 1.12f) warnings.Add("标题文字可能被裁剪");
                    }
                }
                if (value.SubtitleVisible && !string.IsNullOrWhiteSpace(value.SubtitleText))
                {
                    Size effectiveSize = new Size(Math.Max(1, outputSize.Width), Math.Max(1, outputSize.Height));
                    RectangleF subtitleBounds = ToPixels(value.SubtitleBounds, effectiveSize);
                    using (Bitmap sample = new Bitmap(1, 1))
                    using (Graphics graphics = Graphics.FromImage(sample))
                    using (Font font = CreateSafeFont(value.FontFamilyName, value.TitleFontSize * effectiveSize.Width / 1080f * 0.46f, FontStyle.Regular))
                    {
                        SizeF measured = graphics.MeasureString(value.SubtitleText, font, Math.Max(1, (int)subtitleBounds.Width));
                        if (measured.Height > subtitleBounds.Height * 1.12f) warnings.Add("副标题文字可能被裁剪");
                    }
                }
                return warnings.Distinct().ToList();
            }

            /// <summary>
            /// Changes the argument in place. Title, subtitle and product are clamped whether or
            /// not they are visible; decoration is left alone.
            /// </summary>
            public static void NormalizeStateForSafety(EditorPageState value)
            {
                if (value == null) return;
                EnsureStateDefaults(value);
                value.TitleBounds = ClampToSafe(value.TitleBounds);
                value.SubtitleBounds = ClampToSafe(value.SubtitleBounds);
                value.ProductBounds = ClampToSafe(value.ProductBounds);
                // If the clamped product still covers more than 16% of the smaller of the two
                // rectangles, it is moved to a fixed box starting at 0.40. This check does not
                // look at whether the title is visible.
                if (value.ProductVisible && IntersectionRatio(value.ProductBounds, value.TitleBounds) > 0.16f)
                    value.ProductBounds = new RectangleF(0.20f, 0.40f, 0.60f, 0.50f);
            }

            /// <summary>
            /// Size is clamped first, then position, so the rectangle always ends inside 0.05–0.95.
            /// For (0.9, 0.1, 0.3, 0.2): width stays 0.3, x becomes max(0.05, min(0.65, 0.9)) =
            /// 0.65, and y stays 0.1.
            /// </summary>
            private static RectangleF ClampToSafe(RectangleF value)
            {
                float width = Math.Min(0.90f, Math.Max(0.08f, value.Width));
                float height = Math.Min(0.90f, Math.Max(0.05f, value.Height));
                float x = Math.Max(0.05f, Math.Min(0.95f - width, value.X));
                float y = Math.Max(0.05f, Math.Min(0.95f - height, value.Y));
                return new RectangleF(x, y, width, height);
            }

            private static bool ContainsRectangle(RectangleF outer, RectangleF inner)
            {
                // The tolerance lets rectangles placed exactly on the safe edge pass despite float
                // rounding, for example when 0.05 + 0.90 is not exactly 0.95.
                const float epsilon = 0.0005f;
                return inner.Left >= outer.Left - epsilon &&
                    inner.Top >= outer.Top - epsilon &&
                    inner.Right <= outer.Right + epsilon &&
                    inner.Bottom <= outer.Bottom + epsilon;
            }

            /// <summary>
            /// Returns the shared area divided by the smaller rectangle's area, so a small box
            /// lying fully inside a large one gives 1. The 0.0001 floor keeps degenerate boxes from
            /// dividing by zero.
            /// </summary>
            private static float IntersectionRatio(RectangleF first, RectangleF second)
            {
                RectangleF common = RectangleF.Intersect(first, second);
                if (common.Width <= 0 || common.Height <= 0) return 0;
                float baseArea = Math.Max(0.0001f, Math.Min(first.Width * first.Height, second.Width * second.Height));
                return (common.Width * common.Height) / baseArea;
            }

            private void NotifyStateChanged()
            {
                // Warnings are rebuilt before repainting and raising events, so OnPaint and
                // handlers calling ValidateCurrentLayout see the new list.
                RevalidateLayout();
                Invalidate();
                if (StateChanged != null) StateChanged(this, EventArgs.Empty);
                if (LayoutValidationChanged != null) LayoutValidationChanged(this, EventArgs.Empty);
            }

            private void RevalidateLayout()
            {
                if (state == null) return;
                // Passes Clone's result because ValidateState writes defaults into what it
                // receives. The output size falls back to 1080×1440 when designSize has no
                // positive width.
                layoutWarnings = ValidateState(state.Clone(), designSize.Width > 0 ? designSize : new Size(1080, 1440));
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                EnsureState();
                DrawState(e.Graphics, state, ClientSize, compareOriginal);
                // The overlays below are drawn only in edit mode: the safe area, the selected
                // layer's outline, the snap guides and a red border when warnings exist.
                if (!EditModeActive) return;
                RectangleF safeBounds = ToPixels(new RectangleF(0.05f, 0.05f, 0.90f, 0.90f), ClientSize);
                using (Pen safePen = new Pen(Color.FromArgb(205, 147, 54), 1) { DashStyle = DashStyle.Dash })
                e.Graphics.DrawRectangle(safePen, safeBounds.X, safeBounds.Y, safeBounds.Width, safeBounds.Height);
                // For Background this is the whole control inset by one pixel.
                RectangleF active = GetLayerBoundsPixels(selectedLayer);
                using (Pen activePen = new Pen(AppTheme.Primary, 1.4f) { DashStyle = DashStyle.Dash })
                    e.Graphics.DrawRectangle(activePen, active.X, active.Y, active.Width, active.Height);
                if (showVerticalGuide)
                    using (Pen guidePen = new Pen(Color.FromArgb(234, 62, 148), 1f))
                        e.Graphics.DrawLine(guidePen, Width / 2f, 0, Width / 2f, Height);
                if (showHorizontalGuide)
                    using (Pen guidePen = new Pen(Color.FromArgb(234, 62, 148), 1f))
                        e.Graphics.DrawLine(guidePen, 0, Height / 2f, Width, Height / 2f);
                if (layoutWarnings.Count > 0)
                    using (Pen warningPen = new Pen(Color.FromArgb(220, 67, 67), 2f))
                        e.Graphics.DrawRectangle(warningPen, 1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
            }

            /// <summary>
            /// Paints a pink-to-white gradient even when the state is null. Layers are then drawn
            /// in this order: background, product, decoration, title, subtitle; later layers cover
            /// earlier ones. EnsureStateDefaults changes the passed state, which from OnPaint is
            /// the live one.
            /// </summary>
            private static void DrawState(Graphics graphics, EditorPageState value, Size outputSize, bool originalOnly)
            {
                if (graphics == null || outputSize.Width <= 0 || outputSize.Height <= 0) return;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (LinearGradientBrush background = new LinearGradientBrush(new Rectangle(Point.Empty, outputSize), Color.FromArgb(255, 236, 241), Color.White, 90f))
                    graphics.FillRectangle(background, new Rectangle(Point.Empty, outputSize));

                if (value == null) return;
                EnsureStateDefaults(value);
                if (value.BackgroundVisible && value.BackgroundImage != null)
                    DrawImageCover(graphics, value.BackgroundImage, new RectangleF(0, 0, outputSize.Width, outputSize.Height));
                if (originalOnly) return;
                if (value.ProductVisible && value.ProductImage != null)
                    DrawImageContain(graphics, value.ProductImage, ToPixels(value.ProductBounds, outputSize));
                if (value.DecorationVisible && value.DecorationImage != null)
                    DrawImageContain(graphics, value.DecorationImage, ToPixels(value.DecorationBounds, outputSize));
                if (value.TitleVisible)
                    DrawTextLayer(graphics, value.TitleText, value, ToPixels(value.TitleBounds, outputSize), outputSize, true);
                if (value.SubtitleVisible)
                    DrawTextLayer(graphics, value.SubtitleText, value, ToPixels(value.SubtitleBounds, outputSize), outputSize, false);
            }

            /// <summary>
            /// Shrinks the font to fit. It starts at the requested size (at least 12) and
            /// multiplies it by 0.9 each time the wrapped height exceeds 96% of the bounds, for up
            /// to 18 tries or until the size reaches 12. For example: 72, 64.8, 58.32 and so on.
            /// </summary>
            private static void DrawTextLayer(Graphics graphics, string text, EditorPageState value, RectangleF bounds, Size outputSize, bool title)
            {
                if (string.IsNullOrWhiteSpace(text) || bounds.Width <= 0 || bounds.Height <= 0) return;
                float requestedSize = value.TitleFontSize * outputSize.Width / 1080f * (title ? 1 : 0.46f);
                FontStyle style = title && value.BoldTitle ? FontStyle.Bold : FontStyle.Regular;
                float candidateSize = Math.Max(12, requestedSize);
                Font font = null;
                try
                {
                    for (int attempt = 0; attempt < 18; attempt++)
                    {
                        // Each attempt's font is disposed before the next is made; the finally
                        // block disposes the one that was kept.
                        if (font != null) font.Dispose();
                        font = CreateSafeFont(value.FontFamilyName, candidateSize, style);
                        SizeF measured = graphics.MeasureString(text, font, Math.Max(1, (int)bounds.Width));
                        if (measured.Height <= bounds.Height * 0.96f || candidateSize <= 12) break;
                        candidateSize *= 0.90f;
                    }
                    using (SolidBrush brush = new SolidBrush(value.TextColor))
                    using (StringFormat format = new StringFormat { Alignment = value.TextAlignment, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                        graphics.DrawString(text, font, brush, bounds, format);
                }
                finally
                {
                    if (font != null) font.Dispose();
                }
            }

            /// <summary>
            /// Sizes are in pixels with a floor of 6. If the Font constructor throws for the
            /// requested family, the default family is used at the same size and style.
            /// </summary>
            private static Font CreateSafeFont(string family, float size, FontStyle style)
            {
                try { return new Font(string.IsNullOrWhiteSpace(family) ? "Microsoft YaHei UI" : family, Math.Max(6f, size), style, GraphicsUnit.Pixel); }
                catch { return new Font("Microsoft YaHei UI", Math.Max(6f, size), style, GraphicsUnit.Pixel); }
            }

            /// <summary>
            /// Scales by the larger ratio so the image covers the destination, cropping equally
            /// from both sides. For a 2000×1000 image into 1080×1440, the scale is 1.44 and a
            /// 750×1000 source strip starting at x = 625 is drawn.
            /// </summary>
            private static void DrawImageCover(Graphics graphics, Image image, RectangleF destination)
            {
                if (image == null || image.Width <= 0 || image.Height <= 0) return;
                float scale = Math.Max(destination.Width / image.Width, destination.Height / image.Height);
                float sourceWidth = destination.Width / scale;
                float sourceHeight = destination.Height / scale;
                RectangleF source = new RectangleF((image.Width - sourceWidth) / 2, (image.Height - sourceHeight) / 2, sourceWidth, sourceHeight);
                graphics.DrawImage(image, destination, source, GraphicsUnit.Pixel);
            }

            /// <summary>
            /// Scales by the smaller ratio so the whole image fits, centred with empty margins. A
            /// 1000×500 image in a 400×400 box is drawn 400×200 at a y offset of 100.
            /// </summary>
            private static void DrawImageContain(Graphics graphics, Image image, RectangleF destination)
            {
                if (image == null || image.Width <= 0 || image.Height <= 0) return;
                float scale = Math.Min(destination.Width / image.Width, destination.Height / image.Height);
                float width = image.Width * scale;
                float height = image.Height * scale;
                RectangleF target = new RectangleF(destination.X + (destination.Width - width) / 2, destination.Y + (destination.Height - height) / 2, width, height);
                graphics.DrawImage(image, target, new RectangleF(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
            }

            private static RectangleF ToPixels(RectangleF normalized, Size size)
            {
                // Multiplies fractions by the size with no clamping, so out-of-range fractions
                // give pixels outside the target.
                return new RectangleF(normalized.X * size.Width, normalized.Y * size.Height, normalized.Width * size.Width, normalized.Height * size.Height);
            }

            private static RectangleF ToNormalized(RectangleF pixels, Size size)
            {
                // Divisors are floored at 1 so a zero-size control does not cause a division by
                // zero.
                return new RectangleF(pixels.X / Math.Max(1, size.Width), pixels.Y / Math.Max(1, size.Height), pixels.Width / Math.Max(1, size.Width), pixels.Height / Math.Max(1, size.Height));
            }

            private RectangleF GetLayerBoundsPixels(EditorLayerKind kind)
            {
                EnsureState();
                if (kind == EditorLayerKind.Title) return ToPixels(state.TitleBounds, ClientSize);
                if (kind == EditorLayerKind.Subtitle) return ToPixels(state.SubtitleBounds, ClientSize);
                if (kind == EditorLayerKind.Product) return ToPixels(state.ProductBounds, ClientSize);
                if (kind == EditorLayerKind.Decoration) return ToPixels(state.DecorationBounds, ClientSize);
                return new RectangleF(1, 1, Math.Max(1, Width - 2), Math.Max(1, Height - 2));
            }

            /// <summary>
            /// Background has no bounds, so that kind is ignored. Listeners are not notified here;
            /// callers do that.
            /// </summary>
            private void SetLayerBoundsNormalized(EditorLayerKind kind, RectangleF bounds)
            {
                EnsureState();
                if (kind == EditorLayerKind.Title) state.TitleBounds = bounds;
                else if (kind == EditorLayerKind.Subtitle) state.SubtitleBounds = bounds;
                else if (kind == EditorLayerKind.Product) state.ProductBounds = bounds;
                else if (kind == EditorLayerKind.Decoration) state.DecorationBounds = bounds;
            }

            private bool LayerCanDrag(EditorLayerKind kind)
            {
                return kind != EditorLayerKind.Background && IsLayerVisible(kind) && !IsLayerLocked(kind);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left || !EditModeActive) return;
                // Hit testing checks the title first, then the subtitle, then the product.
                // Decoration's default bounds cover the whole canvas, so it is tested only when
                // already selected, and even then it loses to the three layers before it.
                List<EditorLayerKind> orderedLayers = new List<EditorLayerKind> { EditorLayerKind.Title, EditorLayerKind.Subtitle, EditorLayerKind.Product };
                if (selectedLayer == EditorLayerKind.Decoration) orderedLayers.Add(EditorLayerKind.Decoration);
                EditorLayerKind[] layers = orderedLayers.ToArray();
                EditorLayerKind hit = layers.FirstOrDefault(kind => IsLayerVisible(kind) && GetLayerBoundsPixels(kind).Contains(e.Location));
                // FirstOrDefault returns the enum's default value when nothing matches, which
                // looks the same as a real hit. This second test confirms the returned kind was
                // actually under the cursor.
                bool hitAnyLayer = layers.Any(kind => kind == hit && IsLayerVisible(kind) && GetLayerBoundsPixels(kind).Contains(e.Location));
                if (!hitAnyLayer)
                {
                    SelectedLayer = EditorLayerKind.Background;
                    return;
                }
                // The layer is selected even when it is locked; only dragging is refused.
                SelectedLayer = hit;
                if (!LayerCanDrag(hit)) return;
                if (EditStarting != null) EditStarting(this, EventArgs.Empty);
                dragging = true;
                // The drag origin and starting pixel bounds are kept, so each move is computed
                // from the start rather than added up step by step.
                dragOrigin = e.Location;
                dragStartBounds = GetLayerBoundsPixels(hit);
                Cursor = Cursors.SizeAll;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (!dragging)
                {
                    // With no drag active, the cursor shows the move shape only over the selected
                    // layer when it can be dragged.
                    Cursor = LayerCanDrag(selectedLayer) && GetLayerBoundsPixels(selectedLayer).Contains(e.Location) ? Cursors.SizeAll : Cursors.Default;
                    return;
                }
                RectangleF next = dragStartBounds;
                next.X += e.X - dragOrigin.X;
                next.Y += e.Y - dragOrigin.Y;
                float centerX = next.X + next.Width / 2f;
                float centerY = next.Y + next.Height / 2f;
                // The snap distance is 1.2% of the width with a 4-pixel minimum; on a 540-wide
                // canvas that is 6.48 px.
                float threshold = Math.Max(4f, Width * 0.012f);
                showVerticalGuide = Math.Abs(centerX - Width / 2f) <= threshold;
                showHorizontalGuide = Math.Abs(centerY - Height / 2f) <= threshold;
                if (showVerticalGuide) next.X = Width / 2f - next.Width / 2f;
                if (showHorizontalGuide) next.Y = Height / 2f - next.Height / 2f;
                // After snapping, the box is kept inside the control, though it may leave the safe
                // area. A box wider than the control is pinned at 0.
                next.X = Math.Max(0, Math.Min(Width - next.Width, next.X));
                next.Y = Math.Max(0, Math.Min(Height - next.Height, next.Y));
                SetLayerBoundsNormalized(selectedLayer, ToNormalized(next, ClientSize));
                if (inlineEditing) UpdateInlineEditorLayout();
                // Each move event runs full revalidation and raises both change events.
                NotifyStateChanged();
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                // Runs on every mouse-up, whether or not a drag was in progress, and raises the
                // change events either way.
                dragging = false;
                showVerticalGuide = false;
                showHorizontalGuide = false;
                Cursor = Cursors.Default;
                NotifyStateChanged();
            }

            protected override void OnMouseDoubleClick(MouseEventArgs e)
            {
                base.OnMouseDoubleClick(e);
                // This is not tied to edit mode, because BeginInlineEdit switches edit mode on
                // itself.
                if (e.Button == MouseButtons.Left && state.TitleVisible && GetLayerBoundsPixels(EditorLayerKind.Title).Contains(e.Location)) BeginInlineEdit();
            }

            private void UpdateInlineEditorLayout()
            {
                // Places the text box over the title's pixel bounds. The font is rebuilt only when
                // its size changes by more than 0.5 px or the bold setting changes.
                if (!inlineEditing || Width <= 0 || Height <= 0) return;
                Rectangle bounds = Rectangle.Round(GetLayerBoundsPixels(EditorLayerKind.Title));
                inlineEditor.Bounds = bounds;
                // Uses the same 1080-reference scaling as rendering, but with a 10-pixel floor.
                float fontSize = Math.Max(10, state.TitleFontSize * Width / 1080f);
                if (inlineFont == null || Math.Abs(inlineFont.Size - fontSize) > 0.5f || inlineFont.Style != (state.BoldTitle ? FontStyle.Bold : FontStyle.Regular))
                {
                    Font old = inlineFont;
                    inlineFont = CreateSafeFont(state.FontFamilyName, fontSize, state.BoldTitle ? FontStyle.Bold : FontStyle.Regular);
                    inlineEditor.Font = inlineFont;
                    // The old font is disposed only after the editor has been given the new one,
                    // so the editor never holds a disposed font.
                    if (old != null) old.Dispose();
                }
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // Keeps the open editor aligned with the title when the canvas changes size.
                if (inlineEditing) UpdateInlineEditorLayout();
            }
        }
    }
}
