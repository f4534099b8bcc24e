/*
 * Runs the checks that come before an upload through a logged-in WebView session: a per-plan
 * preflight of products and title settings, a check of the page's host, advertiser and path, and
 * the mounting of an in-page uploader function. Preflight success is cached in
 * titlePreflightValidatedAt under a composite run key, guarded by planSync. A per-plan gate lets
 * one preflight run at a time, and a caller that finds it busy gets a queueing exception instead
 * of waiting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Web.WebView2.Core;
namespace QianchuanAuto {
    internal sealed partial class QianchuanWebViewMaterialGateway {
        public async Task<string> PreflightPublishAsync(AccountSession session, OneCutBackgroundMaterialTask task, CancellationToken cancellationToken, bool requireAvailableTitles){
            // Library-only tasks skip every plan check and write nothing to the cache.
            if(MaterialManagerPolicy.LibraryOnly(task))return "账号已确认，将上传到素材库。";var context=GetContext(session);
            // Fields are joined with newlines, so a change of navigation generation, WebView
            // instance, batch, parameters, title requirement or retry flag yields a new key and an
            // earlier validation is not reused.
            string planKey=PlanKey(session,task.Snapshot.TargetPlanId),runKey=planKey+"\n"+context.NavigationGeneration.ToString(CultureInfo.InvariantCulture)+"\n"+context.WebView.GetHashCode().ToString(CultureInfo.InvariantCulture)+"\n"+task.Snapshot.BatchId+"\n"+task.Snapshot.UploadParametersJson+"\n"+requireAvailableTitles+"\n"+(task.RecoveryRetryRequested?"explicit-retry":"normal");
            // Fast path that avoids the gate; it applies only when titles are not required, so a
            // title check always reaches the plan read.
            if(!requireAvailableTitles){lock(planSync){if(titlePreflightValidatedAt.TryGetValue(runKey,out DateTime knownValidatedAt))return string.Empty;}}
            // WaitAsync(0) does not wait: it returns false at once if another preflight holds this
            // plan's gate.
            var preflightGate=GetPlanGate(planKey+"\n__preflight__"); if(!await preflightGate.WaitAsync(0,cancellationToken).ConfigureAwait(false))throw new OneCutPlatformSessionStartingException("正在等待目标计划检查，本次任务将继续排队。","PLAN_PREFLIGHT_BUSY",true,true);
            try {
            // Checked again inside the gate because a run that finished between the first check
            // and gate entry has already stored the key; default(DateTime) means no entry.
            DateTime validatedAt;lock(planSync)titlePreflightValidatedAt.TryGetValue(runKey,out validatedAt);
            if(!requireAvailableTitles&&validatedAt!=default(DateTime))return string.Empty;
            var detail=await ReadPlanDetailAsync(session,task.Snapshot.TargetPlanId,cancellationToken).ConfigureAwait(false);
            var productIds=ReadProductIds(detail);
            if(productIds.Count==0)throw new OneCutPlatformNonRetryableException("PLAN_PRODUCT_REQUIRED","目标计划没有可绑定的商品配置，已停止上传。");
            // Products with a recorded origin upload for this plan must pass recovery before the
            // title checks below.
            if(productIds.Any(id=>HasOriginUpload(planKey,id))){
                Dictionary<string,object> recoveryCounts=null;
                // Callback for the initializer: material counts are read lazily, at most once per
                // preflight, and the single product mapped from the scope key is checked;
                // pendingProducts is assigned before the initializer can call it.
                IReadOnlyDictionary<string,string> pendingProducts;async Task<bool> ProductSafeAsync(string scope,CancellationToken token){if(recoveryCounts==null)recoveryCounts=await ReadPlanMaterialCountsAsync(session,task,token).ConfigureAwait(false);return CanProveEmptyPlanMaterials(detail,recoveryCounts,task.Snapshot.TargetPlanId,new[]{pendingProducts[scope]},true);}
                // Scope keys have the form planKey + "\n" + productId, so the callback can map
                // each key back to its product.
                pendingProducts=productIds.Where(id=>HasOriginUpload(planKey,id)).ToDictionary(id=>planKey+"\n"+id,id=>id,StringComparer.Ordinal);
                await planTitleInitializer.EnsurePendingRecoveryReadyAsync(pendingProducts.Keys,ProductSafeAsync,cancellationToken).ConfigureAwait(false);
                if(requireAvailableTitles){
                    var parameters=DeserializeObject(task.Snapshot.UploadParametersJson);
                    var titleMode=OneCutPlanTitleSettingsPolicy.NormalizeMode(FirstText(parameters,"title_mode"));
                    // In "existing" mode this path stops the task without retry.
                    if(titleMode=="existing")throw new OneCutPlatformNonRetryableException("PLAN_TITLE_REQUIRED","请先在标题管理中添加标题");
                    if(titleMode=="manual")ValidateInitialTitleSource(task);
                    return titleMode=="original"?"计划检查通过：下载后校验首条原标题，再补充并上传":"计划检查通过：将使用已填写的标题补充并上传";
                }
                ValidateInitialTitleSource(task);
                // This recovery path caches success but returns an empty message.
                lock(planSync)titlePreflightValidatedAt[runKey]=DateTime.UtcNow;return string.Empty;
            }
            lock(planSync)titlePreflightValidatedAt[runKey]=DateTime.UtcNow;return "上传准备完成：账号在线 · 计划商品及视频标题可用";
            } finally {preflightGate.Release();}
        }
        /// <summary>
        /// Ordered checks: any host other than the expected one fails first, and blank, about:blank
        /// or the fxg host are treated as still navigating, not as a lost login; aavid is compared
        /// only when present; login paths are tested before verification paths.
        /// </summary>
        private async Task EnsureAccountHealthyAsync(AccountSession session, CancellationToken cancellationToken){
            var raw=await RunScriptAsync(session,"(function(){return String(window.location&&window.location.href||'');})()",cancellationToken).ConfigureAwait(false);
            var current=DecodeScriptString(raw);if(!Uri.TryCreate(current,UriKind.Absolute,out var uri)||!String.Equals(uri.Host,"qianchuan.jinritemai.com",StringComparison.OrdinalIgnoreCase)){if(String.IsNullOrWhiteSpace(current)||current.Equals("about:blank",StringComparison.OrdinalIgnoreCase)||current.IndexOf("fxg.jinritemai.com",StringComparison.OrdinalIgnoreCase)>=0)throw new OneCutPlatformSessionStartingException("千川后台会话正在导航到素材平台，任务会自动等待。","SESSION_STARTING",false,false);throw new OneCutAccountUploadPauseException("LOGIN_REQUIRED","千川登录状态异常，请完成登录后重试。该账号上传队列已暂停。");}
            var aavid=HttpUtility.ParseQueryString(uri.Query)["aavid"];
            if(!String.IsNullOrWhiteSpace(aavid)&&!String.Equals(aavid,GetContext(session).AdvertiserId,StringComparison.Ordinal))throw new OneCutAccountUploadPauseException("ACCOUNT_MISMATCH","千川页面广告主与上传快照不一致，已阻止串账号上传。");var path=(uri.AbsolutePath??String.Empty).ToLowerInvariant();if(path.Contains("login")||path.Contains("passport")||path.Contains("auth"))throw new OneCutAccountUploadPauseException("LOGIN_REQUIRED","千川登录状态异常，请完成登录后重试。该账号上传队列已暂停。");if(path.Contains("captcha")||path.Contains("verify")||path.Contains("security"))throw new OneCutAccountUploadPauseException("CAPTCHA_REQUIRED","千川登录状态异常，请完成安全验证后重试。该账号上传队列已暂停。"); }
        /// <summary>
        /// The global chunk list under the key is swapped for an object whose push runs the factory
        /// at a fixed module id and captures its exports; UploaderSource is evaluated, the old
        /// value is restored in finally, and a missing function throws instead of falling back.
        /// </summary>
        private async Task EnsureOfficialUploaderAsync(AccountSession session, CancellationToken cancellationToken){var raw=await RunScriptAsync(session,"(function(){return typeof window.__qcaOfficialVodUploader;})()",cancellationToken).ConfigureAwait(false);if(DecodeScriptString(raw)!="function"){var script="(function(){if(typeof window.__qcaOfficialVodUploader==='function')return 'function';var key='@qianchuan-vmok/qc-main-mono-uni-pmc:1.0.1.426',old=window[key],captured=null;window[key]={push:function(chunk){try{var f=chunk&&chunk[1]&&chunk[1][700703];if(f){var m={exports:{}};f(m,m.exports);captured=m.exports;}}catch(e){window.__qcaUploaderLoadError=String(e&&e.message||e);}}};try{"+UploaderSource.Value+"}finally{window[key]=old||[];}window.__qcaOfficialVodUploader=captured&&(captured.default||captured);return typeof window.__qcaOfficialVodUploader;})()";var mounted=DecodeScriptString(await RunScriptAsync(session,script,cancellationToken).ConfigureAwait(false));if(mounted!="function")throw new InvalidOperationException("千川官方 VOD 上传组件初始化失败；未回退到模拟上传。");}}
    }
}
