/*
 * Injects the rank-video script into the selection browser, routes messages from page scripts, and
 * runs the logout that wipes the browser profile. InstallRankVideoToolsAsync injects the action
 * script on a fixed HTTPS host. On three rank pages it then runs RankVideoStateScript and reflects
 * the result in the status labels. OnSelectionWebMessageReceived drops messages from any sender
 * other than the two browsers and dispatches the rest on their type field. TryLogout records the
 * logout in a journal, locks the UI and starts ClearSelectionProfileAsync, which blanks both
 * browsers through BlankSelectionBrowserAsync before clearing profile data and cookies.
 * selectionCleanupTask is shared state that stops a second logout from starting while one is still
 * running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        /// <summary>
        /// Probe run after the action script. It reports whether the global tool object exists,
        /// calls its rescan when that is a function, and reports whether the panel element is
        /// present. Any thrown error is captured as text, so the script returns a JSON string with
        /// installed, panel and error even when something fails.
        /// </summary>
        private const string RankVideoStateScript = "\r\n                    (() => {\r\n                      const result = {\r\n                        installed: !!window.__DORBEREL_RANK_VIDEO_V1__,\r\n                        panel: false,\r\n                        error: ''\r\n                      };\r\n                      try {\r\n                        const api = window.__DORBEREL_RANK_VIDEO_V1__;\r\n                        if (api && typeof api.rescan === 'function') api.rescan();\r\n                        result.panel = !!document.getElementById('dorberel-rank-video-panel-v1');\r\n                      } catch (error) {\r\n                        result.error = String(error && (error.stack || error.message) || error || '未知脚本错误');\r\n                      }\r\n                      return JSON.stringify(result);\r\n                    })();";

        /// <summary>
        /// Returns without doing anything when the browser isn't initialised, when the URL isn't
        /// absolute, when the scheme isn't https, or when the host differs. An http URL to the same
        /// host is therefore ignored.
        /// </summary>
        private async Task InstallRankVideoToolsAsync(string currentUrl)
        {
            Uri pageUri;
            if (browser == null
                || browser.CoreWebView2 == null
                || !Uri.TryCreate(currentUrl, UriKind.Absolute, out pageUri)
                || !string.Equals(pageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(pageUri.Host, "compass.jinritemai.com", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Trailing slashes are dropped, so "/shop/chance/rank-product/" matches
            // "/shop/chance/rank-product". AbsolutePath carries no query string, so page
            // parameters don't affect which page is detected.
            var path = pageUri.AbsolutePath.TrimEnd('/');
            var rankVideoPage =
                string.Equals(path, "/shop/chance/rank-product", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, "/shop/chance/video-talent-rank", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, "/shop/chance/rank-product/detail", StringComparison.OrdinalIgnoreCase);

            try
            {
                // The action script is injected on every page of the host. Only the state probe
                // and the label updates below are limited to the three rank pages.
                await BrowserStability.ExecuteScriptWithTimeoutAsync(
                    browser.CoreWebView2,
                    ReadSelectionScript("rank-video-actions.js"));
                if (!rankVideoPage) return;

                var rawState = await BrowserStability.ExecuteScriptWithTimeoutAsync(
                    browser.CoreWebView2,
                    RankVideoStateScript);
                // ExecuteScript returns its result JSON-encoded, so the returned string is
                // unwrapped before it is deserialized. A blank result leaves state as null instead
                // of being passed to the deserializer.
                var stateJson = DecodeScriptString(rawState);
                var state = string.IsNullOrWhiteSpace(stateJson)
                    ? null
                    : serializer.Deserialize<Dictionary<string, object>>(stateJson);
                var installed = DictionaryBool(state, "installed");
                var panel = DictionaryBool(state, "panel");
                // The script's error text goes through LimitSelectionText with a limit of 180, so
                // a long stack trace from the page is cut before it reaches the status area.
                var error = LimitSelectionText(DictionaryString(state, "error"), 180);

                // The failure branch is taken when the tool object is missing or the script
                // reported an error. When an error string exists it is shown in place of the
                // generic not-installed text.
                if (!installed || !string.IsNullOrWhiteSpace(error))
                {
                    browserStateLabel.Text = "●  榜单视频工具加载失败";
                    browserStateLabel.ForeColor = Color.FromArgb(220, 76, 76);
                    SetAssistantStatus("●  榜单视频工具加载失败", !string.IsNullOrWhiteSpace(error) ? error : "页面脚本尚未安装。");
                }
                else
                {
                    browserStateLabel.Text = "●  罗盘页面";
                    browserStateLabel.ForeColor = Color.FromArgb(12, 168, 84);
                    // panel only chooses between the ready message and the waiting message. A
                    // missing panel on its own is never treated as a failure.
                    SetAssistantStatus(
                        panel ? "●  榜单视频工具已就绪" : "●  榜单视频工具等待列表",
                        panel ? "商品榜单视频工具已加载，可按当前页面选择、复制或批量下载视频。" : "页面脚本已加载；罗盘列表渲染完成后会自动创建视频工具面板。");
                }
            }
            catch (Exception ex)
            {
                // Script failures on non-rank pages of the host leave the labels unchanged.
                if (rankVideoPage)
                {
                    browserStateLabel.Text = "●  榜单视频工具加载失败";
                    browserStateLabel.ForeColor = Color.FromArgb(220, 76, 76);
                    SetAssistantStatus("●  榜单视频工具加载失败", LimitSelectionText(ex.Message, 180));
                }
            }
        }

        /// <summary>
        /// Receives posted messages from page scripts. Only the main browser and the detail browser
        /// are accepted as senders. Each recognised type runs its handler and then returns, so one
        /// handler runs per message.
        /// </summary>
        private async void OnSelectionWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!IsCurrentSelectionEvent(sender, browser) && !IsCurrentSelectionEvent(sender, detailBrowser))
            {
                return;
            }

            Dictionary<string, object> message = null;
            try
            {
                message = serializer.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                if (message == null) return;
                var type = DictionaryString(message, "type");

                if (string.Equals(type, "selectionAllianceSecurityAction", StringComparison.Ordinal))
                {
                    await HandleAllianceSecurityActionAsync(sender as CoreWebView2, e.Source, message);
                    return;
                }

                // Recovery updates are accepted only while the detail overlay is shown, and only
                // from the detail browser's current product-detail page. Both the event's source
                // and the pageUrl in the message must match that document, so a late message from
                // a page already navigated away is ignored.
                if (string.Equals(type, "selectionDetailRecoveryState", StringComparison.Ordinal))
                {
                    var core = sender as CoreWebView2;
                    if (!compassDetailOverlayVisible
                        || detailBrowser == null
                        || core == null
                        || !ReferenceEquals(core, detailBrowser.CoreWebView2)
                        || !IsCompassProductDetailUrl(core.Source)
                        || !IsSameSelectionDocument(e.Source, core.Source)
                        || !IsSameSelectionDocument(DictionaryString(message, "pageUrl"), core.Source))
                    {
                        return;
                    }

                    // Status values other than the four below leave the label as it was.
                    var status = DictionaryString(message, "status");
                    if (status == "loading")
                    {
                        browserStateLabel.Text = "●  正在重试部分详情指标";
                        browserStateLabel.ForeColor = Color.FromArgb(23, 105, 255);
                    }
                    else if (status == "cached")
                    {
                        browserStateLabel.Text = "●  商品数据已显示 · 含本地缓存";
                        browserStateLabel.ForeColor = Color.FromArgb(180, 122, 30);
                    }
                    else if (status == "ready")
                    {
                        browserStateLabel.Text = "●  已读取可用商品数据";
                        browserStateLabel.ForeColor = Color.FromArgb(18, 168, 90);
                    }
                    else if (status == "error")
                    {
                        browserStateLabel.Text = "●  部分详情指标未返回 · 查看页面提示";
                        browserStateLabel.ForeColor = Color.FromArgb(220, 76, 76);
                    }
                    return;
                }

                if (string.Equals(type, "selectionOpenCompassDetail", StringComparison.Ordinal))
                {
                    // The overlay opens only when the message came from the main browser and its
                    // reported page is a rank list that is still the main browser's current
                    // document. ShouldOpenCompassDetailInOverlay must also accept the target. Both
                    // URLs are capped at 2048 characters before these checks.
                    var currentSource = browser != null && browser.CoreWebView2 != null ? browser.CoreWebView2.Source : string.Empty;
                    var pageUrl = LimitSelectionText(DictionaryString(message, "pageUrl"), 2048);
                    var detailUrl = LimitSelectionText(DictionaryString(message, "detailUrl"), 2048);
                    if (ReferenceEquals(sender, browser.CoreWebView2)
                        && IsCompassRankListUrl(pageUrl)
                        && IsSameSelectionDocument(pageUrl, currentSource)
                        && ShouldOpenCompassDetailInOverlay(currentSource, detailUrl))
                    {
                        OpenCompassDetailOverlay(detailUrl);
                    }
                    return;
                }

                if (string.Equals(type, "selectionCaptureEnvelope", StringComparison.Ordinal))
                {
                    HandleSelectionCaptureEnvelope(message);
                    return;
                }

                if (string.Equals(type, "selectionRowAction", StringComparison.Ordinal))
                {
                    HandleSelectionRowAction(message, sender as CoreWebView2);
                    return;
                }

                if (string.Equals(type, "selectionCopyProductLink", StringComparison.Ordinal))
                {
                    HandleSelectionCopyProductLink(message);
                    return;
                }

                if (string.Equals(type, "selectionRankVideoStatus", StringComparison.Ordinal))
                {
                    HandleSelectionRankVideoStatus(sender as CoreWebView2, message);
                    return;
                }

                if (string.Equals(type, "selectionVideoExtractionRequest", StringComparison.Ordinal))
                {
                    HandleSelectionVideoExtractionRequest(sender as CoreWebView2, message);
                    return;
                }

                // selectProduct only writes the product title into the status line. Any other
                // unrecognised type is dropped.
                if (!string.Equals(type, "selectProduct", StringComparison.Ordinal)) return;
                SetAssistantStatus("●  已加入预览：" + DictionaryString(message, "title"), string.Empty);
            }
            catch (Exception ex)
            {
                // A failed insight row action is answered with a "failed" completion through
                // CompleteProductInsightRequestAsync. It echoes requestId, documentId, pageUrl and
                // productId, capped at 96, 96, 2048 and 32 characters. The reply task is handed to
                // BrowserStability.Observe rather than awaited.
                if (message != null
                    && string.Equals(DictionaryString(message, "type"), "selectionRowAction", StringComparison.Ordinal)
                    && string.Equals(DictionaryString(message, "action"), "insight", StringComparison.OrdinalIgnoreCase))
                {
                    BrowserStability.Log("product-insight-message", ex);
                    BrowserStability.Observe(
                        CompleteProductInsightRequestAsync(
                            sender as CoreWebView2,
                            LimitSelectionText(DictionaryString(message, "requestId"), 96),
                            LimitSelectionText(DictionaryString(message, "documentId"), 96),
                            LimitSelectionText(DictionaryString(message, "pageUrl"), 2048),
                            LimitSelectionText(DictionaryString(message, "productId"), 32),
                            "failed",
                            "增强查看交接失败，请重新进入选品中心后重试。"),
                        "product-insight-message-feedback");
                    return;
                }
                // Any other failure, including JSON that can't be parsed, resets the status line
                // to the generic page-recognised text.
                SetAssistantStatus("●  已识别当前页面", string.Empty);
            }
        }

        /// <summary>
        /// Stops the view and navigates it to about:blank, completing only when that specific
        /// navigation finishes. The starting handler records the id of the about:blank navigation,
        /// so completion events from other navigations, such as the one just stopped, can't end the
        /// wait. A missing or uninitialised view counts as already blank.
        /// </summary>
        private static async Task BlankSelectionBrowserAsync(WebView2 view)
        {
            if (view == null || view.CoreWebView2 == null) return;
            var core = view.CoreWebView2;
            var completion = new TaskCompletionSource<bool>();
            ulong? blankNavigation = null;
            EventHandler<CoreWebView2NavigationStartingEventArgs> starting = (sender, args) =>
            {
                if (string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase))
                {
                    blankNavigation = args.NavigationId;
                }
            };
            EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (sender, args) =>
            {
                if (blankNavigation.HasValue && args.NavigationId == blankNavigation.Value)
                {
                    completion.TrySetResult(args.IsSuccess);
                }
            };
            core.NavigationStarting += starting;
            core.NavigationCompleted += completed;
            try
            {
                core.Stop();
                core.Navigate("about:blank");
                // The wait is capped at 10000 ms. Both a timeout and an unsuccessful navigation
                // throw, and that exception propagates to the profile cleanup awaiting this
                // method.
                var finished = await Task.WhenAny(completion.Task, Task.Delay(10000));
                if (!ReferenceEquals(finished, completion.Task) || !await completion.Task)
                {
                    throw new InvalidOperationException("登录页面未能停止，请重试退出。");
                }
            }
            finally
            {
                // The handlers are detached on every path, so repeated logouts don't stack
                // subscriptions on the same CoreWebView2.
                core.NavigationStarting -= starting;
                core.NavigationCompleted -= completed;
            }
        }

        /// <summary>
        /// Starts or resumes a logout. With userButton true a new journal entry is begun. With
        /// false an existing entry is only read, so the call does nothing unless a pending logout
        /// was recorded earlier. KeepSelectionPageAlive is held for the whole method.
        /// </summary>
        private async Task TryLogout(bool userButton)
        {
            using (var retention = KeepSelectionPageAlive())
            {
                // While a cleanup is still running this call is a no-op, so a second profile wipe
                // never overlaps the first.
                if (selectionCleanupTask != null && !selectionCleanupTask.IsCompleted)
                {
                    return;
                }
                if (!browserReady || browser == null || browser.CoreWebView2 == null)
                {
                    return;
                }

                try
                {
                    selectionLogoutRecord = userButton
                        ? SelectionLogoutJournal.Begin(loginStateFile)
                        : SelectionLogoutJournal.Read(loginStateFile);
                    if (selectionLogoutRecord == null || !selectionLogoutRecord.Pending)
                    {
                        return;
                    }
                    // A pending record that can't be resumed is failed at once, without touching
                    // the browsers.
                    if (!selectionLogoutRecord.CanResume)
                    {
                        FailSelectionLogout(false);
                        return;
                    }
                    selectionLogoutRecord.StartAttempt(loginStateFile);

                    // The logout button and both browsers are disabled and the flags are set
                    // before the cleanup task starts. The journal and the main CoreWebView2 are
                    // captured in locals, so the follow-up below works on the same objects even if
                    // the fields change during the wait.
                    BeginDedicatedLogout();
                    selectionLogoutBlocked = true;
                    clearingSelectionSession = true;
                    logoutShopButton.Enabled = false;
                    browser.Enabled = false;
                    if (detailBrowser != null) detailBrowser.Enabled = false;
                    var blockedJournal = selectionLogoutRecord;
                    var blockedWindow = browser.CoreWebView2;
                    selectionCleanupTask = ClearSelectionProfileAsync(
                        blockedJournal.OperationId,
                        blockedWindow);

                    // Cleanup gets 25000 ms. On timeout the logout is reported as failed with
                    // true, while the cleanup task keeps running and its follow-up is chained
                    // through Observe. selectionCleanupTask stays set, so later TryLogout calls
                    // return early until that task finishes.
                    var maxWaitMilliseconds = 25000;
                    var finished = await Task.WhenAny(selectionCleanupTask, Task.Delay(maxWaitMilliseconds));
                    if (!ReferenceEquals(finished, selectionCleanupTask))
                    {
                        FailSelectionLogout(true);
                        BrowserStability.Observe(ClearSelectionAfterSessionClearedAsync(
                            blockedJournal, blockedWindow, selectionCleanupTask), "selection-logout-drain");
                        return;
                    }

                    await ClearSelectionAfterSessionClearedAsync(
                        blockedJournal, blockedWindow, selectionCleanupTask);
                }
                catch
                {
                    // Any exception from the journal or from the cleanup is reported as a failed
                    // logout with false.
                    FailSelectionLogout(false);
                }
            }
        }

        /// <summary>
        /// Forgets the login snapshots tied to this operation and blanks both browsers in parallel.
        /// It then clears site data, autofill and saved passwords from the profile and deletes all
        /// cookies. DeleteAllCookies returns no task, so the method ends by awaiting a
        /// GetCookiesAsync call on the same cookie manager, bounded to 5000 ms.
        /// </summary>
        private async Task ClearSelectionProfileAsync(
            string operationId,
            CoreWebView2 core)
        {
            ForgetSelectionLoginSnapshots(operationId);
            // If either browser fails to blank, this throws before any profile data or cookies are
            // cleared.
            await Task.WhenAll(
                BlankSelectionBrowserAsync(browser),
                BlankSelectionBrowserAsync(detailBrowser));
            await core.Profile.ClearBrowsingDataAsync(
                CoreWebView2BrowsingDataKinds.AllSite |
                CoreWebView2BrowsingDataKinds.GeneralAutofill |
                CoreWebView2BrowsingDataKinds.PasswordAutosave);
            core.CookieManager.DeleteAllCookies();
            await BrowserStability.WithTimeout(
                core.CookieManager.GetCookiesAsync(null), 5000);
        }
    }
}
