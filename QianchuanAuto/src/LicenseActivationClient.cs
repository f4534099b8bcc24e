/*
 * Sends the desktop app's account, membership, device, download and administrator requests to the
 * service and turns each reply into a result object, so network errors and HTTP failures come back
 * as values rather than exceptions. Authorised calls first get an access token: the saved cloud
 * session's refresh token is exchanged at /v1/auth/refresh-safe, and the token is cached in static
 * fields shared by every instance until shortly before it expires. A semaphore lets only one
 * refresh run at a time, because each refresh rotates the stored refresh token.
 * DorberelCloudAuthClient sends its SMS code and sign-in requests through the unauthorised path,
 * and a sign-in that is kept replaces the saved session and clears the cached token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Client of the account service behind BrandRuntime.ApiUrl: sign-in and account security
    /// requests, membership, device retention and licence activation, and the authorised JSON
    /// calls of the workspace pages. Authorised calls take a short-lived access token obtained
    /// from the saved cloud session (DorberelCloudSessionStore) through /v1/auth/refresh-safe.
    /// </summary>
    internal sealed class LicenseActivationClient
    {
        /// <summary>
        /// Prefix put before every service path before it goes through BrandRuntime.ApiUrl;
        /// administrator calls use BrandAdministratorProtocol.BaseUrl instead.
        /// </summary>
        private const string LegacyBase = "https://api.brand-service.example";
        /// <summary>
        /// One HttpClient shared by all instances. Redirects are not followed, so a 3xx reply lands
        /// in the failure branch of SendAsync with its status code. The timeout is infinite because
        /// each request enforces its own limit with a linked cancellation token.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Guards the three cached-token fields, which SavePasswordSession and
        /// RefreshAccessTokenAsync read and write from any instance.
        /// </summary>
        private static readonly object TokenSync = new object();
        /// <summary>
        /// Allows one token lookup or refresh at a time across all instances. Each refresh spends
        /// the stored refresh token, so two refreshes at once would race on it.
        /// </summary>
        private static readonly SemaphoreSlim RefreshSync = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Last access token and the phone of the session it was issued for. An empty token means
        /// nothing is cached.
        /// </summary>
        private static string cachedToken = string.Empty, cachedTokenPhone = string.Empty;
        /// <summary>
        /// Moment after which the cached token is not reused; MinValue forces a refresh.
        /// </summary>
        private static DateTime cachedTokenExpiresUtc = DateTime.MinValue;
        /// <summary>
        /// Caps response JSON at 16 MB and nesting depth at 32.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 32 };
        /// <summary>
        /// Sent in the User-Agent header of every request as SharedDesktop/&lt;version&gt;.
        /// </summary>
        private readonly string version;

        internal LicenseActivationClient(string version)
        {
            // A blank version becomes "0.0.0", so the User-Agent always carries a value.
            this.version = string.IsNullOrWhiteSpace(version) ? "0.0.0" : version;
        }

        /// <summary>
        /// Outcome of a token lookup: the code paths set either Token or Failure, never both.
        /// AuthorizedAsync returns Failure as it is, without sending the request.
        /// </summary>
        private sealed class AccessGrant
        {
            internal string Token;
            internal DorberelAuthorizedJsonResult Failure;
        }

        internal Task<DorberelAuthorizedJsonResult> AccountSecurityRequestAsync(string method, string path, Dictionary<string, object> body, bool userAuthorized = false, string phone = null)
        {
            // With userAuthorized set, the call needs a saved session and carries a bearer token.
            // Otherwise it goes out anonymously. Both paths allow 20 seconds and cannot be
            // cancelled.
            return userAuthorized ? AuthorizedAsync(method, path, body, phone, 20000, CancellationToken.None) : SendAsync(method, BrandRuntime.ApiUrl(LegacyBase + path), body, null, null, 20000, CancellationToken.None);
        }

        internal Task<DorberelAuthorizedJsonResult> PostAuthorizedJsonAsync(string path, object payload, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            return AuthorizedAsync("POST", path, payload, null, timeoutMilliseconds, cancellationToken);
        }

        internal Task<DorberelAuthorizedJsonResult> GetQianchuanReadIdentityAsync(CancellationToken cancellationToken)
        {
            // Sends an empty JSON object rather than no body, so the POST always carries content.
            return AuthorizedAsync("POST", "/v1/qianchuan/read-identity", new Dictionary<string, object>(), null, 20000, cancellationToken);
        }

        /// <summary>Administrator calls go to the administrator host with the session and CSRF cookies of the current grant.</summary>
        internal Task<DorberelAuthorizedJsonResult> PostAdministratorJsonAsync(string path, object payload, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            string account, session, csrf;
            // With no administrator account or session there is no network call; the result is a
            // 401 carrying ADMIN_SESSION_REQUIRED.
            if (!DorberelRuntimeAuthorization.TryGetAdministratorAccount(out account) || !DorberelRuntimeAuthorization.TryGetAdministratorSession(out session, out csrf))
                return Task.FromResult(DorberelAuthorizedJsonResult.Fail("管理员登录已失效，请重新登录", true, false, 401, "ADMIN_SESSION_REQUIRED"));
            // The session and CSRF values go into two cookies whose names depend on the account,
            // and the CSRF value is repeated in the X-CSRF-Token header.
            var headers = new Dictionary<string, string>
            {
                { "Cookie", BrandAdministratorProtocol.CookieName(account, false) + "=" + session + "; " + BrandAdministratorProtocol.CookieName(account, true) + "=" + csrf },
                { "X-CSRF-Token", csrf }
            };
            // No bearer token; the cookies alone authorise this request.
            return SendAsync("POST", BrandAdministratorProtocol.BaseUrl(account) + path, payload, null, headers, timeoutMilliseconds, cancellationToken);
        }

        internal Task<DorberelAdministratorSessionResult> AuthenticateAdministratorAsync(string account, string password)
        {
            // Authenticate is synchronous, so it runs on the thread pool to keep the caller's
            // thread free.
            return Task.Run(() => BrandAdministratorProtocol.Authenticate(account, password, version));
        }

        internal Task<LicenseActivationResult> GetMembershipAsync()
        {
            // A null account means whichever session the store currently loads.
            return GetMembershipForAccountAsync(null);
        }

        internal async Task<LicenseActivationResult> GetMembershipForAccountAsync(string account)
        {
            // A failed request, or a reply missing user or membership, becomes a failed
            // LicenseActivationResult through ParseMembership.
            return ParseMembership(await AuthorizedAsync("GET", "/v1/me", null, account, 20000, CancellationToken.None).ConfigureAwait(false));
        }

        internal async Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey)
        {
            // The server answers an activation with the same user and membership shape as /v1/me,
            // so one parser serves both.
            return ParseMembership(await AuthorizedAsync("POST", "/v1/licenses/activate", new Dictionary<string, object> { { "licenseKey", licenseKey } }, null, 20000, CancellationToken.None).ConfigureAwait(false));
        }

        internal async Task<DeviceRetentionState> GetDeviceRetentionAsync(string account)
        {
            DorberelAuthorizedJsonResult result = await AuthorizedAsync("GET", "/v1/devices/retention", null, account, 20000, CancellationToken.None).ConfigureAwait(false);
            // A server message is passed through when present; otherwise a generic retry message
            // is used.
            if (!result.Success) return DeviceRetentionState.Failed(string.IsNullOrWhiteSpace(result.Message) ? "电脑列表暂时无法读取，请重试。" : result.Message);
            return DeviceRetentionState.Parse(Parse(result.Json));
        }

        internal async Task<DeviceRetentionCommit> CommitDeviceRetentionAsync(string account, DeviceRetentionState state, string[] keepDeviceIds, string requestId, bool retrying)
        {
            // Revision and Ticket come from the state returned by GetDeviceRetentionAsync.
            // requestId and retry let the server recognise a repeated confirmation.
            DorberelAuthorizedJsonResult result = await AuthorizedAsync("POST", "/v1/devices/retention", new Dictionary<string, object>
            {
                { "revision", state.Revision }, { "ticket", state.Ticket }, { "keepDeviceIds", keepDeviceIds }, { "requestId", requestId }, { "retry", retrying }
            }, account, 20000, CancellationToken.None).ConfigureAwait(false);
            // The error code is kept so the caller can react to specific server refusals.
            if (!result.Success) return DeviceRetentionCommit.Failed(string.IsNullOrWhiteSpace(result.Message) ? "确认结果暂时没收到，请重试。" : result.Message, result.ErrorCode);
            Dictionary<string, object> body = Parse(result.Json);
            // CurrentRetained is true only when the JSON holds the boolean true; a string "true"
            // or the number 1 gives false.
            return new DeviceRetentionCommit { Success = true, CurrentRetained = Equals(Value(body, "currentRetained"), true) };
        }

        /// <summary>Keeps the session a server sign-in answered with as this computer's login state.</summary>
        internal void SavePasswordSession(Dictionary<string, object> response, string account)
        {
            // The device id is taken from the sign-in reply itself, not from any earlier session.
            new DorberelCloudSessionStore().SaveServerVerifiedSession(response, Text(response, "deviceId"), account);
            // Clearing the cache makes the next authorised call refresh with the new session, so a
            // token issued to the previous account is not reused.
            lock (TokenSync) { cachedToken = string.Empty; cachedTokenExpiresUtc = DateTime.MinValue; }
        }

        /// <summary>
        /// A paid plan holding the feature downloads without asking the server; a trial asks the
        /// server each time (its quota); a missing feature is refused before any request.
        /// </summary>
        internal static async Task AuthorizeDownloadWithEntitlementAsync(string featureCode, Func<Task<DorberelAuthorizedJsonResult>> requestJson, CancellationToken cancellationToken)
        {
            // Checked first, so a cancelled download fails before any entitlement check or
            // request.
            cancellationToken.ThrowIfCancellationRequested();
            // A paid entitlement returns at once, and requestJson is never called.
            if (DorberelRuntimeAuthorization.HasPaidDownloadEntitlement(featureCode)) return;
            // Without the feature the method throws, and no request is made.
            if (!DorberelRuntimeAuthorization.HasFeature(featureCode)) throw new InvalidOperationException("当前会员权益不包含此下载功能，请开通或续费后使用。");
            DorberelAuthorizedJsonResult result = await requestJson().ConfigureAwait(false);
            // A null result or a failed one throws, using the server message when it has one, so
            // the caller's try/catch decides whether the download proceeds.
            if (result == null || !result.Success) throw new InvalidOperationException(result == null || string.IsNullOrWhiteSpace(result.Message) ? "下载授权未通过，请稍后重试。" : result.Message);
        }

        internal static Task AuthorizeDownloadAsync(string featureCode, string requestId, string workReference, CancellationToken cancellationToken)
        {
            // A new client stamped with the product version sends the authorisation request. Null
            // requestId or work become empty strings, and the request times out after 12 seconds.
            return AuthorizeDownloadWithEntitlementAsync(featureCode, () => new LicenseActivationClient(System.Windows.Forms.Application.ProductVersion).PostAuthorizedJsonAsync(
                "/v1/downloads/authorize", new Dictionary<string, object> { { "featureCode", featureCode }, { "requestId", requestId ?? string.Empty }, { "work", workReference ?? string.Empty } }, 12000, cancellationToken), cancellationToken);
        }

        private async Task<DorberelAuthorizedJsonResult> AuthorizedAsync(string method, string path, object body, string account, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            // This may wait on RefreshSync and may make a refresh request before the real call
            // goes out.
            AccessGrant grant = await AccessTokenAsync(account, cancellationToken).ConfigureAwait(false);
            if (grant.Failure != null) return grant.Failure;
            // A cached token the server rejects comes back as a 401 failure; this method does not
            // retry.
            return await SendAsync(method, BrandRuntime.ApiUrl(LegacyBase + path), body, grant.Token, null, timeoutMilliseconds, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The refresh token is one-time, so one caller refreshes at a time; the others wait and
        /// take the token it cached.
        /// </summary>
        private async Task<AccessGrant> AccessTokenAsync(string account, CancellationToken cancellationToken)
        {
            // A cancellation that arrives while waiting throws here, before the semaphore is held,
            // so the finally never releases a slot that was not taken.
            await RefreshSync.WaitAsync(cancellationToken).ConfigureAwait(false);
            // The cache check runs inside the semaphore too, so a caller that waited behind a
            // refresh finds the token that refresh just cached.
            try { return await RefreshAccessTokenAsync(account, cancellationToken).ConfigureAwait(false); }
            finally { RefreshSync.Release(); }
        }

        /// <summary>
        /// The saved session of the account (or the active one) is exchanged for an access token;
        /// the rotated refresh token is saved before the token is used.
        /// </summary>
        private async Task<AccessGrant> RefreshAccessTokenAsync(string account, CancellationToken cancellationToken)
        {
            // A fresh store reads the saved sessions each time, so changes saved elsewhere are
            // seen.
            var store = new DorberelCloudSessionStore();
            DorberelCloudSession session;
            string message;
            // A named account that the store cannot select fails with SESSION_REQUIRED before any
            // network call.
            if (!string.IsNullOrWhiteSpace(account) && !store.TrySelectAccount(account))
                return new AccessGrant { Failure = DorberelAuthorizedJsonResult.Fail("当前电脑需要验证此账号，请完成手机号验证后登录", true, false, 401, "SESSION_REQUIRED") };
            if (!store.TryLoad(out session, out message))
                return new AccessGrant { Failure = DorberelAuthorizedJsonResult.Fail(message, true, false, 401, "SESSION_REQUIRED") };
            lock (TokenSync)
            {
                // The cached token is reused only if it is non-empty, not past its cut-off, and
                // issued for the phone of the session just loaded. After switching accounts the
                // phones differ, so a refresh follows.
                if (cachedToken.Length > 0 && DateTime.UtcNow < cachedTokenExpiresUtc && DorberelPhoneIdentity.Matches(cachedTokenPhone, session.Phone))
                    return new AccessGrant { Token = cachedToken };
            }
            // The operation id returned by the store goes with the refresh request under protocol
            // version 2.
            string operationId = store.PrepareRefresh(session);
            DorberelAuthorizedJsonResult refreshed = await SendAsync("POST", BrandRuntime.ApiUrl(LegacyBase + "/v1/auth/refresh-safe"), new Dictionary<string, object>
            {
                { "refreshToken", session.RefreshToken }, { "protocolVersion", 2 }, { "operationId", operationId }, { "deviceId", session.DeviceId }
            }, null, null, 20000, cancellationToken).ConfigureAwait(false);
            // A failed refresh is returned unchanged, and neither the cache nor the store is
            // touched.
            if (!refreshed.Success) return new AccessGrant { Failure = refreshed };
            Dictionary<string, object> payload = Parse(refreshed.Json);
            string token = Text(payload, "accessToken");
            // A success reply without accessToken is treated as retryable and is not saved, so the
            // stored refresh token is left as it was.
            if (token.Length == 0) return new AccessGrant { Failure = DorberelAuthorizedJsonResult.Fail("登录服务返回不完整，请稍后重试", false, true, 200, "INVALID_RESPONSE") };
            // The reply is saved before the token is cached or used, keeping the session's device
            // id and phone, so the rotated refresh token is on disk first.
            store.Save(payload, session.DeviceId, session.Phone);
            int seconds;
            // NumberStyles.None accepts only plain digits. "900" parses, while "-5", " 900" or
            // "900.0" fall back to 300 seconds.
            if (!int.TryParse(Text(payload, "expiresIn"), NumberStyles.None, CultureInfo.InvariantCulture, out seconds)) seconds = 300;
            lock (TokenSync)
            {
                cachedToken = token;
                cachedTokenPhone = session.Phone;
                // Expiry is moved 30 seconds early: expiresIn 900 caches the token for 870 s, and
                // the 300 default gives 270 s. A value of 30 or less gives zero, so the next call
                // refreshes again.
                cachedTokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(0, seconds - 30));
            }
            return new AccessGrant { Token = token };
        }

        /// <summary>
        /// Every request ends here. Success returns the raw body text, and HTTP errors, timeouts
        /// and connection failures become failed results; only a cancellation by the caller escapes
        /// as an exception.
        /// </summary>
        private async Task<DorberelAuthorizedJsonResult> SendAsync(string method, string url, object body, string bearer, Dictionary<string, string> headers, int timeoutMilliseconds, CancellationToken cancellationToken)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (var request = new HttpRequestMessage(new HttpMethod(method), url))
            {
                // The time limit is applied through the linked source, so a timeout and a caller's
                // cancellation both stop the same send.
                timeout.CancelAfter(timeoutMilliseconds);
                request.Headers.TryAddWithoutValidation("User-Agent", "SharedDesktop/" + version);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (!string.IsNullOrEmpty(bearer)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                // Extra headers skip validation, which lets a raw Cookie header be added.
                if (headers != null) foreach (var header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                // A null body sends no content at all; this is used for GET.
                if (body != null) request.Content = new StringContent(serializer.Serialize(body), Encoding.UTF8, "application/json");
                try
                {
                    // The default completion option reads the whole response before returning.
                    using (HttpResponseMessage response = await Http.SendAsync(request, timeout.Token).ConfigureAwait(false))
                    {
                        // The body is read for errors too, because the server's message and code
                        // are in it.
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        int status = (int)response.StatusCode;
                        // Any 2xx counts as success, even with an empty or non-JSON body; callers
                        // parse it later.
                        if (response.IsSuccessStatusCode) return DorberelAuthorizedJsonResult.Ok(text);
                        Dictionary<string, object> error = Parse(text);
                        Dictionary<string, object> nested = Value(error, "error") as Dictionary<string, object>;
                        // The code and message are taken from a nested "error" object when one
                        // exists, otherwise from the top level. An unreadable body yields empty
                        // strings.
                        string code = Text(nested ?? error, "code");
                        string message = Text(nested ?? error, "message");
                        // 401 sets the first flag, and 5xx or 429 set the second. For example, a
                        // 429 with an empty body reads 服务暂时不可用（429），请稍后重试 and is marked retryable.
                        return DorberelAuthorizedJsonResult.Fail(message.Length > 0 ? message : "服务暂时不可用（" + status + "），请稍后重试", status == 401, status >= 500 || status == 429, status, code);
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // The filter catches only cancellations the caller did not ask for, which
                    // means the linked timeout fired. These become a retryable TIMEOUT with status
                    // 0.
                    return DorberelAuthorizedJsonResult.Fail("请求超时，请检查网络后重试", false, true, 0, "TIMEOUT");
                }
                catch (HttpRequestException)
                {
                    // Connection failures become a retryable NETWORK_ERROR with status 0.
                    return DorberelAuthorizedJsonResult.Fail("无法连接服务器，请检查网络后重试", false, true, 0, "NETWORK_ERROR");
                }
            }
        }

        private LicenseActivationResult ParseMembership(DorberelAuthorizedJsonResult result)
        {
            // Failures keep their message, authentication flag and error code.
            if (!result.Success) return LicenseActivationResult.Fail(result.Message, result.RequiresAuthentication, result.ErrorCode);
            Dictionary<string, object> body = Parse(result.Json);
            Dictionary<string, object> user = Value(body, "user") as Dictionary<string, object>;
            Dictionary<string, object> membership = Value(body, "membership") as Dictionary<string, object>;
            // A success reply lacking either object is reported as INVALID_RESPONSE, not
            // authentication-related.
            if (user == null || membership == null) return LicenseActivationResult.Fail("会员服务返回不完整，请稍后重试", false, "INVALID_RESPONSE");
            int limit;
            var parsed = new LicenseActivationResult
            {
                Success = true,
                MembershipActive = Equals(Value(membership, "active"), true),
                ServerTime = Text(body, "serverTime"),
                Message = Text(body, "message"),
                PlanCode = Text(membership, "planCode"),
                PlanName = Text(membership, "planName"),
                StartsAt = Text(membership, "startsAt"),
                ExpiresAt = Text(membership, "expiresAt"),
                DisplayExpiresAt = Text(membership, "displayExpiresAt"),
                CreditsBalance = Text(membership, "creditsBalance"),
                AuthenticatedPhone = Text(user, "phone"),
                HasRegistrationTrial = Equals(Value(membership, "hasRegistrationTrial"), true),
                ShopLimit = int.TryParse(Text(membership, "shopLimit"), NumberStyles.None, CultureInfo.InvariantCulture, out limit) ? (int?)limit : null
            };
            // The serializer returns JSON arrays as object[]. Entries that are not objects, or
            // that have an empty featureCode, are skipped.
            object[] features = Value(membership, "features") as object[];
            if (features != null)
                foreach (object feature in features)
                {
                    string code = Text(feature as Dictionary<string, object>, "featureCode");
                    if (code.Length > 0) parsed.FeatureCodes.Add(code);
                }
            return parsed;
        }

        private Dictionary<string, object> Parse(string json)
        {
            // Input that is not a JSON object, or that fails to parse, becomes an empty
            // dictionary, so callers read missing keys as null or empty text.
            try { return serializer.DeserializeObject(json ?? string.Empty) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
            catch (ArgumentException) { return new Dictionary<string, object>(); }
            catch (InvalidOperationException) { return new Dictionary<string, object>(); }
        }

        private static object Value(Dictionary<string, object> values, string key)
        {
            object value;
            // A null dictionary or a missing key both give null.
            return values != null && values.TryGetValue(key, out value) ? value : null;
        }

        private static string Text(Dictionary<string, object> values, string key)
        {
            object value = Value(values, key);
            // Numbers are formatted with the invariant culture (12.5 becomes "12.5"), and a
            // boolean true becomes "True".
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Exposes Text to DorberelCloudAuthClient, which reads the same reply shapes.
        /// </summary>
        internal static string ReadText(Dictionary<string, object> values, string key) { return Text(values, key); }
    }

    /// <summary>
    /// SMS sign-in client (first-step login): codes for registration, sign-in on a new computer
    /// and password recovery, and the phone checks that answer them. A sign-in or registration
    /// the server accepts is saved as this computer's cloud session.
    /// </summary>
    internal sealed class DorberelCloudAuthClient
    {
        /// <summary>
        /// Every call goes through the anonymous path of AccountSecurityRequestAsync; none needs a
        /// saved session.
        /// </summary>
        private readonly LicenseActivationClient client;
        /// <summary>
        /// A smaller limit than the wrapped client's (1 MB), used to read sign-in and SMS replies.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 32 };

        internal DorberelCloudAuthClient(string version)
        {
            client = new LicenseActivationClient(version);
        }

        internal Task<DorberelVerificationCodeIssueResult> RequestRegistrationCodeAsync(string phone) { return RequestCodeAsync(phone, "REGISTER"); }

        internal Task<DorberelVerificationCodeIssueResult> RequestLoginCodeAsync(string phone) { return RequestCodeAsync(phone, "LOGIN"); }

        internal Task<DorberelVerificationCodeIssueResult> RequestPasswordRecoveryCodeAsync(string phone) { return RequestCodeAsync(phone, "RECOVER"); }

        internal Task<DorberelCloudLoginResult> LoginAsync(string phone, string code) { return SignInAsync("/v1/login", phone, code); }

        internal Task<DorberelCloudLoginResult> RegisterAsync(string phone, string code) { return SignInAsync("/v1/register", phone, code); }

        internal async Task<DorberelCloudLoginResult> VerifyPasswordRecoveryAsync(string phone, string code)
        {
            // The phone is normalised to a mainland number. An empty result stops the call with a
            // format message before any request.
            string national = DorberelPhoneIdentity.ToMainlandNumber(phone);
            if (national.Length == 0) return DorberelCloudLoginResult.Fail("请输入正确的 11 位手机号码");
            DorberelAuthorizedJsonResult result = await client.AccountSecurityRequestAsync("POST", "/v1/sms/verify", new Dictionary<string, object> { { "phone", national }, { "code", code ?? string.Empty }, { "purpose", "RECOVER" } }).ConfigureAwait(false);
            if (!result.Success) return DorberelCloudLoginResult.Fail(result.Message);
            // The verified phone comes from the reply's top-level "phone". No session is saved for
            // a recovery check.
            return new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = LicenseActivationClient.ReadText(serializer.DeserializeObject(result.Json) as Dictionary<string, object>, "phone") };
        }

        private async Task<DorberelVerificationCodeIssueResult> RequestCodeAsync(string phone, string purpose)
        {
            string national = DorberelPhoneIdentity.ToMainlandNumber(phone);
            if (national.Length == 0) return new DorberelVerificationCodeIssueResult { Message = "请输入正确的 11 位手机号码" };
            DorberelAuthorizedJsonResult result = await client.AccountSecurityRequestAsync("POST", "/v1/sms/send", new Dictionary<string, object> { { "phone", national }, { "purpose", purpose } }).ConfigureAwait(false);
            if (!result.Success) return new DorberelVerificationCodeIssueResult { Message = result.Message };
            int seconds;
            // int.TryParse uses the current culture and leaves 0 on failure.
            int.TryParse(LicenseActivationClient.ReadText(serializer.DeserializeObject(result.Json) as Dictionary<string, object>, "resendSeconds"), out seconds);
            // A missing, zero or unparseable resendSeconds falls back to 60; a reply of 90 keeps
            // 90.
            return new DorberelVerificationCodeIssueResult { Success = true, Message = "验证码已发送，请查看手机短信", ResendSeconds = seconds > 0 ? seconds : 60 };
        }

        private async Task<DorberelCloudLoginResult> SignInAsync(string path, string phone, string code)
        {
            string national = DorberelPhoneIdentity.ToMainlandNumber(phone);
            if (national.Length == 0) return DorberelCloudLoginResult.Fail("请输入正确的 11 位手机号码");
            // The machine name and the product version go with the code, so the server can label
            // the signed-in device.
            DorberelAuthorizedJsonResult result = await client.AccountSecurityRequestAsync("POST", path, new Dictionary<string, object>
            {
                { "phone", national }, { "code", code ?? string.Empty }, { "deviceName", Environment.MachineName }, { "appVersion", System.Windows.Forms.Application.ProductVersion }
            }).ConfigureAwait(false);
            if (!result.Success) return DorberelCloudLoginResult.Fail(result.Message);
            var session = serializer.DeserializeObject(result.Json) as Dictionary<string, object>;
            // The phone is read from the reply's user object. Without one it is empty and fails
            // the match below.
            string authenticated = LicenseActivationClient.ReadText((session != null && session.ContainsKey("user") ? session["user"] : null) as Dictionary<string, object>, "phone");
            // Only a session of the phone that received the code is kept.
            if (!DorberelPhoneIdentity.Matches(national, authenticated)) return DorberelCloudLoginResult.Fail("服务器返回的账号与验证手机号不一致，请重新获取验证码");
            // The normalised number is used as the account, and saving also clears the cached
            // access token.
            client.SavePasswordSession(session, national);
            return new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = authenticated };
        }
    }
}
