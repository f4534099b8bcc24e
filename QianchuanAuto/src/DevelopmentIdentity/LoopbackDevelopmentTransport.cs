/*
 * Sends JSON requests to a loopback development identity service and refuses any reply that does
 * not prove it comes from a test instance. Calls through SendAsync or SendMailboxAsync pass
 * through SendCheckedAsync. For desktop-service endpoints, SendCheckedAsync first fetches /health,
 * checks its test-only flags and brand, and, when real email is on, reads the mail policy twice
 * (from health and from the capabilities route) and requires the two reads to agree. The accepted
 * policy is kept in the instance and then decides which recipients may get a code and how many
 * send attempts remain. SendCoreAsync performs the HTTP exchange under size, time and scope-header
 * limits and maps failures to DevelopmentIdentityException codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto.DevelopmentIdentity
{
    /// <summary>
    /// Mail policy state persists between calls on one instance, and health and policy are re-read
    /// before every desktop-service request, so the latest accepted read is what the checks use.
    /// </summary>
    internal sealed class LoopbackDevelopmentTransport : IDevelopmentTransport
    {
        /// <summary>
        /// Supplies routing, the origin, the brand, the scope header value and whether the
        /// desktop-service contract applies.
        /// </summary>
        private readonly DevelopmentEndpoint endpoint;
        /// <summary>
        /// When true, the service must report real email, routes containing /test/ are refused, and
        /// the policy must not require a registration mailbox.
        /// </summary>
        private readonly bool requireRealMail;
        /// <summary>
        /// Expiry and lifetime from the last accepted policy; they are compared between the health
        /// and capabilities reads to detect disagreement.
        /// </summary>
        private string mailExpires;
        private string mailLifetime;
        /// <summary>
        /// Lowercase hex SHA-256 digests of allowed recipient addresses; this stays empty in
        /// normal-email mode.
        /// </summary>
        private string[] realRecipients = new string[0];
        internal bool RealMail { get; private set; }
        internal bool AllowsAnyNormalEmail { get; private set; }
        internal bool MailSendAvailable { get; private set; }
        internal int? RemainingMailAttempts { get; private set; }
        internal bool MailAttemptLimitEnabled { get; private set; }
        internal long? TotalMailAttempts { get; private set; }
        /// <summary>
        /// True when no limit applies or a positive count remains, and a missing count reads as
        /// zero. Example: limit on with 3 left gives true, limit on with 0 or null gives false, and
        /// limit off gives true whatever the count.
        /// </summary>
        internal bool HasMailAttemptBudget { get { return !MailAttemptLimitEnabled || (RemainingMailAttempts.GetValueOrDefault() > 0 && RemainingMailAttempts.HasValue); } }
        /// <summary>
        /// Clamped to 0..300 seconds wherever it is set, whether by a policy read or by an error
        /// reply.
        /// </summary>
        internal int MailRetryAfterSeconds { get; private set; }
        /// <summary>
        /// Starts from a closed budget (limit on, zero left), so any rejected policy leaves no
        /// attempts. An absent or true flag requires a non-negative int remaining count. A false
        /// flag requires the remaining count and the limit to be present but null, and the total to
        /// be non-negative. Example: flag false, both null and total 12 give TotalMailAttempts 12
        /// with no limit.
        /// </summary>
        private void ReadMailAttemptPolicy(Dictionary<string, object> policy)
        {
            MailAttemptLimitEnabled = true;
            RemainingMailAttempts = 0; TotalMailAttempts = null;
            object old;
            if (policy.TryGetValue("realMailAttemptLimitEnabled", out old))
            {
                if (!(old is bool)) throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
                if (!(bool)old)
                {
                    object remaining, limit, total;
                    // The type checks come before Convert.ToInt64, so short-circuiting means only
                    // int or long values are ever converted.
                    if (!policy.TryGetValue("remainingRealMailAttempts", out remaining) || remaining != null ||
                        !policy.TryGetValue("realMailAttemptLimit", out limit) || limit != null ||
                        !policy.TryGetValue("totalRealMailAttempts", out total) || (!(total is int) && !(total is long)) || Convert.ToInt64(total) < 0)
                        throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
                    TotalMailAttempts = Convert.ToInt64(total);
                    RemainingMailAttempts = null;
                    MailAttemptLimitEnabled = false; return;
                }
            }
            object budget;
            // Reached when the flag is absent or true. The count must have been deserialized as an
            // int, so a long or fractional value is rejected.
            if (!policy.TryGetValue("remainingRealMailAttempts", out budget) || !(budget is int) || (int)budget < 0)
                throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
            RemainingMailAttempts = (int)budget;
        }
        /// <summary>
        /// The mode is set by the last accepted policy. Without real mail, only a single-@ address
        /// at example.com passes, compared case-insensitively and without trimming. In normal-email
        /// mode, the trimmed address must be at most 254 characters and have a dot after the @.
        /// Otherwise the address is trimmed, lowercased, hashed and looked up in the allowlist.
        /// </summary>
        internal bool AllowsRecipient(string email)
        {
            if (!RealMail) return Regex.IsMatch(email ?? "", @"\A[^@\s]+@example\.com\z", RegexOptions.IgnoreCase);
            if (AllowsAnyNormalEmail)
            {
                string trimmed = (email ?? "").Trim();
                return trimmed.Length <= 254 && Regex.IsMatch(trimmed, @"\A[^@\s]+@[^@\s]+\.[^@\s]+\z");
            }
            using (SHA256 sha = SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((email ?? "").Trim().ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
                return Array.Exists(realRecipients, item => item == hash);
            }
        }
        /// <summary>
        /// Validates the testMail section of a health or capabilities reply and commits recipients,
        /// expiry, lifetime, send availability and mode only after every check passes. Mode,
        /// allowlist, send availability and budget are cleared first, so a rejected policy leaves
        /// an empty allowlist and no attempts.
        /// </summary>
        private void ReadRealMailPolicy(Dictionary<string, object> capabilities)
        {
            AllowsAnyNormalEmail = false; realRecipients = new string[0]; MailSendAvailable = false;
            MailAttemptLimitEnabled = true; RemainingMailAttempts = 0; TotalMailAttempts = null;
            object value;
            var mail = capabilities.TryGetValue("testMail", out value) ? value as Dictionary<string, object> : null;
            string mode = mail != null && mail.TryGetValue("mode", out value) ? value as string : null;
            // Two modes are accepted: "real-allowlist" with 1 to 10 hashes, or
            // "real-normal-email", which needs requireRealMail and an empty hash list.
            bool normalEmail = mode == "real-normal-email";
            // realMailCodeAvailable must be false, and a registration mailbox must be required
            // exactly when this instance does not demand real mail.
            if (mail == null || (mode != "real-allowlist" && !normalEmail) ||
                !mail.TryGetValue("realMailCodeAvailable", out value) || !Equals(value, false) ||
                !mail.TryGetValue("requiresRegistrationMailbox", out value) || !Equals(value, !requireRealMail))
                throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
            if (normalEmail && (!requireRealMail || !mail.TryGetValue("allowsAnyNormalEmail", out value) || !Equals(value, true) ||
                !mail.TryGetValue("recipientPolicy", out value) || !Equals(value, "normal-email")))
                throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
            if (requireRealMail && (!mail.TryGetValue("syntheticRegistrationAvailable", out value) || !Equals(value, false) ||
                !mail.TryGetValue("fixtureAvailable", out value) || !Equals(value, false)))
                throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
            // The service must declare the same trim, lowercase, UTF-8, SHA-256 normalization that
            // AllowsRecipient applies.
            if (!mail.TryGetValue("recipientNormalization", out value) || !Equals(value, "trim-lowercase-utf8-sha256"))
                throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
            object lifetimeValue;
            bool hasLifetime = mail.TryGetValue("lifetime", out lifetimeValue);
            string lifetime = hasLifetime ? lifetimeValue as string : null;
            // lifetime is optional, but if the key is present it must name one of the two values;
            // a null value fails here.
            if (hasLifetime && lifetime != "bounded" && lifetime != "until-user-stop") throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
            bool hasExpiry = mail.TryGetValue("expiresAt", out value);
            string expires = value as string;
            DateTime expiresUtc;
            // "until-user-stop" needs expiresAt to be present and null. Any other lifetime,
            // including none, needs a parseable future timestamp. A timestamp without an offset is
            // taken as UTC and one with an offset is converted, so "…T00:00:00+08:00" compares as
            // 16:00 UTC the day before. An expired or unparseable expiry is reported as
            // TEST_SERVICE_UNAVAILABLE rather than as invalid health.
            if (lifetime == "until-user-stop")
            {
                if (!hasExpiry || value != null) throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
            }
            else if (!hasExpiry || !DateTime.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expiresUtc) || expiresUtc <= DateTime.UtcNow)
                throw new DevelopmentIdentityException("TEST_SERVICE_UNAVAILABLE");
            object[] hashes = mail.TryGetValue("allowedRecipientSha256", out value) ? value as object[] : null;
            // Example: allowlist mode with 11 hashes is rejected, and so is normal-email mode with
            // one hash.
            if (hashes == null || (normalEmail ? hashes.Length != 0 : hashes.Length == 0 || hashes.Length > 10))
                throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
            var recipients = new List<string>();
            foreach (object item in hashes)
            {
                string hash = item as string;
                if (hash == null || !Regex.IsMatch(hash, @"\A[a-f0-9]{64}\z")) throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
                recipients.Add(hash);
            }
            if (!mail.TryGetValue("sendAvailable", out value) || !(value is bool)) throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
            bool sendAvailable = (bool)value;
            // This can throw after the earlier checks have passed. The budget is then already
            // closed, while recipients and mode have not yet been committed.
            ReadMailAttemptPolicy(mail);
            // Convert.ToInt32 accepts any numeric form and the result is clamped, so 900 becomes
            // 300 and -5 becomes 0.
            MailRetryAfterSeconds = mail.TryGetValue("retryAfterSeconds", out value) ? Math.Max(0, Math.Min(300, Convert.ToInt32(value))) : 0;
            MailSendAvailable = sendAvailable; realRecipients = recipients.ToArray();
            mailExpires = expires; mailLifetime = lifetime;
            // RealMail is only ever set to true, here; nothing in this class sets it back to
            // false.
            RealMail = true; AllowsAnyNormalEmail = normalEmail;
        }
        /// <summary>
        /// Begins with a closed attempt budget and no real-mail mode, so HasMailAttemptBudget is
        /// false until a policy is read.
        /// </summary>
        internal LoopbackDevelopmentTransport(DevelopmentEndpoint endpoint, bool requireRealMail = false)
        {
            this.endpoint = endpoint; this.requireRealMail = requireRealMail;
            MailAttemptLimitEnabled = true; RemainingMailAttempts = 0;
        }
        /// <summary>
        /// Routes the path and sends it with an optional bearer token and no mailbox header.
        /// </summary>
        public Task<Dictionary<string, object>> SendAsync(string method, string path, Dictionary<string, object> body, string accessToken, CancellationToken cancellation)
        {
            Uri uri = endpoint.Route(path);
            return SendCheckedAsync(method, uri, body, accessToken, cancellation, null);
        }
        /// <summary>
        /// Only the code-request and registration-outbox routes may carry a mailbox. The mailbox
        /// must be exactly 43 letters, digits, underscores or hyphens, and no access token is sent
        /// with it.
        /// </summary>
        internal Task<Dictionary<string, object>> SendMailboxAsync(string method, string path, Dictionary<string, object> body, string mailbox, CancellationToken cancellation)
        {
            if (!Regex.IsMatch(mailbox ?? "", @"\A[A-Za-z0-9_-]{43}\z") || (path != "/v2/email/code" && path != "/test/registration-outbox"))
                throw new DevelopmentIdentityException("TEST_MAILBOX_INVALID");
            return SendCheckedAsync(method, endpoint.Route(path), body, null, cancellation, mailbox);
        }
        private async Task<Dictionary<string, object>> SendCheckedAsync(string method, Uri uri, Dictionary<string, object> body, string accessToken, CancellationToken cancellation, string mailbox)
        {
            // Under requireRealMail, an endpoint without the desktop-service contract, or any
            // route containing /test/, is refused before any network call.
            if (requireRealMail && (!endpoint.DesktopServiceContract || uri.AbsolutePath.IndexOf("/test/", StringComparison.Ordinal) >= 0))
                throw new DevelopmentIdentityException("REAL_MAIL_NO_TEST_CODE");
            if (endpoint.DesktopServiceContract)
            {
                // Health is read from the origin's scheme, host and port, not through Route, and
                // it is read on every call, so a service that changes mode is caught on the next
                // request.
                Dictionary<string, object> health = await SendCoreAsync("GET", new Uri(endpoint.Origin.GetLeftPart(UriPartial.Authority) + "/health"), null, null, cancellation).ConfigureAwait(false);
                object old;
                // Required flags: testOnly true, realSms false, productionForwarding false, and
                // realEmail a boolean. brands must also list this endpoint's brand.
                if (!health.TryGetValue("testOnly", out old) || !Equals(old, true) || !health.TryGetValue("realEmail", out old) || !(old is bool) ||
                    !health.TryGetValue("realSms", out old) || !Equals(old, false) || !health.TryGetValue("productionForwarding", out old) ||
                    !Equals(old, false)) throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
                object[] brands = health.TryGetValue("brands", out old) ? old as object[] : null;
                if (brands == null || !Array.Exists(brands, item => Equals(item, endpoint.Brand)))
                    throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
                if (requireRealMail && !Equals(health["realEmail"], true)) throw new DevelopmentIdentityException("REAL_MAIL_SERVICE_REQUIRED");
                // When real email is off, an instance whose RealMail was set by an earlier call
                // fails with TEST_HEALTH_INVALID, since RealMail is never cleared.
                if (Equals(health["realEmail"], true))
                {
                    // The health reply carries its own testMail section, and the snapshot taken
                    // after reading it is compared with a second read from the capabilities route.
                    // Recipient hashes are joined in order, so the same hashes listed in a
                    // different order count as a mismatch. Send availability, budget and retry
                    // delay are not compared, so the capabilities values for them are the ones
                    // kept.
                    ReadRealMailPolicy(health);
                    string before = string.Join(",", realRecipients), expiresBefore = mailExpires, lifetimeBefore = mailLifetime; bool anyBefore = AllowsAnyNormalEmail;
                    // Sent through SendCoreAsync directly, so this request gets no health check of
                    // its own.
                    Dictionary<string, object> capabilities = await SendCoreAsync("GET", endpoint.Route("/v2/email/capabilities"), null, null, cancellation).ConfigureAwait(false);
                    ReadRealMailPolicy(capabilities);
                    if (before != string.Join(",", realRecipients) || expiresBefore != mailExpires || lifetimeBefore != mailLifetime || anyBefore != AllowsAnyNormalEmail)
                        throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
                    // With real mail on, the outbox routes are refused.
                    if (uri.AbsolutePath.EndsWith("/test/outbox", StringComparison.Ordinal) ||
                        uri.AbsolutePath.EndsWith("/test/registration-outbox", StringComparison.Ordinal))
                        throw new DevelopmentIdentityException("REAL_MAIL_NO_TEST_CODE");
                    // A code request must carry an "email" string that AllowsRecipient accepts
                    // under the policy just read.
                    if (uri.AbsolutePath.EndsWith("/v2/email/code", StringComparison.Ordinal) &&
                        (body == null || !body.TryGetValue("email", out old) || !AllowsRecipient(old as string)))
                        throw new DevelopmentIdentityException("TEST_RECIPIENT_NOT_ALLOWED");
                }
                else if (RealMail) throw new DevelopmentIdentityException("TEST_HEALTH_INVALID");
                // Tokens are checked against the test audience only on desktop-service endpoints.
                if (!string.IsNullOrEmpty(accessToken)) ValidateTestAudience(accessToken);
            }
            return await SendCoreAsync(method, uri, body, accessToken, cancellation, mailbox).ConfigureAwait(false);
        }
        /// <summary>
        /// Decodes the middle segment of a three-part token and requires both aud and iss to equal
        /// "desktop-identity-test-" followed by the brand. Every failure, including bad Base64 or
        /// JSON, becomes TEST_TOKEN_AUDIENCE_INVALID.
        /// </summary>
        private void ValidateTestAudience(string token)
        {
            try
            {
                string[] parts = token.Split('.');
                if (parts.Length != 3) throw new FormatException();
                // Converts Base64url to standard Base64 and pads it to a multiple of four; for
                // example, a 22-character segment becomes 24 characters ending in two "=".
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                payload = payload.PadRight((payload.Length + 3) / 4 * 4, '=');
                Dictionary<string, object> claims = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
                object audience, issuer; string expected = "desktop-identity-test-" + endpoint.Brand;
                if (!claims.TryGetValue("aud", out audience) || !Equals(audience, expected) ||
                    !claims.TryGetValue("iss", out issuer) || !Equals(issuer, expected)) throw new FormatException();
            }
            catch { throw new DevelopmentIdentityException("TEST_TOKEN_AUDIENCE_INVALID"); }
        }
        /// <summary>
        /// Rejects any method other than GET and POST before queuing work, then runs the blocking
        /// HttpWebRequest exchange on the thread pool. If the token is already cancelled, the task
        /// is cancelled before it starts; a later cancellation aborts the request.
        /// </summary>
        private Task<Dictionary<string, object>> SendCoreAsync(string method, Uri uri, Dictionary<string, object> body, string accessToken, CancellationToken cancellation, string mailbox = null)
        {
            if (method != "GET" && method != "POST") throw new DevelopmentIdentityException("TEST_METHOD_INVALID");
            return Task.Run(delegate {
            cancellation.ThrowIfCancellationRequested();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // No proxy, no redirects and no default credentials, with 8-second timeouts, so the
            // request goes straight to the given host and a 3xx reply is returned instead of
            // followed.
            request.Method = method; request.Proxy = null; request.AllowAutoRedirect = false;
            request.Timeout = 8000; request.ReadWriteTimeout = 8000;
            request.UseDefaultCredentials = false; request.PreAuthenticate = false;
            // The service must echo this scope value in its response header, which is checked
            // below for both success and error replies.
            request.Headers["X-Dorberel-Test-Scope"] = endpoint.Scope;
            if (mailbox != null) request.Headers["X-Dorberel-Test-Mailbox"] = mailbox;
            if (!string.IsNullOrEmpty(accessToken)) request.Headers["Authorization"] = "Bearer " + accessToken;
            // Caps JSON text at 262144 characters and nesting at 24 levels, both when writing the
            // body and when parsing the reply.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 24 };
            // Abort makes a pending call fail with a WebException, and the catch checks the token
            // first, so a cancellation surfaces as OperationCanceledException.
            using (cancellation.Register(request.Abort))
            {
                try
                {
                    if (body != null)
                    {
                        // Bodies over 65536 UTF-8 bytes are rejected before anything is written,
                        // and the byte copy is zeroed whether it was sent or rejected.
                        byte[] raw = Encoding.UTF8.GetBytes(serializer.Serialize(body));
                        try
                        {
                            if (raw.Length > 65536) throw new DevelopmentIdentityException("TEST_REQUEST_TOO_LARGE");
                            request.ContentType = "application/json; charset=utf-8";
                            request.ContentLength = raw.Length;
                            using (Stream input = request.GetRequestStream()) input.Write(raw, 0, raw.Length);
                        }
                        finally { Array.Clear(raw, 0, raw.Length); }
                    }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // Checked before the status, so a reply without the matching scope fails
                        // with TEST_SCOPE_MISMATCH whatever its status.
                        if (response.Headers["X-Dorberel-Test-Scope"] != endpoint.Scope) throw new DevelopmentIdentityException("TEST_SCOPE_MISMATCH");
                        // A 3xx reply, which is returned because redirects are off, fails here.
                        if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300) throw new DevelopmentIdentityException("TEST_HTTP_REJECTED");
                        // Logout may answer 204 with no body, which would fail JSON parsing, so it
                        // yields an empty result instead.
                        if (response.StatusCode == HttpStatusCode.NoContent && uri.AbsolutePath.EndsWith("/v1/auth/logout", StringComparison.Ordinal))
                            return new Dictionary<string, object>();
                        using (Stream stream = response.GetResponseStream())
                        using (var output = new MemoryStream())
                        {
                            byte[] buffer = new byte[8192]; int count;
                            // Reads in 8 KB chunks, checks cancellation between chunks, and stops
                            // once the total would pass 262144 bytes.
                            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                cancellation.ThrowIfCancellationRequested();
                                if (output.Length + count > 262144) throw new DevelopmentIdentityException("TEST_RESPONSE_TOO_LARGE");
                                output.Write(buffer, 0, count);
                            }
                            // The top level must be a JSON object; an array, a scalar or null
                            // gives TEST_RESPONSE_INVALID.
                            var value = serializer.DeserializeObject(Encoding.UTF8.GetString(output.ToArray())) as Dictionary<string, object>;
                            if (value == null) throw new DevelopmentIdentityException("TEST_RESPONSE_INVALID");
                            return value;
                        }
                    }
                }
                catch (WebException failure)
                {
                    // The error response, if any, is disposed on leaving this block. A null
                    // response means no HTTP reply arrived, as with a refused connection or a
                    // timeout.
                    using (HttpWebResponse failed = failure.Response as HttpWebResponse)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // An error reply must carry the matching scope header too; when there is
                        // no reply, this check is skipped.
                        if (failed != null && failed.Headers["X-Dorberel-Test-Scope"] != endpoint.Scope) throw new DevelopmentIdentityException("TEST_SCOPE_MISMATCH");
                        // The body is parsed only when its length is declared and is at most 16384
                        // bytes. A reply of unknown length reports -1 and goes straight to the
                        // generic code.
                        if (failed != null && failed.ContentLength >= 0 && failed.ContentLength <= 16384)
                        {
                            try
                            {
                                using (var reader = new StreamReader(failed.GetResponseStream(), Encoding.UTF8))
                                {
                                    var reply = new JavaScriptSerializer { MaxJsonLength = 16384 }.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                                    object error;
                                    // In real-mail mode, a testMail section in the error updates
                                    // the retry delay and, if it carries budget keys, the attempt
                                    // budget; a malformed budget there throws TEST_HEALTH_INVALID.
                                    if (RealMail && reply != null && reply.TryGetValue("testMail", out error) && error is Dictionary<string, object>)
                                    {
                                        var delivery = (Dictionary<string, object>)error; object retry;
                                        if (delivery.TryGetValue("retryAfterSeconds", out retry)) MailRetryAfterSeconds = Math.Max(0, Math.Min(300, Convert.ToInt32(retry)));
                                        if (delivery.ContainsKey("remainingRealMailAttempts") || delivery.ContainsKey("realMailAttemptLimitEnabled")) ReadMailAttemptPolicy(delivery);
                                    }
                                    // The code is accepted either at the top level or inside an
                                    // "error" object.
                                    if (reply != null && reply.TryGetValue("error", out error) && error is Dictionary<string, object>)
                                        reply = (Dictionary<string, object>)error;
                                    string typed = reply != null && reply.TryGetValue("code", out error) ? error as string : null;
                                    var allowedErrors = new HashSet<string> { "GRAPHIC_CHALLENGE_REQUIRED", "GRAPHIC_CHALLENGE_INVALID", "EMAIL_CODE_INVALID", "EMAIL_CODE_EXPIRED", "EMAIL_ALREADY_USED", "USERNAME_ALREADY_USED", "EMAIL_SEND_TOO_FREQUENT", "TEST_SYNTHETIC_EMAIL_REQUIRED", "TEST_MAILBOX_REQUIRED", "MACHINE_ALREADY_REGISTERED", "NETWORK_REGISTRATION_LIMIT", "PASSWORD_LOCKED", "INVALID_CREDENTIALS", "TEST_MAIL_NOT_OWNED", "RATE_LIMITED", "SMS_RATE_LIMITED", "NETWORK_DAILY_REGISTRATION_LIMIT", "EMAIL_CONTEXT_CONFLICT", "EMAIL_DELIVERY_BUSY", "INVALID_EMAIL_CODE", "INVALID_PASSWORD", "EMAIL_CODE_USED", "EMAIL_ALREADY_LINKED", "EMAIL_ALREADY_REGISTERED", "USERNAME_TAKEN", "USERNAME_INVALID", "VALIDATION_ERROR", "TRIAL_REGISTRATION_COMPUTER_ONLY", "REGISTRATION_IN_PROGRESS", "REGISTRATION_CONTEXT_CHANGED", "TEST_RECIPIENT_NOT_ALLOWED", "REAL_MAIL_NO_TEST_CODE", "EMAIL_ACCOUNT_UNAVAILABLE", "EMAIL_DELIVERY_FAILED", "EMAIL_DELIVERY_UNKNOWN", "EMAIL_PROVIDER_UNAVAILABLE", "EMAIL_NOT_VERIFIED", "PASSWORD_SETUP_REQUIRED", "INVALID_LINK_INPUT", "INVALID_EMAIL", "EMAIL_CONFIRMATION_MISMATCH", "USERNAME_ALREADY_SET" };
                                    // Only listed codes pass through unchanged; any other code
                                    // falls through to the status-based code below.
                                    if (typed != null && allowedErrors.Contains(typed)) throw new DevelopmentIdentityException(typed);
                                }
                            }
                            catch (DevelopmentIdentityException) { throw; }
                            catch { }
                        }
                        // Example: no reply gives TEST_SERVICE_UNAVAILABLE, 401 gives
                        // TEST_SESSION_EXPIRED, and a 500 or an unlisted code gives
                        // TEST_HTTP_REJECTED. A 429 whose body holds
                        // {"error":{"code":"RATE_LIMITED"}} has already left above as
                        // RATE_LIMITED.
                        throw new DevelopmentIdentityException(failed == null ? "TEST_SERVICE_UNAVAILABLE" : failed.StatusCode == HttpStatusCode.Unauthorized ? "TEST_SESSION_EXPIRED" : "TEST_HTTP_REJECTED");
                    }
                }
            }
            }, cancellation);
        }
    }

    /// <summary>
    /// Mutable holder for one session's user, account, device and refresh-operation identifiers,
    /// its tokens and their expiry times, with no behavior of its own.
    /// </summary>
    internal sealed class DevelopmentSession
    {
        public string UserId; public string Account; public string AccessToken;
        public string RefreshToken; public string RefreshTokenExpiresAt; public string RefreshOperationId; public string DeviceId; public DateTime ExpiresUtc;
    }
}
