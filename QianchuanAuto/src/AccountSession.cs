/*
 * Holds all the mutable state for one account. That covers identity and login progress, Qianchuan
 * binding and selection tracking, synced metrics, browser views, pending tasks, and the locks and
 * gates that other code takes around them. Most members are plain auto-properties or fields with
 * no logic. The exceptions are a handful of identity setters that run under ProductCommitSyncRoot
 * and bump the browser and sync generation counters only when the stored value actually changes,
 * so any holder of an earlier counter value can see it has moved. A reference-counted lease,
 * handed out as an IDisposable, reports whether anyone still holds the auto-plan packet browser.
 * The constructor creates the locks, gates, lists and dictionaries once, then seeds strings,
 * states and tuning defaults.
 */
namespace QianchuanAuto {
 /// <summary>
 /// Instances have no general lock. Only the identity setters (ProductCommitSyncRoot), the lease
 /// members (AutoPlanPacketBrowserLifetimeLock) and whatever code takes the gate objects serialise
 /// anything; every other member is read and written without synchronisation here.
 /// </summary>
 public sealed class AccountSession
    {
        public string Name { get; set; }
        /// <summary>
        /// IsCreatorAccount and IsQianchuanOnlyAccount compare this with exact, case-sensitive
        /// string equality. The constructor's "packet_legacy" matches neither, so a new session
        /// reports false for both and for UsesIndependentQianchuanLogin.
        /// </summary>
        public string LoginMode { get; set; }
        public string OfficialOAuthInstallationId { get; set; }
        public string OfficialOAuthDeviceToken { get; set; }
        /// <summary>
        /// DateTime members that the constructor does not set, like this one, start at
        /// default(DateTime), which is DateTime.MinValue.
        /// </summary>
        public System.DateTime OfficialOAuthLastVerifiedAt { get; set; }
        public bool OfferOfficialOAuthAfterLogin { get; set; }
        public bool OfficialOAuthUpgradeInProgress { get; set; }
        /// <summary>
        /// Ints not seeded in the constructor, including every generation counter here, start at 0.
        /// </summary>
        public int OfficialOAuthUpgradeAttemptedGeneration { get; set; }
        /// <summary>
        /// Written only through the PersistentSessionId setter, so every change passes through the
        /// generation bump below.
        /// </summary>
        private string productPersistentSessionId;
        /// <summary>
        /// The setter compares the new value with the stored one and, only if they differ,
        /// increments ProductBrowserGeneration, DouyinBusinessBrowserGeneration and
        /// MaterialProductAutoSyncGeneration by one each before storing. Assigning the same string
        /// twice bumps nothing the second time.
        /// </summary>
        public string PersistentSessionId {
            get { return productPersistentSessionId; }
            set {
                // Holding ProductCommitSyncRoot makes the compare, the three increments and the
                // store one step for any other code that takes the same lock. Without it, two
                // writers could both see a change and interleave their increments and stores.
                lock (ProductCommitSyncRoot) {
                    if (value != productPersistentSessionId) {
                        ProductBrowserGeneration++;
                        DouyinBusinessBrowserGeneration++;
                        MaterialProductAutoSyncGeneration++;
                    }
                    productPersistentSessionId = value;
                }
            }
        }
        private string productProfileKey;
        /// <summary>
        /// Same change-detect pattern as PersistentSessionId. Note that null and "" count as
        /// different: the constructor's assignment of "" moves all three counters from 1 to 2,
        /// because the GUID assignment just before it already moved them from 0 to 1.
        /// </summary>
        public string WebViewProfileKey {
            get { return productProfileKey; }
            set {
                lock (ProductCommitSyncRoot) {
                    if (value != productProfileKey) {
                        ProductBrowserGeneration++;
                        DouyinBusinessBrowserGeneration++;
                        MaterialProductAutoSyncGeneration++;
                    }
                    productProfileKey = value;
                }
            }
        }
        public bool LifecycleIdentityApplied { get; set; }
        private bool productAccountRetired;
        /// <summary>
        /// Unlike the session id, profile key and shop id, a change here bumps only the two browser
        /// counters. MaterialProductAutoSyncGeneration is left untouched. Example: false to true
        /// bumps each browser counter by one; true to true bumps neither.
        /// </summary>
        public bool IsRetired {
            get { return productAccountRetired; }
            set {
                lock (ProductCommitSyncRoot) {
                    if (value != productAccountRetired) {
                        ProductBrowserGeneration++;
                        DouyinBusinessBrowserGeneration++;
                    }
                    productAccountRetired = value;
                }
            }
        }
        private bool productAccountRemoving;
        /// <summary>
        /// Same two-counter pattern as IsRetired. Toggling true and back to false advances each
        /// browser counter by two in total.
        /// </summary>
        public bool IsRemovalInProgress {
            get { return productAccountRemoving; }
            set {
                lock (ProductCommitSyncRoot) {
                    if (value != productAccountRemoving) {
                        ProductBrowserGeneration++;
                        DouyinBusinessBrowserGeneration++;
                    }
                    productAccountRemoving = value;
                }
            }
        }
        public string ShopName { get; set; }
        private string productBoundShopId;
        /// <summary>
        /// Uses ordinal Equals, which treats two nulls as equal and null versus "" as different.
        /// Setting "A" then "A" bumps the three counters once; setting "A" then "a" bumps them
        /// twice.
        /// </summary>
        public string ShopId {
            get { return productBoundShopId; }
            set {
                lock (ProductCommitSyncRoot) {
                    if (!string.Equals(value, productBoundShopId, System.StringComparison.Ordinal)) {
                        ProductBrowserGeneration++;
                        DouyinBusinessBrowserGeneration++;
                        MaterialProductAutoSyncGeneration++;
                    }
                    productBoundShopId = value;
                }
            }
        }
        /// <summary>
        /// Bool flags that are not seeded start false.
        /// </summary>
        public bool ShopNameManuallyEdited { get; set; }
        public bool HasTrustedShopName { get; set; }
        public bool ShopIdentityApiSuccess { get; set; }
        public System.DateTime ShopIdentityLastSyncAt { get; set; }
        public int ShopIdentityLastHttpStatus { get; set; }
        public string ShopIdentityLastError { get; set; }
        public string QianchuanSlot { get; set; }
        /// <summary>
        /// Balance is a decimal that defaults to 0, so it cannot by itself tell an unread value
        /// from a real zero; HasBalance is a separate flag that starts false.
        /// </summary>
        public decimal Balance { get; set; }
        public bool HasBalance { get; set; }
        /// <summary>
        /// Each Overview decimal below defaults to 0. The Has* flags next to some of them start
        /// false and are separate members, so callers must set them alongside the values.
        /// </summary>
        public bool HasOverviewMetrics { get; set; }
        public int OverviewPaymentMetricMask { get; set; }
        public bool OverviewZeroPaymentMetricsVerified { get; set; }
        public decimal OverviewSpend { get; set; }
        public decimal OverviewGmv { get; set; }
        public int OverviewOrders { get; set; }
        public decimal OverviewOrderCost { get; set; }
        public bool HasOverviewOrderCost { get; set; }
        public decimal OverviewRefund { get; set; }
        public decimal OverviewRoi { get; set; }
        public bool HasOverviewRoi { get; set; }
        public bool HasOverviewActualPayAmount { get; set; }
        public decimal OverviewActualPayAmount { get; set; }
        /// <summary>
        /// Strings not seeded in the constructor, like these two, start null, whereas
        /// BoundQianchuanAdvertiserName and several pending and observed names are seeded with "".
        /// </summary>
        public string QianchuanAdvertiserHash { get; set; }
        public string QianchuanAdvertiserIdInMemory { get; set; }
        public string BoundQianchuanAdvertiserName { get; set; }
        public bool QianchuanBindingConfirmed { get; set; }
        public string QianchuanBindingSource { get; set; }
        public System.DateTime QianchuanBindingConfirmedAt { get; set; }
        public string LastObservedQianchuanAdvertiserId { get; set; }
        public string LastObservedQianchuanAdvertiserName { get; set; }
        public bool QianchuanAccountSelectionRequired { get; set; }
        public bool QianchuanAccountListComplete { get; set; }
        public int QianchuanAccountCount { get; set; }
        public System.DateTime QianchuanAccountListObservedAt { get; set; }
        public int QianchuanAccountListInspectionGeneration { get; set; }
        public bool QianchuanAccountListInspectionInProgress { get; set; }
        public bool QianchuanSingleAccountAutoSelectionStarted { get; set; }
        /// <summary>
        /// Created once in the constructor with an ordinal comparer, so keys are case-sensitive
        /// ("a" and "A" are distinct entries). The private setter means callers can change entries
        /// but never swap the dictionary.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> QianchuanAdvertiserNames { get; private set; }
        public string QianchuanPendingAdvertiserHash { get; set; }
        public string QianchuanPendingAdvertiserIdInMemory { get; set; }
        public string QianchuanPendingAdvertiserName { get; set; }
        public string QianchuanPendingBindingSource { get; set; }
        public bool QianchuanPendingPageIdentityConfirmed { get; set; }
        /// <summary>
        /// Task references start null until some caller stores a running task; a null here is
        /// distinct from a completed task.
        /// </summary>
        internal System.Threading.Tasks.Task<bool> QianchuanLightweightLoginTask {
            get;
            set;
        }
        internal System.Threading.Tasks.Task QianchuanLightweightSummaryTask {
            get;
            set;
        }
        internal string QianchuanLightweightSummaryAttemptKey {
            get;
            set;
        }
        //   Lightweight verification in progress only for this already-chosen target.
        internal string QianchuanLightweightLoginScope;
        /// <summary>
        /// Browser view references in this class start null; nothing here creates or disposes them.
        /// </summary>
        internal Microsoft.Web.WebView2.WinForms.WebView2 QianchuanLightweightLoginView;
        internal bool CreatorPortalOpen;
        /// <summary>
        /// The Buyin* fields are plain internal fields: bools start false, strings and the snapshot
        /// and identity references start null.
        /// </summary>
        internal CreatorBuyinSnapshot BuyinSnapshot;
        internal CreatorBuyinLoginIdentity BuyinIdentity;
        internal bool BuyinLoginVerified;
        internal bool BuyinLoginExpired;
        internal bool BuyinIdentityRejected;
        internal bool BuyinLoginChecking;
        internal bool BuyinCacheLoaded;
        internal bool BuyinVerified;
        internal bool BuyinSyncing;
        internal bool BuyinNeedsUserInteraction;
        internal string BuyinError;
        internal string BuyinPersistenceError;
        internal bool RememberedLoginRecoveryAttempted;
        /// <summary>
        /// Pending remembered-login values are plain strings that start null, paired with an int
        /// generation that starts at 0.
        /// </summary>
        internal string PendingRememberedLoginAccount;
        internal string PendingRememberedLoginPassword;
        internal int PendingRememberedLoginGeneration;
        /// <summary>
        /// Pending-selection timestamps and generations default to MinValue and 0 until written.
        /// </summary>
        public System.DateTime QianchuanPendingStartedAt { get; set; }
        public int QianchuanPendingSelectionGeneration { get; set; }
        public bool QianchuanPendingWasManualSelection { get; set; }
        public bool QianchuanPendingHasExplicitUserClick { get; set; }
        public System.DateTime QianchuanManualSelectionArmedUntil { get; set; }
        public System.DateTime QianchuanManualSelectionStartedAt { get; set; }
        public int QianchuanManualSelectionGeneration { get; set; }
        public int QianchuanManualSelectionCaptureGeneration { get; set; }
        public int QianchuanManualSelectionNavigationGeneration { get; set; }
        /// <summary>
        /// Of the click-tracking advertiser ids, only QianchuanRawSelectionClickAdvertiserId is
        /// seeded in the constructor (with ""); QianchuanExplicitSelectionClickAdvertiserId starts
        /// null.
        /// </summary>
        public string QianchuanExplicitSelectionClickAdvertiserId { get; set; }
        public System.DateTime QianchuanExplicitSelectionClickAt { get; set; }
        public int QianchuanExplicitSelectionClickGeneration { get; set; }
        public string QianchuanRawSelectionClickAdvertiserId { get; set; }
        public System.DateTime QianchuanRawSelectionClickAt { get; set; }
        public int QianchuanRawSelectionClickGeneration { get; set; }
        public bool QianchuanAccountSwitcherOpenAttempted { get; set; }
        internal bool QianchuanLoginSelectorNavigationIssued {
            get;
            set;
        }
        internal bool QianchuanAggregateSelectorRecoveryIssued {
            get;
            set;
        }
        internal string QianchuanDuplicateAdvertiserHash {
            get;
            set;
        }
        /// <summary>
        /// The *OwnsAccountDataGate flags are plain bools with no link to AccountDataSyncGate in
        /// this class; setting one neither takes nor releases the gate.
        /// </summary>
        public bool QianchuanSelectionRequested { get; set; }
        public bool QianchuanSelectionInteractionActive { get; set; }
        public bool QianchuanSelectionOwnsAccountDataGate { get; set; }
        public bool QianchuanSelectionHadConfirmedBindingAtStart { get; set; }
        public bool QianchuanSelectionDeferredSyncPending { get; set; }
        public bool QianchuanInteractiveBrowserOwnsAccountDataGate { get; set; }
        public bool QianchuanInteractiveBrowserDeferredSyncPending { get; set; }
        public bool QianchuanUploadOwnsAccountDataGate { get; set; }
        public bool QianchuanInteractiveConfirmationInProgress { get; set; }
        public bool QianchuanInteractiveConfirmationContinueInBackground { get; set; }
        public int QianchuanInteractiveConfirmationGeneration { get; set; }
        public int QianchuanSelectionInteractionGeneration { get; set; }
        public System.DateTime QianchuanSelectionInteractionStartedAt { get; set; }
        public int QianchuanNavigationGeneration { get; set; }
        public bool SuppressQianchuanAdvertiserDiscovery { get; set; }
        public int QianchuanSelectionGeneration { get; set; }
        public bool QianchuanBalanceApiSuccess { get; set; }
        public bool QianchuanOverviewApiSuccess { get; set; }
        public System.DateTime QianchuanBalanceLastSyncAt { get; set; }
        public System.DateTime QianchuanOverviewLastSyncAt { get; set; }
        public int QianchuanBalanceLastHttpStatus { get; set; }
        public int QianchuanOverviewLastHttpStatus { get; set; }
        public string QianchuanBalanceLastError { get; set; }
        public string QianchuanOverviewLastError { get; set; }
        /// <summary>
        /// API success flags start false and their LastError strings start null, except
        /// QianchuanPlanLastError, which the constructor seeds with "".
        /// </summary>
        public bool QianchuanSummaryUnavailable { get; set; }
        public bool QianchuanVolumePlanApiSuccess { get; set; }
        public bool QianchuanCostPlanApiSuccess { get; set; }
        public bool QianchuanMultiplyPlanApiSuccess { get; set; }
        public System.DateTime QianchuanPlanLastSyncAt { get; set; }
        public string QianchuanPlanLastError { get; set; }
        public int QianchuanPostBindingPlanSyncGeneration { get; set; }
        public bool IsQianchuanPlanSyncing { get; set; }
        /// <summary>
        /// QianchuanOverviewPeriod is seeded with "". The statistical date, scope and signature
        /// hash strings beside it start null.
        /// </summary>
        public string QianchuanOverviewPeriod { get; set; }
        public string QianchuanOverviewStatisticalDate { get; set; }
        public string QianchuanOverviewStatisticalScope { get; set; }
        public string QianchuanOverviewRequestSignatureHash { get; set; }
        public bool QianchuanOverviewScopeVerified { get; set; }
        public bool HasDouyinBusinessData { get; set; }
        public decimal DouyinBusinessGmv { get; set; }
        public int DouyinBusinessOrders { get; set; }
        public decimal DouyinBusinessCustomerUnitPrice { get; set; }
        /// <summary>
        /// Exposure and click counts are long, so they can exceed int.MaxValue (2,147,483,647); the
        /// order counts next to them are int.
        /// </summary>
        public long DouyinBusinessExposureCount { get; set; }
        public long DouyinBusinessClicks { get; set; }
        public decimal DouyinBusinessRefundAmount { get; set; }
        public int DouyinBusinessRefundOrders { get; set; }
        public decimal DouyinBusinessSpend { get; set; }
        public bool DouyinBusinessApiSuccess { get; set; }
        public string DouyinBusinessPeriod { get; set; }
        public System.DateTime DouyinBusinessLastSyncAt { get; set; }
        public int DouyinBusinessLastHttpStatus { get; set; }
        public string DouyinBusinessLastError { get; set; }
        /// <summary>
        /// Seeded in the constructor with a fixed status text.
        /// </summary>
        public string QueryStatus { get; set; }
        public bool HasEverLoggedIn { get; set; }
        public System.DateTime LastSuccessfulLoginAt { get; set; }
        public bool LoginExpiredDetected { get; set; }
        public string LoginStateReason { get; set; }
        /// <summary>
        /// Explicitly set to ConfirmedLoginState.Unknown in the constructor, unlike the two service
        /// authentication states further down.
        /// </summary>
        public ConfirmedLoginState LastConfirmedLoginState { get; set; }
        public System.DateTime LastConfirmedLoginStateAt { get; set; }
        public string LastConfirmedLoginReason { get; set; }
        public bool HasStoredDouyinCredential { get; set; }
        public bool DouyinCredentialCaptureConsentPrompted { get; set; }
        public bool SilentDouyinLoginRecoveryQueued { get; set; }
        public bool SilentDouyinLoginRecoveryInProgress { get; set; }
        public bool SilentDouyinLoginWorkerActive { get; set; }
        public bool SilentDouyinLoginUserPriority { get; set; }
        public bool SilentDouyinLoginRecoveryDeferred { get; set; }
        public bool SilentDouyinLoginSubmitAttempted { get; set; }
        public bool SilentDouyinLoginNeedsUserAction { get; set; }
        /// <summary>
        /// Silent-login flags start false, its generation at 0, its timestamps at MinValue, and its
        /// three reason and status strings at "".
        /// </summary>
        public int SilentDouyinLoginRecoveryGeneration { get; set; }
        public System.DateTime SilentDouyinLoginRecoveryStartedAt { get; set; }
        public System.DateTime SilentDouyinLoginNextAllowedAt { get; set; }
        public string SilentDouyinLoginPresentationSyncStatus { get; set; }
        public string SilentDouyinLoginFailureReason { get; set; }
        public string SilentDouyinLoginRequestedReason { get; set; }
        public bool IsNewAccountLoginInProgress { get; set; }
        /// <summary>
        /// Seeded with AccountLoginWorkflowState.New; LoginAttemptGeneration beside it starts at 0.
        /// </summary>
        public AccountLoginWorkflowState LoginWorkflowState { get; set; }
        public int LoginAttemptGeneration { get; set; }
        public System.DateTime LoginAttemptStartedAt { get; set; }
        public bool CurrentLoginAttemptIdentityVerified { get; set; }
        /// <summary>
        /// CurrentVerifiedShopId and CurrentVerifiedShopName are seeded with "", separate from
        /// ShopId, which starts null and goes through the generation-bumping setter.
        /// </summary>
        public string CurrentVerifiedShopId { get; set; }
        public string CurrentVerifiedShopName { get; set; }
        public System.DateTime CurrentIdentityVerifiedAt { get; set; }
        public string CurrentIdentityVerificationSource { get; set; }
        public int InteractiveOpenGeneration { get; set; }
        public bool InteractiveOpenInProgress { get; set; }
        /// <summary>
        /// Starts null; this class never creates, cancels or disposes the source.
        /// </summary>
        public System.Threading.CancellationTokenSource InteractiveOpenCancellation { get; set; }
        /// <summary>
        /// Per-account tuning values, given starting numbers in the constructor and freely
        /// overwritten through the public setters.
        /// </summary>
        public decimal TargetRoi { get; set; }
        public decimal TargetCpa { get; set; }
        public decimal DailyCap { get; set; }
        public decimal NoConversionSpend { get; set; }
        public decimal IncreasePercent { get; set; }
        /// <summary>
        /// Publicly settable, unlike most browser views here, which are internal fields.
        /// </summary>
        public Microsoft.Web.WebView2.WinForms.WebView2 QianchuanWebView { get; set; }
        public bool QianchuanWebViewEventsAttached { get; set; }
        public System.Threading.Tasks.Task<string> QianchuanAccountClickBootstrapTask { get; set; }
        public bool QianchuanSelectedPageObservationInProgress { get; set; }
        public bool QianchuanSelectedPageObservationRequested { get; set; }
        public int QianchuanSelectionResolutionGeneration { get; set; }
        public string QianchuanDirectPageShopId { get; set; }
        internal string QianchuanDirectPageSessionId { get; set; }
        internal string QianchuanDirectPageProfileKey { get; set; }
        public int QianchuanDirectPageNavigationGeneration { get; set; }
        public bool QianchuanAccountSelectorWasShown { get; set; }
        /// <summary>
        /// Readonly and created at construction, so each session owns exactly one instance for its
        /// lifetime and the reference cannot be replaced.
        /// </summary>
        internal readonly OneCutUploadSessionDemand OneCutUploadDemand =
            new OneCutUploadSessionDemand();
        internal readonly LoginPlanFlow LoginPlan = new LoginPlanFlow();
        internal Microsoft.Web.WebView2.WinForms.WebView2 MonitorWebView;
        internal Microsoft.Web.WebView2.WinForms.WebView2 TransportReadView;
        /// <summary>
        /// Starts as "" rather than null, as does MixedSummaryStatus.
        /// </summary>
        internal string TransportStatus = "";
        /// <summary>
        /// SpendSync and MultiplySpendSync are two separate instances of the same policy type, so
        /// state kept in one is not shared with the other.
        /// </summary>
        internal readonly SpendAdaptiveSyncPolicy SpendSync = new SpendAdaptiveSyncPolicy();
        internal readonly SpendAdaptiveSyncPolicy MultiplySpendSync = new SpendAdaptiveSyncPolicy();
        internal string MixedSummaryStatus = "";
        internal Microsoft.Web.WebView2.WinForms.WebView2 TransportCompatibilityView;
        /// <summary>
        /// Creation tasks start null; a stored task and the finished view it produces are held in
        /// separate members.
        /// </summary>
        internal System.Threading.Tasks.Task<Microsoft.Web.WebView2.WinForms.WebView2> TransportCompatibilityCreation;
        internal int TransportCompatibilityReads;
        internal System.Threading.Tasks.Task<Microsoft.Web.WebView2.WinForms.WebView2> TransportReadCreation;
        internal System.DateTime TransportLastUseUtc;
        /// <summary>
        /// Starts at MinValue, so any check of the form "now is before this" is false from the
        /// start.
        /// </summary>
        internal System.DateTime TransportReadRecoveryUntilUtc;
        internal long TransportReadRecoveryEpoch;
        /// <summary>
        /// A plain int with no interlocking in this class; the TransportCompatibilityReads counter
        /// above is plain in the same way.
        /// </summary>
        internal int TransportActiveReads;
        internal QianchuanReadError TransportLastError;
        internal System.DateTime TransportSuccessAt;
        internal string TransportProofFingerprint;
        internal string TransportProofAdvertiser;
        internal int TransportProofEpoch;
        internal SpendAccountSummary SpendAccountSummary;
        internal Microsoft.Web.WebView2.WinForms.WebView2 QianchuanIdleReleaseView;
        internal System.Threading.CancellationTokenSource QianchuanRecoveryCancellation;
        /// <summary>
        /// Explicitly null; no stopwatch exists until a caller assigns one.
        /// </summary>
        internal System.Diagnostics.Stopwatch QianchuanRecoveryClock = null;
        internal int QianchuanRecoveryEpisode;
        internal int QianchuanRecoveryWatchedEpisode;
        /// <summary>
        /// MinValue means any check of the form now &gt;= this value passes immediately.
        /// </summary>
        internal System.DateTime QianchuanRecoveryRetryAfterUtc = System.DateTime.MinValue;
        internal string QianchuanLiveIdentityDiagnostic;
        /// <summary>
        /// BrowserHostEpoch starts at 0 and the three host flags start false.
        /// </summary>
        internal int BrowserHostEpoch;
        internal bool BrowserHostTransition;
        internal bool BrowserHostBlocked;
        internal bool BrowserMonitorEnabled;
        /// <summary>
        /// Changed only while AutoPlanPacketBrowserLifetimeLock is held, by Acquire (increment) and
        /// ReleaseAutoPlanPacketBrowserLeaseCore (decrement, floored at 0).
        /// </summary>
        private int autoPlanPacketBrowserLeaseCount;
        /// <summary>
        /// Assigned once in the constructor and never replaced, because the setter is private; the
        /// lease members lock on it.
        /// </summary>
        internal object AutoPlanPacketBrowserLifetimeLock {
            get;
            private set;
        }
        /// <summary>
        /// True while at least one lease is outstanding. Example: acquire two leases, giving a
        /// count of 2; dispose one, giving 1; this still reports true.
        /// </summary>
        internal bool AutoPlanPacketBrowserLeaseActive {
            get {
                lock (AutoPlanPacketBrowserLifetimeLock) {
                    return autoPlanPacketBrowserLeaseCount > 0;
                }
            }
        }
        /// <summary>
        /// Increments the count and returns a lease tied to this session. The caller releases it by
        /// disposing the lease, so a using block keeps the count balanced even if an exception is
        /// thrown.
        /// </summary>
        internal System.IDisposable AcquireAutoPlanPacketBrowserLease() {
            lock (AutoPlanPacketBrowserLifetimeLock) {
                autoPlanPacketBrowserLeaseCount++;
                return new AutoPlanPacketBrowserLease(this);
            }
        }
        /// <summary>
        /// Floors the count at 0, so a release with no matching acquire leaves it unchanged instead
        /// of going negative.
        /// </summary>
        private void ReleaseAutoPlanPacketBrowserLeaseCore() {
            lock (AutoPlanPacketBrowserLifetimeLock) {
                if (autoPlanPacketBrowserLeaseCount > 0) {
                    autoPlanPacketBrowserLeaseCount--;
                }
            }
        }
        /// <summary>
        /// One lease equals one unit of the count. It holds the session only until its first
        /// Dispose.
        /// </summary>
        private sealed class AutoPlanPacketBrowserLease : System.IDisposable {
            private AccountSession owner;
            internal AutoPlanPacketBrowserLease(AccountSession session) {
                owner = session;
            }
            public void Dispose() {
                // Atomically swaps the owner reference to null, so only the first Dispose (even
                // across threads) gets a non-null value and releases. Disposing the same lease
                // twice decrements once.
                var current = System.Threading.Interlocked.Exchange(ref owner, null);
                if (current != null) {
                    current.ReleaseAutoPlanPacketBrowserLeaseCore();
                }
            }
        }
        /// <summary>
        /// A field initializer, so the lock object exists before the constructor body runs the
        /// PersistentSessionId and WebViewProfileKey setters that lock on it.
        /// </summary>
        internal readonly object ProductCommitSyncRoot =
            new object();
        /// <summary>
        /// A SemaphoreSlim with initial and maximum count 1, so at most one holder at a time; a
        /// waiter proceeds only after the current holder calls Release.
        /// </summary>
        internal readonly System.Threading.SemaphoreSlim ProductDataSyncGate =
            new System.Threading.SemaphoreSlim(1, 1);
        internal Microsoft.Web.WebView2.WinForms.WebView2 ProductWebView;
        internal System.Threading.Tasks.Task<bool> ProductWebViewInitialization;
        /// <summary>
        /// Incremented by the PersistentSessionId, WebViewProfileKey, IsRetired,
        /// IsRemovalInProgress and ShopId setters on any real change; a new session has already
        /// reached 2.
        /// </summary>
        internal int ProductBrowserGeneration;
        internal int ProductNavigationGeneration;
        internal int ProductIdleGeneration;
        internal string ProductBrowserProfileKey;
        internal Microsoft.Web.WebView2.WinForms.WebView2 DouyinBusinessWebView;
        /// <summary>
        /// Bumped by the same five setters as ProductBrowserGeneration, so the two counters advance
        /// in step through those setters.
        /// </summary>
        internal int DouyinBusinessBrowserGeneration;
        internal int DouyinBusinessNavigationGeneration;
        /// <summary>
        /// Explicitly MinValue, so the last attempt looks arbitrarily old until a caller records
        /// one.
        /// </summary>
        internal System.DateTime DouyinBusinessLastAttemptAt = System.DateTime.MinValue;
        internal AutoPlanPublishInventoryProof AutoPlanPublishInventory;
        internal bool AutoPlanBatchActive;
        internal bool AutoPlanBatchStopRequired;
        internal int AutoPlanStatusReaders;
        /// <summary>
        /// The one bool in this block that starts true; the other auto-plan flags start false.
        /// </summary>
        internal bool AutoPlanStatusNeedsVerification = true;
        internal AutoPlanStatusWaitBudget AutoPlanStatusBudget;
        internal string AutoPlanInventoryScope;
        internal System.Threading.Tasks.Task<bool> AutoPlanProductsRead;
        internal string AutoPlanProductsError;
        internal System.DateTime AutoPlanProductsAttemptUtc;
        internal bool AutoPlanProductsReading;
        internal string AutoPlanProductsScope;
        /// <summary>
        /// These auto-sync generations are plain ints that are not touched by the identity setters,
        /// unlike MaterialProductAutoSyncGeneration.
        /// </summary>
        public int DouyinAccountAutoSyncGeneration { get; set; }
        public bool DouyinInteractiveLoginConfirmationInProgress { get; set; }
        public int DouyinInteractiveLoginConfirmationGeneration { get; set; }
        public int QianchuanLoginAutoSyncGeneration { get; set; }
        public QianchuanSyncUiState QianchuanSyncUiState { get; set; }
        public int QianchuanPageReadinessRetryCount { get; set; }
        public bool QianchuanPageReadinessRetryScheduled { get; set; }
        public System.DateTime UnifiedAccountDataLastAttemptAt { get; set; }
        public System.DateTime UnifiedAccountDataLastSuccessAt { get; set; }
        /// <summary>
        /// Failure counters start at 0 and have no upper bound or reset logic in this class.
        /// </summary>
        public int BackgroundBusinessRefreshFailures { get; set; }
        public int BackgroundQianchuanRefreshFailures { get; set; }
        public System.DateTime DouyinAccountLastSyncAttemptAt { get; set; }
        public System.DateTime QianchuanLoginAutoSyncLastAttemptAt { get; set; }
        public System.DateTime SuppressDouyinAccountAutoSyncUntil { get; set; }
        public int QianchuanCaptureGeneration { get; set; }
        public System.DateTime QianchuanLastAttemptAt { get; set; }
        public bool QianchuanLastAttemptUsedRetry { get; set; }
        public string QianchuanOverviewLastAttemptId { get; set; }
        public bool QianchuanOverviewSawCurrentRequest { get; set; }
        public bool QianchuanOverviewBodyReadFailed { get; set; }
        public bool QianchuanOverviewSawRequestWillBeSent { get; set; }
        public bool QianchuanOverviewSawResponseReceived { get; set; }
        public bool QianchuanOverviewSawLoadingFinished { get; set; }
        public bool QianchuanOverviewSawChildSession { get; set; }
        public bool QianchuanOverviewWebResourceReadFailed { get; set; }
        public bool QianchuanOverviewNetworkReadAttempted { get; set; }
        public bool QianchuanOverviewNetworkReadFailed { get; set; }
        public bool QianchuanOverviewFetchReadAttempted { get; set; }
        public bool QianchuanOverviewFetchReadFailed { get; set; }
        public string QianchuanOverviewBodyChannel { get; set; }
        public string QianchuanOverviewNetworkReadError { get; set; }
        public string QianchuanOverviewFetchReadError { get; set; }
        public System.DateTime QianchuanPageNavigationStartedAt { get; set; }
        public System.DateTime QianchuanPageNavigationCompletedAt { get; set; }
        public System.DateTime QianchuanFirstChildSessionSeenAt { get; set; }
        public System.DateTime QianchuanFirstTrustedRequestSeenAt { get; set; }
        public System.DateTime QianchuanReadinessSyncStartedAt { get; set; }
        public bool DeferredQianchuanAutoSyncPending { get; set; }
        public int DeferredQianchuanAutoSyncGeneration { get; set; }
        public bool QianchuanDeferredAutoSyncScheduled { get; set; }
        /// <summary>
        /// Counts start at 0, and the retry-stage int below also starts at 0.
        /// </summary>
        public int QianchuanDeferredAutoSyncCount { get; set; }
        public bool QianchuanLastAttemptUsedLateRequestRequeue { get; set; }
        public bool QianchuanLastAttemptUsedDeferredRequeue { get; set; }
        public bool QianchuanLateRequestRequeueConsumed { get; set; }
        public int QianchuanReadinessRetryStage { get; set; }
        public System.DateTime QianchuanLastTrustedRequestQueueAt { get; set; }
        /// <summary>
        /// Starts null; a caller must create the completion source before anyone can await its
        /// task.
        /// </summary>
        public System.Threading.Tasks.TaskCompletionSource<bool> QianchuanTrustedRequestSignal { get; set; }
        /// <summary>
        /// Both lock objects are created once in the constructor, and private setters stop them
        /// from being replaced, so all code locking on them shares one monitor per session.
        /// </summary>
        public object QianchuanPermanentCandidateEvidenceLock { get; private set; }
        public object AccountStateSaveLock { get; private set; }
        public int QianchuanPermanentCandidateEvidenceGeneration { get; set; }
        public bool QianchuanPermanentCandidateBalanceSuccess { get; set; }
        public decimal QianchuanPermanentCandidateBalance { get; set; }
        public int QianchuanPermanentCandidateBalanceHttpStatus { get; set; }
        public string QianchuanPermanentCandidateBalanceHash { get; set; }
        public bool QianchuanPermanentCandidateOverviewSuccess { get; set; }
        /// <summary>
        /// The candidate overview snapshot starts null; its success flag, HTTP status and hash are
        /// separate members that callers keep alongside it.
        /// </summary>
        public QianchuanOverviewSnapshot QianchuanPermanentCandidateOverview { get; set; }
        public int QianchuanPermanentCandidateOverviewHttpStatus { get; set; }
        public string QianchuanPermanentCandidateOverviewHash { get; set; }
        public int QianchuanFastCandidateSyncGeneration { get; set; }
        /// <summary>
        /// Constructed with the arguments (1, 1), the same counts as ProductDataSyncGate; the
        /// private setter keeps the instance fixed for the session's lifetime.
        /// </summary>
        public AutoPlanTrackedSemaphore AccountDataSyncGate { get; private set; }
        /// <summary>
        /// BindingList instances created once and never replaced, so anything bound to Rows or
        /// Actions keeps seeing the same list while items are added or removed.
        /// </summary>
        public System.ComponentModel.BindingList<PlanRow> Rows { get; private set; }
        public System.ComponentModel.BindingList<ActionItem> Actions { get; private set; }
        /// <summary>
        /// Ordinal comparer, so product id keys match only on exact, case-sensitive text.
        /// </summary>
        internal System.Collections.Generic.Dictionary<string, AutoPlanPacketExistingPlan> AutoPlanExistingPlansByProductId { get; private set; }
        public System.DateTime AutoPlanExistingPlanInventorySyncedAt { get; set; }
        public System.DateTime AutoPlanExistingPlanInventoryLastAttemptAt { get; set; }
        internal System.DateTime AutoPlanInventoryAutoRequestedAtUtc { get; set; }
        public string AutoPlanExistingPlanInventoryLastError { get; set; }
        public string AutoPlanExistingPlanInventoryLastTransport { get; set; }
        public int AutoPlanExistingPlanInventoryLastProductCount { get; set; }
        public int AutoPlanExistingPlanInventoryLastPlanCount { get; set; }
        public System.DateTime LastMonitorAt { get; set; }
        public bool IsMaterialProductSyncing { get; set; }
        public System.DateTime LastProductSyncAt { get; set; }
        public string ProductSyncStatus { get; set; }
        public int LastProductCount { get; set; }
        public bool MaterialProductAutoSyncPending { get; set; }
        /// <summary>
        /// Also incremented by the PersistentSessionId, WebViewProfileKey and ShopId setters
        /// whenever their value changes, besides any direct writes through this public setter.
        /// </summary>
        public int MaterialProductAutoSyncGeneration { get; set; }
        public int MaterialProductAutoSyncRetryCount { get; set; }
        public System.DateTime MaterialProductAutoSyncQueuedAt { get; set; }
        public System.DateTime MaterialProductAutoSyncLastAttemptAt { get; set; }
        public System.DateTime MaterialProductAutoSyncLastGoodAt { get; set; }
        public System.DateTime MaterialProductAutoSyncNextDueAt { get; set; }
        public string MaterialProductAutoSyncLastReason { get; set; }
        public bool IsAccountDataSyncing { get; set; }
        public bool IsQianchuanDataSyncing { get; set; }
        public bool IsUnifiedAccountDataSyncing { get; set; }
        public bool QianchuanTargetRoiUpdateOwnsAccountDataGate { get; set; }
        /// <summary>
        /// The order matters in one place. ProductCommitSyncRoot is already set by its field
        /// initializer, so the PersistentSessionId and WebViewProfileKey assignments can lock on
        /// it. Those two assignments run through the change-detect setters and leave all three
        /// generation counters at 2.
        /// </summary>
        public AccountSession()
        {
            // Gates, lock objects and collections are created first; none of the later assignments
            // depends on them.
            AccountDataSyncGate = new AutoPlanTrackedSemaphore(1, 1);
            AutoPlanPacketBrowserLifetimeLock = new object();
            QianchuanPermanentCandidateEvidenceLock = new object();
            AccountStateSaveLock = new object();
            Rows = new System.ComponentModel.BindingList<PlanRow>();
            Actions = new System.ComponentModel.BindingList<ActionItem>();
            AutoPlanExistingPlansByProductId = new System.Collections.Generic.Dictionary<string, AutoPlanPacketExistingPlan>(System.StringComparer.Ordinal);
            QianchuanAdvertiserNames = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            // Strings seeded with "" so that these members start non-null; strings not listed here
            // start null.
            BoundQianchuanAdvertiserName = "";
            QianchuanBindingSource = "";
            LastObservedQianchuanAdvertiserId = "";
            LastObservedQianchuanAdvertiserName = "";
            QianchuanPendingAdvertiserName = "";
            QianchuanPendingBindingSource = "";
            // Neither "creator_packet" nor "qianchuan_only", so IsCreatorAccount,
            // IsQianchuanOnlyAccount and UsesIndependentQianchuanLogin are all false until a
            // caller changes the mode.
            LoginMode = "packet_legacy";
            OfficialOAuthInstallationId = "";
            OfficialOAuthDeviceToken = "";
            OfferOfficialOAuthAfterLogin = false;
            OfficialOAuthUpgradeInProgress = false;
            // The "N" format gives 32 hex digits with no hyphens. Because the backing field is
            // still null, the setter sees a change and moves the three counters from 0 to 1.
            PersistentSessionId = System.Guid.NewGuid().ToString("N");
            // Goes through the setter. The backing field is null, and null differs from "", so the
            // counters move again from 1 to 2.
            WebViewProfileKey = "";
            CurrentVerifiedShopId = "";
            CurrentVerifiedShopName = "";
            CurrentIdentityVerificationSource = "";
            QianchuanRawSelectionClickAdvertiserId = "";
            // Both status strings start with fixed display text rather than "".
            QueryStatus = "未查询";
            ProductSyncStatus = "使用历史缓存";
            LoginStateReason = "";
            LastConfirmedLoginState = ConfirmedLoginState.Unknown;
            LastConfirmedLoginReason = "";
            SilentDouyinLoginPresentationSyncStatus = "";
            SilentDouyinLoginFailureReason = "";
            SilentDouyinLoginRequestedReason = "";
            LoginWorkflowState = AccountLoginWorkflowState.New;
            QianchuanSyncUiState = QianchuanSyncUiState.Idle;
            DouyinBusinessPeriod = "";
            QianchuanOverviewPeriod = "";
            QianchuanPlanLastError = "";
            // Starting tuning values for a new session; callers may overwrite them.
            TargetRoi = 1.20m;
            TargetCpa = 80m;
            DailyCap = 3000m;
            NoConversionSpend = 160m;
            IncreasePercent = 20m;
        }
        /// <summary>
        /// Returns Name, which the constructor never sets, so the result is null until Name is
        /// assigned.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
        public bool IsCreatorAccount {
            // Exact, case-sensitive match; "Creator_Packet" would return false.
            get { return LoginMode == "creator_packet"; }
        }
        public bool IsQianchuanOnlyAccount {
            get { return LoginMode == "qianchuan_only"; }
        }
        public bool UsesIndependentQianchuanLogin {
            // True for either of the two modes above; false for "packet_legacy" or any other
            // value.
            get { return IsCreatorAccount || IsQianchuanOnlyAccount; }
        }
        /// <summary>
        /// HasServiceAuthenticationStates starts false. The two authentication states below are
        /// never seeded, so they hold the ConfirmedLoginState member whose value is 0, not the
        /// explicit Unknown given to LastConfirmedLoginState.
        /// </summary>
        public bool HasServiceAuthenticationStates { get; set; }
        public ConfirmedLoginState DouyinAuthenticationState { get; set; }
        public System.DateTime DouyinAuthenticationCheckedAt { get; set; }
        public string DouyinAuthenticationReason { get; set; }
        public ConfirmedLoginState QianchuanAuthenticationState { get; set; }
        public System.DateTime QianchuanAuthenticationCheckedAt { get; set; }
        public string QianchuanAuthenticationReason { get; set; }
        /// <summary>
        /// Recovery flags start false, reasons start null, timestamps start at MinValue and
        /// generations at 0.
        /// </summary>
        public bool QianchuanSessionRecovering { get; set; }
        public string QianchuanRecoveryReason { get; set; }
        public System.DateTime QianchuanRecoveryStartedAt { get; set; }
        public System.DateTime QianchuanRecoveryLastAttemptAt { get; set; }
        public int QianchuanRecoveryWorkerGeneration { get; set; }
        public bool QianchuanRecoveryWorkerActive { get; set; }
        public int QianchuanRecoveryLastAttemptNavigation { get; set; }
        public int QianchuanAuthenticationBlockGeneration { get; set; }
        public System.DateTime QianchuanSafetyNavigationStartedUtc { get; set; }
        /// <summary>
        /// Live-revalidation values start at MinValue, 0 and null; there is no logic here tying
        /// them to one another.
        /// </summary>
        public System.DateTime QianchuanLiveRevalidatedAt { get; set; }
        public int QianchuanLiveRevalidatedNavigation { get; set; }
        public string QianchuanLiveRevalidatedBinding { get; set; }
        public string QianchuanLiveRevalidatedAdvertiser { get; set; }
        public System.DateTime QianchuanLiveRevalidatedBindingAt { get; set; }
        public int QianchuanLiveRevalidatedAuthenticationBlock { get; set; }
        public System.DateTime QianchuanActionSnapshotAt { get; set; }
        public string QianchuanActionSnapshotBinding { get; set; }
        public int QianchuanActionSnapshotNavigation { get; set; }
        /// <summary>
        /// Starts at 0 and is not seeded in the constructor.
        /// </summary>
        public int QianchuanActionMaxDataAgeSeconds { get; set; }
        public string QianchuanTargetRoiProgress { get; set; }
        /// <summary>
        /// Readable by anyone but settable only within this assembly. Until set, it holds the
        /// ShopBrowserMode member whose value is 0.
        /// </summary>
        public ShopBrowserMode BrowserMode { get; internal set; }
    }
}
