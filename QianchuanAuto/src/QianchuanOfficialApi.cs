/*
 * Talks to the official reporting service over HTTP with a bearer token from the identity
 * provider: it fetches authorization tickets and reads the account list, per-account reports and
 * plan lists. Each request gets a fresh token and a fresh HttpClient. After a 401 the token is
 * rejected and the request is retried once, and failures become OfficialApiException codes. Reads
 * share two concurrency slots and one cooldown deadline, so a rate-limit reply pauses every later
 * read. Successful read responses must echo the requested account and dates, or contain an
 * accounts collection, before they are returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace QianchuanAuto {
    sealed class QianchuanOfficialApi {
        private readonly IQianchuanIdentityProvider identity;
        private readonly Uri endpoint;
        /// <summary>
        /// Caps concurrent reads at two. A read holds its slot while it waits out the cooldown, not
        /// only while its request is in flight.
        /// </summary>
        private readonly SemaphoreSlim querySlots = new SemaphoreSlim(2, 2);
        private readonly object queryCooldownLock = new object();
        /// <summary>
        /// Shared UTC deadline before which no read may start. It is guarded by queryCooldownLock
        /// and only ever moved later.
        /// </summary>
        private DateTime queryRetryAt;

        internal QianchuanOfficialApi(IQianchuanIdentityProvider identity, Uri endpoint) {
            // A test identity may only target plain HTTP on 127.0.0.1. Any other identity must use
            // exactly the production endpoint URI, so the two environments cannot be mixed.
            if (identity.IsTest ? endpoint.Scheme != Uri.UriSchemeHttp || endpoint.Host != "127.0.0.1" :
                endpoint.AbsoluteUri != OfficialApiFeature.ProductionEndpoint) throw new InvalidOperationException("身份与服务环境不匹配。");
            this.identity = identity; this.endpoint = endpoint;
        }
        internal async Task<Uri> GetAuthorizationUrlAsync(CancellationToken cancellation) {
            QianchuanAuthorizationTicket ticket = await GetAuthorizationTicketAsync(cancellation).ConfigureAwait(false); return ticket.Url;
        }
        internal async Task<QianchuanAuthorizationTicket> GetAuthorizationTicketAsync(CancellationToken cancellation) {
            if (!OfficialApiFeature.Enabled) throw new OfficialApiException("FEATURE_IN_BETA",0,0);
            try {
                // The first pass may end early after a 401, once the renewable identity has
                // rejected the stale token, so the second pass fetches a new one. On the second
                // pass a 401 falls through to the error handling below.
                for (int attempt = 0;attempt<2;attempt++) {
                    string token = await identity.GetAccessTokenAsync(cancellation).ConfigureAwait(false);
                    using (HttpClient client = HttpClientFactory()) using (HttpRequestMessage request=new HttpRequestMessage(HttpMethod.Post,new Uri(endpoint,"oauth/ticket"))) {
                        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);request.Content=new StringContent("{}",Encoding.UTF8,"application/json");
                        using (HttpResponseMessage response=await client.SendAsync(request,cancellation).ConfigureAwait(false)) {
                            int status = (int)response.StatusCode;
                            if (status == 401 && identity is IRenewableQianchuanIdentity renewable) {
                                renewable.Reject(token);
                                if (attempt == 0) continue;
                            }
                            // 404 and 5xx responses fail before the body is read.
                            if (status == 404 || status >= 500) throw new OfficialApiException("HTTP_ERROR",status,0);
                            Dictionary<string,object> envelope;
                            try { envelope=OfficialJson.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)); }
                            catch { throw new OfficialApiException(response.IsSuccessStatusCode?"INVALID_RESPONSE":"HTTP_ERROR",status,0); }
                            if (status != 200) {
                                // Retry delay comes from the body's retryAfter, defaulting to 30
                                // seconds, and a Retry-After header overrides it. A 2.3-second
                                // delta rounds up to 3. A past date gives a negative value, which
                                // the clamp raises to 1, and the upper bound is one day (86400 s).
                                int retrySeconds; if (!int.TryParse(OfficialJson.Text(envelope,"retryAfter"),out retrySeconds)) retrySeconds=30;
                                if (response.Headers.RetryAfter != null) {
                                    if (response.Headers.RetryAfter.Delta.HasValue) retrySeconds=(int)Math.Ceiling(response.Headers.RetryAfter.Delta.Value.TotalSeconds);
                                    else if (response.Headers.RetryAfter.Date.HasValue) retrySeconds=(int)Math.Ceiling((response.Headers.RetryAfter.Date.Value-DateTimeOffset.UtcNow).TotalSeconds);
                                }
                                throw OfficialApiException.FromResponse(envelope,status,Math.Max(1,Math.Min(86400,retrySeconds)));
                            }
                            LoginQianchuanIdentityProvider renewableIdentity = identity as LoginQianchuanIdentityProvider;
                            // The token that produced this response is passed back to the login
                            // provider before the ticket is built from it.
                            if (renewableIdentity != null) renewableIdentity.AssertCurrent(token);
                            string ticketValue = OfficialJson.Text(envelope,"ticket"); int expiresIn;
                            // A ticket equal to the bearer token, or a missing, non-numeric or
                            // non-positive expiresIn, is treated as a malformed reply.
                            if (ticketValue==token || !int.TryParse(OfficialJson.Text(envelope,"expiresIn"),out expiresIn) || expiresIn<=0) throw new OfficialApiException("INVALID_RESPONSE",0,0);
                            // The issue time is stamped locally at receipt, so expiresIn counts
                            // from when this client got the response.
                            return new QianchuanAuthorizationTicket(QianchuanAuthorizationFlow.ValidateUrl(
                                ticketValue,OfficialJson.Text(envelope, "authorizeUrl")),expiresIn,DateTime.UtcNow);
                        }
                    }
                }
                throw new OfficialApiException("LOGIN_REQUIRED",401,0);
            } catch (TaskCanceledException) { if (cancellation.IsCancellationRequested) throw; throw new OfficialApiException("TIMEOUT",0,0); }
            catch (HttpRequestException) { throw new OfficialApiException("NETWORK",0,0); }
        }
        /// <summary>
        /// Only a login-based identity has anything to renew. Every other identity gets an already
        /// completed task.
        /// </summary>
        internal Task MaintainIdentityAsync(CancellationToken cancellation) {
            LoginQianchuanIdentityProvider login = identity as LoginQianchuanIdentityProvider;
            return login==null?Task.FromResult(0):login.RenewIfAcquiredAsync(cancellation);
        }
        /// <summary>
        /// Replaceable per instance. Callers dispose each client right after one request.
        /// </summary>
        internal Func<HttpClient> HttpClientFactory = CreateHttpClient;
        internal static HttpClient CreateHttpClient() {
            // Redirects, cookies and proxies are all disabled. Responses larger than 4 MiB
            // (4194304 bytes) fail instead of being buffered.
            HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false,UseCookies = false,UseProxy = false });
            client.Timeout = TimeSpan.FromSeconds(20); client.MaxResponseContentBufferSize = 4194304; return client;
        }
        internal static void Validate(string account, DateTime start, DateTime end) {
            // Account ids must be 6 to 32 ASCII digits. Null is checked as an empty string, so it
            // fails too.
            if (!Regex.IsMatch(account ?? "", "^\\d{6,32}$")) throw new OfficialApiException("INVALID_ACCOUNT", 0, 0);
            // Today is taken as UTC plus eight hours, a fixed offset with no time-of-day
            // component.
            DateTime shanghaiToday = DateTime.UtcNow.AddHours(8).Date;
            // Start may not follow end, and the span may be at most 30 days apart (31 calendar
            // days inclusive). End may not be after today, and start may not be earlier than 179
            // days before today.
            if (start.Date > end.Date || (end.Date - start.Date).Days > 30
                || end.Date > shanghaiToday || start.Date < shanghaiToday.AddDays(-179)) throw new OfficialApiException("INVALID_DATE_RANGE",0,0);
        }
        internal Task<Dictionary<string, object>> AccountsAsync(CancellationToken cancellation) {
            // A null account makes the core read require an accounts collection instead of the
            // account and date echo.
            return ReadOperationAsync(new Uri(endpoint, "accounts").AbsoluteUri, null, default(DateTime), default(DateTime), cancellation);
        }
        internal Task<Dictionary<string, object>> ReadAsync(string account, DateTime start, DateTime end, CancellationToken cancellation) {
            Validate(account, start, end);
            // The per-account report is served from the endpoint URI itself, with only a query
            // string appended.
            string url = endpoint.AbsoluteUri + "?advertiser_id=" + Uri.EscapeDataString(account)
                + "&start=" + start.ToString("yyyy-MM-dd") + "&end=" + end.ToString("yyyy-MM-dd");
            return ReadOperationAsync(url, account, start, end, cancellation);
        }
        internal Task<Dictionary<string, object>> PlansBatchAsync(DateTime start, DateTime end, CancellationToken cancellation) {
            // The fixed six-digit string always passes the account rule, so only the date range is
            // checked here. Because account is null below, the response must carry an accounts
            // collection.
            Validate("100000", start, end);
            string url = new Uri(endpoint, "plans").AbsoluteUri + "?start=" + start.ToString("yyyy-MM-dd")
                + "&end=" + end.ToString("yyyy-MM-dd");
            return ReadOperationAsync(url, null, start, end, cancellation, true);
        }
        internal Task<Dictionary<string, object>> PlansAsync(string account, DateTime start, DateTime end, CancellationToken cancellation) {
            Validate(account, start, end);
            string url = new Uri(endpoint, "plans").AbsoluteUri + "?advertiser_id=" + Uri.EscapeDataString(account)
                + "&start=" + start.ToString("yyyy-MM-dd") + "&end=" + end.ToString("yyyy-MM-dd");
            return ReadOperationAsync(url, account, start, end, cancellation, true);
        }
        internal Task<Dictionary<string, object>> SelectedPlansAsync(string account, DateTime start, DateTime end, CancellationToken cancellation) {
            Validate(account, start, end);
            string url = new Uri(endpoint, "plans").AbsoluteUri + "?advertiser_id=" + Uri.EscapeDataString(account)
                + "&start=" + start.ToString("yyyy-MM-dd") + "&end=" + end.ToString("yyyy-MM-dd")
                + "&priority=selected";
            return ReadOperationAsync(url, account, start, end, cancellation, true);
        }
        private async Task<Dictionary<string, object>> ReadOperationAsync(string url, string account,
            DateTime start, DateTime end, CancellationToken cancellation, bool plansOnly = false) {
            await querySlots.WaitAsync(cancellation).ConfigureAwait(false);
            try {
                // The deadline is re-read after every sleep, because another read may have pushed
                // it later in the meantime.
                for (;;) {
                    bool locked = false; TimeSpan wait;
                    // The ref-flag form of Monitor.Enter lets the finally block release the lock
                    // only if it was actually taken.
                    try { Monitor.Enter(queryCooldownLock, ref locked); wait = queryRetryAt - DateTime.UtcNow; }
                    finally { if (locked) Monitor.Exit(queryCooldownLock); }
                    if (wait <= TimeSpan.Zero) break;
                    await Task.Delay(wait, cancellation).ConfigureAwait(false);
                }
                return await ReadOperationCoreAsync(url, account, start, end, cancellation, plansOnly).
                    ConfigureAwait(false);
            } catch (OfficialApiException error) {
                // HTTP 429 and the RATE_LIMITED or 40100 codes all start the shared cooldown.
                // Other errors leave it untouched.
                if (error.Status == 429 || error.Code == "RATE_LIMITED"
                    || error.Code == "40100") {
                    bool locked = false;
                    try {
                        Monitor.Enter(queryCooldownLock, ref locked);
                        // A RetrySeconds of 0 still yields a one-second pause. An existing later
                        // deadline is kept rather than shortened.
                        DateTime retry = DateTime.UtcNow.AddSeconds(Math.Max(1, error.RetrySeconds));
                        if (retry > queryRetryAt) queryRetryAt = retry;
                    } finally { if (locked) Monitor.Exit(queryCooldownLock); }
                }
                // The original exception is rethrown after the cooldown update, so callers still
                // see the real error.
                throw;
            } finally { querySlots.Release(); }
        }
        private async Task<Dictionary<string, object>> ReadOperationCoreAsync(string url, string account,
            DateTime start, DateTime end, CancellationToken cancellation, bool plansOnly) {
            // Unlike the ticket path, a disabled feature here surfaces as
            // InvalidOperationException rather than FEATURE_IN_BETA.
            if (!OfficialApiFeature.Enabled) throw new InvalidOperationException("功能开关未开启。");
            try {
                for (int attempt = 0; attempt < 2; attempt++) {
                    string token = await identity.GetAccessTokenAsync(cancellation).ConfigureAwait(false);
                    using (HttpClient client = HttpClientFactory()) using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url)) {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        using (HttpResponseMessage response = await client.SendAsync(request, cancellation).ConfigureAwait(false)) {
                            if (response.StatusCode == HttpStatusCode.Unauthorized && identity is IRenewableQianchuanIdentity renewable) {
                                renewable.Reject(token);
                                if (attempt == 0) continue;
                            }
                            // For a test identity, 404 and 5xx responses are not rejected early:
                            // their bodies are parsed, and they fail in the non-success check
                            // below.
                            if (!identity.IsTest && (response.StatusCode == HttpStatusCode.NotFound || (int)response.StatusCode >= 500))
                                throw new OfficialApiException("HTTP_ERROR", (int)response.StatusCode, 0);
                            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            Dictionary<string, object> envelope;
                            try { envelope = OfficialJson.Parse(text); }
                            catch { throw new OfficialApiException(response.IsSuccessStatusCode ? "INVALID_RESPONSE" : "HTTP_ERROR", (int)response.StatusCode, 0); }
                            // A response counts as failed on a non-2xx status, on ok reading
                            // "False", or on a FEATURE_IN_BETA code even under status 200. Here
                            // the delay comes only from the Retry-After header, defaulting to 30,
                            // with no upper clamp.
                            if (!response.IsSuccessStatusCode || OfficialJson.Text(envelope, "ok") == "False"
                                || OfficialApiException.FromResponse(envelope, (int)response.StatusCode, 0).Code == "FEATURE_IN_BETA") {
                                int retrySeconds = 30;
                                if (response.Headers.RetryAfter != null) {
                                    if (response.Headers.RetryAfter.Delta.HasValue)
                                        retrySeconds = (int)Math.Ceiling(response.Headers.RetryAfter.Delta.Value.TotalSeconds);
                                    else if (response.Headers.RetryAfter.Date.HasValue)
                                        retrySeconds = (int)Math.Ceiling((response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow).TotalSeconds);
                                }
                                throw OfficialApiException.FromResponse(envelope, (int)response.StatusCode, Math.Max(1, retrySeconds));
                            }
                            // The payload is the "data" object when present, otherwise the whole
                            // envelope.
                            Dictionary<string, object> data = envelope.ContainsKey("data") ? OfficialJson.Object(envelope, "data") : envelope;
                            // Report responses must echo advertiser_id, start and end and carry
                            // fetched_at. Plan responses echo start_date and end_date instead and
                            // need no fetched_at.
                            if (account != null && (OfficialJson.Text(data, "advertiser_id") != account
                                || OfficialJson.Text(data, plansOnly ? "start_date" : "start") != start.ToString("yyyy-MM-dd")
                                || OfficialJson.Text(data, plansOnly ? "end_date" : "end") != end.ToString("yyyy-MM-dd")
                                || (!plansOnly && !data.ContainsKey("fetched_at"))))
                                throw new OfficialApiException("INVALID_RESPONSE", 0, 0);
                            // Strings are excluded explicitly because a string is itself
                            // IEnumerable and would otherwise pass as a collection.
                            if (account == null && (data == null || !data.ContainsKey("accounts") || !(data["accounts"] is IEnumerable) || data["accounts"] is string))
                                throw new OfficialApiException("INVALID_RESPONSE", 0, 0);
                            LoginQianchuanIdentityProvider renewableIdentity = identity as LoginQianchuanIdentityProvider;
                            // As on the ticket path, the token used is passed to the login
                            // provider before the data is handed to the caller.
                            if (renewableIdentity != null) renewableIdentity.AssertCurrent(token);
                            return data;
                        }
                    }
                }
                throw new OfficialApiException("LOGIN_REQUIRED", 401, 0);
            } catch (TaskCanceledException) { if (cancellation.IsCancellationRequested) throw; throw new OfficialApiException("TIMEOUT", 0, 0); }
            catch (HttpRequestException) { throw new OfficialApiException("NETWORK", 0, 0); }
        }
    }
}
