/*
 * Supplies a bearer access token for the current login scope and caches it until a renewal point
 * set from the token's lifetime. GetAccessTokenAsync lets one refresh run at a time through a
 * semaphore. It calls the issue delegate, retrying once after a 401, then checks the response
 * fields and stores the token, owner scope and renewal time under a lock. Reject, AssertCurrent
 * and RenewIfAcquiredAsync work on that same cached state, so the fields stay guarded by
 * lock(this) even outside the semaphore. Without an injected clock, elapsed time comes from a
 * stopwatch started at construction.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal sealed class LoginQianchuanIdentityProvider : IQianchuanIdentityProvider, IRenewableQianchuanIdentity
    {
        private readonly Func<CancellationToken, Task<Dictionary<string, object>>> issue;
        private readonly Func<string> scope;
        private readonly Func<TimeSpan> clock;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private string cached; private string owner; private TimeSpan renewAt;
        public bool IsTest { get { return false; } }
        internal LoginQianchuanIdentityProvider(Func<CancellationToken, Task<Dictionary<string, object>>> issue, Func<string> scope, Func<TimeSpan> clock = null)
        { this.issue = issue; this.scope = scope; var watch = System.Diagnostics.Stopwatch.StartNew(); this.clock = clock ?? (() => watch.Elapsed); }
        /// <summary>
        /// Clears the cache only when the rejected token is still the cached one, so a newer token
        /// fetched in the meantime survives.
        /// </summary>
        public void Reject(string token) { lock (this) if (cached == token) cached = null; }
        public async Task<string> GetAccessTokenAsync(CancellationToken cancellation)
        {
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                var current = scope(); if (string.IsNullOrEmpty(current)) { lock (this) { cached = null; owner = null; } throw new OfficialApiException("LOGIN_REQUIRED", 401, 0); }
                // A cached token is reused only for the same scope and before renewAt; otherwise
                // it is dropped before fetching a new one.
                lock (this) if (owner == current && cached != null && clock() < renewAt) return cached; else cached = null;
                var acquired = clock(); Dictionary<string, object> root = null;
                // The loop retries once on a 401 unless the code marks an expired membership; a
                // second 401 is thrown.
                for (int attempt = 0; attempt < 2; attempt++) {
                    try { root = await issue(cancellation).ConfigureAwait(false); break; }
                    catch (OfficialApiException e) { if (e.Status == 401 && attempt == 0 && e.Code != "MEMBERSHIP_EXPIRED" && e.Code != "MEMBER_EXPIRED") continue; throw Availability(e); }
                    catch (OperationCanceledException) { if (cancellation.IsCancellationRequested) throw; throw new OfficialApiException("TIMEOUT", 0, 0); }
                    catch (HttpRequestException) { throw new OfficialApiException("NETWORK", 0, 0); }
                }
                cancellation.ThrowIfCancellationRequested();
                // The scope may change during the await, and caching the token then would bind it
                // to the wrong login.
                if (scope() != current) throw new OfficialApiException("LOGIN_CHANGED", 401, 0);
                var token = OfficialJson.Text(root, "access_token"); int seconds;
                if (string.IsNullOrWhiteSpace(token) || OfficialJson.Text(root, "token_type") != "Bearer" || OfficialJson.Text(root, "scope") != "qianchuan:read" || !int.TryParse(OfficialJson.Text(root, "expires_in"), out seconds) || seconds < 2) throw new OfficialApiException("INVALID_RESPONSE", 0, 0);
                // Renewal comes before expiry, by a fifth of the lifetime but at most 60 seconds,
                // and never later than 240 seconds: 3600 gives 240, 100 gives 80, 2 gives 2.
                var safe = Math.Min(240, Math.Max(1, seconds - Math.Min(60, seconds / 5)));
                // If the issue call took longer than the safe window, the token would already be
                // due for renewal, so this counts as a timeout.
                if (clock() >= acquired + TimeSpan.FromSeconds(safe)) throw new OfficialApiException("TIMEOUT", 0, 0);
                lock (this) { cached = token; owner = current; renewAt = acquired + TimeSpan.FromSeconds(safe); }
                return token;
            }
            finally { gate.Release(); }
        }
        /// <summary>
        /// A scope change clears the cache and reports LOGIN_CHANGED; a missing or different token
        /// reports IDENTITY_EXPIRED.
        /// </summary>
        internal void AssertCurrent(string token = null) { lock (this) { if (owner != null && owner != scope()) { cached = null; owner = null; throw new OfficialApiException("LOGIN_CHANGED", 401, 0); } if (owner == null || cached == null || (token != null && cached != token)) throw new OfficialApiException("IDENTITY_EXPIRED", 401, 0); } }
        internal async Task RenewIfAcquiredAsync(CancellationToken cancellation)
        {
            // Nothing is fetched unless an owner scope is recorded, so this never starts a first
            // login.
            lock (this) if (owner == null) return;
            await GetAccessTokenAsync(cancellation).ConfigureAwait(false);
        }
        internal static OfficialApiException Availability(OfficialApiException error) { return error; }
    }
}
