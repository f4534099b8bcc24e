/*
 * Caches one WebView2 browser environment per user data folder, counts the pages attached to each,
 * and releases unshared environments after they stay idle. Callers get environments through
 * GetAsync or GetLegacyAsync, then AttachController ties each page's lifetime to its cache entry,
 * and disposal triggers the idle countdown. The same class keeps each profile's login session
 * cookies in memory across page restarts, keyed by data folder and profile name. When a selection
 * store is registered for that key, it also persists a filtered copy to disk. Per-key epochs and
 * store generations let forget and pause calls discard snapshots that are still in flight. All
 * shared dictionaries are guarded by one lock, except the per-page save map, which is touched from
 * UI-thread code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    /// <summary>
    /// Static shared state: every dictionary except verifiedLoginSaves is read and written only
    /// inside lock (sync).
    /// </summary>
    internal static class ApplicationBrowserEnvironment {
        static readonly object sync = new object();
        /// <summary>
        /// Keyed by full directory path, compared case-insensitively, so differently cased
        /// spellings of one folder share a single entry and browser process.
        /// </summary>
        static readonly Dictionary<string,Entry> environments =
            new Dictionary<string,Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One lease per page control, from AttachController until that control's Disposed event.
        /// </summary>
        static readonly Dictionary<Microsoft.Web.WebView2.WinForms.WebView2,ControllerLease> controllers =
            new Dictionary<Microsoft.Web.WebView2.WinForms.WebView2,ControllerLease>();
        /// <summary>
        /// Maps an environment object back to its entry without keeping it alive, so
        /// AttachController can find the entry for an environment it was handed directly.
        /// </summary>
        static readonly ConditionalWeakTable<CoreWebView2Environment,Entry> knownEnvironments =
            new ConditionalWeakTable<CoreWebView2Environment,Entry>();
        /// <summary>
        /// In-memory session-cookie snapshots keyed by LoginKey, for example
        /// "C:\DATA\SHOP/Default".
        /// </summary>
        static readonly Dictionary<string,SessionCookie[]> sessionCookies =
            new Dictionary<string,SessionCookie[]>(StringComparer.Ordinal);
        /// <summary>
        /// A missing key reads as epoch 0; bumping the epoch makes a later compare fail, so
        /// snapshots already under way are thrown away.
        /// </summary>
        static readonly Dictionary<string,int> loginEpochs =
            new Dictionary<string,int>(StringComparer.Ordinal);
        static readonly Dictionary<string,SelectionSnapshot> selectionSnapshots =
            new Dictionary<string,SelectionSnapshot>(StringComparer.Ordinal);
        /// <summary>
        /// At most one pending login save per page; later callers get the same task instead of
        /// starting another cookie read.
        /// </summary>
        static readonly Dictionary<Microsoft.Web.WebView2.WinForms.WebView2,Task> verifiedLoginSaves =
            new Dictionary<Microsoft.Web.WebView2.WinForms.WebView2,Task>();
        internal static Func<CoreWebView2,Task<List<CoreWebView2Cookie>>> TestLoginCookieRead;
        internal static string TestRoot;
        /// <summary>
        /// Invoked at the end of InitializeAsync once the page's profile has been checked and
        /// registered.
        /// </summary>
        internal static Action<Microsoft.Web.WebView2.WinForms.WebView2> TestPageReady;
        /// <summary>
        /// Raised outside the lock after an environment has left the cache and its exit handler has
        /// been detached.
        /// </summary>
        internal static event Action<CoreWebView2Environment> Released;
        /// <summary>
        /// Cache record for one user data folder; Task is handed to concurrent callers while the
        /// environment is still being created.
        /// </summary>
        sealed class Entry {
            internal string Directory;
            internal Task<CoreWebView2Environment> Task;
            internal CoreWebView2Environment Environment;
            /// <summary>
            /// Shared entries are never released by the idle timer.
            /// </summary>
            internal bool Shared;
            internal bool Removed;
            internal int Controllers;
            /// <summary>
            /// Bumped by attach, schedule and remove; an idle release goes ahead only if the value
            /// it captured is still current.
            /// </summary>
            internal int Generation;
            internal DateTime EmptySince;
            internal EventHandler<CoreWebView2BrowserProcessExitedEventArgs> Exited;
        }
        /// <summary>
        /// Links a page to its entry; LoginKey is set by RestoreLoginAsync and is what sibling
        /// checks compare against.
        /// </summary>
        sealed class ControllerLease {
            internal Entry Environment;
            internal EventHandler Disposed;
            internal string LoginKey;
            /// <summary>
            /// Set by ControllerClosing so a page that is shutting down no longer counts as a
            /// sibling holding the login.
            /// </summary>
            internal bool Closing;
        }
        /// <summary>
        /// Detached copy of a session cookie, so it can outlive the browser objects that produced
        /// it.
        /// </summary>
        sealed class SessionCookie {
            internal string Name;
            internal string Value;
            internal string Domain;
            internal string Path;
            internal bool Secure;
            internal bool HttpOnly;
            internal CoreWebView2CookieSameSiteKind SameSite;
        }

        /// <summary>
        /// Disk store for one login key; Generation is the store generation captured when the login
        /// was last verified, and Verified gates whether saves reach disk.
        /// </summary>
        sealed class SelectionSnapshot {
            internal SelectionSessionStore Store;
            internal string Generation;
            internal bool Verified;
        }

        /// <summary>
        /// Builds the same key as LoginKey, with an empty profile mapped to "Default". An existing
        /// registration returns true without touching the store. A failing ReadGeneration is logged
        /// and returns false, and nothing is registered, so a later call can try again.
        /// </summary>
        internal static bool RegisterSelectionProfile(string directory, string profile) {
            string key = Path.GetFullPath(directory).ToUpperInvariant() + "/" +
                         (String.IsNullOrEmpty(profile) ? "Default" : profile);
            lock (sync) {
                if (selectionSnapshots.ContainsKey(key)) return true;
                SelectionSessionStore store = new SelectionSessionStore(Root, key);
                try {
                    selectionSnapshots[key] = new SelectionSnapshot {
                        Store = store, Generation = store.ReadGeneration()
                    };
                } catch (Exception ex) {
                    LogSelectionSnapshotFailure(ex);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Length-prefixed format: an Int32 count, then per cookie four strings, two booleans and
        /// SameSite as an Int32. DecodeSelectionCookies reads exactly this order.
        /// </summary>
        static byte[] EncodeSelectionCookies(SessionCookie[] cookies) {
            // The same 512 limit is checked on decode, so anything written here can be read back.
            if (cookies.Length > 512)
                throw new InvalidDataException("Too many selection cookies.");
            byte[] encoded;
            using (MemoryStream output = new MemoryStream()) {
                // leaveOpen keeps the stream usable after the writer is disposed; disposing the
                // writer first flushes it before ToArray.
                using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8, true)) {
                    writer.Write(cookies.Length);
                    foreach (SessionCookie cookie in cookies) {
                        writer.Write(cookie.Name);
                        writer.Write(cookie.Value);
                        writer.Write(cookie.Domain);
                        writer.Write(cookie.Path);
                        writer.Write(cookie.Secure);
                        writer.Write(cookie.HttpOnly);
                        writer.Write((int)cookie.SameSite);
                    }
                }
                encoded = output.ToArray();
            }
            return encoded;
        }

        /// <summary>
        /// Rejects the whole snapshot on any bad field rather than returning a partial list.
        /// </summary>
        static SessionCookie[] DecodeSelectionCookies(byte[] bytes) {
            using (MemoryStream input = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8)) {
                int count = reader.ReadInt32();
                // A negative count or one above 512 fails here before any list is sized by it.
                if (count < 0 || count > 512) throw new InvalidDataException("Invalid selection cookie count.");
                List<SessionCookie> restored = new List<SessionCookie>();
                for (int i = 0; i < count; i++) {
                    SessionCookie cookie = new SessionCookie {
                        Name = reader.ReadString(), Value = reader.ReadString(),
                        Domain = reader.ReadString(), Path = reader.ReadString(),
                        Secure = reader.ReadBoolean(), HttpOnly = reader.ReadBoolean(),
                        SameSite = (CoreWebView2CookieSameSiteKind)reader.ReadInt32()
                    };
                    // Each cookie must have a name, a value of at most 32768 chars, a commerce
                    // domain, and a SameSite value the enum defines.
                    if (String.IsNullOrEmpty(cookie.Name) || cookie.Value.Length > 32768 ||
                        !CommerceCookie(cookie.Domain) || !Enum.IsDefined(typeof(CoreWebView2CookieSameSiteKind), cookie.SameSite))
                        throw new InvalidDataException("Invalid selection cookie.");
                    restored.Add(cookie);
                }
                // Trailing bytes mean the data does not match the encoded layout, so the snapshot
                // is refused.
                if (input.Position != input.Length) throw new InvalidDataException("Invalid selection snapshot length.");
                return restored.ToArray();
            }
        }

        /// <summary>
        /// Private-mode pages and pages without a core complete at once with nothing saved. For
        /// other pages, the current store generation is recorded as the verified one before the
        /// save starts, so the save writes against the generation that existed at verification
        /// time.
        /// </summary>
        internal static Task CheckpointVerifiedSelectionLoginAsync(Microsoft.Web.WebView2.WinForms.WebView2 view) {
            if (view == null || view.IsDisposed || view.CoreWebView2 == null || view.CoreWebView2.Profile.IsInPrivateModeEnabled)
                return Task.FromResult(true);
            SelectionSnapshot snapshot;
            lock (sync) {
                // An unregistered key throws synchronously, before any save is started.
                if (!selectionSnapshots.TryGetValue(LoginKey(view.CoreWebView2), out snapshot))
                    throw new IOException("选品登录保存目录不可用。");
                snapshot.Generation = snapshot.Store.ReadGeneration();
                snapshot.Verified = true;
            }
            return CheckpointVerifiedLoginAsync(view);
        }

        /// <summary>
        /// Clears verification and bumps the epoch, so a PreserveLoginAsync already reading cookies
        /// for this key throws at its epoch check instead of writing.
        /// </summary>
        internal static void PauseSelectionLoginCheckpoint(Microsoft.Web.WebView2.WinForms.WebView2 view) {
            if (view == null || view.IsDisposed || view.CoreWebView2 == null) return;
            lock (sync) {
                string key = LoginKey(view.CoreWebView2);
                SelectionSnapshot snapshot;
                if (!selectionSnapshots.TryGetValue(key, out snapshot)) return;
                snapshot.Verified = false;
                int epoch;
                loginEpochs.TryGetValue(key, out epoch); loginEpochs[key] = epoch + 1;
            }
        }

        /// <summary>
        /// Only the exception type name is passed on to the log, not its message.
        /// </summary>
        static void LogSelectionSnapshotFailure(Exception ex) {
            BrowserStability.Log("selection-session-store",
                new InvalidOperationException(ex.GetType().Name));
        }

        /// <summary>
        /// Marshals to the UI thread first, so every read and write of verifiedLoginSaves here
        /// happens on that thread without the lock.
        /// </summary>
        internal static Task CheckpointVerifiedLoginAsync(Microsoft.Web.WebView2.WinForms.WebView2 view) {
            if (view == null || view.IsDisposed) return Task.FromResult(true);
            if (view.InvokeRequired)
                return BrowserStability.OnUiAsync(view, () => CheckpointVerifiedLoginAsync(view));
            Task active;
            if (verifiedLoginSaves.TryGetValue(view, out active)) return active;
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            // The task is stored before the save starts; if the save finishes synchronously, its
            // finally block still finds and removes this entry.
            verifiedLoginSaves[view] = completion.Task;
            BrowserStability.Observe(SaveVerifiedLoginAsync(view, completion), "verified-login-checkpoint");
            return completion.Task;
        }

        /// <summary>
        /// Feeds the outcome of PreserveLoginAsync into the shared completion, then frees the slot
        /// so the next checkpoint starts a fresh read.
        /// </summary>
        static async Task SaveVerifiedLoginAsync(Microsoft.Web.WebView2.WinForms.WebView2 view,
            TaskCompletionSource<bool> completion) {
            try {
                // ConfigureAwait(true) resumes on the UI context, so the finally block's Remove
                // stays on the same thread as the writer.
                await PreserveLoginAsync(view).ConfigureAwait(true);
                completion.TrySetResult(true);
            } catch (Exception ex) {
                completion.TrySetException(ex);
            } finally {
                verifiedLoginSaves.Remove(view);
            }
        }

        /// <summary>
        /// Uppercases the full data folder path and appends "/" and the profile name, with an empty
        /// name mapped to "Default".
        /// </summary>
        static string LoginKey(CoreWebView2 core) {
            return Path.GetFullPath(core.Environment.UserDataFolder).ToUpperInvariant()
                + "/" + (String.IsNullOrEmpty(core.Profile.ProfileName) ? "Default" : core.Profile.ProfileName);
        }
        /// <summary>
        /// Captures the epoch and the verified generation first, then reads cookies outside the
        /// lock with a 5-second timeout. Under the lock again it stores the session cookies in
        /// memory, and for a verified selection store it also saves the commerce-domain subset to
        /// disk.
        /// </summary>
        internal static async Task PreserveLoginAsync(Microsoft.Web.WebView2.WinForms.WebView2 view) {
            if (view == null || view.IsDisposed) return;
            if (view.InvokeRequired) {
                await BrowserStability.OnUiAsync(view, () => PreserveLoginAsync(view));
                return;
            }
            if (view.CoreWebView2 == null || view.CoreWebView2.Profile.IsInPrivateModeEnabled) return;
            CoreWebView2 core = view.CoreWebView2;
            string key = LoginKey(core);
            int epoch;
            SelectionSnapshot verified;
            string generation;
            lock (sync) {
                loginEpochs.TryGetValue(key, out epoch);
                generation = selectionSnapshots.TryGetValue(key, out verified) && verified.Verified
                             ? verified.Generation : null;
            }
            IEnumerable<CoreWebView2Cookie> values = await BrowserStability.WithTimeout(
                core.CookieManager.GetCookiesAsync(null), 5000).ConfigureAwait(true);
            // The page may have closed or been re-created during the await; saving would then
            // attach another page's cookies to this key.
            if (view.IsDisposed || !ReferenceEquals(view.CoreWebView2, core))
                throw new OperationCanceledException("登录快照期间页面已关闭。");
            List<CoreWebView2Cookie> all = values.ToList();
            // Only session cookies are kept; persistent cookies already survive in the profile's
            // own storage.
            SessionCookie[] snapshot = all.Where(c => c.IsSession)
                .Select(c => new SessionCookie {
                    Name = c.Name, Value = c.Value, Domain = c.Domain, Path = c.Path,
                    Secure = c.IsSecure, HttpOnly = c.IsHttpOnly, SameSite = c.SameSite
                }).ToArray();
            lock (sync) {
                int current;
                loginEpochs.TryGetValue(key, out current);
                // A forget or pause during the cookie read bumped the epoch, so this snapshot is
                // stale and nothing is stored.
                if (epoch != current) throw new OperationCanceledException("登录状态已失效，旧快照已丢弃。");
                sessionCookies[key] = snapshot;
                if (verified != null && verified.Verified && generation != null) {
                    byte[] encoded = null;
                    try {
                        encoded = EncodeSelectionCookies(snapshot.Where(c => CommerceCookie(c.Domain)).ToArray());
                        // Save returning false drops verification and the in-memory copy too, so
                        // neither an outdated disk copy nor the memory copy is treated as current.
                        if (!verified.Store.Save(encoded, generation, DateTime.UtcNow)) {
                            verified.Verified = false;
                            sessionCookies.Remove(key);
                        }
                    } catch (Exception ex) {
                        LogSelectionSnapshotFailure(ex);
                        // The inner exception carries only the type name of the original failure.
                        throw new IOException("选品登录状态未能保存，请检查本机资料目录。", new InvalidOperationException(ex.GetType().Name));
                    }
                    finally { if (encoded != null) Array.Clear(encoded, 0, encoded.Length); }
                }
            }
        }
        /// <summary>
        /// Called after a page is created. It records the page's login key on its lease and returns
        /// early if another live page already uses the same profile. Otherwise it puts back any
        /// saved session cookies that are not already present, after checking that no forget or
        /// store change happened while cookies were being read.
        /// </summary>
        internal static async Task RestoreLoginAsync(Microsoft.Web.WebView2.WinForms.WebView2 view) {
            CoreWebView2 core = view.CoreWebView2;
            if (core.Profile.IsInPrivateModeEnabled) return;
            string key = LoginKey(core);
            lock (sync) {
                ControllerLease live;
                if (controllers.TryGetValue(view, out live)) live.LoginKey = key;
            }
            // A live sibling shares the same cookie jar, so the in-memory snapshot is dropped
            // rather than replayed over its cookies.
            if (HasProfileSibling(view)) {
                lock (sync) sessionCookies.Remove(key);
                return;
            }
            int epoch;
            string storeGeneration = null;
            SelectionSnapshot store;
            SessionCookie[] snapshot;
            lock (sync) {
                loginEpochs.TryGetValue(key, out epoch);
                sessionCookies.TryGetValue(key, out snapshot);
                // With a selection store, the disk copy replaces the in-memory one; verification
                // is cleared until the login is confirmed again.
                if (selectionSnapshots.TryGetValue(key, out store)) {
                    store.Verified = false;
                    snapshot = null;
                    byte[] persisted = null;
                    try {
                        storeGeneration = store.Store.ReadGeneration();
                        // Fully decode the only trusted copy before stale
                        // in-memory or file state may affect live Cookies.
                        persisted = store.Store.Take(DateTime.UtcNow);
                        SessionCookie[] decoded = persisted == null ? null : DecodeSelectionCookies(persisted);
                        snapshot = decoded;
                    } catch (Exception failed) { LogSelectionSnapshotFailure(failed); }
                    finally { if (persisted != null) Array.Clear(persisted, 0, persisted.Length); }
                }
            }
            if (snapshot == null) return;
            CoreWebView2CookieManager manager = core.CookieManager;
            List<CoreWebView2Cookie> existing =
                await BrowserStability.WithTimeout(manager.GetCookiesAsync(null), 5000);
            lock (sync) {
                int current;
                loginEpochs.TryGetValue(key, out current);
                // Any forget, pause, page close or page replacement during the await cancels the
                // restore.
                if (epoch != current || view.IsDisposed || !ReferenceEquals(view.CoreWebView2, core)) return;
                if (store != null) {
                    try {
                        // A different store generation means the store changed after Take, so the
                        // decoded cookies are not applied.
                        if (storeGeneration != store.Store.ReadGeneration()) return;
                    } catch (Exception failed) { LogSelectionSnapshotFailure(failed); return; }
                }
            }
            // Restore session auth without overwriting existing Cookies.
            // Match by exact identity.
            foreach (SessionCookie cookie in snapshot) {
                // A cookie with the same name, domain and path already in the browser wins over
                // the snapshot copy.
                if (existing.Any(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path)) continue;
                CoreWebView2Cookie restored = manager.CreateCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path);
                restored.IsSecure = cookie.Secure;
                restored.IsHttpOnly = cookie.HttpOnly;
                restored.SameSite = cookie.SameSite;
                manager.AddOrUpdateCookie(restored);
            }
            // A second cookie read after the adds, still under the 5-second timeout, before the
            // snapshot is released.
            await BrowserStability.WithTimeout(manager.GetCookiesAsync(null), 5000);
            lock (sync) {
                // Only the array this restore used is released; a newer snapshot stored meanwhile
                // under the same key stays.
                if (sessionCookies.ContainsKey(key) && ReferenceEquals(sessionCookies[key], snapshot))
                    // Only ever release the exact restored copy.
                    sessionCookies.Remove(key);
            }
        }
        /// <summary>
        /// Bumps the epoch so pending saves and restores for this key give up, drops the in-memory
        /// cookies, and asks the selection store to forget, passing operationId through.
        /// </summary>
        internal static void ForgetLogin(string directory, string profile, string operationId = null) {
            string key = Path.GetFullPath(directory).ToUpperInvariant() + "/" +
                                   (String.IsNullOrEmpty(profile) ? "Default" : profile);
            lock (sync) {
                int epoch; loginEpochs.TryGetValue(key, out epoch); loginEpochs[key] = epoch + 1;
                sessionCookies.Remove(key);
                SelectionSnapshot store;
                if (selectionSnapshots.TryGetValue(key, out store)) {
                    store.Verified = false;
                    store.Store.Forget(operationId);
                }
            }
        }
        /// <summary>
        /// Moves only the in-memory snapshot to the new folder's key. The profile is appended as
        /// given, without mapping an empty name to "Default". Equal keys return early so the entry
        /// is not removed.
        /// </summary>
        internal static void MoveLogin(string source, string destination, string profile) {
            string sourceKey = Path.GetFullPath(source).ToUpperInvariant() + "/" + profile;
            string destinationKey = Path.GetFullPath(destination).ToUpperInvariant() + "/" + profile;
            if (sourceKey == destinationKey) return;
            lock (sync) {
                SessionCookie[] cookies;
                if (sessionCookies.TryGetValue(sourceKey, out cookies)) {
                    sessionCookies[destinationKey] = cookies;
                    sessionCookies.Remove(sourceKey);
                }
            }
        }
        /// <summary>
        /// True when another page's lease is open, not closing, on an environment not yet removed,
        /// and restored under the same login key.
        /// </summary>
        static bool HasProfileSibling(Microsoft.Web.WebView2.WinForms.WebView2 view) {
            string key = LoginKey(view.CoreWebView2);
            lock (sync) return controllers.Any(p => !ReferenceEquals(p.Key,view) && !p.Value.Closing &&
                                                       !p.Value.Environment.Removed && p.Value.LoginKey == key);
        }

        /// <summary>
        /// Marks the lease so HasProfileSibling skips it while this page shuts down.
        /// </summary>
        internal static void ControllerClosing(Microsoft.Web.WebView2.WinForms.WebView2 view) {
            lock (sync) {
                ControllerLease lease;
                if (controllers.TryGetValue(view, out lease)) lease.Closing = true;
            }
        }

        /// <summary>
        /// Skips when another live page keeps the profile's cookies. It waits for an in-flight
        /// checkpoint instead of starting a duplicate read. If that checkpoint failed, it logs the
        /// failure and falls through to a fresh PreserveLoginAsync.
        /// </summary>
        internal static async Task PreserveLastControllerLoginAsync(Microsoft.Web.WebView2.WinForms.WebView2 view) {
            if (view == null || view.IsDisposed || view.CoreWebView2 == null || HasProfileSibling(view)) return;
            Task active;
            if (verifiedLoginSaves.TryGetValue(view, out active)) {
                try { await active; return; } catch (Exception ex) { BrowserStability.Log("closing-login-checkpoint", ex); }
            }
            await PreserveLoginAsync(view);
        }
        /// <summary>
        /// TestRoot, when set, redirects every data path below away from MainForm's root.
        /// </summary>
        internal static string Root {
            get { return TestRoot ?? MainForm.StabilityDataRoot; }
        }
        internal static string SharedDirectory {
            get { return Path.Combine(Root, "webview2_shared_v1"); }
        }
        /// <summary>
        /// Shared environments ignore caller options and are never idle-released.
        /// </summary>
        internal static Task<CoreWebView2Environment> GetAsync(string directory) {
            return GetOrCreateAsync(null,directory,null,true);
        }
        internal static Task<CoreWebView2Environment> GetLegacyAsync(
                string executable, string directory, CoreWebView2EnvironmentOptions options) {
            return GetOrCreateAsync(executable,directory,options,false);
        }
        /// <summary>
        /// An empty directory bypasses the cache entirely. Otherwise the entry is added under the
        /// lock before creation starts, so concurrent callers for one folder share one task.
        /// Options passed by later callers for a cached folder are ignored.
        /// </summary>
        static Task<CoreWebView2Environment> GetOrCreateAsync(
                string executable, string directory, CoreWebView2EnvironmentOptions options, bool shared) {
            if (String.IsNullOrEmpty(directory)) {
                return BrowserStability.WithTimeout(
                    CoreWebView2Environment.CreateAsync(executable,directory,options),60000);
            }
            directory = Path.GetFullPath(directory);
            Entry entry;
            var created = new TaskCompletionSource<CoreWebView2Environment>();
            lock (sync) {
                if (environments.TryGetValue(directory, out entry)) {
                    // A shared request upgrades an existing legacy entry, which also stops its
                    // idle release.
                    if (shared) entry.Shared = true;
                    return entry.Task;
                }
                entry = new Entry { Directory = directory, Task = created.Task,
                                    Shared = shared };
                environments.Add(directory, entry);
            }
            BrowserStability.Observe(CreateAsync(executable,directory,options,entry,created),
                                     "environment-create");
            return created.Task;
        }
        /// <summary>
        /// Completes the shared task with the environment or its exception. On failure it removes
        /// the entry so the next request for the folder retries creation.
        /// </summary>
        static async Task CreateAsync(string executable, string directory,
                CoreWebView2EnvironmentOptions options, Entry entry,
                TaskCompletionSource<CoreWebView2Environment> completion) {
            try {
                // All shared surfaces use one WebView2 UserDataFolder and
                // therefore one browser process.
                if (entry.Shared) {
                    // Shared entries replace the caller's options with this fixed set, so every
                    // shared page gets the same browser arguments.
                    string optionsText = "--autoplay-policy=no-user-gesture-required";
                    options = new CoreWebView2EnvironmentOptions(optionsText);
                    options.AreBrowserExtensionsEnabled = true;
                }
                var environment = await BrowserStability.WithTimeout(
                    CoreWebView2Environment.CreateAsync(executable,directory,options),60000);
                // The resulting data folder must equal the requested one; otherwise pages would
                // land in a different profile store than the cache key says.
                if (!String.Equals(Path.GetFullPath(environment.UserDataFolder),directory,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("统一浏览器数据目录被覆盖，已停止创建页面。");
                entry.Environment = environment;
                lock (sync) knownEnvironments.Add(environment,entry);
                entry.Exited = (sender,e) => {
                    // Only a failed browser-process exit evicts the entry; other exit kinds leave
                    // it cached.
                    if (e.BrowserProcessExitKind == CoreWebView2BrowserProcessExitKind.Failed) Remove(entry);
                };
                environment.BrowserProcessExited += entry.Exited;
                completion.TrySetResult(environment);
                // Starts the idle countdown at once, so an unshared environment that no page
                // attaches to is released after the idle period.
                ScheduleRelease(entry);
            } catch (Exception ex) {
                completion.TrySetException(ex);
                Remove(entry);
            }
        }

        /// <summary>
        /// Counts the page against its environment's entry and registers an environment created
        /// elsewhere under its folder if that folder is free. It hooks disposal to undo the count.
        /// Attaching the same page twice is a no-op.
        /// </summary>
        internal static void AttachController(Microsoft.Web.WebView2.WinForms.WebView2 view,
                CoreWebView2Environment environment) {
            if (environment == null) return;
            if (view.IsDisposed) throw new ObjectDisposedException("browser page");
            ControllerLease lease;
            string directory;
            lock (sync) {
                if (controllers.ContainsKey(view)) return;
                directory = Path.GetFullPath(environment.UserDataFolder);
                Entry existing;
                if (!knownEnvironments.TryGetValue(environment,out existing)) {
                    existing = new Entry {
                        Directory = directory, Environment = environment,
                        Task = Task.FromResult(environment),
                        Shared = String.Equals(directory,Path.GetFullPath(SharedDirectory),
                                               StringComparison.OrdinalIgnoreCase)
                    };
                    knownEnvironments.Add(environment,existing);
                    if (!environments.ContainsKey(directory)) environments.Add(directory,existing);
                }
                // A removed entry cannot take new pages; the caller has to create a page again.
                if (existing.Removed) throw new InvalidOperationException("浏览器环境已释放，请重试创建页面。");
                existing.Controllers++;
                // Raising the generation cancels any idle release already waiting on this entry.
                existing.Generation++;
                existing.EmptySince = DateTime.MinValue;
                lease = new ControllerLease { Environment = existing };
                controllers.Add(view,lease);
            }
            // The handler detaches itself and ends early if the lease is already gone, so the
            // count drops only once per page.
            lease.Disposed = (_,__) => {
                view.Disposed -= lease.Disposed;
                Entry empty;
                lock (sync) {
                    if (!controllers.Remove(view)) return;
                    empty = lease.Environment;
                    lease.Environment = null;
                    lease.Disposed = null;
                    empty.Controllers--;
                }
                ScheduleRelease(empty);
            };
            view.Disposed += lease.Disposed;
        }
        /// <summary>
        /// Does nothing for shared, removed, still-used or not-yet-created entries. Otherwise it
        /// records the empty time and starts a delayed release tied to the new generation.
        /// </summary>
        static void ScheduleRelease(Entry entry) {
            int generation;
            lock (sync) {
                if (entry.Shared || entry.Removed || entry.Controllers != 0 ||
                    entry.Environment == null) return;
                entry.EmptySince = DateTime.UtcNow;
                generation = ++entry.Generation;
            }
            BrowserStability.Observe(ReleaseAfterIdleAsync(entry,generation),
                                     "environment-idle-release");
        }
        /// <summary>
        /// Math.Max keeps the delay at least 1 ms; with IdleMilliseconds 0 the release still goes
        /// through the delay and the generation check.
        /// </summary>
        static async Task ReleaseAfterIdleAsync(Entry entry, int generation) {
            await Task.Delay(Math.Max(1,ShopBrowserHost.IdleMilliseconds));
            bool release = false;
            // Any attach or schedule since the timer started changed Generation, so that timer
            // does nothing.
            lock (sync)
                release = entry.Generation == generation && !entry.Shared &&
                          !entry.Removed && entry.Controllers == 0;
            if (release) Remove(entry);
        }
        /// <summary>
        /// Idempotent through Removed. The directory slot is freed only if it still points at this
        /// entry, so a newer entry for the same folder is left in place. Events and the registry
        /// call run outside the lock.
        /// </summary>
        static void Remove(Entry entry) {
            CoreWebView2Environment environment;
            lock (sync) {
                if (entry.Removed) return;
                entry.Removed = true;
                ++entry.Generation;
                Entry current;
                if (environments.TryGetValue(entry.Directory,out current) &&
                    ReferenceEquals(current,entry))
                    environments.Remove(entry.Directory);
                environment = entry.Environment;
                entry.Environment = null;
                entry.Task = null;
            }
            if (environment != null) {
                BrowserResourceRegistry.Remember(environment);
                if (entry.Exited != null)
                    environment.BrowserProcessExited -= entry.Exited;
                entry.Exited = null;
                // Copied to a local before the null check so a handler removed concurrently does
                // not cause a null call.
                var released = Released;
                if (released != null) released(environment);
            }
        }
        /// <summary>
        /// Counts include pages still initialising, since leases exist from attach onward.
        /// </summary>
        internal static string Diagnostics() {
            lock (sync)
                return "环境缓存=" + environments.Count + "；Shared=" +
                       environments.Values.Count(e => e.Shared) + "；Legacy=" +
                       environments.Values.Count(e => !e.Shared) + "；控制器（含初始化）=" +
                       controllers.Count;
        }
        /// <summary>
        /// Always uses the shared environment and selects the profile and private mode through
        /// controller options. The resulting core is checked against both before the page is
        /// registered.
        /// </summary>
        internal static async Task InitializeAsync(
                Microsoft.Web.WebView2.WinForms.WebView2 view, string profile,
                bool temporary = false) {
            if (view.InvokeRequired) {
                await BrowserStability.OnUiAsync(view,
                    () => InitializeAsync(view,profile,temporary));
                return;
            }
            AnonymousBrowserBridge.EnsureStarted();
            CoreWebView2Environment environment =
                await GetAsync(SharedDirectory);
            if (view.IsDisposed) throw new ObjectDisposedException("browser page");
            CoreWebView2ControllerOptions options = environment.CreateCoreWebView2ControllerOptions();
            options.ProfileName = profile;
            options.IsInPrivateModeEnabled = temporary;
            await BrowserStability.EnsureCoreWebView2WithTimeoutAsync(view,environment,options);
            // Throws if the runtime did not give the requested profile name or private mode,
            // instead of using a page with the wrong cookie store.
            if (view.CoreWebView2 == null || view.CoreWebView2.Profile.ProfileName != profile ||
                view.CoreWebView2.Profile.IsInPrivateModeEnabled != temporary)
                throw new InvalidOperationException("浏览器 Profile 隔离校验失败。");
            CoreWebView2 core = view.CoreWebView2;
            // A browser process exit evicts the environment from the cache so the next page gets a
            // fresh one.
            EventHandler<CoreWebView2ProcessFailedEventArgs> failed = (_,e) => {
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                    Invalidate(environment);
            };
            core.ProcessFailed += failed;
            EventHandler closed = null;
            // Detaches both handlers when the page is disposed.
            closed = (_,__) => { core.ProcessFailed -= failed; view.Disposed -= closed; };
            view.Disposed += closed;
            BrowserResourceRegistry.Register(view, profile);
            if (TestPageReady != null) TestPageReady(view);
        }
        /// <summary>
        /// Collects matching entries under the lock, then removes each outside it, since Remove
        /// raises Released.
        /// </summary>
        internal static void Invalidate(CoreWebView2Environment environment) {
            if (environment == null) return;
            Entry[] removed;
            lock (sync) removed = environments.Values
                .Where(e => ReferenceEquals(e.Environment,environment)).ToArray();
            foreach (Entry entry in removed) Remove(entry);
        }
        /// <summary>
        /// Result is purpose + "_" + the first 32 hex digits (16 bytes) of the SHA-256 of the UTF-8
        /// identity, lowercased; for purpose "shop" that is "shop_" followed by 32 hex characters.
        /// </summary>
        internal static string ProfileName(string purpose, string identity) {
            using (SHA256 sha = SHA256.Create())
                return purpose + "_" + BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(identity)))
                    .Replace("-", "").Substring(0,32).ToLowerInvariant();
        }
        /// <summary>
        /// Shared mode goes through InitializeAsync; otherwise the page gets its own environment at
        /// the legacy folder with default controller options.
        /// </summary>
        internal static async Task InitializeFeatureAsync(WebView2 view, string profile,
                string legacy, bool shared, CoreWebView2EnvironmentOptions legacyOptions = null) {
            if (view.InvokeRequired) {
                await BrowserStability.OnUiAsync(view,
                    () => InitializeFeatureAsync(view,profile,legacy,shared,legacyOptions));
                return;
            }
            AnonymousBrowserBridge.EnsureStarted();
            if (shared) await InitializeAsync(view,profile);
            else await BrowserStability.EnsureCoreWebView2WithTimeoutAsync(
                view,await BrowserStability.CreateEnvironmentAsync(null,legacy,legacyOptions),null);
            BrowserResourceRegistry.Register(view, profile);
        }
        /// <summary>
        /// Runs at most once per profile: the outcome text is written to a marker file, and any
        /// later call returns that text. Failures are written too, so a failed migration is not
        /// retried.
        /// </summary>
        internal static async Task<string> ImportCookiesOnceAsync(WebView2 destination,
                string legacyDirectory, string profile, bool extensions) {
            string state = Path.Combine(Root, "browser_feature_migrations_v1");
            Directory.CreateDirectory(state);
            string marker = Path.Combine(state, profile + ".txt");
            if (File.Exists(marker))
                return File.ReadAllText(marker);
            string result;
            try {
                // A legacy folder without "Local State" at its root or under EBWebView is treated
                // as having no earlier login.
                if (!Directory.Exists(legacyDirectory) ||
                    (!File.Exists(Path.Combine(legacyDirectory,"Local State")) &&
                     !File.Exists(Path.Combine(legacyDirectory,"EBWebView","Local State")))) {
                    result = "无旧登录，需重新登录";
                } else {
                    // Hidden helper page that opens the legacy environment only long enough to
                    // read its cookies.
                    BrowserPageView temporary = new BrowserPageView {
                        Visible = false, Size = new System.Drawing.Size(16,16)
                    };
                    try {
                        destination.Parent.Controls.Add(temporary);
                        CoreWebView2Environment old = await BrowserStability.CreateEnvironmentAsync(
                            null,legacyDirectory,new CoreWebView2EnvironmentOptions {
                                AreBrowserExtensionsEnabled = extensions });
                        await BrowserStability.EnsureCoreWebView2WithTimeoutAsync(temporary,old,null);
                        var cookies = await temporary.CoreWebView2.CookieManager.GetCookiesAsync(null);
                        int imported = 0;
                        foreach (CoreWebView2Cookie cookie in cookies.Where(
                                c => CommerceCookie(c.Domain))) {
                            CoreWebView2Cookie copy =
                                destination.CoreWebView2.CookieManager.CreateCookie(
                                    cookie.Name,cookie.Value,cookie.Domain,cookie.Path);
                            copy.IsHttpOnly = cookie.IsHttpOnly; copy.IsSecure = cookie.IsSecure;
                            copy.SameSite = cookie.SameSite;
                            // Persistent cookies keep their expiry; session cookies stay
                            // session-only.
                            if (!cookie.IsSession) copy.Expires = cookie.Expires;
                            destination.CoreWebView2.CookieManager.AddOrUpdateCookie(copy);
                            imported++;
                        }
                        result = imported > 0 ? "已迁移 Cookie，等待平台确认登录" :
                                               "未找到可迁移 Cookie，需重新登录";
                        // Snapshots the helper page's session cookies under the legacy folder's
                        // key before the page is disposed.
                        await PreserveLoginAsync(temporary);
                    } finally { if (temporary != null) temporary.Dispose(); }
                }
            } catch (Exception ex) {
                BrowserStability.Log("feature-cookie-migration", ex);
                result = "Cookie 迁移失败，请在此独立 Profile 重新登录";
            }
            File.WriteAllText(marker,result,Encoding.UTF8);
            return result;
        }
        /// <summary>
        /// Copies commerce cookies from the current page into the target mode's profile, using a
        /// hidden page. The target's own commerce cookies are deleted first, so the result mirrors
        /// the source. Errors are logged and turned into a message; the method does not rethrow
        /// them.
        /// </summary>
        internal static async Task<string> CarryLoginToModeAsync(WebView2 source,
                string legacyDirectory, string profile, bool toShared, bool extensions) {
            if (source == null || source.IsDisposed || source.CoreWebView2 == null) return "页面未创建，保留已有登录";
            try {
                // Source cookies are read before the target exists, so they reflect the page as
                // the switch began.
                List<CoreWebView2Cookie> existing =
                    await source.CoreWebView2.CookieManager.GetCookiesAsync(null);
                BrowserPageView target = new BrowserPageView {
                    Visible = false, Size = new System.Drawing.Size(16,16)
                };
                try {
                    source.Parent.Controls.Add(target);
                    await InitializeFeatureAsync(
                        target,profile,legacyDirectory,toShared,
                        new CoreWebView2EnvironmentOptions {
                            AreBrowserExtensionsEnabled = extensions });
                    CoreWebView2CookieManager manager = target.CoreWebView2.CookieManager;
                    IEnumerable<CoreWebView2Cookie> current =
                        await manager.GetCookiesAsync(null);
                    foreach (CoreWebView2Cookie cookie in current.Where(c => CommerceCookie(c.Domain)))
                        manager.DeleteCookie(cookie);
                    foreach (CoreWebView2Cookie cookie in existing.Where(c => CommerceCookie(c.Domain))) {
                        CoreWebView2Cookie copy = manager.CreateCookie(cookie.Name,cookie.Value,cookie.Domain,cookie.Path);
                        copy.IsHttpOnly = cookie.IsHttpOnly; copy.IsSecure = cookie.IsSecure; copy.SameSite = cookie.SameSite;
                        if (!cookie.IsSession) copy.Expires = cookie.Expires;
                        manager.AddOrUpdateCookie(copy);
                    }
                    // A cookie read after the writes, before the session cookies are snapshotted.
                    await manager.GetCookiesAsync(null);
                    await PreserveLoginAsync(target);
                    return "切换已携带当前 Cookie，返回后重新核验登录";
                } finally { if (target != null) target.Dispose(); }
            } catch (Exception ex) {
                BrowserStability.Log("feature-cookie-mode-switch",ex);
                return "切换登录未能迁移，请在选品中心 / 精选联盟重新登录";
            }
        }
        /// <summary>
        /// Leading dots are removed, then the domain must equal a listed root or end with "." plus
        /// it. ".shop.douyin.com" matches, "notdouyin.com" does not, and null becomes "" and fails.
        /// </summary>
        static bool CommerceCookie(string domain) {
            domain = (domain ?? ""); domain = domain.TrimStart('.');
            string[] roots = { "jinritemai.com", "douyin.com", "bytedance.com",
                               "oceanengine.com", "byteaccount.com" };
            bool commerce = roots.Any(root =>
                domain.Equals(root, StringComparison.OrdinalIgnoreCase) ||
                domain.EndsWith("." + root, StringComparison.OrdinalIgnoreCase));
            return commerce;
        }
    }
}
