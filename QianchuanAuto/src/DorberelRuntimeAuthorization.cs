/*
 * Holds the process-wide sign-in and entitlement state in static fields that are all read and
 * written under one lock. The Grant methods replace that state from a member activation result, an
 * authentication-only result, or an administrator account with or without a server session. Clear
 * and RevokeMembership reset it. The query members read the same fields. A membership grant has a
 * deadline on both the wall clock and a Stopwatch, so moving the system clock alone cannot stretch
 * it. DorberelShopAccess leases are cleared whenever the phone, shop limit or plan changes, and on
 * revoke or clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace QianchuanAuto
{
    internal static class DorberelRuntimeAuthorization
    {
        /// <summary>
        /// Guards every mutable field below. Monitor locks are re-entrant, so HasExplicitFeature
        /// calling HasFeature, or Grant calling Clear while holding the lock, does not deadlock.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Upper bound for one membership grant. The client must get a fresh server result to
        /// extend access past it.
        /// </summary>
        private static readonly TimeSpan AuthorizationLifetime = TimeSpan.FromMinutes(15);
        private static string authenticatedPhone = string.Empty;
        private static string administratorAccount = string.Empty;
        private static string administratorSessionToken = string.Empty;
        private static string administratorCsrfToken = string.Empty;
        /// <summary>
        /// MinValue means there is no administrator session. The account-only GrantAdministrator
        /// leaves it at MinValue, so AdministratorGrantIsCurrent is false for that grant.
        /// TryGetAdministratorAccount and TryGetSignedInAccount still report the account.
        /// </summary>
        private static DateTime administratorSessionExpiresAtUtc = DateTime.MinValue;
        private static readonly HashSet<string> enabledFeatureCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Wall-clock deadline for membership. Membership checks also require the Stopwatch
        /// deadline below, and both must still be ahead.
        /// </summary>
        private static DateTime verifiedUntilUtc = DateTime.MinValue;
        private static readonly Stopwatch authorizationClock = Stopwatch.StartNew();
        /// <summary>
        /// Monotonic deadline measured on authorizationClock. Only Grant sets it to a future value,
        /// and only Clear resets it.
        /// </summary>
        private static TimeSpan verifiedUntilElapsed = TimeSpan.Zero;
        private static bool administratorAuthorized;
        private static bool membershipAuthorized;
        private static bool registrationTrial;
        /// <summary>
        /// Trimmed plan code from the last Grant. Grant compares it with the new code to decide
        /// whether to drop shop leases.
        /// </summary>
        private static string authorizedPlanCode = string.Empty;
        /// <summary>
        /// Null when the server sends no limit for a non-trial plan. A trial grant always stores a
        /// positive value here.
        /// </summary>
        private static int? shopLimit;
        private static long? creditsBalance;

        internal static int? ShopLimit { get { lock (Sync) return shopLimit; } }
        internal static string ShopAuthorizationIdentity { get { lock (Sync) return authenticatedPhone; } }
        internal static bool IsRegistrationTrial { get { lock (Sync) return registrationTrial; } }

        /// <summary>
        /// The result is the server's remaining membership time, capped at AuthorizationLifetime.
        /// It can be zero or negative, and Grant treats that as a refusal.
        /// </summary>
        internal static TimeSpan RemainingGrantLifetime(LicenseActivationResult result, DateTime localNow)
        {
            // 授权期限只使用服务器返回的权威会员结束时间和服务器当前时间之差。
            // 它不延长会员天数：服务器已经剩余1分钟时，客户端不再额外给15分钟离线宽限。
            DateTime membershipEnd;
            // Both timestamps are read as UTC. Strings without an offset are assumed to be UTC,
            // and strings with an offset are converted to it.
            if (!DateTime.TryParse(result.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out membershipEnd))
                return result.HasRegistrationTrial ? TimeSpan.Zero : AuthorizationLifetime;
            DateTime serverNow;
            if (!DateTime.TryParse(result.ServerTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out serverNow))
                serverNow = localNow;
            var remaining = membershipEnd - serverNow;
            // Example: ExpiresAt 10:00:40 and ServerTime 10:00:00 give 40 seconds. An end time two
            // hours away gives 15 minutes.
            return remaining < AuthorizationLifetime ? remaining : AuthorizationLifetime;
        }

        internal static bool Grant(LicenseActivationResult result)
        {
            // Returns false without touching the stored state while the email development runtime
            // is active.
            if (EmailDevelopmentRuntime.Enabled) return false;
            if (result == null || !result.Success || !result.MembershipActive || string.IsNullOrWhiteSpace(result.AuthenticatedPhone))
            {
                Clear();
                return false;
            }
            lock (Sync)
            {
                var remainingLifetime = RemainingGrantLifetime(result, DateTime.UtcNow);
                if (remainingLifetime <= TimeSpan.Zero)
                {
                    Clear();
                    return false;
                }
                // A membership grant drops any administrator session, so
                // AdministratorGrantIsCurrent cannot mask the membership checks.
                administratorAuthorized = false;
                administratorAccount = string.Empty;
                administratorSessionToken = string.Empty;
                administratorCsrfToken = string.Empty;
                administratorSessionExpiresAtUtc = DateTime.MinValue;
                // Must run before the next line overwrites authenticatedPhone, because it compares
                // the old phone with the new one. A different phone drops leases tied to the
                // previous identity.
                if (!DorberelPhoneIdentity.Matches(authenticatedPhone, result.AuthenticatedPhone)) DorberelShopAccess.ClearLeases();
                authenticatedPhone = DorberelPhoneIdentity.Canonicalize(result.AuthenticatedPhone);
                // An empty or non-numeric balance becomes null, which TryGetSignedInAccount
                // reports as no points.
                creditsBalance = ParseCreditsBalance(result.CreditsBalance);
                membershipAuthorized = true;
                enabledFeatureCodes.Clear();
                // The feature set is replaced, not merged, so codes from an earlier grant do not
                // survive.
                foreach (var feature in result.FeatureCodes) enabledFeatureCodes.Add(feature);
                // Only this exact, case-sensitive plan code counts as a trial.
                var trial = string.Equals(result.PlanCode, "REGISTER_TRIAL_24H", StringComparison.Ordinal);
                // 旧服务端可能不返回 shopLimit；试用授权绝不能因此变成不限店铺。
                var returnedLimit = trial ? (result.ShopLimit.HasValue && result.ShopLimit.Value > 0 ? result.ShopLimit : 1) : result.ShopLimit;
                // Compares against the previous limit and plan before the lines below overwrite
                // them. Any change drops the existing shop leases.
                if (shopLimit != returnedLimit || authorizedPlanCode != (result.PlanCode ?? string.Empty).Trim()) DorberelShopAccess.ClearLeases();
                registrationTrial = trial;
                authorizedPlanCode = (result.PlanCode ?? string.Empty).Trim();
                shopLimit = trial ? (result.ShopLimit.HasValue && result.ShopLimit.Value > 0 ? result.ShopLimit : 1) : result.ShopLimit;
                // Both deadlines come from the same lifetime. For 40 seconds, both land 40 seconds
                // ahead on their own clocks.
                verifiedUntilUtc = DateTime.UtcNow.Add(remainingLifetime);
                verifiedUntilElapsed = authorizationClock.Elapsed.Add(remainingLifetime);
                return true;
            }
        }

        /// <summary>
        /// Records who signed in and their credits without granting membership. IsAuthenticated
        /// becomes true while IsValid and HasFeature stay false. Unlike Grant, it ignores
        /// EmailDevelopmentRuntime and leaves shopLimit, authorizedPlanCode and shop leases
        /// unchanged.
        /// </summary>
        internal static bool GrantAuthenticated(LicenseActivationResult result)
        {
            if (result == null || !result.Success || string.IsNullOrWhiteSpace(result.AuthenticatedPhone))
            {
                Clear();
                return false;
            }
            lock (Sync)
            {
                registrationTrial = false;
                administratorAuthorized = false;
                administratorAccount = string.Empty;
                administratorSessionToken = string.Empty;
                administratorCsrfToken = string.Empty;
                administratorSessionExpiresAtUtc = DateTime.MinValue;
                authenticatedPhone = DorberelPhoneIdentity.Canonicalize(result.AuthenticatedPhone);
                creditsBalance = ParseCreditsBalance(result.CreditsBalance);
                membershipAuthorized = false;
                enabledFeatureCodes.Clear();
                verifiedUntilUtc = DateTime.MinValue;
                return true;
            }
        }

        /// <summary>
        /// A null or blank account clears all state. Otherwise it marks an administrator with no
        /// session tokens and no session expiry.
        /// </summary>
        internal static bool GrantAdministrator(string account)
        {
            account = (account ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(account))
            {
                Clear();
                return false;
            }
            lock (Sync)
            {
                registrationTrial = false;
                authenticatedPhone = string.Empty;
                creditsBalance = null;
                administratorAccount = account;
                administratorSessionToken = string.Empty;
                administratorCsrfToken = string.Empty;
                administratorSessionExpiresAtUtc = DateTime.MinValue;
                administratorAuthorized = true;
                membershipAuthorized = false;
                enabledFeatureCodes.Clear();
                verifiedUntilUtc = DateTime.MaxValue;
                return true;
            }
        }


        /// <summary>
        /// Every part of the session must be present and unexpired, or all state is cleared. The
        /// grant stays current only until session.ExpiresAtUtc, and nothing here renews it.
        /// </summary>
        internal static bool GrantAdministrator(string account, DorberelAdministratorSessionResult session)
        {
            account = (account ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(account) || session == null || !session.Success || string.IsNullOrWhiteSpace(session.SessionToken) || string.IsNullOrWhiteSpace(session.CsrfToken) || session.ExpiresAtUtc <= DateTime.UtcNow)
            {
                Clear();
                return false;
            }
            lock (Sync)
            {
                authenticatedPhone = string.Empty;
                creditsBalance = null;
                administratorAccount = account;
                administratorSessionToken = session.SessionToken;
                registrationTrial = false;
                administratorCsrfToken = session.CsrfToken;
                administratorSessionExpiresAtUtc = session.ExpiresAtUtc;
                administratorAuthorized = true;
                membershipAuthorized = false;
                enabledFeatureCodes.Clear();
                verifiedUntilUtc = DateTime.MaxValue;
                return true;
            }
        }

        internal static bool TryGetAdministratorSession(out string sessionToken, out string csrfToken)
        {
            lock (Sync)
            {
                // All tokens must be non-blank and the session unexpired. On failure, both outputs
                // are empty strings rather than stale tokens.
                var valid = administratorAuthorized && !string.IsNullOrWhiteSpace(administratorAccount) && !string.IsNullOrWhiteSpace(administratorSessionToken) && !string.IsNullOrWhiteSpace(administratorCsrfToken) && DateTime.UtcNow < administratorSessionExpiresAtUtc;
                sessionToken = valid ? administratorSessionToken : string.Empty;
                csrfToken = valid ? administratorCsrfToken : string.Empty;
                return valid;
            }
        }

        internal static bool TryGetAdministratorAccount(out string account)
        {
            lock (Sync)
            {
                // Unlike IsAdministrator, this does not check the session expiry.
                var valid = administratorAuthorized && !string.IsNullOrWhiteSpace(administratorAccount);
                account = valid ? administratorAccount : string.Empty;
                return valid;
            }
        }

        /// <summary>
        /// Reads fields without locking, so callers must already hold Sync.
        /// </summary>
        private static bool AdministratorGrantIsCurrent
        {
            get
            {
                return administratorAuthorized && !string.IsNullOrWhiteSpace(administratorAccount) && DateTime.UtcNow < administratorSessionExpiresAtUtc;
            }
        }

        internal static bool IsAdministrator { get { lock (Sync) return AdministratorGrantIsCurrent; } }

        internal static bool HasExplicitFeature(string featureCode)
        {
            // The code must be in the stored set exactly as passed, ignoring case but not
            // trimming, and must also pass HasFeature. Administrator grants clear the set, so this
            // returns false for them. A padded code like " X " fails here even though HasFeature
            // trims it.
            lock (Sync) return enabledFeatureCodes.Contains(featureCode ?? string.Empty) && HasFeature(featureCode);
        }

        internal static bool HasFeature(string featureCode)
        {
            featureCode = (featureCode ?? string.Empty).Trim();
            if (featureCode.Length == 0) return false;
            lock (Sync)
            {
                // A current administrator session grants every non-empty feature code.
                if (AdministratorGrantIsCurrent) return true;
                return membershipAuthorized &&
                    !string.IsNullOrWhiteSpace(authenticatedPhone) &&
                    DateTime.UtcNow < verifiedUntilUtc &&
                    authorizationClock.Elapsed < verifiedUntilElapsed &&
                    enabledFeatureCodes.Contains(featureCode);
            }
        }
        internal static bool HasPaidDownloadEntitlement(string featureCode)
        {
            // Requires a non-trial membership carrying a plan code. Administrator grants leave
            // membershipAuthorized false, so they never pass.
            lock (Sync) return membershipAuthorized && !registrationTrial && !string.IsNullOrWhiteSpace(authorizedPlanCode) && HasFeature(featureCode);
        }

        internal static bool IsValid
        {
            get
            {
                if (EmailDevelopmentRuntime.Enabled) return EmailDevelopmentRuntime.Ready;
                // Same membership conditions as HasFeature, minus the feature lookup.
                lock (Sync) return AdministratorGrantIsCurrent || (membershipAuthorized && !string.IsNullOrWhiteSpace(authenticatedPhone) && DateTime.UtcNow < verifiedUntilUtc && authorizationClock.Elapsed < verifiedUntilElapsed);
            }
        }

        internal static bool IsAuthenticated
        {
            // A stored phone is enough, with no deadline checked. This stays true after
            // GrantAuthenticated and after RevokeMembership.
            get { if (EmailDevelopmentRuntime.Enabled) return EmailDevelopmentRuntime.Ready; lock (Sync) return AdministratorGrantIsCurrent || !string.IsNullOrWhiteSpace(authenticatedPhone); }
        }

        internal static bool TryGetSignedInAccount(out string account)
        {
            long? points;
            bool isAdministrator;
            return TryGetSignedInAccount(out account, out points, out isAdministrator);
        }

        internal static bool TryGetSignedInAccount(out string account, out long? points, out bool isAdministrator)
        {
            if (EmailDevelopmentRuntime.Enabled)
            {
                account = EmailDevelopmentRuntime.Ready ? EmailDevelopmentRuntime.Gate.Account : "";
                points = null;
                isAdministrator = false;
                return EmailDevelopmentRuntime.Ready;
            }
            lock (Sync)
            {
                // Uses the raw administrator flag, not the session expiry.
                isAdministrator = administratorAuthorized;
                account = administratorAuthorized ? administratorAccount : authenticatedPhone;
                // Points are only reported for a signed-in phone account.
                points = administratorAuthorized || string.IsNullOrWhiteSpace(account) ? null : creditsBalance;
                return !string.IsNullOrWhiteSpace(account);
            }
        }

        private static long? ParseCreditsBalance(string value)
        {
            long parsedValue;
            // NumberStyles.None accepts digits only. "1200" parses, while "1,200", " 5", "-3" and
            // values past long.MaxValue yield null.
            return long.TryParse(value ?? string.Empty, NumberStyles.None, CultureInfo.InvariantCulture, out parsedValue) && parsedValue >= 0
                ? (long?)parsedValue
                : null;
        }

        internal static void UpdateCreditsBalance(LicenseActivationResult result)
        {
            if (result == null || !result.Success) return;
            lock (Sync)
            {
                // Ignores results for a different phone, or any result while an administrator is
                // signed in, so one account's balance is never shown under another.
                if (administratorAuthorized || string.IsNullOrWhiteSpace(authenticatedPhone) ||
                    !DorberelPhoneIdentity.Matches(authenticatedPhone, result.AuthenticatedPhone))
                    return;
                creditsBalance = ParseCreditsBalance(result.CreditsBalance);
            }
        }
        internal static bool MatchesIdentity(string phone)
        {
            lock (Sync) return !administratorAuthorized && !string.IsNullOrWhiteSpace(authenticatedPhone) && DorberelPhoneIdentity.Matches(authenticatedPhone, phone);
        }

        /// <summary>
        /// Does nothing for administrators. Otherwise it removes membership, features and leases
        /// but keeps the phone, credits, plan code and shopLimit.
        /// </summary>
        internal static void RevokeMembership()
        {
            lock (Sync)
            {
                if (administratorAuthorized) return;
                DorberelShopAccess.ClearLeases();
                membershipAuthorized = false;
                enabledFeatureCodes.Clear();
                verifiedUntilUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Resets every field except shopLimit, which keeps its last value. The next Grant compares
        /// against that value.
        /// </summary>
        internal static void Clear()
        {
            lock (Sync)
            {
                registrationTrial = false;
                authorizedPlanCode = string.Empty;
                DorberelShopAccess.ClearLeases(); verifiedUntilElapsed = TimeSpan.Zero;
                authenticatedPhone = string.Empty;
                creditsBalance = null;
                administratorAccount = string.Empty;
                administratorSessionToken = string.Empty;
                administratorCsrfToken = string.Empty;
                administratorSessionExpiresAtUtc = DateTime.MinValue;
                administratorAuthorized = false;
                membershipAuthorized = false;
                enabledFeatureCodes.Clear();
                verifiedUntilUtc = DateTime.MinValue;
            }
        }
    }
}
