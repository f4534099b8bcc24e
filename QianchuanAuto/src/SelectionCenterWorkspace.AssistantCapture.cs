/*
 * Runs a multi-page product capture in the embedded WebView2 browser and prepares that browser for
 * the selection pages. For each page it runs an injected script and parses the JSON result into a
 * snapshot. Rows go into one batch, and the batch is republished through lastSnapshot,
 * capturedItems and the UI after every page. When auto-paging covers all results, it clicks the
 * next page and polls a page signature until it changes, for up to 50 pages. The run can be
 * cancelled through captureCancellation, and assistantCaptureBusy marks it as in progress.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        /// <summary>
        /// Each way the loop ends sets stopReason: single-page mode, no next-page click, or a wait
        /// timeout. Reaching the 50-page cap leaves stopReason empty, so the generic completion
        /// text is shown.
        /// </summary>
        private async Task StartAssistantCaptureAsync()
        {
            // The keep-alive handle is held until after the finally block, so the selection page
            // is not released while a capture is running.
            using (IDisposable keepAlive = KeepSelectionPageAlive())
            {
                if (browserReady == false || browser.CoreWebView2 == null)
                {
                    InlineWorkspaceFeedback.Notice(this, "内置浏览器尚未准备完成。", BrandRuntime.Text("创爆数据助手"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                CancellationTokenSource cancellation = new CancellationTokenSource();
                // The source is published in a field so other code can cancel this run. The
                // finally block clears the field only if it still holds this instance, so a newer
                // run's source is never nulled.
                captureCancellation = cancellation;
                assistantCaptureBusy = true;
                SetAssistantStatus("●  正在识别第 1 页", string.Empty);
                // Keys are compared with OrdinalIgnoreCase, so entries whose keys differ only in
                // letter case end up as one item.
                Dictionary<string, SelectionCaptureItem> batch = new Dictionary<string, SelectionCaptureItem>(StringComparer.OrdinalIgnoreCase);
                int pageNumber = 0;
                string stopReason = string.Empty;
                SelectionCaptureSnapshot latestSnapshot = null;
                try
                {
                    // pageNumber is incremented before the read, so the status shows 1-based
                    // pages, and at most 50 pages are read.
                    while (pageNumber < 50)
                    {
                        CancellationToken token = cancellation.Token;
                        token.ThrowIfCancellationRequested();
                        pageNumber += 1;
                        SetAssistantStatus("●  正在采集第 " + pageNumber.ToString() + " 页 · 已整理 " + batch.Count + " 条", string.Empty);
                        SelectionPageReadResult read = await ReadCurrentPageSnapshotAsync(cancellation.Token);
                        latestSnapshot = read.Snapshot;
                        MergeCaptureItems(batch, latestSnapshot.Items);
                        MergeCurrentExtensionItems(batch, latestSnapshot.Url);
                        // The aggregate is rebuilt from the whole batch on every page, so the UI
                        // shows the running total rather than only the current page.
                        lastSnapshot = CreateAggregateSnapshot(latestSnapshot, batch.Values);
                        capturedItems.Clear();
                        capturedItems.AddRange(lastSnapshot.Items);
                        RefreshCaptureUi(lastSnapshot);

                        // If either setting is off, only the current page is captured.
                        if (assistantRangeAllResults == false || assistantAutoPaging == false)
                        {
                            stopReason = "已完成当前页面采集";
                            break;
                        }
                        // The signature is taken before the click, so WaitForPageChangeAsync
                        // compares against the page as it was before navigation.
                        string previousPageSignature = await GetPageSignatureAsync(cancellation.Token);
                        SelectionNextPageResult next = await ClickNextPageAsync(cancellation.Token);
                        if (next.Clicked == false)
                        {
                            stopReason = string.IsNullOrWhiteSpace(next.Reason) ? "已到最后一页" : next.Reason;
                            break;
                        }
                        SetAssistantStatus("●  已采集第 " + pageNumber.ToString() + " 页 · 等待下一页数据", string.Empty);
                        bool changed = await WaitForPageChangeAsync(previousPageSignature, cancellation.Token);
                        if (changed == false)
                        {
                            stopReason = "下一页数据等待超时，已安全停止";
                            break;
                        }
                    }
                    // Extension items are merged once more after the loop ends. If latestSnapshot
                    // is null, an empty URL is passed instead.
                    MergeCurrentExtensionItems(batch, latestSnapshot == null ? string.Empty : latestSnapshot.Url);
                    if (latestSnapshot != null)
                    {
                        lastSnapshot = CreateAggregateSnapshot(latestSnapshot, batch.Values);
                    }
                    capturedItems.Clear();
                    if (lastSnapshot != null)
                    {
                        capturedItems.AddRange(lastSnapshot.Items);
                    }
                    SetAssistantStatus("●  " + (string.IsNullOrWhiteSpace(stopReason) ? "批量采集完成" : stopReason) + " · 共 " + batch.Count + " 条", batch.Count == 0 ? "当前页面没有识别到有效商品记录。" : string.Empty);
                }
                catch (OperationCanceledException)
                {
                    SetAssistantStatus("●  已停止采集 · 保留 " + batch.Count + " 条", batch.Count == 0 ? "本次采集未产生有效商品。" : string.Empty);
                }
                catch (Exception ex)
                {
                    SetAssistantStatus("●  当前页面识别失败", "识别失败：" + ex.Message);
                }
                finally
                {
                    assistantCaptureBusy = false;
                    if (ReferenceEquals(captureCancellation, cancellation))
                    {
                        captureCancellation = null;
                    }
                    cancellation.Dispose();
                    PushAssistantState();
                }
            }
        }

        /// <summary>
        /// The token is checked before and after the script call, but the script itself runs to
        /// completion or to its timeout. A non-empty "error" field from the page becomes an
        /// exception for the capture loop to report.
        /// </summary>
        private async Task<SelectionPageReadResult> ReadCurrentPageSnapshotAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string raw = await BrowserStability.ExecuteScriptWithTimeoutAsync(browser.CoreWebView2, ReadSelectionScript("capture-page.js"));
            string json = DecodeScriptString(raw);
            cancellationToken.ThrowIfCancellationRequested();
            // Blank script output leaves data null, which is reported as unrecognised page data.
            Dictionary<string, object> data = string.IsNullOrWhiteSpace(json) ? null : serializer.Deserialize<Dictionary<string, object>>(json);
            if (data == null)
            {
                throw new InvalidOperationException("页面没有返回可识别的数据。");
            }
            object error;
            if (data.TryGetValue("error", out error) && string.IsNullOrWhiteSpace(Convert.ToString(error)) == false)
            {
                throw new InvalidOperationException(Convert.ToString(error));
            }
            SelectionPageReadResult result = new SelectionPageReadResult();
            result.Snapshot = ParseSnapshot(data);
            result.PageSignature = DictionaryString(data, "pageSignature");
            return result;
        }

        /// <summary>
        /// Unlike the page read, this method raises no error of its own for an empty or failed
        /// result. Whatever DictionaryBool and DictionaryString return for a missing "clicked" or
        /// "reason" value decides the outcome.
        /// </summary>
        private async Task<SelectionNextPageResult> ClickNextPageAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string raw = await BrowserStability.ExecuteScriptWithTimeoutAsync(browser.CoreWebView2, ReadSelectionScript("click-next.js"));
            string json = DecodeScriptString(raw);
            cancellationToken.ThrowIfCancellationRequested();
            Dictionary<string, object> data = string.IsNullOrWhiteSpace(json) ? null : serializer.Deserialize<Dictionary<string, object>>(json);
            SelectionNextPageResult result = new SelectionNextPageResult();
            result.Clicked = DictionaryBool(data, "clicked");
            result.Reason = DictionaryString(data, "reason");
            return result;
        }

        private async Task<string> GetPageSignatureAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string raw = await BrowserStability.ExecuteScriptWithTimeoutAsync(browser.CoreWebView2, ReadSelectionScript("page-signature.js"));
            string decoded = DecodeScriptString(raw);
            cancellationToken.ThrowIfCancellationRequested();
            return decoded;
        }

        private async Task<bool> WaitForPageChangeAsync(string previousSignature, CancellationToken cancellationToken)
        {
            // The delays total 3 × 450 ms plus 21 × 650 ms, which is 15 000 ms, plus the script
            // time, before the method gives up and returns false.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                await Task.Delay(attempt < 3 ? 450 : 650, cancellationToken);
                string current = await GetPageSignatureAsync(cancellationToken);
                // A blank signature is never counted as a change, so a page that is still loading
                // keeps the polling going.
                if (string.IsNullOrWhiteSpace(current) == false && string.Equals(current, previousSignature, StringComparison.Ordinal) == false)
                {
                    // After a change is detected there is one more 650 ms pause, so the new rows
                    // can render before the next read.
                    await Task.Delay(650, cancellationToken);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The method is async void, so no caller can observe its failures. Exceptions are
        /// therefore caught and logged here.
        /// </summary>
        private async void ReleaseIdleSelectionPage()
        {
            try
            {
                await UpdateSelectionLifecycleAsync(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                BrowserStability.Log("selection-idle-release", ex);
            }
        }

        private async Task ConfigureSelectionBrowserAsync(Microsoft.Web.WebView2.WinForms.WebView2 view, bool migrate)
        {
            // The shared-pages option is read each time the browser is configured. With the option
            // on, the shared directory and computed profile name are registered; with it off,
            // userDataFolder and "Default" are registered.
            selectionUsesShared = ControlConsoleOptions.Current.SharedSelectionPages;
            string profile = ApplicationBrowserEnvironment.ProfileName("selection", userDataFolder);
            ApplicationBrowserEnvironment.RegisterSelectionProfile(selectionUsesShared ? ApplicationBrowserEnvironment.SharedDirectory : userDataFolder, selectionUsesShared ? profile : "Default");
            AttachSelectionLoginClosing();
            // Browser extensions are enabled for this environment, so MergeCurrentExtensionItems
            // can draw on them during capture.
            await ApplicationBrowserEnvironment.InitializeFeatureAsync(view, profile, userDataFolder, selectionUsesShared, new CoreWebView2EnvironmentOptions
            {
                AreBrowserExtensionsEnabled = true
            });
            // The cookie status is changed only for a migration that uses shared pages.
            if (selectionUsesShared && migrate)
            {
                selectionCookieStatus = "沿用现有选品资料";
            }
            ObserveSelectionProcess(view);
        }
    }
}
