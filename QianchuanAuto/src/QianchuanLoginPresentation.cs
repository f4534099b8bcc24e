/*
 * Adds a zoom toolbar above the window's embedded browser while a login page is shown, and applies
 * the chosen zoom to whichever WebView2 the currentView callback returns. Each view it touches
 * gets a PreviousPresentation holding its original zoom and gesture settings. These are put back
 * when the toolbar or window is hidden, when the window is disposed, or when Restore is called.
 * Views whose browser core is not ready yet receive their settings once initialization completes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    // Keep the official Qianchuan login page readable inside the smaller in-app
    // viewport.
    internal sealed class QianchuanLoginPresentation : IDisposable {
        private readonly Form window;
        private readonly Func<WebView2> currentView;
        /// <summary>
        /// Zoom recorded as the original for a view that had no CoreWebView2 when it was first
        /// touched.
        /// </summary>
        private readonly double backgroundZoom;
        /// <summary>
        /// Offered scales. A list index equals the combo box index, and index 2 (1.25) matches the
        /// starting ZoomFactor.
        /// </summary>
        private readonly double[] scales = new double[] { 1.0, 1.1, 1.25, 1.5, 1.75 };
        private readonly ComboBox zoomChoice;
        /// <summary>
        /// A key is present while Apply has changed that view and Restore has not yet undone it.
        /// </summary>
        private readonly Dictionary<WebView2, PreviousPresentation> previous = new Dictionary<WebView2, PreviousPresentation>();

        internal readonly Control Toolbar;
        internal bool IsDisposed { get; private set; }
        internal double ZoomFactor { get; private set; }

        internal QianchuanLoginPresentation(Form window, Func<WebView2> currentView, double backgroundZoom) {
            this.window = window;
            this.currentView = currentView;
            this.backgroundZoom = backgroundZoom;
            ZoomFactor = 1.25;
            float dpi;
            // Scales pixel sizes by DPI: at 144 DPI the factor is 1.5, so the 48-pixel toolbar
            // becomes 72 pixels.
            using (Graphics graphics = window.CreateGraphics()) dpi = graphics.DpiX / 96f;
            Func<int, int> scaled = delegate(int value) { return (int)Math.Round(value * dpi); };
            var bar = new TableLayoutPanel {
                Name = "QianchuanLoginPresentationToolbar", Dock = DockStyle.Top, Height = scaled(48),
                BackColor = Color.FromArgb(248, 250, 255), Padding = new Padding(scaled(16), scaled(6), scaled(16), scaled(6)),
                ColumnCount = 2, RowCount = 1, Margin = Padding.Empty
            };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, scaled(205)));
            var notice = new Label {
                Text = "请在官方页面完成登录，成功后自动同步账户",
                Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = System.Drawing.Color.FromArgb(104, 125, 158), AutoEllipsis = true,
                Font = new Font("Microsoft YaHei UI", 9.5f), Margin = Padding.Empty
            };
            var controls = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false, Margin = Padding.Empty, Padding = new Padding(0, scaled(2), 0, 0)
            };
            controls.Controls.Add(new Label {
                Text = "页面缩放", AutoSize = false, Width = scaled(80), Height = scaled(30),
                Font = notice.Font, ForeColor = notice.ForeColor,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = Padding.Empty
            });
            zoomChoice = new ComboBox {
                Name = "QianchuanLoginZoom", DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
                Width = scaled(110), Font = new Font("Microsoft YaHei UI", 10f), ForeColor = Color.FromArgb(23, 101, 242),
                BackColor = System.Drawing.Color.White, Margin = new Padding(0, scaled(2), 0, 0), AccessibleName = "登录页面显示比例"
            };
            foreach (double value in scales) zoomChoice.Items.Add((value * 100).ToString("0") + "%");
            zoomChoice.SelectedIndex = 2;
            zoomChoice.SelectedIndexChanged += delegate {
                // SelectedIndex is -1 when nothing is selected, and indexing scales with it would
                // throw.
                if (zoomChoice.SelectedIndex < 0) return;
                ZoomFactor = scales[zoomChoice.SelectedIndex];
                Apply(currentView());
            };
            controls.Controls.Add(zoomChoice);
            bar.Controls.Add(notice, 0, 0); bar.Controls.Add(controls, 1, 0);
            // Sending the toolbar to the back of the z-order makes WinForms dock it first, so it
            // takes the whole top edge.
            Toolbar = bar; window.Controls.Add(bar); bar.SendToBack();
            // Hiding either the toolbar or the window returns every touched view to its earlier
            // look; disposing the window disposes this object.
            bar.VisibleChanged += ToolbarVisibleChanged;
            window.VisibleChanged += WindowVisibleChanged;
            window.Disposed += WindowDisposed;
        }

        internal void Apply(WebView2 view) {
            if (IsDisposed || view == null || view.IsDisposed) return;
            PreviousPresentation state;
            // Originals are recorded only the first time a view is seen, so repeated calls do not
            // record the zoom this class set.
            if (!previous.TryGetValue(view, out state)) {
                state = new PreviousPresentation { Zoom = view.CoreWebView2 == null ? backgroundZoom : view.ZoomFactor };
                previous.Add(view, state);
                // A view that is created but not yet initialized has no settings; this handler
                // finishes the job once its core is ready.
                view.CoreWebView2InitializationCompleted += ViewInitialized;
            }
            // Turn off the page's own zoom gestures and apply the chosen scale.
            // Both are reverted on restore.
            if (view.CoreWebView2 != null) {
                var settings = view.CoreWebView2.Settings;
                // Gesture settings are captured separately because the core may only appear after
                // the first Apply.
                if (!state.SettingsCaptured) {
                    state.SettingsCaptured = true;
                    state.ZoomControl = settings.IsZoomControlEnabled;
                    state.PinchZoom = settings.IsPinchZoomEnabled;
                }
                settings.IsZoomControlEnabled = false; settings.IsPinchZoomEnabled = false;
            }
            view.ZoomFactor = ZoomFactor;
        }

        private void ViewInitialized(object sender, Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs args) {
            var view = sender as WebView2;
            // Skips failed initialization, views that are no longer current, and views that were
            // already restored.
            if (args.IsSuccess && view == currentView() && previous.ContainsKey(view)) Apply(view);
        }

        internal void Restore(WebView2 view) {
            if (view == null) return;
            PreviousPresentation state;
            if (!previous.TryGetValue(view, out state)) return;
            // The entry is removed and the handler detached before the disposed check, so a
            // disposed view still leaves nothing behind.
            previous.Remove(view);
            view.CoreWebView2InitializationCompleted -= ViewInitialized;
            if (view.IsDisposed) return;
            view.ZoomFactor = state.Zoom;
            // Gesture settings are put back only if they were captured; otherwise only the zoom is
            // reset.
            if (view.CoreWebView2 != null && state.SettingsCaptured) {
                view.CoreWebView2.Settings.IsZoomControlEnabled = state.ZoomControl;
                view.CoreWebView2.Settings.IsPinchZoomEnabled = state.PinchZoom;
            }
        }

        private void RestoreAll() {
            // Iterates over a copy because Restore removes entries from previous.
            foreach (WebView2 value in new List<WebView2>(previous.Keys)) Restore(value);
        }

        private void WindowVisibleChanged(object sender, EventArgs args) { if (!window.Visible) RestoreAll(); }
        private void ToolbarVisibleChanged(object sender, EventArgs args) { if (!Toolbar.Visible) RestoreAll(); }
        private void WindowDisposed(object sender, EventArgs args) { Dispose(); }

        public void Dispose() {
            if (IsDisposed) return;
            // Views are restored before IsDisposed is set. After that, Apply ignores calls and a
            // second Dispose returns at once.
            RestoreAll(); IsDisposed = true;
            Toolbar.VisibleChanged -= ToolbarVisibleChanged;
            window.VisibleChanged -= WindowVisibleChanged; window.Disposed -= WindowDisposed;
        }

        private sealed class PreviousPresentation {
            internal double Zoom;
            internal bool SettingsCaptured, ZoomControl, PinchZoom;
        }
    }
}
