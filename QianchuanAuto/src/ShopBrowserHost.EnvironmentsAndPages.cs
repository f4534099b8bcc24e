using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
internal sealed partial class ShopBrowserHost : IDisposable
{
    internal const int SharedDebuggingPort = 19990;
    internal const string LightDocumentPath = "/__dorberel_browser_host_v1__/read.html";
    internal const string UiProfileName = "dorberel_ui_v1";
    private static System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
    private static bool trimming;
    private readonly Control owner;
    private readonly string root;
    private readonly string stateFile;
    private readonly Dictionary<string, State> states = new Dictionary<string, State>(StringComparer.Ordinal);
    private readonly Dictionary<string, EnvironmentRecord> environments = new Dictionary<string, EnvironmentRecord>(StringComparer.OrdinalIgnoreCase);
    private readonly List<Page> pages = new List<Page>();
    private readonly HashSet<string> releasedPages = new HashSet<string>(StringComparer.Ordinal);
    private readonly Dictionary<string, SessionCookie[]> poolSessionCookies = new Dictionary<string, SessionCookie[]>(StringComparer.Ordinal);
    private readonly HashSet<string> migrationAttempts = new HashSet<string>(StringComparer.Ordinal);
    private readonly Func<AccountSession, string> legacyPath;
    private readonly Func<AccountSession, bool> idle;
    private readonly Func<Page, Task<IdentityResult>> verify;
    private readonly Action<AccountSession, string> invalidated;
    private readonly Action<string> log;
    private readonly bool debugging;
    private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 };
    internal Action<Page> PageReleased;
    internal Action<AccountSession, string> RecoveryStatus;
    internal Func<AccountSession, Task<string>> MigrateIdleShop;
    private bool disposed;

    /// <summary>
    /// The key joins the persistent session id with the page mode, so shared and legacy pages of
    /// one shop never share a cached cookie set.
    /// </summary>
    private static string CookieKey(Page page)
    {
        return page.SessionId + "/" + page.Mode;
    }

    internal string SharedDirectory { get { return Path.Combine(root, "webview2_shared_v1"); } }

    internal IList<Page> Pages
    {
        get
        {
            lock (lifecycleSync) return pages.ToArray();
        }
    }

    // A pool-controller variant of ShopBrowserHost (string modes, a diagnostics purpose, fixed
    // addresses) that the rest of the class does not use; the class builds the copies in
    // ShopBrowserHost.PageInitialization.cs and ShopBrowserHost.PageVerification.cs instead.
#if SHOP_BROWSER_POOL_CONTROLLER
    private async Task RestorePoolSessionCookiesAsync(Page page)
    {
        if (page.Mode != "pool")
        {
            return;
        }
        if (page.BackgroundDataExport)
        {
            return;
        }
        var source = PoolPageController.SessionCookieSources(page.Purpose);
        if (source == null)
        {
            // A purpose with no cookie sources drops any cached set, so a later purpose change
            // cannot replay it.
            poolSessionCookies.Remove(CookieKey(page));
            return;
        }
        var key = CookieKey(page);
        SessionCookie[] cookies;
        if (!poolSessionCookies.TryGetValue(key, out cookies))
        {
            // Donors are other live pages of the same session and mode that already have a core.
            // The first donor that yields any matching cookie wins and its set is cached under the
            // key, so later pages skip the lookup.
            var candidates = pages.Where(p => p != page && !p.PoolClosing &&
                p.SessionId == page.SessionId && p.Mode == page.Mode && p.Core != null).ToArray();
            foreach (var candidate in candidates)
            {
                var sslCookies = await candidate.Core.CookieManager.GetCookiesAsync(
                    "https://sso.qc-login.example");
                var portCookies = await candidate.Core.CookieManager.GetCookiesAsync(
                    "http://192.168.101.228:19500");
                // Only names listed for the page purpose are copied. Duplicates with the same
                // name, domain and path collapse to the first one seen, SSL origin before port
                // origin.
                var values = sslCookies.Concat(portCookies)
                    .Where(cookie => source.Contains(cookie.Name))
                    .GroupBy(cookie => cookie.Name + "\0" + cookie.Domain + "\0" +
                        cookie.Path, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .Select(cookie => new SessionCookie
                    {
                        Name = cookie.Name,
                        Value = cookie.Value,
                        Domain = cookie.Domain,
                        Path = cookie.Path,
                        Expires = cookie.Expires,
                        HasExpires = cookie.HasExpires,
                        HttpOnly = cookie.IsHttpOnly,
                        Secure = cookie.IsSecure,
                        SameSite = cookie.SameSite.ToString()
                    }).ToArray();
                if (values.Length > 0)
                {
                    cookies = values;
                    poolSessionCookies[key] = values;
                    break;
                }
            }
        }
        if (cookies == null || cookies.Length == 0)
        {
            return;
        }
        // Every await below can let the shop retire, change epoch or close the page. CheckPage is
        // repeated before and after each cookie so a stale page stops instead of receiving another
        // shop's session.
        CheckPage(page);
        foreach (var cookie in cookies)
        {
            var replacement = page.Core.CookieManager.CreateCookie(cookie.Name, cookie.Value,
                cookie.Domain, cookie.Path);
            replacement.IsHttpOnly = cookie.HttpOnly;
            replacement.IsSecure = cookie.Secure;
            page.ExpectedShop = page.Shop.ShopId;
            page.ExpectedAdvertiser = page.Shop.QianchuanAdvertiserIdInMemory;
            page.Core.CookieManager.AddOrUpdateCookie(replacement);
            CheckPage(page);
            // Values of 36 or more characters pass their first 36 to the page. A shorter value
            // clears the stored id instead of leaving an older one in place.
            if (cookie.Name == "wangjing_jwt" && cookie.Value.Length >= 36)
            {
                await page.View.RunWebInteractionAsync("saving the received session card",
                    "wangjing_jwt_shop_id", cookie.Value.Substring(0, 36));
            }
            else if (cookie.Name == "wangjing_jwt")
            {
                await page.View.RunWebInteractionAsync("clearing the received session card",
                    "wangjing_jwt_shop_id", "");
            }
            // The length check of 50 keeps the part after character 40 at least 10 long. For
            // example, a 60-character value passes its last 20 characters.
            if (cookie.Name == "advertiser_jwt" && cookie.Value.Length >= 50)
            {
                var advertiserData = cookie.Value.Substring(40, cookie.Value.Length - 40);
                await page.View.RunWebInteractionAsync("saving the received session card",
                    "advertiser_jwt_advertiser_id", advertiserData);
            }
            else if (cookie.Name == "advertiser_jwt")
            {
                await page.View.RunWebInteractionAsync("clearing the received session card",
                    "advertiser_jwt_advertiser_id", "");
            }
            CheckPage(page);
        }
    }
#endif

    /// <summary>
    /// Runs the operation on the owner's UI thread. On that thread it runs inline and returns the
    /// operation's own task. From other threads it queues the work and returns a task that also
    /// fails if the owner is disposed first.
    /// </summary>
    private static Task<T> OnUiAsync<T>(Control control, Func<Task<T>> operation)
    {
        if (control.IsDisposed || control.Disposing)
        {
            return FailedTask<T>(new ObjectDisposedException("browser owner"));
        }
        if (!control.InvokeRequired)
        {
            return operation();
        }
        var completion = new TaskCompletionSource<T>();
        EventHandler closed = (sender, args) => completion.TrySetException(
            new ObjectDisposedException("browser owner"));
        control.Disposed += closed;
        // The Disposed handler is detached once the task settles, whatever the outcome, so
        // finished calls do not keep the control's handler list growing.
        completion.Task.ContinueWith(_ => control.Disposed -= closed,
            TaskScheduler.Default);
        // The owner is checked again after subscribing. Disposal between the first check and the
        // subscription would otherwise never complete the task.
        if (control.IsDisposed || control.Disposing)
        {
            closed(control, EventArgs.Empty);
            return completion.Task;
        }
        try
        {
            control.BeginInvoke((Action)(async () =>
            {
                try
                {
                    // TrySet is used everywhere because disposal and the operation race. Whichever
                    // finishes first decides the result, and the later call is ignored.
                    completion.TrySetResult(await operation());
                }
                catch (Exception error)
                {
                    completion.TrySetException(error);
                }
            }));
        }
        catch (Exception error)
        {
            completion.TrySetException(error);
        }
        return completion.Task;
    }

    /// <summary>
    /// Builds an already-faulted task by hand. The returned task always carries the given
    /// exception.
    /// </summary>
    private static Task<T> FailedTask<T>(Exception error)
    {
        var completion = new TaskCompletionSource<T>();
        completion.SetException(error);
        return completion.Task;
    }

    /// <summary>
    /// Exceptions from the status callback are logged and swallowed, so recovery goes on. The log
    /// line is written either way.
    /// </summary>
    private void NotifyRecovery(AccountSession shop, string message)
    {
        try
        {
            if (RecoveryStatus != null)
            {
                RecoveryStatus(shop, message);
            }
        }
        catch (Exception error)
        {
            BrowserStability.Log("browser-pool-recovery-status", error);
        }
        Log(shop.Name + " [browser-pool] " + message);
    }

    private static string ReleaseKey(AccountSession shop, ShopPagePurpose purpose)
    {
        return shop.PersistentSessionId + "/" + purpose;
    }

    /// <summary>
    /// Hosts a background view in a visible panel placed far off screen. The view keeps rendering
    /// at a real size without appearing in the window.
    /// </summary>
    internal void AttachBackground(WebView2 view)
    {
        if (owner.InvokeRequired)
        {
            owner.Invoke((Action)(() => AttachBackground(view)));
            return;
        }
        float scale;
        using (var g = owner.CreateGraphics())
        {
            // Scale never drops below 1. At 144 DPI it is 1.5, giving a 2160 x 1350 panel, and at
            // 96 DPI or lower the panel is 1440 x 900.
            scale = Math.Max(1, g.DpiX / 96);
        }
        view.ZoomFactor = 0.9;
        var host = new Panel
        {
            Bounds = new Rectangle(-20000, -20000, (int)(1440 * scale), (int)(900 * scale)),
            Visible = true,
            TabStop = false
        };
        owner.Controls.Add(host);
        host.SendToBack();
        host.Controls.Add(view);
        var hostedPage = PageFor(view);
        if (hostedPage != null)
        {
            hostedPage.BackgroundContainer = host;
        }
        // The panel lives only as long as its view. Disposing the view removes and disposes the
        // panel.
        view.Disposed += delegate
        {
            if (!host.IsDisposed)
            {
                host.Controls.Remove(view);
                host.Dispose();
            }
        };
    }

    internal ShopBrowserHost(Control owner, string dataRoot, Func<AccountSession, string> legacyPath,
        Func<AccountSession, bool> idle, Func<Page, Task<IdentityResult>> verify,
        Action<AccountSession, string> invalidated, Action<string> log, bool debugging)
    {
        this.owner = owner;
        root = Path.GetFullPath(dataRoot);
        this.legacyPath = legacyPath;
        this.idle = idle;
        this.verify = verify;
        this.invalidated = invalidated;
        this.log = log;
        this.debugging = debugging;
        stateFile = Path.Combine(root, "shop_browser_host_v1.json");
        if (File.Exists(stateFile))
        {
            var loaded = serializer.Deserialize<List<State>>(File.ReadAllText(stateFile, Encoding.UTF8));
            if (loaded == null) throw new InvalidDataException("浏览器迁移记录损坏，请保留文件并恢复记录。");
            // One bad record stops the whole load. A blank or duplicate id, a profile name not
            // derived from the id, or an unknown mode throws before any shop opens.
            foreach (var state in loaded)
            {
                if (string.IsNullOrWhiteSpace(state.Id) || states.ContainsKey(state.Id) ||
                    state.ProfileName != ProfileNameFor(state.Id) ||
                    (state.Mode != "Shared" && state.Mode != "Legacy"))
                {
                    throw new InvalidDataException("浏览器迁移记录身份或模式不正确，已停止打开店铺。");
                }
                states.Add(state.Id, state);
                // A Legacy record whose last result starts with the switch marker is pinned to
                // legacy with KeepLegacy.
                if (state.Mode == "Legacy" && (state.LastResult ?? "").StartsWith("已切换 Legacy",
                    StringComparison.Ordinal))
                {
                    state.KeepLegacy = true;
                }
            }
        }
        // This subscribes to a static event, so the host stays reachable from it for as long as
        // the subscription lasts.
        ApplicationBrowserEnvironment.Released += OnEnvironmentReleased;
    }

    private void OnEnvironmentReleased(CoreWebView2Environment environment)
    {
        EnvironmentRecord[] released;
        // Matching records are collected under the lock, but InvalidateEnvironment runs outside
        // it. The lock is taken again afterwards to detach exit handlers and drop the records.
        lock (lifecycleSync)
        {
            released = environments.Values.Where(e => ReferenceEquals(e.Environment,
                environment)).ToArray();
        }
        foreach (var record in released)
        {
            if (Pages.Any(p => ReferenceEquals(p.Environment, record) && !p.View.IsDisposed))
            {
                InvalidateEnvironment(record, "浏览器环境失效");
            }
        }
        lock (lifecycleSync)
        {
            foreach (var pair in environments.Where(p => ReferenceEquals(p.Value.Environment,
                environment)).ToArray())
            {
                var record = pair.Value;
                if (record.ExitedHandler != null) environment.BrowserProcessExited -= record.ExitedHandler;
                record.ExitedHandler = null;
                record.Environment = null;
                record.Task = null;
                environments.Remove(pair.Key);
            }
        }
    }

    /// <summary>
    /// The profile name is deterministic: "shop_" plus the first 48 of the 64 lowercase hex digits
    /// of the SHA-256 of the id, 53 characters in all. The same id always maps to the same profile,
    /// and a blank id throws.
    /// </summary>
    internal static string ProfileNameFor(string stableId)
    {
        if (string.IsNullOrWhiteSpace(stableId))
        {
            throw new InvalidOperationException("店铺缺少持久编号，不能创建浏览器。");
        }
        using (var sha = SHA256.Create())
        {
            return "shop_" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(stableId)))
                .Replace("-", "").ToLowerInvariant().Substring(0, 48);
        }
    }

    internal State Bind(AccountSession shop)
    {
        return Bind(shop, false);
    }

    internal State RegisterNewShop(AccountSession shop)
    {
        return Bind(shop, true);
    }

    private State Bind(AccountSession shop, bool newlyCreated)
    {
        if (shop == null) throw new ArgumentNullException("shop");
        var id = shop.PersistentSessionId;
        var expectedProfile = ProfileNameFor(id);
        State state;
        // A new shop starts in Shared mode only when shared browsing is enabled and either it is
        // newly created or its legacy folder is missing or empty. Otherwise it stays Legacy so
        // existing browser data keeps being used.
        if (!states.TryGetValue(id, out state))
        {
            state = new State
            {
                Id = id, ProfileName = expectedProfile,
                Mode = ControlConsoleOptions.Current.SharedBrowser &&
                    (newlyCreated || !Directory.Exists(legacyPath(shop)) ||
                    !Directory.EnumerateFileSystemEntries(legacyPath(shop)).Any())
                    ? "Shared" : "Legacy",
                OriginalDirectory = Path.GetFullPath(legacyPath(shop)),
                LastResult = newlyCreated ? "新店已登记，等待首次登录核验" : "尚未迁移"
            };
            states.Add(id, state);
            // If saving fails, the new record is removed again, so memory never holds a state the
            // file lacks.
            try { Save(); }
            catch { states.Remove(id); throw; }
        }
        // A deleted record keeps its id reserved. Binding it again throws instead of reusing the
        // old identity.
        if (state.Deleted) throw new InvalidOperationException("此店铺浏览器档案已删除，不能复用旧身份。");
        shop.BrowserMode = state.Mode == "Shared" ? ShopBrowserMode.Shared : ShopBrowserMode.Legacy;
        return state;
    }

    /// <summary>
    /// Records are written to a temp file and then swapped in, keeping the previous file as .bak.
    /// They are sorted by id for stable output and written as UTF-8 without BOM.
    /// </summary>
    private void Save()
    {
        Directory.CreateDirectory(root);
        var temp = stateFile + ".tmp";
        File.WriteAllText(temp, serializer.Serialize(states.Values.OrderBy(s => s.Id).ToArray()), new UTF8Encoding(false));
        if (File.Exists(stateFile)) File.Replace(temp, stateFile, stateFile + ".bak");
        else File.Move(temp, stateFile);
    }

    private string DirectoryFor(State state, ShopBrowserMode mode)
    {
        if (mode == ShopBrowserMode.Shared)
        {
            return SharedDirectory;
        }
        // Until archived, a legacy shop runs from its original folder. After archiving it needs a
        // separate writable copy.
        if (!state.Archived)
        {
            return state.OriginalDirectory;
        }
        if (string.IsNullOrEmpty(state.LegacyDirectory))
        {
            throw new InvalidOperationException("旧目录已封存，尚未准备可写回退副本。");
        }
        var candidate = Path.GetFullPath(state.LegacyDirectory);
        // Compared case-insensitively after full-path normalisation, so different spellings of the
        // archived folder are still caught.
        if (string.Equals(candidate, Path.GetFullPath(state.OriginalDirectory),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("封存目录不能作为运行目录。");
        }
        return candidate;
    }

    private EnvironmentRecord GetEnvironment(string path, int port)
    {
        EnvironmentRecord old;
        EnvironmentRecord record;
        lock (lifecycleSync)
        {
            // A non-failed record for the path is shared. A failed one is replaced under the same
            // key and passed on as the predecessor.
            if (environments.TryGetValue(path, out old) && !old.Failed) return old;
            record = new EnvironmentRecord { Path = path };
            environments[path] = record;
        }
        // The creation task is started outside the lock. Until this line runs, a caller can see
        // the new record with a null Task.
        record.Task = AcquireEnvironmentAsync(record, port, old);
        return record;
    }

    // A pool-controller variant of ShopBrowserHost (string modes, a diagnostics purpose, fixed
    // addresses) that the rest of the class does not use; the class builds the copies in
    // ShopBrowserHost.PageInitialization.cs and ShopBrowserHost.PageVerification.cs instead.
#if SHOP_BROWSER_POOL_CONTROLLER
    private async Task<CoreWebView2Environment> CreateEnvironmentAsync(
        EnvironmentRecord record, int port, EnvironmentRecord predecessor)
    {
        // The old exit handler is detached first, so the old process exiting cannot invalidate the
        // new record. The old environment must be fully released before the same user data folder
        // is opened again.
        if (predecessor != null && predecessor.Environment != null)
        {
            if (predecessor.ExitedHandler != null)
            {
                predecessor.Environment.BrowserProcessExited -= predecessor.ExitedHandler;
            }
            try { await predecessor.Environment.WaitUntilReleasedAsync(); }
            finally { predecessor.Environment = null; }
        }
        Directory.CreateDirectory(record.Path);
        var arguments = PoolBrowserPolicy.BrowserArguments(port, SharedDebuggingPort,
            debugging, ControlConsoleOptions.Current.MirrorServiceUrl);
        record.Environment = await ApplicationBrowserEnvironment.CreateAsync(record.Path, arguments,
            Application.UserAppDataPath);
        // Any later browser process exit marks this record's pages for invalidation.
        EventHandler<object> exited = (sender, args) => InvalidateEnvironment(record,
            "浏览器进程已退出");
        record.ExitedHandler = exited;
        record.Environment.BrowserProcessExited += exited;
        return record.Environment;
    }
#endif

    /// <summary>
    /// Only creates and registers the control; the core starts later. While the shop is switching
    /// modes or blocked, only migration, identity and authorization pages are allowed.
    /// </summary>
    internal WebView2 CreatePageControl(AccountSession shop, ShopPagePurpose purpose)
    {
        if (owner.InvokeRequired)
        {
            return (WebView2)owner.Invoke((Func<WebView2>)(() => CreatePageControl(shop, purpose)));
        }
        if (disposed) throw new ObjectDisposedException("ShopBrowserHost");
        var state = Bind(shop);
        if (shop.BrowserHostTransition && purpose != ShopPagePurpose.Migration &&
            purpose != ShopPagePurpose.Identity && purpose != ShopPagePurpose.Authorization)
            throw new InvalidOperationException("此店铺正在切换浏览器模式，请稍后重试。");
        if (shop.BrowserHostBlocked && purpose != ShopPagePurpose.Authorization &&
            purpose != ShopPagePurpose.Identity && purpose != ShopPagePurpose.Migration)
            throw new InvalidOperationException("店铺登录身份不一致，已停止使用；请在浏览器诊断中重新核验或重新登录。");
        var view = new BrowserPageView { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White };
        var page = new Page
        {
            Host = this, Shop = shop, State = state, View = view, Purpose = purpose,
            Epoch = shop.BrowserHostEpoch, SessionId = shop.PersistentSessionId, Profile = state.ProfileName,
            ExpectedShop = shop.ShopId, ExpectedAdvertiser = shop.QianchuanAdvertiserIdInMemory
        };
        lock (lifecycleSync) pages.Add(page);
        // The page stays in the registry until its view is disposed.
        view.Disposed += delegate { lock (lifecycleSync) pages.Remove(page); };
        return view;
    }

    internal Task<WebView2> CreatePageAsync(AccountSession shop, ShopPagePurpose purpose, WebView2 view = null,
        ShopBrowserMode? modeOverride = null)
    {
        return CreatePageCoreAsync(shop, purpose, view, modeOverride, false);
    }

    private Task<WebView2> CreatePageCoreAsync(AccountSession shop, ShopPagePurpose purpose,
        WebView2 view, ShopBrowserMode? modeOverride, bool profileMaintenance)
    {
        return OnUiAsync(owner, () => GetOrCreatePageAsync(shop, purpose, view, modeOverride,
            profileMaintenance));
    }

    private Task<WebView2> GetOrCreatePageAsync(AccountSession shop, ShopPagePurpose purpose,
        WebView2 view, ShopBrowserMode? modeOverride, bool profileMaintenance)
    {
        view = view ?? CreatePageControl(shop, purpose);
        var page = PageFor(view);
        if (page == null || page.Shop != shop || page.Purpose != purpose)
        {
            throw new InvalidOperationException("页面没有登记到此店铺及用途。");
        }
        CheckPage(page);
        // Concurrent callers for a page still starting share the same creation task. A page that
        // already has a core is resumed and reused.
        if (page.Creation != null && !page.Creation.IsCompleted)
        {
            return page.Creation;
        }
        if (view.CoreWebView2 != null)
        {
            Resume(view, "reuse");
            return Task.FromResult(view);
        }
        page.Initializing = true;
        page.Creation = InitializePageAsync(page, modeOverride, profileMaintenance);
        return page.Creation;
    }

    // A pool-controller variant of ShopBrowserHost (string modes, a diagnostics purpose, fixed
    // addresses) that the rest of the class does not use; the class builds the copies in
    // ShopBrowserHost.PageInitialization.cs and ShopBrowserHost.PageVerification.cs instead.
#if SHOP_BROWSER_POOL_CONTROLLER
    private async Task<WebView2> InitializePageAsync(Page page, ShopBrowserMode? modeOverride,
        bool profileMaintenance)
    {
        try
        {
            return await InitializePageCoreAsync(page, modeOverride, profileMaintenance);
        }
        catch
        {
            page.Initializing = false;
            page.Creation = null;
            throw;
        }
    }

    private async Task<WebView2> InitializePageCoreAsync(Page page, ShopBrowserMode? modeOverride,
        bool profileMaintenance)
    {
        // This logs the mode left from any earlier attempt, because the mode is set on the next
        // line.
        BrowserStability.Log("browser-init-start", page.Shop,
            "purpose", page.Purpose, "mode", page.Mode);
        page.Mode = (modeOverride ?? page.Shop.BrowserMode) == ShopBrowserMode.Shared
            ? "shared" : "legacy";
        var dir = DirectoryFor(page.State, (modeOverride ?? page.Shop.BrowserMode));
        EnvironmentRecord record = null;
        // An InvalidOperationException on the first attempt, such as a page check failing or an
        // environment being replaced, triggers one more try. From the second attempt on, it
        // propagates.
        for (var attempt = 1; ; attempt++)
        {
            CheckPage(page);
            BrowserStability.Log("browser-environment-start", page.Shop,
                "attempt", attempt, "purpose", page.Purpose);
        record = GetEnvironment(dir, ControlConsoleOptions.Current.LegacyPort
            ? 19222 : LegacyPort(page.Shop));
        page.Environment = record;
        page.Navigation = 0;
        page.SessionId = page.Shop.PersistentSessionId;
        page.Profile = ProfileNameFor(page.Shop.PersistentSessionId);
        page.State.Mode = page.Mode == "shared" ? "Shared" : "Legacy";
        // Ready stays false for the whole attempt. It is set true only at the end, and never for
        // diagnostics pages.
        page.Shop.PoolControllerReady = false;
        try
        {
            if (page.Purpose != ShopPagePurpose.Diagnostics)
            {
                BrowserStability.Log("browser-environment-await", page.Shop,
                    "attempt", attempt, "baseTaskPresent", record.Task != null,
                    "baseFailed", record.Failed);
                // A null Task means the record was just inserted by another caller. A record is
                // then fetched again for the same folder.
                var environment = await (record.Task ?? GetEnvironment(dir,
                    ControlConsoleOptions.Current.LegacyPort ? 19222 : 19440).Task);
                BrowserStability.Log("browser-environment-ready", page.Shop,
                    "attempt", attempt, "purpose", page.Purpose);
                CheckPage(page);
                if (!ReferenceEquals(environment, record.Environment))
                    throw new InvalidOperationException("浏览器环境在页面初始化期间被替换。");
                await record.Environment.EnsureDiagnosticSessionAsync(page.Profile);
                BrowserStability.Log("browser-core-create-await", page.Shop,
                    "attempt", attempt);
                var core = await record.Environment.CreatePageAsync(page.View,
                    PoolBrowserPolicy.Allowed(page.Shop, page.Purpose),
                    PoolBrowserPolicy.Matches(page.Shop, page.Purpose), page.Profile);
                BrowserStability.Log("browser-core-created", page.Shop,
                    "attempt", attempt);
                CheckPage(page);
                if (!ReferenceEquals(record.Environment, core.Environment) ||
                    core.Profile != null && core.Profile.ProfileName != page.Profile)
                    throw new InvalidOperationException("页面内核没有绑定到登记的环境和档案。");
                page.Core = core;
                PoolBrowserPolicy.ApplyCoreSettings(core);
                ApplicationBrowserEnvironment.SetTransport(core, false);
                // The finished environment replaces the creation task, so later awaits complete at
                // once.
                record.Task = Task.FromResult(record.Environment);
            }
            BrowserStability.Log("browser-navigation-preparing", page.Shop,
                "attempt", attempt, "purpose", page.Purpose);
            page.Shop.PoolControllerPaused = false;
            await record.Environment.PauseIfHiddenAsync();
            PoolBrowserPolicy.ApplyPresentation(page.View, page.Purpose);
            if (page.Purpose != ShopPagePurpose.Diagnostics)
            {
                BrowserStability.Log("browser-pool-script1-await", page.Shop,
                    "attempt", attempt);
                await page.View.EnsureDiagnosticsInitializedAsync();
                BrowserStability.Log("browser-pool-script1-registered", page.Shop,
                    "attempt", attempt);
                BrowserStability.Log("browser-pool-bridge-await", page.Shop,
                    "attempt", attempt);
                await record.Environment.RegisterPageAsync(page.View, page.Purpose,
                    profileMaintenance ? PoolBrowserPolicy.ProfileMaintenanceScript(page.Purpose,
                        CookieKey(page)) : PoolBrowserPolicy.BridgeScript(page.Purpose,
                        CookieKey(page)));
                BrowserStability.Log("browser-pool-bridge-registered", page.Shop,
                    "attempt", attempt);
                if (!profileMaintenance)
                {
                    BrowserStability.Log("browser-pool-session-restore-await", page.Shop,
                        "attempt", attempt);
                    await RestorePoolSessionCookiesAsync(page);
                    BrowserStability.Log("browser-pool-session-restored", page.Shop,
                        "attempt", attempt);
                }
                else
                {
                    BrowserStability.Log("browser-profile-maintenance-bridge-ready", page.Shop,
                        "attempt", attempt);
                }
                page.Initializing = false;
            }
            else
            {
                page.Initializing = false;
            }
            BrowserStability.Log("browser-pool-release-await", page.Shop,
                "attempt", attempt, "purpose", page.Purpose);
            await record.Environment.ReleaseDiagnosticSessionAsync(page.Profile);
            BrowserStability.Log("browser-pool-release-done", page.Shop,
                "attempt", attempt);
            CheckPage(page);
            // The view is suspended and tagged with its profile only after the diagnostic session
            // is released and the page has passed its checks again.
            Suspend(page.View, "attached");
            page.View.Tag = page.Profile;
            if (page.Purpose != ShopPagePurpose.Diagnostics)
            {
                page.Shop.PoolControllerReady = true;
            }
            BrowserStability.Log("browser-pool-ready-assigned", page.Shop,
                "attempt", attempt);
            BrowserStability.Log("browser-init-done", page.Shop,
                "attempt", attempt, "purpose", page.Purpose);
            return page.View;
        }
        catch (InvalidOperationException error) when (attempt == 1)
        {
            BrowserStability.Log("browser-start-warm-retry", page.Shop,
                "attempt", attempt, "reason", error.Message);
        }
        }
    }
#endif

    internal static bool IsRenderableBackgroundViewport(int width, int height)
    {
        return width > 0 && height > 0;
    }

    /// <summary>
    /// The first run of digits in the slot picks the port, clamped to 1..500, giving 19441..19940.
    /// For example, "slot12" gives 19452. No digits, or a number too large for int, falls back to
    /// slot 1.
    /// </summary>
    private static int LegacyPort(AccountSession shop)
    {
        var match = Regex.Match(shop.QianchuanSlot ?? "", @"[0-9]+");
        int slot;
        if (!int.TryParse(match.Value, out slot)) slot = 1;
        return 19440 + Math.Max(1, Math.Min(500, slot));
    }

    /// <summary>
    /// Throws unless the page still belongs to the same live shop, epoch, session and derived
    /// profile, is not blocked or closing, and its environment has not failed.
    /// </summary>
    internal static void CheckPage(Page page)
    {
        if (page == null || page.Host.disposed || page.View.IsDisposed || page.Shop.IsRetired ||
            page.Epoch != page.Shop.BrowserHostEpoch ||
            page.SessionId != page.Shop.PersistentSessionId ||
            page.Profile != ProfileNameFor(page.Shop.PersistentSessionId) || page.Blocked ||
            page.PoolClosing ||
            page.Environment != null && page.Environment.Failed)
        {
            throw new InvalidOperationException("页面归属或浏览器代数已变化，本次操作停止。");
        }
    }

    /// <summary>
    /// A mismatch counts only after the same id has been seen on the same navigation for at least 2
    /// seconds. A new id or a new navigation restarts the clock and returns false.
    /// </summary>
    internal static bool IsStableIdentityMismatch(Page page, string id, DateTime utc)
    {
        if (page.MismatchObservedId != id || page.MismatchNavigation != page.Navigation)
        {
            page.MismatchObservedId = id;
            page.MismatchNavigation = page.Navigation;
            page.MismatchFirstObservedUtc = utc;
            return false;
        }
        return (utc - page.MismatchFirstObservedUtc).TotalSeconds >= 2;
    }

    // A pool-controller variant of ShopBrowserHost (string modes, a diagnostics purpose, fixed
    // addresses) that the rest of the class does not use; the class builds the copies in
    // ShopBrowserHost.PageInitialization.cs and ShopBrowserHost.PageVerification.cs instead.
#if SHOP_BROWSER_POOL_CONTROLLER
    private async Task VerifyWhenReadyAsync(Page page)
    {
        await page.View.WaitUntilIdleAsync();
        // Only shared non-diagnostics pages are checked after load. Legacy and diagnostics pages
        // are reported as matched without a check.
        if (page.Mode != "shared" || page.Purpose == ShopPagePurpose.Diagnostics) return;
        var result = await VerifyPageAsync(page);
        if (!result.Identified || !result.Matched) Warn(page, result);
    }

    internal async Task<IdentityResult> VerifyPageAsync(Page page)
    {
        if (page.Mode != "shared" || page.Purpose == ShopPagePurpose.Diagnostics)
        {
            return new IdentityResult { Identified = true, Matched = true };
        }
        CheckPage(page);
        return await verify(page);
    }
#endif
}
}
