/*
 * Converts window and screen sizes between device pixels and 96-DPI logical pixels, chooses layout
 * tiers and window sizes, and scales native controls and WebView2 zoom against a fixed reference
 * canvas. AdaptiveDisplayLayout turns sizes into tiers and clamped window sizes.
 * FixedDisplayLayout derives a single fit scale from the client size, and FixedNativeChrome
 * applies that scale to a snapshot of a control tree's original metrics. FixedWebViewScale keeps a
 * zoom value and refresh callback for each browser. MaterialCatalogAsyncPolicy bounds how long a
 * caller waits for a plan refresh task.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>
    /// Helper that limits how long a caller waits on a plan refresh task without cancelling that
    /// task.
    /// </summary>
    internal static class MaterialCatalogAsyncPolicy
    {
        /// <summary>
        /// Returns the refresh result if it finishes within the timeout; otherwise throws
        /// TimeoutException while the refresh keeps running in the background.
        /// </summary>
        internal static async Task<bool> AwaitPlanRefreshAsync(Task<bool> refresh, int timeoutMilliseconds)
        {
            var completed = await Task.WhenAny(refresh, Task.Delay(timeoutMilliseconds));
            if (!ReferenceEquals(completed, refresh))
            {
                // Reading Exception on a later fault marks it observed, so the abandoned task does
                // not surface as an unobserved task exception.
                refresh.ContinueWith(task => { var observed = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException("计划读取等待超时，后台读取仍在继续；请稍后重试。");
            }
            // The task is already complete here, so awaiting yields its result at once or rethrows
            // its exception.
            return await refresh;
        }
    }

    /// <summary>
    /// Sizing rules in logical pixels, where 96 DPI equals scale 1; device sizes are converted
    /// before any boundary is compared.
    /// </summary>
    internal static class AdaptiveDisplayLayout
    {
        /// <summary>
        /// Screen tier boundaries used by ResolveTier: Compact if either side is below 1440x800,
        /// Wide only if both sides reach 1600x900.
        /// </summary>
        internal const int CompactWidthBoundary = 1440;
        internal const int CompactHeightBoundary = 800;
        internal const int WideWidthBoundary = 1600;
        internal const int WideHeightBoundary = 900;
        internal const int IconOnlyWidthBoundary = 960;
        /// <summary>
        /// Default logical window sizes for each tier, used by ComfortableWindowSize.
        /// </summary>
        internal const int CompactWindowLogicalWidth = 1180;
        internal const int CompactWindowLogicalHeight = 720;
        internal const int StandardWindowLogicalWidth = 1320;
        internal const int StandardWindowLogicalHeight = 800;
        internal const int WideWindowLogicalWidth = 1457;
        internal const int WideWindowLogicalHeight = 985;
        /// <summary>
        /// Gap kept between the window and the edge of the work area, converted to device pixels
        /// before use.
        /// </summary>
        internal const int MainWindowOuterMarginLogical = 24;
        internal const int LoginWindowLogicalWidth = 900;
        internal const int LoginWindowLogicalHeight = 560;

        /// <summary>
        /// Any DPI outside 72..768, for example 0, is treated as 96.
        /// </summary>
        internal static int NormalizeDpi(int dpi) { return dpi < 72 || dpi > 768 ? 96 : dpi; }
        /// <summary>
        /// Looked up once; it is null on runtimes whose Control has no DeviceDpi property.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo ControlDeviceDpi = typeof(Control).GetProperty("DeviceDpi");
        /// <summary>
        /// The control's DeviceDpi where the WinForms runtime has it (Mono's has not); otherwise the
        /// DPI of the control's graphics.
        /// </summary>
        internal static int DeviceDpi(Control control)
        {
            if (ControlDeviceDpi != null) return (int)ControlDeviceDpi.GetValue(control, null);
            // The fallback creates a Graphics for the control and disposes it after reading the
            // horizontal DPI.
            using (Graphics graphics = control.CreateGraphics()) return (int)Math.Round(graphics.DpiX);
        }
        /// <summary>
        /// For example, 144 DPI gives 1.5.
        /// </summary>
        internal static float DpiScale(int dpi) { return NormalizeDpi(dpi) / 96f; }
        internal static Size ToLogicalSize(Size deviceSize, int dpi)
        {
            var scale = DpiScale(dpi);
            // Each side is rounded away from zero and floored at 1; for example, 2880x1620 at 144
            // DPI becomes 1920x1080.
            return new Size(Math.Max(1, (int)Math.Round(deviceSize.Width / scale, MidpointRounding.AwayFromZero)), Math.Max(1, (int)Math.Round(deviceSize.Height / scale, MidpointRounding.AwayFromZero)));
        }
        /// <summary>
        /// For example, 24 logical pixels at 144 DPI becomes 36 device pixels; the result is never
        /// below 1.
        /// </summary>
        internal static int ToDevicePixels(int logicalPixels, int dpi) { return Math.Max(1, (int)Math.Round(logicalPixels * DpiScale(dpi), MidpointRounding.AwayFromZero)); }
        /// <summary>
        /// For example, 1920x1080 device pixels at 144 DPI is 1280x720 logical, which is Compact
        /// because the width is below 1440.
        /// </summary>
        internal static AdaptiveDisplayTier ResolveTier(Size deviceSize, int dpi) { var l = ToLogicalSize(deviceSize, dpi); return l.Width < CompactWidthBoundary || l.Height < CompactHeightBoundary ? AdaptiveDisplayTier.Compact : l.Width >= WideWidthBoundary && l.Height >= WideHeightBoundary ? AdaptiveDisplayTier.Wide : AdaptiveDisplayTier.Standard; }
        /// <summary>
        /// Same pattern as ResolveTier, but applied to a window client area with its own
        /// thresholds: below 1240x735 is Compact, and at least 1350x830 is Wide.
        /// </summary>
        internal static AdaptiveDisplayTier ResolveWindowTier(Size deviceClientSize, int dpi) { var l = ToLogicalSize(deviceClientSize, dpi); return l.Width < 1240 || l.Height < 735 ? AdaptiveDisplayTier.Compact : l.Width >= 1350 && l.Height >= 830 ? AdaptiveDisplayTier.Wide : AdaptiveDisplayTier.Standard; }
        /// <summary>
        /// Every tier currently returns 14 percent.
        /// </summary>
        internal static float SidebarWidthPercent(AdaptiveDisplayTier tier)
        {
            switch (tier)
            {
                case AdaptiveDisplayTier.Compact: return 14f;
                case AdaptiveDisplayTier.Wide: return 14f;
                default: return 14f;
            }
        }
        internal static Size DefaultLogicalWindowSize(AdaptiveDisplayTier tier)
        {
            switch (tier)
            {
                case AdaptiveDisplayTier.Compact: return new Size(CompactWindowLogicalWidth, CompactWindowLogicalHeight);
                case AdaptiveDisplayTier.Wide: return new Size(WideWindowLogicalWidth, WideWindowLogicalHeight);
                default: return new Size(StandardWindowLogicalWidth, StandardWindowLogicalHeight);
            }
        }
        /// <summary>
        /// Icon-only mode applies when the logical client width is below 960.
        /// </summary>
        internal static bool ShouldUseIconOnlySidebar(Size deviceClientSize, int dpi) { return ToLogicalSize(deviceClientSize, dpi).Width < IconOnlyWidthBoundary; }
        /// <summary>
        /// The sidebar is compact when the logical client height or the logical sidebar width falls
        /// below the boundary the caller passes in; a sidebar width of 0 or less is treated as 1.
        /// </summary>
        internal static bool ShouldUseCompactSidebar(Size deviceClientSize, int deviceSidebarWidth, int dpi, int compactHeightBoundary, int compactWidthBoundary)
        {
            var logicalClient = ToLogicalSize(deviceClientSize, dpi);
            var logicalSidebar = ToLogicalSize(new Size(Math.Max(1, deviceSidebarWidth), 1), dpi).Width;
            return logicalClient.Height < compactHeightBoundary || logicalSidebar < compactWidthBoundary;
        }
        /// <summary>
        /// Floors of 320x240 device pixels win even when the work area minus the margin is smaller
        /// than that.
        /// </summary>
        internal static Size MinimumWindowSize(Rectangle workingArea, int dpi, Size logicalMinimum)
        {
            var margin = ToDevicePixels(MainWindowOuterMarginLogical, dpi);
            var maxWidth = Math.Max(320, workingArea.Width - margin);
            var maxHeight = Math.Max(240, workingArea.Height - margin);
            // WinForms MinimumSize is in device pixels.  The logical minimum is scaled to
            // device pixels, then it is constrained to the physical work area.
            return new Size(
                Math.Max(320, Math.Min(maxWidth, ToDevicePixels(logicalMinimum.Width, dpi))),
                Math.Max(240, Math.Min(maxHeight, ToDevicePixels(logicalMinimum.Height, dpi))));
        }
        /// <summary>
        /// The tier comes from the work area, not from the current window, so the default size
        /// follows the screen.
        /// </summary>
        internal static Size ComfortableWindowSize(Rectangle workingArea, int dpi, Size logicalDesignMaximum, Size logicalMinimum)
        {
            var tier = ResolveTier(workingArea.Size, dpi);
            return FitLogicalWindowSize(workingArea, dpi, DefaultLogicalWindowSize(tier), logicalDesignMaximum, logicalMinimum);
        }
        /// <summary>
        /// Applies the same fitting as ComfortableWindowSize to a previously stored logical size.
        /// </summary>
        internal static Size RememberedWindowSize(Rectangle workingArea, int dpi, Size logicalPreferred, Size logicalDesignMaximum, Size logicalMinimum)
        {
            return FitLogicalWindowSize(workingArea, dpi, logicalPreferred, logicalDesignMaximum, logicalMinimum);
        }
        /// <summary>
        /// Order matters: the preferred size is first raised to the device minimum, then capped by
        /// the design maximum, so the design maximum beats the minimum when they conflict, and the
        /// final cap keeps the result inside the work area minus the margin.
        /// </summary>
        private static Size FitLogicalWindowSize(Rectangle workingArea, int dpi, Size logicalPreferred, Size logicalDesignMaximum, Size logicalMinimum)
        {
            var deviceMinimum = MinimumWindowSize(workingArea, dpi, logicalMinimum);
            var margin = ToDevicePixels(MainWindowOuterMarginLogical, dpi);
            var maxWidth = Math.Max(320, workingArea.Width - margin);
            var maxHeight = Math.Max(240, workingArea.Height - margin);
            var maxDesignWidth = Math.Min(maxWidth, ToDevicePixels(logicalDesignMaximum.Width, dpi));
            var maxDesignHeight = Math.Min(maxHeight, ToDevicePixels(logicalDesignMaximum.Height, dpi));
            var preferredWidth = Math.Min(maxDesignWidth, Math.Max(deviceMinimum.Width, ToDevicePixels(logicalPreferred.Width, dpi)));
            var preferredHeight = Math.Min(maxDesignHeight, Math.Max(deviceMinimum.Height, ToDevicePixels(logicalPreferred.Height, dpi)));
            return new Size(Math.Max(1, Math.Min(maxWidth, preferredWidth)), Math.Max(1, Math.Min(maxHeight, preferredHeight)));
        }
        /// <summary>
        /// Scales the design size down uniformly to fit, keeping its aspect ratio and never
        /// enlarging it. For example, 900x560 at 96 DPI in an 800x600 work area with margin 24
        /// gives a scale of 776/900 and a size of 776x483.
        /// </summary>
        internal static Size FitFixedLogicalWindowSize(Rectangle workingArea, int dpi, Size logicalDesignSize, int logicalOuterMargin)
        {
            var designWidth = ToDevicePixels(logicalDesignSize.Width, dpi);
            var designHeight = ToDevicePixels(logicalDesignSize.Height, dpi);
            var margin = ToDevicePixels(Math.Max(0, logicalOuterMargin), dpi);
            var maximumWidth = Math.Max(1, workingArea.Width - margin);
            var maximumHeight = Math.Max(1, workingArea.Height - margin);
            var scale = Math.Min(1d, Math.Min(maximumWidth / (double)Math.Max(1, designWidth), maximumHeight / (double)Math.Max(1, designHeight)));
            return new Size(Math.Max(1, Math.Min(workingArea.Width, (int)Math.Round(designWidth * scale))), Math.Max(1, Math.Min(workingArea.Height, (int)Math.Round(designHeight * scale))));
        }
    }

    /// <summary>
    /// Layout measured against one reference canvas of 2176x1422 drawn at 144 DPI.
    /// </summary>
    internal static class FixedDisplayLayout
    {
        internal const double ReferenceWidth = 2176d;
        internal const double ReferenceHeight = 1422d;
        internal const double ReferenceDpi = 144d;
        /// <summary>
        /// Uses the smaller of the width and height ratios so the canvas always fits; for example,
        /// a 1088x900 client gives 0.5. The scale is floored at 0.001.
        /// </summary>
        internal static double FitScale(Size client) { return Math.Max(0.001, Math.Min(Math.Max(1, client.Width) / ReferenceWidth, Math.Max(1, client.Height) / ReferenceHeight)); }
        internal static Rectangle CanvasBounds(Size client) { return new Rectangle(0, 0, Math.Max(1, client.Width), Math.Max(1, client.Height)); }
        /// <summary>
        /// Converts the fit scale to the control's DPI; for example, a 2176x1422 client at 96 DPI
        /// gives 1 * 144 / 96 = 1.5.
        /// </summary>
        internal static double LogicalScale(Size client, int dpi) { return FitScale(client) * ReferenceDpi / AdaptiveDisplayLayout.NormalizeDpi(dpi); }
        /// <summary>
        /// Produces a font in pixels as it would appear at 144 DPI, times the scale; for example, 9
        /// pt at scale 0.5 gives 9 * 2 * 0.5 = 9 px.
        /// </summary>
        internal static Font CreateNativeFont(Font reference, double physicalScale)
        {
            var physicalPoints = reference.SizeInPoints * ReferenceDpi / 72d * physicalScale;
            return new Font(reference.FontFamily, Math.Max(0.1f, (float)physicalPoints), reference.Style, GraphicsUnit.Pixel);
        }
    }

    /// <summary>
    /// Per-browser zoom state held in a ConditionalWeakTable, so an entry lives only as long as its
    /// WebView2.
    /// </summary>
    internal static class FixedWebViewScale
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<WebView2, Reference> references = new System.Runtime.CompilerServices.ConditionalWeakTable<WebView2, Reference>();
        /// <summary>
        /// Zoom starts at 1 until SetReferenceZoom changes it.
        /// </summary>
        private sealed class Reference { internal Action Refresh; internal double Zoom = 1d; }
        /// <summary>
        /// Replaces any earlier callback for this browser.
        /// </summary>
        internal static void Bind(WebView2 browser, Action refresh) { references.GetOrCreateValue(browser).Refresh = refresh; }
        /// <summary>
        /// The zoom is stored before the callback runs, so the callback can read the new value
        /// through ReferenceZoom.
        /// </summary>
        internal static void SetReferenceZoom(WebView2 browser, double zoom)
        {
            var reference = references.GetOrCreateValue(browser);
            reference.Zoom = zoom;
            if (reference.Refresh != null) reference.Refresh();
        }
        /// <summary>
        /// Creates an entry with zoom 1 if the browser was never bound.
        /// </summary>
        internal static double ReferenceZoom(WebView2 browser) { return references.GetOrCreateValue(browser).Zoom; }
    }

    /// <summary>
    /// Snapshots the original layout metrics of a control tree once, then reapplies them multiplied
    /// by a scale, so repeated scaling never compounds.
    /// </summary>
    internal sealed class FixedNativeChrome
    {
        /// <summary>
        /// Unscaled values captured for one control; ScaledFont is the font this class created and
        /// owns.
        /// </summary>
        private sealed class Metric
        {
            internal Control Control; internal Rectangle Bounds; internal Padding Padding; internal Padding Margin; internal Size Minimum, Maximum;
            internal Font Font, ScaledFont; internal float[] Rows, Columns; internal int Radius, Icon, TutorialIconGap; internal float TutorialBorderWidth;
        }
        private readonly Control root; private readonly List<Metric> metrics = new List<Metric>();
        /// <summary>
        /// The -1 values guarantee the first Apply runs.
        /// </summary>
        private double lastScale = -1d; private double lastFontScale = -1d;
        /// <summary>
        /// Only controls present at construction are captured. The fonts created here are disposed
        /// when the root is disposed.
        /// </summary>
        internal FixedNativeChrome(Control control) { root = control; Capture(control); control.Disposed += delegate { foreach (var metric in metrics) if (metric.ScaledFont != null) metric.ScaledFont.Dispose(); }; }
        private void Capture(Control control)
        {
            // WebView2 controls and everything under them are skipped; their scaling goes through
            // FixedWebViewScale.
            if (control is WebView2) return;
            var metric = new Metric { Control = control, Bounds = control.Bounds, Padding = control.Padding, Margin = control.Margin, Minimum = control.MinimumSize, Maximum = control.MaximumSize, Font = control.Font };
            var table = control as TableLayoutPanel;
            if (table != null)
            {
                // Only absolute row and column sizes are scaled; -1 marks percent or auto styles
                // so Apply leaves them alone.
                metric.Rows = table.RowStyles.Cast<RowStyle>().Select(s => s.SizeType == SizeType.Absolute ? s.Height : -1f).ToArray();
                metric.Columns = table.ColumnStyles.Cast<ColumnStyle>().Select(s => s.SizeType == SizeType.Absolute ? s.Width : -1f).ToArray();
            }
            var button = control as RoundedButton;
            if (button != null) { metric.Radius = button.Radius; metric.Icon = button.IconSize; }
            // Only these two named buttons record a gap and border width; a nonzero border width
            // later marks them in Apply.
            if (button != null && (button.Name == "WatchTutorialButton" || button.Name == "LogoutCurrentShopButton")) { metric.TutorialIconGap = button.SidebarIconTextGap; metric.TutorialBorderWidth = button.BorderWidth; }
            var card = control as CardPanel;
            if (card != null) metric.Radius = card.Radius;
            metrics.Add(metric);
            // Recursion is depth-first with each parent before its children, which Apply relies on
            // when resuming layout.
            foreach (Control child in control.Controls) Capture(child);
        }
        internal void Apply(double scale, int dpi)
        {
            var fontScale = scale * 144d / 72d;
            // Skips the work when the scale is unchanged within 0.00001.
            if (Math.Abs(lastScale - scale) < 0.00001d && Math.Abs(lastFontScale - fontScale) < 0.00001d) return;
            lastScale = scale; lastFontScale = fontScale;
            // For example, 24 at scale 0.5 gives 12; the result is never negative.
            Func<int, int> px = n => Math.Max(0, (int)Math.Round(n * scale));
            Func<Padding, Padding> pad = p => new Padding(px(p.Left), px(p.Top), px(p.Right), px(p.Bottom));
            // Replaced fonts are collected and disposed only after every control has switched to
            // its new font.
            var oldFonts = new List<Font>();
            // Layout is suspended on all controls first so intermediate size changes do not
            // trigger repeated layout passes.
            foreach (var metric in metrics) if (!metric.Control.IsDisposed) metric.Control.SuspendLayout();
            foreach (var metric in metrics)
            {
                var control = metric.Control; if (control.IsDisposed) continue;
                if (metric.ScaledFont != null) oldFonts.Add(metric.ScaledFont);
                // The new font is always built from the captured original font, not from the
                // control's current one.
                metric.ScaledFont = FixedDisplayLayout.CreateNativeFont(metric.Font, scale); control.Font = metric.ScaledFont;
                control.Padding = pad(metric.Padding); control.Margin = pad(metric.Margin);
                control.MinimumSize = new Size(px(metric.Minimum.Width), px(metric.Minimum.Height)); control.MaximumSize = new Size(px(metric.Maximum.Width), px(metric.Maximum.Height));
                if (control != root)
                {
                    // Undocked controls and children of a FlowLayoutPanel get full bounds; top or
                    // bottom docked controls get only a height, left or right docked controls only
                    // a width, and other dock styles keep their bounds.
                    if (control.Parent is FlowLayoutPanel || control.Dock == DockStyle.None) control.Bounds = new Rectangle(px(metric.Bounds.X), px(metric.Bounds.Y), Math.Max(1, px(metric.Bounds.Width)), Math.Max(1, px(metric.Bounds.Height)));
                    else if (control.Dock == DockStyle.Top || control.Dock == DockStyle.Bottom) control.Height = Math.Max(1, px(metric.Bounds.Height));
                    else if (control.Dock == DockStyle.Left || control.Dock == DockStyle.Right) control.Width = Math.Max(1, px(metric.Bounds.Width));
                }
                var table = control as TableLayoutPanel;
                if (table != null)
                {
                    // Loops stop at the shorter of the captured and current style lists, and the
                    // -1 markers are skipped.
                    for (int i = 0; i < metric.Rows.Length && i < table.RowStyles.Count; i++) if (metric.Rows[i] >= 0) table.RowStyles[i].Height = (float)(metric.Rows[i] * scale);
                    for (int i = 0; i < metric.Columns.Length && i < table.ColumnStyles.Count; i++) if (metric.Columns[i] >= 0) table.ColumnStyles[i].Width = (float)(metric.Columns[i] * scale);
                }
                var button = control as RoundedButton;
                if (button != null) { button.Radius = px(metric.Radius); button.IconSize = px(metric.Icon); }
                // The border width is scaled as a float without rounding.
                if (button != null && metric.TutorialBorderWidth > 0) { button.SidebarIconTextGap = px(metric.TutorialIconGap); button.BorderWidth = (float)(metric.TutorialBorderWidth * scale); }
                var card = control as CardPanel; if (card != null) card.Radius = px(metric.Radius);
            }
            // Resumes in reverse capture order, so children resume before their parents and the
            // root lays out last.
            for (int i = metrics.Count - 1; i >= 0; i--) if (!metrics[i].Control.IsDisposed) metrics[i].Control.ResumeLayout(true);
            foreach (var font in oldFonts) font.Dispose();
        }
    }
}
