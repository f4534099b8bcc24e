/*
 * Gates entry into a workspace behind a signed-in session that a remote service has re-verified
 * within the last 30 seconds. Most public operations run through ExecuteAsync, which holds one
 * semaphore, resets the gate to Checking and records any failure as State Failed plus ErrorCode
 * instead of throwing. Sign-in paths pass the server response to AcceptSession, which validates
 * and stores it, and then to VerifyAsync, which cross-checks profile, device list and token claims
 * before setting Ready. The three constructor flags choose which checks VerifyAsync applies and
 * whether the business session can be exported or resumed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto.DevelopmentIdentity
{
    internal sealed class DevelopmentEmailGate
    {
        /// <summary>
        /// Carries every remote call as method, path, body and optional bearer token; store
        /// persists the session, the refresh operation id and the binding deferral.
        /// </summary>
        private readonly IDevelopmentTransport transport;
        private readonly IDevelopmentSessionStore store;
        /// <summary>
        /// desktopServiceContract and manualMailContract together decide whether VerifyAsync
        /// collects feature codes or calls the test business endpoint; formalBusinessSession swaps
        /// the membership check for an account-identity check and blocks ResumeAsync.
        /// </summary>
        private readonly bool desktopServiceContract;
        private readonly bool manualMailContract;
        private readonly bool formalBusinessSession;
        /// <summary>
        /// Lets one operation run at a time; ExecuteAsync and LogoutAsync hold it for the whole
        /// call, so a second caller waits instead of seeing half-updated fields.
        /// </summary>
        private readonly SemaphoreSlim operation = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Feature codes from the membership seen by the last VerifyAsync; cleared at the start of
        /// every ExecuteAsync, so HasLocalFeature reports nothing until a verify succeeds again.
        /// </summary>
        private readonly HashSet<string> verifiedFeatures =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// User ids whose binding offer was skipped in this process, so ShouldOfferBinding stays
        /// false even when the store could not record the choice.
        /// </summary>
        private readonly HashSet<string> deferredThisRun = new HashSet<string>();
        private DevelopmentSession session;
        /// <summary>
        /// Instant the last successful VerifyAsync stops counting; CanEnterWorkspace needs both
        /// this and the session expiry to lie in the future.
        /// </summary>
        private DateTime verifiedUntilUtc;
        /// <summary>
        /// Whole login response that asked for device confirmation, ticket included;
        /// DeviceChallenge hands out only a copy without the ticket.
        /// </summary>
        private Dictionary<string, object> pendingDevice;
        /// <summary>
        /// Confirmation request frozen on the first ConfirmDeviceAsync attempt and resent unchanged
        /// on retries, so ticket, revision and requestId stay the same.
        /// </summary>
        private Dictionary<string, object> pendingConfirmation;

        /// <summary>
        /// All flags default to false, and the gate starts SignedOut with no session and no pending
        /// challenge.
        /// </summary>
        internal DevelopmentEmailGate(
            IDevelopmentTransport transport,
            IDevelopmentSessionStore store,
            bool desktopServiceContract = false,
            bool manualMailContract = false,
            bool formalBusinessSession = false)
        {
            this.transport = transport;
            this.store = store;
            this.desktopServiceContract = desktopServiceContract;
            this.manualMailContract = manualMailContract;
            this.formalBusinessSession = formalBusinessSession;
            State = DevelopmentGateState.SignedOut;
        }

        /// <summary>
        /// True only while the workspace can be entered, manualMailContract is set and the last
        /// verify listed this code; a null code is looked up as the empty string, which VerifyAsync
        /// never adds.
        /// </summary>
        internal bool HasLocalFeature(string code)
        {
            return CanEnterWorkspace && manualMailContract &&
                verifiedFeatures.Contains(code ?? "");
        }

        /// <summary>
        /// Hands out the refresh token and device id only when all three flags are set and the
        /// session is currently verified; refreshTokenExpiresAt is the raw trimmed text
        /// AcceptSession stored.
        /// </summary>
        internal Dictionary<string, object> ExportVerifiedBusinessSession()
        {
            if (!formalBusinessSession || !desktopServiceContract ||
                !manualMailContract || !CanEnterWorkspace)
            {
                throw new DevelopmentIdentityException(
                    "CLOUD_BUSINESS_SESSION_UNVERIFIED");
            }
            return new Dictionary<string, object> {
                { "user", new Dictionary<string, object> {
                    { "id", session.UserId },
                    { "phone", session.Account }
                } },
                { "refreshToken", session.RefreshToken },
                { "refreshTokenExpiresAt", session.RefreshTokenExpiresAt },
                { "deviceId", session.DeviceId }
            };
        }

        /// <summary>
        /// Drops the in-memory session and its verification without calling the server or writing
        /// to the store, unlike LogoutAsync; the pending device challenge fields are not touched.
        /// </summary>
        internal void DetachBusinessSession()
        {
            if (!formalBusinessSession)
            {
                throw new DevelopmentIdentityException(
                    "CLOUD_BUSINESS_SESSION_UNVERIFIED");
            }
            session = null;
            verifiedUntilUtc = DateTime.MinValue;
            verifiedFeatures.Clear();
            LastProfile = null;
            State = DevelopmentGateState.SignedOut;
        }

        /// <summary>
        /// Rebuilt by each successful VerifyAsync from /v1/me; DirectLinkAsync and LinkAsync
        /// compare its values before and after linking.
        /// </summary>
        internal Dictionary<string, object> LastProfile { get; private set; }

        /// <summary>
        /// Returns a copy of the pending challenge with the ticket removed, so callers can show the
        /// choices while the ticket stays inside the gate; null when nothing is pending.
        /// </summary>
        internal Dictionary<string, object> DeviceChallenge
        {
            get
            {
                if (pendingDevice == null)
                {
                    return null;
                }
                var copy = new Dictionary<string, object>(pendingDevice);
                copy.Remove("ticket");
                return copy;
            }
        }

        /// <summary>
        /// Discards both the challenge and any frozen request, so a later ConfirmDeviceAsync fails
        /// with TEST_DEVICE_CHALLENGE_MISSING.
        /// </summary>
        internal void CancelDeviceConfirmation()
        {
            pendingDevice = null;
            pendingConfirmation = null;
            State = DevelopmentGateState.SignedOut;
        }

        internal string Account { get { return session == null ? "" : session.Account; } }
        internal DevelopmentGateState State { get; private set; }
        internal string ErrorCode { get; private set; }
        /// <summary>
        /// Set by SkipBindingAsync when the store refused the deferral; the skip still holds for
        /// this run through deferredThisRun.
        /// </summary>
        internal bool BindingPreferenceNotSaved { get; private set; }

        /// <summary>
        /// Offers email binding only for a verified session whose profile has no email and whose
        /// user was not deferred, either in this run or in the store.
        /// </summary>
        internal bool ShouldOfferBinding
        {
            get
            {
                // CanEnterWorkspace is tested before session.UserId is read, so the session is
                // known to be non-null when deferredThisRun is consulted.
                if (!EmailAccountScope.AllowBinding || !CanEnterWorkspace ||
                    Text(LastProfile, "email").Length != 0 ||
                    deferredThisRun.Contains(session.UserId))
                {
                    return false;
                }
                try
                {
                    return !store.IsBindingDeferred(session.UserId);
                }
                catch (System.IO.IOException)
                {
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    return true;
                }
                catch (System.Security.SecurityException)
                {
                    return true;
                }
                catch (DevelopmentIdentityException)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Needs Ready, a session whose access expiry is still ahead and a verify less than 30
        /// seconds old: a verify at time T lets this return true only until T plus 30 seconds, even
        /// if the token lasts an hour.
        /// </summary>
        internal bool CanEnterWorkspace
        {
            get
            {
                return State == DevelopmentGateState.Ready &&
                    session != null && DateTime.UtcNow < session.ExpiresUtc &&
                    DateTime.UtcNow < verifiedUntilUtc;
            }
        }

        /// <summary>
        /// A missing dictionary, a missing key or a non-string value all give the empty string, so
        /// callers compare with "" and never receive null.
        /// </summary>
        private static string Text(Dictionary<string, object> value, string key)
        {
            object result;
            return value != null && value.TryGetValue(key, out result) &&
                result is string ? ((string)result).Trim() : "";
        }

        /// <summary>
        /// Only a boxed bool true counts; the string "true" or the number 1 give false.
        /// </summary>
        private static bool True(Dictionary<string, object> value, string key)
        {
            object result;
            return value != null && value.TryGetValue(key, out result) &&
                result is bool && (bool)result;
        }

        /// <summary>
        /// Null when the key is absent or holds anything other than a string-keyed dictionary.
        /// </summary>
        private static Dictionary<string, object> Map(
            Dictionary<string, object> value, string key)
        {
            object result;
            return value != null && value.TryGetValue(key, out result) ?
                result as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Normalizes an account for comparison: a number matching +86 then 1[3-9] and nine digits
        /// loses its three-character +86 prefix, a bare 11-digit number of that form or an email
        /// stays as it is, and anything else becomes empty.
        /// </summary>
        private static string AccountIdentity(string value)
        {
            string item = (value ?? "").Trim();
            if (System.Text.RegularExpressions.Regex.IsMatch(
                item, @"\A\+861[3-9][0-9]{9}\z"))
            {
                return item.Substring(3);
            }
            if (System.Text.RegularExpressions.Regex.IsMatch(
                item, @"\A1[3-9][0-9]{9}\z") || EmailAccountScope.IsEmail(item))
            {
                return item;
            }
            return "";
        }

        /// <summary>
        /// Fetches /v2/email/capabilities without a token and passes it to
        /// EmailAccountScope.RequireCapabilities for the given purpose; the result is returned so
        /// callers can check an installation identity against it.
        /// </summary>
        private async Task<Dictionary<string, object>> PreflightAsync(
            CancellationToken cancellation, string purpose = null)
        {
            Dictionary<string, object> capabilities = await transport.SendAsync(
                "GET", "/v2/email/capabilities", null, null,
                cancellation).ConfigureAwait(false);
            EmailAccountScope.RequireCapabilities(capabilities, purpose);
            return capabilities;
        }

        private async Task ExecuteAsync(
            Func<Task> action, CancellationToken cancellation)
        {
            // Waiting honours cancellation; a cancellation here escapes to the caller, because the
            // try that records ErrorCode and releases the semaphore has not started yet.
            await operation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                // Verification and features are revoked before the action runs, so
                // CanEnterWorkspace stays false during the operation and after any failure.
                State = DevelopmentGateState.Checking;
                verifiedUntilUtc = DateTime.MinValue;
                ErrorCode = null;
                verifiedFeatures.Clear();
                try
                {
                    await action().ConfigureAwait(false);
                }
                catch (DevelopmentIdentityException exception)
                {
                    State = DevelopmentGateState.Failed;
                    ErrorCode = exception.Code;
                }
                catch (OperationCanceledException)
                {
                    State = DevelopmentGateState.Failed;
                    ErrorCode = "TEST_CANCELLED";
                }
                catch
                {
                    State = DevelopmentGateState.Failed;
                    ErrorCode = "TEST_OPERATION_FAILED";
                }
            }
            finally
            {
                operation.Release();
            }
        }

        /// <summary>
        /// Builds a session from a sign-in or refresh response, validates it, saves it to the store
        /// and only then makes it current; a rejected response leaves the session field as it was.
        /// </summary>
        private void AcceptSession(
            Dictionary<string, object> body, string expectedUser,
            string refreshedDevice = null)
        {
            Dictionary<string, object> user = Map(body, "user");
            var candidate = new DevelopmentSession {
                UserId = Text(user, "id"),
                Account = Text(user, "phone"),
                AccessToken = Text(body, "accessToken"),
                RefreshToken = Text(body, "refreshToken"),
                RefreshTokenExpiresAt = Text(body, "refreshTokenExpiresAt"),
                DeviceId = Text(body, "deviceId")
            };
            // On a refresh (expectedUser given) a response without deviceId inherits the saved
            // device id; with no saved id it stays empty and fails the device pattern below.
            if (candidate.DeviceId.Length == 0 && expectedUser != null)
            {
                candidate.DeviceId = refreshedDevice == null ? "" : refreshedDevice;
            }
            // A refresh must keep the same device; a response naming another device is refused
            // before the shape checks.
            if (refreshedDevice != null && candidate.DeviceId != refreshedDevice)
            {
                throw new DevelopmentIdentityException("TEST_DEVICE_CHANGED");
            }
            int expiresIn;
            // Requires a user id and account, an access token of 16 to 16384 chars without line
            // breaks, a refresh token of 32 to 16384 chars, a device id of "windows-" plus 32
            // lowercase hex digits, and expiresIn from 1 to 86400; expiresIn may arrive as a
            // number or a string because it is turned into invariant text before parsing.
            if (candidate.UserId.Length == 0 || candidate.Account.Length == 0 ||
                candidate.AccessToken.Length < 16 ||
                candidate.RefreshToken.Length < 32 ||
                candidate.AccessToken.Length > 16384 ||
                candidate.RefreshToken.Length > 16384 ||
                candidate.AccessToken.IndexOfAny(new[] { '\r', '\n' }) >= 0 ||
                !System.Text.RegularExpressions.Regex.IsMatch(
                    candidate.DeviceId, @"\Awindows-[0-9a-f]{32}\z") ||
                !int.TryParse(Convert.ToString(
                    body.ContainsKey("expiresIn") ? body["expiresIn"] : null,
                    CultureInfo.InvariantCulture), out expiresIn) ||
                expiresIn < 1 || expiresIn > 86400)
            {
                throw new DevelopmentIdentityException("TEST_SESSION_INVALID");
            }
            // Checked after the shape checks, so a malformed refresh reports TEST_SESSION_INVALID
            // rather than an account change.
            if (expectedUser != null && expectedUser != candidate.UserId)
            {
                throw new DevelopmentIdentityException("TEST_ACCOUNT_CHANGED");
            }
            // Expiry is counted from the local clock: expiresIn 3600 ends the session one hour
            // after this line.
            candidate.ExpiresUtc = DateTime.UtcNow.AddSeconds(expiresIn);
            // Saved before it is adopted, so a store failure leaves the previous session field in
            // place.
            store.Save(candidate);
            session = candidate;
        }

        /// <summary>
        /// Reads the middle segment of a three-part dot-separated token as base64url JSON without
        /// checking any signature; any failure, including bad base64 or JSON, becomes
        /// TEST_SESSION_INVALID.
        /// </summary>
        private static Dictionary<string, object> SessionClaims(string token)
        {
            try
            {
                string[] parts = token.Split('.');
                if (parts.Length != 3)
                {
                    throw new FormatException();
                }
                string body = parts[1].Replace('-', '+').Replace('_', '/');
                // Pads to a multiple of four: a 22-character segment gives (22 + 3) / 4 * 4 = 24,
                // so two '=' are appended; a 24-character segment is left as is.
                body = body.PadRight((body.Length + 3) / 4 * 4, '=');
                return new JavaScriptSerializer().Deserialize<
                    Dictionary<string, object>>(Encoding.UTF8.GetString(
                    Convert.FromBase64String(body)));
            }
            catch
            {
                throw new DevelopmentIdentityException("TEST_SESSION_INVALID");
            }
        }

        /// <summary>
        /// Checks the current session against the server in order: user id from /v1/me, then
        /// account or membership, exactly one current active device matching the token's did claim,
        /// then features or the business test endpoint. Only when every step passes does it open
        /// the 30-second window and set Ready; a throw leaves State at Checking for ExecuteAsync to
        /// turn into Failed.
        /// </summary>
        private async Task VerifyAsync(CancellationToken cancellation)
        {
            if (session == null || session.ExpiresUtc <= DateTime.UtcNow)
            {
                throw new DevelopmentIdentityException("TEST_SESSION_EXPIRED");
            }
            Dictionary<string, object> me = await transport.SendAsync(
                "GET", "/v1/me", null, session.AccessToken,
                cancellation).ConfigureAwait(false);
            Dictionary<string, object> user = Map(me, "user");
            // A missing or different user id means the token belongs to another account.
            if (Text(user, "id") != session.UserId)
            {
                throw new DevelopmentIdentityException("TEST_ACCOUNT_CHANGED");
            }
            // Formal sessions compare normalized accounts case-insensitively; a stored account
            // that does not normalize fails even if the server returns the same text.
            if (formalBusinessSession)
            {
                string current = AccountIdentity(session.Account);
                string received = AccountIdentity(Text(user, "phone"));
                if (current.Length == 0 ||
                    !string.Equals(received, current, StringComparison.OrdinalIgnoreCase))
                {
                    throw new DevelopmentIdentityException("TEST_ACCOUNT_CHANGED");
                }
            }
            // Non-formal sessions need membership.active to be boolean true.
            if (!formalBusinessSession &&
                !True(Map(me, "membership"), "active"))
            {
                throw new DevelopmentIdentityException(
                    "TEST_MEMBERSHIP_UNAVAILABLE");
            }
            Dictionary<string, object> listed = await transport.SendAsync(
                "GET", "/v1/devices", null, session.AccessToken,
                cancellation).ConfigureAwait(false);
            object rawDevices;
            // Keeps only entries flagged current; a missing devices key or a value that is not an
            // array gives an empty list, which the single-device check below rejects.
            var devices = listed.TryGetValue("devices", out rawDevices) ?
                (rawDevices as object[] ?? new object[0]).OfType<
                    Dictionary<string, object>>().Where(
                    item => True(item, "current")).ToArray() :
                new Dictionary<string, object>[0];
            // No current device and several current devices are both treated as a device change.
            if (devices.Length != 1 || !True(devices[0], "active"))
            {
                throw new DevelopmentIdentityException("TEST_DEVICE_CHANGED");
            }
            Dictionary<string, object> claims = SessionClaims(session.AccessToken);
            // The token's sub and did claims must match the session user and the server's current
            // device; the empty-id test stops two empty values from matching.
            if (Text(claims, "sub") != session.UserId ||
                Text(claims, "did") != Text(devices[0], "id") ||
                Text(devices[0], "id").Length == 0)
            {
                throw new DevelopmentIdentityException("TEST_DEVICE_CHANGED");
            }
            // canSkip is always true here; emailVerified and passwordSet are false when absent or
            // not boolean.
            LastProfile = new Dictionary<string, object> {
                { "userId", session.UserId },
                { "email", Text(user, "email") },
                { "username", Text(user, "username") },
                { "emailVerified", True(user, "emailVerified") },
                { "passwordSet", True(user, "passwordSet") },
                { "canSkip", true }
            };
            // Features are gathered only under manualMailContract; entries without a featureCode
            // are skipped, and a missing features array leaves the set empty.
            if (manualMailContract)
            {
                Dictionary<string, object> membership = Map(me, "membership");
                object rawFeatures;
                object[] features = membership != null && membership.TryGetValue(
                    "features", out rawFeatures) ? rawFeatures as object[] : null;
                if (features != null)
                {
                    foreach (object value in features)
                    {
                        string code = Text(value as
                            Dictionary<string, object>, "featureCode");
                        if (code.Length > 0)
                        {
                            verifiedFeatures.Add(code);
                        }
                    }
                }
            }
            // The test business endpoint is called only for desktop contracts without manual mail,
            // and both ok and testOnly must be boolean true.
            if (desktopServiceContract && !manualMailContract)
            {
                Dictionary<string, object> business = await transport.SendAsync(
                    "GET", "/test/business", null, session.AccessToken,
                    cancellation).ConfigureAwait(false);
                if (!True(business, "ok") || !True(business, "testOnly"))
                {
                    throw new DevelopmentIdentityException(
                        "TEST_BUSINESS_GATE_DENIED");
                }
            }
            // A cancellation that arrives after the last request still keeps Ready from being set.
            cancellation.ThrowIfCancellationRequested();
            // After 30 seconds CanEnterWorkspace turns false until RecheckAsync or another
            // operation verifies again.
            verifiedUntilUtc = DateTime.UtcNow.AddSeconds(30);
            State = DevelopmentGateState.Ready;
        }

        /// <summary>
        /// Signs in by email or username, or by phone when legacyPhone is set; it ends with a
        /// verified Ready session, with DeviceConfirmationRequired and a stored challenge, or with
        /// Failed and a code.
        /// </summary>
        internal async Task LoginAsync(
            string account, string password, string deviceId, bool legacyPhone,
            CancellationToken cancellation,
            Dictionary<string, object> hardware = null, string installationId = null)
        {
            await ExecuteAsync(async () => {
                // Any earlier session and challenge are dropped first, so a failed login leaves
                // the gate without a session.
                session = null;
                pendingDevice = null;
                pendingConfirmation = null;
                if (!legacyPhone && !EmailUsernamePolicy.IsLoginIdentity(account))
                {
                    throw new DevelopmentIdentityException("LOGIN_IDENTITY_INVALID");
                }
                // Username logins (not legacy and not an email) preflight with purpose
                // USERNAME_LOGIN; email and phone logins use the default purpose.
                Dictionary<string, object> capabilities = await PreflightAsync(
                    cancellation, !legacyPhone && !EmailAccountScope.IsEmail(account)
                        ? "USERNAME_LOGIN" : null).ConfigureAwait(false);
                var payload = new Dictionary<string, object> {
                    { legacyPhone ? "phone" : "account", account },
                    { "password", password }
                };
                // installationId replaces hardware only for non-legacy logins; a legacy login, or
                // one without installationId, must supply hardware or fails with
                // TEST_HARDWARE_REQUIRED.
                if (!legacyPhone && installationId != null)
                {
                    EmailAccountScope.RequireInstallationIdentity(
                        capabilities, installationId);
                    payload["installationId"] = installationId;
                }
                else
                {
                    if (hardware == null)
                    {
                        throw new DevelopmentIdentityException("TEST_HARDWARE_REQUIRED");
                    }
                    payload["hardware"] = hardware;
                }
                Dictionary<string, object> body;
                try
                {
                    body = await transport.SendAsync(
                        "POST", legacyPhone
                            ? "/v2/auth/password-login"
                            : "/v2/email/login", payload, null,
                        cancellation).ConfigureAwait(false);
                }
                finally
                {
                    // The payload holding the password is emptied once the request returns or
                    // throws.
                    payload.Clear();
                }
                if (!legacyPhone && installationId != null &&
                    Text(body, "status") == "LEGACY_DEVICE_IDENTITY_REQUIRED")
                {
                    throw new DevelopmentIdentityException(
                        "LEGACY_DEVICE_IDENTITY_REQUIRED");
                }
                if (Text(body, "status") == "PASSWORD_SETUP_REQUIRED")
                {
                    throw new DevelopmentIdentityException(
                        "PASSWORD_SETUP_REQUIRED");
                }
                if (Text(body, "status") == "PASSWORD_LOCKED")
                {
                    throw new DevelopmentIdentityException("PASSWORD_LOCKED");
                }
                // These three statuses start device confirmation: the whole response is kept for
                // ConfirmDeviceAsync and the operation ends without a session, with State left at
                // DeviceConfirmationRequired.
                if (new[] { "BIND_CONFIRM_REQUIRED", "REPLACE_REQUIRED",
                    "RETENTION_AND_BIND_REQUIRED" }.Contains(Text(body, "status")))
                {
                    // Ticket and revision are both copied into the confirmation request later, so
                    // a response lacking either is rejected now.
                    if (Text(body, "ticket").Length == 0 || !body.ContainsKey("revision"))
                    {
                        throw new DevelopmentIdentityException(
                            "TEST_DEVICE_CHALLENGE_INVALID");
                    }
                    pendingDevice = new Dictionary<string, object>(body);
                    State = DevelopmentGateState.DeviceConfirmationRequired;
                    return;
                }
                if (Text(body, "status") != "SIGNED_IN")
                {
                    throw new DevelopmentIdentityException("TEST_LOGIN_NOT_COMPLETE");
                }
                // No expected user is passed, so a fresh login may be any account.
                AcceptSession(body, null);
                await VerifyAsync(cancellation).ConfigureAwait(false);
            }, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Completes a challenge left by LoginAsync. The first call validates the choice and
        /// freezes a confirmation request; later calls, such as after a network error, resend that
        /// frozen request and ignore any new choice.
        /// </summary>
        internal async Task ConfirmDeviceAsync(
            Dictionary<string, object> choice, CancellationToken cancellation)
        {
            await ExecuteAsync(async () => {
                if (pendingDevice == null)
                {
                    throw new DevelopmentIdentityException(
                        "TEST_DEVICE_CHALLENGE_MISSING");
                }
                if (pendingConfirmation == null)
                {
                    // requestId must parse as a GUID; it is kept as the original text and resent
                    // unchanged in every retry.
                    string requestId = Text(choice, "requestId");
                    Guid parsed;
                    if (!Guid.TryParse(requestId, out parsed))
                    {
                        throw new DevelopmentIdentityException(
                            "TEST_DEVICE_CHOICE_INVALID");
                    }
                    string status = Text(pendingDevice, "status");
                    // REPLACE_REQUIRED needs a device to replace, and RETENTION_AND_BIND_REQUIRED
                    // needs a keepDeviceIds entry, whose value is passed on unchecked.
                    if (status == "REPLACE_REQUIRED" &&
                        Text(choice, "replaceDeviceId").Length == 0)
                    {
                        throw new DevelopmentIdentityException(
                            "TEST_DEVICE_CHOICE_INVALID");
                    }
                    if (status == "RETENTION_AND_BIND_REQUIRED" &&
                        !choice.ContainsKey("keepDeviceIds"))
                    {
                        throw new DevelopmentIdentityException(
                            "TEST_DEVICE_CHOICE_INVALID");
                    }
                    pendingConfirmation = new Dictionary<string, object> {
                        { "ticket", pendingDevice["ticket"] },
                        { "revision", pendingDevice["revision"] },
                        { "requestId", requestId }
                    };
                    if (Text(choice, "replaceDeviceId").Length > 0)
                    {
                        pendingConfirmation["replaceDeviceId"] =
                            choice["replaceDeviceId"];
                    }
                    if (choice.ContainsKey("keepDeviceIds"))
                    {
                        pendingConfirmation["keepDeviceIds"] = choice["keepDeviceIds"];
                    }
                }
                // A copy is sent so the frozen request stays intact for a retry.
                Dictionary<string, object> body = await transport.SendAsync(
                    "POST", "/v2/auth/confirm-computer",
                    new Dictionary<string, object>(pendingConfirmation),
                    null, cancellation).ConfigureAwait(false);
                if (Text(body, "status") != "SIGNED_IN")
                {
                    throw new DevelopmentIdentityException("TEST_LOGIN_NOT_COMPLETE");
                }
                AcceptSession(body, null);
                // The challenge is cleared only after AcceptSession succeeds; if it throws, the
                // frozen request remains for another attempt.
                pendingDevice = null;
                pendingConfirmation = null;
                await VerifyAsync(cancellation).ConfigureAwait(false);
            }, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Completes an email registration from a caller-built body: the username is replaced by
        /// the one EmailUsernamePolicy.NewUsername returns, the email must pass
        /// EmailAccountScope.IsEmail, and an installationId, when present, must fit the
        /// capabilities and may not come with hardware.
        /// </summary>
        internal async Task RegisterAsync(
            Dictionary<string, object> body, CancellationToken cancellation)
        {
            await ExecuteAsync(async () => {
                // Derived before the email check and before any network call.
                string requestedUsername = EmailUsernamePolicy.NewUsername(
                    Text(body, "username"));
                if (!EmailAccountScope.IsEmail(Text(body, "email")))
                {
                    throw new DevelopmentIdentityException("INVALID_EMAIL");
                }
                session = null;
                Dictionary<string, object> capabilities = await PreflightAsync(
                    cancellation, "REGISTER").ConfigureAwait(false);
                if (body.ContainsKey("installationId"))
                {
                    EmailAccountScope.RequireInstallationIdentity(
                        capabilities, body["installationId"] as string);
                    if (body.ContainsKey("hardware"))
                    {
                        throw new DevelopmentIdentityException(
                            "CLOUD_REQUEST_INVALID");
                    }
                }
                // A copy is sent and then cleared, so the caller's dictionary is never changed.
                var requestBody = new Dictionary<string, object>(body);
                requestBody["username"] = requestedUsername;
                Dictionary<string, object> response;
                try
                {
                    response = await transport.SendAsync(
                        "POST", "/v2/email/complete", requestBody, null,
                        cancellation).ConfigureAwait(false);
                }
                finally
                {
                    requestBody.Clear();
                }
                if (Text(response, "status") != "SIGNED_IN")
                {
                    throw new DevelopmentIdentityException("TEST_LOGIN_NOT_COMPLETE");
                }
                AcceptSession(response, null);
                await VerifyAsync(cancellation).ConfigureAwait(false);
                if (State != DevelopmentGateState.Ready)
                {
                    throw new DevelopmentIdentityException("TEST_REGISTRATION_INCOMPLETE");
                }
            }, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Restores a saved session through the version-2 safe refresh protocol. With nothing saved
        /// the gate just ends SignedOut; formal business sessions cannot resume this way.
        /// </summary>
        internal async Task ResumeAsync(CancellationToken cancellation)
        {
            await ExecuteAsync(async () => {
                if (formalBusinessSession)
                {
                    throw new DevelopmentIdentityException(
                        "CLOUD_BUSINESS_RESUME_REQUIRED");
                }
                session = null;
                await PreflightAsync(cancellation).ConfigureAwait(false);
                DevelopmentSession saved = store.Load();
                if (saved == null)
                {
                    State = DevelopmentGateState.SignedOut;
                    return;
                }
                if (string.IsNullOrWhiteSpace(saved.UserId) ||
                    string.IsNullOrWhiteSpace(saved.RefreshToken))
                {
                    throw new DevelopmentIdentityException("TEST_SESSION_INVALID");
                }
                // The auth capabilities must advertise safeRefresh, protocol 2 and exactly the
                // refresh-safe endpoint; otherwise no refresh token is sent.
                Dictionary<string, object> capabilities = await transport.SendAsync(
                    "GET", "/v2/auth/capabilities", null, null,
                    cancellation).ConfigureAwait(false);
                if (!True(capabilities, "safeRefresh") ||
                    Convert.ToString(capabilities["sessionProtocol"],
                        CultureInfo.InvariantCulture) != "2" ||
                    Text(capabilities, "refreshEndpoint") != "/v1/auth/refresh-safe")
                {
                    throw new DevelopmentIdentityException("TEST_REFRESH_PROTOCOL_UNKNOWN");
                }
                // The operation id is made once and saved before the refresh call, so a retry
                // after an interrupted refresh sends the same 32 random bytes (44 base64
                // characters) and the reply can be matched to it.
                if (string.IsNullOrEmpty(saved.RefreshOperationId))
                {
                    byte[] operationId = new byte[32];
                    using (RandomNumberGenerator random =
                        RandomNumberGenerator.Create())
                    {
                        random.GetBytes(operationId);
                    }
                    saved.RefreshOperationId = Convert.ToBase64String(operationId);
                    // The raw bytes are zeroed; only the base64 text is kept.
                    Array.Clear(operationId, 0, operationId.Length);
                    store.Save(saved);
                }
                var refreshBody = new Dictionary<string, object> {
                    { "refreshToken", saved.RefreshToken },
                    { "protocolVersion", 2 },
                    { "operationId", saved.RefreshOperationId }
                };
                Dictionary<string, object> refreshed;
                try
                {
                    refreshed = await transport.SendAsync(
                        "POST", "/v1/auth/refresh-safe", refreshBody, null,
                        cancellation).ConfigureAwait(false);
                }
                finally
                {
                    refreshBody.Clear();
                }
                DateTimeOffset refreshedExpiry;
                // The reply must echo the operation id, protocol 2, idleTimeoutDays 30 and a
                // parseable refreshTokenExpiresAt; the parsed value is only checked, since
                // AcceptSession stores the raw text.
                if (Text(refreshed, "operationId") !=
                    saved.RefreshOperationId ||
                    Convert.ToString(refreshed["protocolVersion"],
                        CultureInfo.InvariantCulture) != "2" ||
                    !refreshed.ContainsKey("idleTimeoutDays") ||
                    Convert.ToString(refreshed["idleTimeoutDays"],
                        CultureInfo.InvariantCulture) != "30" ||
                    !DateTimeOffset.TryParse(Text(refreshed, "refreshTokenExpiresAt"),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out refreshedExpiry))
                {
                    throw new DevelopmentIdentityException("TEST_REFRESH_RESULT_UNKNOWN");
                }
                // Passing the saved user and device makes AcceptSession reject a refresh that
                // switches account or device.
                AcceptSession(refreshed, saved.UserId, saved.DeviceId);
                await VerifyAsync(cancellation).ConfigureAwait(false);
            }, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Renews the 30-second window for the current session without signing in again; with no
        /// live session it ends Failed with TEST_SESSION_EXPIRED.
        /// </summary>
        internal async Task RecheckAsync(CancellationToken cancellation)
        {
            await ExecuteAsync(async () => {
                await PreflightAsync(cancellation).ConfigureAwait(false);
                await VerifyAsync(cancellation).ConfigureAwait(false);
            }, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Clears local state first, then revokes the refresh token on the server; returns false
        /// only when that call throws, and the local sign-out has happened either way.
        /// </summary>
        internal async Task<bool> LogoutAsync(CancellationToken cancellation)
        {
            // Does not go through ExecuteAsync, so ErrorCode is not touched and a cancellation
            // while waiting reaches the caller.
            await operation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                // Falls back to the stored session, so a logout before any resume still revokes
                // the saved refresh token.
                DevelopmentSession current = session ?? store.Load();
                // The persisted session is replaced with null before the network call, so a failed
                // revoke cannot leave it behind locally.
                store.Save(null);
                session = null;
                LastProfile = null;
                verifiedFeatures.Clear();
                verifiedUntilUtc = DateTime.MinValue;
                State = DevelopmentGateState.SignedOut;
                if (current == null)
                {
                    return true;
                }
                var body = new Dictionary<string, object> {
                    { "refreshToken", current.RefreshToken }
                };
                try
                {
                    await transport.SendAsync(
                        "POST", "/v1/auth/logout", body, null,
                        cancellation).ConfigureAwait(false);
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    body.Clear();
                }
            }
            finally
            {
                operation.Release();
            }
        }

        /// <summary>
        /// Records that the verified user declined email binding: in memory for this run, and in
        /// the store when it can; a store error only sets BindingPreferenceNotSaved.
        /// </summary>
        internal async Task SkipBindingAsync(CancellationToken cancellation)
        {
            await ExecuteAsync(async () => {
                await PreflightAsync(cancellation).ConfigureAwait(false);
                await VerifyAsync(cancellation).ConfigureAwait(false);
                deferredThisRun.Add(session.UserId);
                // Reset before the save so a failure flag from an earlier skip does not linger
                // after a successful one.
                BindingPreferenceNotSaved = false;
                try
                {
                    store.DeferBinding(session.UserId);
                }
                catch (System.IO.IOException)
                {
                    BindingPreferenceNotSaved = true;
                }
                catch (UnauthorizedAccessException)
                {
                    BindingPreferenceNotSaved = true;
                }
                catch (System.Security.SecurityException)
                {
                    BindingPreferenceNotSaved = true;
                }
                catch (DevelopmentIdentityException)
                {
                    BindingPreferenceNotSaved = true;
                }
            }, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Links an email to the verified account without a code. The email must equal its
        /// confirmation, and an existing username or email in the profile must match the request;
        /// the server must report no email, SMS or password sent, and a fresh verify must show the
        /// new values while emailVerified and passwordSet are unchanged.
        /// </summary>
        internal async Task DirectLinkAsync(
            string username, string email, string emailConfirmation,
            CancellationToken cancellation)
        {
            await ExecuteAsync(async () => {
                if (!EmailAccountScope.AllowBinding)
                {
                    throw new DevelopmentIdentityException(
                        "EMAIL_LINK_NOT_SUPPORTED");
                }
                await PreflightAsync(cancellation).ConfigureAwait(false);
                await VerifyAsync(cancellation).ConfigureAwait(false);
                username = (username ?? "").Trim();
                email = (email ?? "").Trim().ToLowerInvariant();
                emailConfirmation = (emailConfirmation ?? "").Trim().ToLowerInvariant();
                if (email.Length > 254 || !System.Text.RegularExpressions.Regex.IsMatch(
                    email, @"\A[^\s@]+@[^\s@]+\.[^\s@]+\z"))
                {
                    throw new DevelopmentIdentityException("INVALID_EMAIL");
                }
                if (email != emailConfirmation)
                {
                    throw new DevelopmentIdentityException(
                        "EMAIL_CONFIRMATION_MISMATCH");
                }
                string currentUsername = Text(LastProfile, "username");
                // Captured before linking so the final check can confirm these flags did not
                // change.
                bool currentEmailVerified = True(LastProfile, "emailVerified");
                bool currentPasswordSet = True(LastProfile, "passwordSet");
                if (currentUsername.Length > 0 && currentUsername != username)
                {
                    throw new DevelopmentIdentityException("USERNAME_ALREADY_SET");
                }
                // Only a new username goes through EmailUsernamePolicy.NewUsername; an existing
                // one must match exactly.
                if (currentUsername.Length == 0)
                {
                    username = EmailUsernamePolicy.NewUsername(username);
                }
                string currentEmail = Text(LastProfile, "email");
                if (currentEmail.Length > 0 && !string.Equals(
                    currentEmail, email, StringComparison.OrdinalIgnoreCase))
                {
                    throw new DevelopmentIdentityException("EMAIL_ALREADY_LINKED");
                }
                var body = await transport.SendAsync(
                    "POST", "/v2/email/direct-link", new Dictionary<string, object> {
                    { "username", username },
                    { "email", email },
                    { "emailConfirmation", emailConfirmation }
                }, session.AccessToken, cancellation).ConfigureAwait(false);
                // object.Equals with false needs each flag to be a boolean false; a missing key,
                // null or any other value fails.
                if (Text(body, "status") != "EMAIL_LINKED" ||
                    Text(body, "email") != email ||
                    !body.ContainsKey("emailSent") ||
                    !object.Equals(body["emailSent"], false) ||
                    !body.ContainsKey("smsSent") ||
                    !object.Equals(body["smsSent"], false) ||
                    !body.ContainsKey("passwordCreated") ||
                    !object.Equals(body["passwordCreated"], false))
                {
                    throw new DevelopmentIdentityException("TEST_LINK_NOT_COMPLETE");
                }
                await VerifyAsync(cancellation).ConfigureAwait(false);
                if (!string.Equals(Text(LastProfile, "email"), email,
                        StringComparison.OrdinalIgnoreCase) ||
                    Text(LastProfile, "username") != username ||
                    True(LastProfile, "emailVerified") != currentEmailVerified ||
                    True(LastProfile, "passwordSet") != currentPasswordSet)
                {
                    throw new DevelopmentIdentityException("TEST_LINK_NOT_COMPLETE");
                }
            }, cancellation).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks the server to send a link code to an email for the verified account. Returns the
        /// response only when the operation ends Ready, otherwise null with ErrorCode set; captcha
        /// fields are sent only when a captcha id is given.
        /// </summary>
        internal async Task<Dictionary<string, object>> SendLinkCodeAsync(
            string email, string requestId, CancellationToken cancellation,
            string username = null, string captchaId = null, string captchaAnswer = null)
        {
            // Set inside the lambda; it stays null if the operation fails before the request is
            // sent.
            Dictionary<string, object> response = null;
            await ExecuteAsync(async () => {
                if (!EmailAccountScope.AllowBinding)
                {
                    throw new DevelopmentIdentityException(
                        "EMAIL_LINK_NOT_SUPPORTED");
                }
                await PreflightAsync(cancellation).ConfigureAwait(false);
                await VerifyAsync(cancellation).ConfigureAwait(false);
                string currentEmail = Text(LastProfile, "email");
                email = (email ?? "").Trim().ToLowerInvariant();
                if (currentEmail.Length > 0 && !string.Equals(
                    currentEmail, email, StringComparison.OrdinalIgnoreCase))
                {
                    throw new DevelopmentIdentityException("EMAIL_ALREADY_LINKED");
                }
                var body = new Dictionary<string, object> {
                    { "purpose", "LINK" },
                    { "email", email },
                    { "requestId", requestId },
                    { "username", username ?? "" }
                };
                if (!string.IsNullOrEmpty(captchaId))
                {
                    body["captchaId"] = captchaId;
                    body["captchaAnswer"] = captchaAnswer ?? "";
                }
                response = await transport.SendAsync(
                    "POST", "/v2/email/code", body, session.AccessToken,
                    cancellation).ConfigureAwait(false);
                // A reply without emailId fails the operation, so the State check below returns
                // null even though a response arrived.
                if (Text(response, "emailId").Length == 0)
                {
                    throw new DevelopmentIdentityException("TEST_CODE_RESPONSE_INVALID");
                }
            }, cancellation).ConfigureAwait(false);
            return State == DevelopmentGateState.Ready ? response : null;
        }

        /// <summary>
        /// Completes linking with the code sent by SendLinkCodeAsync, identified by its emailId.
        /// After EMAIL_LINKED it verifies again and requires the profile to show a verified email,
        /// the expected username and, when given, the expected email.
        /// </summary>
        internal async Task LinkAsync(
            string emailId, string code, string username, string newPassword,
            string requestId, CancellationToken cancellation,
            string expectedEmail = null)
        {
            await ExecuteAsync(async () => {
                if (!EmailAccountScope.AllowBinding)
                {
                    throw new DevelopmentIdentityException(
                        "EMAIL_LINK_NOT_SUPPORTED");
                }
                await PreflightAsync(cancellation).ConfigureAwait(false);
                if (session == null || session.ExpiresUtc <= DateTime.UtcNow)
                {
                    throw new DevelopmentIdentityException("TEST_SESSION_EXPIRED");
                }
                await VerifyAsync(cancellation).ConfigureAwait(false);
                username = (username ?? "").Trim();
                string currentUsername = Text(LastProfile, "username");
                if (currentUsername.Length > 0 && currentUsername != username)
                {
                    throw new DevelopmentIdentityException("USERNAME_ALREADY_SET");
                }
                if (currentUsername.Length == 0)
                {
                    username = EmailUsernamePolicy.NewUsername(username);
                }
                var body = new Dictionary<string, object> {
                    { "purpose", "LINK" },
                    { "emailId", emailId },
                    { "code", code },
                    { "username", username },
                    { "requestId", requestId }
                };
                Dictionary<string, object> response;
                try
                {
                    response = await transport.SendAsync(
                        "POST", "/v2/email/complete", body, session.AccessToken,
                        cancellation).ConfigureAwait(false);
                }
                finally
                {
                    body.Clear();
                }
                if (Text(response, "status") != "EMAIL_LINKED")
                {
                    throw new DevelopmentIdentityException("TEST_LINK_NOT_COMPLETE");
                }
                await VerifyAsync(cancellation).ConfigureAwait(false);
                // The requested username is NFKC-normalized and trimmed before comparison, so a
                // full-width letter in the request compares equal to its plain form in the
                // profile.
                if (!True(LastProfile, "emailVerified") ||
                    (Text(LastProfile, "username") != (username ?? "").Normalize(
                        System.Text.NormalizationForm.FormKC).Trim() ||
                        (expectedEmail != null && !string.Equals(
                            Text(LastProfile, "email"), expectedEmail.Trim(),
                            StringComparison.OrdinalIgnoreCase))))
                {
                    throw new DevelopmentIdentityException("TEST_LINK_NOT_COMPLETE");
                }
            }, cancellation).ConfigureAwait(false);
        }
    }
}
