/*
 * Resolves the alliance account key for an identity by driving the embedded alliance browser.
 * EnsureAllianceAccountAsync keeps the selection page alive, prepares the browser and reloads the
 * login page when flagged, then hands off to EnsureAllianceBrowserAfterReadyAsync. Off the login
 * page, that method reuses a recent verified account or asks the page script for identity;
 * otherwise it shows the login window and awaits a completion source that background watchers
 * resolve. Shared fields carry the cancel flag, reload flag, verified cache and pending login
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    internal sealed partial class SelectionCenterWorkspace : UserControl {
        private async Task<string> EnsureAllianceAccountAsync(string identity) {
            using (KeepSelectionPageAlive()) {
                allianceLoginCancelled = false;
                await EnsureAllianceBrowserAsync(identity);
                if (allianceLoginCancelled) throw new OperationCanceledException();
                if (!allianceLoginNeedsReload) return await EnsureAllianceBrowserAfterReadyAsync(identity);
                allianceLoginNeedsReload = false;
                // If navigation fails the reload flag is restored before rethrowing, so the next
                // call retries the reload.
                try { await NavigateAlliancePageAsync("https://buyin.jinritemai.com/mpa/account/login"); } catch { allianceLoginNeedsReload = true; throw; }
                return await EnsureAllianceBrowserAfterReadyAsync(identity);
            }
        }
        private async Task<string> EnsureAllianceBrowserAfterReadyAsync(string identity) {
            Uri url;
            if (!Uri.TryCreate(allianceBrowser.CoreWebView2.Source, UriKind.Absolute, out url) || url.Host != "buyin.jinritemai.com" || !url.AbsolutePath.StartsWith("/mpa/account/login", StringComparison.OrdinalIgnoreCase)) {
                // A verified account is reused only within five minutes and only while the cookie
                // fingerprint still equals the one stored with it.
                if (!string.IsNullOrEmpty(allianceVerifiedAccount) && DateTime.UtcNow - allianceVerifiedUtc < TimeSpan.FromMinutes(5)) {
                    string cached = allianceVerifiedCookies;
                    if (cached == await AllianceCookieFingerprintAsync()) return allianceVerifiedAccount;
                }
                string cookies = await AllianceCookieFingerprintAsync();
                Dictionary<string, object> response = await AllianceScriptAsync(new Dictionary<string, object>{{"command","identity"}}, CancellationToken.None);
                string status=DictionaryString(response,"status");
                if (status=="ok") {
                    string settled=await AllianceCookieFingerprintAsync();
                    // Cookies that change while the identity script runs mean the answer may
                    // belong to another session, so the cache is dropped and the caller must
                    // retry.
                    if (cookies!=settled) { allianceVerifiedUtc=DateTime.MinValue; allianceMappingCache.Clear(); throw new InvalidOperationException("登录会话在校验期间发生变化，请重新点击映射数据。"); }
                    allianceLoginWindow.Hide();
                    string accountKey=DictionaryString(response,"accountKey");
                    await AdoptAllianceSessionBaselineAsync(accountKey);
                    return accountKey;
                }
                allianceVerifiedUtc = DateTime.MinValue;
                allianceMappingCache.Clear();
                // Any non-ok status clears the cache; "limited" also starts a cooldown of 900, and
                // only "login-required" falls through to the interactive login below.
                if (status=="limited") SetAllianceCooldown(900);
                if (status!="login-required") throw new InvalidOperationException(DictionaryString(response,"message"));
                await NavigateAlliancePageAsync("https://buyin.jinritemai.com/mpa/account/login");
            }
            allianceLoginStatus.Text = "需要登录精选联盟达人账号才能查询。请勿频繁点击，以免触发账号风控或封控。\r\n请在下方官方页面登录，成功后将自动继续查询。";
            allianceLoginCompletion = new TaskCompletionSource<string>();
            // Kept locally so the finally block clears only shared fields still pointing at this
            // attempt, not at a newer one.
            TaskCompletionSource<string> completion = allianceLoginCompletion;
            allianceLoginLoadingSinceUtc = DateTime.MinValue;
            ShowCenteredAllianceLoginWindow(); allianceLoginWindow.Activate();
            using (CancellationTokenSource waitCancellation=new CancellationTokenSource()) {
                try {
                    allianceLoginWaitCancellation=waitCancellation;
                    // Both watchers run unawaited; the account arrives when one of them resolves
                    // the completion source.
                    _=WatchAllianceLoginPageAsync(allianceBrowser, completion, waitCancellation.Token);
                    _=CheckAllianceLoginAfterNavigationAsync();
                    string account = await completion.Task;
                    await AdoptAllianceSessionBaselineAsync(account);
                    return account;
                }
                finally {
                    // Stops the page watcher whether login succeeded, failed or was cancelled.
                    waitCancellation.Cancel();
                    if (ReferenceEquals(allianceLoginWaitCancellation, waitCancellation)) allianceLoginWaitCancellation=null;
                    if (ReferenceEquals(allianceLoginScheduledFor, completion)) allianceLoginScheduledFor=null;
                    if (ReferenceEquals(allianceLoginCompletion, completion)) allianceLoginCompletion=null;
                    if(allianceLoginWindow!=null && !allianceLoginWindow.IsDisposed) allianceLoginWindow.Hide();
                }
            }
        }
    }
}
