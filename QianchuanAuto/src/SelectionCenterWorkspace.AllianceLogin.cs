/*
 * Drives the WebView2 browser used for alliance login and alliance queries.
 * WatchAllianceLoginPageAsync polls the login page and ends the pending login through
 * FailAllianceLoginWait when the page stalls, stays on account loading too long or the whole wait
 * runs out. AllianceScriptAsync injects an embedded script with the request filled in, then waits
 * for the page to post a reply tagged with its call id. Both methods read the shared
 * allianceBrowser field; the watcher also uses allianceLoginCompletion and
 * allianceLoginLoadingSinceUtc, so a newer login attempt replacing those fields makes an older
 * watcher stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        private async Task WatchAllianceLoginPageAsync(
            Microsoft.Web.WebView2.WinForms.WebView2 web,
            TaskCompletionSource<string> pending,
            CancellationToken cancellationToken)
        {
            // Anchors the 10-minute overall limit. It is kept apart from
            // allianceLoginLoadingSinceUtc, which is instance state that lasts beyond this call.
            DateTime startedUtc = DateTime.UtcNow;
            try
            {
                // A new attempt that replaces either field ends this watcher without failing
                // anything.
                while (!pending.Task.IsCompleted &&
                       allianceLoginCompletion == pending &&
                       allianceBrowser == web)
                {
                    // The first check runs 2 seconds after start. Cancellation throws here and is
                    // handled by the OperationCanceledException catch.
                    await Task.Delay(2000, cancellationToken);
                    // State is checked again because it may have changed during the delay. The
                    // IsDisposed check keeps CoreWebView2 from being read on a disposed control.
                    if (pending.Task.IsCompleted ||
                        allianceLoginCompletion != pending ||
                        allianceBrowser != web ||
                        web.IsDisposed)
                    {
                        break;
                    }

                    // The page script returns true when the body text is empty or shows an
                    // account-loading message. ExecuteScriptAsync hands the value back as JSON
                    // text, so true arrives as the string "true".
                    var textTask = web.CoreWebView2.ExecuteScriptAsync(
                        "(() => {\r\n" +
                        "                        const text=(document.body?.innerText||'').trim();\r\n" +
                        "                        return !text || /加载账[户号]中|正在加载账[户号]/.test(text);\r\n" +
                        "                    })()");
                    // Races the script against a 5-second delay, so a page that never answers does
                    // not block the loop.
                    var completed = await Task.WhenAny(
                        textTask,
                        Task.Delay(5000, cancellationToken));
                    if (!ReferenceEquals(completed, textTask))
                    {
                        // If the token was cancelled, the delay finished through cancellation, so
                        // this throws instead of reporting an unresponsive page.
                        cancellationToken.ThrowIfCancellationRequested();
                        FailAllianceLoginWait("登录页面暂未响应，请关闭后重新点击映射数据。");
                        break;
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    if (pending.Task.IsCompleted ||
                        allianceLoginCompletion != pending ||
                        allianceBrowser != web)
                    {
                        break;
                    }

                    string result = await textTask;
                    // Any other result, such as "false" or "null", counts as not loading.
                    bool loading = string.Equals(result, "true", StringComparison.Ordinal);
                    if (!loading)
                    {
                        // Resetting here means the 20-second limit counts only consecutive loading
                        // polls. For example, loading first seen at 0s is stamped, and the first
                        // poll at least 20s later fails the wait.
                        allianceLoginLoadingSinceUtc = DateTime.MinValue;
                    }
                    else if (allianceLoginLoadingSinceUtc == DateTime.MinValue)
                    {
                        allianceLoginLoadingSinceUtc = DateTime.UtcNow;
                    }
                    else if (DateTime.UtcNow - allianceLoginLoadingSinceUtc >=
                             TimeSpan.FromSeconds(20))
                    {
                        FailAllianceLoginWait(
                            "登录页面加载账户超时，请重新点击映射数据加载登录页；如出现账户选择，请选择达人账号。");
                        break;
                    }

                    // Checked on every poll after the loading check.
                    if (DateTime.UtcNow - startedUtc >= TimeSpan.FromMinutes(10))
                    {
                        FailAllianceLoginWait("登录等待已超时，请重新打开登录页后完成登录。");
                        break;
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is a normal way to stop watching, so it is logged without failing
                // the wait.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "SelectionAllianceMapping.cs:423 SelectionCenterWorkspace.WatchAllianceLoginPageAsync", null);
            }
            catch (Exception ex)
            {
                // Only the watcher that still owns the current attempt may fail it, so a stale
                // watcher cannot end a newer login.
                if (allianceLoginCompletion == pending &&
                    allianceBrowser == web)
                {
                    BrowserStability.Log("alliance-login-page", ex);
                    FailAllianceLoginWait("登录页面读取失败，请重新点击映射数据加载登录页。");
                }
            }
        }

        private async Task<Dictionary<string, object>> AllianceScriptAsync(
            Dictionary<string, object> request,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // The browser is copied to a local so handlers attach to and detach from the same
            // core, even if the field is replaced.
            Microsoft.Web.WebView2.WinForms.WebView2 browser = allianceBrowser;
            CoreWebView2 core = browser == null ? null : browser.CoreWebView2;
            Uri current;
            // Runs only on an absolute https URL on that exact host. Anything else returns a
            // login-required dictionary instead of throwing.
            if (core == null ||
                !Uri.TryCreate(core.Source, UriKind.Absolute, out current) ||
                current.Scheme != "https" ||
                current.Host != "buyin.jinritemai.com")
            {
                return new Dictionary<string, object>
                {
                    {"status", "login-required"},
                    {"message", AllianceLoginNotice}
                };
            }

            // A fresh id per call, so overlapping calls on one page each accept only their own
            // reply.
            string callId = Guid.NewGuid().ToString("N");
            string document = core.Source;
            TaskCompletionSource<string> completion = new TaskCompletionSource<string>();
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> messageHandler = delegate(
                object sender,
                CoreWebView2WebMessageReceivedEventArgs e)
            {
                try
                {
                    // Drops messages whose sender or the current page no longer matches the
                    // document captured at start, and caps the JSON size before parsing.
                    if (!IsSameSelectionDocument(document, e.Source) ||
                        !IsSameSelectionDocument(document, core.Source) ||
                        e.WebMessageAsJson.Length > 131072)
                    {
                        return;
                    }

                    Dictionary<string, object> message = serializer.Deserialize<Dictionary<string, object>>(
                        e.WebMessageAsJson);
                    if (message != null &&
                        DictionaryString(message, "type") == "selectionAllianceReply" &&
                        DictionaryString(message, "callId") == callId)
                    {
                        // TrySetResult ignores duplicate replies and replies that arrive after a
                        // timeout or cancellation.
                        completion.TrySetResult(DictionaryString(message, "result"));
                    }
                }
                catch (Exception ex)
                {
                    // A malformed message is logged and dropped, and the wait continues.
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "SelectionAllianceMapping.cs:447 SelectionCenterWorkspace.AllianceScriptAsync", null);
                }
            };
            EventHandler<CoreWebView2NavigationStartingEventArgs> navigationHandler = delegate
            {
                // Any navigation ends the wait, because the page running the script is being
                // replaced.
                completion.TrySetCanceled();
            };
            // Handlers are attached before the script runs, so a fast reply cannot be missed.
            core.WebMessageReceived += messageHandler;
            core.NavigationStarting += navigationHandler;
            // After 90000 ms, or 90 seconds, completion faults with a TimeoutException, which
            // surfaces at the await below.
            using (CancellationTokenSource timeout = new CancellationTokenSource(90000))
            using (timeout.Token.Register(delegate
            {
                completion.TrySetException(new TimeoutException("精选联盟查询超时，请稍后重试。"));
            }))
            using (cancellationToken.Register(delegate { completion.TrySetCanceled(); }))
            {
                try
                {
                    string script;
                    using (Stream resource = typeof(SelectionCenterWorkspace).Assembly.GetManifestResourceStream(
                        "Dorberel.Selection.AllianceMapping.js"))
                    {
                        if (resource == null)
                        {
                            // Thrown inside the try, so the finally still removes both handlers.
                            throw new InvalidOperationException("精选联盟查询模块缺失，请更新软件。");
                        }
                        using (StreamReader reader = new StreamReader(resource, Encoding.UTF8))
                        {
                            script = reader.ReadToEnd();
                        }
                    }

                    // The placeholder in the script becomes the request serialized as JSON, which
                    // the page reads as a literal.
                    script = script.Replace(
                        "__DORBEREL_ALLIANCE_REQUEST__",
                        serializer.Serialize(request));
                    // Promise.resolve handles both plain and promise results. The wrapper returns
                    // true at once, so the real result comes back only as a web message. A
                    // rejected promise posts nothing, leaving only the timeout, navigation or
                    // cancellation to end the wait.
                    await AwaitAllianceBrowserAsync(core.ExecuteScriptAsync(
                        "(() => {Promise.resolve(" + script + ")" +
                        ".then(value=>window.chrome.webview.postMessage({" +
                        "type:'selectionAllianceReply'," +
                        "callId:" + serializer.Serialize(callId) + "," +
                        "result:value}));return true;})()"));
                    string reply = await completion.Task;
                    // The reply string is parsed again as JSON into the returned dictionary.
                    return serializer.Deserialize<Dictionary<string, object>>(reply);
                }
                finally
                {
                    try
                    {
                        // Runs on every exit path. Errors from removing handlers are logged, so
                        // they do not replace the method's own result or exception.
                        core.WebMessageReceived -= messageHandler;
                        core.NavigationStarting -= navigationHandler;
                    }
                    catch (Exception ex)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "SelectionAllianceMapping.cs:465 SelectionCenterWorkspace.AllianceScriptAsync", null);
                    }
                }
            }
        }
    }
}
