/*
 * Adds a "watch tutorial" entry point: a styled button for native screens and, for WebView2 pages,
 * an injected embedded script whose posted message opens the tutorial for that page's feature.
 * Watch walks a control tree, follows controls added later, and hooks each WebView2 once its core
 * is ready. Attach re-injects the button script after every navigation and listens for the open
 * message. FeatureForAddress maps a page address to a feature code and gates both injection and
 * message handling. Open either sends the user to an external guide in the shell browser or shows
 * one shared player window, reusing it for the same feature and replacing it for another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal static class TutorialUi
    {
        /// <summary>
        /// Weak tables mark controls and web views already hooked, so repeated Watch or Attach
        /// calls add no duplicate handlers, and the tables do not keep disposed controls alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> watched = new ConditionalWeakTable<Control, object>();
        private static readonly ConditionalWeakTable<WebView2, object> attached = new ConditionalWeakTable<WebView2, object>();
        /// <summary>
        /// The one open player window. Open reuses or replaces it, and it is cleared when that
        /// window closes.
        /// </summary>
        private static TutorialPlayerForm player;
        private static readonly string[] LegacyFeatureCodes = { "home", "qianchuan-account", "selection-center", "one-cut", "material-generate", "material-upload", "material-upload-history", "ai-graphic", "ai-video", "audio-remix", "video-batch", "graphic-download", "auto-plan", "roi-calculator" };
        internal static bool UsesNewPlayer { get { return BrandRuntime.AppId == "qianchuan-auto" || (BrandRuntime.Current.BrandId == "oem-renvibex" || BrandRuntime.Current.BrandId == "pelvefen"); } }
        /// <summary>
        /// Builds a new 15-entry array on each read: the 14 legacy codes plus the watermark
        /// feature. Callers therefore cannot alter a shared list.
        /// </summary>
        internal static string[] FeatureCodes { get { return new List<string>(LegacyFeatureCodes) { "video-watermark" }.ToArray(); } }
        /// <summary>
        /// Converts CSS pixels to device pixels at a fixed 150% scale (144/96). Math.Round uses
        /// banker's rounding, so 19 gives 28.5, which rounds to 28, while 120 gives exactly 180.
        /// </summary>
        internal static int NativePixels(double cssPixels) { return (int)Math.Round(cssPixels * 144.0 / 96.0); }
        internal static Button CreateButton()
        {
            return new RoundedButton
            {
                Name = "WatchTutorialButton",
                Text = "观看教程",
                AccessibleName = "观看当前功能的视频教程",
                AutoSize = false,
                Size = new Size(NativePixels(120), NativePixels(38)),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(23, 101, 242),
                Font = AppTheme.WeightedFont(10.5f, 650),
                Cursor = Cursors.Hand,
                Radius = NativePixels(9),
                BorderWidth = 1.5f,
                BorderColor = Color.FromArgb(121, 166, 255),
                ActiveOutlineColor = Color.FromArgb(62, 124, 244),
                HoverBackColor = Color.FromArgb(243, 247, 255),
                DownBackColor = Color.FromArgb(243, 247, 255),
                SidebarIcon = SidebarIconKind.Video,
                IconSize = NativePixels(19),
                SidebarIconTextGap = NativePixels(8),
                CenterSidebarIconAndText = true,
                UseCompactTextPadding = true,
                IconForeColor = Color.FromArgb(23, 101, 242),
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
        }
        internal static void Watch(Control control)
        {
            if (control == null || control.IsDisposed) return;
            object seen;
            // Each control is hooked only once. The ControlAdded handler catches children added
            // later, and the loop covers children already present.
            if (watched.TryGetValue(control, out seen)) return;
            watched.Add(control, new object());
            control.ControlAdded += delegate(object sender, ControlEventArgs e) { Watch(e.Control); };
            foreach (Control child in control.Controls) Watch(child);
            WebView2 web = control as WebView2;
            if (web == null) return;
            // A web view may be watched before or after its core exists. The event covers a later
            // successful initialization and the check below covers one already done; Attach's own
            // table stops the two from hooking twice.
            web.CoreWebView2InitializationCompleted += delegate(object sender, CoreWebView2InitializationCompletedEventArgs e) { if (e.IsSuccess) Attach(web); };
            if (web.CoreWebView2 != null) Attach(web);
        }
        internal static string FeatureForAddress(string address)
        {
            Uri uri;
            // Relative or malformed addresses map to no feature.
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri)) return null;
            if (uri.IsFile)
            {
                // A local file counts only when it is the bundled AI-graphic page under the app's
                // assets folder, compared as full paths ignoring case.
                string index = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "ai-graphic-web", "index.html"));
                return string.Equals(Path.GetFullPath(uri.LocalPath), index, StringComparison.OrdinalIgnoreCase) ? "ai-graphic" : null;
            }
            // Web pages must use HTTPS on the default port with no user info, so an explicit port
            // such as 8443 or a user:password prefix gives null.
            if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo)) return null;
            foreach (string feature in FeatureCodes)
            {
                // The host must be exactly a feature code followed by a fixed local suffix. The
                // auto-plan code is skipped, so its pages get neither the button nor the open
                // message.
                if (feature != "auto-plan" && string.Equals(uri.Host, feature + ".dorberel.local", StringComparison.OrdinalIgnoreCase)) return feature;
            }
            return null;
        }
        private static void Attach(WebView2 web)
        {
            object seen;
            if (web.IsDisposed || web.CoreWebView2 == null || attached.TryGetValue(web, out seen)) return;
            attached.Add(web, new object());
            // A new document loses the previous script, so the script is injected after every
            // navigation. Nothing awaits this handler, so its exceptions are caught and logged
            // here.
            web.CoreWebView2.NavigationCompleted += async delegate { try { await InjectAsync(web); } catch (Exception exception) { BrowserStability.Log("event-boundary", exception); } };
            web.CoreWebView2.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e)
            {
                string feature = FeatureForAddress(e.Source);
                // The sender's document and the page now shown must map to the same feature, so a
                // message from a frame or page of another feature is ignored.
                if (feature == null || feature != FeatureForAddress(web.CoreWebView2.Source)) return;
                try
                {
                    // Only a JSON object whose type field is the open request acts. Anything else,
                    // including unparsable JSON, is dropped.
                    Dictionary<string, object> message = new JavaScriptSerializer().DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
                    object type;
                    // The owner is the top-level form if there is one, otherwise the form found up
                    // the parent chain.
                    if (message != null && message.TryGetValue("type", out type) && Convert.ToString(type) == "cb-tutorial-open") Open(web.TopLevelControl as Form ?? web.FindForm(), feature);
                }
                catch (Exception) { }
            };
            // A view already showing a page when attached gets the script now rather than at its
            // next navigation.
            if (!string.IsNullOrEmpty(web.CoreWebView2.Source)) InjectAsync(web);
        }
        private static async Task InjectAsync(WebView2 web)
        {
            // Only recognized feature pages get the button script. A disposed view or a failed
            // script run is ignored.
            try { if (!web.IsDisposed && web.CoreWebView2 != null && FeatureForAddress(web.CoreWebView2.Source) != null) await BrowserStability.ExecuteScriptWithTimeoutAsync(web.CoreWebView2, ReadResource("button.js")); } catch (Exception) { }
        }
        internal static string ReadResource(string file)
        {
            // Resources are named by the Tutorials prefix plus the file name. A missing resource
            // throws rather than yielding empty text.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QianchuanAuto.Tutorials." + file))
            {
                if (stream == null) throw new FileNotFoundException("教程组件缺失", file);
                using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
        internal static string ExternalTutorialUrl()
        {
            // The Uri constructor throws if the origin is not a valid absolute URI. Trailing
            // slashes are trimmed before the comparison, so a path of "/oem/velribex/" also
            // matches.
            Uri api = new Uri(TutorialPlayerForm.ApiOrigin());
            // Only an API origin whose path is "/oem/velribex" switches to the external guide.
            // Every other origin uses the built-in player.
            return api.AbsolutePath.TrimEnd('/') == "/oem/velribex" ? "https://tutorials.example/guide/video-tutorial" : null;
        }
        internal static void Open(Form owner, string feature)
        {
            // An unknown feature code opens nothing.
            if (Array.IndexOf(FeatureCodes, feature) < 0) return;
            string externalUrl = ExternalTutorialUrl();
            if (externalUrl != null)
            {
                // Shell execution hands the address to the default browser. If that fails, the
                // link is shown in a notice so it can be copied.
                try { Process.Start(new ProcessStartInfo { FileName = externalUrl, UseShellExecute = true }); }
                catch (Exception) { InlineWorkspaceFeedback.Notice(owner, "无法打开浏览器，请复制以下链接到浏览器中查看教程：\n\n" + externalUrl, "观看教程", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                return;
            }
            // Only one player exists at a time. For the same feature, the current window is
            // brought forward: restored if minimized, re-owned and re-centered. For another
            // feature, it is closed and a new one is built.
            if (player != null && !player.IsDisposed)
            {
                if (player.FeatureCode == feature)
                {
                    if (owner != null && !owner.IsDisposed) player.Owner = owner;
                    if (player.WindowState == FormWindowState.Minimized) player.WindowState = FormWindowState.Normal;
                    player.CenterOverOwner();
                    player.Activate();
                    return;
                }
                player.Close();
            }
            player = new TutorialPlayerForm(feature);
            TutorialPlayerForm current = player;
            // The captured reference lets a replaced window that closes later leave its successor
            // in place.
            current.FormClosed += delegate { if (ReferenceEquals(player, current)) player = null; };
            if (owner != null && !owner.IsDisposed) current.Show(owner);
            else current.Show();
        }
    }
}
