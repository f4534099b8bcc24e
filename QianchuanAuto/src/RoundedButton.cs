/*
 * Draws a Windows Forms button entirely by hand, rebuilding its look from the public properties on
 * every paint. The constructor sets the defaults and turns on user painting with double buffering.
 * The mouse and focus overrides only record hover and pressed state and request a repaint. OnPaint
 * clears to the nearest opaque ancestor color and fills a rounded surface. It then runs content
 * blocks in a fixed order, each narrowing a shared text rectangle before the caption is drawn, and
 * draws overlays and the outline on top. Static helpers build rounded paths and draw vector icons
 * from points placed at fractions of a box, so the icons scale with the size OnPaint gives them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QianchuanAuto
{
	/// <summary>
	/// The custom properties below are plain auto-properties that do not call Invalidate, so a
	/// change to one shows up only on the next paint. Apart from the two private flags, all state
	/// the painter reads comes from these properties and the inherited ones such as BackColor,
	/// ForeColor, Font, Padding, TextAlign and Enabled.
	/// </summary>
	internal sealed class RoundedButton : Button
	{
		/// <summary>
		/// Set on mouse enter and cleared on leave. OnPaint reads it to pick HoverBackColor, to
		/// drop the gradient, to choose the active outline color and, in monochrome mode, to choose
		/// the highlight text color.
		/// </summary>
		private bool hover;

		/// <summary>
		/// Set on mouse down and cleared on mouse up and also on mouse leave, so moving the pointer
		/// off the button while it is held does not leave it drawn pressed.
		/// </summary>
		private bool pressed;

		/// <summary>
		/// Sets every custom property before the styles are applied. Many colors start as
		/// Color.Empty, which OnPaint treats as unset: it either skips the feature, as with the
		/// gradient, or substitutes a fixed fallback color.
		/// </summary>
		public RoundedButton()
		{
			// Corner radius in pixels. CreateRoundPath doubles it to get the corner diameter and
			// caps that at the shorter side of the rectangle.
			this.Radius = 7;
			this.BorderWidth = 2f;
			this.BorderColor = AppOutlineTokens.Neutral;
			this.HoverBackColor = AppTheme.PanelSoft;
			this.DownBackColor = AppTheme.PrimaryDark;
			this.GradientEndColor = Color.Empty;
			this.DisabledBackColor = Color.Empty;
			this.DisabledGradientEndColor = Color.Empty;
			this.DisabledBorderColor = Color.Empty;
			this.DisabledForeColor = Color.Empty;
			this.DisabledIconForeColor = Color.Empty;
			// On by default, so the border is drawn last by UploadControlOutlineRenderer instead
			// of by the plain border pen. ShowBottomBorder has no effect until this is turned off.
			this.UseCompleteOutlineRenderer = true;
			this.ActiveOutlineColor = AppOutlineTokens.Active;
			this.SurfacePaintInset = 0;
			this.ShowBottomBorder = false;
			this.BottomBorderColor = Color.Empty;
			// An empty or blank IconText skips the letter-badge block, because OnPaint tests it
			// with IsNullOrWhiteSpace.
			this.IconText = string.Empty;
			// Shared by the sidebar icon and the letter badge. Each one substitutes its own
			// fallback size when this is zero or less.
			this.IconSize = 26;
			this.IconBackColor = Color.Empty;
			this.IconForeColor = Color.Empty;
			this.IconBorderColor = Color.Empty;
			this.SidebarIcon = SidebarIconKind.None;
			this.SidebarIconLeft = 13;
			this.SidebarIconTextGap = 22;
			// Multiplies the sidebar right-dot margin, the dropdown arrow sizes (only when a
			// sidebar icon is set), the forward chevron and the sidebar badge spacing.
			this.SidebarLayoutScale = 1f;
			this.CenterSidebarIconAndText = false;
			this.ShowIconUnderline = false;
			this.ShowRightDot = false;
			this.ShowLeftAccent = false;
			this.LeftAccentColor = AppTheme.Primary;
			this.ShowCheckGlyph = false;
			this.ShowRadioGlyph = false;
			this.RadioSelected = false;
			this.BadgeText = string.Empty;
			// The same fixed color OnPaint falls back to when BadgeBackColor is empty.
			this.BadgeBackColor = Color.FromArgb(237, 244, 255);
			this.BadgeForeColor = AppTheme.Primary;
			this.BatchGlyph = BatchGlyphKind.None;
			this.BatchGlyphSize = 18;
			this.BatchGlyphGap = 7;
			this.BatchGlyphRotationDegrees = 0f;
			this.CompactBatchGlyph = false;
			this.ShowDropdownGlyph = false;
			// The arrow box outline is on by default, but it is only drawn when ShowDropdownGlyph
			// is also set.
			this.ShowDropdownGlyphBorder = true;
			this.CompactDropdownGlyph = false;
			this.DropdownGlyphExpanded = false;
			this.DropdownGlyphGap = 10;
			this.DropdownGlyphScale = 1f;
			this.ShowCopyGlyph = false;
			this.ShowSurface = true;
			this.ContentGoalGlyph = ContentGoalGlyphKind.None;
			this.ContentGoalGlyphSelected = false;
			this.ContentGoalGlyphSize = 20;
			this.ContentGoalGlyphGap = 7;
			// Flat style with a zero border width keeps the base Button's own frame at nothing,
			// and turning off UseVisualStyleBackColor keeps BackColor as the color read by
			// OnPaint.
			base.FlatStyle = FlatStyle.Flat;
			base.FlatAppearance.BorderSize = 0;
			base.UseVisualStyleBackColor = false;
			// UserPaint and AllPaintingInWmPaint send all drawing, background included, through
			// OnPaint. OptimizedDoubleBuffer paints off screen so the Clear followed by layered
			// drawing does not flicker. ResizeRedraw repaints the whole control on resize, which
			// the layout needs because every position is derived from the client rectangle.
			base.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
		}

		public int Radius { get; set; }

		/// <summary>
		/// The plain border pen raises this to at least 1 pixel, but the complete outline renderer
		/// is passed the raw value.
		/// </summary>
		public float BorderWidth { get; set; }

		public Color BorderColor { get; set; }

		public Color HoverBackColor { get; set; }

		/// <summary>
		/// When empty, a pressed button falls through to the hover check, so it keeps the hover
		/// color, or the base color if HoverBackColor is also empty.
		/// </summary>
		public Color DownBackColor { get; set; }

		/// <summary>
		/// Right-hand color of a horizontal gradient that starts at the resolved surface color on
		/// the left. Empty means a solid fill.
		/// </summary>
		public Color GradientEndColor { get; set; }

		public Color DisabledBackColor { get; set; }

		public Color DisabledGradientEndColor { get; set; }

		public Color DisabledBorderColor { get; set; }

		public Color DisabledForeColor { get; set; }

		public Color DisabledIconForeColor { get; set; }

		public bool UseCompleteOutlineRenderer { get; set; }

		/// <summary>
		/// Outline color while enabled and hovered or focused, used only by the complete outline
		/// renderer. When empty, BorderColor is used in every state.
		/// </summary>
		public Color ActiveOutlineColor { get; set; }

		/// <summary>
		/// Pixels trimmed from every side before the surface and all content are laid out, so
		/// glyphs, text and badges move inward with the surface. The complete outline is still
		/// drawn on the full client size.
		/// </summary>
		public int SurfacePaintInset { get; set; }

		public bool ShowBottomBorder { get; set; }

		/// <summary>
		/// When empty, the bottom border reuses the resolved border color, which includes the
		/// disabled fallback.
		/// </summary>
		public Color BottomBorderColor { get; set; }

		public string IconText { get; set; }

		/// <summary>
		/// Side of the square sidebar icon or letter badge. It is not clamped to the button height,
		/// so a large value can draw past the top and bottom of a short button.
		/// </summary>
		public int IconSize { get; set; }

		public Color IconBackColor { get; set; }

		public Color IconForeColor { get; set; }

		/// <summary>
		/// Optional 1 pixel outline around the icon background box or the letter badge. Empty draws
		/// no outline.
		/// </summary>
		public Color IconBorderColor { get; set; }

		public SidebarIconKind SidebarIcon { get; set; }

		/// <summary>
		/// When set, this image is stretched into the sidebar icon box in place of the line icon,
		/// except in monochrome mode. Nothing in this class disposes it.
		/// </summary>
		public Image SharedBrandArtwork { get; set; }

		/// <summary>
		/// Skips the surface fill, gradient, border, left accent and complete outline. It replaces
		/// the text and sidebar icon colors with two fixed colors chosen by hover, pressed or
		/// ShowLeftAccent, and shrinks the sidebar badge font.
		/// </summary>
		public bool MonochromeNavigation { get; set; }

		/// <summary>
		/// Offset of the sidebar icon from the surface's left edge, raised to at least 4. It is
		/// ignored when CenterSidebarIconAndText is set.
		/// </summary>
		public int SidebarIconLeft { get; set; }

		public int SidebarIconTextGap { get; set; }

		/// <summary>
		/// A zero or negative scale is raised to 0.01 in most places it is read. In the sidebar
		/// right-dot margin, the rounded result is instead raised to at least 1 pixel.
		/// </summary>
		public float SidebarLayoutScale { get; set; }

		public bool CenterSidebarIconAndText { get; set; }

		/// <summary>
		/// The constructor leaves this null, which IsNullOrWhiteSpace treats the same as blank.
		/// When set, it also caps the dropdown box size (with a sidebar icon) and forces NoPadding
		/// on the caption.
		/// </summary>
		public string SidebarBadgeText { get; set; }

		/// <summary>
		/// Draws a right-pointing chevron near the right edge and trims the text rectangle so the
		/// caption stops before it.
		/// </summary>
		public bool ShowForwardChevron { get; set; }

		/// <summary>
		/// Adds NoPadding to the caption flags, so the text starts right at the text rectangle's
		/// left edge.
		/// </summary>
		public bool UseCompactTextPadding { get; set; }

		/// <summary>
		/// Read only in the sidebar icon branch, and only while the button is enabled.
		/// </summary>
		public bool ShowIconUnderline { get; set; }

		/// <summary>
		/// Draws an 8 pixel dot near the right edge while enabled. In the non-centered sidebar
		/// layout it also reserves a wider right margin for the text, whether or not the button is
		/// enabled.
		/// </summary>
		public bool ShowRightDot { get; set; }

		public bool ShowLeftAccent { get; set; }

		public Color LeftAccentColor { get; set; }

		/// <summary>
		/// The check mark is drawn across the whole surface at fixed fractions of its size, on top
		/// of any caption.
		/// </summary>
		public bool ShowCheckGlyph { get; set; }

		public bool ShowRadioGlyph { get; set; }

		/// <summary>
		/// Controls both the ring color and whether the inner dot is drawn. It has no effect unless
		/// ShowRadioGlyph is set.
		/// </summary>
		public bool RadioSelected { get; set; }

		/// <summary>
		/// Drawn as a pill after the caption, only while the button is enabled.
		/// </summary>
		public string BadgeText { get; set; }

		public Color BadgeBackColor { get; set; }

		public Color BadgeForeColor { get; set; }

		/// <summary>
		/// Any kind other than None centers the glyph and caption as a group and replaces whatever
		/// text rectangle the earlier blocks produced.
		/// </summary>
		public BatchGlyphKind BatchGlyph { get; set; }

		public int BatchGlyphSize { get; set; }

		public int BatchGlyphGap { get; set; }

		public float BatchGlyphRotationDegrees { get; set; }

		/// <summary>
		/// Makes the text rectangle exactly the measured caption width plus 3 pixels, instead of
		/// letting it run to the right edge.
		/// </summary>
		public bool CompactBatchGlyph { get; set; }

		public bool ShowDropdownGlyph { get; set; }

		public bool ShowDropdownGlyphBorder { get; set; }

		/// <summary>
		/// Moves the arrow box to just after the caption instead of the right edge. The text
		/// rectangle is then cut to end before the box.
		/// </summary>
		public bool CompactDropdownGlyph { get; set; }

		/// <summary>
		/// True draws the chevron pointing up, false pointing down.
		/// </summary>
		public bool DropdownGlyphExpanded { get; set; }

		/// <summary>
		/// Read only in compact dropdown mode, as the gap between the caption and the arrow box,
		/// raised to at least 4.
		/// </summary>
		public int DropdownGlyphGap { get; set; }

		/// <summary>
		/// Clamped to 0.75 to 1.5 before it scales the arrow box.
		/// </summary>
		public float DropdownGlyphScale { get; set; }

		public bool ShowCopyGlyph { get; set; }

		/// <summary>
		/// When false, the fill, border, bottom border and complete outline are all skipped. Only
		/// the parent color from Clear stays behind the content.
		/// </summary>
		public bool ShowSurface { get; set; }

		/// <summary>
		/// The goal glyph, sidebar icon and letter badge form one if/else chain in OnPaint. A goal
		/// glyph therefore wins over the other two, and a sidebar icon wins over IconText.
		/// </summary>
		public ContentGoalGlyphKind ContentGoalGlyph { get; set; }

		public bool ContentGoalGlyphSelected { get; set; }

		public int ContentGoalGlyphSize { get; set; }

		public int ContentGoalGlyphGap { get; set; }

		/// <summary>
		/// The mouse and focus overrides only update state and call Invalidate. All color choices
		/// are made later in OnPaint from the flags.
		/// </summary>
		protected override void OnMouseEnter(EventArgs e)
		{
			this.hover = true;
			base.Invalidate();
			base.OnMouseEnter(e);
		}

		/// <summary>
		/// Clearing pressed here means a button released outside its bounds is already drawn
		/// unpressed.
		/// </summary>
		protected override void OnMouseLeave(EventArgs e)
		{
			this.hover = false;
			this.pressed = false;
			base.Invalidate();
			base.OnMouseLeave(e);
		}

		/// <summary>
		/// MouseDown is raised for any mouse button, so a right or middle press also draws the
		/// pressed color.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs mevent)
		{
			this.pressed = true;
			base.Invalidate();
			base.OnMouseDown(mevent);
		}

		protected override void OnMouseUp(MouseEventArgs mevent)
		{
			this.pressed = false;
			base.Invalidate();
			base.OnMouseUp(mevent);
		}

		/// <summary>
		/// Focus only changes the complete outline color, so a repaint is needed whenever focus
		/// arrives or leaves.
		/// </summary>
		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			base.Invalidate();
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			base.Invalidate();
		}

		/// <summary>
		/// Rebuilds the whole picture on every paint, measuring the caption with TextRenderer
		/// several times. Nothing is cached between paints, so any property change takes effect
		/// once the control is invalidated. Each GDI+ object is created in a using block and
		/// disposed before the method returns.
		/// </summary>
		protected override void OnPaint(PaintEventArgs pevent)
		{
			Graphics graphics = pevent.Graphics;
			// Antialiasing stays on for everything drawn below, including the helper icons and the
			// outline renderer, since they share this Graphics.
			graphics.SmoothingMode = SmoothingMode.AntiAlias;
			// Resolved before anything is drawn, because it serves as both the clear color and the
			// surface color when ShowSurface or MonochromeNavigation is on.
			Color clearColor = this.ResolveParentBackColor();
			// The control paints its own corners, so the area outside the rounded shape is filled
			// with the nearest opaque ancestor color; without this the corners would show stale
			// pixels or a mismatched block.
			graphics.Clear(clearColor);
			// A negative inset is treated as zero, so the surface never grows past the client
			// bounds.
			int inset = Math.Max(0, this.SurfacePaintInset);
			// Inflate with negative amounts shrinks each side. For example, an inset of 2 on a 100
			// × 40 client gives a 96 × 36 rectangle at (2, 2), before the one-pixel trim below.
			Rectangle surface = Rectangle.Inflate(base.ClientRectangle, -inset, -inset);
			// Shrinks width and height by one so the right and bottom edges of the path land
			// inside the client area; a path built on the full rectangle would lose its last pixel
			// column and row to clipping.
			surface.Width--;
			surface.Height--;
			// With ShowSurface off the base color is the parent color, so the hover, pressed and
			// disabled colors below never apply.
			Color surfaceColor = this.ShowSurface ? this.BackColor : clearColor;
			// Priority order is disabled, then pressed, then hover. A disabled button ignores
			// mouse state even if the flags are still set.
			if (this.ShowSurface && !base.Enabled)
			{
				// An empty DisabledBackColor falls back to a fixed light color instead of
				// BackColor.
				surfaceColor = (this.DisabledBackColor.IsEmpty ? Color.FromArgb(239, 243, 249) : this.DisabledBackColor);
			}
			else if (this.ShowSurface && this.pressed && !this.DownBackColor.IsEmpty)
			{
				surfaceColor = this.DownBackColor;
			}
			else if (this.ShowSurface && this.hover && !this.HoverBackColor.IsEmpty)
			{
				surfaceColor = this.HoverBackColor;
			}
			// Monochrome navigation always paints a flat parent-colored surface, overriding every
			// state color chosen above.
			if (this.MonochromeNavigation)
			{
				surfaceColor = clearColor;
			}
			if (this.ShowSurface && !this.MonochromeNavigation)
			{
				// The gradient end is chosen per state. A disabled button with GradientEndColor
				// set but DisabledGradientEndColor empty is drawn solid.
				Color gradientEndColor = base.Enabled ? this.GradientEndColor : this.DisabledGradientEndColor;
				// The gradient is used only at rest, or whenever the button is disabled, so hover
				// and pressed show their solid color instead of being masked by the gradient.
				bool useGradient = !gradientEndColor.IsEmpty && (!base.Enabled || (!this.hover && !this.pressed));
				// A disabled button without DisabledBorderColor uses AppTheme.Line for the plain
				// border. The complete outline at the end uses BorderColor instead.
				Color borderColor = base.Enabled ? this.BorderColor : (this.DisabledBorderColor.IsEmpty ? AppTheme.Line : this.DisabledBorderColor);
				// The pen width is at least one pixel, so a zero or negative BorderWidth still
				// gives a visible stroke.
				float borderWidth = Math.Max(1f, this.BorderWidth);
				// The fill and the plain border share one path, so the stroke follows the same
				// rounded corners as the fill.
				using (GraphicsPath surfacePath = RoundedButton.CreateRoundPath(surface, this.Radius))
				{
					// The gradient rectangle equals the surface, so the start color sits at the
					// left edge and the end color at the right edge.
					using (Brush surfaceBrush = useGradient ? new LinearGradientBrush(surface, surfaceColor, gradientEndColor, LinearGradientMode.Horizontal) : new SolidBrush(surfaceColor))
					{
						using (Pen borderPen = new Pen(borderColor, borderWidth))
						{
							// An inset pen keeps the stroke inside the path, so a thick border is
							// not clipped at the control edge.
							borderPen.Alignment = PenAlignment.Inset;
							graphics.FillPath(surfaceBrush, surfacePath);
							// When the complete outline renderer is on, the border is drawn once
							// at the end of painting, over all content, instead of here.
							if (!this.UseCompleteOutlineRenderer)
							{
								graphics.DrawPath(borderPen, surfacePath);
							}
						}
					}
				}
				// The bottom border only makes sense with the plain border; the complete outline
				// renderer draws its own edge.
				if (this.ShowBottomBorder && !this.UseCompleteOutlineRenderer)
				{
					// The bottom border is drawn on top of the plain border, along the bottom edge
					// and lower corner arcs of the same surface.
					RoundedButton.DrawBottomRoundedBorder(graphics, surface, this.Radius, this.BottomBorderColor.IsEmpty ? borderColor : this.BottomBorderColor, borderWidth);
				}
			}
			// The accent is hidden on disabled buttons and in monochrome mode, where
			// ShowLeftAccent instead switches the text to the highlight color.
			if (this.ShowLeftAccent && base.Enabled && !this.MonochromeNavigation)
			{
				// The accent bar height is clamped to between 18 and 30. For example, a 40 pixel
				// tall rectangle gives 40 - 20 = 20.
				int accentHeight = Math.Max(18, Math.Min(30, surface.Height - 20));
				// These two Tag values stretch the accent to nearly full height, two pixels short
				// at top and bottom.
				if (string.Equals(Convert.ToString(base.Tag), "secondary-nav", StringComparison.Ordinal) || string.Equals(Convert.ToString(base.Tag), "home-nav", StringComparison.Ordinal))
				{
					// Convert.ToString turns a null Tag into an empty string, so an untagged
					// button uses the clamped height.
					accentHeight = Math.Max(1, surface.Height - 4);
				}
				// The bar is 4 pixels wide, 3 pixels in from the surface's left edge, and centered
				// vertically. For example, a 40 pixel surface with a 20 pixel bar starts it 10
				// pixels down.
				Rectangle accentRect = new Rectangle(surface.Left + 3, surface.Top + Math.Max(0, (surface.Height - accentHeight) / 2), 4, accentHeight);
				// A radius of 2 on a 4 pixel wide bar gives a 4 pixel corner diameter, so both
				// ends are fully rounded.
				using (GraphicsPath accentPath = RoundedButton.CreateRoundPath(accentRect, 2))
				{
					using (SolidBrush accentBrush = new SolidBrush(this.LeftAccentColor.IsEmpty ? AppTheme.Primary : this.LeftAccentColor))
					{
						graphics.FillPath(accentBrush, accentPath);
					}
				}
			}
			// This is the text and glyph color for every content block below, so the disabled gray
			// is applied once here.
			Color foreColor = base.Enabled ? this.ForeColor : (this.DisabledForeColor.IsEmpty ? Color.FromArgb(145, 154, 171) : this.DisabledForeColor);
			// The monochrome colors are applied only while enabled, so a disabled monochrome
			// button keeps the disabled gray from the line above.
			if (base.Enabled && this.MonochromeNavigation)
			{
				// In monochrome navigation the text turns to the highlight color on hover, while
				// pressed, or when the item carries the left accent.
				foreColor = ((this.hover || this.pressed || this.ShowLeftAccent) ? Color.FromArgb(0, 82, 254) : Color.FromArgb(32, 36, 43));
			}
			// The text rectangle starts as the padded surface, and each content block below
			// narrows or moves it in turn. The order of those blocks matters, because later blocks
			// read the rectangle left by earlier ones.
			Rectangle textRect = new Rectangle(surface.Left + base.Padding.Left, surface.Top + base.Padding.Top, Math.Max(0, surface.Width - base.Padding.Horizontal), Math.Max(0, surface.Height - base.Padding.Vertical));
			// The starting text rectangle is replaced entirely by whichever branch of this chain
			// runs. Padding.Left is then no longer applied, since each branch places the text
			// right after its own icon.
			if (this.ContentGoalGlyph != ContentGoalGlyphKind.None)
			{
				// The glyph size is kept between 16 and the rectangle height minus 12, but never
				// below 16 even on short buttons. For example, with a size of 20 and a height of
				// 30, the result is min(20, 18) = 18.
				int goalGlyphSize = Math.Max(16, Math.Min(this.ContentGoalGlyphSize, Math.Max(16, surface.Height - 12)));
				// The gap between the glyph and the caption is at least 4 pixels.
				int goalGlyphGap = Math.Max(4, this.ContentGoalGlyphGap);
				// Measuring with an unbounded size and NoPadding gives the caption's natural
				// single-line width. That width is used for centering the group.
				Size goalTextSize = TextRenderer.MeasureText(this.Text ?? string.Empty, this.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
				// For example, an 18 pixel glyph, a gap of 7 and a 60 pixel caption give a group
				// width of 85. On a 120 pixel surface that is offset (120 − 85) / 2 = 17 pixels
				// from the left.
				int goalGroupWidth = goalGlyphSize + goalGlyphGap + goalTextSize.Width;
				// The glyph and text are centered as one group. The left offset is at least 4, so
				// a text wider than the button starts at the left edge instead of a negative
				// position.
				int goalGlyphLeft = surface.Left + Math.Max(4, (surface.Width - goalGroupWidth) / 2);
				Rectangle goalGlyphRect = new Rectangle(goalGlyphLeft, surface.Top + Math.Max(0, (surface.Height - goalGlyphSize) / 2), goalGlyphSize, goalGlyphSize);
				// The goal glyph uses the resolved text color, so it turns gray with the caption
				// when the button is disabled.
				RoundedButton.DrawContentGoalGlyph(graphics, goalGlyphRect, this.ContentGoalGlyph, this.ContentGoalGlyphSelected, foreColor);
				// The text rectangle is only as wide as the measured text plus two pixels, and the
				// caller's text alignment works inside that narrow box.
				textRect = new Rectangle(goalGlyphRect.Right + goalGlyphGap, surface.Top + base.Padding.Top, Math.Min(goalTextSize.Width + 2, Math.Max(0, surface.Right - goalGlyphRect.Right - goalGlyphGap - 4)), Math.Max(0, surface.Height - base.Padding.Vertical));
			}
			else if (this.SidebarIcon != SidebarIconKind.None)
			{
				// A zero or negative IconSize falls back to 28 here, while the IconText badge
				// further down falls back to 26.
				int sidebarIconSize = (this.IconSize <= 0) ? 28 : this.IconSize;
				// Gap and left offset are each raised to at least 4 pixels, so zero or negative
				// settings cannot let the icon touch the edge or overlap the caption.
				int sidebarIconGap = Math.Max(4, this.SidebarIconTextGap);
				int sidebarIconLeft = surface.Left + Math.Max(4, this.SidebarIconLeft);
				Size sidebarTextSize = Size.Empty;
				if (this.CenterSidebarIconAndText)
				{
					// The caption is measured only when centering, because the non-centered layout
					// lets the text run to the right edge instead.
					sidebarTextSize = TextRenderer.MeasureText(this.Text ?? string.Empty, this.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
					int sidebarGroupWidth = sidebarIconSize + sidebarIconGap + sidebarTextSize.Width;
					// Centering replaces SidebarIconLeft, which is ignored in this mode.
					sidebarIconLeft = surface.Left + Math.Max(4, (surface.Width - sidebarGroupWidth) / 2);
				}
				// The icon is centered vertically, and its top offset is clamped at zero when the
				// icon is taller than the surface.
				Rectangle sidebarIconRect = new Rectangle(sidebarIconLeft, surface.Top + Math.Max(0, (surface.Height - sidebarIconSize) / 2), sidebarIconSize, sidebarIconSize);
				// The icon uses IconForeColor (falling back to AppTheme.Primary) when enabled, and
				// DisabledIconForeColor (falling back to a fixed gray) when disabled. It is
				// independent of the caption color.
				Color sidebarIconColor = base.Enabled ? (this.IconForeColor.IsEmpty ? AppTheme.Primary : this.IconForeColor) : (this.DisabledIconForeColor.IsEmpty ? Color.FromArgb(145, 154, 171) : this.DisabledIconForeColor);
				if (!this.IconBackColor.IsEmpty)
				{
					// The background box radius is a quarter of the icon size, at least 4. For
					// example, a 28 pixel icon gets a radius of 7.
					using (GraphicsPath iconBackPath = RoundedButton.CreateRoundPath(sidebarIconRect, Math.Max(4, sidebarIconSize / 4)))
					{
						using (SolidBrush iconBackBrush = new SolidBrush(this.IconBackColor))
						{
							graphics.FillPath(iconBackBrush, iconBackPath);
							if (!this.IconBorderColor.IsEmpty)
							{
								using (Pen iconBorderPen = new Pen(this.IconBorderColor, 1f))
								{
									graphics.DrawPath(iconBorderPen, iconBackPath);
								}
							}
						}
					}
				}
				// The icon color switch happens after the icon background has been painted, so the
				// background box keeps its own colors in monochrome mode.
				if (this.MonochromeNavigation)
				{
					sidebarIconColor = foreColor;
				}
				// When brand artwork is set it replaces the line icon, except in monochrome mode,
				// where the tinted line icon is always drawn.
				if (this.SharedBrandArtwork != null && !this.MonochromeNavigation)
				{
					// DrawImage with a rectangle stretches the artwork to the square icon box,
					// whatever its own aspect ratio.
					graphics.DrawImage(this.SharedBrandArtwork, sidebarIconRect);
				}
				else
				{
					// The line icon is drawn after the background box, so its strokes sit on top
					// of it.
					RoundedButton.DrawSidebarLineIcon(graphics, sidebarIconRect, this.SidebarIcon, sidebarIconColor);
				}
				if (this.ShowIconUnderline && base.Enabled)
				{
					using (Pen underlinePen = new Pen(sidebarIconColor, 3f))
					{
						underlinePen.StartCap = LineCap.Round;
						underlinePen.EndCap = LineCap.Round;
						// The underline sits at the bottom of the button, not under the icon box,
						// and runs five pixels past the icon on each side.
						graphics.DrawLine(underlinePen, sidebarIconRect.Left - 5, surface.Bottom - 3, sidebarIconRect.Right + 5, surface.Bottom - 3);
					}
				}
				if (this.CenterSidebarIconAndText)
				{
					textRect = new Rectangle(sidebarIconRect.Right + sidebarIconGap, surface.Top + base.Padding.Top, Math.Min(sidebarTextSize.Width + 2, Math.Max(0, surface.Right - sidebarIconRect.Right - sidebarIconGap - 4)), Math.Max(0, surface.Height - base.Padding.Vertical));
				}
				else
				{
					// Extra right margin is reserved for the right dot: 20 pixels with the dot and
					// 6 without, both multiplied by the layout scale. For example, a scale of 1.5
					// with the dot gives 30.
					int rightDotMargin = Math.Max(1, (int)Math.Round((double)((float)(this.ShowRightDot ? 20 : 6) * this.SidebarLayoutScale)));
					// The text fills the rest of the row after the icon and gap, minus the
					// right-dot margin, and never goes below zero width.
					textRect = new Rectangle(sidebarIconRect.Right + sidebarIconGap, surface.Top + base.Padding.Top, Math.Max(0, surface.Right - sidebarIconRect.Right - sidebarIconGap - rightDotMargin), Math.Max(0, surface.Height - base.Padding.Vertical));
				}
			}
			else if (!string.IsNullOrWhiteSpace(this.IconText))
			{
				// The letter badge is always 12 pixels from the surface's left edge and centered
				// vertically. It ignores SidebarIconLeft and Padding.
				int iconTextSize = (this.IconSize <= 0) ? 26 : this.IconSize;
				Rectangle iconTextRect = new Rectangle(surface.Left + 12, surface.Top + Math.Max(0, (surface.Height - iconTextSize) / 2), iconTextSize, iconTextSize);
				// Empty icon colors fall back to the same light background and primary text used
				// for BadgeText.
				Color iconTextBackColor = this.IconBackColor.IsEmpty ? Color.FromArgb(237, 244, 255) : this.IconBackColor;
				Color iconTextForeColor = this.IconForeColor.IsEmpty ? AppTheme.Primary : this.IconForeColor;
				// A disabled button replaces both badge colors with fixed grays, overriding any
				// configured IconBackColor and IconForeColor.
				if (!base.Enabled)
				{
					iconTextBackColor = Color.FromArgb(232, 236, 244);
					iconTextForeColor = Color.FromArgb(145, 154, 171);
				}
				// Labels with more than one character use a smaller font so they fit the box. For
				// example, a 26 pixel box gives 26 × 0.36 = 9.36, raised to the 9.8 minimum, for
				// one character, and 26 × 0.3 = 7.8 for two.
				float iconTextFontSize = (this.IconText.Length > 1) ? Math.Max(7.8f, (float)iconTextSize * 0.3f) : Math.Max(9.8f, (float)iconTextSize * 0.36f);
				// The fixed radius of 7 is capped by CreateRoundPath at the badge size, so a 14
				// pixel or smaller badge becomes a circle.
				using (GraphicsPath iconTextPath = RoundedButton.CreateRoundPath(iconTextRect, 7))
				{
					using (SolidBrush iconTextBrush = new SolidBrush(iconTextBackColor))
					{
						// A new font is created on each paint at the computed size and disposed
						// when this block ends.
						using (Font iconTextFont = AppTheme.Font(iconTextFontSize, FontStyle.Bold))
						{
							graphics.FillPath(iconTextBrush, iconTextPath);
							if (!this.IconBorderColor.IsEmpty)
							{
								using (Pen iconTextBorderPen = new Pen(this.IconBorderColor))
								{
									graphics.DrawPath(iconTextBorderPen, iconTextPath);
								}
							}
							// The letters are centered in the badge box and drawn after the fill
							// and outline, so they sit on top.
							TextRenderer.DrawText(graphics, this.IconText, iconTextFont, iconTextRect, iconTextForeColor, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
						}
					}
				}
				// The text starts 12 pixels after the badge, and 20 is taken off the width,
				// leaving 8 pixels on the right.
				textRect = new Rectangle(iconTextRect.Right + 12, surface.Top + base.Padding.Top, Math.Max(0, surface.Right - iconTextRect.Right - 20), Math.Max(0, surface.Height - base.Padding.Vertical));
			}
			// The radio circle is placed at the left of the current text rectangle, so it follows
			// any icon placed before it.
			if (this.ShowRadioGlyph)
			{
				// The ring size is the surface height minus 16, kept between 13 and 17. For
				// example, a 30 pixel tall surface gives 14.
				int radioSize = Math.Max(13, Math.Min(17, surface.Height - 16));
				// The ring takes the current text rectangle's left edge, so with a sidebar icon it
				// sits after the icon and its gap.
				Rectangle radioRect = new Rectangle(textRect.Left, surface.Top + Math.Max(0, (surface.Height - radioSize) / 2), radioSize, radioSize);
				// A selected radio on a disabled button keeps its dot but drops the ring to the
				// unselected gray.
				Color radioColor = (this.RadioSelected && base.Enabled) ? AppTheme.Primary : Color.FromArgb(157, 169, 190);
				using (Pen radioPen = new Pen(radioColor, 1.25f))
				{
					graphics.DrawEllipse(radioPen, radioRect);
				}
				if (this.RadioSelected)
				{
					// The inner dot is inset by at least 3 pixels. For example, a 17 pixel ring
					// gives an inset of 4 and a dot of 9.
					int radioDotInset = Math.Max(3, radioSize / 4);
					Rectangle radioDotRect = Rectangle.Inflate(radioRect, -radioDotInset, -radioDotInset);
					using (SolidBrush radioDotBrush = new SolidBrush(base.Enabled ? AppTheme.Primary : Color.FromArgb(145, 154, 171)))
					{
						graphics.FillEllipse(radioDotBrush, radioDotRect);
					}
				}
				// The caption then starts 9 pixels after the ring, and the text rectangle keeps
				// its previous right edge.
				int radioTextGap = 9;
				textRect = new Rectangle(radioRect.Right + radioTextGap, textRect.Top, Math.Max(0, textRect.Right - radioRect.Right - radioTextGap), textRect.Height);
			}
			// The batch glyph lays out the text from the full surface, discarding any text
			// rectangle set by icon blocks above it.
			if (this.BatchGlyph != BatchGlyphKind.None)
			{
				// The same clamp as the goal glyph, with a floor of 14: a size of 18 on a 24 pixel
				// button gives min(18, 12) = 12, raised to 14.
				int batchGlyphSize = Math.Max(14, Math.Min(this.BatchGlyphSize, Math.Max(14, surface.Height - 12)));
				// The caption is measured again here, because this block centers the glyph and
				// caption as one group across the whole surface.
				Size batchTextSize = TextRenderer.MeasureText(this.Text ?? string.Empty, this.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
				// A zero or negative gap falls back to 7 rather than being raised to a minimum.
				int batchGlyphGap = (this.BatchGlyphGap <= 0) ? 7 : this.BatchGlyphGap;
				int batchGroupWidth = batchGlyphSize + batchGlyphGap + batchTextSize.Width;
				// The left offset of the group is at least 4, so a caption wider than the button
				// still starts near the left edge.
				int batchGlyphLeft = surface.Left + Math.Max(4, (surface.Width - batchGroupWidth) / 2);
				// Unlike the other icon blocks, this vertical offset is not clamped at zero. A
				// glyph taller than the surface therefore starts above its top.
				Rectangle batchGlyphRect = new Rectangle(batchGlyphLeft, surface.Top + (surface.Height - batchGlyphSize) / 2, batchGlyphSize, batchGlyphSize);
				// Rotation below 0.01 degrees is skipped, so the usual case avoids touching the
				// graphics transform.
				if (Math.Abs(this.BatchGlyphRotationDegrees) > 0.01f)
				{
					// The rotation is made around the glyph center by translating, rotating and
					// translating back. The saved state is restored in finally, so an exception
					// while drawing cannot leave later drawing rotated.
					GraphicsState gstate = graphics.Save();
					try
					{
						graphics.TranslateTransform((float)batchGlyphRect.Left + (float)batchGlyphRect.Width / 2f, (float)batchGlyphRect.Top + (float)batchGlyphRect.Height / 2f);
						graphics.RotateTransform(this.BatchGlyphRotationDegrees);
						graphics.TranslateTransform(-((float)batchGlyphRect.Left + (float)batchGlyphRect.Width / 2f), -((float)batchGlyphRect.Top + (float)batchGlyphRect.Height / 2f));
						// The glyph is drawn with the resolved text color, so it matches the
						// caption in every state.
						RoundedButton.DrawBatchToolbarGlyph(graphics, batchGlyphRect, this.BatchGlyph, foreColor);
					}
					finally
					{
						graphics.Restore(gstate);
					}
				}
				else
				{
					RoundedButton.DrawBatchToolbarGlyph(graphics, batchGlyphRect, this.BatchGlyph, foreColor);
				}
				// Non-compact mode keeps at least the measured text width, even when that runs
				// past the right edge, so the text is cut off by the control rather than squeezed.
				textRect = new Rectangle(batchGlyphRect.Right + batchGlyphGap, surface.Top, this.CompactBatchGlyph ? (batchTextSize.Width + 3) : Math.Max(batchTextSize.Width + 3, surface.Right - batchGlyphRect.Right - batchGlyphGap), surface.Height);
			}
			if (this.ShowDropdownGlyph)
			{
				// The sidebar layout scale affects dropdown sizing only when a sidebar icon is
				// shown. The 0.01 floor prevents zero or negative scales.
				float dropdownScale = (this.SidebarIcon == SidebarIconKind.None) ? 1f : Math.Max(0.01f, this.SidebarLayoutScale);
				// The glyph scale is clamped so a bad value cannot shrink the arrow box below 75%
				// or grow it past 150% before the pixel bounds apply.
				float dropdownGlyphScale = Math.Max(0.75f, Math.Min(1.5f, this.DropdownGlyphScale));
				// The arrow box is 46% of the height, adjusted by the glyph scale clamped to
				// 0.75–1.5, then bounded to 14–32 scaled pixels. For example, a 36 pixel height at
				// scale 1 gives round(16.56) = 17.
				int dropdownBoxSize = Math.Max(Math.Max(1, (int)Math.Round((double)(14f * dropdownScale))), Math.Min(Math.Max(1, (int)Math.Round((double)(32f * dropdownScale))), (int)Math.Round((double)((float)surface.Height * 0.46f * dropdownGlyphScale))));
				if (this.SidebarIcon != SidebarIconKind.None && !string.IsNullOrWhiteSpace(this.SidebarBadgeText))
				{
					// A sidebar badge shares the row, so the box is limited to 18 scaled pixels,
					// and never below 10.
					dropdownBoxSize = Math.Min(dropdownBoxSize, Math.Max(10, (int)Math.Round((double)(18f * dropdownScale))));
				}
				// The box's right edge sits 5 scaled pixels inside the surface's right edge. For
				// example, a 17 pixel box at scale 1 starts 22 pixels from the right.
				int dropdownBoxLeft = surface.Right - dropdownBoxSize - Math.Max(1, (int)Math.Round((double)(5f * dropdownScale)));
				if (this.CompactDropdownGlyph)
				{
					// Compact mode measures the caption from the current text rectangle's left
					// edge, so it assumes the caption is drawn starting there.
					Size dropdownTextSize = TextRenderer.MeasureText(this.Text ?? string.Empty, this.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
					// Compact mode puts the arrow just after the measured text, but never further
					// right than the normal right-edge spot.
					dropdownBoxLeft = Math.Min(dropdownBoxLeft, textRect.Left + dropdownTextSize.Width + Math.Max(4, this.DropdownGlyphGap));
				}
				// The box is centered vertically, with its top offset clamped at zero.
				Rectangle dropdownBoxRect = new Rectangle(dropdownBoxLeft, surface.Top + Math.Max(0, (surface.Height - dropdownBoxSize) / 2), dropdownBoxSize, dropdownBoxSize);
				// The box radius is a quarter of its size, at least 3. For example, a 17 pixel box
				// gets a radius of 4.
				using (GraphicsPath dropdownBoxPath = RoundedButton.CreateRoundPath(dropdownBoxRect, Math.Max(3, dropdownBoxSize / 4)))
				{
					// The box outline uses a fixed color that does not change with state. The
					// chevron uses the resolved text color.
					using (Pen dropdownBorderPen = new Pen(Color.FromArgb(193, 207, 226), 1f))
					{
						// The chevron stroke is 6.5% of the box size, at least 1 pixel. For
						// example, a 17 pixel box gives 1.105.
						using (Pen chevronPen = new Pen(foreColor, Math.Max(1f, (float)dropdownBoxSize * 0.065f)))
						{
							chevronPen.StartCap = LineCap.Round;
							chevronPen.EndCap = LineCap.Round;
							if (this.ShowDropdownGlyphBorder)
							{
								graphics.DrawPath(dropdownBorderPen, dropdownBoxPath);
							}
							float chevronCenterX = (float)dropdownBoxRect.Left + (float)dropdownBoxRect.Width / 2f;
							// The half-pixel drop offsets the antialiased chevron toward the
							// center of the pixels.
							float chevronCenterY = (float)dropdownBoxRect.Top + (float)dropdownBoxRect.Height / 2f + 0.5f;
							// Each chevron arm spans 18% of the box width horizontally and 45% of
							// that vertically. For example, a 17 pixel box gives arms about 3.06
							// wide and 1.38 tall on each side of center.
							float chevronHalfWidth = (float)dropdownBoxRect.Width * 0.18f;
							if (this.DropdownGlyphExpanded)
							{
								// When expanded, the middle point sits above the two ends, so the
								// chevron points up.
								graphics.DrawLine(chevronPen, chevronCenterX - chevronHalfWidth, chevronCenterY + chevronHalfWidth * 0.45f, chevronCenterX, chevronCenterY - chevronHalfWidth * 0.45f);
								graphics.DrawLine(chevronPen, chevronCenterX, chevronCenterY - chevronHalfWidth * 0.45f, chevronCenterX + chevronHalfWidth, chevronCenterY + chevronHalfWidth * 0.45f);
							}
							else
							{
								// When collapsed, the middle point sits below the two ends, so the
								// chevron points down.
								graphics.DrawLine(chevronPen, chevronCenterX - chevronHalfWidth, chevronCenterY - chevronHalfWidth * 0.45f, chevronCenterX, chevronCenterY + chevronHalfWidth * 0.45f);
								graphics.DrawLine(chevronPen, chevronCenterX, chevronCenterY + chevronHalfWidth * 0.45f, chevronCenterX + chevronHalfWidth, chevronCenterY - chevronHalfWidth * 0.45f);
							}
						}
					}
				}
				// The text width is cut so it ends 7 scaled pixels before the arrow box, and
				// ellipsis truncation then avoids overlapping the arrow.
				textRect = new Rectangle(textRect.Left, textRect.Top, Math.Max(0, dropdownBoxRect.Left - textRect.Left - Math.Max(1, (int)Math.Round((double)(7f * dropdownScale)))), textRect.Height);
			}
			if (this.ShowForwardChevron)
			{
				// The forward chevron scales with SidebarLayoutScale whether or not a sidebar icon
				// is shown.
				float forwardScale = Math.Max(0.01f, this.SidebarLayoutScale);
				// The chevron's center is 21 scaled pixels left of the surface's right edge, and
				// its vertical center is the surface's middle.
				float forwardCenterX = (float)surface.Right - 21f * forwardScale;
				float forwardCenterY = (float)surface.Top + (float)surface.Height / 2f;
				// Each arm is 5 scaled pixels tall, and the three points form a ">" that is half
				// an arm wide on each side of the center.
				float forwardArmLength = 5f * forwardScale;
				using (Pen forwardChevronPen = new Pen(foreColor, Math.Max(1f, 2f * forwardScale)))
				{
					forwardChevronPen.StartCap = LineCap.Round;
					forwardChevronPen.EndCap = LineCap.Round;
					graphics.DrawLines(forwardChevronPen, new PointF[]
					{
						new PointF(forwardCenterX - forwardArmLength / 2f, forwardCenterY - forwardArmLength),
						new PointF(forwardCenterX + forwardArmLength / 2f, forwardCenterY),
						new PointF(forwardCenterX - forwardArmLength / 2f, forwardCenterY + forwardArmLength)
					});
				}
				// The text stops 14 scaled pixels before the chevron center. The cast truncates,
				// and a negative result is clamped to zero.
				textRect.Width = Math.Max(0, (int)(forwardCenterX - 14f * forwardScale) - textRect.Left);
			}
			if (!string.IsNullOrWhiteSpace(this.SidebarBadgeText) && !string.IsNullOrWhiteSpace(this.Text))
			{
				float sidebarBadgeScale = Math.Max(0.01f, this.SidebarLayoutScale);
				// The badge font is derived from the button font, at 48% in monochrome mode and
				// 62% otherwise. It is a new Font, so the using statement disposes it.
				using (Font sidebarBadgeFont = new Font(this.Font.FontFamily, this.Font.Size * (this.MonochromeNavigation ? 0.48f : 0.62f), FontStyle.Bold, this.Font.Unit))
				{
					TextFormatFlags textFormatFlags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
					// These measurements pass the Graphics, so the sizes match this device context
					// exactly. Size.Empty imposes no width limit.
					Size sidebarBadgeTextSize = TextRenderer.MeasureText(graphics, this.SidebarBadgeText, sidebarBadgeFont, Size.Empty, textFormatFlags);
					Size textSize = TextRenderer.MeasureText(graphics, this.Text, this.Font, Size.Empty, textFormatFlags);
					// The gap after the caption, the horizontal padding and the vertical padding
					// scale with the layout, each with a minimum. The badge height is capped at
					// two pixels less than the surface height.
					int sidebarBadgeGap = Math.Max(2, (int)Math.Round((double)(4f * sidebarBadgeScale)));
					int sidebarBadgeWidth = sidebarBadgeTextSize.Width + Math.Max(4, (int)Math.Round((double)(6f * sidebarBadgeScale)));
					int sidebarBadgeHeight = Math.Min(surface.Height - 2, sidebarBadgeTextSize.Height + Math.Max(2, (int)Math.Round((double)(4f * sidebarBadgeScale))));
					// The badge starts right after the caption's natural width, measured from the
					// current text rectangle's left edge.
					int sidebarBadgeLeft = textRect.Left + textSize.Width + sidebarBadgeGap;
					Rectangle sidebarBadgeRect = new Rectangle(sidebarBadgeLeft, surface.Top + (surface.Height - sidebarBadgeHeight) / 2, sidebarBadgeWidth, sidebarBadgeHeight);
					if (this.MonochromeNavigation)
					{
						// In monochrome mode the badge is lifted to sit 3 scaled pixels below the
						// surface top instead of being centered.
						sidebarBadgeRect.Y = surface.Top + Math.Max(1, (int)Math.Round((double)(3f * sidebarBadgeScale)));
					}
					// The badge is drawn only if it fits inside the text rectangle. Then the text
					// rectangle shrinks to the exact text width so the badge sits right after the
					// text.
					if (sidebarBadgeRect.Right <= textRect.Right)
					{
						// Shrinking the text rectangle to the caption width means the caption
						// fills that box whatever TextAlign is, so the badge lands right after it.
						textRect.Width = textSize.Width;
						// A radius of half the badge height makes the badge a pill.
						using (GraphicsPath sidebarBadgePath = RoundedButton.CreateRoundPath(sidebarBadgeRect, Math.Max(2, sidebarBadgeHeight / 2)))
						{
							// The badge fill, outline and text use fixed colors that do not change
							// with the button's state or theme properties.
							using (SolidBrush sidebarBadgeBrush = new SolidBrush(Color.FromArgb(255, 247, 230)))
							{
								using (Pen sidebarBadgePen = new Pen(Color.FromArgb(255, 213, 145), Math.Max(1f, sidebarBadgeScale)))
								{
									graphics.FillPath(sidebarBadgeBrush, sidebarBadgePath);
									graphics.DrawPath(sidebarBadgePen, sidebarBadgePath);
									TextRenderer.DrawText(graphics, this.SidebarBadgeText, sidebarBadgeFont, sidebarBadgeRect, Color.FromArgb(212, 136, 6), textFormatFlags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
								}
							}
						}
					}
				}
			}
			// The caption flags come from TextAlign, and NoPadding may be added below. The caption
			// is drawn into whatever rectangle the content blocks above left behind.
			TextFormatFlags tflags = RoundedButton.TextFlagsFromAlign(this.TextAlign);
			// NoPadding keeps the drawn text aligned with the widths measured with NoPadding
			// above; without it the badge could overlap the text.
			if (this.UseCompactTextPadding || !string.IsNullOrWhiteSpace(this.SidebarBadgeText))
			{
				tflags |= TextFormatFlags.NoPadding;
			}
			// The caption is drawn after all the left-side glyphs and before the overlays below,
			// so badges, the dot, the check and the outline can sit on top of it.
			TextRenderer.DrawText(graphics, this.Text, this.Font, textRect, foreColor, tflags);
			if (this.ShowCopyGlyph)
			{
				// The copy icon is 8–11 pixels, centered in the whole button, not in the text
				// rectangle, so it is meant for buttons without text.
				int copyGlyphSize = Math.Max(8, Math.Min(11, Math.Min(surface.Width - 9, surface.Height - 8)));
				int copyGlyphX = surface.Left + Math.Max(4, (surface.Width - copyGlyphSize) / 2);
				int copyGlyphY = surface.Top + Math.Max(4, (surface.Height - copyGlyphSize) / 2);
				// The back square is shifted 2 pixels up and left, and the front one 1 pixel down
				// and right, so the two outlines are offset by 3 pixels.
				Rectangle copyBackRect = new Rectangle(copyGlyphX - 2, copyGlyphY - 2, copyGlyphSize, copyGlyphSize);
				Rectangle copyFrontRect = new Rectangle(copyGlyphX + 1, copyGlyphY + 1, copyGlyphSize, copyGlyphSize);
				using (Pen copyPen = new Pen(foreColor, 1.35f))
				{
					// The front square is filled with the surface color so it hides the outline of
					// the square behind it.
					using (SolidBrush copyFillBrush = new SolidBrush(surfaceColor))
					{
						using (GraphicsPath copyBackPath = RoundedButton.CreateRoundPath(copyBackRect, 2))
						{
							using (GraphicsPath copyFrontPath = RoundedButton.CreateRoundPath(copyFrontRect, 2))
							{
								// Order matters: back outline, then the front fill that covers the
								// overlap, then the front outline on top.
								graphics.DrawPath(copyPen, copyBackPath);
								graphics.FillPath(copyFillBrush, copyFrontPath);
								graphics.DrawPath(copyPen, copyFrontPath);
							}
						}
					}
				}
			}
			if (!string.IsNullOrWhiteSpace(this.BadgeText) && base.Enabled)
			{
				// The caption's natural width decides where the badge would sit if it just
				// followed the text.
				Size labelSize = TextRenderer.MeasureText(this.Text ?? string.Empty, this.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
				// The badge font is 1.4 points smaller than the button font, at least 7.2. For
				// example, a 9 point font gives 7.6. The same size is created again below for
				// drawing.
				using (Font badgeMeasureFont = AppTheme.Font(Math.Max(7.2f, this.Font.Size - 1.4f), FontStyle.Regular))
				{
					Size badgeSize = TextRenderer.MeasureText(this.BadgeText, badgeMeasureFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
					// The badge is 14 pixels wider than its text, which gives 7 pixels of
					// horizontal padding on each side.
					int badgeWidth = badgeSize.Width + 14;
					// The height is the text height plus 6, at least 22 and at most the surface
					// height minus 8, but never below 22. For example, 15 pixel text on a 40 pixel
					// surface gives min(22, 32) = 22.
					int badgeHeight = Math.Min(Math.Max(22, badgeSize.Height + 6), Math.Max(22, surface.Height - 8));
					// The badge follows the text by 12 pixels, but it is pulled left to stay 10
					// pixels inside the right edge, and never before the text start.
					int badgeLeft = Math.Min(surface.Right - badgeWidth - 10, textRect.Left + labelSize.Width + 12);
					Rectangle badgeRect = new Rectangle(Math.Max(textRect.Left, badgeLeft), surface.Top + (surface.Height - badgeHeight) / 2, badgeWidth, badgeHeight);
					// The badge uses a fixed corner radius of 5 and a fixed outline color. Its
					// fill and text come from BadgeBackColor and BadgeForeColor, with fallbacks.
					using (GraphicsPath badgePath = RoundedButton.CreateRoundPath(badgeRect, 5))
					{
						using (SolidBrush badgeBrush = new SolidBrush(this.BadgeBackColor.IsEmpty ? Color.FromArgb(237, 244, 255) : this.BadgeBackColor))
						{
							using (Pen badgePen = new Pen(Color.FromArgb(153, 188, 250)))
							{
								using (Font badgeFont = AppTheme.Font(Math.Max(7.2f, this.Font.Size - 1.4f), FontStyle.Regular))
								{
									graphics.FillPath(badgeBrush, badgePath);
									graphics.DrawPath(badgePen, badgePath);
									TextRenderer.DrawText(graphics, this.BadgeText, badgeFont, badgeRect, this.BadgeForeColor.IsEmpty ? AppTheme.Primary : this.BadgeForeColor, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
								}
							}
						}
					}
				}
			}
			if (this.ShowRightDot && base.Enabled)
			{
				using (SolidBrush rightDotBrush = new SolidBrush(this.IconForeColor.IsEmpty ? AppTheme.Primary : this.IconForeColor))
				{
					// The dot is 8 × 8 pixels, its right edge 8 pixels inside the surface's right
					// edge, and centered vertically on the surface.
					graphics.FillEllipse(rightDotBrush, surface.Right - 16, surface.Top + surface.Height / 2 - 4, 8, 8);
				}
			}
			if (this.ShowCheckGlyph)
			{
				// The check uses ForeColor while enabled and a fixed gray while disabled, without
				// reading DisabledForeColor.
				Color checkColor = base.Enabled ? this.ForeColor : Color.FromArgb(145, 154, 171);
				// The check stroke scales with the smaller side, at least 3 pixels. For example, a
				// 40 × 40 button gives 3.8.
				float width = Math.Max(3f, Math.Min((float)surface.Width, (float)surface.Height) * 0.095f);
				using (Pen checkPen = new Pen(checkColor, width))
				{
					checkPen.StartCap = LineCap.Round;
					checkPen.EndCap = LineCap.Round;
					checkPen.LineJoin = LineJoin.Round;
					// The three points are at fixed fractions of the surface: (25%, 53%), then
					// down to (43%, 70%), then up to (76%, 34%).
					graphics.DrawLines(checkPen, new PointF[]
					{
						new PointF((float)surface.Left + (float)surface.Width * 0.25f, (float)surface.Top + (float)surface.Height * 0.53f),
						new PointF((float)surface.Left + (float)surface.Width * 0.43f, (float)surface.Top + (float)surface.Height * 0.7f),
						new PointF((float)surface.Left + (float)surface.Width * 0.76f, (float)surface.Top + (float)surface.Height * 0.34f)
					});
				}
			}
			// Drawn last so the outline sits above every glyph and badge. The active color applies
			// on hover or focus, which is why focus changes trigger a repaint.
			if (this.ShowSurface && this.UseCompleteOutlineRenderer && !this.MonochromeNavigation)
			{
				// While disabled, the outline uses DisabledBorderColor, or BorderColor when that
				// is empty. This differs from the plain border's AppTheme.Line fallback.
				Color outlineColor = base.Enabled ? (((this.hover || base.Focused) && !this.ActiveOutlineColor.IsEmpty) ? this.ActiveOutlineColor : this.BorderColor) : (this.DisabledBorderColor.IsEmpty ? this.BorderColor : this.DisabledBorderColor);
				// The outline is given the full client size, not the inset surface, along with the
				// raw BorderWidth and Radius.
				UploadControlOutlineRenderer.DrawCompleteOutline(graphics, base.ClientSize, outlineColor, this.BorderWidth, this.Radius);
			}
		}

		/// <summary>
		/// Returns the first fully opaque ancestor color, skipping transparent or translucent
		/// parents, and falls back to the theme background when there is none.
		/// </summary>
		private Color ResolveParentBackColor()
		{
			// The walk stops at the first parent whose alpha is exactly 255. A control with no
			// parent at all gets AppTheme.Bg.
			for (Control control = base.Parent; control != null; control = control.Parent)
			{
				if (control.BackColor.A == 255)
				{
					return control.BackColor;
				}
			}
			return AppTheme.Bg;
		}

		/// <summary>
		/// Draws a circled glyph in one color. The selected state draws a filled circle with a
		/// check. Otherwise an outline circle is drawn and the kind picks the inner drawing, placed
		/// inside an inset square. A kind with no case, None included, leaves just the circle.
		/// </summary>
		private static void DrawContentGoalGlyph(Graphics g, Rectangle rect, ContentGoalGlyphKind glyph, bool selected, Color iconColor)
		{
			// The half-pixel inset and 1.5 reduction keep the antialiased circle inside the
			// rectangle. The 2 pixel minimum keeps tiny rectangles drawable.
			RectangleF circleRect = new RectangleF((float)rect.Left + 0.5f, (float)rect.Top + 0.5f, Math.Max(2f, (float)rect.Width - 1.5f), Math.Max(2f, (float)rect.Height - 1.5f));
			// The selected state replaces the kind-specific drawing with a filled circle and a
			// white check, whatever the glyph is.
			if (selected)
			{
				using (SolidBrush circleBrush = new SolidBrush(iconColor))
				{
					g.FillEllipse(circleBrush, circleRect);
				}
				// The check stroke is 8.5% of the glyph width, at least 1.4 pixels. It is white so
				// it stands out on the filled circle.
				using (Pen pen = new Pen(Color.White, Math.Max(1.4f, (float)rect.Width * 0.085f)))
				{
					pen.StartCap = LineCap.Round;
					pen.EndCap = LineCap.Round;
					g.DrawLines(pen, new PointF[]
					{
						new PointF(circleRect.Left + circleRect.Width * 0.25f, circleRect.Top + circleRect.Height * 0.52f),
						new PointF(circleRect.Left + circleRect.Width * 0.43f, circleRect.Top + circleRect.Height * 0.69f),
						new PointF(circleRect.Left + circleRect.Width * 0.76f, circleRect.Top + circleRect.Height * 0.34f)
					});
					// Returning inside the using block disposes the pen before the method exits,
					// and skips the outline circle and kind-specific drawing below.
					return;
				}
			}
			// The outline circle stroke is 5.5% of the width, at least 1 pixel. For example, a 20
			// pixel glyph gives 1.1.
			using (Pen circlePen = new Pen(iconColor, Math.Max(1f, (float)rect.Width * 0.055f)))
			{
				g.DrawEllipse(circlePen, circleRect);
			}
			// The inner drawing area is inset by 22% of the width, at least 4 pixels. For example,
			// a 20 pixel glyph gives 18.5 × 0.22 = 4.07.
			float innerInset = Math.Max(4f, circleRect.Width * 0.22f);
			RectangleF innerRect = RectangleF.Inflate(circleRect, -innerInset, -innerInset);
			// The inner pen is 6.5% of the width, at least 1.05 pixels. It uses round caps and
			// joins, so short strokes end cleanly at small sizes.
			using (Pen glyphPen = new Pen(iconColor, Math.Max(1.05f, (float)rect.Width * 0.065f)))
			{
				glyphPen.StartCap = LineCap.Round;
				glyphPen.EndCap = LineCap.Round;
				glyphPen.LineJoin = LineJoin.Round;
				switch (glyph)
				{
				// Four Bezier curves start and end at (38%, 86%) of the inner square and pass
				// through (4%, 34%), (38%, 28%) and (72%, 35%). Together they make a closed
				// two-lobed outline, with a star added to its right.
				case ContentGoalGlyphKind.ProductSeed:
				{
					using (GraphicsPath seedPath = new GraphicsPath())
					{
						seedPath.StartFigure();
						seedPath.AddBezier(innerRect.Left + innerRect.Width * 0.38f, innerRect.Top + innerRect.Height * 0.86f, innerRect.Left + innerRect.Width * 0.25f, innerRect.Top + innerRect.Height * 0.73f, innerRect.Left + innerRect.Width * 0.04f, innerRect.Top + innerRect.Height * 0.56f, innerRect.Left + innerRect.Width * 0.04f, innerRect.Top + innerRect.Height * 0.34f);
						seedPath.AddBezier(innerRect.Left + innerRect.Width * 0.04f, innerRect.Top + innerRect.Height * 0.34f, innerRect.Left + innerRect.Width * 0.04f, innerRect.Top + innerRect.Height * 0.13f, innerRect.Left + innerRect.Width * 0.31f, innerRect.Top + innerRect.Height * 0.08f, innerRect.Left + innerRect.Width * 0.38f, innerRect.Top + innerRect.Height * 0.28f);
						seedPath.AddBezier(innerRect.Left + innerRect.Width * 0.38f, innerRect.Top + innerRect.Height * 0.28f, innerRect.Left + innerRect.Width * 0.47f, innerRect.Top + innerRect.Height * 0.08f, innerRect.Left + innerRect.Width * 0.72f, innerRect.Top + innerRect.Height * 0.13f, innerRect.Left + innerRect.Width * 0.72f, innerRect.Top + innerRect.Height * 0.35f);
						seedPath.AddBezier(innerRect.Left + innerRect.Width * 0.72f, innerRect.Top + innerRect.Height * 0.35f, innerRect.Left + innerRect.Width * 0.72f, innerRect.Top + innerRect.Height * 0.56f, innerRect.Left + innerRect.Width * 0.51f, innerRect.Top + innerRect.Height * 0.73f, innerRect.Left + innerRect.Width * 0.38f, innerRect.Top + innerRect.Height * 0.86f);
						g.DrawPath(glyphPen, seedPath);
					}
					// The star polygon alternates long arm tips with short waist points around the
					// center, giving four long points. The arms are 17% of the inner width and the
					// waist is 5.5%.
					PointF sparkleCenter = new PointF(innerRect.Left + innerRect.Width * 0.82f, innerRect.Top + innerRect.Height * 0.34f);
					float sparkleArm = innerRect.Width * 0.17f;
					float sparkleWaist = innerRect.Width * 0.055f;
					using (GraphicsPath sparklePath = new GraphicsPath())
					{
						sparklePath.AddPolygon(new PointF[]
						{
							new PointF(sparkleCenter.X, sparkleCenter.Y - sparkleArm),
							new PointF(sparkleCenter.X + sparkleWaist, sparkleCenter.Y - sparkleWaist),
							new PointF(sparkleCenter.X + sparkleArm, sparkleCenter.Y),
							new PointF(sparkleCenter.X + sparkleWaist, sparkleCenter.Y + sparkleWaist),
							new PointF(sparkleCenter.X, sparkleCenter.Y + sparkleArm),
							new PointF(sparkleCenter.X - sparkleWaist, sparkleCenter.Y + sparkleWaist),
							new PointF(sparkleCenter.X - sparkleArm, sparkleCenter.Y),
							new PointF(sparkleCenter.X - sparkleWaist, sparkleCenter.Y - sparkleWaist)
						});
						g.DrawPath(glyphPen, sparklePath);
					}
					return;
				}
				case ContentGoalGlyphKind.SellingPoint:
				{
					// A rounded body rectangle, 80% wide and 61% tall in the lower part of the
					// inner square, with an arc above it.
					RectangleF r = new RectangleF(innerRect.Left + innerRect.Width * 0.1f, innerRect.Top + innerRect.Height * 0.31f, innerRect.Width * 0.8f, innerRect.Height * 0.61f);
					// Rectangle.Round converts the float rectangle because CreateRoundPath takes
					// an integer Rectangle. The radius is 8% of the inner width, at least 1.
					using (GraphicsPath bodyPath = RoundedButton.CreateRoundPath(Rectangle.Round(r), Math.Max(1, (int)Math.Round((double)(innerRect.Width * 0.08f)))))
					{
						g.DrawPath(glyphPen, bodyPath);
					}
					// An arc from 180 degrees sweeping 180 covers the upper half of its ellipse,
					// because GDI+ angles run clockwise with y pointing down.
					g.DrawArc(glyphPen, innerRect.Left + innerRect.Width * 0.31f, innerRect.Top + innerRect.Height * 0.04f, innerRect.Width * 0.38f, innerRect.Height * 0.5f, 180f, 180f);
					return;
				}
				case ContentGoalGlyphKind.Tutorial:
					// A peaked line from the left edge to the top center and back down to the
					// right edge, over a rectangle, with a smaller rectangle at its bottom middle.
					g.DrawLines(glyphPen, new PointF[]
					{
						new PointF(innerRect.Left + innerRect.Width * 0.05f, innerRect.Top + innerRect.Height * 0.45f),
						new PointF(innerRect.Left + innerRect.Width * 0.5f, innerRect.Top + innerRect.Height * 0.08f),
						new PointF(innerRect.Left + innerRect.Width * 0.95f, innerRect.Top + innerRect.Height * 0.45f)
					});
					g.DrawRectangle(glyphPen, innerRect.Left + innerRect.Width * 0.18f, innerRect.Top + innerRect.Height * 0.42f, innerRect.Width * 0.64f, innerRect.Height * 0.5f);
					g.DrawRectangle(glyphPen, innerRect.Left + innerRect.Width * 0.43f, innerRect.Top + innerRect.Height * 0.65f, innerRect.Width * 0.17f, innerRect.Height * 0.27f);
					return;
				case ContentGoalGlyphKind.Conversion:
					// A body rectangle and a wider, shorter band across its top, split by a
					// vertical center line. Two looping Bezier curves above the band each start
					// and end at its center.
					g.DrawRectangle(glyphPen, innerRect.Left + innerRect.Width * 0.1f, innerRect.Top + innerRect.Height * 0.36f, innerRect.Width * 0.8f, innerRect.Height * 0.56f);
					g.DrawRectangle(glyphPen, innerRect.Left + innerRect.Width * 0.05f, innerRect.Top + innerRect.Height * 0.27f, innerRect.Width * 0.9f, innerRect.Height * 0.17f);
					g.DrawLine(glyphPen, innerRect.Left + innerRect.Width * 0.5f, innerRect.Top + innerRect.Height * 0.27f, innerRect.Left + innerRect.Width * 0.5f, innerRect.Bottom - innerRect.Height * 0.08f);
					g.DrawBezier(glyphPen, innerRect.Left + innerRect.Width * 0.5f, innerRect.Top + innerRect.Height * 0.28f, innerRect.Left + innerRect.Width * 0.35f, innerRect.Top - innerRect.Height * 0.04f, innerRect.Left + innerRect.Width * 0.11f, innerRect.Top + innerRect.Height * 0.09f, innerRect.Left + innerRect.Width * 0.5f, innerRect.Top + innerRect.Height * 0.28f);
					g.DrawBezier(glyphPen, innerRect.Left + innerRect.Width * 0.5f, innerRect.Top + innerRect.Height * 0.28f, innerRect.Left + innerRect.Width * 0.65f, innerRect.Top - innerRect.Height * 0.04f, innerRect.Left + innerRect.Width * 0.89f, innerRect.Top + innerRect.Height * 0.09f, innerRect.Left + innerRect.Width * 0.5f, innerRect.Top + innerRect.Height * 0.28f);
					// The break leaves the switch, and the method then ends with nothing more
					// drawn.
					break;
				default:
					return;
				}
			}
		}

		/// <summary>
		/// Draws one toolbar glyph in the given color as a chain of if blocks, each returning after
		/// it draws. Shapes are placed at fractions of rect, so they scale with the size OnPaint
		/// chooses. A kind that matches no block draws nothing.
		/// </summary>
		private static void DrawBatchToolbarGlyph(Graphics g, Rectangle rect, BatchGlyphKind glyph, Color color)
		{
			// This sets antialiasing on the shared Graphics and does not restore it; OnPaint
			// already uses the same mode.
			g.SmoothingMode = SmoothingMode.AntiAlias;
			// The shared stroke is 7.5% of the glyph width, at least 1.25 pixels. For example, an
			// 18 pixel glyph gives 1.35.
			using (Pen pen = new Pen(color, Math.Max(1.25f, (float)rect.Width * 0.075f)))
			{
				pen.StartCap = LineCap.Round;
				pen.EndCap = LineCap.Round;
				pen.LineJoin = LineJoin.Round;
				if (glyph == BatchGlyphKind.HomeRefresh)
				{
					// Two 125 degree arcs on opposite sides leave gaps where the arrowheads go.
					RectangleF arcRect = RectangleF.Inflate(rect, (float)(-(float)rect.Width) * 0.14f, (float)(-(float)rect.Height) * 0.14f);
					g.DrawArc(pen, arcRect, 205f, 125f);
					// An arrowhead polyline near the upper right, at the end of the first arc that
					// runs from 205 to 330 degrees.
					g.DrawLines(pen, new PointF[]
					{
						new PointF((float)rect.Left + (float)rect.Width * 0.62f, (float)rect.Top + (float)rect.Height * 0.31f),
						new PointF((float)rect.Left + (float)rect.Width * 0.81f, (float)rect.Top + (float)rect.Height * 0.32f),
						new PointF((float)rect.Left + (float)rect.Width * 0.76f, (float)rect.Top + (float)rect.Height * 0.49f)
					});
					g.DrawArc(pen, arcRect, 25f, 125f);
					// The mirrored arrowhead at the lower left, at the end of the second arc from
					// 25 to 150 degrees. This gives the glyph two-fold symmetry.
					g.DrawLines(pen, new PointF[]
					{
						new PointF((float)rect.Left + (float)rect.Width * 0.38f, (float)rect.Top + (float)rect.Height * 0.69f),
						new PointF((float)rect.Left + (float)rect.Width * 0.19f, (float)rect.Top + (float)rect.Height * 0.68f),
						new PointF((float)rect.Left + (float)rect.Width * 0.24f, (float)rect.Top + (float)rect.Height * 0.51f)
					});
					return;
				}
				if (glyph == BatchGlyphKind.Refresh)
				{
					RectangleF arcRect = RectangleF.Inflate(rect, (float)(-(float)rect.Width) * 0.16f, (float)(-(float)rect.Height) * 0.16f);
					// One arc inset 16% runs from 35 to 290 degrees, which leaves a 105 degree gap
					// on the right side where the arrowhead is drawn.
					g.DrawArc(pen, arcRect, 35f, 255f);
					g.DrawLines(pen, new PointF[]
					{
						new PointF((float)rect.Right - (float)rect.Width * 0.18f, (float)rect.Top + (float)rect.Height * 0.18f),
						new PointF((float)rect.Right - (float)rect.Width * 0.12f, (float)rect.Top + (float)rect.Height * 0.39f),
						new PointF((float)rect.Right - (float)rect.Width * 0.34f, (float)rect.Top + (float)rect.Height * 0.35f)
					});
					return;
				}
				if (glyph == BatchGlyphKind.Download)
				{
					// A vertical shaft from 12% to 62% of the height, a V head meeting at the
					// shaft's tip, and an open tray whose sides run from 72% down to 90% of the
					// height.
					float centerX = (float)rect.Left + (float)rect.Width * 0.5f;
					float arrowTopY = (float)rect.Top + (float)rect.Height * 0.12f;
					float arrowTipY = (float)rect.Top + (float)rect.Height * 0.62f;
					g.DrawLine(pen, centerX, arrowTopY, centerX, arrowTipY);
					g.DrawLines(pen, new PointF[]
					{
						new PointF((float)rect.Left + (float)rect.Width * 0.29f, (float)rect.Top + (float)rect.Height * 0.44f),
						new PointF(centerX, arrowTipY),
						new PointF((float)rect.Right - (float)rect.Width * 0.29f, (float)rect.Top + (float)rect.Height * 0.44f)
					});
					float trayTopY = (float)rect.Top + (float)rect.Height * 0.72f;
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.18f, trayTopY, (float)rect.Left + (float)rect.Width * 0.18f, (float)rect.Bottom - (float)rect.Height * 0.1f);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.18f, (float)rect.Bottom - (float)rect.Height * 0.1f, (float)rect.Right - (float)rect.Width * 0.18f, (float)rect.Bottom - (float)rect.Height * 0.1f);
					g.DrawLine(pen, (float)rect.Right - (float)rect.Width * 0.18f, (float)rect.Bottom - (float)rect.Height * 0.1f, (float)rect.Right - (float)rect.Width * 0.18f, trayTopY);
					return;
				}
				if (glyph == BatchGlyphKind.StoreAdd)
				{
					// This kind uses its own thinner pen, 6% of the width and at least 1.35
					// pixels, instead of the shared one.
					using (Pen storePen = new Pen(color, Math.Max(1.35f, (float)rect.Width * 0.06f)))
					{
						storePen.StartCap = LineCap.Round;
						storePen.EndCap = LineCap.Round;
						storePen.LineJoin = LineJoin.Round;
						// The lid height is at least 5 pixels so small glyphs still show a visible
						// band.
						Rectangle lidRect = new Rectangle(rect.Left + (int)Math.Round((double)((float)rect.Width * 0.1f)), rect.Top + (int)Math.Round((double)((float)rect.Height * 0.13f)), (int)Math.Round((double)((float)rect.Width * 0.8f)), Math.Max(5, (int)Math.Round((double)((float)rect.Height * 0.24f))));
						using (GraphicsPath lidPath = RoundedButton.CreateRoundPath(lidRect, Math.Max(2, rect.Width / 11)))
						{
							g.DrawPath(storePen, lidPath);
						}
						// The walls sit 19% in from each side and start just below the lid. Their
						// bottom corners use arcs of radius 10% of the width, at least 2.
						float leftX = (float)rect.Left + (float)rect.Width * 0.19f;
						float rightX = (float)rect.Right - (float)rect.Width * 0.19f;
						float wallTopY = (float)lidRect.Bottom + (float)rect.Height * 0.035f;
						float baseY = (float)rect.Bottom - (float)rect.Height * 0.12f;
						float cornerRadius = Math.Max(2f, (float)rect.Width * 0.1f);
						g.DrawLine(storePen, leftX, wallTopY, leftX, baseY - cornerRadius);
						// A negative sweep draws the bottom-left corner counterclockwise, so the
						// arc joins the side line and the base line.
						g.DrawArc(storePen, leftX, baseY - cornerRadius * 2f, cornerRadius * 2f, cornerRadius * 2f, 180f, -90f);
						g.DrawLine(storePen, leftX + cornerRadius, baseY, rightX - cornerRadius, baseY);
						// The right corner arc runs from 90 degrees back to 0, from the base line
						// up to the right wall, mirroring the left one.
						g.DrawArc(storePen, rightX - cornerRadius * 2f, baseY - cornerRadius * 2f, cornerRadius * 2f, cornerRadius * 2f, 90f, -90f);
						g.DrawLine(storePen, rightX, baseY - cornerRadius, rightX, wallTopY);
						// A short horizontal dash, 17% of the width in total, sits 48% of the way
						// down from the top of the walls to the base.
						float dashY = wallTopY + (baseY - wallTopY) * 0.48f;
						float dashHalfWidth = (float)rect.Width * 0.085f;
						float centerX = (float)rect.Left + (float)rect.Width * 0.5f;
						g.DrawLine(storePen, centerX - dashHalfWidth, dashY, centerX + dashHalfWidth, dashY);
					}
					return;
				}
				if (glyph == BatchGlyphKind.Search)
				{
					// The lens is a circle 58% of the box in size, near the top left. The handle
					// runs from (61%, 61%) to 8% inside the bottom-right corner.
					RectangleF lensRect = new RectangleF((float)rect.Left + (float)rect.Width * 0.1f, (float)rect.Top + (float)rect.Height * 0.08f, (float)rect.Width * 0.58f, (float)rect.Height * 0.58f);
					g.DrawEllipse(pen, lensRect);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.61f, (float)rect.Top + (float)rect.Height * 0.61f, (float)rect.Right - (float)rect.Width * 0.08f, (float)rect.Bottom - (float)rect.Height * 0.08f);
					return;
				}
				if (glyph == BatchGlyphKind.Trash)
				{
					// A wide lid line, a shorter line above it, a tapered body drawn as an open
					// polyline, and two inner strokes that lean slightly inward.
					float leftX = (float)rect.Left + (float)rect.Width * 0.25f;
					float rightX = (float)rect.Right - (float)rect.Width * 0.25f;
					float lidY = (float)rect.Top + (float)rect.Height * 0.29f;
					float bottomY = (float)rect.Bottom - (float)rect.Height * 0.13f;
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.16f, lidY, (float)rect.Right - (float)rect.Width * 0.16f, lidY);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.39f, (float)rect.Top + (float)rect.Height * 0.17f, (float)rect.Right - (float)rect.Width * 0.39f, (float)rect.Top + (float)rect.Height * 0.17f);
					g.DrawLines(pen, new PointF[]
					{
						new PointF(leftX, lidY + (float)rect.Height * 0.09f),
						new PointF(leftX + (float)rect.Width * 0.07f, bottomY),
						new PointF(rightX - (float)rect.Width * 0.07f, bottomY),
						new PointF(rightX, lidY + (float)rect.Height * 0.09f)
					});
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.43f, lidY + (float)rect.Height * 0.16f, (float)rect.Left + (float)rect.Width * 0.45f, bottomY - (float)rect.Height * 0.12f);
					g.DrawLine(pen, (float)rect.Right - (float)rect.Width * 0.43f, lidY + (float)rect.Height * 0.16f, (float)rect.Right - (float)rect.Width * 0.45f, bottomY - (float)rect.Height * 0.12f);
					return;
				}
				if (glyph == BatchGlyphKind.Clear)
				{
					// A diagonal handle from the upper right down to the middle left. It ends in a
					// four-sided head, with three short strokes fanning below the head's bottom
					// edge.
					PointF handleTop = new PointF((float)rect.Right - (float)rect.Width * 0.14f, (float)rect.Top + (float)rect.Height * 0.12f);
					PointF handleBottom = new PointF((float)rect.Left + (float)rect.Width * 0.43f, (float)rect.Top + (float)rect.Height * 0.64f);
					g.DrawLine(pen, handleTop, handleBottom);
					PointF[] points = new PointF[]
					{
						new PointF((float)rect.Left + (float)rect.Width * 0.37f, (float)rect.Top + (float)rect.Height * 0.55f),
						new PointF((float)rect.Left + (float)rect.Width * 0.16f, (float)rect.Bottom - (float)rect.Height * 0.18f),
						new PointF((float)rect.Left + (float)rect.Width * 0.66f, (float)rect.Bottom - (float)rect.Height * 0.18f),
						new PointF((float)rect.Left + (float)rect.Width * 0.57f, (float)rect.Top + (float)rect.Height * 0.48f)
					};
					g.DrawPolygon(pen, points);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.27f, (float)rect.Bottom - (float)rect.Height * 0.18f, (float)rect.Left + (float)rect.Width * 0.22f, (float)rect.Bottom - (float)rect.Height * 0.05f);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.42f, (float)rect.Bottom - (float)rect.Height * 0.18f, (float)rect.Left + (float)rect.Width * 0.42f, (float)rect.Bottom - (float)rect.Height * 0.05f);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.57f, (float)rect.Bottom - (float)rect.Height * 0.18f, (float)rect.Left + (float)rect.Width * 0.62f, (float)rect.Bottom - (float)rect.Height * 0.05f);
					return;
				}
				if (glyph == BatchGlyphKind.AddCircle)
				{
					// A circle inset 6%, with a plus sign whose arms run from 31% to 69% of the
					// box in each direction.
					RectangleF circleRect = RectangleF.Inflate(rect, (float)(-(float)rect.Width) * 0.06f, (float)(-(float)rect.Height) * 0.06f);
					g.DrawEllipse(pen, circleRect);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.31f, (float)rect.Top + (float)rect.Height * 0.5f, (float)rect.Right - (float)rect.Width * 0.31f, (float)rect.Top + (float)rect.Height * 0.5f);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.5f, (float)rect.Top + (float)rect.Height * 0.31f, (float)rect.Left + (float)rect.Width * 0.5f, (float)rect.Bottom - (float)rect.Height * 0.31f);
					return;
				}
				if (glyph == BatchGlyphKind.Folder)
				{
					float leftX = (float)rect.Left + (float)rect.Width * 0.1f;
					float rightX = (float)rect.Right - (float)rect.Width * 0.08f;
					float topY = (float)rect.Top + (float)rect.Height * 0.25f;
					float bottomY = (float)rect.Bottom - (float)rect.Height * 0.15f;
					float tabEndX = (float)rect.Left + (float)rect.Width * 0.48f;
					// A single closed polyline traces the folder: a raised tab on the left half,
					// then the body with slightly slanted lower sides.
					g.DrawLines(pen, new PointF[]
					{
						new PointF(leftX, topY + (float)rect.Height * 0.1f),
						new PointF(leftX + (float)rect.Width * 0.05f, topY - (float)rect.Height * 0.12f),
						new PointF(tabEndX - (float)rect.Width * 0.08f, topY - (float)rect.Height * 0.12f),
						new PointF(tabEndX, topY + (float)rect.Height * 0.04f),
						new PointF(rightX, topY + (float)rect.Height * 0.04f),
						new PointF(rightX - (float)rect.Width * 0.06f, bottomY),
						new PointF(leftX + (float)rect.Width * 0.06f, bottomY),
						new PointF(leftX, topY + (float)rect.Height * 0.1f)
					});
					return;
				}
				if (glyph == BatchGlyphKind.Magic)
				{
					using (GraphicsPath wandPath = new GraphicsPath())
					{
						// The wand is a thin four-sided polygon running diagonally from the upper
						// right to the lower left. A short line across it near the top marks a
						// band.
						wandPath.AddPolygon(new PointF[]
						{
							new PointF((float)rect.Left + (float)rect.Width * 0.79f, (float)rect.Top + (float)rect.Height * 0.08f),
							new PointF((float)rect.Left + (float)rect.Width * 0.92f, (float)rect.Top + (float)rect.Height * 0.21f),
							new PointF((float)rect.Left + (float)rect.Width * 0.21f, (float)rect.Top + (float)rect.Height * 0.92f),
							new PointF((float)rect.Left + (float)rect.Width * 0.08f, (float)rect.Top + (float)rect.Height * 0.79f)
						});
						g.DrawPath(pen, wandPath);
					}
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.58f, (float)rect.Top + (float)rect.Height * 0.29f, (float)rect.Left + (float)rect.Width * 0.71f, (float)rect.Top + (float)rect.Height * 0.42f);
					// Three small plus-shaped sparkles follow, at the upper left, the lower right
					// and a smaller one near the top middle.
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.21f, (float)rect.Top + (float)rect.Height * 0.25f, (float)rect.Left + (float)rect.Width * 0.21f, (float)rect.Top + (float)rect.Height * 0.42f);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.13f, (float)rect.Top + (float)rect.Height * 0.33f, (float)rect.Left + (float)rect.Width * 0.29f, (float)rect.Top + (float)rect.Height * 0.33f);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.79f, (float)rect.Top + (float)rect.Height * 0.58f, (float)rect.Left + (float)rect.Width * 0.79f, (float)rect.Top + (float)rect.Height * 0.75f);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.71f, (float)rect.Top + (float)rect.Height * 0.67f, (float)rect.Left + (float)rect.Width * 0.88f, (float)rect.Top + (float)rect.Height * 0.67f);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.42f, (float)rect.Top + (float)rect.Height * 0.08f, (float)rect.Left + (float)rect.Width * 0.42f, (float)rect.Top + (float)rect.Height * 0.17f);
					g.DrawLine(pen, (float)rect.Left + (float)rect.Width * 0.38f, (float)rect.Top + (float)rect.Height * 0.13f, (float)rect.Left + (float)rect.Width * 0.46f, (float)rect.Top + (float)rect.Height * 0.13f);
					return;
				}
				if (glyph == BatchGlyphKind.Sliders)
				{
					// Three horizontal tracks at 21%, 50% and 79% of the height. Each has a short
					// vertical knob at a different position, so the knobs do not line up.
					float topLineY = (float)rect.Top + (float)rect.Height * 0.21f;
					float middleLineY = (float)rect.Top + (float)rect.Height * 0.5f;
					float bottomLineY = (float)rect.Top + (float)rect.Height * 0.79f;
					float leftX = (float)rect.Left + (float)rect.Width * 0.08f;
					float rightX = (float)rect.Right - (float)rect.Width * 0.08f;
					float knobHalfHeight = (float)rect.Height * 0.13f;
					float topKnobX = (float)rect.Left + (float)rect.Width * 0.61f;
					float middleKnobX = (float)rect.Left + (float)rect.Width * 0.33f;
					float bottomKnobX = (float)rect.Left + (float)rect.Width * 0.48f;
					g.DrawLine(pen, leftX, topLineY, rightX, topLineY);
					g.DrawLine(pen, leftX, middleLineY, rightX, middleLineY);
					g.DrawLine(pen, leftX, bottomLineY, rightX, bottomLineY);
					g.DrawLine(pen, topKnobX, topLineY - knobHalfHeight, topKnobX, topLineY + knobHalfHeight);
					g.DrawLine(pen, middleKnobX, middleLineY - knobHalfHeight, middleKnobX, middleLineY + knobHalfHeight);
					g.DrawLine(pen, bottomKnobX, bottomLineY - knobHalfHeight, bottomKnobX, bottomLineY + knobHalfHeight);
					return;
				}
				if (glyph == BatchGlyphKind.Bag)
				{
					// A rounded body 80% wide and 67% tall, a half-ellipse handle above it, and a
					// lower half-arc inside the body's top.
					float bodyLeft = (float)rect.Left + (float)rect.Width * 0.1f;
					float bodyTop = (float)rect.Top + (float)rect.Height * 0.25f;
					float bodyWidth = (float)rect.Width * 0.8f;
					float bodyHeight = (float)rect.Height * 0.67f;
					using (GraphicsPath bodyPath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(bodyLeft, bodyTop, bodyWidth, bodyHeight)), Math.Max(2, (int)Math.Round((double)((float)rect.Width * 0.1f)))))
					{
						g.DrawPath(pen, bodyPath);
					}
					g.DrawArc(pen, (float)rect.Left + (float)rect.Width * 0.33f, (float)rect.Top + (float)rect.Height * 0.05f, (float)rect.Width * 0.34f, (float)rect.Height * 0.4f, 180f, 180f);
					g.DrawArc(pen, (float)rect.Left + (float)rect.Width * 0.31f, (float)rect.Top + (float)rect.Height * 0.35f, (float)rect.Width * 0.38f, (float)rect.Height * 0.25f, 0f, 180f);
					return;
				}
				if (glyph == BatchGlyphKind.Skip)
				{
					using (SolidBrush skipBrush = new SolidBrush(color))
					{
						// Mixing int and float here yields float values, so these points need no
						// explicit casts.
						g.FillPolygon(skipBrush, new PointF[]
						{
							new PointF(rect.Left + rect.Width * 0.2f, rect.Top + rect.Height * 0.18f),
							new PointF(rect.Left + rect.Width * 0.2f, rect.Bottom - rect.Height * 0.18f),
							new PointF(rect.Right - rect.Width * 0.28f, rect.Top + rect.Height * 0.5f)
						});
					}
					// A filled triangle pointing right, followed by a vertical bar 18% in from the
					// right edge.
					g.DrawLine(pen, (float)rect.Right - (float)rect.Width * 0.18f, (float)rect.Top + (float)rect.Height * 0.18f, (float)rect.Right - (float)rect.Width * 0.18f, (float)rect.Bottom - (float)rect.Height * 0.18f);
					return;
				}
				if (glyph == BatchGlyphKind.Pause)
				{
					// The bars use a thicker pen of their own, 16% of the width and at least 2.2
					// pixels. They sit 34% in from each side and span from 20% to 80% of the
					// height.
					using (Pen barPen = new Pen(color, Math.Max(2.2f, (float)rect.Width * 0.16f)))
					{
						// Flat caps keep the pause bars at exactly the computed length; round caps
						// would make them longer.
						barPen.StartCap = LineCap.Flat;
						barPen.EndCap = LineCap.Flat;
						g.DrawLine(barPen, (float)rect.Left + (float)rect.Width * 0.34f, (float)rect.Top + (float)rect.Height * 0.2f, (float)rect.Left + (float)rect.Width * 0.34f, (float)rect.Bottom - (float)rect.Height * 0.2f);
						g.DrawLine(barPen, (float)rect.Right - (float)rect.Width * 0.34f, (float)rect.Top + (float)rect.Height * 0.2f, (float)rect.Right - (float)rect.Width * 0.34f, (float)rect.Bottom - (float)rect.Height * 0.2f);
						return;
					}
				}
				if (glyph == BatchGlyphKind.Play)
				{
					using (SolidBrush playBrush = new SolidBrush(color))
					{
						// A filled right-pointing triangle spanning 16% to 84% of the height, with
						// its tip 17% in from the right edge.
						g.FillPolygon(playBrush, new PointF[]
						{
							new PointF(rect.Left + rect.Width * 0.28f, rect.Top + rect.Height * 0.16f),
							new PointF(rect.Left + rect.Width * 0.28f, rect.Bottom - rect.Height * 0.16f),
							new PointF(rect.Right - rect.Width * 0.17f, rect.Top + rect.Height * 0.5f)
						});
						return;
					}
				}
				if (glyph == BatchGlyphKind.Cancel)
				{
					using (SolidBrush circleBrush = new SolidBrush(color))
					{
						// The circle fills the whole glyph box. The cross is then drawn in white
						// on top, from 34% to 66% of the box in both directions.
						g.FillEllipse(circleBrush, rect);
					}
					using (Pen crossPen = new Pen(Color.White, Math.Max(1.35f, (float)rect.Width * 0.085f)))
					{
						crossPen.StartCap = LineCap.Round;
						crossPen.EndCap = LineCap.Round;
						g.DrawLine(crossPen, (float)rect.Left + (float)rect.Width * 0.34f, (float)rect.Top + (float)rect.Height * 0.34f, (float)rect.Right - (float)rect.Width * 0.34f, (float)rect.Bottom - (float)rect.Height * 0.34f);
						g.DrawLine(crossPen, (float)rect.Right - (float)rect.Width * 0.34f, (float)rect.Top + (float)rect.Height * 0.34f, (float)rect.Left + (float)rect.Width * 0.34f, (float)rect.Bottom - (float)rect.Height * 0.34f);
					}
				}
			}
		}

		/// <summary>
		/// Draws a sidebar line icon of the given kind in one color inside an inset copy of rect.
		/// This method is internal, so other classes in the assembly can call it. Most icons are
		/// built from fractions of the inset box, and a kind with no case draws nothing.
		/// </summary>
		internal static void DrawSidebarLineIcon(Graphics g, Rectangle rect, SidebarIconKind kind, Color color)
		{
			// Publish icons use a 1 pixel inset and a pen that scales with size. Other icons,
			// except shield and back arrow, use a fixed 2.2 pixel pen.
			bool isPublishIcon = kind == SidebarIconKind.PublishFolder || kind == SidebarIconKind.PublishCopy || kind == SidebarIconKind.PublishMonitor || kind == SidebarIconKind.PublishUserCheck;
			bool isShieldOrBackArrow = kind == SidebarIconKind.ShieldCheck || kind == SidebarIconKind.BackArrow;
			// The inset is 1 for publish icons, 2 for the queue list and 3 for others. For
			// example, a 28 pixel box with inset 3 leaves a 22 pixel drawing area.
			float inset = isPublishIcon ? 1f : ((kind == SidebarIconKind.QueueList) ? 2f : 3f);
			float left = (float)rect.Left + inset;
			float top = (float)rect.Top + inset;
			float right = (float)rect.Right - inset;
			float bottom = (float)rect.Bottom - inset;
			// Width, height and center all come from the inset box, so every fractional offset
			// below is relative to that inner area, not the full rectangle.
			float width = right - left;
			float height = bottom - top;
			float centerX = (left + right) / 2f;
			float centerY = (top + bottom) / 2f;
			// For example, a 28 pixel box gives 0.095 × 28 = 2.66 for publish icons, 2.8 for
			// shield and back arrow after the minimum, and 2.2 for the rest.
			float penWidth = isPublishIcon ? Math.Max(2.6f, Math.Min((float)rect.Width, (float)rect.Height) * 0.095f) : (isShieldOrBackArrow ? Math.Max(2.8f, Math.Min((float)rect.Width, (float)rect.Height) * 0.095f) : 2.2f);
			using (Pen pen = new Pen(color, penWidth))
			{
				pen.StartCap = LineCap.Round;
				pen.EndCap = LineCap.Round;
				pen.LineJoin = LineJoin.Round;
				switch (kind)
				{
				case SidebarIconKind.Home:
					// A roof line rises from one pixel above the middle on each side to the top
					// center. Below it are walls 2 pixels in from each side, a floor line, and a
					// door 26% wide and 38% tall centered on the floor.
					g.DrawLines(pen, new PointF[]
					{
						new PointF(left, centerY - 1f),
						new PointF(centerX, top),
						new PointF(right, centerY - 1f)
					});
					g.DrawLine(pen, left + 2f, centerY - 2f, left + 2f, bottom);
					g.DrawLine(pen, right - 2f, centerY - 2f, right - 2f, bottom);
					g.DrawLine(pen, left + 2f, bottom, right - 2f, bottom);
					g.DrawRectangle(pen, centerX - width * 0.13f, bottom - height * 0.38f, width * 0.26f, height * 0.38f);
					return;
				case SidebarIconKind.Account:
				{
					// A card 94% wide and 74% tall, with a stripe near its top and a small circle
					// on its right half.
					RectangleF cardRect = new RectangleF(left + width * 0.03f, top + height * 0.13f, width * 0.94f, height * 0.74f);
					using (GraphicsPath cardPath = new GraphicsPath())
					{
						// The corner radius is 8% of the width, at least 2.5. The arcs are added
						// by hand on float coordinates instead of through CreateRoundPath, which
						// only takes integer rectangles.
						float cornerRadius = Math.Max(2.5f, width * 0.08f);
						float cornerDiameter = cornerRadius * 2f;
						cardPath.AddArc(cardRect.Left, cardRect.Top, cornerDiameter, cornerDiameter, 180f, 90f);
						cardPath.AddArc(cardRect.Right - cornerDiameter, cardRect.Top, cornerDiameter, cornerDiameter, 270f, 90f);
						cardPath.AddArc(cardRect.Right - cornerDiameter, cardRect.Bottom - cornerDiameter, cornerDiameter, cornerDiameter, 0f, 90f);
						cardPath.AddArc(cardRect.Left, cardRect.Bottom - cornerDiameter, cornerDiameter, cornerDiameter, 90f, 90f);
						cardPath.CloseFigure();
						g.DrawPath(pen, cardPath);
					}
					g.DrawLine(pen, cardRect.Left + width * 0.08f, cardRect.Top + height * 0.23f, cardRect.Right - width * 0.08f, cardRect.Top + height * 0.23f);
					g.DrawEllipse(pen, cardRect.Left + width * 0.6f, cardRect.Top + height * 0.44f, width * 0.13f, height * 0.13f);
					return;
				}
				case SidebarIconKind.Search:
					// The lens fills the top-left 70% of the box, and the handle runs from (57%,
					// 57%) to the bottom-right corner.
					g.DrawEllipse(pen, left, top, width * 0.7f, height * 0.7f);
					g.DrawLine(pen, left + width * 0.57f, top + height * 0.57f, right, bottom);
					return;
				case SidebarIconKind.Refresh:
				{
					RectangleF arcRect = new RectangleF(left + width * 0.12f, top + height * 0.12f, width * 0.76f, height * 0.76f);
					// The arc starts at −52 degrees and sweeps 278. That leaves an 82 degree gap
					// near the top, and the arrowhead is placed at its right end.
					g.DrawArc(pen, arcRect, -52f, 278f);
					g.DrawLines(pen, new PointF[]
					{
						new PointF(right - width * 0.04f, top + height * 0.14f),
						new PointF(right - width * 0.05f, top + height * 0.4f),
						new PointF(right - width * 0.3f, top + height * 0.28f)
					});
					return;
				}
				case SidebarIconKind.AutoPlanRefresh:
				{
					RectangleF arcRect = new RectangleF(left + width * 0.08f, top + height * 0.08f, width * 0.84f, height * 0.84f);
					// Two 135 degree arcs on opposite sides, from 200 and from 20 degrees. Each
					// has a filled triangle arrowhead at the right and the left respectively.
					g.DrawArc(pen, arcRect, 200f, 135f);
					g.DrawArc(pen, arcRect, 20f, 135f);
					using (SolidBrush arrowBrush = new SolidBrush(pen.Color))
					{
						g.FillPolygon(arrowBrush, new PointF[]
						{
							new PointF(right - width * 0.02f, top + height * 0.43f),
							new PointF(right - width * 0.27f, top + height * 0.28f),
							new PointF(right - width * 0.23f, top + height * 0.53f)
						});
						g.FillPolygon(arrowBrush, new PointF[]
						{
							new PointF(left + width * 0.02f, top + height * 0.57f),
							new PointF(left + width * 0.27f, top + height * 0.72f),
							new PointF(left + width * 0.23f, top + height * 0.47f)
						});
					}
					return;
				}
				case SidebarIconKind.ShieldCheck:
					using (GraphicsPath shieldPath = new GraphicsPath())
					{
						// A six-point closed outline that is widest near the top and tapers to a
						// point at the bottom center, with a check mark inside.
						shieldPath.AddLines(new PointF[]
						{
							new PointF(centerX, top),
							new PointF(right - width * 0.08f, top + height * 0.18f),
							new PointF(right - width * 0.16f, top + height * 0.63f),
							new PointF(centerX, bottom),
							new PointF(left + width * 0.16f, top + height * 0.63f),
							new PointF(left + width * 0.08f, top + height * 0.18f)
						});
						shieldPath.CloseFigure();
						g.DrawPath(pen, shieldPath);
					}
					g.DrawLines(pen, new PointF[]
					{
						new PointF(left + width * 0.29f, top + height * 0.51f),
						new PointF(left + width * 0.44f, top + height * 0.66f),
						new PointF(left + width * 0.73f, top + height * 0.36f)
					});
					return;
				case SidebarIconKind.BackArrow:
					// A horizontal shaft with two head strokes meeting at 14% from the left,
					// reaching up and down to 22% from the top and bottom.
					g.DrawLine(pen, right - width * 0.06f, centerY, left + width * 0.14f, centerY);
					g.DrawLine(pen, left + width * 0.14f, centerY, left + width * 0.43f, top + height * 0.22f);
					g.DrawLine(pen, left + width * 0.14f, centerY, left + width * 0.43f, bottom - height * 0.22f);
					return;
				case SidebarIconKind.Plus:
					// A plus sign whose arms stop 18% short of each edge of the inner box.
					g.DrawLine(pen, centerX, top + height * 0.18f, centerX, bottom - height * 0.18f);
					g.DrawLine(pen, left + width * 0.18f, centerY, right - width * 0.18f, centerY);
					return;
				case SidebarIconKind.Upload:
					// An upward arrow whose head strokes meet at the top of the shaft, over an
					// open tray near the bottom.
					g.DrawLine(pen, centerX, top + height * 0.1f, centerX, top + height * 0.66f);
					g.DrawLine(pen, centerX, top + height * 0.1f, left + width * 0.25f, top + height * 0.36f);
					g.DrawLine(pen, centerX, top + height * 0.1f, right - width * 0.25f, top + height * 0.36f);
					g.DrawLine(pen, left + width * 0.13f, bottom - height * 0.24f, left + width * 0.13f, bottom - height * 0.08f);
					g.DrawLine(pen, left + width * 0.13f, bottom - height * 0.08f, right - width * 0.13f, bottom - height * 0.08f);
					g.DrawLine(pen, right - width * 0.13f, bottom - height * 0.08f, right - width * 0.13f, bottom - height * 0.24f);
					return;
				case SidebarIconKind.Link:
				{
					// The two overlapping squares are offset by 62% of their side, so the pair
					// spans 1.62 sides and is centered on the icon.
					float squareSize = Math.Max(8f, Math.Min(width, height) * 0.56f);
					float squareOffset = squareSize * 0.62f;
					float pairSize = squareSize + squareOffset;
					float pairLeft = centerX - pairSize / 2f;
					float pairTop = centerY - pairSize / 2f;
					// For example, a 22 pixel inner box gives squares of 12.32, an offset of 7.64
					// and a pair spanning 19.96. The corner radius is 27% of a square, at least 2.
					using (GraphicsPath firstSquarePath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(pairLeft, pairTop, squareSize, squareSize)), Math.Max(2, (int)Math.Round((double)(squareSize * 0.27f)))))
					{
						using (GraphicsPath secondSquarePath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(pairLeft + squareOffset, pairTop + squareOffset, squareSize, squareSize)), Math.Max(2, (int)Math.Round((double)(squareSize * 0.27f)))))
						{
							// The link squares use their own pen, 8.5% of the smaller side and at
							// least 1.7 pixels, instead of the fixed 2.2 pen.
							using (Pen linkPen = new Pen(color, Math.Max(1.7f, Math.Min((float)rect.Width, (float)rect.Height) * 0.085f)))
							{
								linkPen.StartCap = LineCap.Round;
								linkPen.EndCap = LineCap.Round;
								linkPen.LineJoin = LineJoin.Round;
								g.DrawPath(linkPen, firstSquarePath);
								g.DrawPath(linkPen, secondSquarePath);
							}
						}
					}
					return;
				}
				case SidebarIconKind.Play:
					using (SolidBrush playBrush = new SolidBrush(color))
					{
						// A filled triangle from 30% in on the left to 16% in from the right,
						// centered vertically.
						g.FillPolygon(playBrush, new PointF[]
						{
							new PointF(left + width * 0.3f, top + height * 0.16f),
							new PointF(left + width * 0.3f, bottom - height * 0.16f),
							new PointF(right - width * 0.16f, centerY)
						});
					}
					return;
				case SidebarIconKind.Pause:
					using (SolidBrush pauseBrush = new SolidBrush(color))
					{
						// Two filled bars, each 18% wide and 70% tall, with their outer edges 22%
						// in from each side.
						g.FillRectangle(pauseBrush, left + width * 0.22f, top + height * 0.15f, width * 0.18f, height * 0.7f);
						g.FillRectangle(pauseBrush, right - width * 0.4f, top + height * 0.15f, width * 0.18f, height * 0.7f);
					}
					return;
				case SidebarIconKind.Close:
					// Two diagonals with their ends 18% in from each corner of the inner box.
					g.DrawLine(pen, left + width * 0.18f, top + height * 0.18f, right - width * 0.18f, bottom - height * 0.18f);
					g.DrawLine(pen, right - width * 0.18f, top + height * 0.18f, left + width * 0.18f, bottom - height * 0.18f);
					return;
				case SidebarIconKind.Trash:
					// A wide lid line, a shorter line above it, a tapered open body and two inner
					// strokes, as in the toolbar trash glyph but on the inner box.
					g.DrawLine(pen, left + width * 0.16f, top + height * 0.27f, right - width * 0.16f, top + height * 0.27f);
					g.DrawLine(pen, left + width * 0.37f, top + height * 0.12f, right - width * 0.37f, top + height * 0.12f);
					using (GraphicsPath binPath = new GraphicsPath())
					{
						binPath.AddLines(new PointF[]
						{
							new PointF(left + width * 0.25f, top + height * 0.36f),
							new PointF(left + width * 0.31f, bottom - height * 0.1f),
							new PointF(right - width * 0.31f, bottom - height * 0.1f),
							new PointF(right - width * 0.25f, top + height * 0.36f)
						});
						g.DrawPath(pen, binPath);
					}
					g.DrawLine(pen, left + width * 0.43f, top + height * 0.44f, left + width * 0.45f, bottom - height * 0.22f);
					g.DrawLine(pen, right - width * 0.43f, top + height * 0.44f, right - width * 0.45f, bottom - height * 0.22f);
					return;
				case SidebarIconKind.ChevronDown:
					// Two strokes forming a V whose point sits at 66% of the height.
					g.DrawLine(pen, left + width * 0.18f, top + height * 0.38f, centerX, top + height * 0.66f);
					g.DrawLine(pen, centerX, top + height * 0.66f, right - width * 0.18f, top + height * 0.38f);
					return;
				case SidebarIconKind.Remix:
					// Two small circles along the bottom with two lines crossing above them, each
					// starting near one circle and reaching toward the opposite top corner.
					g.DrawEllipse(pen, left, top + height * 0.57f, width * 0.28f, height * 0.28f);
					g.DrawEllipse(pen, right - width * 0.28f, top + height * 0.57f, width * 0.28f, height * 0.28f);
					g.DrawLine(pen, left + width * 0.22f, top + height * 0.68f, right - width * 0.12f, top + height * 0.05f);
					g.DrawLine(pen, right - width * 0.22f, top + height * 0.68f, left + width * 0.12f, top + height * 0.05f);
					return;
				case SidebarIconKind.Batch:
					// Fixed pixel offsets mean this icon does not scale; it is laid out for a box
					// of about 28 pixels.
					g.DrawLine(pen, centerX, top + 5f, centerX, centerY);
					g.DrawLine(pen, left + 5f, centerY, right - 5f, centerY);
					g.DrawLine(pen, left + 5f, centerY, left + 5f, bottom - 5f);
					g.DrawLine(pen, right - 5f, centerY, right - 5f, bottom - 5f);
					g.DrawEllipse(pen, centerX - 4f, top, 8f, 8f);
					g.DrawEllipse(pen, left + 1f, bottom - 9f, 8f, 8f);
					g.DrawEllipse(pen, right - 9f, bottom - 9f, 8f, 8f);
					return;
				case SidebarIconKind.OneCut:
					// A closed triangle outline, a long diagonal line below it and a short stroke
					// near its lower left.
					g.DrawLines(pen, new PointF[]
					{
						new PointF(left + width * 0.18f, bottom - height * 0.12f),
						new PointF(left + width * 0.48f, top + height * 0.08f),
						new PointF(right - width * 0.05f, top + height * 0.36f),
						new PointF(left + width * 0.18f, bottom - height * 0.12f)
					});
					g.DrawLine(pen, left + width * 0.12f, bottom - height * 0.02f, right - width * 0.02f, top + height * 0.42f);
					g.DrawLine(pen, left + width * 0.22f, bottom - height * 0.2f, left + width * 0.46f, bottom - height * 0.02f);
					return;
				case SidebarIconKind.Download:
					// A downward shaft whose head meets at 34% above the bottom, over an open tray
					// near the bottom edge.
					g.DrawLine(pen, centerX, top + height * 0.04f, centerX, bottom - height * 0.34f);
					g.DrawLine(pen, centerX, bottom - height * 0.34f, left + width * 0.29f, centerY);
					g.DrawLine(pen, centerX, bottom - height * 0.34f, right - width * 0.29f, centerY);
					g.DrawLine(pen, left + width * 0.12f, bottom - height * 0.23f, left + width * 0.12f, bottom - height * 0.02f);
					g.DrawLine(pen, left + width * 0.12f, bottom - height * 0.02f, right - width * 0.12f, bottom - height * 0.02f);
					g.DrawLine(pen, right - width * 0.12f, bottom - height * 0.02f, right - width * 0.12f, bottom - height * 0.23f);
					return;
				case SidebarIconKind.Image:
					// A rounded frame with a fixed radius of 4, a small circle near the top right,
					// and a zigzag line across the lower half.
					using (GraphicsPath framePath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(left, top, width, height)), 4))
					{
						g.DrawPath(pen, framePath);
					}
					g.DrawEllipse(pen, right - width * 0.28f, top + height * 0.16f, width * 0.13f, height * 0.13f);
					g.DrawLines(pen, new PointF[]
					{
						new PointF(left + width * 0.12f, bottom - height * 0.18f),
						new PointF(left + width * 0.38f, top + height * 0.48f),
						new PointF(left + width * 0.56f, top + height * 0.68f),
						new PointF(left + width * 0.72f, top + height * 0.52f),
						new PointF(right - width * 0.08f, bottom - height * 0.18f)
					});
					return;
				case SidebarIconKind.Ai:
				{
					using (GraphicsPath framePath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(left, top, width, height)), 4))
					{
						g.DrawPath(pen, framePath);
					}
					// The label font is 29% of the full rect height, at least 7.5, and the text is
					// centered in the full rect rather than the inset box. The font is created on
					// each call and disposed here.
					using (Font font = AppTheme.Font(Math.Max(7.5f, (float)rect.Height * 0.29f), FontStyle.Regular))
					{
						TextRenderer.DrawText(g, "AI", font, rect, color, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
					}
					return;
				}
				case SidebarIconKind.Video:
					using (GraphicsPath framePath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(left, top, width, height)), 4))
					{
						g.DrawPath(pen, framePath);
					}
					// The camera lens is drawn to the right of the box edge, up to 24% of the
					// width past it, so it can spill outside the icon rectangle.
					g.DrawLine(pen, right, centerY - height * 0.22f, right + width * 0.24f, top + height * 0.27f);
					g.DrawLine(pen, right + width * 0.24f, top + height * 0.27f, right + width * 0.24f, bottom - height * 0.27f);
					g.DrawLine(pen, right + width * 0.24f, bottom - height * 0.27f, right, centerY + height * 0.22f);
					using (SolidBrush videoBrush = new SolidBrush(color))
					{
						// A filled play triangle in the middle of the frame, drawn after the lens
						// outline.
						g.FillPolygon(videoBrush, new PointF[]
						{
							new PointF(left + width * 0.38f, top + height * 0.3f),
							new PointF(left + width * 0.38f, bottom - height * 0.3f),
							new PointF(left + width * 0.68f, centerY)
						});
					}
					return;
				case SidebarIconKind.Calculator:
				{
					// A rounded frame with a display line at 28% of the height and a grid of key
					// dots below it.
					using (GraphicsPath calculatorPath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(left, top, width, height)), 4))
					{
						g.DrawPath(pen, calculatorPath);
					}
					g.DrawLine(pen, left + width * 0.18f, top + height * 0.28f, right - width * 0.18f, top + height * 0.28f);
					using (SolidBrush keyBrush = new SolidBrush(color))
					{
						// Columns are at 23%, 50% and 77% of the width, and rows at 55% and 77% of
						// the height, giving six key dots.
						for (int k = 0; k < 2; k++)
						{
							for (int l = 0; l < 3; l++)
							{
								float keyX = left + width * (0.23f + (float)l * 0.27f);
								float keyY = top + height * (0.55f + (float)k * 0.22f);
								// Keys are fixed 3 pixel dots placed on a 3 by 2 grid in relative
								// positions.
								g.FillEllipse(keyBrush, keyX - 1.5f, keyY - 1.5f, 3f, 3f);
							}
						}
					}
					return;
				}
				case SidebarIconKind.Report:
				{
					// The folded corner is 28% of the width, and it is cut diagonally from the
					// top-right corner of the outline. The left side of the page sits 2 pixels in
					// from the inner box.
					float foldSize = width * 0.28f;
					g.DrawLines(pen, new PointF[]
					{
						new PointF(left + 2f, top),
						new PointF(right - foldSize, top),
						new PointF(right, top + foldSize),
						new PointF(right, bottom),
						new PointF(left + 2f, bottom),
						new PointF(left + 2f, top)
					});
					// These two lines draw the inner edges of the fold, making a small
					// right-angled flap.
					g.DrawLine(pen, right - foldSize, top, right - foldSize, top + foldSize);
					g.DrawLine(pen, right - foldSize, top + foldSize, right, top + foldSize);
					// Two text lines across the lower half of the page, at 52% and 70% of the
					// height.
					g.DrawLine(pen, left + width * 0.2f, top + height * 0.52f, right - width * 0.16f, top + height * 0.52f);
					g.DrawLine(pen, left + width * 0.2f, top + height * 0.7f, right - width * 0.16f, top + height * 0.7f);
					return;
				}
				case SidebarIconKind.QueueList:
				{
					using (SolidBrush rowBrush = new SolidBrush(color))
					{
						// For example, a 28 pixel box with inset 2 gives a 24 pixel area: bullets
						// of 3.36, bars 2.4 thick and rows 8.64 apart, starting at 1.44, 10.08 and
						// 18.72 from the top.
						float bulletSize = Math.Max(3f, width * 0.14f);
						float barThickness = Math.Max(2.2f, height * 0.1f);
						float barLeft = left + width * 0.31f;
						float rowSpacing = height * 0.36f;
						for (int i = 0; i < 3; i++)
						{
							float rowTop = top + height * 0.06f + (float)i * rowSpacing;
							g.FillRectangle(rowBrush, left, rowTop, bulletSize, bulletSize);
							// Each bar is centered vertically on its bullet and runs from 31% of
							// the width to the right edge.
							g.FillRectangle(rowBrush, barLeft, rowTop + (bulletSize - barThickness) / 2f, right - barLeft, barThickness);
						}
					}
					return;
				}
				case SidebarIconKind.PublishFolder:
					// The back path is an open polyline tracing the tab and the top of the back
					// panel. The front path is a closed trapezoid that overlaps the lower part.
					using (GraphicsPath backPath = new GraphicsPath())
					{
						using (GraphicsPath frontPath = new GraphicsPath())
						{
							backPath.StartFigure();
							backPath.AddLine(left + width * 0.08f, top + height * 0.38f, left + width * 0.08f, top + height * 0.24f);
							backPath.AddLine(left + width * 0.08f, top + height * 0.24f, left + width * 0.36f, top + height * 0.24f);
							backPath.AddLine(left + width * 0.36f, top + height * 0.24f, left + width * 0.47f, top + height * 0.39f);
							backPath.AddLine(left + width * 0.47f, top + height * 0.39f, right - width * 0.07f, top + height * 0.39f);
							g.DrawPath(pen, backPath);
							frontPath.StartFigure();
							frontPath.AddLine(left + width * 0.06f, top + height * 0.4f, right - width * 0.05f, top + height * 0.4f);
							frontPath.AddLine(right - width * 0.05f, top + height * 0.4f, right - width * 0.16f, bottom - height * 0.11f);
							frontPath.AddLine(right - width * 0.16f, bottom - height * 0.11f, left + width * 0.15f, bottom - height * 0.11f);
							frontPath.AddLine(left + width * 0.15f, bottom - height * 0.11f, left + width * 0.06f, top + height * 0.4f);
							frontPath.CloseFigure();
							g.DrawPath(pen, frontPath);
						}
					}
					return;
				case SidebarIconKind.PublishCopy:
				{
					// Two rounded pages of the same size, offset right and down, with three text
					// lines on the front page. The last line is shorter than the others.
					using (GraphicsPath backPagePath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(left + width * 0.08f, top + height * 0.05f, width * 0.66f, height * 0.76f)), 3))
					{
						using (GraphicsPath frontPagePath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(left + width * 0.26f, top + height * 0.19f, width * 0.66f, height * 0.76f)), 3))
						{
							g.DrawPath(pen, backPagePath);
							g.DrawPath(pen, frontPagePath);
						}
					}
					g.DrawLine(pen, left + width * 0.39f, top + height * 0.43f, right - width * 0.17f, top + height * 0.43f);
					g.DrawLine(pen, left + width * 0.39f, top + height * 0.6f, right - width * 0.17f, top + height * 0.6f);
					g.DrawLine(pen, left + width * 0.39f, top + height * 0.77f, right - width * 0.24f, top + height * 0.77f);
					return;
				}
				case SidebarIconKind.PublishMonitor:
				{
					// A rounded screen over the top 64% of the height, a stand line down from its
					// center, and a base line.
					using (GraphicsPath screenPath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(left + width * 0.04f, top + height * 0.06f, width * 0.92f, height * 0.64f)), 3))
					{
						g.DrawPath(pen, screenPath);
					}
					g.DrawLine(pen, centerX, top + height * 0.7f, centerX, bottom - height * 0.12f);
					g.DrawLine(pen, left + width * 0.27f, bottom - height * 0.12f, right - width * 0.27f, bottom - height * 0.12f);
					return;
				}
				case SidebarIconKind.PublishUserCheck:
				{
					// A head circle at the upper left, a single Bezier for the shoulders, and a
					// check mark to the right.
					g.DrawEllipse(pen, left + width * 0.22f, top + height * 0.04f, width * 0.3f, height * 0.3f);
					using (GraphicsPath shouldersPath = new GraphicsPath())
					{
						shouldersPath.AddBezier(left + width * 0.07f, bottom - height * 0.1f, left + width * 0.1f, top + height * 0.47f, left + width * 0.63f, top + height * 0.47f, left + width * 0.66f, bottom - height * 0.1f);
						g.DrawPath(pen, shouldersPath);
					}
					g.DrawLines(pen, new PointF[]
					{
						new PointF(left + width * 0.57f, top + height * 0.69f),
						new PointF(left + width * 0.7f, top + height * 0.82f),
						new PointF(right - width * 0.04f, top + height * 0.51f)
					});
					return;
				}
				case SidebarIconKind.PublishCheckCircle:
					// A circle inset 5% with a check mark inside it.
					g.DrawEllipse(pen, left + width * 0.05f, top + height * 0.05f, width * 0.9f, height * 0.9f);
					g.DrawLines(pen, new PointF[]
					{
						new PointF(left + width * 0.25f, centerY),
						new PointF(left + width * 0.43f, top + height * 0.68f),
						new PointF(right - width * 0.2f, top + height * 0.31f)
					});
					return;
				case SidebarIconKind.PublishInfo:
					// A circle inset 5%, a fixed 3.2 pixel filled dot near the top, and a vertical
					// stem below it.
					g.DrawEllipse(pen, left + width * 0.05f, top + height * 0.05f, width * 0.9f, height * 0.9f);
					using (SolidBrush dotBrush = new SolidBrush(color))
					{
						g.FillEllipse(dotBrush, centerX - 1.6f, top + height * 0.24f, 3.2f, 3.2f);
					}
					g.DrawLine(pen, centerX, top + height * 0.45f, centerX, bottom - height * 0.2f);
					return;
				case SidebarIconKind.Settings:
				{
					// Two concentric circles at 40% and 76% of the inner box, with spokes added
					// around the outer one.
					g.DrawEllipse(pen, centerX - width * 0.2f, centerY - height * 0.2f, width * 0.4f, height * 0.4f);
					g.DrawEllipse(pen, centerX - width * 0.38f, centerY - height * 0.38f, width * 0.76f, height * 0.76f);
					for (int j = 0; j < 8; j++)
					{
						// Eight spokes at 45 degree steps run from the outer ring at 38% to 49% of
						// the size.
						double angle = (double)j * 3.1415926535897931 / 4.0;
						float innerX = centerX + (float)Math.Cos(angle) * width * 0.38f;
						float innerY = centerY + (float)Math.Sin(angle) * height * 0.38f;
						float outerX = centerX + (float)Math.Cos(angle) * width * 0.49f;
						float outerY = centerY + (float)Math.Sin(angle) * height * 0.49f;
						g.DrawLine(pen, innerX, innerY, outerX, outerY);
					}
					return;
				}
				case SidebarIconKind.Bell:
					using (GraphicsPath bellPath = new GraphicsPath())
					{
						// Two Bezier curves meet at the top center to form the bell's sides, and a
						// line closes the bottom. A lower half-arc under it marks the clapper.
						bellPath.StartFigure();
						bellPath.AddBezier(left + width * 0.22f, bottom - height * 0.27f, left + width * 0.29f, bottom - height * 0.42f, left + width * 0.28f, top + height * 0.23f, centerX, top + height * 0.16f);
						bellPath.AddBezier(centerX, top + height * 0.16f, right - width * 0.28f, top + height * 0.23f, right - width * 0.29f, bottom - height * 0.42f, right - width * 0.22f, bottom - height * 0.27f);
						bellPath.AddLine(right - width * 0.22f, bottom - height * 0.27f, left + width * 0.22f, bottom - height * 0.27f);
						g.DrawPath(pen, bellPath);
					}
					g.DrawArc(pen, centerX - width * 0.12f, bottom - height * 0.31f, width * 0.24f, height * 0.22f, 0f, 180f);
					return;
				case SidebarIconKind.Headset:
					// An arc from 190 degrees sweeping 160 forms the band over the top. Two
					// rounded cups hang from the middle height, and a small arc with a short line
					// at the lower right forms the mouthpiece.
					g.DrawArc(pen, left + width * 0.12f, top + height * 0.1f, width * 0.76f, height * 0.76f, 190f, 160f);
					using (GraphicsPath leftCupPath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(left + width * 0.08f, centerY, width * 0.2f, height * 0.34f)), 3))
					{
						using (GraphicsPath rightCupPath = RoundedButton.CreateRoundPath(Rectangle.Round(new RectangleF(right - width * 0.28f, centerY, width * 0.2f, height * 0.34f)), 3))
						{
							g.DrawPath(pen, leftCupPath);
							g.DrawPath(pen, rightCupPath);
						}
					}
					g.DrawArc(pen, right - width * 0.34f, bottom - height * 0.27f, width * 0.25f, height * 0.22f, 0f, 90f);
					g.DrawLine(pen, right - width * 0.12f, bottom - height * 0.16f, centerX + width * 0.08f, bottom - height * 0.16f);
					return;
				default:
					return;
				}
			}
		}

		/// <summary>
		/// Maps only the horizontal part of TextAlign onto TextRenderer flags. For example,
		/// BottomRight gives Right with VerticalCenter.
		/// </summary>
		private static TextFormatFlags TextFlagsFromAlign(ContentAlignment align)
		{
			// Text is always a single line with ellipsis. Vertical alignment from TextAlign is
			// ignored and always centered.
			TextFormatFlags textFormatFlags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
			// Any Left alignment gives Left and any Right alignment gives Right. The three Center
			// values fall to the else branch and give HorizontalCenter.
			if (align == ContentAlignment.MiddleLeft || align == ContentAlignment.TopLeft || align == ContentAlignment.BottomLeft)
			{
				textFormatFlags |= TextFormatFlags.Left;
			}
			else if (align == ContentAlignment.MiddleRight || align == ContentAlignment.TopRight || align == ContentAlignment.BottomRight)
			{
				textFormatFlags |= TextFormatFlags.Right;
			}
			else
			{
				textFormatFlags |= TextFormatFlags.HorizontalCenter;
			}
			return textFormatFlags;
		}

		/// <summary>
		/// Returns a new closed path that the caller must dispose; every caller here wraps it in a
		/// using block. The arcs go clockwise from the top-left corner. AddArc joins consecutive
		/// arcs with straight segments, and CloseFigure joins the last arc back to the first.
		/// </summary>
		private static GraphicsPath CreateRoundPath(Rectangle rect, int radius)
		{
			GraphicsPath path = new GraphicsPath();
			// The corner diameter is twice the radius, but no more than the shorter side. For
			// example, a radius of 7 on a 10 pixel tall rectangle gives 10.
			int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(rect.Width, rect.Height)));
			// A diameter of 2 or less falls back to a plain rectangle, which also covers zero or
			// negative radius and empty rectangles.
			if (diameter <= 2)
			{
				// A plain rectangle path keeps tiny rectangles drawable, where arcs of one or two
				// pixels would give no useful rounding.
				path.AddRectangle(rect);
				path.CloseFigure();
				return path;
			}
			// Each arc sits in a diameter-sized square at one corner. When the diameter equals the
			// shorter side, the ends become full semicircles, making a pill shape.
			path.AddArc(rect.Left, rect.Top, diameter, diameter, 180f, 90f);
			path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270f, 90f);
			path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
			path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
			path.CloseFigure();
			return path;
		}

		private static void DrawBottomRoundedBorder(Graphics graphics, Rectangle rect, int radius, Color color, float width)
		{
			// Rectangles 2 pixels or smaller are skipped, since the arc math would give a negative
			// radius.
			if (graphics == null || rect.Width <= 2 || rect.Height <= 2)
			{
				return;
			}
			// The stroke is centered on the path, so pulling the edges in by half the pen width
			// keeps the whole line inside rect. Right and bottom are pulled in one more pixel
			// because Rectangle.Right and Bottom lie just outside the last pixel.
			float penWidth = Math.Max(1f, width);
			float halfPen = penWidth / 2f;
			float left = (float)rect.Left + halfPen;
			float right = (float)rect.Right - halfPen - 1f;
			float bottom = (float)rect.Bottom - halfPen - 1f;
			// The corner radius is clamped to half the inner width or height, and at least 1, so
			// the arcs never cross each other.
			float cornerRadius = Math.Max(1f, Math.Min((float)radius, Math.Min((right - left) / 2f, (bottom - (float)rect.Top) / 2f)));
			float cornerDiameter = cornerRadius * 2f;
			using (GraphicsPath path = new GraphicsPath())
			{
				using (Pen pen = new Pen(color, penWidth))
				{
					pen.StartCap = LineCap.Round;
					pen.EndCap = LineCap.Round;
					pen.LineJoin = LineJoin.Round;
					path.StartFigure();
					// Only the bottom edge and the lower halves of the corners are drawn, as an
					// open figure with round caps, so it blends into the rounded fill.
					path.AddArc(left, bottom - cornerDiameter, cornerDiameter, cornerDiameter, 180f, -90f);
					path.AddLine(left + cornerRadius, bottom, right - cornerRadius, bottom);
					// The right arc runs from 90 degrees back to 0, from the bottom up to the
					// right side. The figure is left open there, so no vertical sides or top edge
					// are drawn.
					path.AddArc(right - cornerDiameter, bottom - cornerDiameter, cornerDiameter, cornerDiameter, 90f, -90f);
					graphics.DrawPath(pen, path);
				}
			}
		}
	}
}
