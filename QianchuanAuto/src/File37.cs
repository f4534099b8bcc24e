/*
 * Brands the app's embedded WebView2 pages, serves brand assets to them, and supplies brand
 * lookups, legacy-launcher forwarding and product-card metadata. AttachAsync builds a JSON object
 * from BrandRuntime.Current and splices it into a page script that runs on every new document. It
 * also routes requests for the brand-assets host to BrandResourceRequested, which answers from
 * BrandRuntime.Current.Asset. A ConditionalWeakTable records which CoreWebView2 instances are
 * already set up, so repeat calls do nothing. The other classes are independent helpers: a fixed
 * brand table, a relauncher for per-brand entry executables, and parsers for pricing and
 * capability dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Web.Script.Serialization;
using System.IO;

namespace QianchuanAuto
{
    /// <summary>
    /// Injects brand settings into WebView2 pages and answers brand-asset requests from in-memory
    /// data.
    /// </summary>
    internal static class BrandRuntimeWeb
    {
        /// <summary>
        /// Keys are the webviews already attached; weak keys let a disposed webview be collected
        /// without removing its entry.
        /// </summary>
        private static readonly ConditionalWeakTable<CoreWebView2, object> Attached = new ConditionalWeakTable<CoreWebView2, object>();
        /// <summary>
        /// Page hosts whose top-level document may receive brand assets, matched
        /// case-insensitively; the script below checks the same list itself.
        /// </summary>
        private static readonly HashSet<string> LocalHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "dorberel-login.local","home.dorberel.local","qianchuan-account.dorberel.local",
            "material-upload.dorberel.local","material-upload-history.dorberel.local","material-generate.dorberel.local",
            "audio-remix.dorberel.local","video-batch.dorberel.local","video-watermark.dorberel.local",
            "ai-video.dorberel.local","one-cut.dorberel.local","roi-calculator.dorberel.local",
            "graphic-download.dorberel.local","auto-plan.dorberel.local","tutorial-player.dorberel.local"
        };

        internal const string Script = @"(()=>{'use strict';
const hosts=['dorberel-login.local','home.dorberel.local','qianchuan-account.dorberel.local',
'material-upload.dorberel.local','material-upload-history.dorberel.local','material-generate.dorberel.local',
'audio-remix.dorberel.local','video-batch.dorberel.local','video-watermark.dorberel.local',
'ai-video.dorberel.local','one-cut.dorberel.local','roi-calculator.dorberel.local',
'graphic-download.dorberel.local','auto-plan.dorberel.local','tutorial-player.dorberel.local'];
if(location.protocol!=='https:'||!hosts.includes(location.hostname)||window.top!==window)return;
const b=Object.freeze(/*BRAND_JSON*/);
Object.defineProperty(window,'desktopBrand',{value:b,writable:false,configurable:false});
function presentation(root){
 const replace=v=>v.replaceAll('创爆',b.name).replaceAll('DORBEREL',b.englishName);
 const update=n=>{if(n.nodeType===3&&n.parentElement&&!n.parentElement.closest('script,style,textarea,[contenteditable]')){const v=replace(n.nodeValue);if(v!==n.nodeValue)n.nodeValue=v;}};
 update(root);
 const walk=document.createTreeWalker(root,NodeFilter.SHOW_TEXT);while(walk.nextNode())update(walk.currentNode);
 const images=root.querySelectorAll?[...(root.matches?.('img')?[root]:[]),...root.querySelectorAll('img')]:[];
 images.forEach(e=>{
  let u;try{u=new URL(e.getAttribute('src')||'',location.href);}catch{return;}
  if(u.origin!==location.origin||!u.pathname.includes('/branding/'))return;
  const src=u.pathname.endsWith('/logo-mark.png')?b.logo:u.pathname.endsWith('/logo-sidebar.png')?b.sidebarLogo:null;
  if(src){e.src=src;e.alt=b.name;}
 });
}
function apply(){
 document.documentElement.dataset.brand=b.id;
 document.documentElement.style.setProperty('--brand-primary',b.primary);
 document.documentElement.style.setProperty('--brand-secondary',b.secondary);
 document.documentElement.style.setProperty('--brand',b.primary);
 document.documentElement.style.setProperty('--brand-deep',b.secondary);
 document.title=document.title.replaceAll('创爆',b.name);
 document.querySelectorAll('[data-brand-name]').forEach(e=>e.textContent=b.name);
 document.querySelectorAll('[data-brand-logo]').forEach(e=>{e.src=b.logo;e.alt=b.name;});
 if(b.id==='velribex'&&location.hostname==='home.dorberel.local'){
  const sheet=document.createElement('link');sheet.rel='stylesheet';sheet.href='velribex-home.css?v=20260929';document.head.appendChild(sheet);
  const script=document.createElement('script');script.src='velribex-home.js?v=20260929';document.head.appendChild(script);
 }
 if(b.id==='velribex'&&location.hostname==='roi-calculator.dorberel.local'){
  const sheet=document.createElement('link');sheet.rel='stylesheet';sheet.href='velribex-roi.css?v=20261019-workspace';document.head.appendChild(sheet);
 }
 if(b.id==='velribex'&&location.hostname==='one-cut.dorberel.local'){
  const sheet=document.createElement('link');sheet.rel='stylesheet';sheet.href='velribex-one-cut.css?v=20260930';document.head.appendChild(sheet);
  const script=document.createElement('script');script.src='velribex-one-cut.js?v=20260930';document.head.appendChild(script);
 }
 if(location.hostname==='dorberel-login.local'){
  const text=(s,v)=>{const e=document.querySelector(s);if(e)e.textContent=v;};
  text('.brand-hero h1',b.name);text('.brand-english',b.englishName);
  text('.brand-platform',b.name+'AI多账户管理平台');
  document.querySelectorAll('.hero-logo,.mobile-brand img,.panel-brand img').forEach(e=>{e.src=b.logo;e.alt=b.name;});
  const style=document.createElement('style');style.dataset.sharedBrand='true';
  style.textContent='.brand-panel{background:linear-gradient(145deg,var(--brand-primary),var(--brand-secondary))!important}.hero-logo{object-fit:contain!important}.login-button{background:linear-gradient(110deg,var(--brand-primary),var(--brand-secondary))}';
  document.head.appendChild(style);
  if(b.layout==='symbol'&&b.assets['velribex-login.css']){
   style.textContent=style.textContent.replace('.brand-panel{background:linear-gradient(145deg,var(--brand-primary),var(--brand-secondary))!important}','');
   const wrap=document.querySelector('.hero-logo-wrap');wrap.classList.add('velribex-wordmark');
   wrap.innerHTML='<img class=""hero-logo"" alt=""瞬爆"" src=""'+b.sidebarLogo+'"">';
   document.querySelectorAll('.mobile-brand img,.panel-brand img').forEach(e=>{e.src=b.sidebarLogo;e.alt='瞬爆';});
   text('.brand-slogan','让生意更爆');
   document.querySelectorAll('.brand-platform,.brand-description,.login-heading p,#loginButton .button-arrow,#registerButton [aria-hidden]').forEach(e=>e.remove());
   const sheet=document.createElement('link');sheet.rel='stylesheet';sheet.href='https://brand-assets.dorberel.local/velribex-login.css';document.head.appendChild(sheet);
  }else if(b.id==='oem-renvibex'){
   document.querySelectorAll('.hero-logo,.mobile-brand img').forEach(e=>{e.src=b.sidebarLogo;e.alt='抖玲珑 · 一刀不剪';});
   style.textContent+='.brand-hero .hero-logo-wrap{display:block;width:min(360px,100%);height:auto;padding:18px 22px;margin-bottom:24px;border-radius:18px;background:#fff;box-shadow:0 20px 48px rgba(0,35,135,.18)}.brand-hero .hero-logo{display:block;width:100%;height:auto;padding:0;background:transparent;box-shadow:none;border-radius:0}.brand-hero .hero-logo-halo,.brand-hero h1,.brand-english{display:none}.mobile-brand img{width:min(220px,100%);height:auto}.mobile-brand>span{display:none}';
  }else if(b.layout==='wordmark'){
   const logo=document.querySelector('.hero-logo');logo.src=b.sidebarLogo;
   style.textContent+='.hero-logo-wrap{width:min(300px,100%);height:116px}.hero-logo{width:100%;height:100%;background:transparent;box-shadow:none;border-radius:0}.hero-logo-halo{display:none}';
  }
 }
 presentation(document.documentElement);
 new MutationObserver(records=>{for(const r of records){if(r.type==='characterData')presentation(r.target);else for(const n of r.addedNodes)presentation(n);}}).observe(document.documentElement,{childList:true,subtree:true,characterData:true});
}
if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',apply,{once:true});else apply();
})();";

        /// <summary>
        /// Registers the branding script and asset handler once per webview. A null core is
        /// ignored.
        /// </summary>
        internal static async Task AttachAsync(CoreWebView2 core)
        {
            object existing;
            // A webview already in Attached returns here, so the script and handler are never
            // registered twice for it.
            if (core == null || Attached.TryGetValue(core, out existing)) return;
            var brand = BrandRuntime.Current;
            // Raises the serializer cap to 24*1024*1024 = 25,165,824 characters so a large
            // asset-route map still serializes.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 24 * 1024 * 1024 };
            // Null AdministratorAccount becomes "", a null layout becomes "standard", and null
            // AssetRoutes becomes an empty map, so lookups like b.assets[...] in the script never
            // hit undefined. The two logo URLs point at the virtual host handled by
            // BrandResourceRequested.
            var settings = new Dictionary<string, object> { { "name", brand.Name }, { "englishName", brand.EnglishName }, { "id", brand.BrandId }, { "primary", brand.PrimaryColor }, { "secondary", brand.SecondaryColor }, { "adminAccount", brand.AdministratorAccount ?? "" }, { "layout", brand.LoginLayout ?? "standard" }, { "assets", brand.AssetRoutes != null ? brand.AssetRoutes : new Dictionary<string, string>() },
                { "logo", "https://brand-assets.dorberel.local/logo-mark.png" },
                { "sidebarLogo", "https://brand-assets.dorberel.local/logo-sidebar.png" } };
            // Without this filter WebResourceRequested would not fire for brand-assets URLs.
            // Context All covers images, stylesheets and scripts alike.
            core.AddWebResourceRequestedFilter("https://brand-assets.dorberel.local/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += BrandResourceRequested;
            var json = serializer.Serialize(settings).Replace("<", "\\u003c").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
            // The script is stored by WebView2 and runs at the start of every later document in
            // this webview.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Script.Replace("/*BRAND_JSON*/", json));
            // Marked only after registration completes; if the await throws, the webview stays
            // unmarked and a later call tries again.
            Attached.Add(core, new object());
        }
        /// <summary>
        /// Serves https requests to the brand-assets host. Only named routes give content;
        /// everything else gets an empty 404.
        /// </summary>
        private static void BrandResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            var core = sender as CoreWebView2;
            // Returning without setting e.Response leaves the request to WebView2's normal
            // handling.
            Uri url; if (core == null || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out url) || url.Scheme != "https" || url.Host != "brand-assets.dorberel.local") return;
            // `trusted` depends on the webview's current top-level source, not on the requesting
            // frame. A non-https source or an unlisted host leaves route null, giving a 404.
            Uri source; bool trusted = Uri.TryCreate(core.Source, UriKind.Absolute, out source) && source.Scheme == "https" && LocalHosts.Contains(source.Host);
            // "/velribex-login.css" yields name "velribex-login.css", which is the key looked up
            // in AssetRoutes.
            string name = url.AbsolutePath.TrimStart('/'), route = null;
            if (trusted && BrandRuntime.Current.AssetRoutes != null) BrandRuntime.Current.AssetRoutes.TryGetValue(name, out route);
            // When the map has no entry, the two standard logo file names fall back to fixed route
            // keys.
            if (trusted && route == null) route = name == "logo-mark.png" ? "logo-mark" : name == "logo-sidebar.png" ? "logo-sidebar" : null;
            // The type comes only from the extension: ".css" gives CSS, ".ico" gives an icon, and
            // any other name, including a missing route, is labelled PNG.
            string type = name.EndsWith(".css", StringComparison.Ordinal) ? "text/css; charset=utf-8" : name.EndsWith(".ico", StringComparison.Ordinal) ? "image/x-icon" : "image/png";
            // The stream is read-only; a missing route gives a zero-length body.
            MemoryStream stream = new MemoryStream(route == null ? new byte[0] : BrandRuntime.Current.Asset(route), false);
            // no-store stops WebView2 from caching old assets after a brand change; nosniff makes
            // the browser keep the declared type.
            e.Response = core.Environment.CreateWebResourceResponse(stream, route == null ? 404 : 200, route == null ? "Not Found" : "OK", "Content-Type: "+type+"\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
        }
    }

    /// <summary>
    /// Fixed per-brand table of app id, API and update endpoints, storage names and an RSA public
    /// key in XML form.
    /// </summary>
    internal static class BrandTrust
    {
        /// <summary>
        /// Builds a new entry on each call. Unknown ids, and null, fall to default and return null.
        /// </summary>
        internal static BrandTrustEntry Find(string id)
        {
            switch (id)
            {
                case "dorberel": return new BrandTrustEntry { BrandId = "dorberel", AppId = "qianchuan-auto", ApiBase = "https://api.brand-service.example", UpdateEndpoint = "https://api.brand-service.example/v1/software-updates/latest", StorageVendor = "Dorberel", StorageProduct = "QianchuanAuto", LegacyIdentity = "Dorberel.QianchuanAuto", PublicKeyXml = "<RSAKeyValue><Modulus>0a4aSGCvuFKp5LK09SYW8FejOaNlfL6LazDs1WzsCoU2Sf7XiEmogxpiBkHsoFwUMZTMUK1hGtdD/PHZOgnTUvM+9Q+rPwsom4qz7Te8RJySqHzgT/+9NB3gS7v+RbVmwNUoySxR7VQh7zwYMI9Tw7nEzVxXY4SbWdO0H3s8R2YJTVkA61c6va6BfXwbVt2JInhiN1wyGl8VHVA/pjwvz00/p5VLQO9/OZngS5KC/5OjGwTIvc9M4ofNZNRX+4EE3q9S/J/q3e1ACstxCSPOavKlEI7Uesj9pvcD8gkLBotfgw74OF4baKwZpEiC5FUDTAa4D/6mvAAEZSKQyGEApHnr6DjBNA0ufGgjX0BS8YVxirpacMT+EHGCmeKTQ34VLKZUKwtyN6hgFqVkdto9H6FsMOfRaUHOHbkE2ycIprc1N9D4BOVnYq731OE/nhMzkz3iwW468A1ZEfXV/ulhwlWMYsWK5B72q0HhR9gjXQM/TWVhWRDYbRqsRQlwVO8T</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" };
                case "oem-renvibex": return new BrandTrustEntry { BrandId = "oem-renvibex", AppId = "oem-renvibex", ApiBase = "https://api.brand-service.example/oem/oem-renvibex", UpdateEndpoint = "https://api.brand-service.example/oem/oem-renvibex/v1/software-updates/latest", StorageVendor = "Renvibex", StorageProduct = "Renvibex", LegacyIdentity = "OEM.Renvibex", PublicKeyXml = "<RSAKeyValue><Modulus>wlZTg55cXELSivs1RrrcFkdZSWKE48fxrwQdp1UrouYQMJAmDPcEWRTWb0T6yOEeoNI69dqf1T34/ut3A1d1pWEIrHrjacGHannzsA2cARdMUh7mCLFK9/GaLX1RhB8bMcnD3KSXsZOB+YXgmquiZHeKB2FNC8Wk7ejvWxIB/7/hM+bq8DCzQt71m8dsKMw9SrUGZ/hemM2ZwZirCV85YphiOglWBjsVKGmkOwqFrXwhbR3NpPN7OxSTXNYu2ZLiAIUAbAU1iTLKDGBuCVmMHs/4hSHz/FBziapEy/FkBnQCXZQ3IC6QmTwjtVgeagMQWiBc6Cj7Ht/zpdWu+BU/2iMXvZha6pttMXXQuY56kJ3YR0K2sV5J8G5RnuG9Fik729wtjTKDBmakRvUEJwkbd8OlHnIdBU6cWk83AMcfqHz/zAa58aoTIR/NhG288xFM2mKnB6o1UfgltzefQX+Ss0wwRJQ9/EbZGWbyGmLm06JnoUSdY8GpCmPcYjL2+v1t</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" };
                case "pelvefen": return new BrandTrustEntry { BrandId = "pelvefen", AppId = "pelvefen", ApiBase = "https://api.brand-service.example/oem/pelvefen", UpdateEndpoint = "https://api.brand-service.example/oem/pelvefen/v1/software-updates/latest", StorageVendor = "Pelvefen", StorageProduct = "Pelvefen", LegacyIdentity = "OEM.Pelvefen", PublicKeyXml = "<RSAKeyValue><Modulus>4quGHvKTHUmFIMDx49JQqc2UR7RM0yY1RirAJbuyEMHhHMP3/QDfbJmQLuif7fsxnqYXW4GkcVo8P33fwCbYkANVhzsfwUvMA4FF5Z7+wAbu08d70tudvbf7WZkVIFfK5AMdb6OoTs7+CVXSLroohK2q3RLZJhR835qg6MnfiCSYxWQ/03+sYkBqU01KugVgbwu7Jw0aL8Ej1rdWyjSOTSgbcQB0nDl9XMPs5c/+zWIIwYWp0Xiij1EW1+pspPS/lW1EZkFKmlqNzssGF0fRtDehHchaRMTPvoA/F+0vPqR0dPrkg959Exp2IyVuWm42WI9+zQTMe2bsHb7fz18UVd3mKmMhiQps2P5ZziW77QRzwqGhZhLPszSpocQPdMdi5/C0a2qCJH0ASL7MFdSzyRg5zMW3nsuwCUtdFgq6bC9DZ8pBdUbX7pYFBESkFES4X9Xkal8GGr4wjBSZQg/4TE8a95oLzKLfTZq1EVQCtgOGOfeydaowbS/yDfb8hieN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" };
                case "velribex": return new BrandTrustEntry { BrandId = "velribex", AppId = "velribex", ApiBase = "https://api.brand-service.example/oem/velribex", UpdateEndpoint = "https://api.brand-service.example/oem/velribex/v1/software-updates/latest", StorageVendor = "Velribex", StorageProduct = "Velribex", LegacyIdentity = "OEM.Velribex", PublicKeyXml = "<RSAKeyValue><Modulus>jE8LX73cQPVADQULQ91BUOWP+xRmIUYf6tA+i87bidJ5StyHPysbVZqT95QFiS98N+NG8r+4FADDeksK//ySz3dWgdOwQEn9EbqYRzBYr5YJj0NNbVgaHtCJFSurzjjW9g4erqHpeymnDDey2ycf1GoxvUnhKao1H/his+pcdLoLWv0Q2oCH/g5fmn9wQr3fyesjTwtGNobHobB74LQvU0xhJLAfzlWlTBY3tE7lVSwFM3SFX7xVqKempMkIQxHDNIveKJdIXLQy6DSTdpmdPoHMkMvziSUjaaipqon7B3g8AKLLwxmtVzuOI81covbkPmEmRvgfCYKJ90EFvrP+SjduYJNcYPRg5F9dfZGcPp0aAVFB/TW0RftwgUaeNQmviQ4/mTog+DymHxarWSNeDd/yzt4mcFQvKt8EnWeij4Xe/zdkEBCRs6e3rS95863/nw+b28UT6U3ORiymqvPSVcBxXIRh01dH5u8ywQ5h56XdNITKs7ENyezg3E8LlJ6J</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" };
                default: return null;
            }
        }
    }

    /// <summary>
    /// Lets a per-brand legacy executable hand its start over to the main executable in the same
    /// directory.
    /// </summary>
    internal static class SharedBrandLauncher
    {
        /// <summary>
        /// Returns false only when already running as QianchuanAuto.exe. Returns true after showing
        /// the update notice or starting the main executable. Throws if the entry file name does
        /// not match the current brand's legacy entry, or if the child process cannot start.
        /// </summary>
        internal static bool ForwardLegacyEntry()
        {
            // The executing assembly's location gives the running executable's file name.
            string self = Assembly.GetExecutingAssembly().Location;
            string file = Path.GetFileName(self);
            if (string.Equals(file, "QianchuanAuto.exe", StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(file, SharedCoreRelease.LegacyEntry(BrandRuntime.Current.BrandId), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("此启动入口与当前品牌不匹配，请使用桌面快捷方式。");
            }
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // While an update is in progress in this directory, the user gets a notice and nothing
            // is launched.
            if (ElleLix.UpdateTransaction.IsBusy(root))
            {
                System.Windows.Forms.MessageBox.Show("软件正在更新，请完成后再打开。", BrandRuntime.Current.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return true;
            }
            // Any exception thrown here propagates, so the main executable is not started.
            SharedCoreRelease.ValidateEntryExecutable(root);
            // Element 0 is the current executable path, so it is skipped. Each remaining argument
            // is re-quoted so the child parses the same values.
            string arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(Quote));
            // Disposing the Process object releases only the handle; the started program keeps
            // running.
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(root, "QianchuanAuto.exe"), arguments) { WorkingDirectory = root, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal }))
            {
                if (process == null) throw new IOException("无法启动新版程序。");
            }
            return true;
        }

        /// <summary>
        /// Quotes one argument for the Windows command-line parsing rules. Backslashes are doubled
        /// only before a quote or at the end, and the result is always wrapped in quotes, so ""
        /// stands for an empty argument. Trace: a\"b gives "a\\\"b"; C:\dir\ gives "C:\dir\\".
        /// </summary>
        private static string Quote(string value)
        {
            var result = new System.Text.StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                // Backslashes are only counted here. How many to emit depends on whether a quote,
                // an ordinary character or the end follows.
                if (c == '\\') backslashes++;
                else if (c == '"') { result.Append('\\', backslashes * 2 + 1); result.Append(c); backslashes = 0; }
                else { result.Append('\\', backslashes); backslashes = 0; result.Append(c); }
            }
            // Trailing backslashes are doubled so the closing quote is not escaped.
            result.Append('\\', backslashes * 2);
            return result.Append('"').ToString();
        }
    }

    /// <summary>
    /// Reads display metadata for product cards from service response dictionaries.
    /// </summary>
    internal static class ProductCardPresentationMetadata
    {
        /// <summary>
        /// Returns the credit cost of image generation, or null when it cannot be found
        /// unambiguously.
        /// </summary>
        internal static decimal? Price(Dictionary<string, object> response, DateTimeOffset now)
        {
            // A row counts as enabled unless isEnabled reads exactly "False". A missing or
            // unparsable start or end bound leaves that side open. The start is inclusive and the
            // end exclusive, so a row ending at now is already excluded.
            var rows = OfficialJson.Rows(response, "pricing").Where(r => OfficialJson.Text(r, "actionCode") == "IMAGE_GENERATE" && OfficialJson.Text(r, "isEnabled") != "False")
                .Where(r => { DateTimeOffset start, end; return (!DateTimeOffset.TryParse(OfficialJson.Text(r, "effectiveFrom"), out start) || start <= now) && (!DateTimeOffset.TryParse(OfficialJson.Text(r, "effectiveTo"), out end) || end > now); }).ToArray();
            decimal value;
            // Exactly one matching row is required; zero or several give null. The cost is parsed
            // with the invariant culture and Number style, so "1,234.5" gives 1234.5. A negative
            // or unparsable cost gives null.
            return rows.Length == 1 && decimal.TryParse(OfficialJson.Text(rows[0], "costCredits"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0 ? (decimal?)value : null;
        }

        /// <summary>
        /// Builds the image-count, ratio and quality options for the fast material plan.
        /// </summary>
        internal static Dictionary<string, object> Capabilities(Dictionary<string, object> data)
        {
            // Only this exact contract string enables the ratio and quality lists and the ready
            // flag.
            var v4 = OfficialJson.Text(data, "fast_material_plan_contract") == "title_authoritative_multireference_plus_slot_template_v4";
            var counts = new HashSet<int>(); object raw;
            var values = data != null && data.TryGetValue("fast_material_plan_image_counts", out raw) ? raw as System.Collections.IEnumerable : null;
            // Only the counts 1, 3, 6, 9 and 12 are kept, and duplicates collapse. Input [12, "3",
            // 5, 3] becomes {3, 12}.
            if (values != null) foreach (var value in values) { int count; if (int.TryParse(Convert.ToString(value), out count) && new[] { 1, 3, 6, 9, 12 }.Contains(count)) counts.Add(count); }
            // Counts are sorted ascending. ready is true only when the v4 contract matched and at
            // least one count survived.
            return new Dictionary<string, object> { { "counts", counts.OrderBy(x => x).ToArray() }, { "ratios", v4 ? new[] { "9:16 竖图", "1:1 方图", "3:4 竖图", "4:5 信息流" } : new string[0] }, { "qualities", v4 ? new[] { "1K", "2K", "4K" } : new string[0] }, { "ready", v4 && counts.Count > 0 } };
        }
    }
}
