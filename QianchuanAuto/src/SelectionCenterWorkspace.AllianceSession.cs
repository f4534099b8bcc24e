using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace : System.Windows.Forms.UserControl
    {
        private async System.Threading.Tasks.Task HandleAllianceSecurityActionAsync(Microsoft.Web.WebView2.Core.CoreWebView2 core, string source, System.Collections.Generic.Dictionary<string, object> message)
        {
            AllianceSecurityRecovery recovery = this.allianceSecurityRecovery;
            if (recovery == null || this.IsDisposed || this.browser == null || this.browser.IsDisposed || core == null || core != this.browser.CoreWebView2 || core != recovery.Core || recovery.Generation != this.mappingDocumentGeneration || recovery.Identity != SelectionCenterWorkspace.MappingSoftwareIdentity() || SelectionCenterWorkspace.DictionaryString(message, "token") != recovery.Token || !SelectionCenterWorkspace.IsCompassRankListUrl(core.Source) || !SelectionCenterWorkspace.IsSameSelectionDocument(source, core.Source) || !SelectionCenterWorkspace.IsSameSelectionDocument(SelectionCenterWorkspace.DictionaryString(message, "pageUrl"), core.Source)) return;
            string action = SelectionCenterWorkspace.DictionaryString(message, "action");
            if (action != "install" && action != "retry") return;
            if (this.allianceMappingBusy || this.allianceSecurityRecovering || !string.IsNullOrEmpty(this.mappingPresentationRequestId))
            {
                await this.MappingScriptAsync(core, new System.Collections.Generic.Dictionary<string, object>
                {
                    { "command", "alliance-security-feedback" },
                    { "token", recovery.Token },
                    { "message", "正在完成上一次操作，请稍候再点击。" }
                });
                return;
            }
            this.allianceSecurityRecovering = true;
            bool syncFailed = false;
            try
            {
                if (action == "install")
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = AllianceSecuritySetupUrl, UseShellExecute = true });
                    await this.MappingScriptAsync(core, new System.Collections.Generic.Dictionary<string, object> { { "command", "alliance-security-feedback" }, { "token", recovery.Token }, { "message", "已打开官方下载。请运行安装包并完成安装，然后点击“已安装，重新检测”。" } });
                    return;
                }
                string fingerprint = await this.MappingIdentityFingerprintAsync(core);
                this.CheckMappingDocument(core, recovery.Generation, recovery.Identity);
                if (recovery != this.allianceSecurityRecovery || fingerprint != recovery.Fingerprint) throw new System.InvalidOperationException("登录账号已变化，请关闭安全组件提示后重新点击商品的映射数据。");
                System.Collections.Generic.Dictionary<string, object> compatibility = await this.MappingScriptAsync(core, new System.Collections.Generic.Dictionary<string, object> { { "command", "context" }, { "productId", recovery.Item.RawId }, { "scopeId", this.mappingScopeId } });
                this.CheckMappingDocument(core, recovery.Generation, recovery.Identity);
                if (recovery != this.allianceSecurityRecovery || fingerprint != recovery.Fingerprint || !compatibility.ContainsKey("context") || this.serializer.Serialize(compatibility["context"]) != recovery.Context) throw new System.InvalidOperationException("账号、日期或页面已变化，请关闭提示后重新点击商品的映射数据。");
                await this.MappingScriptAsync(core, new System.Collections.Generic.Dictionary<string, object> { { "command", "alliance-security-feedback" }, { "token", recovery.Token }, { "retrying", true } });
                this.CheckMappingDocument(core, recovery.Generation, recovery.Identity);
                if (recovery != this.allianceSecurityRecovery) return;
                this.allianceSecurityRecovery = null;
                this.ShowProductMapping(recovery.Item);
            }
            catch (Exception)
            {
                syncFailed = true;
            }
            finally { this.allianceSecurityRecovering = false; }
            if (!syncFailed || this.IsDisposed || this.browser == null || this.browser.IsDisposed || this.browser.CoreWebView2 != core || recovery != this.allianceSecurityRecovery || recovery.Generation != this.mappingDocumentGeneration) return;
            try { await this.MappingScriptAsync(core, new System.Collections.Generic.Dictionary<string, object> { { "command", "alliance-security-feedback" }, { "token", recovery.Token }, { "message", action == "install" ? "未能打开官方下载，请检查默认浏览器后重试。" : "页面或登录状态可能已变化，请关闭提示后重新点击商品的映射数据。" } }); } catch (Exception cleanupError) { QianchuanDiagnostics.IgnoredExceptionLog.Write(cleanupError, "SelectionAllianceMapping.cs:120 SelectionCenterWorkspace.HandleAllianceSecurityActionAsync", null); }
        }

        private async System.Threading.Tasks.Task RunAllianceOperationWithTimeoutAsync(System.Threading.Tasks.Task operation)
        {
            // Waits at most 30 seconds for the operation. If the delay finishes first, a
            // TimeoutException is thrown, but the operation task itself keeps running because
            // nothing cancels it. If the operation wins, cancelling the timer releases the pending
            // delay. Awaiting the already finished operation then rethrows its own exception, if
            // it had one.
            using (System.Threading.CancellationTokenSource completionTimer = new System.Threading.CancellationTokenSource())
            {
                System.Threading.Tasks.Task winner = await System.Threading.Tasks.Task.WhenAny(operation, System.Threading.Tasks.Task.Delay(30000, completionTimer.Token));
                if (!object.ReferenceEquals(winner, operation)) throw new System.TimeoutException("精选联盟页面响应超时，请稍后再试。");
                completionTimer.Cancel();
                await operation;
            }
        }

        private async System.Threading.Tasks.Task WaitForAllianceBrowserInitializationAsync(string identity)
        {
            // Awaits any initialization already in flight, so two callers do not build the
            // alliance browser at the same time.
            if (this.allianceBrowserInitialization != null) { await this.allianceBrowserInitialization; }
            // An existing ready browser is reused only if it was created for the same software
            // identity. Otherwise a fresh EnsureAllianceBrowserAsync run is started and published
            // for other callers.
            if (this.allianceBrowser != null && !this.allianceBrowser.IsDisposed && this.allianceBrowser.CoreWebView2 != null && this.allianceSoftwareIdentity == identity) return;
            System.Threading.Tasks.Task initialization = this.EnsureAllianceBrowserAsync(identity);
            this.allianceBrowserInitialization = initialization;
            // The shared field is cleared only if it still holds this task, so a newer
            // initialization started meanwhile keeps its reference.
            try { await initialization; }
            finally { if (object.ReferenceEquals(this.allianceBrowserInitialization, initialization)) this.allianceBrowserInitialization = null; }
        }

        private async System.Threading.Tasks.Task PrepareAllianceBrowserWhenSelectionOpensAsync()
        {
            // The loop body returns on its first pass, so this acts as a single check that the
            // selection is visible and the control alive.
            while (this.SelectionActuallyVisible && !this.IsDisposed)
            {
                string identity = MappingSoftwareIdentity();
                if (string.IsNullOrEmpty(identity)) return;
                // This is a background warm-up, so errors are logged rather than propagated.
                try { await this.EnsureAllianceBrowserAsync(identity); } catch (Exception error) { BrowserStability.Log("alliance-prepare", error); }
                return;
            }
        }

        private async System.Threading.Tasks.Task<string> AllianceCookieFingerprintAsync()
        {
            // Returns an empty string when there is no ready alliance browser.
            if (this.allianceBrowser == null || this.allianceBrowser.IsDisposed || this.allianceBrowser.CoreWebView2 == null) return string.Empty;
            List<Microsoft.Web.WebView2.Core.CoreWebView2Cookie> cookies = await this.allianceBrowser.CoreWebView2.CookieManager.GetCookiesAsync("https://buyin.jinritemai.com");
            // Cookies are sorted by domain, path and name so the same cookie set always yields the
            // same text in any returned order. For example: identity, then "d|/|a=1", then
            // "d|/|b=2", each on its own line. Prefixing the identity makes the fingerprint change
            // when the identity changes.
            string material = this.allianceSoftwareIdentity + "\n" + string.Join("\n", cookies.OrderBy(c => c.Domain).ThenBy(c => c.Path).ThenBy(c => c.Name).Select(c => c.Domain + "|" + c.Path + "|" + c.Name + "=" + c.Value));
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(material)));
        }

        /// <summary>
        /// Records the current cookie fingerprint, account and UTC time together as the session
        /// baseline that later fingerprints can be compared with.
        /// </summary>
        private async System.Threading.Tasks.Task AdoptAllianceSessionBaselineAsync(string account)
        {
            this.allianceVerifiedCookies = await this.AllianceCookieFingerprintAsync();
            this.allianceVerifiedAccount = account;
            this.allianceVerifiedUtc = DateTime.UtcNow;
        }
    }
}
