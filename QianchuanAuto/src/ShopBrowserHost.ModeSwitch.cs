/*
 * Moves a shop's browser between modes as a staged migration, saving progress through Save after
 * each step so an interrupted switch can be resumed or cancelled later. SwitchModeAsync marks the
 * shop as transitioning and records a pending mode. It then refuses to continue while anything is
 * using the shop, closes its pages, and copies and seals the original profile once. For Shared, it
 * copies allowed cookies between two temporary migration views. The caller's validator and an
 * identity check decide whether the new mode is committed; a thrown failure restores the previous
 * mode and rethrows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class ShopBrowserHost : IDisposable
    {
        /// <summary>
        /// Returns a status message. It throws when a switch is already running, the Shared option
        /// is off, the shop becomes busy, an unregistered legacy folder exists or the shop identity
        /// changes. When validate is null, the fallback verification only sets Message.
        /// </summary>
        internal async Task<string> SwitchModeAsync(AccountSession shop, ShopBrowserMode target,
            Func<ShopBrowserMode, Task<ShopBrowserHost.ModeVerification>> validate)
        {
            ShopBrowserHost.State state = Bind(shop);
            // The flag is checked here but set only below, so a rejected call never reaches the
            // outer finally that clears it.
            if (shop.BrowserHostTransition)
                throw new InvalidOperationException("店铺正在切换模式。");
            if (shop.BrowserMode == target)
            {
                // Same mode with a pending mode means an earlier switch stopped midway; this
                // cancels it without touching the profile or archive folders.
                if (string.IsNullOrEmpty(state.PendingMode))
                    return "模式未变化";
                state.PendingMode = null;
                state.LastResult = "已取消待迁移状态，继续使用 " + target + "；已有 Profile 和封存目录保留。";
                Save();
                return state.LastResult;
            }

            shop.BrowserHostTransition = true;
            // Snapshot of mode and identity values, compared after the awaits below to detect that
            // the shop changed during migration.
            ShopBrowserMode previous = shop.BrowserMode;
            string sessionId = shop.PersistentSessionId;
            string shopId = shop.ShopId;
            string advertiserId = shop.QianchuanAdvertiserIdInMemory;
            bool crossedBoundary = false;

            // Finds the previous mode's environment before any page is closed, falling back to the
            // environments map under lifecycleSync. This lets its exit be awaited later.
            ShopBrowserHost.EnvironmentRecord previousRecord = Pages
                .Where(p => p.Shop == shop)
                .Select(p => p.Environment)
                .FirstOrDefault(e => e != null);
            if (previousRecord == null)
            {
                lock (lifecycleSync)
                {
                    environments.TryGetValue(DirectoryFor(state, previous), out previousRecord);
                }
            }

            try
            {
                try
                {
                    if (target == ShopBrowserMode.Shared && !ControlConsoleOptions.Current.SharedBrowser)
                        throw new InvalidOperationException("店铺共享环境开关已关闭。");
                    // Saved before any destructive step, so an interrupted run leaves a visible
                    // pending mode for the same-mode branch above to clear.
                    state.PendingMode = target.ToString();
                    Save();

                    foreach (ShopBrowserHost.Page page in Pages.Where(p => p.Shop == shop && p.View.CoreWebView2 != null))
                        await ApplicationBrowserEnvironment.PreserveLoginAsync(page.View);

                    // The busy check and CloseShop run under the lease lock. Nothing holding that
                    // lock can start using the shop between them. Busy means an active packet
                    // lease, a page that is initializing, verifying or navigating, pending browser
                    // operations, or an entry with nonzero ActiveUses.
                    lock (shop.AutoPlanPacketBrowserLifetimeLock)
                    {
                        if (shop.AutoPlanPacketBrowserLeaseActive || Pages.Where(p => p.Shop == shop).Any(p =>
                            {
                                ShopBrowserHost.Entry entry;
                                CoreWebView2 core = p.View.CoreWebView2;
                                return p.Initializing || p.Verifying || p.Navigating ||
                                    core != null && (BrowserStability.HasPendingOperations(core) ||
                                        TryGetEntry(core, out entry) && entry.ActiveUses != 0);
                            }))
                            throw new InvalidOperationException("店铺在迁移准备期间开始使用，已保留原浏览器；空闲后可重试。");
                        // Set just before closing, so the outer finally closes leftover pages only
                        // once the shop's pages were actually shut down.
                        crossedBoundary = true;
                        CloseShop(shop, "切换浏览器模式");
                    }

                    shop.BrowserHostBlocked = false;
                    // For Legacy, the old environment must exit before its profile directory is
                    // copied.
                    if (previous == ShopBrowserMode.Legacy)
                        await WaitBrowserExitAsync(previousRecord);

                    // Archiving happens once per profile. An existing legacy folder is accepted
                    // only as the registered copy left in progress by an interrupted run, which is
                    // then copied again; any other existing folder stops the switch instead of
                    // being overwritten.
                    if (!state.Archived)
                    {
                        string legacyDirectory = Path.Combine(root, "webview2_legacy_work_v1", state.ProfileName);
                        if (Directory.Exists(legacyDirectory) &&
                            (!state.CopyInProgress || state.LegacyDirectory != legacyDirectory))
                            throw new IOException("存在未登记的回退目录，请保留并检查。");
                        state.LegacyDirectory = legacyDirectory;
                        state.CopyInProgress = true;
                        Save();
                        // The copy runs on the thread pool so the awaiting caller's thread is not
                        // blocked while files are copied.
                        await Task.Run(() => CopyArchive(state.OriginalDirectory, state.LegacyDirectory));
                        state.Archived = true;
                        state.CopyInProgress = false;
                        Save();
                    }
                    // Sealing has its own flag, so a run interrupted between copy and seal resumes
                    // here without recopying.
                    if (!state.ArchiveSealed)
                    {
                        ArchiveReadOnly(state.OriginalDirectory, state.ProfileName);
                        state.ArchiveSealed = true;
                        Save();
                    }
                    ApplicationBrowserEnvironment.MoveLogin(state.OriginalDirectory,
                        DirectoryFor(state, ShopBrowserMode.Legacy), "Default");

                    // Two hidden migration views are opened: source on the Legacy profile and
                    // destination on the Shared profile.
                    if (target == ShopBrowserMode.Shared)
                    {
                        WebView2 source = CreatePageControl(shop, ShopPagePurpose.Migration);
                        AttachBackground(source);
                        WebView2 destination = CreatePageControl(shop, ShopPagePurpose.Migration);
                        AttachBackground(destination);
                        Task closeSource = null;
                        Task closeDestination = null;
                        ShopBrowserHost.EnvironmentRecord sourceRecord = null;
                        try
                        {
                            await CreatePageAsync(shop, ShopPagePurpose.Migration, source, ShopBrowserMode.Legacy);
                            await CreatePageAsync(shop, ShopPagePurpose.Migration, destination, ShopBrowserMode.Shared);
                            // Cookie copying is tried at most once. The attempt flag is saved
                            // first, so a run that stops midway does not repeat it.
                            if (!state.CookiesImported && !state.CookieMigrationAttempted)
                            {
                                state.CookieMigrationAttempted = true;
                                Save();
                                try
                                {
                                    List<CoreWebView2Cookie> cookies = await source.CoreWebView2.CookieManager.GetCookiesAsync(null);
                                    int count = 0;
                                    // Only cookies whose domain passes IsCookieDomainAllowed are
                                    // copied; Expires is set only for persistent cookies, leaving
                                    // session cookies as session cookies.
                                    foreach (CoreWebView2Cookie cookie in cookies.Where(c => IsCookieDomainAllowed(c.Domain)))
                                    {
                                        CoreWebView2Cookie copy = destination.CoreWebView2.CookieManager.CreateCookie(
                                            cookie.Name, cookie.Value, cookie.Domain, cookie.Path);
                                        copy.IsHttpOnly = cookie.IsHttpOnly;
                                        copy.IsSecure = cookie.IsSecure;
                                        copy.SameSite = cookie.SameSite;
                                        if (!cookie.IsSession)
                                            copy.Expires = cookie.Expires;
                                        destination.CoreWebView2.CookieManager.AddOrUpdateCookie(copy);
                                        count++;
                                    }

                                    // Read-back check matches by name, domain and path and
                                    // compares value, HttpOnly and Secure. SameSite and expiry are
                                    // not compared. Any mismatch falls into the catch below.
                                    List<CoreWebView2Cookie> written = await destination.CoreWebView2.CookieManager.GetCookiesAsync(null);
                                    foreach (CoreWebView2Cookie cookie in cookies.Where(c => IsCookieDomainAllowed(c.Domain)))
                                    {
                                        CoreWebView2Cookie stored = written.FirstOrDefault(c =>
                                            c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
                                        if (stored == null || stored.Value != cookie.Value ||
                                            stored.IsHttpOnly != cookie.IsHttpOnly || stored.IsSecure != cookie.IsSecure)
                                            throw new InvalidOperationException("Cookie 写入未通过回读校验，请在新 Profile 中重新登录。");
                                    }

                                    Log(shop.Name + " [browser-host] 已迁移 " + count + " 项 Cookie（不记录内容），等待分别核验千川和抖店。");
                                    state.CookiesImported = true;
                                    state.MigratedAtUtc = DateTime.UtcNow;
                                    state.MigratedCookieCount = count;
                                    Save();
                                }
                                catch (Exception ex)
                                {
                                    // A failed copy is not fatal; identities are marked for
                                    // separate checking and migration continues into the new
                                    // profile.
                                    state.QianchuanIdentity = "千川 Cookie 迁移未完成，需单独核验或重新登录";
                                    state.DouyinIdentity = "抖店 Cookie 迁移未完成，需单独核验或重新登录";
                                    Log(shop.Name + " [browser-host] Cookie 迁移未完成；继续进入空的新 Profile，分别核验千川、抖店，达人账户另核验百应：" + ex.GetType().Name);
                                    Save();
                                }
                            }
                            await ApplicationBrowserEnvironment.PreserveLoginAsync(source);
                            await ApplicationBrowserEnvironment.PreserveLoginAsync(destination);
                        }
                        finally
                        {
                            // Runs even when page creation or copying fails. The source
                            // environment is captured before its view closes so its exit can be
                            // awaited, and both close tasks are observed so their faults are
                            // logged if the awaits below are skipped.
                            ShopBrowserHost.Page sourcePage = PageFor(source);
                            sourceRecord = sourcePage == null ? null : sourcePage.Environment;
                            closeSource = BrowserStability.CloseAsync(source);
                            closeDestination = BrowserStability.CloseAsync(destination);
                            BrowserStability.Observe(closeSource, "close-migration-source");
                            BrowserStability.Observe(closeDestination, "close-migration-destination");
                        }
                        await Task.WhenAll(closeSource, closeDestination);
                        await WaitBrowserExitAsync(sourceRecord);
                    }

                    ShopBrowserHost.ModeVerification verification;
                    // The validator runs after the migration views are closed, with the target
                    // mode as argument.
                    if (validate != null)
                        verification = await validate(target);
                    else
                        verification = new ShopBrowserHost.ModeVerification { Message = "尚未分别核验平台身份" };

                    // Any of these means the shop was disposed, retired, removed or re-identified
                    // during the awaits. The shop is blocked, and the throw reaches the catch that
                    // restores the previous mode.
                    if (disposed || shop.IsRetired || shop.IsRemovalInProgress ||
                        shop.PersistentSessionId != sessionId || shop.ShopId != shopId ||
                        shop.QianchuanAdvertiserIdInMemory != advertiserId)
                    {
                        shop.BrowserHostBlocked = true;
                        throw new InvalidOperationException("迁移期间店铺或千川账户身份发生变化，未提交模式切换，请重新核对身份。");
                    }
                    // Unverified Shared returns without committing and without the catch.
                    // PendingMode stays set, and the Archived, ArchiveSealed and cookie flags make
                    // a later retry skip the steps already done.
                    if (target == ShopBrowserMode.Shared && (verification == null || !verification.Verified))
                    {
                        state.LastResult = "Shared 迁移待核验，仍保留 " + previous + "：" +
                            (verification == null ? "核验未完成" : verification.Message) +
                            "；需要登录的平台请使用诊断中的 Shared 登录入口，完成后重新切换 Shared。";
                        Save();
                        return state.LastResult;
                    }

                    // Commit point. KeepLegacy is true only when Legacy was the target, and
                    // clearing PendingMode ends the migration.
                    state.Mode = target.ToString();
                    shop.BrowserMode = target;
                    state.KeepLegacy = target == ShopBrowserMode.Legacy;
                    state.PendingMode = null;
                    state.LastResult = "已切换 " + target + "；" + (verification == null ? "身份待核验" : verification.Message);
                    Save();
                    return state.LastResult;
                }
                catch (Exception ex)
                {
                    // PendingMode is left as it was, so a later call with the previous mode as
                    // target can cancel it.
                    state.Mode = previous.ToString();
                    shop.BrowserMode = previous;
                    state.LastResult = "切换失败，保留 " + previous + "：" + ex.Message;
                    Save();
                    throw;
                }
            }
            finally
            {
                try
                {
                    // Closes every page of the shop still open, including any opened during
                    // validation, but only when the earlier close actually happened. The inner
                    // finally clears the transition flag even if closing throws.
                    foreach (ShopBrowserHost.Page page in Pages.Where(p => crossedBoundary && p.Shop == shop))
                        BrowserStability.Observe(BrowserStability.CloseAsync(page.View), "close-mode-page");
                }
                finally
                {
                    shop.BrowserHostTransition = false;
                }
            }
        }
    }
}
