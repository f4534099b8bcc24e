/*
 * Logs the selection browser out and reloads its login page, and detects when a commerce page in
 * the embedded WebView2 browser has become logged in. Once a session-clearing task finishes,
 * ClearSelectionAfterSessionClearedAsync re-enables the controls and hands off to
 * NavigateAfterSelectionLogoutAsync, which loads the login URL with a cap on redirects and a
 * ten-second limit. A timer tick and a polling loop both call
 * ProbeAuthenticatedCommerceShellAsync, which runs a page script and reads its JSON result. Shared
 * flags such as logoutInProgress and browserNavigationInProgress, plus the navigation generation
 * counter, are checked before and after each await so that stale results are dropped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        /// <summary>
        /// Finishes a logout only if this operation is still the current logout record and the
        /// browser still holds the same CoreWebView2. Otherwise the work belongs to a superseded
        /// logout or a replaced browser and is dropped.
        /// </summary>
        private async System.Threading.Tasks.Task ClearSelectionAfterSessionClearedAsync(
            SelectionLogoutJournal operation,
            Microsoft.Web.WebView2.Core.CoreWebView2 core,
            System.Threading.Tasks.Task clearing)
        {
            // Awaited outside the try, so a failure while clearing propagates to the caller
            // instead of reaching FailSelectionLogout.
            await clearing;
            try
            {
                if (IsDisposed || Disposing || !ReferenceEquals(
                        selectionLogoutRecord,
                        operation) || browser == null ||
                    !ReferenceEquals(browser.CoreWebView2, core))
                {
                    return;
                }

                operation.Complete(loginStateFile);
                // Clearing these flags lifts the block that LoginRecognitionTimerTick and
                // ProbeAuthenticatedCommerceShellAsync check, so login recognition can run again
                // once the login page is up.
                clearingSelectionSession = selectionLogoutBlocked = false;
                browserNavigationInProgress = false;
                browser.Enabled = true;
                if (detailBrowser != null) detailBrowser.Enabled = true;
                logoutShopButton.Text = "退出当前店铺";
                logoutShopButton.Enabled = true;
                CompleteDedicatedLogout();
                // Runs after the controls are re-enabled. The navigation method catches its own
                // exceptions and only changes labels, so a failed page load does not mark the
                // logout as failed.
                await NavigateAfterSelectionLogoutAsync(core);
            }
            catch
            {
                // Reports failure only while this operation is still current, so a late exception
                // from an older logout cannot fail a newer one.
                if (!IsDisposed && ReferenceEquals(
                        selectionLogoutRecord,
                        operation))
                {
                    FailSelectionLogout(false);
                }
            }
        }
        private async Task NavigateAfterSelectionLogoutAsync(CoreWebView2 core)
        {
            // Completes with the first outcome: true on a successful NavigationCompleted, or false
            // when a start is cancelled. TrySetResult makes later events harmless.
            var done = new TaskCompletionSource<bool>();
            var redirects = 0;
            var expired = false;
            EventHandler<CoreWebView2NavigationStartingEventArgs> starting = (sender, e) =>
            {
                // Every start counts, including the first one for DedicatedLoginUrl. The login URL
                // and three redirects pass (counts 1 to 4), and a fourth redirect (count 5) is
                // cancelled. Once expired is set, every start is cancelled.
                if (expired || ++redirects > 4) { e.Cancel = true; done.TrySetResult(false); }
            };
            EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (sender, e) =>
                done.TrySetResult(e.IsSuccess);
            core.NavigationStarting += starting;
            core.NavigationCompleted += completed;
            try
            {
                core.Navigate(DedicatedLoginUrl);
                const int verificationTimeoutMilliseconds = 10000;
                var challengeTask = done.Task;
                // Waits at most 10000 ms. If the delay wins, challengeResult is false and the load
                // counts as failed even if the page would finish later.
                var finished = await System.Threading.Tasks.Task.WhenAny(
                    challengeTask,
                    System.Threading.Tasks.Task.Delay(
                        verificationTimeoutMilliseconds));
                var challengeResult = ReferenceEquals(
                    finished,
                    challengeTask);
                // Short-circuiting means done.Task is awaited only when it has already finished,
                // so this await does not wait again.
                if (!challengeResult || !await done.Task)
                {
                    // Any navigation that starts before the handlers are removed in finally is
                    // cancelled.
                    expired = true;
                    if (!IsDisposed && browser != null &&
                        ReferenceEquals(browser.CoreWebView2, core))
                    {
                        // The view is touched only when the browser still holds this core, so a
                        // replaced browser is neither stopped nor relabelled.
                        core.Stop();
                        browserNavigationInProgress = false;
                        browserStateLabel.Text =
                            "●  已退出，登录页面加载失败";
                        selectionSubtitleLabel.Text =
                            "退出已完成 · 请点击重新登录";
                    }
                }
            }
            catch
            {
                if (!IsDisposed && browserStateLabel != null)
                {
                    browserStateLabel.Text =
                        "●  已退出，登录页面加载失败";
                }
            }
            finally
            {
                // Unsubscribing in finally keeps handlers from piling up on the same core across
                // repeated logouts.
                core.NavigationStarting -= starting;
                core.NavigationCompleted -= completed;
            }
        }

        /// <summary>
        /// Being async void, this handler relies on both try blocks to keep exceptions from
        /// escaping to the message loop. The value from KeepSelectionPageAlive is disposed when the
        /// tick ends, after any await inside it.
        /// </summary>
        private async void LoginRecognitionTimerTick(object sender, EventArgs e)
        {
            using (KeepSelectionPageAlive())
            {
                try
                {
                    // A tick that arrives during a logout, a navigation or an earlier probe is
                    // skipped without stopping the timer, so a later tick retries.
                    if (logoutInProgress || selectionLogoutBlocked || browserNavigationInProgress ||
                        loginRecognitionInProgress || IsDisposed || !browserReady ||
                        browser == null || browser.CoreWebView2 == null)
                    {
                        return;
                    }

                    // With the login gate unlocked and no dedicated login pending there is nothing
                    // to recognize, so the timer stops itself.
                    if (!loginGateLocked && !dedicatedLoginPending)
                    {
                        loginRecognitionTimer.Stop();
                        return;
                    }

                    if (!CanRecognizeSelectionLogin(DateTime.UtcNow)) return;

                    // Captured before the await so that a navigation during the probe can be
                    // detected afterward.
                    var navigationGeneration = browserNavigationGeneration;
                    var currentUrl = browser.CoreWebView2.Source ?? string.Empty;
                    if (!IsDouyinCommerceUrl(currentUrl)) return;

                    // Stops overlapping probes when ticks fire during the script await. The
                    // finally resets the flag on every path.
                    loginRecognitionInProgress = true;
                    try
                    {
                        var recognized = await ProbeAuthenticatedCommerceShellAsync(currentUrl);
                        if (!recognized) return;

                        // The conditions are checked again because the page, the browser or the
                        // logout flags may have changed while the probe was awaited.
                        if (navigationGeneration != browserNavigationGeneration ||
                            browser.CoreWebView2 == null) return;
                        if (logoutInProgress || selectionLogoutBlocked || browserNavigationInProgress) return;
                        if (!loginGateLocked && !dedicatedLoginPending) return;

                        // Source is read again because the URL may have moved during the probe.
                        // The URL that is current now is the one handed on.
                        var finalUrl = browser.CoreWebView2.Source ?? string.Empty;
                        if (!IsDouyinCommerceUrl(finalUrl)) return;

                        HandleRecognizedCommerceLogin(finalUrl);
                    }
                    catch (Exception ex)
                    {
                        // Probe failures are logged and swallowed so the next tick can try again.
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "SelectionCenterWorkspace.cs:3969 SelectionCenterWorkspace.LoginRecognitionTimerTick");
                    }
                    finally
                    {
                        loginRecognitionInProgress = false;
                    }
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// Polls the current commerce URL for the authenticated shell, up to
        /// eight attempts spaced 250 milliseconds apart.
        /// </summary>
        private async Task<bool> WaitForAuthenticatedCommerceShellAsync(int navigationGeneration)
        {
            // The first attempt runs immediately, so the delays total 7 × 250 = 1750 ms, plus the
            // time each probe takes.
            const int maxAttempts = 8;
            const int pollIntervalMs = 250;
            for (var attemptIndex = 0; attemptIndex < maxAttempts; attemptIndex++)
            {
                if (attemptIndex > 0)
                {
                    await System.Threading.Tasks.Task.Delay(pollIntervalMs);
                }

                // Each attempt checks again. Disposal, a new generation, a logout, a navigation or
                // a cleared gate ends polling with false instead of using up the remaining
                // attempts.
                if (IsDisposed || Disposing || !CanRecognizeSelectionLogin(DateTime.UtcNow) ||
                    navigationGeneration != browserNavigationGeneration ||
                    logoutInProgress || browserNavigationInProgress ||
                    (!loginGateLocked && !dedicatedLoginPending) ||
                    browser == null || browser.IsDisposed || browser.CoreWebView2 == null)
                {
                    return false;
                }

                var currentUrl = browser.CoreWebView2.Source ?? string.Empty;
                // Leaving the commerce URL ends polling early.
                if (!IsDouyinCommerceUrl(currentUrl)) return false;

                if (await ProbeAuthenticatedCommerceShellAsync(currentUrl))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the script finds no login challenge and
        /// LooksAuthenticatedCommercePage accepts the URL and page text. Any guard hit, stale
        /// result or exception yields false.
        /// </summary>
        private async Task<bool> ProbeAuthenticatedCommerceShellAsync(string currentUrl)
        {
            if (logoutInProgress || selectionLogoutBlocked || browserNavigationInProgress ||
                !IsDouyinCommerceUrl(currentUrl) ||
                browser == null || browser.CoreWebView2 == null)
            {
                return false;
            }

            try
            {
                var core = browser.CoreWebView2;
                var navigationGeneration = browserNavigationGeneration;
                // The script gathers text from the top document and same-origin iframes, collapses
                // whitespace and caps it at 180000 characters. An element counts as visible when
                // it is displayed, not hidden, has nonzero opacity and is larger than 2 px each
                // way. A challenge is a visible password input, a visible captcha or verify-code
                // element, a QR element inside a dialog or form with login-verification wording,
                // or a visible login action combined with scan or code login wording in the body.
                var rawJson = await BrowserStability.ExecuteScriptWithTimeoutAsync(
                    core,
                    @"
(() => {
  const documents = [document];
  for (const frame of document.querySelectorAll('iframe')) {
    try {
      if (frame.contentDocument) documents.push(frame.contentDocument);
    } catch (_) {
      // Cross-origin frames are not needed for the authenticated shop shell.
    }
  }
  const bodyText = documents
    .map(item => String(item.body?.innerText || ''))
    .join(' ')
    .replace(/\s+/g, ' ')
    .slice(0, 180000);
  const visible = element => {
    try {
      const view = element.ownerDocument?.defaultView || window;
      const style = view.getComputedStyle(element);
      const rect = element.getBoundingClientRect();
      return style.display !== 'none' && style.visibility !== 'hidden' &&
        Number(style.opacity || 1) > 0 && rect.width > 2 && rect.height > 2;
    } catch (_) { return false; }
  };
  const elements = documents.flatMap(item => Array.from(item.querySelectorAll('input,button,a,[role=""button""]')));
  const hasVisiblePassword = elements.some(item =>
    item.matches && item.matches('input[type=""password""]') && visible(item));
  const hasVisibleLoginAction = elements.some(item =>
    visible(item) && /扫码登录|密码登录|验证码登录|立即登录|登\s*录/.test(String(item.innerText || item.value || '')));
  const hasLoginChallenge = hasVisiblePassword || documents.some(d =>
    Array.from(d.querySelectorAll('img,canvas,input,[role=""dialog""]')).some(e => visible(e) &&
      (/captcha|verify-code/i.test(String(e.className || '')+' '+String(e.getAttribute('placeholder')||'')) ||
       (/qrcode|qr-code|二维码|扫码/i.test(String(e.className || '')+' '+String(e.getAttribute('alt')||'')) &&
        /扫码登录|扫码授权|登录验证|安全验证/.test(String((e.closest('[role=""dialog""],form')||d.body).innerText||'')))))) ||
    (hasVisibleLoginAction && /扫码登录|验证码登录|授权登录|扫码授权/.test(bodyText));
  return { bodyText, hasVisiblePassword, hasVisibleLoginAction, hasLoginChallenge };
})()");

                // The result is discarded if a navigation happened or the browser's core changed
                // while the script ran.
                if (navigationGeneration != browserNavigationGeneration ||
                    browser == null ||
                    !ReferenceEquals(browser.CoreWebView2, core)) return false;

                var observationResult = serializer.Deserialize<Dictionary<string, object>>(rawJson);
                var hasLoginChallenge = DictionaryBool(observationResult, "hasLoginChallenge");
                // The challenge observation is reported on every probe, together with the
                // generation, before the result is decided.
                ObserveSelectionLoginChallenge(hasLoginChallenge, navigationGeneration);
                if (hasLoginChallenge)
                {
                    // A challenge pauses the checkpoint through ApplicationBrowserEnvironment, and
                    // the probe reports not logged in. A later tick or polling attempt probes
                    // again.
                    ApplicationBrowserEnvironment.PauseSelectionLoginCheckpoint(browser);
                    return false;
                }

                return LooksAuthenticatedCommercePage(
                    currentUrl,
                    DictionaryString(observationResult, "bodyText"),
                    DictionaryBool(observationResult, "hasVisiblePassword"),
                    DictionaryBool(observationResult, "hasVisibleLoginAction"));
            }
            catch
            {
                // Script timeouts, deserialization errors and any other exception are all read as
                // not logged in.
                return false;
            }
        }
    }
}
