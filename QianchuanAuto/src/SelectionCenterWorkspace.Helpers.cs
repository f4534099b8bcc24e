/*
 * Provides the helpers of the selection workspace: readers for JSON dictionaries sent by page
 * scripts, URL rules for the commerce and video hosts, and guards for the main and detail WebView2
 * browsers. It also keeps a back stack and a login gate, merges captured rows by id, and turns
 * assistant-page commands into save, export, copy, video extraction and mapping. These members
 * share the partial class's fields, mainly navigationHistory, the loginGateLocked,
 * dedicatedLoginPending and logoutInProgress flags, capturedItems and lastSnapshot, and
 * extensionItems, which is tied to extensionItemsUrl. Most methods touch WinForms controls or
 * WebView2 cores, so they are meant to run on the UI thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    // The workspace's helpers that the recovered pieces call but do not hold (JSON reading,
    // page scripts, address rules, login gate, capture merging, assistant commands).
    internal sealed partial class SelectionCenterWorkspace
    {
        /// <summary>
        /// Time the page last reported a login challenge. CanRecognizeSelectionLogin waits two
        /// seconds after it. MinValue means none has been seen, so recognition is not held back at
        /// startup.
        /// </summary>
        private DateTime loginChallengeSeenUtc = DateTime.MinValue;
        /// <summary>
        /// URL of the document whose rows are held in extensionItems. An envelope from a different
        /// document clears those rows, and MergeCurrentExtensionItems only merges them into a
        /// capture of the same document.
        /// </summary>
        private string extensionItemsUrl = string.Empty;
        /// <summary>
        /// Makes sure the FormClosing handler is attached only once, however often
        /// AttachSelectionLoginClosing runs.
        /// </summary>
        private bool selectionLoginClosingAttached;

        // ---- JSON values of the page scripts ----
        internal static string DictionaryString(Dictionary<string, object> data, string key)
        {
            object value;
            // A missing dictionary, key, entry or null value gives an empty string, so callers can
            // Trim or compare without null checks. Bools become lowercase "true" and "false"
            // instead of bool.ToString's "True". Numbers use the invariant culture, so a double
            // 1.5 gives "1.5" even where the local culture writes a comma.
            if (data == null || key == null || !data.TryGetValue(key, out value) || value == null) return string.Empty;
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts a real bool, or a value whose invariant text bool.TryParse accepts ("true",
        /// "FALSE"). Anything else gives false, including the number 1, because "1" is not a bool
        /// literal.
        /// </summary>
        internal static bool DictionaryBool(Dictionary<string, object> data, string key)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value) || value == null) return false;
            if (value is bool) return (bool)value;
            bool parsed;
            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) && parsed;
        }

        /// <summary>
        /// Parses through DictionaryString as a double, so "12.7" and "1e3" are accepted. The cast
        /// truncates toward zero: 12.7 gives 12 and -3.9 gives -3. Text that does not parse, NaN, a
        /// missing key, and values at or beyond the int limits (the bounds are exclusive) all give
        /// 0.
        /// </summary>
        internal static int DictionaryInt(Dictionary<string, object> data, string key)
        {
            double parsed;
            return double.TryParse(DictionaryString(data, key), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                && parsed > int.MinValue && parsed < int.MaxValue ? (int)parsed : 0;
        }

        /// <summary>
        /// Returns null when the data is null, the key is missing, or the value is not a nested
        /// JSON object (for example an array or a string), so every caller must check for null.
        /// </summary>
        internal static Dictionary<string, object> DictionaryObject(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Never returns null. A value that is already an IList&lt;object&gt; comes back as the
        /// same list object, so edits through it reach the dictionary. Other enumerables are copied
        /// into a new list. Strings are excluded because a string is enumerable and would otherwise
        /// break into single characters.
        /// </summary>
        internal static IList<object> DictionaryList(Dictionary<string, object> data, string key)
        {
            object value;
            if (data == null || !data.TryGetValue(key, out value) || value == null) return new List<object>();
            IList<object> list = value as IList<object>;
            if (list != null) return list;
            IEnumerable items = value as IEnumerable;
            return items != null && !(value is string) ? items.Cast<object>().ToList() : new List<object>();
        }

        /// <summary>
        /// Converts each element with the invariant culture, drops null or blank ones, and trims
        /// the rest. For example [" a ", null, "", 5] becomes ["a", "5"].
        /// </summary>
        internal static List<string> DictionaryStringList(Dictionary<string, object> data, string key)
        {
            return DictionaryList(data, key)
                .Select(value => Convert.ToString(value, CultureInfo.InvariantCulture))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .ToList();
        }

        /// <summary>
        /// Null becomes empty. The cut counts UTF-16 code units, so "abcdef" with maximum 4 gives
        /// "abcd", and a cut can fall between the two halves of a surrogate pair.
        /// </summary>
        internal static string LimitSelectionText(string value, int maximum)
        {
            value = value ?? string.Empty;
            return value.Length <= maximum ? value : value.Substring(0, maximum);
        }

        /// <summary>ExecuteScriptAsync returns JSON: a string result is unquoted, "null" is empty.</summary>
        internal string DecodeScriptString(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || raw.Trim() == "null") return string.Empty;
            raw = raw.Trim();
            // A JSON string literal is deserialized so that escapes such as \" and \n are
            // resolved. Any other JSON (a number, true, an object) comes back as its raw text, so
            // 42 gives "42".
            return raw[0] == '"' ? serializer.Deserialize<string>(raw) ?? string.Empty : raw;
        }

        /// <summary>
        /// Looks in assets/selection-center under the application's base directory. A missing file
        /// throws FileNotFoundException, and a file over 1048576 bytes throws InvalidDataException
        /// before it is read, so the caller sees an exception instead of an empty or partial
        /// script.
        /// </summary>
        private static string ReadSelectionScript(string name)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "selection-center", name);
            if (!File.Exists(path)) throw new FileNotFoundException("选品页面脚本缺失：" + name, path);
            if (new FileInfo(path).Length > 1048576L) throw new InvalidDataException("选品页面脚本超过读取上限：" + name);
            return File.ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>The insight template must carry its item placeholder; anything else is incompatible.</summary>
        private static string ApplyProductInsightFilterHooks(string template)
        {
            // The placeholder check is ordinal and case-sensitive. The template comes back
            // unchanged, with the placeholder still in it.
            if (string.IsNullOrWhiteSpace(template) || template.IndexOf("__DORBEREL_INSIGHT_ITEM__", StringComparison.Ordinal) < 0)
                throw new InvalidDataException("增强查看模板缺少商品占位符");
            return template;
        }

        /// <summary>
        /// The four request values are serialized with serializer, so they enter the script as an
        /// escaped JSON object literal, and null becomes "".
        /// </summary>
        private string BuildProductInsightOpenScript(string filterSource, string insightSource, string pageUrl, string requestId, string documentId, string productId)
        {
            string request = serializer.Serialize(new Dictionary<string, object>
            {
                { "pageUrl", pageUrl ?? string.Empty }, { "requestId", requestId ?? string.Empty },
                { "documentId", documentId ?? string.Empty }, { "productId", productId ?? string.Empty }
            });
            // The script returns 'cancelled' when location.href no longer equals the requested
            // pageUrl, so it does nothing once the page has moved on. The filter source runs as
            // statements followed by "\n;", so a last line without a semicolon or ending in a //
            // comment cannot swallow the return. The insight source is wrapped in parentheses and
            // its value becomes the script result.
            return "(() => { const request = " + request + "; if (location.href !== request.pageUrl) return 'cancelled'; "
                + (filterSource ?? string.Empty) + "\n; return (" + insightSource + "); })()";
        }

        /// <summary>
        /// A request counts as current only if all of these hold: its generation still equals
        /// insightOpenGeneration, the control is not disposed, core is still the main browser's
        /// CoreWebView2 rather than a replaced one, and that core's Source matches pageUrl exactly.
        /// The Source comparison is ordinal and includes query and fragment.
        /// </summary>
        private bool IsProductInsightRequestCurrent(CoreWebView2 core, int generation, string pageUrl)
        {
            return generation == insightOpenGeneration && !IsDisposed && core != null && browser != null
                && ReferenceEquals(core, browser.CoreWebView2) && string.Equals(core.Source, pageUrl, StringComparison.Ordinal);
        }

        /// <summary>
        /// Accepts only ASCII digits '0' to '9', from 1 to 32 of them. "12345" passes; "12a", ""
        /// and a 33-digit string fail. MapCurrentCompassPageAsync uses this to pick which rows to
        /// map.
        /// </summary>
        private static bool IsNumericPlatformId(string value)
        {
            return !string.IsNullOrEmpty(value) && value.Length <= 32 && value.All(c => c >= '0' && c <= '9');
        }

        /// <summary>
        /// Returns the last path segment after trailing slashes are trimmed, so "/api/v1/list/"
        /// gives "list". A path with no slash comes back whole, and null gives "".
        /// </summary>
        private static string DescribeDiagnosticEndpoint(string path)
        {
            string trimmed = (path ?? string.Empty).TrimEnd('/');
            int slash = trimmed.LastIndexOf('/');
            return slash >= 0 ? trimmed.Substring(slash + 1) : trimmed;
        }

        /// <summary>
        /// Null and bools become the fixed words used in diagnostic text. Because ParseSnapshot
        /// also formats metrics here, a metric value true is stored as that word, not as "true".
        /// Other values use the invariant culture.
        /// </summary>
        private static string FormatDiagnosticValue(object value)
        {
            if (value == null) return "空";
            if (value is bool) return (bool)value ? "是" : "否";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the disposable from UiPageLifetime.KeepAlive. ShowProductMapping holds it in a
        /// using block across its await, so it lasts for the whole mapping.
        /// </summary>
        private IDisposable KeepSelectionPageAlive()
        {
            return UiPageLifetime.KeepAlive(this);
        }

        private static Image LoadBrandImage(string fileName)
        {
            return BrandRuntime.LoadImage(fileName);
        }

        /// <summary>
        /// kind picks one of three fill colours by Math.Abs(kind) % 3, so 4 picks the second and -2
        /// the third. Math.Abs throws OverflowException for int.MinValue. The outline square sits
        /// at a quarter inset: for 100x80 it is (25, 20, 50, 40). The caller owns the returned
        /// bitmap and must dispose it.
        /// </summary>
        private static Bitmap CreateSamplePreviewThumbnail(int kind, int width, int height)
        {
            Color[] colors = { Color.FromArgb(220, 236, 255), Color.FromArgb(226, 247, 234), Color.FromArgb(255, 240, 222) };
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Brush brush = new SolidBrush(colors[Math.Abs(kind) % colors.Length]))
            using (Pen pen = new Pen(Color.FromArgb(160, 185, 220), 2f))
            {
                g.Clear(Color.White);
                g.FillRectangle(brush, 0, 0, width, height);
                g.DrawRectangle(pen, width / 4, height / 4, width / 2, height / 2);
            }
            return bitmap;
        }

        // ---- page addresses ----
        private static Uri ParseHttps(string url)
        {
            Uri uri;
            // Accepts only absolute https URIs; http, relative or malformed text gives null. Every
            // URL predicate below is built on this, so each of them rejects anything that is not
            // https.
            return Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;
        }

        private static bool IsDouyinCommerceUrl(string url)
        {
            Uri uri = ParseHttps(url);
            // Matches the apex host exactly or any subdomain. The leading dot in the suffix means
            // a host that only ends in the same letters, with no dot before them, does not match.
            return uri != null && (uri.Host.Equals("jinritemai.com", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".jinritemai.com", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsLoginUrl(string url)
        {
            Uri uri = ParseHttps(url);
            // Looks for "login" anywhere in the path, ignoring case, so /login and /user/Login/qr
            // both match. The query string is not examined, and the host is not checked.
            return uri != null && uri.AbsolutePath.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsCompassUrl(Uri uri)
        {
            // Requires the exact host, with no subdomain. A null uri gives false, so callers can
            // pass the result of ParseHttps straight in.
            return uri != null && uri.Host.Equals("compass.jinritemai.com", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSelectionMarketUrl(string url)
        {
            Uri uri = ParseHttps(url);
            // A prefix test, so /shop/chance/list matches, and so does any path that merely starts
            // with the same letters.
            return IsCompassUrl(uri) && uri.AbsolutePath.StartsWith("/shop/chance", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCompassRankListUrl(string url)
        {
            Uri uri = ParseHttps(url);
            // Matches "rank" anywhere in the path. Together with IsCompassProductDetailUrl, this
            // decides whether a detail page opens in the overlay.
            return IsCompassUrl(uri) && uri.AbsolutePath.IndexOf("rank", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsCompassProductDetailUrl(string url)
        {
            Uri uri = ParseHttps(url);
            // Matches "detail" anywhere in the path, ignoring case.
            return IsCompassUrl(uri) && uri.AbsolutePath.IndexOf("detail", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsSameSelectionDocument(string left, string right)
        {
            Uri a, b;
            if (!Uri.TryCreate(left ?? string.Empty, UriKind.Absolute, out a) || !Uri.TryCreate(right ?? string.Empty, UriKind.Absolute, out b)) return false;
            return Uri.Compare(a, b, UriComponents.SchemeAndServer | UriComponents.PathAndQuery, UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static bool IsRankVideoResponseRequest(Uri requestUri, string method)
        {
            // Only GET or POST requests whose path is under /compass_api/ and contains "video"
            // match. The host is not checked here.
            return requestUri != null && (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) || string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                && requestUri.AbsolutePath.StartsWith("/compass_api/", StringComparison.OrdinalIgnoreCase)
                && requestUri.AbsolutePath.IndexOf("video", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string PlatformIdFromUrl(string url)
        {
            Uri uri = ParseHttps(url);
            if (uri == null) return string.Empty;
            string host = uri.Host.ToLowerInvariant();
            if (host == "compass.jinritemai.com") return "compass";
            if (host == "buyin.jinritemai.com") return "buyin";
            if (host.EndsWith("jinritemai.com")) return "fxg";
            if (host == "douyin.com" || host.EndsWith(".douyin.com")) return "douyin";
            return string.Empty;
        }

        private static string PlatformFromUrl(string url)
        {
            // Maps each platform id to its display label. A buyin URL gets the alliance label only
            // while IsSelectionNavigationTargetActive reports the alliance page; any unknown id
            // falls back to the generic label.
            switch (PlatformIdFromUrl(url))
            {
                case "compass": return "电商罗盘";
                case "buyin": return IsSelectionNavigationTargetActive(AllianceSelectionUrl, url) ? "精选联盟" : "巨量百应";
                case "fxg": return "抖店";
                case "douyin": return "抖音";
                default: return "选品";
            }
        }

        private bool IsCurrentSelectionEvent(object sender, WebView2 view)
        {
            // Events from a CoreWebView2 that is no longer the view's current core, or that arrive
            // after the view or the workspace is disposed, are ignored. Every browser event
            // handler below starts with this check.
            return sender != null && view != null && !view.IsDisposed && !IsDisposed && ReferenceEquals(sender, view.CoreWebView2);
        }

        private bool SelectionActuallyVisible
        {
            get
            {
                Form form = FindForm();
                // Needs the control to be visible and its owning form to be visible and not
                // minimized. With no form it is false. idlePolicy.CanRelease uses this to decide
                // whether the page may be released.
                return !IsDisposed && Visible && form != null && form.Visible && form.WindowState != FormWindowState.Minimized;
            }
        }

        // ---- browsers ----
        private void ShowSelectionLoading(string text)
        {
            // Skips a missing or disposed label. BringToFront keeps the loading text above the
            // browsers.
            if (selectionLoading == null || selectionLoading.IsDisposed) return;
            selectionLoading.Text = text ?? string.Empty;
            selectionLoading.Visible = true;
            selectionLoading.BringToFront();
        }

        private void RegisterSelectionIdleBrowser(WebView2 view)
        {
            // Does nothing until the core exists. Each call adds a new tracker, and
            // UpdateSelectionLifecycleAsync asks every tracker whether it is busy.
            if (view != null && view.CoreWebView2 != null) idleBrowserActivities.Add(new SelectionIdleBrowserActivity(view.CoreWebView2));
        }

        private void ObserveSelectionProcess(WebView2 view)
        {
            // Before the core exists nothing is registered. The reason given to the callback is
            // logged, wrapped in an InvalidOperationException, under "selection-browser-process".
            if (view == null || view.CoreWebView2 == null) return;
            BrowserStability.Register(view.CoreWebView2, reason =>
                BrowserStability.Log("selection-browser-process", new InvalidOperationException(reason)));
        }

        private void AttachSelectionLoginClosing()
        {
            Form form = FindForm();
            // The handler reads the browser field when the form closes, not when it is attached,
            // so it reports whichever browser is live at that time.
            if (selectionLoginClosingAttached || form == null) return;
            selectionLoginClosingAttached = true;
            form.FormClosing += delegate { if (browser != null && !browser.IsDisposed) ApplicationBrowserEnvironment.ControllerClosing(browser); };
        }

        private async Task ConfigureSelectionPlatformBrowserAsync(WebView2 view, bool primary)
        {
            // Only the primary browser restores a remembered login. A failure is logged and not
            // rethrown, so browser setup goes on without the restored login.
            if (!primary || !rememberedSelectionLogin) return;
            try { await ApplicationBrowserEnvironment.RestoreLoginAsync(view); }
            catch (Exception ex) { BrowserStability.Log("selection-login-restore", ex); }
        }

        private async Task UpdateSelectionLifecycleAsync(DateTime now)
        {
            // The page counts as busy during capture, mapping or logout, or while any registered
            // browser tracker reports activity at now.
            bool busy = assistantCaptureBusy || assistantMappingBusy || allianceMappingBusy || logoutInProgress
                || idleBrowserActivities.Any(activity => activity.Busy(now));
            if (!idlePolicy.CanRelease(browserReady && ControlConsoleOptions.Current.SelectionIdleRelease, SelectionActuallyVisible, busy, now)) return;
            // browserReady is cleared before blanking starts, so Navigate and the navigation
            // buttons refuse work while both browsers are emptied. selectionResumeAssistant
            // records that the assistant has to be resumed afterwards.
            browserReady = false;
            selectionResumeAssistant = true;
            await BlankSelectionBrowserAsync(browser);
            await BlankSelectionBrowserAsync(detailBrowser);
            UpdatePlatformNavigationAvailability();
        }

        private bool RestoreSelectionNavigationAfterIdle()
        {
            if (navigationHistory.Count == 0 || browser == null || browser.CoreWebView2 == null) return false;
            // Peek rather than Pop, so the restored page stays on the stack as the current entry.
            // It returns false when the stack is empty or the browser is not initialized.
            browser.CoreWebView2.Navigate(navigationHistory.Peek());
            return true;
        }

        private void BrowserNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!IsCurrentSelectionEvent(sender, browser)) return;
            Uri target;
            // Only https, about: and data: may load in the main browser. Anything else, including
            // http, file, custom schemes or text that is not a URI, is cancelled before the
            // generation counter moves.
            if (!Uri.TryCreate(e.Uri ?? string.Empty, UriKind.Absolute, out target) || (target.Scheme != Uri.UriSchemeHttps && target.Scheme != "about" && target.Scheme != "data"))
            {
                e.Cancel = true;
                return;
            }
            // Each accepted navigation bumps the generation, so ObserveSelectionLoginChallenge can
            // drop reports from earlier pages.
            browserNavigationGeneration++;
            browserNavigationInProgress = true;
            UpdateNavigationBackButton();
        }

        private void BrowserNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (!IsCurrentSelectionEvent(sender, browser)) return;
            // New windows are never created. An https target loads in the main browser instead,
            // and any other target is dropped.
            e.Handled = true;
            if (ParseHttps(e.Uri) != null) browser.CoreWebView2.Navigate(e.Uri);
        }

        private void DetailBrowserNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!IsCurrentSelectionEvent(sender, detailBrowser)) return;
            // The detail browser may only load https commerce-host pages or about: pages; every
            // other navigation is cancelled.
            if (!IsDouyinCommerceUrl(e.Uri) && !(e.Uri ?? string.Empty).StartsWith("about:", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
        }

        private void DetailBrowserNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The status label only changes while the overlay is shown: green on success, red on
            // failure.
            if (!IsCurrentSelectionEvent(sender, detailBrowser) || !compassDetailOverlayVisible) return;
            browserStateLabel.Text = e.IsSuccess ? "●  商品详情已打开" : "●  商品详情加载失败";
            browserStateLabel.ForeColor = e.IsSuccess ? Color.FromArgb(18, 168, 90) : Color.FromArgb(220, 76, 76);
        }

        private void DetailBrowserNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (!IsCurrentSelectionEvent(sender, detailBrowser)) return;
            // Popups from the detail page are never opened; a commerce-host target replaces the
            // detail page instead.
            e.Handled = true;
            if (IsDouyinCommerceUrl(e.Uri)) detailBrowser.CoreWebView2.Navigate(e.Uri);
        }

        private static bool ShouldOpenCompassDetailInOverlay(string currentSource, string detailUrl)
        {
            // The overlay is used only when a rank-list page opens a product detail page. Other
            // detail links load in the main browser.
            return IsCompassRankListUrl(currentSource) && IsCompassProductDetailUrl(detailUrl);
        }

        private void OpenCompassDetailOverlay(string detailUrl)
        {
            // Does nothing until the detail browser is ready. The flag is set before navigating so
            // that UpdateNavigationBackButton enables Back, and Back then just hides the overlay
            // while the list page stays loaded underneath.
            if (!detailBrowserReady || detailBrowser == null || detailBrowser.CoreWebView2 == null) return;
            compassDetailOverlayVisible = true;
            detailBrowser.Visible = true;
            detailBrowser.BringToFront();
            detailBrowser.CoreWebView2.Navigate(detailUrl);
            UpdateNavigationBackButton();
        }

        private void ShowPlatformBrowser()
        {
            // The request is recorded even when the browser is missing. An open overlay is closed
            // before the main browser is brought to the front.
            platformBrowserRequested = true;
            if (browser == null || browser.IsDisposed) return;
            if (compassDetailOverlayVisible && detailBrowser != null && !detailBrowser.IsDisposed)
            {
                compassDetailOverlayVisible = false;
                detailBrowser.Visible = false;
            }
            browser.BringToFront();
        }

        private void Navigate(string url)
        {
            // Refuses silently while the browser is not ready, the login gate is locked, logout is
            // blocked, the core is missing, or the URL is not https. This keeps every caller
            // behind the login gate.
            if (!browserReady || loginGateLocked || selectionLogoutBlocked || browser == null || browser.CoreWebView2 == null || ParseHttps(url) == null) return;
            ShowPlatformBrowser();
            browser.CoreWebView2.Navigate(url);
        }

        private void NavigateSelectionView(string view)
        {
            // The keywords are matched case-insensitively to fixed addresses. Any other text is
            // treated as a URL, and it is opened only if it is https on a known platform host.
            switch ((view ?? string.Empty).ToLowerInvariant())
            {
                case "compass": Navigate(SelectionProductListUrl); break;
                case "buyin": Navigate(BuyinWorkspaceUrl); break;
                case "alliance": Navigate(AllianceSelectionUrl); break;
                case "douyin": Navigate(DouyinWebUrl); break;
                default: if (!string.IsNullOrEmpty(PlatformIdFromUrl(view))) Navigate(view); break;
            }
        }

        private void ShowSelectionMarket()
        {
            ShowPlatformBrowser();
            // Unlike Navigate, this checks only that the core exists, not browserReady or the
            // login gate.
            if (browser != null && browser.CoreWebView2 != null) browser.CoreWebView2.Navigate(SelectionProductListUrl);
        }

        private void TrackUserNavigation(string url)
        {
            // Login pages and non-https URLs never enter the history, so Back cannot return to a
            // login screen.
            if (ParseHttps(url) == null || IsLoginUrl(url)) return;
            // Only the top entry is compared, so the sequence A, B, A still pushes A a second
            // time, while reloading A twice in a row pushes it once.
            if (navigationHistory.Count > 0 && string.Equals(navigationHistory.Peek(), url, StringComparison.Ordinal)) return;
            navigationHistory.Push(url);
        }

        private void NavigateBackOneLevel()
        {
            // An open overlay takes priority, and Back only closes it.
            if (compassDetailOverlayVisible)
            {
                ShowPlatformBrowser();
                UpdateNavigationBackButton();
                return;
            }
            // At least two entries are needed because the top one is the page now shown.
            if (navigationHistory.Count < 2 || browser == null || browser.CoreWebView2 == null) return;
            // For example, a stack A, B, C with C on top pops to A, B and navigates to B, leaving
            // B on the stack. backNavigationPending and backNavigationTarget mark that navigation
            // as a Back step.
            navigationHistory.Pop();
            backNavigationPending = true;
            backNavigationTarget = navigationHistory.Peek();
            browser.CoreWebView2.Navigate(backNavigationTarget);
        }

        private void UpdateNavigationBackButton()
        {
            if (navigationBackButton == null || navigationBackButton.IsDisposed) return;
            // Back needs the same ready, unlocked, not-blocking conditions as the platform
            // buttons, plus either an open overlay or more than one history entry.
            bool enabled = browserReady && !loginGateLocked && !selectionLogoutBlocked && (compassDetailOverlayVisible || navigationHistory.Count > 1);
            navigationBackButton.Enabled = enabled;
            navigationBackButton.Cursor = enabled ? Cursors.Hand : Cursors.Default;
            navigationBackButton.AccessibleDescription = enabled ? "返回上一级页面" : "当前没有可返回的上一级页面";
        }

        private void UpdatePlatformNavigationAvailability()
        {
            // Every platform button shares one condition; disposed buttons are skipped.
            bool enabled = browserReady && !loginGateLocked && !selectionLogoutBlocked;
            foreach (Button button in platformNavigationButtons)
            {
                if (button.IsDisposed) continue;
                button.Enabled = enabled;
                button.Cursor = enabled ? Cursors.Hand : Cursors.Default;
            }
        }

        // ---- login gate ----
        private void SetLoginGateLocked(bool locked)
        {
            // The field is set before the refreshes so they read the new value. Locking starts
            // recognition; unlocking leaves the timer alone, and HandleRecognizedCommerceLogin
            // stops it itself.
            loginGateLocked = locked;
            UpdatePlatformNavigationAvailability();
            UpdateNavigationBackButton();
            if (locked) StartLoginRecognition();
        }

        private void StartDedicatedLogin(bool automatic)
        {
            // The pending flag is set before the gate locks, so the guard in StartLoginRecognition
            // lets the timer start. An automatic start does not bring the browser to the front.
            dedicatedLoginPending = true;
            dedicatedLoginCompleted = false;
            SetLoginGateLocked(true);
            if (!automatic) ShowPlatformBrowser();
            browserStateLabel.Text = "●  等待扫码登录";
            browserStateLabel.ForeColor = Color.FromArgb(23, 105, 255);
            if (browser != null && browser.CoreWebView2 != null) browser.CoreWebView2.Navigate(DedicatedLoginUrl);
        }

        private void ShowDedicatedLogin()
        {
            platformBrowserRequested = true;
            // Once a login is recognized and the gate is open, this only shows the browser;
            // otherwise it restarts the login flow.
            if (dedicatedLoginCompleted && !loginGateLocked) { ShowPlatformBrowser(); return; }
            StartDedicatedLogin(false);
        }

        private void StartLoginRecognition()
        {
            // Recognition runs only while the gate is locked or a login is pending.
            if (!loginGateLocked && !dedicatedLoginPending) return;
            // The start time is taken only when the timer was stopped, so repeated calls do not
            // reset the baseline that the timer measures from.
            if (!loginRecognitionTimer.Enabled) loginRecognitionStartedUtc = DateTime.UtcNow;
            loginRecognitionTimer.Start();
        }

        /// <summary>No recognition while signing out, and for 2 s after the page showed a login challenge.</summary>
        private bool CanRecognizeSelectionLogin(DateTime now)
        {
            // Also requires a ready browser and no session clearing in progress. For example, if a
            // challenge is seen at t, recognition is refused at t + 1.4 s and allowed from t + 2
            // s.
            return browserReady && !logoutInProgress && !selectionLogoutBlocked && !clearingSelectionSession
                && now - loginChallengeSeenUtc >= TimeSpan.FromSeconds(2);
        }

        private void ObserveSelectionLoginChallenge(bool hasLoginChallenge, int navigationGeneration)
        {
            // Challenge reports from an earlier navigation generation are ignored.
            if (!hasLoginChallenge || navigationGeneration != browserNavigationGeneration) return;
            loginChallengeSeenUtc = DateTime.UtcNow;
            browserStateLabel.Text = "●  请完成登录验证";
            browserStateLabel.ForeColor = Color.FromArgb(23, 105, 255);
        }

        /// <summary>
        /// Texts from the signed-in shop shell; one ordinal match in the page text is enough.
        /// </summary>
        private static readonly string[] CommerceShellMarkers = { "退出登录", "店铺", "工作台", "商品", "罗盘", "百应", "达人" };

        /// <summary>A commerce page counts as signed in when it is no login page, shows no password
        /// field or login button, and its text carries a marker of the shop's shell.</summary>
        internal static bool LooksAuthenticatedCommercePage(string url, string bodyText, bool hasVisiblePassword, bool hasVisibleLoginAction)
        {
            // The cheap URL and form checks run first. A null body has no marker, so it gives
            // false.
            if (!IsDouyinCommerceUrl(url) || IsLoginUrl(url) || hasVisiblePassword || hasVisibleLoginAction) return false;
            string text = bodyText ?? string.Empty;
            return CommerceShellMarkers.Any(marker => text.IndexOf(marker, StringComparison.Ordinal) >= 0);
        }

        private void HandleRecognizedCommerceLogin(string url)
        {
            // The timer is stopped first, so no further tick can handle this same login again.
            loginRecognitionTimer.Stop();
            // Read before the pending flag is cleared: only a login finished in the scan flow, not
            // one restored from memory, counts as fresh.
            bool fromLogin = dedicatedLoginPending && !rememberedSelectionLogin;
            dedicatedLoginPending = false;
            dedicatedLoginCompleted = true;
            SetLoginGateLocked(false);
            SelectionLogoutJournal journal = SelectionLogoutJournal.Read(loginStateFile);
            // A settled journal is deleted; a pending one is kept so HasPendingSelectionSignOut
            // still reports an interrupted sign-out.
            if (journal != null && !journal.Pending) File.Delete(loginStateFile);
            logoutShopButton.Enabled = true;
            browserStateLabel.Text = "●  已识别已登录店铺";
            browserStateLabel.ForeColor = Color.FromArgb(18, 168, 90);
            selectionSubtitleLabel.Text = "已识别已登录店铺 · 登录状态已在本机安全保存";
            // The checkpoint runs without being awaited, and BrowserStability observes it, so any
            // failure is recorded under "selection-login-checkpoint".
            BrowserStability.Observe(ApplicationBrowserEnvironment.CheckpointVerifiedSelectionLoginAsync(browser), "selection-login-checkpoint");
            // After a fresh login, or when not already on the market page, the market page is
            // opened.
            if (fromLogin || !IsSelectionMarketUrl(url)) ShowSelectionMarket();
            PushAssistantState();
        }

        private bool HasPendingSelectionSignOut()
        {
            SelectionLogoutJournal journal = SelectionLogoutJournal.Read(loginStateFile);
            // With no journal there is no pending sign-out.
            return journal != null && journal.Pending;
        }

        private void BeginDedicatedLogout()
        {
            // logoutInProgress makes CanRecognizeSelectionLogin return false and makes
            // UpdateSelectionLifecycleAsync treat the page as busy.
            logoutInProgress = true;
            loginRecognitionTimer.Stop();
            dedicatedLoginPending = false;
            dedicatedLoginCompleted = false;
            // The history is cleared so Back cannot reopen pages of the shop being signed out.
            navigationHistory.Clear();
            logoutShopButton.Text = "正在退出…";
            browserStateLabel.Text = "●  正在退出当前店铺";
            browserStateLabel.ForeColor = Color.FromArgb(23, 105, 255);
            UpdatePlatformNavigationAvailability();
        }

        private void CompleteDedicatedLogout()
        {
            logoutInProgress = false;
            // The pending flag is set before the gate locks, so SetLoginGateLocked starts
            // recognition for the next login.
            dedicatedLoginPending = true;
            SetLoginGateLocked(true);
            browserStateLabel.Text = "●  已退出，请重新扫码登录";
            selectionSubtitleLabel.Text = "已退出当前店铺 · 请在下方重新登录抖店";
            PushAssistantState();
        }

        private void FailSelectionLogout(bool stillClearing)
        {
            logoutInProgress = false;
            // While clearing continues, the browsers and the logout button stay disabled.
            // Otherwise blocking ends and both browsers are enabled again. The gate is not
            // relocked here.
            if (!stillClearing)
            {
                selectionLogoutBlocked = clearingSelectionSession = false;
                if (browser != null) browser.Enabled = true;
                if (detailBrowser != null) detailBrowser.Enabled = true;
            }
            logoutShopButton.Text = "退出当前店铺";
            logoutShopButton.Enabled = !stillClearing;
            browserStateLabel.Text = stillClearing ? "●  正在清理登录资料，请稍候" : "●  退出失败，请重试";
            browserStateLabel.ForeColor = Color.FromArgb(220, 76, 76);
            UpdatePlatformNavigationAvailability();
        }

        private void ForgetSelectionLoginSnapshots(string operationId)
        {
            // Uses the shared directory with the named profile, or the workspace's own folder with
            // the "Default" profile. The operationId is passed through unchanged.
            string profile = ApplicationBrowserEnvironment.ProfileName("selection", userDataFolder);
            ApplicationBrowserEnvironment.ForgetLogin(selectionUsesShared ? ApplicationBrowserEnvironment.SharedDirectory : userDataFolder,
                selectionUsesShared ? profile : "Default", operationId);
        }

        // ---- capture ----
        internal SelectionCaptureSnapshot ParseSnapshot(Dictionary<string, object> data)
        {
            SelectionCaptureSnapshot snapshot = new SelectionCaptureSnapshot
            {
                Url = DictionaryString(data, "url"),
                PageTitle = DictionaryString(data, "title")
            };
            // Only object rows are read; array entries of any other type are skipped.
            foreach (Dictionary<string, object> row in DictionaryList(data, "items").OfType<Dictionary<string, object>>())
            {
                SelectionCaptureItem item = new SelectionCaptureItem
                {
                    RawId = DictionaryString(row, "rawId"),
                    Kind = string.IsNullOrWhiteSpace(DictionaryString(row, "kind")) ? "product" : DictionaryString(row, "kind"),
                    Title = DictionaryString(row, "title").Trim(),
                    Author = DictionaryString(row, "author"),
                    Product = DictionaryString(row, "product"),
                    Price = DictionaryString(row, "price"),
                    Description = DictionaryString(row, "description"),
                    Image = DictionaryString(row, "image"),
                    MediaUrl = DictionaryString(row, "mediaUrl"),
                    Href = DictionaryString(row, "href"),
                    Quality = DictionaryString(row, "quality")
                };
                Dictionary<string, object> metrics = DictionaryObject(row, "metrics");
                if (metrics != null)
                    foreach (KeyValuePair<string, object> metric in metrics) item.Metrics[metric.Key] = FormatDiagnosticValue(metric.Value);
                item.Id = DictionaryString(row, "id");
                // The id falls back in order: the explicit id, then kind plus ":" plus rawId, then
                // href, then title. For example, a video row with rawId "123" gets "video:123". A
                // row where all of these are blank is dropped.
                if (string.IsNullOrWhiteSpace(item.Id))
                    item.Id = !string.IsNullOrWhiteSpace(item.RawId) ? item.Kind + ":" + item.RawId : (!string.IsNullOrWhiteSpace(item.Href) ? item.Href : item.Title);
                if (!string.IsNullOrWhiteSpace(item.Id)) snapshot.Items.Add(item);
            }
            CountSnapshot(snapshot);
            return snapshot;
        }

        private static void CountSnapshot(SelectionCaptureSnapshot snapshot)
        {
            // "talent" and "creator" both count as creators, and the match ignores case. Kinds
            // outside these lists are counted nowhere, so the three counts can add up to less than
            // Items.Count.
            snapshot.ProductCount = snapshot.Items.Count(item => string.Equals(item.Kind, "product", StringComparison.OrdinalIgnoreCase));
            snapshot.CreatorCount = snapshot.Items.Count(item => string.Equals(item.Kind, "talent", StringComparison.OrdinalIgnoreCase) || string.Equals(item.Kind, "creator", StringComparison.OrdinalIgnoreCase));
            snapshot.VideoCount = snapshot.Items.Count(item => string.Equals(item.Kind, "video", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Same id (any case): empty fields of the kept row are filled from the new one.</summary>
        internal static void MergeCaptureItems(Dictionary<string, SelectionCaptureItem> batch, IEnumerable<SelectionCaptureItem> items)
        {
            // Ids are only ignored in case because of the comparer that the caller's batch
            // dictionary uses; CaptureSelectionCenterPageAsync creates one with OrdinalIgnoreCase.
            // The first row kept for an id is changed in place and never replaced. Id and Kind are
            // never merged, and a metric key is added only if the kept row lacks it. For example,
            // kept Title "A" with Price "" plus incoming Title "B" with Price "9" gives Title "A"
            // and Price "9".
            foreach (SelectionCaptureItem item in items ?? Enumerable.Empty<SelectionCaptureItem>())
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Id)) continue;
                SelectionCaptureItem kept;
                if (!batch.TryGetValue(item.Id, out kept)) { batch[item.Id] = item; continue; }
                kept.RawId = Prefer(kept.RawId, item.RawId); kept.Title = Prefer(kept.Title, item.Title);
                kept.Author = Prefer(kept.Author, item.Author); kept.Product = Prefer(kept.Product, item.Product);
                kept.Price = Prefer(kept.Price, item.Price); kept.Description = Prefer(kept.Description, item.Description);
                kept.Image = Prefer(kept.Image, item.Image); kept.MediaUrl = Prefer(kept.MediaUrl, item.MediaUrl);
                kept.Href = Prefer(kept.Href, item.Href); kept.Quality = Prefer(kept.Quality, item.Quality);
                foreach (KeyValuePair<string, string> metric in item.Metrics)
                    if (!kept.Metrics.ContainsKey(metric.Key)) kept.Metrics[metric.Key] = metric.Value;
            }
        }

        private static string Prefer(string kept, string incoming)
        {
            // A whitespace-only kept value counts as empty, so Prefer(" ", "A") gives "A".
            // incoming may be null.
            return string.IsNullOrWhiteSpace(kept) ? incoming : kept;
        }

        private void MergeCurrentExtensionItems(Dictionary<string, SelectionCaptureItem> batch, string url)
        {
            // Extension rows merge only into a capture of the same document, so rows from a
            // previous page cannot leak into this one.
            if (extensionItems.Count > 0 && IsSameSelectionDocument(extensionItemsUrl, url)) MergeCaptureItems(batch, extensionItems.Values);
        }

        internal static SelectionCaptureSnapshot CreateAggregateSnapshot(SelectionCaptureSnapshot latest, IEnumerable<SelectionCaptureItem> items)
        {
            // latest supplies only the URL and title. items is enumerated once into a new list,
            // and the counts are recomputed from it.
            SelectionCaptureSnapshot snapshot = new SelectionCaptureSnapshot { Url = latest.Url, PageTitle = latest.PageTitle, Items = items.ToList() };
            CountSnapshot(snapshot);
            return snapshot;
        }

        private void RefreshCaptureUi(SelectionCaptureSnapshot snapshot)
        {
            // Sends the full assistant state as JSON. Before the assistant browser is initialized,
            // nothing is sent.
            if (assistantBrowser != null && assistantBrowser.CoreWebView2 != null)
                assistantBrowser.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(CreateAssistantStatePayload(snapshot)));
        }

        private void HandleSelectionCaptureEnvelope(Dictionary<string, object> message)
        {
            Dictionary<string, object> payload = DictionaryObject(message, "payload");
            if (payload == null) return;
            SelectionCaptureSnapshot snapshot = ParseSnapshot(payload);
            // A different document clears the held rows. Envelopes from the same document add up
            // by id, and a later row with the same id replaces the earlier one instead of merging
            // with it.
            if (!IsSameSelectionDocument(extensionItemsUrl, snapshot.Url)) extensionItems.Clear();
            extensionItemsUrl = snapshot.Url;
            foreach (SelectionCaptureItem item in snapshot.Items) extensionItems[item.Id] = item;
            extensionCaptureObserved = true;
            // The endpoint text is capped at 80 characters.
            lastExtensionEndpoint = LimitSelectionText(DictionaryString(message, "endpoint"), 80);
            PushAssistantState();
        }

        /// <summary>Reads the current page once (the 罗盘数据 preview); optionally keeps it as the capture.</summary>
        private async Task<SelectionCaptureSnapshot> CaptureSelectionCenterPageAsync(bool includeExtensionItems, bool quiet, bool allPages, bool keepResult)
        {
            SelectionPageReadResult read = await ReadCurrentPageSnapshotAsync(CancellationToken.None);
            // Page rows are merged before extension rows, so for any shared id the page's
            // non-empty fields win.
            Dictionary<string, SelectionCaptureItem> batch = new Dictionary<string, SelectionCaptureItem>(StringComparer.OrdinalIgnoreCase);
            MergeCaptureItems(batch, read.Snapshot.Items);
            if (includeExtensionItems) MergeCurrentExtensionItems(batch, read.Snapshot.Url);
            SelectionCaptureSnapshot snapshot = CreateAggregateSnapshot(read.Snapshot, batch.Values);
            // Keeping the result replaces capturedItems completely instead of adding to it.
            if (keepResult)
            {
                lastSnapshot = snapshot;
                capturedItems.Clear();
                capturedItems.AddRange(snapshot.Items);
            }
            return snapshot;
        }

        private static bool IsPersistableSelectionItem(SelectionCaptureItem item)
        {
            // A row is saved only if it has a title and either a raw id or a link; export requires
            // only the title.
            return item != null && !string.IsNullOrWhiteSpace(item.Title)
                && (!string.IsNullOrWhiteSpace(item.RawId) || !string.IsNullOrWhiteSpace(item.Href));
        }

        private SelectionLibraryItem ToLibraryItem(SelectionCaptureItem item, string tracking)
        {
            // The platform comes from the page the last snapshot was taken on, falling back to the
            // row's own link when that page gives none.
            string platform = PlatformIdFromUrl(lastSnapshot != null ? lastSnapshot.Url : item.Href);
            return new SelectionLibraryItem
            {
                Platform = string.IsNullOrEmpty(platform) ? PlatformIdFromUrl(item.Href) : platform,
                Id = string.IsNullOrWhiteSpace(item.RawId) ? item.Id : item.RawId,
                Kind = item.Kind, Title = item.Title, Author = item.Author, Product = item.Product, Href = item.Href,
                Image = item.Image, MediaUrl = item.MediaUrl, Price = item.Price, Description = item.Description,
                Tracking = tracking, SavedAtUtc = DateTime.UtcNow,
                Metrics = new Dictionary<string, string>(item.Metrics, StringComparer.OrdinalIgnoreCase)
            };
        }

        private void SaveSelectionItems(IEnumerable<SelectionCaptureItem> items, string tracking)
        {
            // Rows that cannot be saved are dropped without a message; only an empty result is
            // reported. tracking is null for a plain save and the tracking label for track
            // actions.
            List<SelectionLibraryItem> rows = items.Where(IsPersistableSelectionItem).Select(item => ToLibraryItem(item, tracking)).ToList();
            if (rows.Count == 0)
            {
                SetAssistantStatus("●  暂无可保存的数据", "请先批量采集当前页面的商品。");
                return;
            }
            // Upsert reports how many rows were added and updated and the library total, and all
            // three are shown in the status.
            SelectionLibrarySaveResult result = selectionLibrary.Upsert(rows);
            SetAssistantStatus("●  已保存到我的选品 · 新增 " + result.Added + " · 更新 " + result.Updated + " · 共 " + result.Total, string.Empty);
        }

        internal void SaveCaptureClick(object sender, EventArgs e)
        {
            SaveSelectionItems(capturedItems, null);
        }

        private void ExportSelectionItems(IEnumerable<SelectionCaptureItem> items)
        {
            List<SelectionLibraryItem> rows = items.Where(item => item != null && !string.IsNullOrWhiteSpace(item.Title)).Select(item => ToLibraryItem(item, null)).ToList();
            if (rows.Count == 0)
            {
                SetAssistantStatus("●  暂无可导出的数据", "请先批量采集当前页面的商品。");
                return;
            }
            // The dialog suggests a name stamped with local time as yyyyMMdd-HHmmss. Cancelling
            // writes nothing and changes no status.
            using (SaveFileDialog dialog = new SaveFileDialog { Title = "导出采集结果", Filter = "Excel 工作簿 (*.xlsx)|*.xlsx", DefaultExt = "xlsx", AddExtension = true })
            {
                dialog.FileName = BrandRuntime.Text("创爆选品采集-") + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xlsx";
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                SelectionExcelExporter.Export(dialog.FileName, rows);
                SetAssistantStatus("●  已导出 " + rows.Count + " 条数据", string.Empty);
            }
        }

        private void ExportCaptureClick(object sender, EventArgs e)
        {
            ExportSelectionItems(capturedItems);
        }

        private List<SelectionCaptureItem> CapturedItemsById(IEnumerable<string> ids)
        {
            // A row matches on either Id or RawId, ignoring case. The result keeps capturedItems
            // order, and null ids give an empty list.
            HashSet<string> wanted = new HashSet<string>(ids ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return capturedItems.Where(item => wanted.Contains(item.Id) || wanted.Contains(item.RawId ?? string.Empty)).ToList();
        }

        // ---- assistant commands ----
        private void SetAssistantMode(string value)
        {
            // Only the exact compass-data label selects that mode; every other value falls back to
            // competitor capture.
            activeAssistantMode = string.Equals(value, "罗盘数据", StringComparison.Ordinal) ? "罗盘数据" : "竞品采集";
            PushAssistantState();
        }

        private void CopySelectionLinks(IList<string> links)
        {
            // Blank links are removed, then exact duplicates, keeping the first occurrence in
            // order. The rest are joined with CRLF, one per line.
            List<string> values = (links ?? new List<string>()).Where(link => !string.IsNullOrWhiteSpace(link)).Distinct(StringComparer.Ordinal).ToList();
            if (values.Count == 0)
            {
                SetAssistantStatus("●  没有可复制的链接", string.Empty);
                return;
            }
            Clipboard.SetText(string.Join("\r\n", values));
            SetAssistantStatus("●  已复制 " + values.Count + " 条链接", string.Empty);
        }

        private void HandleSelectionUiBatchAction(string action, IList<string> ids)
        {
            List<SelectionCaptureItem> items = CapturedItemsById(ids);
            // Unknown actions are ignored.
            switch (action ?? string.Empty)
            {
                case "save": SaveSelectionItems(items, null); break;
                case "track": SaveSelectionItems(items, "追踪"); break;
                case "export": ExportSelectionItems(items); break;
                case "copy": CopySelectionLinks(items.Select(item => item.Href).ToList()); break;
                case "remove":
                    // Removal rebuilds the last snapshot from the rows that remain and refreshes
                    // the assistant page, so its counts follow.
                    capturedItems.RemoveAll(item => items.Contains(item));
                    if (lastSnapshot != null) { lastSnapshot = CreateAggregateSnapshot(lastSnapshot, capturedItems); RefreshCaptureUi(lastSnapshot); }
                    break;
            }
        }

        private void HandleSelectionUiBatchOneCut(IList<string> ids)
        {
            // Each row gives its media URL when it has one and its page link otherwise; rows with
            // neither give nothing.
            List<string> links = CapturedItemsById(ids)
                .Select(item => string.IsNullOrWhiteSpace(item.MediaUrl) ? item.Href : item.MediaUrl)
                .Where(link => !string.IsNullOrWhiteSpace(link)).ToList();
            SelectionVideoExtractionRequestEventArgs args = RaiseSelectionVideoExtraction(links, "import", "batch", "selection", string.Empty);
            SetAssistantStatus(string.IsNullOrEmpty(args.ErrorMessage)
                ? "●  已交给一键剪辑 · 新增 " + args.ImportedCount + " · 重复 " + args.DuplicateCount
                : "●  " + args.ErrorMessage, string.Empty);
        }

        private SelectionVideoExtractionRequestEventArgs RaiseSelectionVideoExtraction(IEnumerable<string> links, string action, string mode, string scope, string title)
        {
            SelectionVideoExtractionRequestEventArgs args = new SelectionVideoExtractionRequestEventArgs
            {
                Action = string.IsNullOrWhiteSpace(action) ? "import" : action, Mode = mode, Scope = scope, Title = title
            };
            // Links are trimmed before duplicates are removed, so " x" and "x" count once.
            // RecognizedCount is the number of distinct links.
            args.Links.AddRange((links ?? Enumerable.Empty<string>()).Where(link => !string.IsNullOrWhiteSpace(link)).Select(link => link.Trim()).Distinct(StringComparer.Ordinal));
            args.RecognizedCount = args.Links.Count;
            // The handler is copied into a local before the null check, so an unsubscribe between
            // the check and the call cannot leave it null.
            EventHandler<SelectionVideoExtractionRequestEventArgs> handler = SelectionVideoExtractionRequested;
            // An empty link list is reported before a missing handler. Handler exceptions become
            // ErrorMessage and are never rethrown, so callers always get args back.
            if (args.Links.Count == 0) args.ErrorMessage = "没有识别到可下载的视频链接";
            else if (handler == null) args.ErrorMessage = "一键剪辑页面尚未就绪";
            else
            {
                try { handler(this, args); }
                catch (Exception ex) { args.ErrorMessage = ex.Message; }
            }
            return args;
        }

        internal void HandleSelectionVideoExtractionRequest(CoreWebView2 core, Dictionary<string, object> message)
        {
            SelectionVideoExtractionRequestEventArgs args = RaiseSelectionVideoExtraction(DictionaryStringList(message, "links"),
                DictionaryString(message, "action"), DictionaryString(message, "mode"), DictionaryString(message, "scope"),
                LimitSelectionText(DictionaryString(message, "title"), 200));
            // The extraction runs even without a core; only the reply is skipped. The requestId is
            // echoed back, capped at 96 characters, so the page can match the result to its
            // request.
            if (core == null) return;
            core.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object>
            {
                { "type", "selectionVideoExtractionResult" }, { "requestId", LimitSelectionText(DictionaryString(message, "requestId"), 96) },
                { "action", args.Action }, { "recognized", args.RecognizedCount }, { "requested", args.RequestedCount },
                { "imported", args.ImportedCount }, { "duplicate", args.DuplicateCount }, { "rejected", args.RejectedCount },
                { "overflow", args.OverflowCount }, { "error", args.ErrorMessage ?? string.Empty }
            }));
        }

        private SelectionCaptureItem ItemFromPageMessage(Dictionary<string, object> message)
        {
            string productId = LimitSelectionText(DictionaryString(message, "productId"), 32);
            // A captured row with exactly the same raw id is reused, so its richer data is kept.
            // Otherwise a minimal product row is built from the capped message fields, with id
            // "product:" plus the product id.
            SelectionCaptureItem known = capturedItems.FirstOrDefault(item => string.Equals(item.RawId, productId, StringComparison.Ordinal));
            return known ?? new SelectionCaptureItem
            {
                RawId = productId, Id = "product:" + productId, Kind = "product",
                Title = LimitSelectionText(DictionaryString(message, "title"), 300),
                Author = LimitSelectionText(DictionaryString(message, "author"), 120),
                Href = LimitSelectionText(DictionaryString(message, "href"), 2048),
                Image = LimitSelectionText(DictionaryString(message, "image"), 2048)
            };
        }

        private void HandleSelectionRowAction(Dictionary<string, object> message, CoreWebView2 core)
        {
            // The action is lowercased, so "Insight" and "insight" behave the same; unknown
            // actions do nothing.
            string action = DictionaryString(message, "action").ToLowerInvariant();
            SelectionCaptureItem item = ItemFromPageMessage(message);
            if (action == "insight")
                OpenProductInsightAsync(item, LimitSelectionText(DictionaryString(message, "requestId"), 96),
                    LimitSelectionText(DictionaryString(message, "documentId"), 96), LimitSelectionText(DictionaryString(message, "pageUrl"), 2048), core);
            else if (action == "map") ShowProductMapping(item);
            else if (action == "select") SaveSelectionItems(new[] { item }, null);
            else if (action == "track") SaveSelectionItems(new[] { item }, "追踪");
        }

        private void HandleSelectionCopyProductLink(Dictionary<string, object> message)
        {
            string link = LimitSelectionText(DictionaryString(message, "url"), 2048);
            CopySelectionLinks(new List<string> { link });
            // The label follows whether a link was present, independently of the status that
            // CopySelectionLinks sets.
            browserStateLabel.Text = string.IsNullOrWhiteSpace(link) ? "●  未找到商品链接" : "●  商品链接已复制";
        }

        private void HandleSelectionRankVideoStatus(CoreWebView2 core, Dictionary<string, object> message)
        {
            // Only reports from the main browser's current core are shown. A blank message is
            // ignored, and a status other than "error" is shown in green.
            if (core == null || browser == null || !ReferenceEquals(core, browser.CoreWebView2)) return;
            string text = LimitSelectionText(DictionaryString(message, "message"), 120);
            if (string.IsNullOrWhiteSpace(text)) return;
            bool failed = DictionaryString(message, "status") == "error";
            browserStateLabel.Text = "●  " + text;
            browserStateLabel.ForeColor = failed ? Color.FromArgb(220, 76, 76) : Color.FromArgb(18, 168, 90);
        }

        private async Task EnsureRankVideoActionsReadyAsync(string currentUrl)
        {
            // The rank-video tools are only installed on rank-list pages.
            if (IsCompassRankListUrl(currentUrl)) await InstallRankVideoToolsAsync(currentUrl);
        }

        private void HandleAssistantItemAction(string action, string id)
        {
            // An unknown id does nothing.
            SelectionCaptureItem item = CapturedItemsById(new[] { id }).FirstOrDefault();
            if (item == null) return;
            switch (action ?? string.Empty)
            {
                case "open": if (!string.IsNullOrWhiteSpace(item.Href)) Navigate(item.Href); break;
                // Opened from the assistant, the insight has no request id, document id, page URL
                // or core.
                case "insight": OpenProductInsightAsync(item, string.Empty, string.Empty, null, null); break;
                case "map": ShowProductMapping(item); break;
                case "select": SaveSelectionItems(new[] { item }, null); break;
                case "track": SaveSelectionItems(new[] { item }, "追踪"); break;
                case "source":
                    // The alliance page is opened and the title, cut to 40 characters, is shown in
                    // the status for a manual search.
                    Navigate(AllianceSelectionUrl);
                    SetAssistantStatus("●  已打开精选联盟 · 可搜索：" + LimitSelectionText(item.Title, 40), string.Empty);
                    break;
            }
        }

        private async void ShowProductMapping(SelectionCaptureItem item)
        {
            // async void, so any exception is caught inside and never escapes to the caller. The
            // keep-alive scope spans the await.
            using (KeepSelectionPageAlive())
            {
                try
                {
                    await QueryAllianceMappingAsync(item);
                    SetAssistantStatus("●  映射完成 · " + LimitSelectionText(item.Title, 40), string.Empty);
                }
                catch (Exception ex)
                {
                    // Clearing the presentation id means the next mapping gets a fresh one from
                    // ShowAllianceMappingLoadingAsync.
                    mappingPresentationRequestId = null;
                    SetAssistantStatus("●  映射失败", ex.Message);
                }
            }
        }

        private async Task MapCurrentCompassPageAsync()
        {
            if (!browserReady || browser == null || browser.CoreWebView2 == null) return;
            // The source is stored in mappingCancellation so a stop command can cancel this run.
            // The counters are reset before any work starts.
            CancellationTokenSource cancellation = new CancellationTokenSource();
            mappingCancellation = cancellation;
            assistantMappingBusy = true;
            assistantMappingCompleted = assistantMappingFailed = 0;
            try
            {
                // Rows already captured with numeric raw ids are used first. Only when there are
                // none is the page captured, and that capture is kept as the current result.
                List<SelectionCaptureItem> items = capturedItems.Where(item => IsNumericPlatformId(item.RawId)).ToList();
                if (items.Count == 0)
                    items = (await CaptureSelectionCenterPageAsync(true, true, false, true)).Items.Where(item => IsNumericPlatformId(item.RawId)).ToList();
                assistantMappingTotal = items.Count;
                PushAssistantState();
                foreach (SelectionCaptureItem item in items)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    // A failed row is counted and the loop goes on. A cancellation is not caught
                    // here, so it reaches the outer handler and stops the run. For example, three
                    // rows with one failure report 2 succeeded and 1 failed.
                    try { await QueryAllianceMappingAsync(item); assistantMappingCompleted++; }
                    catch (Exception ex) when (!(ex is OperationCanceledException)) { assistantMappingFailed++; mappingPresentationRequestId = null; }
                    PushAssistantState();
                    // The pause runs after every row, including the last, and cancelling ends it
                    // at once.
                    await Task.Delay(TimeSpan.FromSeconds(assistantMappingIntervalSeconds), cancellation.Token);
                }
                SetAssistantStatus("●  本页映射完成 · 成功 " + assistantMappingCompleted + " · 失败 " + assistantMappingFailed, string.Empty);
            }
            catch (OperationCanceledException)
            {
                SetAssistantStatus("●  已停止当前页映射", string.Empty);
            }
            finally
            {
                assistantMappingBusy = false;
                // The field is cleared only if it still holds this run's source, so a newer run's
                // source is left alone.
                if (ReferenceEquals(mappingCancellation, cancellation)) mappingCancellation = null;
                cancellation.Dispose();
                PushAssistantState();
            }
        }

        private async Task InitializeSelectionUiBrowserAsync()
        {
            if (assistantBrowser == null || assistantBrowser.IsDisposed) return;
            // The assistant browser gets its own "selection-ui" profile name.
            await ApplicationBrowserEnvironment.InitializeFeatureAsync(assistantBrowser, ApplicationBrowserEnvironment.ProfileName("selection-ui", userDataFolder), userDataFolder, false);
            // The message handler is attached before navigation so the page's first messages are
            // not missed.
            assistantBrowser.CoreWebView2.WebMessageReceived += OnAssistantWebMessage;
            string page = Path.Combine(userDataFolder, "selection-assistant.html");
            // The page is rewritten on every initialization, as UTF-8 without a byte-order mark,
            // and loaded through its file URI.
            File.WriteAllText(page, BuildAssistantHtml(), new UTF8Encoding(false));
            assistantBrowser.CoreWebView2.Navigate(new Uri(page).AbsoluteUri);
        }

        // ---- alliance mapping ----
        internal static string MappingSoftwareIdentity()
        {
            string account;
            // Gives "" when no account is signed in, and CheckMappingDocument treats an empty
            // identity as a change.
            return DorberelRuntimeAuthorization.TryGetSignedInAccount(out account) ? account ?? string.Empty : string.Empty;
        }

        private void CheckMappingDocument(CoreWebView2 core, long generation, string identity, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is checked first. A changed page or account throws
            // OperationCanceledException instead of returning false, so the mapping loop handles
            // it the same way as a stop.
            cancellationToken.ThrowIfCancellationRequested();
            if (IsDisposed || browser == null || browser.IsDisposed || core == null || !ReferenceEquals(core, browser.CoreWebView2)
                || generation != mappingDocumentGeneration || string.IsNullOrEmpty(identity) || identity != MappingSoftwareIdentity())
                throw new OperationCanceledException("页面或账号已变化，请重新点击映射数据。");
        }

        /// <summary>
        /// Builds a SHA-256 hash in Base64 (44 characters) over the signed-in account plus every
        /// cookie for the compass origin. Each cookie is written as domain|path|name=value, and
        /// they are sorted by domain, path and name, so the result does not depend on the order
        /// returned. Any cookie or account change gives a different value, and only the hash leaves
        /// this method.
        /// </summary>
        private async Task<string> MappingIdentityFingerprintAsync(CoreWebView2 core)
        {
            List<CoreWebView2Cookie> cookies = await core.CookieManager.GetCookiesAsync("https://compass.jinritemai.com");
            string material = MappingSoftwareIdentity() + "\n" + string.Join("\n", cookies.OrderBy(c => c.Domain).ThenBy(c => c.Path).ThenBy(c => c.Name)
                .Select(c => c.Domain + "|" + c.Path + "|" + c.Name + "=" + c.Value));
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(material)));
        }

        private Task<DorberelAuthorizedJsonResult> PostMappingJsonAsync(string identity, string action, Dictionary<string, object> payload, CancellationToken cancellationToken)
        {
            // The payload is copied, so the caller's dictionary is not changed, and identity
            // overwrites any identity key already in it.
            Dictionary<string, object> body = new Dictionary<string, object>(payload ?? new Dictionary<string, object>());
            body["identity"] = identity;
            // The action becomes the last path segment under /v1/selection/mapping/.
            return new LicenseActivationClient(Application.ProductVersion).PostAuthorizedJsonAsync("/v1/selection/mapping/" + action, body, 20000, cancellationToken);
        }

        private async Task ShowMappingLoginFeedbackAsync(CoreWebView2 core, string message, bool visible)
        {
            // Does nothing without a core or a presentation request id.
            if (core == null || string.IsNullOrEmpty(mappingPresentationRequestId)) return;
            await MappingScriptAsync(core, new Dictionary<string, object>
            {
                { "command", "alliance-login" }, { "requestId", mappingPresentationRequestId },
                { "message", message ?? string.Empty }, { "visible", visible }
            });
        }

        private Task ShowAllianceMappingLoadingAsync(CoreWebView2 core, SelectionCaptureItem item)
        {
            // Creates the request id once, as 32 hex digits, and reuses it until a failure clears
            // it.
            if (string.IsNullOrEmpty(mappingPresentationRequestId)) mappingPresentationRequestId = Guid.NewGuid().ToString("N");
            return ShowAlliancePendingMappingAsync(core, item);
        }

        private string ReadAllianceSecurityComponentState()
        {
            // Reports whether the alliance browser is missing, not yet initialized, or ready.
            return allianceBrowser == null || allianceBrowser.IsDisposed ? "browser-missing"
                : (allianceBrowser.CoreWebView2 == null ? "browser-uninitialized" : "browser-ready");
        }

        internal void SetAllianceCooldown(int seconds)
        {
            // The in-memory time is set even when there is no file. A negative value sets a time
            // already past.
            allianceNextQueryUtc = DateTime.UtcNow.AddSeconds(seconds);
            if (string.IsNullOrEmpty(allianceCooldownFile)) return;
            // The time is stored in round-trip "O" format so it can be read back exactly.
            // IOException is logged; other exceptions, such as UnauthorizedAccessException, are
            // not caught.
            try { File.WriteAllText(allianceCooldownFile, allianceNextQueryUtc.ToString("O", CultureInfo.InvariantCulture)); }
            catch (IOException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "SelectionCenterWorkspace.SetAllianceCooldown", null); }
        }

        private void FailAllianceLoginWait(string message)
        {
            // A local copy is used so the field cannot change between the check and the call.
            // TrySetException does nothing if the wait has already finished. The window is hidden,
            // not disposed.
            TaskCompletionSource<string> pending = allianceLoginCompletion;
            if (pending != null) pending.TrySetException(new InvalidOperationException(message));
            if (allianceLoginWindow != null && !allianceLoginWindow.IsDisposed) allianceLoginWindow.Hide();
        }

        private Task AwaitAllianceBrowserAsync(Task operation)
        {
            return RunAllianceOperationWithTimeoutAsync(operation);
        }

        private void ShowCenteredAllianceLoginWindow()
        {
            if (allianceLoginWindow == null || allianceLoginWindow.IsDisposed) return;
            // Centres the window over the owner form's bounds, or over the primary screen's
            // working area without an owner. Math.Max keeps a window larger than that area at its
            // left or top edge. For example, an area at left 100 that is 1200 wide with a 500-wide
            // window gives x = 100 + 350 = 450.
            Form owner = FindForm();
            Rectangle area = owner != null ? owner.Bounds : Screen.PrimaryScreen.WorkingArea;
            allianceLoginWindow.Location = new Point(area.Left + Math.Max(0, (area.Width - allianceLoginWindow.Width) / 2),
                area.Top + Math.Max(0, (area.Height - allianceLoginWindow.Height) / 2));
            // A window that is already visible is only moved. Showing it with an owner keeps it
            // above the form.
            if (!allianceLoginWindow.Visible)
            {
                if (owner != null) allianceLoginWindow.Show(owner); else allianceLoginWindow.Show();
            }
        }

        private void DisposeAllianceMapping()
        {
            // allianceDisposing stays true during teardown. The pending wait is cancelled before
            // the browser and window are disposed.
            allianceDisposing = true;
            try
            {
                if (allianceLoginWaitCancellation != null) allianceLoginWaitCancellation.Cancel();
                if (allianceLoginCompletion != null) allianceLoginCompletion.TrySetCanceled();
                if (allianceBrowser != null && !allianceBrowser.IsDisposed) allianceBrowser.Dispose();
                if (allianceLoginWindow != null && !allianceLoginWindow.IsDisposed) allianceLoginWindow.Dispose();
            }
            finally
            {
                // These resets run even if a Dispose call throws, so the alliance state, including
                // the cached mappings, always starts empty afterwards.
                allianceBrowser = null;
                allianceLoginWindow = null;
                allianceLoginStatus = null;
                allianceSoftwareIdentity = null;
                allianceVerifiedAccount = null;
                allianceVerifiedUtc = DateTime.MinValue;
                allianceMappingCache.Clear();
                allianceDisposing = false;
            }
        }
    }
}
