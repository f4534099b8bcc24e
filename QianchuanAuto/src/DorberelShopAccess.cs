/*
 * Gates a client's use of shops behind time-limited leases from a license server, and keeps the
 * local pause state shown when the server refuses a shop. EnsureAsync and EnsureCoreAsync first
 * look for a cached lease for the brand, identity and shop key. Otherwise they queue on a per-key
 * semaphore and, for a key never granted before, on the global Gate, then post an authorize
 * request through RequestAsync. Selecting and releasing shops also run under Gate and invalidate
 * the affected keys. A release stores a synthetic released denial, whose readable notice
 * ReadReleaseNoticeAsync later fills in from release history. Shared sets are touched only under
 * lock(Leases), and leaseGeneration lets any clear or invalidation discard responses still in
 * flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal static class DorberelShopAccess
    {
        /// <summary>
        /// Upper bound on a lease in seconds. A longer server leaseSeconds is cut to this, so an
        /// answer of 400 still expires 300 seconds after the request started.
        /// </summary>
        internal const Int32 MaxLeaseSeconds = 300;
        /// <summary>
        /// Single-slot semaphore that serializes first grants for keys not yet in GrantedKeys, shop
        /// selection and shop release, so these quota-changing server calls go one at a time.
        /// </summary>
        static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One single-slot semaphore per access key, so concurrent renewals of the same shop queue
        /// behind one request. ClearLeases leaves this map alone, so an earlier waiter and a later
        /// caller still share one semaphore.
        /// </summary>
        static readonly Dictionary<String, SemaphoreSlim> KeyGates =
            new Dictionary<String, SemaphoreSlim>();
        /// <summary>
        /// Keys that have held a lease. A key in this set renews without taking Gate, while a
        /// cleared or refused key has to queue on Gate again.
        /// </summary>
        static readonly HashSet<String> GrantedKeys =
            new HashSet<String>();
        /// <summary>
        /// Monotonic timeline for lease expiry and denial retry windows, independent of wall-clock
        /// changes.
        /// </summary>
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Lease expiry per key, as an offset on Clock. This object is also the lock for every
        /// shared set and for leaseGeneration.
        /// </summary>
        static readonly Dictionary<String, TimeSpan> Leases =
            new Dictionary<String, TimeSpan>();
        /// <summary>
        /// Latest pausing refusal per key. It is rethrown without contacting the server until its
        /// RetryAfter passes.
        /// </summary>
        static readonly Dictionary<String, Denial> Denials =
            new Dictionary<String, Denial>();
        /// <summary>
        /// Text shown in place of the denial message for released keys; ReadReleaseNoticeAsync
        /// fills it in.
        /// </summary>
        static readonly Dictionary<String, String> ReleaseNotices =
            new Dictionary<String, String>();
        /// <summary>
        /// Per-identity markers keyed by AccessKey(identity, "history"). A marker means the
        /// release-history endpoint answered 404, so it is not asked again until ClearLeases.
        /// </summary>
        static readonly HashSet<String> HistoryUnavailable =
            new HashSet<String>();
        /// <summary>
        /// Per-identity markers set once release history answered with schema version 1.
        /// ReleaseCoreAsync then tags its request with an entry field.
        /// </summary>
        static readonly HashSet<String> HistorySupported =
            new HashSet<String>();
        /// <summary>
        /// Incremented by ClearLeases and InvalidateShops. A request whose captured generation no
        /// longer matches may neither store a lease nor record a denial.
        /// </summary>
        static Int64 leaseGeneration;
        /// <summary>
        /// Key for all per-shop state, built from brand, identity and shop, so a brand or login
        /// change addresses different entries. For example, brand B, identity U and shop 300010
        /// give B:U:300010.
        /// </summary>
        static String AccessKey(String identity, String shopId) =>
            BrandRuntime.Current.BrandId + ":" + identity + ":" + shopId;

        /// <summary>
        /// A stored refusal: the exception to rethrow, and the Clock time after which the server
        /// may be asked again.
        /// </summary>
        sealed class Denial
        {
            internal DorberelShopAccessException Error;
            internal TimeSpan RetryAfter;
        }

        /// <summary>
        /// Text for a paused shop. It is the release notice when the stored denial is a release and
        /// a notice exists, otherwise the denial's message. It is an empty string for a null
        /// session or a shop with no stored denial.
        /// </summary>
        internal static String PauseReason(AccountSession session)
        {
            if (session == null) { return String.Empty; }
            String key = AccessKey(DorberelRuntimeAuthorization.ShopAuthorizationIdentity, AccountAccessId(session));
            Denial denial;
            String notice;
            lock (Leases)
            {
                return Denials.TryGetValue(key, out denial) ? denial.Error.IsReleased &&
                    ReleaseNotices.TryGetValue(key, out notice)
                        ? notice : denial.Error.Message : String.Empty;
            }
        }

        /// <summary>
        /// True only while the shop's stored denial is a release, such as the one ReleaseCoreAsync
        /// records.
        /// </summary>
        internal static Boolean WasReleased(AccountSession session)
        {
            if (session == null) { return false; }
            String key = AccessKey(
                DorberelRuntimeAuthorization.ShopAuthorizationIdentity,
                AccountAccessId(session));
            Denial denial;
            lock (Leases)
            {
                return Denials.TryGetValue(key, out denial) &&
                    denial.Error.IsReleased;
            }
        }

        /// <summary>
        /// Compares by reference, so an exception counts as current only if it is the very instance
        /// recorded for this key. A refusal from a cleared generation was never stored and yields
        /// false.
        /// </summary>
        internal static Boolean IsCurrentDenial(
            AccountSession session,
            DorberelShopAccessException error)
        {
            if (session == null) { return false; }
            String key = AccessKey(
                DorberelRuntimeAuthorization.ShopAuthorizationIdentity,
                AccountAccessId(session));
            Denial denial;
            lock (Leases)
            {
                return Denials.TryGetValue(key, out denial) &&
                    Object.ReferenceEquals(denial.Error, error);
            }
        }

        /// <summary>
        /// Drops the stored denial, so the next check contacts the server at once instead of
        /// waiting out the retry window.
        /// </summary>
        internal static void RetryFromUser(AccountSession session)
        {
            if (session == null) { return; }
            String key = AccessKey(DorberelRuntimeAuthorization.ShopAuthorizationIdentity, AccountAccessId(session));
            RetryDeniedKey(key, Clock.Elapsed);
        }

        static void RetryDeniedKey(String key, TimeSpan now)
        {
            // The retry window is removed together with the denial, not shortened.
            lock (Leases) { Denials.Remove(key); }
        }

        /// <summary>
        /// Lease checks apply only to non-administrators whose grant carries a shop limit;
        /// otherwise EnsureAsync returns at once.
        /// </summary>
        internal static Boolean Required
        {
            get
            {
                return !DorberelRuntimeAuthorization.IsAdministrator &&
                    DorberelRuntimeAuthorization.ShopLimit.HasValue;
            }
        }

        /// <summary>
        /// Resets all per-key state and bumps the generation, so responses already in flight can
        /// restore neither a lease nor a pause. Gate and the per-key semaphores are left untouched.
        /// </summary>
        internal static void ClearLeases()
        {
            lock (Leases)
            {
                Leases.Clear();
                GrantedKeys.Clear();
                Denials.Clear();
                ReleaseNotices.Clear();
                HistoryUnavailable.Clear();
                HistorySupported.Clear();
                leaseGeneration++;
            }
        }

        /// <summary>
        /// Removes cached state for the listed shops. The generation bump is global, so in-flight
        /// authorizations for other shops are also discarded when they return.
        /// </summary>
        static void InvalidateShops(
            String identity,
            IEnumerable<String> ids)
        {
            lock (Leases)
            {
                leaseGeneration++;
                foreach (String id in ids)
                {
                    String key = AccessKey(identity, id);
                    Leases.Remove(key);
                    GrantedKeys.Remove(key);
                    Denials.Remove(key);
                    ReleaseNotices.Remove(key);
                }
            }
        }

        /// <summary>
        /// Returns the single semaphore for a key. It is created on first use under its own lock,
        /// so two callers never get different semaphores for one key.
        /// </summary>
        static SemaphoreSlim GateFor(String key)
        {
            lock (KeyGates)
            {
                SemaphoreSlim gate;
                if (!KeyGates.TryGetValue(key, out gate))
                {
                    gate = new SemaphoreSlim(1, 1);
                    KeyGates[key] = gate;
                }
                return gate;
            }
        }

        /// <summary>
        /// Throws when the signed-in identity changed, the authorization is no longer valid, or it
        /// lacks the binding feature. Callers repeat this after every await, so neither a cached
        /// lease nor a late response outlives such a change.
        /// </summary>
        static void RequireCurrentIdentity(String identity)
        {
            if (!DorberelRuntimeAuthorization.MatchesIdentity(identity) ||
                !DorberelRuntimeAuthorization.IsValid ||
                !DorberelRuntimeAuthorization.HasFeature(
                    "QIANCHUAN_ACCOUNT_BINDING"))
            {
                throw new InvalidOperationException(
                    "登录账号或授权已变化，请重新操作。");
            }
        }

        /// <summary>
        /// Server-side shop id. Ordinary sessions use the trimmed ShopId. Independent logins use
        /// creator_ plus the advertiser id, but only when binding is confirmed, the id has 6 to 32
        /// digits and the hash is 64 hex characters; for example, " 1234567 " gives
        /// creator_1234567. Any failed check yields an empty string, which EnsureCoreAsync rejects.
        /// </summary>
        internal static String AccountAccessId(AccountSession session)
        {
            if (session == null) { return String.Empty; }
            if (!session.UsesIndependentQianchuanLogin)
            {
                return (session.ShopId ?? String.Empty).Trim();
            }
            String id = (session.QianchuanAdvertiserIdInMemory ?? String.Empty).Trim();
            if (!session.QianchuanBindingConfirmed ||
                !Regex.IsMatch(id, @"^\d{6,32}$") ||
                !Regex.IsMatch(session.QianchuanAdvertiserHash ?? "", "^[A-Fa-f0-9]{64}$"))
            {
                return String.Empty;
            }
            return "creator_" + id;
        }

        internal static async Task<Dictionary<String, Object>> RequestAsync(
            String path,
            Dictionary<String, Object> body,
            CancellationToken token)
        {
            DorberelAuthorizedJsonResult result =
                await new LicenseActivationClient(
                    System.Windows.Forms.Application.ProductVersion)
                    .PostAuthorizedJsonAsync(path, body, 12000, token)
                    .ConfigureAwait(false);
            if (!result.Success)
            {
                // Only these account-level refusals with status 401 or 403 revoke local
                // membership. Shop refusals and other failures just surface as the exception
                // below.
                if ((result.StatusCode == 401 || result.StatusCode == 403) &&
                    (result.ErrorCode == "MEMBERSHIP_REQUIRED" ||
                     result.ErrorCode == "DEVICE_DISABLED" ||
                     result.ErrorCode == "USER_DISABLED" ||
                     result.ErrorCode == "DEVICE_LIMIT_REACHED"))
                {
                    DorberelRuntimeAuthorization.RevokeMembership();
                }
                throw new DorberelShopAccessException(
                    result.ErrorCode, result.Message, result.StatusCode);
            }
            // A response whose top level is not a JSON object becomes an empty dictionary, so
            // callers see missing keys rather than null.
            return new System.Web.Script.Serialization.JavaScriptSerializer()
                .DeserializeObject(result.Json) as Dictionary<String, Object>
                ?? new Dictionary<String, Object>();
        }

        /// <summary>
        /// Runs EnsureCoreAsync with the real request and Clock, then post-processes a shop refusal
        /// before rethrowing it. allowIdentityDiscovery lets a session whose shop id is not yet
        /// known pass without a check.
        /// </summary>
        internal static async Task EnsureAsync(
            AccountSession session,
            CancellationToken token,
            Boolean allowIdentityDiscovery = false)
        {
            DorberelShopAccessException denied = null;
            if (!Required) { return; }
            // Captured before the await, so the release notice and the pause text are written only
            // if the same identity is still signed in afterwards.
            String expectedIdentity = DorberelRuntimeAuthorization.ShopAuthorizationIdentity;
            try
            {
                await EnsureCoreAsync(session, token, allowIdentityDiscovery, RequestAsync,
                    () => Clock.Elapsed).ConfigureAwait(false);
            }
            catch (DorberelShopAccessException error)
            {
                denied = error;
            }
            if (denied != null)
            {
                // A pausing refusal that is no longer the stored one belongs to a cleared
                // generation. It becomes a cancellation, so it cannot pause a newer selection.
                if (denied.PausesSync && !IsCurrentDenial(session, denied))
                {
                    throw new OperationCanceledException("店铺授权状态已更新，忽略旧轮次的拒绝结果。");
                }
                if (DorberelRuntimeAuthorization.MatchesIdentity(expectedIdentity) &&
                    denied.IsReleased && session != null)
                {
                    // Fetches the release source before the pause text is read, so QueryStatus can
                    // include it.
                    await ReadReleaseNoticeAsync(session).ConfigureAwait(false);
                }
                if (denied.PausesSync && session != null &&
                    DorberelRuntimeAuthorization.MatchesIdentity(expectedIdentity))
                {
                    session.QueryStatus = PauseReason(session);
                }
                // Rethrows the original exception with its stack trace intact.
                ExceptionDispatchInfo.Capture(denied).Throw();
            }
        }

        /// <summary>
        /// Runs authorize. If it fails with a refusal that requires selection, calls select and,
        /// when that returns true, authorizes once more and lets that attempt's exceptions
        /// propagate. Returns false only when selection was declined; other exceptions from the
        /// first attempt propagate.
        /// </summary>
        internal static async Task<Boolean> EnsureWithSelectionRecoveryAsync(
            Func<Task> authorize,
            Func<Task<Boolean>> select)
        {
            try
            {
                await authorize().ConfigureAwait(false);
                return true;
            }
            catch (DorberelShopAccessException error)
            {
                if (!error.RequiresSelection) { throw; }
            }
            if (!await select().ConfigureAwait(false)) { return false; }
            await authorize().ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Core lease check with an injectable request and clock, so the self-tests can control
        /// both. Returns once a lease is valid at now() and the generation it saw is still current;
        /// otherwise it throws.
        /// </summary>
        static async Task EnsureCoreAsync(
            AccountSession session,
            CancellationToken token,
            Boolean allowIdentityDiscovery,
            Func<String, Dictionary<String, Object>, CancellationToken,
                Task<Dictionary<String, Object>>> request,
            Func<TimeSpan> now)
        {
            if (!DorberelRuntimeAuthorization.IsValid ||
                !DorberelRuntimeAuthorization.HasFeature(
                    "QIANCHUAN_ACCOUNT_BINDING"))
            {
                throw new InvalidOperationException(
                    "店铺使用授权已失效，请重新登录或开通会员。");
            }
            String id = AccountAccessId(session);
            // Accepts 3 to 32 digits, or creator_ plus 6 to 32 digits. The empty id from an
            // unconfirmed AccountAccessId fails here.
            if (!Regex.IsMatch(id, @"^(?:\d{3,32}|creator_\d{6,32})$"))
            {
                // With discovery allowed, an unconfirmed identity skips the check instead of
                // failing.
                if (allowIdentityDiscovery) { return; }
                throw new InvalidOperationException(
                    "账户身份尚未确认，请先完成账户登录和千川账户选择。");
            }
            String identity = DorberelRuntimeAuthorization.ShopAuthorizationIdentity;
            String key = AccessKey(identity, id);
            token.ThrowIfCancellationRequested();
            RequireCurrentIdentity(identity);
            Int64 checkGeneration;
            Boolean cached;
            // Fast path without the semaphore. The generation is read together with the cache
            // test, so a clear between the test and the return is detected.
            lock (Leases)
            {
                checkGeneration = leaseGeneration;
                cached = Leases.TryGetValue(key, out TimeSpan cachedExpiry) &&
                    now() < cachedExpiry;
            }
            if (cached)
            {
                token.ThrowIfCancellationRequested();
                RequireCurrentIdentity(identity);
                lock (Leases)
                {
                    // If the generation moved, the cached lease may already be cleared, so the
                    // call falls through to the queued path.
                    if (checkGeneration == leaseGeneration) { return; }
                }
            }
            // Same-key callers queue here, so at most one request per key is in flight.
            SemaphoreSlim keyGate = GateFor(key);
            await keyGate.WaitAsync(token).ConfigureAwait(false);
            Boolean globalWaitAcquired = false;
            // Stays -1 until a request is sent. The generation never goes negative, so rethrowing
            // a stored denial in the catch below never clears state.
            Int64 requestGeneration = -1;
            try
            {
                try
                {
                    // Each pass re-reads shared state, because while this call waited on a
                    // semaphore another caller may have stored a lease or a denial.
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        RequireCurrentIdentity(identity);
                        Int64 generation;
                        Boolean cachedAfterQueue;
                        Boolean needsGlobal;
                        lock (Leases)
                        {
                            generation = leaseGeneration;
                            // Within two seconds of a recorded refusal, every queued caller gets
                            // that same exception with no new request. In the self-test, twenty
                            // concurrent checks produce one server call.
                            if (Denials.TryGetValue(key, out Denial recentDenial) &&
                                now() < recentDenial.RetryAfter)
                            {
                                throw recentDenial.Error;
                            }
                            cachedAfterQueue = Leases.TryGetValue(key,
                                out TimeSpan cachedExpiry) && now() < cachedExpiry;
                            needsGlobal = !GrantedKeys.Contains(key);
                        }
                        // A lease stored by the caller ahead in the queue satisfies this call,
                        // which coalesces renewals. If the generation moved meanwhile, the loop
                        // re-evaluates.
                        if (cachedAfterQueue)
                        {
                            token.ThrowIfCancellationRequested();
                            RequireCurrentIdentity(identity);
                            lock (Leases)
                            {
                                if (generation == leaseGeneration) { return; }
                            }
                            continue;
                        }
                        // A key never granted waits for Gate once, then loops to re-check, since a
                        // lease or denial may have appeared during the wait. Gate stays held until
                        // the finally below.
                        if (needsGlobal && !globalWaitAcquired)
                        {
                            await Gate.WaitAsync(token).ConfigureAwait(false);
                            globalWaitAcquired = true;
                            continue;
                        }
                        // Expiry counts from before the request, so network time is charged
                        // against the lease.
                        TimeSpan requestStartedAt = now();
                        requestGeneration = generation;
                        // The shop name falls back to the id when blank.
                        Dictionary<String, Object> response =
                            await request(
                                "/v1/shop-access/authorize",
                                new Dictionary<String, Object>
                                {
                                    { "shopId", id },
                                    { "shopName", String.IsNullOrWhiteSpace(session.ShopName) ? id : session.ShopName }
                                },
                                token).ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        RequireCurrentIdentity(identity);
                        Object serverLease;
                        // The lease must be a finite, positive number. Any value whose invariant
                        // string parses as a float is accepted, so a numeric 30 and a string "30"
                        // both work.
                        if (response == null ||
                            !response.TryGetValue("leaseSeconds", out serverLease) ||
                            !Double.TryParse(
                                Convert.ToString(serverLease,
                                    System.Globalization.CultureInfo.InvariantCulture),
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out Double serverSeconds) ||
                            Double.IsNaN(serverSeconds) ||
                            Double.IsInfinity(serverSeconds) ||
                            serverSeconds <= 0D)
                        {
                            throw new InvalidOperationException(
                                "店铺使用授权结果无效，请稍后重试。");
                        }
                        // Example: a request started at 10 s with leaseSeconds 400 gives min(300,
                        // 400) = 300 and expiry at 310 s. The cache tests use strictly-less-than,
                        // so the lease holds until now() reaches 310 s.
                        TimeSpan expiresAt = requestStartedAt.Add(
                            TimeSpan.FromSeconds(
                                Math.Min(MaxLeaseSeconds, serverSeconds)));
                        // Rejects a response that arrived after its own lease already ran out,
                        // instead of storing an expired lease.
                        if (now() >= expiresAt)
                        {
                            throw new InvalidOperationException(
                                "店铺授权响应已过期，请重新操作。");
                        }
                        lock (Leases)
                        {
                            // A clear or invalidation during the request makes the response stale.
                            // The caller gets an error and nothing is stored.
                            if (generation != leaseGeneration)
                            {
                                throw new InvalidOperationException(
                                    "店铺授权已变化，请重新操作。");
                            }
                            // A success marks the key as granted and removes any old refusal and
                            // release notice; this is how a later automatic recheck lifts a pause.
                            Leases[key] = expiresAt;
                            GrantedKeys.Add(key);
                            Denials.Remove(key);
                            ReleaseNotices.Remove(key);
                        }
                        return;
                    }
                }
                catch (DorberelShopAccessException denied)
                {
                    lock (Leases)
                    {
                        // Only a refusal from the current generation may change state. The
                        // self-test checks that a late refusal arriving after ClearLeases does not
                        // re-pause the shop.
                        if (requestGeneration == leaseGeneration)
                        {
                            Leases.Remove(key);
                            GrantedKeys.Remove(key);
                            // Non-pausing failures, such as transient transport errors, drop the
                            // lease but record no denial, so the next call asks the server again.
                            if (denied.PausesSync)
                            {
                                Denials[key] = new Denial
                                {
                                    Error = denied,
                                    RetryAfter = now().Add(TimeSpan.FromSeconds(2))
                                };
                            }
                        }
                    }
                    throw;
                }
            }
            finally
            {
                // Releases Gate only if this call took it, then the key semaphore.
                if (globalWaitAcquired) { Gate.Release(); }
                keyGate.Release();
            }
        }

        /// <summary>Runs the shop-lease suites below under a paid grant holding the binding feature.</summary>
        internal static void RunSelfTests()
        {
            // Synthetic grant with a shop limit of 2 and the binding feature, so the validity and
            // feature checks in EnsureCoreAsync pass.
            var grant = new LicenseActivationResult { Success = true, MembershipActive = true, AuthenticatedPhone = "+8613800138000", PlanCode = "FLAGSHIP_MONTH", ShopLimit = 2, ServerTime = DateTime.UtcNow.ToString("o"), ExpiresAt = DateTime.UtcNow.AddDays(30).ToString("o") };
            grant.FeatureCodes.Add("QIANCHUAN_ACCOUNT_BINDING");
            // RunDenialTests installs no grant of its own and reuses the one left by the earlier
            // suites, so this order matters. ClearLeases afterwards drops test leases and denials.
            try { RunLeaseDurationTests(grant); RunLeaseConcurrencyTests(grant); RunDenialTests(); RunDenialMessageTests(); }
            finally { ClearLeases(); }
        }

        /// <summary>
        /// For each server duration: renews at tick 0, checks the lease still holds 1 ms before the
        /// capped expiry, and renews exactly at it; for 400 the cap is 300 s. Invalid durations
        /// must throw and leave GrantedKeys empty.
        /// </summary>
        static void RunLeaseDurationTests(LicenseActivationResult grant)
        {
            DorberelRuntimeAuthorization.Grant(grant);
            var shop = new AccountSession { ShopId = "300010", ShopName = "Lease duration QA" };
            foreach (Int32 serverSeconds in new[] { 30, 120, MaxLeaseSeconds, 400 })
            {
                ClearLeases();
                TimeSpan ticks = TimeSpan.Zero;
                Int32 calls = 0;
                Func<String, Dictionary<String, Object>, CancellationToken,
                    Task<Dictionary<String, Object>>> request = (path, body, token) =>
                    {
                        calls++;
                        return Task.FromResult(new Dictionary<String, Object>
                        { { "leaseSeconds", serverSeconds } });
                    };
                // Runs EnsureCoreAsync synchronously, reading ticks through the closure at each
                // call.
                Action renew = () => EnsureCoreAsync(shop, CancellationToken.None,
                    false, request, () => ticks).GetAwaiter().GetResult();
                renew();
                TimeSpan cap = TimeSpan.FromSeconds(Math.Min(MaxLeaseSeconds, serverSeconds));
                ticks = cap.Subtract(TimeSpan.FromMilliseconds(1));
                renew();
                if (calls != 1) { throw new Exception("Server duration must be honored up to MaxLeaseSeconds"); }
                ticks = cap;
                renew();
                if (calls != 2) { throw new Exception("Lease must renew at the exact server/capped expiry"); }
            }
            foreach (Double invalid in new[] { 0D, -1D, Double.NaN, Double.PositiveInfinity })
            {
                Action renew = null;
                renew = () => EnsureCoreAsync(shop, CancellationToken.None,
                    false, (path, body, token) => Task.FromResult(
                        new Dictionary<String, Object> { { "leaseSeconds", invalid } }),
                    () => TimeSpan.Zero).GetAwaiter().GetResult();
                ClearLeases();
                ExpectDenied(renew, "Invalid duration cannot create a lease");
                lock (Leases)
                {
                    if (GrantedKeys.Count != 0)
                    {
                        throw new Exception(
                            "Rejected durations cannot count as granted keys");
                    }
                }
            }
            Console.WriteLine("PASS shop lease durations: 30/120/300/capped expiry and invalid duration rejection");
        }

        /// <summary>
        /// Checks these concurrency rules. One shop's pending request does not block another shop.
        /// Same-key calls share one request, and first grants queue on Gate. ClearLeases voids an
        /// in-flight response without replacing the key's semaphore. Cancellation ends a wait on
        /// Gate, and feature removal or a server refusal overrides cached state.
        /// </summary>
        static void RunLeaseConcurrencyTests(LicenseActivationResult grant)
        {
            DorberelRuntimeAuthorization.Grant(grant);
            ClearLeases();
            var shopA = new AccountSession { ShopId = "300011", ShopName = "A" };
            var shopB = new AccountSession { ShopId = "300012", ShopName = "B" };
            TimeSpan ticks = TimeSpan.Zero;
            Dictionary<String, Object> response = new Dictionary<String, Object>
            { { "leaseSeconds", MaxLeaseSeconds } };
            Func<String, Dictionary<String, Object>, CancellationToken,
                Task<Dictionary<String, Object>>> grantRequest =
                (path, body, token) => Task.FromResult(response);
            Func<AccountSession, Task> warm = shop =>
                EnsureCoreAsync(shop, CancellationToken.None, false,
                    grantRequest, () => ticks);
            // Both shops get a first grant at tick 0, so their later renewals skip Gate.
            warm(shopA).GetAwaiter().GetResult();
            warm(shopB).GetAwaiter().GetResult();
            // At 300 s both leases are exactly expired, so the next calls must contact the server.
            ticks = TimeSpan.FromSeconds(300);
            var pending = new TaskCompletionSource<Dictionary<String, Object>>();
            Int32 aCalls = 0, bCalls = 0;
            Func<String, Dictionary<String, Object>, CancellationToken,
                Task<Dictionary<String, Object>>> request =
                (path, body, token) =>
                {
                    if (String.Equals((String)body["shopId"], shopA.ShopId, StringComparison.Ordinal))
                    {
                        Interlocked.Increment(ref aCalls);
                        return pending.Task;
                    }
                    Interlocked.Increment(ref bCalls);
                    return Task.FromResult(response);
                };
            // A blocks on pending and the duplicate waits on A's key semaphore. B, already
            // granted, proceeds independently.
            Task aTask = EnsureCoreAsync(shopA, CancellationToken.None, false, request, () => ticks);
            Task aDuplicate = EnsureCoreAsync(shopA, CancellationToken.None, false, request, () => ticks);
            try
            {
                Task bTask = EnsureCoreAsync(shopB, CancellationToken.None, false, request, () => ticks);
                if (!bTask.Wait(2000) || bCalls != 1 || aTask.IsCompleted ||
                    aDuplicate.IsCompleted || aCalls != 1)
                {
                    throw new Exception("Shop B renewal must finish while A is blocked; same-key renewal must coalesce");
                }
            }
            finally { pending.TrySetResult(response); }
            // Once A's response lands, the duplicate finds A's cached lease and makes no second
            // call.
            if (!Task.WhenAll(aTask, aDuplicate).Wait(2000) || aCalls != 1)
            {
                throw new Exception("Concurrent same-key renewals must reuse the completed lease");
            }

            // With grant history cleared, A takes Gate for its first grant and blocks, so B's
            // first grant must wait on Gate without calling the server.
            ClearLeases();
            pending = new TaskCompletionSource<Dictionary<String, Object>>();
            aCalls = bCalls = 0;
            aTask = EnsureCoreAsync(shopA, CancellationToken.None, false, request, () => ticks);
            Task firstOrderControl = EnsureCoreAsync(shopB, CancellationToken.None,
                false, request, () => ticks);
            try
            {
                if (firstOrderControl.IsCompleted || bCalls != 0)
                {
                    throw new Exception("First grants must preserve global quota ordering");
                }
            }
            finally { pending.TrySetResult(response); }
            if (!Task.WhenAll(aTask, firstOrderControl).Wait(2000) || bCalls != 1)
            {
                throw new Exception("First grant queue must drain");
            }

            // A's renewal starts, then ClearLeases bumps the generation before the response
            // arrives, so the late response must be refused and nothing stored.
            ticks = ticks.Add(TimeSpan.FromSeconds(300));
            pending = new TaskCompletionSource<Dictionary<String, Object>>();
            aTask = EnsureCoreAsync(shopA, CancellationToken.None, false, request, () => ticks);
            SemaphoreSlim keyGate = GateFor(DorberelRuntimeAuthorization.ShopAuthorizationIdentity + ":" + shopA.ShopId);
            ClearLeases();
            pending.TrySetResult(response);
            ExpectDenied(() => aTask.GetAwaiter().GetResult(),
                "A response from before clear/release cannot restore a lease");
            lock (Leases)
            {
                if (Leases.Count != 0 || GrantedKeys.Count != 0)
                {
                    throw new Exception("Clear must invalidate leases and grant history");
                }
            }
            if (!Object.ReferenceEquals(keyGate,
                GateFor(DorberelRuntimeAuthorization.ShopAuthorizationIdentity + ":" + shopA.ShopId)))
            {
                throw new Exception("Clear must not split a key's in-flight semaphore");
            }

            // The test holds Gate, and B is no longer granted after the clear, so it has to wait
            // on Gate until the 60 ms cancellation fires.
            Gate.Wait();
            try
            {
                using (var cancellation = new CancellationTokenSource(60))
                {
                    Boolean cancelled = false;
                    try
                    {
                        EnsureCoreAsync(shopB, cancellation.Token, false,
                            grantRequest, () => ticks).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) { cancelled = true; }
                    if (!cancelled) { throw new Exception("Cleared grant must re-enter the global first-grant queue"); }
                }
            }
            finally { Gate.Release(); }
            warm(shopA).GetAwaiter().GetResult();
            // Removing the feature must fail the call even though A holds a fresh lease, because
            // RequireCurrentIdentity runs before the cached lease is trusted.
            grant.FeatureCodes.Clear();
            DorberelRuntimeAuthorization.Grant(grant);
            ExpectDenied(() => warm(shopA).GetAwaiter().GetResult(),
                "Feature removal immediately overrides cached leases");
            grant.FeatureCodes.Add("QIANCHUAN_ACCOUNT_BINDING");
            DorberelRuntimeAuthorization.Grant(grant);
            // A 409 selection-required refusal on renewal must clear A's lease and grant history
            // through the catch in EnsureCoreAsync.
            ticks = ticks.Add(TimeSpan.FromSeconds(300));
            var denied = new TaskCompletionSource<Dictionary<String, Object>>();
            denied.SetException(new DorberelShopAccessException(
                "SHOP_SELECTION_REQUIRED", "QA revoked slot", 409));
            ExpectDenied(() => EnsureCoreAsync(shopA, CancellationToken.None,
                false, (path, body, token) => denied.Task, () => ticks).GetAwaiter().GetResult(),
                "Server slot revocation must reject renewal");
            lock (Leases)
            {
                if (GrantedKeys.Count != 0 || Leases.Count != 0)
                {
                    throw new Exception(
                        "Server authorization rejection must clear that key's grant history");
                }
            }
            Console.WriteLine("PASS shop lease concurrency: independent renewal, single-key coalescing, first-grant ordering, clear race, cancellation, feature/slot revocation");
        }

        /// <summary>
        /// Exercises denial storage: coalescing of concurrent refusals, isolation per shop,
        /// explicit retry, stale refusals, transient statuses and expiry of the two-second window.
        /// </summary>
        static void RunDenialTests()
        {
            ClearLeases();
            var shop = new AccountSession { ShopId = "300001", ShopName = "示例店铺A" };
            var other = new AccountSession { ShopId = "300002", ShopName = "示例店铺B" };
            TimeSpan ticks = TimeSpan.Zero;
            Int32 calls = 0;
            var pending = new TaskCompletionSource<Dictionary<String, Object>>();
            Func<String, Dictionary<String, Object>, CancellationToken,
                Task<Dictionary<String, Object>>> request =
                    (path, body, token) => { calls++; return pending.Task; };
            Func<Task> check = () => EnsureCoreAsync(shop, CancellationToken.None,
                false, request, () => ticks);
            // Twenty concurrent checks share one request. The rest queue on the key semaphore and
            // then hit the stored denial.
            Task[] flights = Enumerable.Range(0, 20).Select(i => check()).ToArray();
            pending.SetException(new DorberelShopAccessException(
                "SHOP_LIMIT_REACHED", "示例拒绝", 409));
            foreach (Task flight in flights)
            {
                ExpectDenied(() => flight.GetAwaiter().GetResult(),
                    "Every waiter must receive the denial");
            }
            if (calls != 1 ||
                PauseReason(shop) !=
                    "名额已满，请在添加流程内核对已占用项，确认释放后继续" ||
                PauseReason(other) != "")
            {
                throw new Exception(
                    "Denial must be shared and isolated per shop");
            }
            // One second later is still inside the two-second window, so no request is made.
            ticks = TimeSpan.FromSeconds(1);
            ExpectDenied(() => check().GetAwaiter().GetResult(),
                "Concurrent refusals must be briefly coalesced");
            if (calls != 1)
            {
                throw new Exception("Automatic request escaped pause");
            }

            String key = AccessKey(DorberelRuntimeAuthorization.ShopAuthorizationIdentity, AccountAccessId(shop));
            // Removing the denial makes the next check reach the server at once.
            RetryDeniedKey(key, ticks);
            request = (path, body, token) =>
            {
                calls++;
                return Task.FromResult(new Dictionary<String, Object>
                { { "leaseSeconds", 30 } });
            };
            check().GetAwaiter().GetResult();
            if (calls != 2 || PauseReason(shop) != "")
            {
                throw new Exception("Explicit retry must immediately query the server");
            }

            // 旧选择窗口的失败请求即使在新选择后才返回，也不能重新暂停它。
            ClearLeases();
            pending = new TaskCompletionSource<Dictionary<String, Object>>();
            request = (path, body, token) =>
            {
                calls++;
                return pending.Task;
            };
            // The check is in flight when ClearLeases bumps the generation, so its refusal must
            // reach the caller without being stored.
            Task late = check();
            ClearLeases();
            pending.SetException(new DorberelShopAccessException(
                "SHOP_LIMIT_REACHED", "示例旧拒绝", 409));
            ExpectDenied(() => late.GetAwaiter().GetResult(),
                "Late denial must still fail its caller");
            if (PauseReason(shop) != "")
            {
                throw new Exception("Old generation must not re-pause a new selection");
            }

            pending = new TaskCompletionSource<Dictionary<String, Object>>();
            pending.SetException(new DorberelShopAccessException("NETWORK", "示例网络失败", 503));
            ExpectDenied(() => check().GetAwaiter().GetResult(),
                "Temporary error must fail the call");
            if (PauseReason(shop) != "")
            {
                throw new Exception("Temporary errors must not pause a shop");
            }

            // 未来新增的 409 选择态也必须集中暂停，不需要复制每个错误码。
            pending = new TaskCompletionSource<Dictionary<String, Object>>();
            pending.SetException(new DorberelShopAccessException(
                "FUTURE_DENIAL", "示例拒绝", 409));
            ExpectDenied(() => check().GetAwaiter().GetResult(),
                "Unknown 409 must pause too");
            if (PauseReason(shop) == "")
            {
                throw new Exception("Unknown 409 escaped pause");
            }

            // 一次成功选择/租约拉取会替代选择态。
            ClearLeases();
            if (PauseReason(shop) != "")
            {
                throw new Exception("Successful selection/session change must clear pause");
            }

            // HTTP 状态优先于服务端业务码：408/429/5xx 的传输失败不能被解释为
            // 店铺未授权。
            foreach (Int32 status in new[] { 0, 408, 429, 500, 503, 504 })
            foreach (String code in new[] { "SHOP_SELECTION_REQUIRED",
                                            "SHOP_LIMIT_REACHED",
                                            "MEMBERSHIP_REQUIRED" })
            {
                // Eighteen status and code pairs. Each must fail the call, store no pause and
                // report none of the pause flags, and then a successful check must pass.
                ClearLeases();
                request = (path, body, token) =>
                {
                    var transport = new TaskCompletionSource<Dictionary<String, Object>>();
                    transport.SetException(new DorberelShopAccessException(
                        code, "授权已取消", status));
                    return transport.Task;
                };
                ExpectDenied(() => check().GetAwaiter().GetResult(),
                    "Transport failure must reach its caller");
                var transient = new DorberelShopAccessException(
                    code, "授权已取消", status);
                if (PauseReason(shop) != "" || transient.RequiresSelection ||
                    transient.IsReleased || transient.PausesSync)
                {
                    throw new Exception(
                        "Transient transport status must override refusal-shaped business code");
                }
                request = (path, body, token) => Task.FromResult(new Dictionary<String, Object>
                { { "leaseSeconds", 30 } });
                check().GetAwaiter().GetResult();
            }
            ClearLeases();
            ticks = TimeSpan.Zero;
            request = (path, body, token) =>
            {
                var refused = new TaskCompletionSource<Dictionary<String, Object>>();
                refused.SetException(new DorberelShopAccessException(
                    "SHOP_LIMIT_REACHED", "示例拒绝", 409));
                return refused.Task;
            };
            ExpectDenied(() => check().GetAwaiter().GetResult(),
                "Genuine 409 must still reject");

            // 之后服务端授权成功时，自动复查必须清除旧的拒绝，不能被瞬时 409 永久锁住。
            ticks = TimeSpan.FromSeconds(3);
            request = (path, body, token) => Task.FromResult(new Dictionary<String, Object>
            { { "leaseSeconds", 30 } });
            // At 3 s the two-second window from tick 0 has passed, so the check reaches the server
            // and its success removes the stored refusal.
            check().GetAwaiter().GetResult();
            if (PauseReason(shop) != "")
            {
                throw new Exception("Successful automatic recheck must clear old refusal");
            }
            ClearLeases();
            Console.WriteLine("PASS shop denial: coalescing, immediate manual recheck, later automatic recheck, 18 mixed transport/business cases, stale response and real refusal");
        }

        /// <summary>
        /// Asserts the message the exception builds from code, server text and status, for seven
        /// 409 cases and one 503 case.
        /// </summary>
        static void RunDenialMessageTests()
        {
            String[][] cases = {
            new[]{"SHOP_LIMIT_REACHED","slots full","名额已满，请在添加流程内核对已占用项，确认释放后继续"},
            new[]{"SHOP_SELECTION_REQUIRED","此店铺已取消使用授权，请在店铺选择窗口重新选择","已被释放，来源未知"},
            new[]{"SHOP_SELECTION_REQUIRED","套餐店铺名额已变化，请重新选择允许使用的店铺","套餐店铺名额已变化，请重新选择允许使用的店铺"},
            new[]{"SHOP_SELECTION_REQUIRED","selection required","请先选择允许使用的店铺，再同步数据"},
            new[]{"SHOP_ACCESS_CONFLICT","conflict","店铺授权名单已变化，请重新打开选择窗口并确认"},
            new[]{"SHOP_ACCESS_REFRESH_REQUIRED","revision required","请重新打开选择窗口，确认需要取消的店铺后再提交"},
            new[]{"UNKNOWN","opaque denial","店铺使用授权被拒绝，已暂停同步，请重新选择店铺"}};
            foreach (String[] item in cases)
            {
                if (new DorberelShopAccessException(item[0], item[1], 409).Message != item[2])
                {
                    throw new Exception("Wrong Chinese denial message");
                }
            }
            if (new DorberelShopAccessException("NETWORK", "网络暂时不可用",
                503).Message != "服务维护中，已有数据已保留，恢复后自动重试")
            {
                throw new Exception("Transient message must remain distinct");
            }
            Console.WriteLine("PASS shop denial messages: 8 synthetic cases");
        }

        /// <summary>
        /// Passes when the action throws InvalidOperationException or a derived type. Normal
        /// completion fails with the assertion text, and other exception types propagate.
        /// </summary>
        static void ExpectDenied(Action action, String assertion)
        {
            try
            {
                action();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            throw new Exception(assertion);
        }

        /// <summary>
        /// Extracts the selection revision from a status response. Anything other than 64 lowercase
        /// hex characters, including a missing field, throws.
        /// </summary>
        internal static String SelectionRevision(Dictionary<String, Object> status)
        {
            Object value;
            String revision = status.TryGetValue("revision", out value)
                ? Convert.ToString(value) : "";
            if (!Regex.IsMatch(revision ?? "", "^[a-f0-9]{64}$"))
            {
                throw new InvalidOperationException("未取得店铺授权版本，请关闭窗口后重新选择。");
            }
            return revision;
        }

        internal static Task<Boolean> SelectAsync(
            IEnumerable<Dictionary<String, Object>> shops,
            String identity)
        {
            return SelectCoreAsync(shops, identity, RequestAsync);
        }

        static async Task<Boolean> SelectCoreAsync(
            IEnumerable<Dictionary<String, Object>> shops,
            String identity,
            Func<String, Dictionary<String, Object>, CancellationToken,
                Task<Dictionary<String, Object>>> request)
        {
            // Identity is checked on entry, after waiting on Gate and after the response, so a
            // sign-out at any point aborts before local state changes.
            RequireCurrentIdentity(identity);
            // Duplicate shop ids collapse to their first entry by ordinal comparison. An empty
            // result returns false without a request.
            Dictionary<String, Object>[] requested = shops.GroupBy(
                x => Convert.ToString(x["shopId"]), StringComparer.Ordinal)
                .Select(x => x.First()).ToArray();
            if (requested.Length == 0) { return false; }
            foreach (Dictionary<String, Object> shop in requested)
            {
                ValidateShopId(Convert.ToString(shop["shopId"]));
            }
            // The 15-second deadline covers both the wait on Gate and the request.
            using (var deadline = new CancellationTokenSource(15000))
            {
                await Gate.WaitAsync(deadline.Token).ConfigureAwait(false);
                try
                {
                    RequireCurrentIdentity(identity);
                    var page = await request("/v1/shop-access/select",
                        new Dictionary<String, Object> { { "shops", requested },
                            { "mode", "add" } }, deadline.Token).ConfigureAwait(false);
                    RequireCurrentIdentity(identity);
                    Object value;
                    Object[] data = page != null && page.TryGetValue(
                        "authorizedShops", out value) ? value as Object[] : null;
                    var ids = new HashSet<String>(((data ?? new Object[0]))
                        .OfType<Dictionary<String, Object>>()
                        .Where(x => x.ContainsKey("shopId"))
                        .Select(x => Convert.ToString(x["shopId"])),
                        StringComparer.Ordinal);
                    // Every requested shop must appear in authorizedShops; otherwise no local
                    // state changes and the caller is told to recheck.
                    if (requested.Any(x => !ids.Contains(Convert.ToString(x["shopId"]))))
                    {
                        throw new InvalidOperationException(
                            "未确认店铺名额恢复成功，已有数据已保留，请重新查看名额状态。");
                    }
                    // Drops cached leases, denials and notices for the selected shops and bumps
                    // the generation, so the next EnsureAsync asks the server afresh.
                    InvalidateShops(identity,
                        requested.Select(x => Convert.ToString(x["shopId"])));
                    return true;
                }
                finally { Gate.Release(); }
            }
        }

        /// <summary>
        /// Uses the same id pattern as EnsureCoreAsync: 3 to 32 digits, or creator_ plus 6 to 32
        /// digits.
        /// </summary>
        static void ValidateShopId(String shopId)
        {
            if (!Regex.IsMatch(shopId ?? "", "^(?:\\d{3,32}|creator_\\d{6,32})$"))
            {
                throw new InvalidOperationException(
                    "店铺身份尚未确认，请先完成登录。");
            }
        }

        /// <summary>
        /// Returns the invariant-culture string for key, or an empty string when the dictionary is
        /// null or lacks the key.
        /// </summary>
        static String Text(Dictionary<String, Object> value, String key)
        {
            Object item;
            return value != null && value.TryGetValue(key, out item)
                ? Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture)
                : "";
        }

        /// <summary>
        /// Returns the nested object for key, or null when it is missing or not an object. Text on
        /// that null gives an empty string, so lookups can chain.
        /// </summary>
        static Dictionary<String, Object> Child(
            Dictionary<String, Object> value,
            String key)
        {
            Object item;
            return value != null && value.TryGetValue(key, out item)
                ? item as Dictionary<String, Object> : null;
        }

        /// <summary>
        /// Wraps the real request so confirm runs a second time, after Gate is taken and just
        /// before sending. The caller's cancellation and the 15-second deadline both apply to the
        /// request.
        /// </summary>
        internal static Task<Boolean> ReleaseExplicitlyAsync(
            String shopId,
            String identity,
            Func<Boolean> confirm,
            CancellationToken cancellation)
        {
            return ReleaseCoreAsync(
                shopId,
                identity,
                confirm,
                async (path, body, deadline) =>
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Declining this second prompt cancels without sending.
                    if (!confirm()) { throw new OperationCanceledException(); }
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellation, deadline))
                    {
                        return await RequestAsync(path, body, linked.Token)
                            .ConfigureAwait(false);
                    }
                });
        }

        /// <summary>
        /// Releases one shop. After confirmation it sends the release under Gate and accepts it
        /// only when the returned authorizedShops list no longer contains the shop.
        /// </summary>
        static async Task<Boolean> ReleaseCoreAsync(
            String shopId,
            String identity,
            Func<Boolean> confirm,
            Func<String, Dictionary<String, Object>, CancellationToken,
                Task<Dictionary<String, Object>>> request)
        {
            ValidateShopId(shopId);
            RequireCurrentIdentity(identity);
            if (!confirm()) { return false; }
            RequireCurrentIdentity(identity);
            using (var deadline = new CancellationTokenSource(15000))
            {
                await Gate.WaitAsync(deadline.Token).ConfigureAwait(false);
                try
                {
                    RequireCurrentIdentity(identity);
                    var body = new Dictionary<String, Object> { { "shopId", shopId } };
                    Boolean historyAttempted;
                    // The entry tag is added only for identities whose release-history endpoint
                    // has answered with schema version 1.
                    lock (Leases)
                    {
                        historyAttempted = HistorySupported.Contains(
                            AccessKey(identity, "history"));
                        if (historyAttempted)
                        {
                            body["entry"] = "explicit_release";
                        }
                    }
                    var page = await request("/v1/shop-access/release", body,
                        deadline.Token).ConfigureAwait(false);
                    RequireCurrentIdentity(identity);
                    Object value;
                    Object[] data = page != null && page.TryGetValue(
                        "authorizedShops", out value) ? value as Object[] : null;
                    // A missing list is treated like a list that still contains the shop, so
                    // nothing local changes.
                    if (data == null || data.OfType<Dictionary<String, Object>>()
                        .Any(x => Text(x, "shopId") == shopId))
                    {
                        throw new InvalidOperationException(
                            "未确认名额释放成功，未继续操作，请重新查看名额状态。");
                    }
                    // After invalidation, a synthetic released refusal is stored. EnsureAsync then
                    // pauses the shop and PauseReason can show a release notice. The two-second
                    // window keeps automatic checks off the server briefly.
                    InvalidateShops(identity, new[] { shopId });
                    lock (Leases)
                    {
                        Denials[AccessKey(identity, shopId)] =
                            new Denial
                            {
                                Error = new DorberelShopAccessException(
                                    "SHOP_SELECTION_REQUIRED",
                                    "已被释放，来源未知", 409),
                                RetryAfter = Clock.Elapsed.Add(TimeSpan.FromSeconds(2))
                            };
                    }
                    return true;
                }
                finally { Gate.Release(); }
            }
        }

        /// <summary>
        /// Fetches the release source for a released shop at most once per stored denial, and
        /// stores it as the shop's notice.
        /// </summary>
        internal static async Task ReadReleaseNoticeAsync(AccountSession session)
        {
            if (session == null) { return; }
            String sessionShop = AccountAccessId(session), identity =
                DorberelRuntimeAuthorization.ShopAuthorizationIdentity,
                key = AccessKey(identity, sessionShop);
            Denial denial;
            lock (Leases)
            {
                // Returns when a notice already exists, including the placeholder set by a
                // concurrent caller, or when the stored denial is not a release.
                if (ReleaseNotices.ContainsKey(key) ||
                    !Denials.TryGetValue(key, out denial) ||
                    !denial.Error.IsReleased)
                {
                    return;
                }
                // 先占位为「来源未知」：总是可解释真实状态，且防止并发重复读取。
                ReleaseNotices[key] = "已被释放，来源未知";
            }
            // The request runs outside the lock. An identity change, or a session that now points
            // at another shop, discards the result.
            String notice = await ReadReleaseHistoryAsync(sessionShop, identity)
                .ConfigureAwait(false);
            if (!DorberelRuntimeAuthorization.MatchesIdentity(identity) ||
                AccountAccessId(session) != sessionShop)
            {
                return;
            }
            lock (Leases)
            {
                // Stores the notice only if the same denial object is still current; a clear or a
                // new refusal in the meantime keeps the newer state.
                if (Denials.TryGetValue(key, out Denial currentDenial) &&
                    Object.ReferenceEquals(currentDenial, denial))
                {
                    ReleaseNotices[key] = notice;
                }
            }
        }

        internal static Task<String> ReadReleaseHistoryAsync(
            String shopId, String identity)
        {
            return ReadReleaseHistoryCoreAsync(shopId, identity, RequestAsync);
        }

        static async Task<String> ReadReleaseHistoryCoreAsync(
            String shopId,
            String identity,
            Func<String, Dictionary<String, Object>, CancellationToken,
                Task<Dictionary<String, Object>>> request)
        {
            ValidateShopId(shopId);
            RequireCurrentIdentity(identity);
            // History support is tracked per identity rather than per shop, through the
            // pseudo-shop history.
            String key = AccessKey(identity, "history");
            lock (Leases)
            {
                // Once history is marked unavailable, no request is made.
                if (HistoryUnavailable.Contains(key)) { return "已被释放，来源未知"; }
            }
            try
            {
                // History gets a shorter 3-second deadline, and a timeout falls back to the
                // unknown-source text.
                using (var deadline = new CancellationTokenSource(3000))
                {
                    var response = await request("/v1/shop-access/release-history",
                        new Dictionary<String, Object> {
                            { "shopId", shopId }, { "limit", 1 } },
                        deadline.Token).ConfigureAwait(false);
                    RequireCurrentIdentity(identity);
                    // The response must echo the shop and schema version 1; anything else gives
                    // the unknown-source text without marking support.
                    if (Text(response, "shopId") != shopId ||
                        Text(response, "schemaVersion") != "1")
                    {
                        return "已被释放，来源未知";
                    }
                    // Marks the identity as supporting history, which enables the entry tag on
                    // later releases.
                    lock (Leases) { HistorySupported.Add(key); }
                    return FormatReleaseHistory(response);
                }
            }
            catch (DorberelShopAccessException error)
            {
                // 只有 404 才永久标记为不支持；瞬时 5xx 不写入缓存。
                if (error.StatusCode == 404 &&
                    DorberelRuntimeAuthorization.MatchesIdentity(identity))
                {
                    lock (Leases) { HistoryUnavailable.Add(key); }
                }
            }
            catch (OperationCanceledException) { }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
            // Every failure path ends here with the fixed released, source-unknown text.
            return "已被释放，来源未知";
        }

        /// <summary>
        /// Maps a history response to display text. The active and unselected statuses get fixed
        /// prompts, released builds a time and a source, and any other status gives the
        /// unknown-source text.
        /// </summary>
        internal static String FormatReleaseHistory(
            Dictionary<String, Object> response)
        {
            String status = Text(response, "status");
            if (status == "active")
            {
                return "共享名额已恢复，请点击一键恢复刷新本机状态";
            }
            if (status == "unselected")
            {
                return "该店尚未占用名额，请点击一键恢复选择此店";
            }
            if (status != "released") { return "已被释放，来源未知"; }

            Dictionary<String, Object> release = Child(response, "lastRelease");
            Dictionary<String, Object> source = Child(release, "source");
            String time = "时间未知";
            String encoded = Text(release, "occurredAt");
            DateTimeOffset parsed;
            // A time is shown only when the server marks it as UTC and the string ends in Z. It is
            // then converted to local time.
            if (Text(release, "timeSource") == "server_utc" &&
                encoded.EndsWith("Z", StringComparison.Ordinal) &&
                DateTimeOffset.TryParse(encoded,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out parsed))
            {
                time = parsed.ToLocalTime()
                    .ToString("yyyy-MM-dd HH:mm:ss");
            }
            String label = Text(source, "label");
            Object current;
            // A label must be the computer prefix followed by exactly twelve hex characters;
            // otherwise it is replaced. A valid label is wrapped as this machine or another
            // computer only when isCurrentDevice is a real Boolean.
            if (!Regex.IsMatch(label, "^电脑 [A-Fa-f0-9]{12}$"))
            {
                label = "来源未知";
            }
            else if (source.TryGetValue("isCurrentDevice", out current) &&
                current is Boolean)
            {
                label = ((Boolean)current ? "本机（" : "另一台电脑（") +
                    label + "）";
            }
            // With neither time nor source known, the plain released text is returned. Otherwise
            // both parts appear, and either may be its unknown placeholder.
            return time == "时间未知" && label == "来源未知"
                ? "已被释放，来源未知" : "已被释放；释放时间：" + time +
                    "；来源：" + label;
        }
    }
}
