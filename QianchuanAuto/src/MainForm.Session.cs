/*
 * Keeps the Qianchuan account sessions that the accounts, one-cut and material pages share.
 * LoadAccountSessions fills a locked list from the unified shop store, and SessionFor looks a
 * session up by any of the keys those pages use. AddShopAsync adds a shop and opens its login in a
 * browser profile from the lazily built ShopBrowser. RefreshPlansAsync reads plan lists through
 * that session's own Qianchuan page into a plan catalog, which the Plan* helpers then read. The
 * Create* methods build each page and hand it delegates to these methods. currentAccountId is
 * shared state, so selecting an account on one page changes the current account of all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    // The Qianchuan session layer the pages share: the signed-in account sessions, the shop
    // browser that owns their WebView2 profiles, and the pages that work through them.
    public sealed partial class MainForm
    {
        /// <summary>
        /// Every read and write of this list takes a lock on the list itself, because pages call in
        /// from async continuations.
        /// </summary>
        private readonly List<AccountSession> accountSessions = new List<AccountSession>();
        private ShopBrowserHost shopBrowser;
        private QianchuanAccountWebHost accountsPage;
        private OneCutBackgroundCoordinator oneCutCoordinator;
        private OneCutWebHost oneCutPage;
        private MaterialGeneratorForm materialPage;
        /// <summary>
        /// Holds a PersistentSessionId, or null when there are no sessions. CurrentSession resolves
        /// it through SessionFor.
        /// </summary>
        private string currentAccountId;

        private const string QianchuanOrigin = "https://qianchuan.jinritemai.com";
        private const string QianchuanLoginUrl = QianchuanOrigin + "/login";
        private const string QianchuanPlanListUrl = QianchuanOrigin + "/ad/api/pmc/v1/uni-promotion/ad/list-required";
        // The purpose the shop store compares protected advertiser ids under (UnifiedShopRepositoryMetadata.SameBindingContent).
        private const string AdvertiserIdPurpose = "QianchuanAuto.QianchuanAdvertiserId.v1";

        /// <summary>The shared data folder of the one-cut and material pages: &lt;software root&gt;\data.</summary>
        private static string MainDataRoot
        {
            get { return Path.Combine(ResolveMainSoftwareRoot(AppDomain.CurrentDomain.BaseDirectory), "data"); }
        }

        private ShopBrowserHost ShopBrowser
        {
            get
            {
                // Built on first access only, so the FormClosed handler that disposes it is
                // registered exactly once.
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

        /// <summary>
        /// The session of an account id, or null when that account is not signed in here. The pages
        /// name an account by its id, its session slot, its shop's name or its shop key, so all match.
        /// </summary>
        private AccountSession SessionFor(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId)) return null;
            // Lookups run in priority order: persistent id first, then session slot, then shop
            // label or shop key. A value that matches several sessions resolves by that order. All
            // comparisons are case-sensitive.
            lock (accountSessions)
            {
                return accountSessions.FirstOrDefault(s => string.Equals(s.PersistentSessionId, accountId, StringComparison.Ordinal))
                    ?? accountSessions.FirstOrDefault(s => string.Equals(s.QianchuanSlot, accountId, StringComparison.Ordinal))
                    ?? accountSessions.FirstOrDefault(s => string.Equals(ShopLabel(s), accountId, StringComparison.Ordinal) || ShopKey(s) == accountId);
            }
        }

        private AccountSession CurrentSession { get { return SessionFor(currentAccountId); } }

        private static string ShopLabel(AccountSession session)
        {
            // Falls back to the display name when no shop name is known. For example, ShopName ""
            // and Name "千川店铺2" give the label "千川店铺2".
            return string.IsNullOrWhiteSpace(session.ShopName) ? session.Name : session.ShopName;
        }

        private static string ShopKey(AccountSession session)
        {
            return SharedProductCatalog.BuildShopKey(session.ShopId, session.QianchuanSlot, ShopLabel(session));
        }

        private static bool LoginReady(AccountSession session)
        {
            // True only after some confirmed login, and only while no expiry has been detected.
            // OneCutAccountOptions repeats this rule inline.
            return session != null && session.HasEverLoggedIn && !session.LoginExpiredDetected;
        }

        private List<AccountSession> LoggedInSessions()
        {
            lock (accountSessions) return accountSessions.Where(LoginReady).ToList();
        }

        /// <summary>
        /// The saved shops: the unified shop store's active sessions and their advertiser bindings,
        /// as the last run left them. The first becomes the current account.
        /// </summary>
        private void LoadAccountSessions()
        {
            string root = StabilityDataRoot;
            List<UnifiedAdvertiserBindingRecord> bindings = UnifiedShopRepository.LoadAdvertisers(root);
            // Inactive records are skipped, so retired shops never return to the list.
            foreach (UnifiedShopSessionRecord record in UnifiedShopRepository.LoadSessions(root).Where(r => r.IsActive))
            {
                ConfirmedLoginState state;
                // An unrecognised or empty stored state leaves state at the enum's default value.
                // Parsing ignores case.
                Enum.TryParse(record.LastConfirmedLoginState ?? string.Empty, true, out state);
                var session = new AccountSession
                {
                    Name = record.DisplayName, PersistentSessionId = record.PersistentSessionId, QianchuanSlot = record.SessionSlot,
                    WebViewProfileKey = record.WebViewProfileKey, LoginMode = record.LoginMode, ShopId = record.ShopId, ShopName = record.ShopName,
                    HasTrustedShopName = record.HasTrustedShopIdentity, ShopIdentityApiSuccess = record.ShopIdentityApiSuccess,
                    LoginExpiredDetected = record.LoginExpiredDetected, LoginStateReason = record.LoginState, LastConfirmedLoginState = state,
                    LastConfirmedLoginStateAt = record.LastConfirmedLoginStateAt, LastConfirmedLoginReason = record.LastConfirmedLoginReason,
                    HasEverLoggedIn = state != ConfirmedLoginState.Unknown && state != ConfirmedLoginState.NeverLoggedIn,
                    CurrentIdentityVerifiedAt = record.LastIdentityVerifiedAt, CurrentIdentityVerificationSource = record.LastIdentityVerificationSource
                };
                // A binding keyed by this persistent id wins. Otherwise a binding that has no
                // persistent id but the same slot is used, which covers bindings stored with only
                // a slot.
                UnifiedAdvertiserBindingRecord binding = bindings.FirstOrDefault(b => string.Equals(b.PersistentSessionId, record.PersistentSessionId, StringComparison.OrdinalIgnoreCase))
                    ?? bindings.FirstOrDefault(b => string.IsNullOrEmpty(b.PersistentSessionId) && string.Equals(b.SessionSlot, record.SessionSlot, StringComparison.OrdinalIgnoreCase));
                if (binding != null)
                {
                    // Decryption failure yields an empty id, so the session loads without an
                    // advertiser and RefreshPlansAsync refuses it.
                    session.QianchuanAdvertiserIdInMemory = UnprotectAdvertiserId(binding.AdvertiserIdProtected);
                    session.BoundQianchuanAdvertiserName = binding.AdvertiserName;
                    session.QianchuanBindingConfirmed = binding.BindingConfirmed;
                    session.QianchuanBindingSource = binding.BindingSource;
                    session.QianchuanBindingConfirmedAt = binding.BindingConfirmedAt;
                }
                lock (accountSessions) accountSessions.Add(session);
            }
            // The first loaded session becomes current. With no active records the current id is
            // null.
            lock (accountSessions) currentAccountId = accountSessions.Select(s => s.PersistentSessionId).FirstOrDefault();
        }

        /// <summary>Writes one account's session and advertiser binding to the unified shop store.</summary>
        private static bool SaveAccountSession(AccountSession session)
        {
            // One timestamp is used for both records, so the session and its binding carry the
            // same UpdatedAt.
            DateTime now = DateTime.Now;
            var record = new UnifiedShopSessionRecord
            {
                PersistentSessionId = session.PersistentSessionId, SessionSlot = session.QianchuanSlot, WebViewProfileKey = session.WebViewProfileKey,
                DisplayName = session.Name, LoginMode = session.LoginMode, IsActive = !session.IsRetired, ShopId = session.ShopId, ShopName = session.ShopName,
                HasTrustedShopIdentity = session.HasTrustedShopName, ShopIdentityApiSuccess = session.ShopIdentityApiSuccess,
                LastIdentityVerifiedAt = session.CurrentIdentityVerifiedAt, LastIdentityVerificationSource = session.CurrentIdentityVerificationSource,
                LoginExpiredDetected = session.LoginExpiredDetected, LoginState = session.LoginStateReason, LastConfirmedLoginState = session.LastConfirmedLoginState.ToString(),
                LastConfirmedLoginStateAt = session.LastConfirmedLoginStateAt, LastConfirmedLoginReason = session.LastConfirmedLoginReason, UpdatedAt = now
            };
            // With no advertiser id in memory, no binding record is built and null goes to the
            // store.
            UnifiedAdvertiserBindingRecord binding = string.IsNullOrEmpty(session.QianchuanAdvertiserIdInMemory) ? null : new UnifiedAdvertiserBindingRecord
            {
                ShopId = session.ShopId, PersistentSessionId = session.PersistentSessionId, SessionSlot = session.QianchuanSlot,
                AdvertiserIdProtected = ProtectAdvertiserId(session.QianchuanAdvertiserIdInMemory), AdvertiserName = session.BoundQianchuanAdvertiserName,
                BindingConfirmed = session.QianchuanBindingConfirmed, BindingSource = session.QianchuanBindingSource, BindingConfirmedAt = session.QianchuanBindingConfirmedAt, UpdatedAt = now
            };
            return UnifiedShopRepository.UpsertSession(StabilityDataRoot, record, binding);
        }

        private static string ProtectAdvertiserId(string advertiserId)
        {
            // Encrypts under the current Windows user's DPAPI scope with the purpose string as
            // entropy and stores the result as Base64. Only the same user with the same purpose
            // can read it back.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(advertiserId), Encoding.UTF8.GetBytes(AdvertiserIdPurpose), DataProtectionScope.CurrentUser));
        }

        private static string UnprotectAdvertiserId(string protectedId)
        {
            // Blank input, bad Base64 and failed decryption all return an empty string instead of
            // throwing.
            if (string.IsNullOrWhiteSpace(protectedId)) return string.Empty;
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedId), Encoding.UTF8.GetBytes(AdvertiserIdPurpose), DataProtectionScope.CurrentUser)); }
            catch (CryptographicException) { return string.Empty; }
            catch (FormatException) { return string.Empty; }
        }

        /// <summary>
        /// Adds a shop and signs it in: a new persistent id and slot, a shared browser profile
        /// registered for it, the record saved, then the Qianchuan login opened in its own page in
        /// the accounts page's login wizard. That page becomes the session's Qianchuan page.
        /// Returns when the login page has loaded or failed to; the reason stays on the session.
        /// </summary>
        private async Task<AccountSession> AddShopAsync(string name)
        {
            AccountSession session;
            lock (accountSessions)
            {
                // Slot numbers start at count + 1 and skip any slot already taken. For example,
                // with slot1 and slot3 present the count is 2, so 3 is tried first, found taken,
                // and slot4 is used.
                int number = accountSessions.Count + 1;
                while (accountSessions.Any(s => s.QianchuanSlot == "slot" + number)) number++;
                session = new AccountSession
                {
                    Name = string.IsNullOrWhiteSpace(name) ? "千川店铺" + number : name.Trim(), PersistentSessionId = Guid.NewGuid().ToString("N"),
                    QianchuanSlot = "slot" + number, WebViewProfileKey = "slot" + number, IsNewAccountLoginInProgress = true,
                    LastConfirmedLoginState = ConfirmedLoginState.NeverLoggedIn, LoginStateReason = "等待登录"
                };
                // The session is listed before its browser profile is registered and saved, so
                // SessionFor can find it during the login.
                accountSessions.Add(session);
            }
            ShopBrowser.RegisterNewShop(session);
            // The new shop becomes current before its login has even loaded.
            currentAccountId = session.PersistentSessionId;
            SaveAccountSession(session);
            var browser = new Form { Text = "登录千川：" + session.Name, ShowInTaskbar = false };
            WebView2 view = ShopBrowser.CreatePageControl(session, ShopPagePurpose.Authorization);
            view.Dock = DockStyle.Fill;
            browser.Controls.Add(view);
            // Without an accounts page the login form is built but not attached, so it is not
            // shown by this method.
            if (accountsPage != null) accountsPage.AttachLoginBrowser(browser, session.PersistentSessionId, view);
            // The page returned from the asynchronous setup replaces the control created above and
            // becomes the session's Qianchuan page.
            view = await ShopBrowser.CreatePageAsync(session, ShopPagePurpose.Authorization, view);
            session.QianchuanWebView = view;
            var loaded = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>();
            // The handler stays subscribed, but TrySetResult lets only the first completed
            // navigation finish the wait. Later navigations are no-ops here.
            view.CoreWebView2.NavigationCompleted += (sender, args) => loaded.TrySetResult(args);
            view.CoreWebView2.Navigate(QianchuanLoginUrl);
            CoreWebView2NavigationCompletedEventArgs result = await loaded.Task;
            session.IsNewAccountLoginInProgress = false;
            // A failed navigation stores a reason derived from the WebErrorStatus. The session is
            // then saved again with its in-progress flag cleared.
            session.LoginStateReason = result.IsSuccess ? "等待登录" : QianchuanAccountWebHost.LoginNavigationFailure(result.WebErrorStatus);
            SaveAccountSession(session);
            return session;
        }

        /// <summary>Makes an account the current one of every page; false when no such account is here.</summary>
        private bool SelectAccount(string key)
        {
            AccountSession session = SessionFor(key);
            if (session == null) return false;
            currentAccountId = session.PersistentSessionId;
            return true;
        }

        /// <summary>
        /// Reads an account's plans of every delivery type through its Qianchuan page into the
        /// shared plan catalog; false when the account has no page or advertiser, or a read failed.
        /// </summary>
        private async Task<bool> RefreshPlansAsync(string key)
        {
            AccountSession session = SessionFor(key);
            // Sessions without a Qianchuan page or an advertiser id return false before any
            // request is made and before the syncing flag is set.
            if (session == null || session.QianchuanWebView == null || string.IsNullOrEmpty(session.QianchuanAdvertiserIdInMemory)) return false;
            string advertiser = session.QianchuanAdvertiserIdInMemory;
            OneCutLivePlanCatalog catalog = PlanCatalog(session.PersistentSessionId, advertiser);
            // One start time is shared by every delivery type committed in this run.
            DateTime started = DateTime.Now;
            session.IsQianchuanPlanSyncing = true;
            try
            {
                // FetchAllAsync asks for pages by type and page number through the lambda below,
                // and hands each type's plans to CommitMode. Reads use no cancellation token.
                await OneCutPlanCatalogQuery.FetchAllAsync(session.PersistentSessionId, advertiser,
                    (type, page) => ReadPlanListPageAsync(session, advertiser, OneCutPlanCatalogQuery.BuildRequest(advertiser, type, page), CancellationToken.None),
                    (type, plans) => catalog.CommitMode(type, started, DateTime.Now, plans));
                session.QianchuanPlanLastSyncAt = DateTime.Now;
                session.QianchuanPlanLastError = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                // Any failure during the reads or commits ends the sync. Its message is kept on
                // the session for AccountsPageState and SyncAccountsAsync to show.
                session.QianchuanPlanLastError = ex.Message;
                return false;
            }
            finally { session.IsQianchuanPlanSyncing = false; }
        }

        /// <summary>One page of the official plan list, read through the shop's own Qianchuan page.</summary>
        private static async Task<QianchuanPlanFetchPageResult> ReadPlanListPageAsync(AccountSession session, string advertiser, Dictionary<string, object> request, CancellationToken token)
        {
            // Posts the serialized request to the plan list endpoint with the advertiser id as the
            // aavid query value. The call goes through the session's own WebView at manual
            // priority.
            QianchuanReadResult read = await ShopBrowserHost.ReadThroughOwnerAsync(session.QianchuanWebView, QianchuanPlanListUrl + "?aavid=" + advertiser, "POST",
                new JavaScriptSerializer().Serialize(request), token, QianchuanRequestPriority.Manual);
            // Error stays null on success, so callers can tell a failed read apart from an empty
            // body.
            return new QianchuanPlanFetchPageResult { HttpStatus = read.Status, ResponseBody = read.Body, Error = read.Success ? null : read.Message };
        }

        private IList<OneCutPlanOption> PlansOf(string key)
        {
            AccountSession session = SessionFor(key);
            // An unknown key gives an empty list rather than null, so callers can count and
            // enumerate the result without checks.
            return session == null ? new List<OneCutPlanOption>() : PlanCatalog(session.PersistentSessionId, session.QianchuanAdvertiserIdInMemory).ReadPlans(DateTime.Now);
        }

        private IEnumerable<string> PlanNamesOf(string shop) { return PlansOf(shop).Select(p => p.PlanName).ToList(); }

        /// <summary>The plans as the material page reads them: "名称|计划ID|商品ID,商品ID".</summary>
        private IEnumerable<string> PlanEntriesOf(string shop) { return PlansOf(shop).Select(p => p.PlanName + "|" + p.PlanId + "|" + string.Join(",", p.ProductIds ?? new string[0])).ToList(); }

        private string PlanIdOf(string shop, string plan)
        {
            // Matches either the plan name or the plan id, so a caller may pass either one. An
            // unmatched value gives an empty string.
            OneCutPlanOption found = PlansOf(shop).FirstOrDefault(p => p.PlanName == plan || p.PlanId == plan);
            return found == null ? string.Empty : found.PlanId;
        }

        private string AdvertiserOf(string shop) { AccountSession session = SessionFor(shop); return session == null ? string.Empty : session.QianchuanAdvertiserIdInMemory ?? string.Empty; }

        private string SlotOf(string shop) { AccountSession session = SessionFor(shop); return session == null ? string.Empty : session.QianchuanSlot ?? string.Empty; }

        private IEnumerable<string> LoggedInShopNames() { return LoggedInSessions().Select(ShopLabel).ToList(); }

        private IEnumerable<string> LoggedInShopKeys() { return LoggedInSessions().Select(ShopKey).ToList(); }

        private string CurrentShopName() { AccountSession session = CurrentSession; return session == null ? string.Empty : ShopLabel(session); }

        /// <summary>The accounts page's state: every account, the current one and the login wizard's page.</summary>
        private Dictionary<string, object> AccountsPageState()
        {
            List<AccountSession> sessions;
            // The list is copied under the lock so the store entries are built from a stable
            // snapshot.
            lock (accountSessions) sessions = accountSessions.ToList();
            return new Dictionary<string, object>
            {
                { "accounts", OneCutAccountOptions() },
                { "stores", sessions.Select(s => (object)new Dictionary<string, object>
                    {
                        { "key", s.PersistentSessionId }, { "name", ShopLabel(s) }, { "slot", s.QianchuanSlot }, { "shopId", s.ShopId ?? string.Empty },
                        { "advertiserId", s.QianchuanAdvertiserIdInMemory ?? string.Empty }, { "loggedIn", LoginReady(s) }, { "loginState", s.LoginStateReason ?? string.Empty },
                        { "planCount", PlansOf(s.PersistentSessionId).Count }, { "planError", s.QianchuanPlanLastError ?? string.Empty },
                        { "spend", s.OverviewSpend }, { "gmv", s.OverviewGmv }, { "roi", s.OverviewRoi }
                    }).ToArray() },
                { "selectedAccountKey", currentAccountId ?? string.Empty },
                { "loginPage", new Dictionary<string, object> { { "loading", accountsPage != null && accountsPage.LoginPageLoading }, { "error", accountsPage == null ? string.Empty : accountsPage.LoginPageError ?? string.Empty } } }
            };
        }

        /// <summary>The accounts page's commands: add and sign in a shop, switch, remove, close the login wizard.</summary>
        private async Task ExecuteAccountCommandAsync(string command, string key, string value)
        {
            StartupPerformanceTrace.Mark("account_page_command", command);
            // The add commands are matched case-sensitively, while selectAccount is matched
            // ignoring case. Unknown commands do nothing.
            if (command == "addAccount" || command == "addQianchuanAccount") await AddShopAsync(value);
            else if (string.Equals(command, "selectAccount", StringComparison.OrdinalIgnoreCase))
            {
                // An unknown key throws, so the page gets an error instead of a silent no-op.
                if (!SelectAccount(key)) throw new InvalidOperationException("账户不存在或已移除。");
            }
            else if (command == "removeAccount")
            {
                AccountSession session = SessionFor(key);
                // Removing an unknown key is silently ignored.
                if (session == null) return;
                lock (accountSessions) accountSessions.Remove(session);
                ShopBrowser.CloseShop(session, "店铺已移除");
                // The shop key is computed before the session's data is removed, because
                // RemoveAccountData needs it.
                UnifiedShopRepository.RemoveAccountData(StabilityDataRoot, session.PersistentSessionId, session.QianchuanSlot, session.ShopId, ShopKey(session), false);
                // If the removed account was current, the first remaining account becomes current,
                // or null when none remain.
                lock (accountSessions) if (currentAccountId == session.PersistentSessionId) currentAccountId = accountSessions.Select(s => s.PersistentSessionId).FirstOrDefault();
            }
            else if (command == "loginWizardClose" && accountsPage != null) accountsPage.DetachLoginBrowser();
        }

        /// <summary>Sync of one account (syncAccount, by key) or of all: each account's plans through its Qianchuan page.</summary>
        private async Task<HomeStoreRefreshResult> SyncAccountsAsync(string command, string key)
        {
            var result = new HomeStoreRefreshResult();
            AccountSession one = command == "syncAccount" ? SessionFor(key) : null;
            List<AccountSession> sessions;
            // For syncAccount with an unknown key, one is null and nothing matches, so the result
            // holds no entries. Sessions are then synced one at a time.
            lock (accountSessions) sessions = command == "syncAccount" ? accountSessions.Where(s => s == one).ToList() : accountSessions.ToList();
            foreach (AccountSession session in sessions)
            {
                // Accounts without a Qianchuan page count as skipped and are not tried.
                if (session.QianchuanWebView == null) result.AddSkipped("店铺尚未登录千川");
                else if (await RefreshPlansAsync(session.PersistentSessionId)) result.AddSuccess();
                else result.AddFailure(string.IsNullOrEmpty(session.QianchuanPlanLastError) ? "计划同步失败" : session.QianchuanPlanLastError);
            }
            return result;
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
            // The same state and command delegates go to both the native screen and the web host,
            // so either one drives the same account logic.
            return accountsPage = new QianchuanAccountWebHost(new QianchuanAccountNativeScreen(AccountsPageState, ExecuteAccountCommandAsync, SyncAccountsAsync),
                Path.Combine(StabilityDataRoot, "webview2_ui", "qianchuan-account"),
                AccountsPageState, ExecuteAccountCommandAsync, SyncAccountsAsync);
        }

        private OneCutWebHost CreateOneCutPage()
        {
            string dataRoot = MainDataRoot;
            // The background coordinator and the download form both use the shared data folder,
            // while the page's WebView2 profile lives under the stability root.
            oneCutCoordinator = new OneCutBackgroundCoordinator(dataRoot, new DorberelOneCutVideoResolver(dataRoot), new OneCutBackgroundHttpDownloader(),
                new QianchuanWebViewMaterialGateway(SessionFor), new OneCutStore(dataRoot).LoadSettings());
            // The coordinator runs from the moment the page is built until the main form closes.
            oneCutCoordinator.Start();
            FormClosed += delegate { oneCutCoordinator.Dispose(); };
            var legacy = new OneCutDownloadForm(dataRoot, new DorberelOneCutVideoResolver(dataRoot), new HttpOneCutDownloadService(), coordinator: oneCutCoordinator,
                accountOptionsProvider: OneCutAccountOptions,
                planOptionsProvider: accountId => { AccountSession session = SessionFor(accountId); return session == null ? new List<OneCutPlanOption>() : PlanCatalog(accountId, session.QianchuanAdvertiserIdInMemory).ReadPlans(DateTime.Now); },
                planRefreshProvider: RefreshPlansAsync);
            return oneCutPage = new OneCutWebHost(legacy, Path.Combine(StabilityDataRoot, "webview2_ui", "one-cut"));
        }

        private MaterialGeneratorForm CreateMaterialPage()
        {
            return materialPage = new MaterialGeneratorForm(BrandRuntime.ApiUrl("https://api.brand-service.example") + "/",
                () => Task.FromResult(false), LoggedInShopNames, LoggedInShopKeys, CurrentShopName,
                PlanEntriesOf, RefreshPlansAsync,
                new QianchuanImageUploader(MaterialGeneratorForm.DataRoot, SessionFor, (shop, plan) => PlanIdOf(shop, (plan ?? string.Empty).Split('|').ElementAtOrDefault(1) ?? plan), AdvertiserOf).UploadAsync);
        }
    }
}
