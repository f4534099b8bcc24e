/*
 * Detects whether a shop's browser login has changed, clears or deletes a shop's browser profiles,
 * and waits for an old browser process to exit. A fingerprint is hashed from the session-like
 * cookies of one site and compared with the fingerprint stored on the page. ForgetLogin closes the
 * shop, opens a temporary migration page for each browser mode to wipe that profile, then resets
 * the saved identities and persists the state.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Net.Http;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Drawing.Drawing2D;
using System.Media;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace QianchuanAuto
{
    internal sealed partial class ShopBrowserHost : IDisposable
    {
        /// <summary>
        /// Keeps only HttpOnly cookies and names containing "session" or starting with "sid" or
        /// "uid", sorted by domain, path and name so that cookie order does not change the Base64
        /// SHA-256 result; no matching cookies hashes an empty string.
        /// </summary>
        private static async Task<string> AuthenticationFingerprintAsync(CoreWebView2 core)
        {
            BrowserStability.RoundToken.ThrowIfCancellationRequested();
            // Reading cookies is bounded at 10000 ms.
            var cookies = await BrowserStability.WithTimeout(core.CookieManager.GetCookiesAsync("https://qianchuan.jinritemai.com/"),
                10000);
            var normalized = cookies.Where(c=>c.IsHttpOnly ||
                c.Name.IndexOf("session", StringComparison.OrdinalIgnoreCase)>=0 ||
                c.Name.StartsWith("sid", StringComparison.OrdinalIgnoreCase) ||
                c.Name.StartsWith("uid", StringComparison.OrdinalIgnoreCase))
                .OrderBy(c=>c.Domain).ThenBy(c=>c.Path).ThenBy(c=>c.Name)
                .Select(c=>c.Domain+"\t"+c.Path+"\t"+c.Name+"\t"+c.Value);
            string text=String.Join("\n", normalized);
            using(SHA256 sha=SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
        private async Task<bool> CredentialFingerprintMatchesCurrentCookiesAsync(WebView2 view)
        {
            Page page=PageFor(view);
            CheckPage(page);
            // Returns false without reading cookies unless the page is Light and its expected
            // advertiser equals the shop's in-memory advertiser id.
            if(!page.Light || page.ExpectedAdvertiser != page.Shop.QianchuanAdvertiserIdInMemory) return false;
            string current=await AuthenticationFingerprintAsync(view.CoreWebView2);
            // CheckPage runs again because the page can change while the cookies are awaited.
            CheckPage(page);
            return current==page.CookieFingerprint;
        }

        private async Task ForgetLogin(AccountSession shop, bool delete)
        {
            State state=Bind(shop);
            // Clears the login in the shared directory under the shop's profile name and in the
            // legacy directory's "Default" profile.
            ApplicationBrowserEnvironment.ForgetLogin(SharedDirectory,state.ProfileName,null);
            ApplicationBrowserEnvironment.ForgetLogin(DirectoryFor(state,ShopBrowserMode.Legacy),"Default",null);
            CloseShop(shop,delete?"删除店铺 Profile":"重新登录，清理此店铺 Profile");
            shop.BrowserHostBlocked=false;
            var modes=new List<ShopBrowserMode>{shop.BrowserMode};
            // Deleting an archived shop also wipes the other mode's profile, so both Shared and
            // Legacy are processed.
            if(delete && state.Archived) modes.Add(shop.BrowserMode==ShopBrowserMode.Shared?ShopBrowserMode.Legacy:ShopBrowserMode.Shared);
            foreach(ShopBrowserMode m in modes)
            {
                WebView2 view=CreatePageControl(shop,ShopPagePurpose.Migration);
                AttachBackground(view);
                try
                {
                    await CreatePageCoreAsync(shop,ShopPagePurpose.Migration,view,m,true);
                    CoreWebView2Profile profile=view.CoreWebView2.Profile;
                    await profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
                    // The profile is deleted only after its browsing data has been cleared.
                    if(delete) profile.Delete();
                }
                finally{BrowserStability.Observe(BrowserStability.CloseAsync(view),"close-profile-page");}
            }
            state.QianchuanIdentity=state.DouyinIdentity="待重新登录";state.BuyinIdentity="待重新登录";
            if(delete) state.PendingMode=null;
            state.Deleted=delete;
            state.LastResult=delete?"已删除该店运行 Profile；封存目录保留":"已清除此店铺登录，待重新登录";
            Save();
        }
        private async Task WaitBrowserExitAsync(EnvironmentRecord environment)
        {
            // A pid of 0 means no browser was recorded, so there is nothing to wait for.
            if(environment==null || environment.BrowserPid==0) return;
            // Polls up to 100 times at 100 ms, about 10 seconds, before giving up.
            for(int i=0;i<100;i++)
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as exited.
                try{using(Process p=Process.GetProcessById(environment.BrowserPid)){if(p.HasExited)return;}}catch(ArgumentException){return;}
                await Task.Delay(100);
            }
            throw new InvalidOperationException("旧浏览器尚未退出，本次迁移已停止；请关闭该店所有授权窗口后重试。");
        }
    }
}
