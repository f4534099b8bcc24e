/*
 * Plain data holders for account sync: per-account runtime scheduling state, account lifecycle
 * records, and payloads for an official OAuth session start and its status. The only behaviour is
 * in two constructors, which set non-null starting values. Scheduling decisions are made by other
 * code that reads and writes these fields.
 */
using System;
using System.Collections.Generic;

namespace QianchuanAuto
{
    /// <summary>
    /// Mutable per-account sync state. The DateTime properties stay at default(DateTime) until
    /// assigned, and the counters and flags start at zero or false.
    /// </summary>
    internal sealed class AccountSyncRuntimeState
    {
        /// <summary>
        /// Public fields rather than properties. The constructor leaves the delegate null, so
        /// invoking it before it is assigned throws NullReferenceException.
        /// </summary>
        internal Func<bool> ActiveSyncScopeIsCurrent;
        internal bool ActiveSyncIncludesQianchuan;

        public string AccountHash { get; set; }
        public DateTime LastAttemptAt { get; set; }
        public DateTime LastGoodSyncAt { get; set; }
        public DateTime NextDueAt { get; set; }
        public DateTime NextQianchuanDueAt { get; set; }
        public int RetryCount { get; set; }
        public string CurrentSyncState { get; set; }
        public string LastResult { get; set; }
        public bool IsRunning { get; set; }
        public bool IsQueued { get; set; }
        public bool HighPriority { get; set; }
        public bool ForceQianchuan { get; set; }
        /// <summary>
        /// Three generation counters held as long values. Nothing in this class keeps them in any
        /// order relative to each other.
        /// </summary>
        public long RequestedManualGeneration { get; set; }
        public long ActiveManualGeneration { get; set; }
        public long CompletedManualGeneration { get; set; }
        public bool LastRunSucceeded { get; set; }

        /// <summary>
        /// Gives the three string properties non-null values, so they can be compared or displayed
        /// without null checks. CurrentSyncState starts as a fixed Chinese status label.
        /// </summary>
        public AccountSyncRuntimeState()
        {
            AccountHash = string.Empty;
            CurrentSyncState = "等待同步";
            LastResult = string.Empty;
        }
    }

    /// <summary>
    /// Per-slot account record with no behaviour. CreatedAt, RetiredAt and
    /// OfficialOAuthLastVerifiedAt read as default(DateTime) until assigned.
    /// </summary>
    internal sealed class AccountLifecycleRecord
    {
        public string Slot { get; set; }
        public string LoginMode { get; set; }
        public string OfficialOAuthInstallationId { get; set; }
        public string OfficialOAuthDeviceTokenProtected { get; set; }
        public DateTime OfficialOAuthLastVerifiedAt { get; set; }
        public string OfficialShopId { get; set; }
        public string OfficialShopName { get; set; }
        public string OfficialAdvertiserId { get; set; }
        public string OfficialAdvertiserName { get; set; }
        public string PersistentSessionId { get; set; }
        public string WebViewProfileKey { get; set; }
        public string DisplayName { get; set; }
        public bool Active { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime RetiredAt { get; set; }
    }

    internal sealed class OfficialOAuthSessionStart
    {
        public string SessionId { get; set; }
        public string InstallationId { get; set; }
        public string PollToken { get; set; }
        public string DeviceToken { get; set; }
        public string AuthorizationUrl { get; set; }
        public long ExpiresAt { get; set; }
    }

    internal sealed class OfficialOAuthAccount
    {
        public string AccountId { get; set; }
        public string AccountName { get; set; }
        public string AccountType { get; set; }
        public string AccountRole { get; set; }
        public bool IsValid { get; set; }
    }

    internal sealed class OfficialOAuthAdvertiser
    {
        public string AdvertiserId { get; set; }
        public string AdvertiserName { get; set; }
        public string ShopId { get; set; }
        public string ShopName { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// Accounts and Advertisers have private setters and are created in the constructor. Other code
    /// can add to these lists but cannot replace them, so they are never null.
    /// </summary>
    internal sealed class OfficialOAuthStatus
    {
        public string SessionId { get; set; }
        public string InstallationId { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
        public bool Authorized { get; set; }
        public long AccessExpiresAt { get; set; }
        public long RefreshExpiresAt { get; set; }
        public List<OfficialOAuthAccount> Accounts { get; private set; }
        public List<OfficialOAuthAdvertiser> Advertisers { get; private set; }

        public OfficialOAuthStatus()
        {
            Accounts = new List<OfficialOAuthAccount>();
            Advertisers = new List<OfficialOAuthAdvertiser>();
        }
    }
}
