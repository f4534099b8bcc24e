using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    // The Qianchuan session layer the pages share: the signed-in account sessions, the shop
    // browser that owns their WebView2 profiles, and the pages that work through them.
    public sealed partial class MainForm
    {
        private readonly List<AccountSession> accountSessions = new List<AccountSession>();
        private ShopBrowserHost shopBrowser;
        private QianchuanAccountWebHost accountsPage;
        private OneCutBackgroundCoordinator oneCutCoordinator;
        private OneCutWebHost oneCutPage;
        private MaterialGeneratorForm materialPage;

        /// <summary>The shared data folder of the one-cut and material pages: &lt;software root&gt;\data.</summary>
        private static string MainDataRoot
        {
            get { return Path.Combine(ResolveMainSoftwareRoot(AppDomain.CurrentDomain.BaseDirectory), "data"); }
        }

        private ShopBrowserHost ShopBrowser
        {
            get
            {
                if (shopBrowser != null) return shopBrowser;
                shopBrowser = new ShopBrowserHost(this, StabilityDataRoot,
                    shop => Path.Combine(StabilityDataRoot, "webview2_shops", shop.WebViewProfileKey ?? string.Empty),
                    shop => !shop.IsAccountDataSyncing && !shop.BrowserMonitorEnabled,
                    page => Task.FromResult(ShopBrowserHost.IdentityResult.Pending("千川", "等待登录")),
                    (shop, reason) => StartupPerformanceTrace.Mark("shop_session_invalidated", reason),
                    message => StartupPerformanceTrace.Mark("shop_browser", message), false);
                FormClosed += delegate { shopBrowser.Dispose(); };
                return shopBrowser;
            }
        }

        /// <summary>The session of an account id, or null when that account is not signed in here.</summary>
        private AccountSession SessionFor(string accountId)
        {
            lock (accountSessions) return accountSessions.FirstOrDefault(s => string.Equals(s.PersistentSessionId, accountId, StringComparison.Ordinal));
        }

        private IList<OneCutAccountOption> OneCutAccountOptions()
        {
            lock (accountSessions)
            {
                return accountSessions.Select(s => new OneCutAccountOption { AccountId = s.PersistentSessionId, AccountName = s.Name, AdvertiserId = s.QianchuanAdvertiserIdInMemory, LoginReady = s.HasEverLoggedIn && !s.LoginExpiredDetected }).ToList();
            }
        }

        private QianchuanAccountWebHost CreateAccountsPage()
        {
            return accountsPage = new QianchuanAccountWebHost(new QianchuanOfficialApiView(),
                Path.Combine(StabilityDataRoot, "webview2_ui", "qianchuan-account"),
                () => new Dictionary<string, object> { { "accounts", OneCutAccountOptions() } },
                (command, payload, id) => { StartupPerformanceTrace.Mark("account_page_command", command); return Task.FromResult(0); });
        }

        private OneCutWebHost CreateOneCutPage()
        {
            string dataRoot = MainDataRoot;
            oneCutCoordinator = new OneCutBackgroundCoordinator(dataRoot, new DorberelOneCutVideoResolver(dataRoot), new OneCutBackgroundHttpDownloader(),
                new QianchuanWebViewMaterialGateway(SessionFor), new OneCutStore(dataRoot).LoadSettings());
            oneCutCoordinator.Start();
            FormClosed += delegate { oneCutCoordinator.Dispose(); };
            var legacy = new OneCutDownloadForm(dataRoot, new DorberelOneCutVideoResolver(dataRoot), new HttpOneCutDownloadService(), coordinator: oneCutCoordinator,
                accountOptionsProvider: OneCutAccountOptions,
                planOptionsProvider: accountId => { AccountSession session = SessionFor(accountId); return session == null ? new List<OneCutPlanOption>() : PlanCatalog(accountId, session.QianchuanAdvertiserIdInMemory).ReadPlans(DateTime.Now); },
                planRefreshProvider: accountId => Task.FromResult(SessionFor(accountId) != null));
            return oneCutPage = new OneCutWebHost(legacy, Path.Combine(StabilityDataRoot, "webview2_ui", "one-cut"));
        }

        private MaterialGeneratorForm CreateMaterialPage()
        {
            return materialPage = new MaterialGeneratorForm(BrandRuntime.ApiUrl("https://api.brand-service.example") + "/",
                () => Task.FromResult(false), () => new string[0], () => new string[0], () => string.Empty,
                shop => new string[0], shop => Task.FromResult(false),
                new QianchuanImageUploader(MaterialGeneratorForm.DataRoot, slot => SessionFor(slot), (shop, plan) => string.Empty, shop => string.Empty).UploadAsync);
        }
    }
}
