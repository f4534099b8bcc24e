/*
 * Looks up alliance data for one captured product and hands it to the mapping page for display.
 * QueryAllianceMappingAsync reads the date context from the mapping document and makes sure the
 * alliance session and account are ready. It then either reuses a result cached for five minutes,
 * or asks for authorization and runs a query script. The result goes back to the page through
 * MappingScriptAsync. Between awaits it calls CheckMappingDocument and compares fingerprints, so a
 * result is dropped if the page, identity or login changed mid-flight.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Http;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Security;
using System.Reflection.Emit;
using System.Collections.Concurrent;
namespace QianchuanAuto
{
    /// <summary>精选联盟 Web 商品库工作台。</summary>
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        internal async Task<Dictionary<string, object>> QueryAllianceMappingAsync(SelectionCaptureItem item)
        {
            // This flag blocks a second concurrent call. Only the finally block clears it, so
            // every exit path releases it.
            if (allianceMappingBusy) throw new InvalidOperationException("正在登录或查询精选联盟，请勿重复点击。");
            // The cooldown is set elsewhere, for example by SetAllianceCooldown(900) after a
            // "limited" status. The comparison is done in UTC; only the message shows local time.
            if (DateTime.UtcNow < allianceNextQueryUtc) {
                throw new InvalidOperationException("请勿频繁点击，请在 " + allianceNextQueryUtc.ToLocalTime().ToString("HH:mm:ss") + " 后再查询。");
            }
            allianceMappingBusy = true;
            try
            {
                // Core, generation and identity are captured once, so later CheckMappingDocument
                // calls can tell if the document or identity changed during an await.
                var core = browser.CoreWebView2; var generation = mappingDocumentGeneration; string identity = MappingSoftwareIdentity();
                CheckMappingDocument(core, generation, identity, CancellationToken.None);
                string fingerprint = await MappingIdentityFingerprintAsync(core);
                // A new identity fingerprint gets a fresh scope id. The scope id is part of the
                // cache key, so entries from the earlier session can no longer match.
                if (mappingIdentityFingerprint != fingerprint) { mappingIdentityFingerprint = fingerprint; mappingScopeId = Guid.NewGuid().ToString("N"); }
                var contextResponse = await MappingScriptAsync(core, new Dictionary<string, object> { { "command", "context" }, { "productId", item.RawId }, { "scopeId", mappingScopeId } });
                Dictionary<string, object> context = contextResponse.ContainsKey("context") ? contextResponse["context"] as Dictionary<string, object> : null;
                if (context == null) throw new InvalidOperationException(DictionaryString(contextResponse, "message"));
                // This flag is set after a security-required result. The alliance browser and
                // dashboard are reloaded, and resetting allianceVerifiedUtc forces re-verification
                // before the next query.
                if (allianceEnvironmentNeedsReload) { await EnsureAllianceBrowserAsync(identity); await NavigateAlliancePageAsync("https://buyin.jinritemai.com/dashboard"); allianceVerifiedUtc = DateTime.MinValue; allianceEnvironmentNeedsReload = false; CheckMappingDocument(core, generation, identity, CancellationToken.None); }
                string accountKey = await EnsureAllianceAccountAsync(identity); CheckMappingDocument(core, generation, identity, CancellationToken.None);
                // Cache entries belong to one account, so a different account key empties the
                // cache.
                if (accountKey != allianceAccountKey) { allianceMappingCache.Clear(); allianceAccountKey = accountKey; }
                // Checked again because another path may have set a cooldown while the awaits
                // above ran.
                if (DateTime.UtcNow < allianceNextQueryUtc) {
                    throw new InvalidOperationException("查询间隔尚未结束，请稍后再试。");
                }
                // The key joins identity, scope, account, product and the three date fields, so
                // any change to the page's date range misses the cache.
                string cacheKey = identity + "|" + mappingScopeId + "|" + accountKey + "|" + item.RawId + "|" + DictionaryString(context, "beginDate") + "|" + DictionaryString(context, "endDate") + "|" + DictionaryString(context, "dateType");
                Tuple<DateTime, Dictionary<string, object>> cached;
                Dictionary<string, object> response;
                if (allianceMappingCache.TryGetValue(cacheKey, out cached) && DateTime.UtcNow - cached.Item1 < TimeSpan.FromMinutes(5))
                {
                    response = new Dictionary<string, object>(cached.Item2); response["cached"] = true;
                }
                else
                {
                    var confirmedContext = await MappingScriptAsync(core, new Dictionary<string, object> { { "command", "context" }, { "productId", item.RawId }, { "scopeId", mappingScopeId } });
                    // The context is read a second time and compared in serialized form. If the
                    // dates or page changed during the earlier awaits, the query is abandoned.
                    if (!confirmedContext.ContainsKey("context") || serializer.Serialize(confirmedContext["context"]) != serializer.Serialize(context)) throw new InvalidOperationException("统计日期或页面已经变化，请重新点击映射数据。");
                    await ShowAllianceMappingLoadingAsync(core, item);
                    CheckMappingDocument(core, generation, identity, CancellationToken.None);
                    if (DateTime.UtcNow < allianceNextQueryUtc) {
                        throw new InvalidOperationException("查询间隔尚未结束，请稍后再试。");
                    }
                    DorberelAuthorizedJsonResult authorization = await PostMappingJsonAsync(identity, "authorize", new Dictionary<string, object>(), CancellationToken.None);
                    if (!authorization.Success) throw new InvalidOperationException("映射授权失败：" + authorization.Message);
                    Dictionary<string, object> authorizationData = serializer.Deserialize<Dictionary<string, object>>(authorization.Json);
                    // Anything other than authorized == true, including a missing key, stops the
                    // query.
                    if (authorizationData == null || !authorizationData.ContainsKey("authorized") || !Object.Equals(authorizationData["authorized"], true)) throw new InvalidOperationException("当前软件账号没有映射权限。");
                    CheckMappingDocument(core, generation, identity, CancellationToken.None);
                    // Taken before the query and compared afterwards, to detect a login change
                    // while it ran.
                    string cookieFingerprint = await AllianceCookieFingerprintAsync();
                    string securityComponent = ReadAllianceSecurityComponentState();
                    response = await AllianceScriptAsync(new Dictionary<string, object> { { "command", "query" }, { "accountKey", accountKey }, { "productId", item.RawId }, { "beginDate", context["beginDate"] }, { "endDate", context["endDate"] }, { "securityComponent", securityComponent } });
                    string status = DictionaryString(response, "status");
                    // After the cooldown starts, "limited" still falls through to the generic
                    // error below, because it is neither ok nor empty.
                    if (status == "limited") SetAllianceCooldown(900);
                    // Stores what is needed to resume after the security step and marks the
                    // environment for reload on the next call. Reasons outside the known list are
                    // logged as environment-unready.
                    if (status == "security-required") { CheckMappingDocument(core, generation, identity, CancellationToken.None); allianceEnvironmentNeedsReload = true; allianceSecurityRecovery = new AllianceSecurityRecovery(); var recovery = allianceSecurityRecovery; recovery.Token = Guid.NewGuid().ToString("N"); recovery.Core = core; recovery.Generation = generation; recovery.Identity = identity; recovery.Fingerprint = fingerprint; recovery.Context = serializer.Serialize(context); recovery.Item = item; string reason = DictionaryString(response, "securityReason"); if (!new[] { "component-missing", "sdk-unavailable", "initialization-timeout", "environment-unready", "initialization-failed" }.Contains(reason)) reason = "environment-unready"; BrowserStability.Log("alliance-security", new InvalidOperationException("reason=" + reason + "; component=" + securityComponent)); throw new AllianceSecurityException(DictionaryString(response, "message")); }
                    if (status != "ok" && status != "empty")
                    {
                        // A lost session empties the cache and forces re-verification.
                        if (status == "account-changed" || status == "login-required") { allianceMappingCache.Clear(); allianceVerifiedUtc = DateTime.MinValue; }
                        throw new InvalidOperationException(DictionaryString(response, "message"));
                    }
                    // The result is accepted only if it echoes the account key and product id that
                    // were sent.
                    if (DictionaryString(response, "accountKey") != accountKey || DictionaryString(response, "productId") != item.RawId) throw new InvalidOperationException("账号或商品发生变化，已丢弃结果。");
                    // accountKey is removed only after the checks, so it is neither cached nor
                    // passed to the page.
                    if ((await AllianceCookieFingerprintAsync()) != cookieFingerprint) { allianceVerifiedUtc = DateTime.MinValue; allianceMappingCache.Clear(); throw new InvalidOperationException("登录会话在查询期间发生变化，已丢弃结果，请重新点击映射数据。"); } response.Remove("accountKey");
                    await AdoptAllianceSessionBaselineAsync(accountKey);
                    // The cache is capped at 100 entries by clearing all of them, not by evicting
                    // one.
                    if (allianceMappingCache.Count >= 100) allianceMappingCache.Clear();
                    allianceMappingCache[cacheKey] = Tuple.Create(DateTime.UtcNow, new Dictionary<string, object>(response));
                }
                CheckMappingDocument(core, generation, identity, CancellationToken.None);
                // Repeated after a possible cache hit, so a cached result is never shown in a
                // changed session.
                string currentFingerprint = await MappingIdentityFingerprintAsync(core); if (fingerprint != currentFingerprint) throw new InvalidOperationException("罗盘会话已变化，请重新映射。");
                // Reuses the pending presentation request id if one exists; otherwise a new one is
                // generated.
                var mapped = await MappingScriptAsync(core, new Dictionary<string, object> { { "command", response.ContainsKey("cached") && Object.Equals(response["cached"], true) ? "alliance-cached" : "alliance" }, { "requestId", string.IsNullOrEmpty(mappingPresentationRequestId) ? Guid.NewGuid().ToString("N") : mappingPresentationRequestId }, { "context", context }, { "response", response }, { "title", item.Title }, { "productId", item.RawId } });
                if (DictionaryString(mapped, "source") != "alliance") throw new InvalidOperationException(DictionaryString(mapped, "message"));
                return mapped;
            }
            finally { allianceMappingBusy = false; }
        }
    }
}
