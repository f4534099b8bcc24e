/*
 * Holds the saved-draft data model and the small custom controls used by the AI graphic editor
 * form. The draft classes are plain get/set property bags. AiGraphicDraftProject ties them
 * together through its Product, Analysis, Briefs, Pages and LayerPages members.
 * AiGraphicDraftListItem turns a loaded project, or just its path, into one display line. The
 * controls paint their own glyphs with double buffering. Three of them forward clicks to another
 * control or raise an event. LegacyEditorPosterCanvas keeps its title text and a hidden inline
 * TextBox in step, using the inlineEditing flag to decide which side is the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private sealed partial class EditorPageState
        {
            public bool BackgroundVisible { get; set; }
            public bool TitleLocked { get; set; }
            public bool SubtitleLocked { get; set; }
            public bool ProductLocked { get; set; }
            public bool DecorationLocked { get; set; }
            public bool BackgroundLocked { get; set; }

            /// <summary>
            /// MemberwiseClone makes a shallow copy. The bool flags are copied by value, so
            /// toggling a lock on the clone leaves the original unchanged. Any reference-type
            /// member would be shared between the two objects.
            /// </summary>
            public EditorPageState Clone()
            {
                return (EditorPageState)MemberwiseClone();
            }
        }

        /// <summary>
        /// Root record for one draft. None of its list properties has an initializer, so each stays
        /// null until something assigns it; readers must check for null before iterating.
        /// </summary>
        public sealed class AiGraphicDraftProject
        {
            public int SchemaVersion { get; set; }
            public string ProjectId { get; set; }
            /// <summary>
            /// When this is null, the draft list shows "未命名项目" in its place.
            /// </summary>
            public string ProjectName { get; set; }
            public string AppVersion { get; set; }
            /// <summary>
            /// Kept as a string and parsed by ParseDraftDate when listed. A parsed result of
            /// DateTime.MinValue is shown as "时间未知".
            /// </summary>
            public string UpdatedAt { get; set; }
            /// <summary>
            /// When true, the list entry gets the " · 异常恢复" suffix appended after the time.
            /// </summary>
            public bool NeedsRecovery { get; set; }
            /// <summary>
            /// When this is null, the draft list shows "草稿" in its place.
            /// </summary>
            public string Status { get; set; }
            public int CurrentStage { get; set; }
            public int GenerationPageCount { get; set; }
            public int GenerationCompletedCount { get; set; }
            public int GenerationResumeIndex { get; set; }
            public bool GenerationHasFailure { get; set; }
            public string GenerationCreditError { get; set; }
            public string GenerationSignature { get; set; }
            public string GenerationJobId { get; set; }
            public List<int> GenerationJobPages { get; set; }
            public string CreativePlanSignature { get; set; }
            public int EditorSelectedPage { get; set; }
            public int EditorVersion { get; set; }
            public SharedProductRecord Product { get; set; }
            public AiGraphicDraftAnalysis Analysis { get; set; }
            /// <summary>
            /// Kept as raw JSON text, not as a typed object, next to CreativePlanSignature.
            /// </summary>
            public string CreativePlanJson { get; set; }
            public string PublishCopyJson { get; set; }
            public int PublishTitleCandidateIndex { get; set; }
            public List<AiGraphicDraftBrief> Briefs { get; set; }
            public string GoalType { get; set; }
            public string PlanDirection { get; set; }
            public string UploadPlanName { get; set; }
            public string UploadPlanId { get; set; }
            public string UploadShopName { get; set; }
            public AiGraphicMusicSelection UploadMusic { get; set; }
            public string UserIdea { get; set; }
            public List<string> SelectedScenes { get; set; }
            public string CustomScene { get; set; }
            public string RecommendedStyle { get; set; }
            public string ImageRatio { get; set; }
            public string PrimaryCategory { get; set; }
            public string SecondaryCategory { get; set; }
            public double ClassificationConfidence { get; set; }
            public bool CategoryUserConfirmed { get; set; }
            public string CategorySource { get; set; }
            public string PlatformCategoryId { get; set; }
            public string PlatformCategoryName { get; set; }
            public bool CategoryUserCorrected { get; set; }
            public bool AppliedFallbackRule { get; set; }
            public List<string> ConfirmedFacts { get; set; }
            public List<string> MissingRequiredFields { get; set; }
            public List<string> RiskTags { get; set; }
            public List<string> AllowedImageTemplates { get; set; }
            public List<string> AllowedVideoTemplates { get; set; }
            public List<string> DisabledTemplates { get; set; }
            public List<AiGraphicDraftPage> Pages { get; set; }
            public List<string> GeneratedImageFiles { get; set; }
            public List<string> GeneratedImageUrls { get; set; }
            public List<string> GeneratedBackgroundFiles { get; set; }
            public List<string> GeneratedProductFiles { get; set; }
            public List<string> GeneratedDecorationFiles { get; set; }
            public List<AiGraphicDraftLayerPage> LayerPages { get; set; }
            public string PublishTitle { get; set; }
            public string PublishBody { get; set; }
            public string PublishTags { get; set; }
            public string LastExportDirectory { get; set; }
        }

        public sealed class AiGraphicDraftAnalysis
        {
            /// <summary>
            /// The two Json strings sit beside typed fields such as SellingPoints, so both a raw
            /// and a structured form of the analysis can be stored.
            /// </summary>
            public string ProductProfileJson { get; set; }
            public string SellingPointsJson { get; set; }
            public string ProductType { get; set; }
            public string Category { get; set; }
            public string AppearanceSummary { get; set; }
            public string TargetAudience { get; set; }
            public List<string> SellingPoints { get; set; }
            public List<string> UsageScenarios { get; set; }
        }

        public sealed class AiGraphicDraftBrief
        {
            public int Index { get; set; }
            public string ConceptName { get; set; }
            public string Objective { get; set; }
            public string PrimarySellingPoint { get; set; }
            public string Scene { get; set; }
            public string Composition { get; set; }
            public string Camera { get; set; }
            public string Lighting { get; set; }
            public string Palette { get; set; }
            public string Headline { get; set; }
            public string Subcopy { get; set; }
            public string TextZone { get; set; }
            public string Differentiation { get; set; }
            /// <summary>
            /// Holds the brief's JSON text alongside the individual fields above.
            /// </summary>
            public string RawJson { get; set; }
        }

        /// <summary>
        /// Layout of one editor page. Title, subtitle, product and decoration each get an
        /// X/Y/Width/Height box. Those four plus the background each get a visible flag and a
        /// locked flag.
        /// </summary>
        public sealed class AiGraphicDraftPage
        {
            public int Index { get; set; }
            public string TitleText { get; set; }
            public string SubtitleText { get; set; }
            public string FontFamilyName { get; set; }
            public float TitleFontSize { get; set; }
            public bool BoldTitle { get; set; }
            /// <summary>
            /// Text colour is a single int rather than a Color value, so it must be converted back
            /// before painting.
            /// </summary>
            public int TextColorArgb { get; set; }
            public int TextAlignment { get; set; }
            public float TitleX { get; set; }
            public float TitleY { get; set; }
            public float TitleWidth { get; set; }
            public float TitleHeight { get; set; }
            public float SubtitleX { get; set; }
            public float SubtitleY { get; set; }
            public float SubtitleWidth { get; set; }
            public float SubtitleHeight { get; set; }
            public float ProductX { get; set; }
            public float ProductY { get; set; }
            public float ProductWidth { get; set; }
            public float ProductHeight { get; set; }
            public float DecorationX { get; set; }
            public float DecorationY { get; set; }
            public float DecorationWidth { get; set; }
            public float DecorationHeight { get; set; }
            public bool TitleVisible { get; set; }
            public bool SubtitleVisible { get; set; }
            public bool ProductVisible { get; set; }
            public bool DecorationVisible { get; set; }
            public bool BackgroundVisible { get; set; }
            public bool TitleLocked { get; set; }
            public bool SubtitleLocked { get; set; }
            public bool ProductLocked { get; set; }
            public bool DecorationLocked { get; set; }
            public bool BackgroundLocked { get; set; }
        }

        /// <summary>
        /// Repeats the text, style and box fields of AiGraphicDraftPage, but is keyed by Slot
        /// instead of Index. It adds quality, verification and retry fields. It has no visible or
        /// locked flags, so those survive only on AiGraphicDraftPage.
        /// </summary>
        public sealed class AiGraphicDraftLayerPage
        {
            public int Slot { get; set; }
            public bool IndependentLayers { get; set; }
            public string QualityStatus { get; set; }
            public int QualityScore { get; set; }
            public bool ReviewRequired { get; set; }
            public string VerificationStatus { get; set; }
            public string ProductCutoutStatus { get; set; }
            public string BackgroundStatus { get; set; }
            public string IdentityStatus { get; set; }
            public string LayerCompleteness { get; set; }
            public string SafetyStatus { get; set; }
            /// <summary>
            /// Count of background retries kept per slot.
            /// </summary>
            public int BackgroundRetryCount { get; set; }
            public List<string> QualityIssues { get; set; }
            public string TitleText { get; set; }
            public string SubtitleText { get; set; }
            public string FontFamilyName { get; set; }
            public float TitleFontSize { get; set; }
            public bool BoldTitle { get; set; }
            public int TextColorArgb { get; set; }
            public int TextAlignment { get; set; }
            public float TitleX { get; set; }
            public float TitleY { get; set; }
            public float TitleWidth { get; set; }
            public float TitleHeight { get; set; }
            public float SubtitleX { get; set; }
            public float SubtitleY { get; set; }
            public float SubtitleWidth { get; set; }
            public float SubtitleHeight { get; set; }
            public float ProductX { get; set; }
            public float ProductY { get; set; }
            public float ProductWidth { get; set; }
            public float ProductHeight { get; set; }
            public float DecorationX { get; set; }
            public float DecorationY { get; set; }
            public float DecorationWidth { get; set; }
            public float DecorationHeight { get; set; }
        }

        /// <summary>
        /// Pairs a draft's path with its loaded project, which may be null. ToString supplies the
        /// text that WinForms list controls show for items that have no DisplayMember.
        /// </summary>
        private sealed class AiGraphicDraftListItem
        {
            public string ProjectPath { get; set; }
            public AiGraphicDraftProject Project { get; set; }

            public override string ToString()
            {
                // With no loaded project, the entry shows the name of the folder that holds
                // ProjectPath. For a ProjectPath of C:\drafts\abc\project.json, GetDirectoryName
                // gives C:\drafts\abc and GetFileName then gives "abc".
                if (Project == null)
                {
                    return Path.GetFileName(Path.GetDirectoryName(ProjectPath));
                }

                DateTime updated = DouyinAiGraphicCleanForm.ParseDraftDate(Project.UpdatedAt);
                // The time uses a month-day hour:minute format with no year, so entries from
                // different years can look alike.
                string time = updated == DateTime.MinValue ? "时间未知" : updated.ToString("MM-dd HH:mm");
                string suffix = Project.NeedsRecovery ? " · 异常恢复" : string.Empty;
                // Builds the line from the name, status and time, with null name and status
                // replaced by defaults. A project with both null, an unknown time and
                // NeedsRecovery set shows as "未命名项目  ｜  草稿  ｜  时间未知 · 异常恢复".
                return (Project.ProjectName ?? "未命名项目") + "  ｜  " + (Project.Status ?? "草稿") + "  ｜  " + time + suffix;
            }
        }

        /// <summary>
        /// A Panel with double buffering and repaint on resize turned on. UserPaint together with
        /// AllPaintingInWmPaint moves background erasing into the paint pass, which removes the
        /// separate erase step that causes flicker.
        /// </summary>
        private sealed class BufferedPanel : Panel
        {
            public BufferedPanel()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
        }

        /// <summary>
        /// The same buffering setup as BufferedPanel, applied to a TableLayoutPanel.
        /// </summary>
        private sealed class BufferedTableLayoutPanel : TableLayoutPanel
        {
            public BufferedTableLayoutPanel()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
        }

        /// <summary>
        /// Paints a downward arrow and opens the linked ComboBox's dropdown when clicked. It can
        /// act as a clickable arrow beside that combo box.
        /// </summary>
        private sealed class AiGraphicDropIndicator : Control
        {
            private readonly ComboBox owner;

            public AiGraphicDropIndicator(ComboBox owner)
            {
                this.owner = owner;
                BackColor = AppTheme.Panel;
                Cursor = Cursors.Hand;
                TabStop = false;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(BackColor);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The arrow is 46% of the width clamped to 10–14 px, and 30% of the height clamped
                // to 6–8 px. For a 24×24 control this gives 11.04 wide and 7.2 high. The extra 0.5
                // on cy nudges it half a pixel down.
                float arrowW = Math.Max(10f, Math.Min(14f, Width * 0.46f));
                float arrowH = Math.Max(6f, Math.Min(8f, Height * 0.30f));
                float cx = Width / 2f;
                float cy = Height / 2f + 0.5f;
                // Two top corners plus a bottom centre point make the triangle point down.
                PointF[] arrow = new PointF[]
                {
                    new PointF(cx - arrowW / 2f, cy - arrowH / 2f),
                    new PointF(cx + arrowW / 2f, cy - arrowH / 2f),
                    new PointF(cx, cy + arrowH / 2f)
                };
                using (SolidBrush brush = new SolidBrush(AppTheme.Text))
                {
                    e.Graphics.FillPolygon(brush, arrow);
                }
            }

            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);
                // The owner may be null, already disposed or disabled. In each case the click does
                // nothing, so a disabled combo box cannot be opened through the indicator.
                if (owner == null || owner.IsDisposed || !owner.Enabled)
                {
                    return;
                }
                // Focus comes before DroppedDown so the open list belongs to the focused combo box
                // and keyboard input goes to it.
                owner.Focus();
                owner.DroppedDown = true;
            }
        }

        /// <summary>
        /// Paints a magnifier glyph and moves focus to its linked TextBox when clicked. The IBeam
        /// cursor matches the text box it stands for.
        /// </summary>
        private sealed class AiGraphicSearchIndicator : Control
        {
            private readonly TextBox owner;

            public AiGraphicSearchIndicator(TextBox owner)
            {
                this.owner = owner;
                BackColor = AppTheme.Panel;
                Cursor = Cursors.IBeam;
                TabStop = false;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.Clear(BackColor);
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // The lens is 48% of the height clamped to 10–12 px. The handle is 45% of the
                // lens, but at least 4.5 px. The glyph is centred on its visual width, lens plus
                // the handle's horizontal reach. At height 22: lens 10.56, handle 4.752, visual
                // width about 13.98.
                float lensSize = Math.Max(10f, Math.Min(12f, Height * 0.48f));
                float handleLength = Math.Max(4.5f, lensSize * 0.45f);
                float visualWidth = lensSize + handleLength * 0.72f;
                float left = (Width - visualWidth) / 2f;
                float top = (Height - lensSize) / 2f - 0.5f;

                using (Pen pen = new Pen(AppTheme.Muted, 2.15f))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    e.Graphics.DrawEllipse(pen, left, top, lensSize, lensSize);
                    // The handle starts at 79% across the lens box, on the lower-right diagonal.
                    // Dividing by √2 gives equal x and y steps, so the 45° stroke is handleLength
                    // long.
                    float handleX = left + lensSize * 0.79f;
                    float handleY = top + lensSize * 0.79f;
                    float unit = handleLength / (float)Math.Sqrt(2.0);
                    e.Graphics.DrawLine(pen, handleX, handleY, handleX + unit, handleY + unit);
                }
            }

            protected override void OnClick(EventArgs e)
            {
                base.OnClick(e);
                // Only gives focus to the text box. It does not change the text or start a search.
                if (owner != null && !owner.IsDisposed && owner.Enabled)
                {
                    owner.Focus();
                }
            }
        }

        /// <summary>
        /// Shows a green circle with a white tick while Active is true. Otherwise it paints nothing
        /// beyond the base background.
        /// </summary>
        private sealed class AiGraphicProductReadIndicator : Control
        {
            private bool active;

            public bool Active
            {
                get { return active; }
                // Repaints only when the value really changes, so setting the same value
                // repeatedly costs nothing.
                set
                {
                    if (active == value)
                    {
                        return;
                    }
                    active = value;
                    Invalidate();
                }
            }

            public AiGraphicProductReadIndicator()
            {
                BackColor = Color.FromArgb(250, 252, 255);
                TabStop = false;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (!active)
                {
                    return;
                }

                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The circle fits the smaller side minus 2 px, clamped to 16–20 px. A 24×24
                // control gives 22, clamped to 20. Below 18 px the 16 px minimum is larger than
                // the control and the edges are clipped.
                float size = Math.Max(16f, Math.Min(20f, Math.Min(Width - 2f, Height - 2f)));
                float left = (Width - size) / 2f;
                float top = (Height - size) / 2f;
                using (SolidBrush brush = new SolidBrush(AppTheme.Success))
                {
                    e.Graphics.FillEllipse(brush, left, top, size, size);
                }

                using (Pen pen = new Pen(Color.White, 2.25f))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    float centerX = left + size / 2f;
                    float centerY = top + size / 2f;
                    // The three points form the tick: a short stroke down to the lower middle,
                    // then a longer stroke up to the right. All are scaled to the circle size.
                    e.Graphics.DrawLines(pen, new PointF[]
                    {
                        new PointF(centerX - size * 0.25f, centerY),
                        new PointF(centerX - size * 0.06f, centerY + size * 0.18f),
                        new PointF(centerX + size * 0.28f, centerY - size * 0.20f)
                    });
                }
            }
        }

        /// <summary>
        /// Draws an eye when built with eye=true, otherwise a lock. Active starts true. A left
        /// click flips it and raises ActiveChanged. Setting Active in code only repaints and raises
        /// no event, so the owner can sync state without getting callbacks back.
        /// </summary>
        private sealed class EditorLayerActionIcon : Control
        {
            private readonly bool eyeIcon;
            private bool active = true;

            public event EventHandler ActiveChanged;

            public bool Active
            {
                get { return active; }
                set
                {
                    if (active == value)
                    {
                        return;
                    }
                    active = value;
                    Invalidate();
                }
            }

            public EditorLayerActionIcon(bool eye)
            {
                eyeIcon = eye;
                DoubleBuffered = true;
                Cursor = Cursors.Hand;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                // Flips the field directly rather than through the setter. The click therefore
                // always repaints and always raises ActiveChanged.
                active = !active;
                Invalidate();
                if (ActiveChanged != null)
                {
                    ActiveChanged(this, EventArgs.Empty);
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // A darker grey means active and a pale grey means inactive. The same colour is
                // used for both the eye and the lock.
                Color iconColor = active ? Color.FromArgb(96, 109, 130) : Color.FromArgb(188, 198, 214);
                // Stroke width is 8% of the smaller side, at least 1.2 px. A 20×20 icon draws at
                // 1.6 px.
                using (Pen pen = new Pen(iconColor, Math.Max(1.2f, Math.Min(Width, Height) * 0.08f)))
                {
                    if (eyeIcon)
                    {
                        // The eye outline width is the smaller of Width−2 and 1.45×Height, clamped
                        // to 10–18. Its height is 56% of that, at least 7. For 24×20: min(22,
                        // 29)=22, clamped to 18, giving a height of 10.08. A 4.4 px pupil is
                        // filled at the centre.
                        float eyeWidth = Math.Max(10f, Math.Min(18f, Math.Min(Width - 2f, Height * 1.45f)));
                        float eyeHeight = Math.Max(7f, eyeWidth * 0.56f);
                        float left = (Width - eyeWidth) / 2f;
                        float top = (Height - eyeHeight) / 2f;
                        g.DrawEllipse(pen, left, top, eyeWidth, eyeHeight);
                        using (SolidBrush brush = new SolidBrush(iconColor))
                        {
                            g.FillEllipse(brush, Width / 2f - 2.2f, Height / 2f - 2.2f, 4.4f, 4.4f);
                        }
                    }
                    else
                    {
                        // The lock body is min(Width−4, 0.78×Height) wide, clamped to 9–15, and
                        // 40% of the height tall, at least 8. Its top edge sits at 47% of the
                        // height. For 20×20: width 15, height 8, top 9.4.
                        float lockWidth = Math.Max(9f, Math.Min(15f, Math.Min(Width - 4f, Height * 0.78f)));
                        float lockHeight = Math.Max(8f, Height * 0.40f);
                        float left = (Width - lockWidth) / 2f;
                        float top = Height * 0.47f;
                        g.DrawRectangle(pen, left, top, lockWidth, lockHeight);
                        // Starting at 180° and sweeping 180° draws the upper half of an ellipse
                        // above the body, which forms the shackle.
                        g.DrawArc(pen, left + lockWidth * 0.18f, top - lockHeight * 0.86f, lockWidth * 0.64f, lockHeight * 1.25f, 180, 180);
                    }
                }
            }
        }

        /// <summary>
        /// A static thumbnail: a tinted fill, the product image fitted without cropping, then a
        /// thin border. Nothing repaints by itself when ProductImage changes; the owner must call
        /// Invalidate.
        /// </summary>
        private sealed class EditorPagePreview : Control
        {
            public Image ProductImage { get; set; }
            public string TitleText { get; set; }

            public EditorPagePreview()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // Inset by 1 px for the border. The Max(1, …) keeps the size positive even when
                // the control is 0 or 1 px wide.
                RectangleF rect = new RectangleF(1, 1, Math.Max(1, Width - 2), Math.Max(1, Height - 2));
                using (SolidBrush back = new SolidBrush(Color.FromArgb(252, 242, 244)))
                {
                    g.FillRectangle(back, rect);
                }
                if (ProductImage != null)
                {
                    DrawImageContain(g, ProductImage, rect);
                }
                using (Pen pen = new Pen(Color.FromArgb(226, 213, 218)))
                {
                    // Subtracting 1 from the width and height keeps the right and bottom border
                    // lines inside the rectangle. GDI+ DrawRectangle covers one pixel past the
                    // given size.
                    g.DrawRectangle(pen, rect.X, rect.Y, Math.Max(0, rect.Width - 1), Math.Max(0, rect.Height - 1));
                }
            }

            private static void DrawImageContain(Graphics g, Image image, RectangleF destination)
            {
                // Skips images with no pixels. Without this check the ratio below would divide by
                // zero.
                if (image == null || image.Width <= 0 || image.Height <= 0)
                {
                    return;
                }
                // Using the smaller of the two scale factors keeps the aspect ratio and fits the
                // whole image inside. A 200×100 image in a 100×100 area gets ratio 0.5, becomes
                // 100×50, and is centred with a 25 px top offset.
                float ratio = Math.Min(destination.Width / image.Width, destination.Height / image.Height);
                float width = image.Width * ratio;
                float height = image.Height * ratio;
                RectangleF target = new RectangleF(destination.X + (destination.Width - width) / 2f, destination.Y + (destination.Height - height) / 2f, width, height);
                g.DrawImage(image, target, new RectangleF(0, 0, image.Width, image.Height), GraphicsUnit.Pixel);
            }
        }

        private sealed partial class LegacyEditorPosterCanvas : Control
        {
            /// <summary>
            /// Reads and writes of the title go through the setter below, which keeps the inline
            /// editor in step and repaints.
            /// </summary>
            public Image ProductImage { get; set; }
            private string titleText = string.Empty;
            /// <summary>
            /// Null becomes empty, and an unchanged value returns early. The setter never raises
            /// TitleTextChanged, so setting the title in code does not look like a user edit.
            /// </summary>
            public string TitleText
            {
                get { return titleText; }
                set
                {
                    string next = value ?? string.Empty;
                    if (titleText == next)
                    {
                        return;
                    }
                    titleText = next;
                    // Copies into the editor only when no inline edit is running, so the user's
                    // typing and caret are not replaced mid-edit. The editor's TextChanged handler
                    // ignores changes while inlineEditing is false, so this copy does not echo
                    // back.
                    if (!inlineEditing && inlineTitleEditor != null && inlineTitleEditor.Text != titleText)
                    {
                        inlineTitleEditor.Text = titleText;
                    }
                    Invalidate();
                }
            }
            public string SubtitleText { get; set; }
            public bool AutoWrapTitle { get; set; }
            public bool AutoFitTitle { get; set; }
            public event EventHandler TitleSelected;
            public event EventHandler TitleTextChanged;
            public event EventHandler TitleDeleted;

            /// <summary>
            /// Set to RectangleF.Empty by ResetTitleBounds. BeginTextEditing calls
            /// EnsureTitleBounds before it raises TitleSelected.
            /// </summary>
            private RectangleF titleBounds;
            private bool dragging;
            private Point dragOrigin;
            private bool titleSelected;
            /// <summary>
            /// BeginTextEditing sets this to true. EndTextEditing sets it to the caller's
            /// keepTextVisible argument.
            /// </summary>
            public bool TextContentVisible { get; private set; }
            public bool EditModeActive { get; private set; }
            private readonly TextBox inlineTitleEditor;
            /// <summary>
            /// Decides which way text flows. While true, the editor's text drives titleText; while
            /// false, the TitleText setter pushes text into the editor.
            /// </summary>
            private bool inlineEditing;
            private string inlineEditOriginal = string.Empty;
            private Font inlineTitleFont;

            public LegacyEditorPosterCanvas()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardDoubleClick | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Default;
                AutoWrapTitle = true;
                AutoFitTitle = true;
                // The font uses GraphicsUnit.Pixel, so its size stays 12 px whatever the display
                // DPI. The canvas holds this reference and the editor shares it.
                inlineTitleFont = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel);
                // Starts hidden. AcceptsReturn lets plain Enter insert a line break, which is why
                // committing uses Ctrl+Enter. MaxLength 30 limits what the user types, but does
                // not limit text assigned in code through the TitleText setter.
                inlineTitleEditor = new TextBox
                {
                    Visible = false,
                    Multiline = true,
                    AcceptsReturn = true,
                    WordWrap = true,
                    MaxLength = 30,
                    BorderStyle = BorderStyle.None,
                    BackColor = Color.FromArgb(255, 246, 247),
                    ForeColor = Color.FromArgb(26, 26, 26),
                    Font = inlineTitleFont,
                    ScrollBars = ScrollBars.None
                };
                // Writes the field directly rather than through TitleText. This avoids pushing the
                // text back into the editor and keeps the caret in place. It then raises the
                // change notification and repaints, so the poster updates as the user types.
                inlineTitleEditor.TextChanged += delegate
                {
                    if (!inlineEditing)
                    {
                        return;
                    }
                    titleText = inlineTitleEditor.Text;
                    OnTitleTextChanged();
                    Invalidate();
                };
                // Escape cancels and Ctrl+Enter commits. SuppressKeyPress stops the key from
                // reaching the TextBox, so Ctrl+Enter does not also add a line break.
                inlineTitleEditor.KeyDown += delegate(object sender, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Escape)
                    {
                        CancelInlineEdit();
                        e.SuppressKeyPress = true;
                    }
                    else if (e.KeyCode == Keys.Return && e.Control)
                    {
                        CommitInlineEdit();
                        e.SuppressKeyPress = true;
                    }
                };
                // Leaving the editor, for example by clicking elsewhere, commits rather than
                // discards. The inlineEditing check skips the commit when the editor was already
                // closed by a key.
                inlineTitleEditor.LostFocus += delegate
                {
                    if (inlineEditing)
                    {
                        CommitInlineEdit();
                    }
                };
                // The editor is a child of the canvas, so it is placed in canvas coordinates and
                // drawn above the poster.
                Controls.Add(inlineTitleEditor);
            }

            /// <summary>
            /// Commits any open edit first, so typed text is kept before the bounds are cleared.
            /// Selection is then left on only when edit mode is active.
            /// </summary>
            public void ResetTitleBounds()
            {
                CommitInlineEdit();
                titleBounds = RectangleF.Empty;
                titleSelected = EditModeActive;
            }

            /// <summary>
            /// Turns on text display and edit mode and selects the title before making sure it has
            /// bounds. Listeners notified through TitleSelected therefore see a selected title with
            /// bounds. The event fires on every call, even if editing was already on.
            /// </summary>
            public void BeginTextEditing()
            {
                TextContentVisible = true;
                EditModeActive = true;
                titleSelected = true;
                EnsureTitleBounds();
                if (TitleSelected != null)
                {
                    TitleSelected(this, EventArgs.Empty);
                }
                Invalidate();
            }

            /// <summary>
            /// Commits before hiding the editor so text still being typed is saved. Then it clears
            /// edit mode, selection and any drag in progress. keepTextVisible decides whether the
            /// text layer still shows afterwards.
            /// </summary>
            public void EndTextEditing(bool keepTextVisible)
            {
                CommitInlineEdit();
                TextContentVisible = keepTextVisible;
                EditModeActive = false;
                titleSelected = false;
                dragging = false;
                // Hidden here as well as in the commit, so the editor does not stay visible after
                // editing ends.
                inlineTitleEditor.Visible = false;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }
    }
}
