/*
 * Holds the state of a form that takes pasted video links, downloads them, and can hand the
 * results to a background coordinator for upload to a chosen account and plan. The constructors
 * shown pass their services and providers to a longer constructor. The methods shown keep the
 * automatic-upload switch and the upload-session check in step with the current settings and
 * target. The flags used as guards, the current plan-refresh completion and the last preflight
 * context are shared by these methods. They read the last preflight result and its cancellation
 * source without locking.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        private const string InputPlaceholder = "在这里粘贴抖音视频链接或分享文案…";
        private const int ApprovedWorkspaceWidth = 2111;
        private const int ApprovedWorkspaceHeight = 1512;
        private const int TaskStatusWidePillLeftInset = 62;
        private const int TaskStatusWideTextInnerInset = 15;
        private const int TaskStatusCompactPillLeftInset = 4;
        private const int TaskStatusCompactTextInnerInset = 6;
        private const int TaskVideoHeaderTextLeftInset = 8;
        private const int TaskUploadTargetTextLeftInset = 8;
        private const int TaskFileSizeTextLeftInset = 8;
        private const int BackgroundPlanRefreshUiTimeoutSeconds = 25;
        private const int LegacySessionRetryDelayMilliseconds = 5000;
        private const int FolderPickerButtonWidth = 56;
        private const int FolderPickerButtonHeight = 42;
        private const int FolderPickerButtonRadius = 8;
        private const int FolderPickerButtonIconSize = 27;
        private const int FolderPickerButtonIconLeft = 14;

        private readonly BindingList<OneCutTaskItem> items;
        /// <summary>
        /// The grid's rows: the page's own tasks, then what it sent to the background queue. A
        /// queue row's id is "background:" + its task key; backgroundRows keeps the row the web
        /// page gets for it, whose stage and operation words the grid shows.
        /// </summary>
        private readonly BindingList<OneCutTaskItem> taskRows;
        /// <summary>
        /// Keyed by the same "background:" ids as the queue rows in taskRows, so a row's stage and
        /// operation text can be looked up from its id.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> backgroundRows;
        /// <summary>
        /// Per-task cancellation sources and pause gates, both keyed by a string.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> cancellations;
        private readonly Dictionary<string, OneCutPauseGate> pauseGates;
        private readonly Dictionary<string, Image> coverImages;
        private readonly HashSet<string> coverLoadsInFlight;
        private readonly HashSet<string> coverLoadAttempted;
        private readonly HashSet<string> coverMetadataLoadsInFlight;
        private readonly HashSet<string> coverMetadataLoadAttempted;
        private readonly SemaphoreSlim coverMetadataLimiter;
        private readonly CancellationTokenSource coverLoadCancellation;
        private readonly IOneCutVideoResolver resolver;
        private readonly IOneCutDownloadService downloader;
        private readonly OneCutStore store;
        private readonly string mainDataRoot;
        private readonly Func<string, IEnumerable<string>> planProvider;
        private readonly Func<IEnumerable<string>> shopProvider;
        private readonly Func<string, string, string> planIdProvider;
        private readonly Func<string, string> advertiserIdProvider;
        private readonly Func<string, string> sessionSlotProvider;
        private readonly OneCutQianchuanUploadHandler qianchuanUploadHandler;
        private readonly OneCutBackgroundCoordinator backgroundCoordinator;
        private readonly Func<IList<OneCutAccountOption>> backgroundAccountOptionsProvider;
        internal Func<string> ApiAccountMessage;
        internal Func<bool> ApiAccountsLoading;
        internal Func<bool> ApiAccountsCanRefresh;
        internal Func<Task> ApiAccountsRefresh;
        internal Func<string, bool> ApiPlansCanRefresh;
        internal Func<string, string> ApiPlanNotice;
        private readonly Dictionary<string, string> backgroundAccountKeys;
        private bool requireBackgroundAccountSelection;
        private readonly Func<string, IList<OneCutPlanOption>> backgroundPlanOptionsProvider;
        private readonly Func<string, Task<bool>> backgroundPlanRefreshProvider;
        /// <summary>
        /// Read and written by RefreshAutomaticUploadSelection, which sets AutoUploadEnabled from
        /// whether a plan is selected. While this is null that method does nothing.
        /// </summary>
        private OneCutSettings settings;
        private TextBox inputBox;
        private OneCutSlimVerticalScrollBar inputScrollBar;
        private Label outputBox;
        private Label inputCountLabel;
        private Label inputLimitLabel;
        private Label serviceStateLabel;
        private Label completedCountLabel;
        private Label downloadingCountLabel;
        private Label retryCountLabel;
        private Label uploadPendingCountLabel;
        private Label uploadingCountLabel;
        private Label uploadFailedCountLabel;
        private Label watchedFolderLabel;
        private Panel emptyPanel;
        private DataGridView taskGrid;
        private ComboBox shopBox;
        private ComboBox deliveryTypeBox;
        private ComboBox planBox;
        private Label uploadTargetHintLabel;
        private OneCutToggleSwitch autoUploadSwitch;
        /// <summary>
        /// When one of these two refresh flags or the delivery-type and plan refresh flags below is
        /// set, RefreshAutomaticUploadSelection returns at once, so half-rebuilt target lists never
        /// enable upload. It also returns until uploadTargetsInitialized is true.
        /// </summary>
        private bool synchronizingAutoUploadSwitch;
        private bool refreshingUploadTargets;
        private bool uploadTargetsInitialized;
        private RoundedButton startButton;
        private RoundedButton outputFolderButton;
        private RoundedButton watchedFolderButton;
        private RoundedButton downloadSettingsButton;
        private RoundedButton openOutputDirectoryButton;
        private RoundedButton pauseAllButton;
        private RoundedButton cancelAllButton;
        private RoundedButton clearButton;
        private OneCutStepperPanel stepper;
        private TableLayoutPanel pageRoot;
        private TableLayoutPanel taskLayout;
        private TableLayoutPanel taskSummaryLayout;
        private TableLayoutPanel downloadConfigurationLayout;
        private TableLayoutPanel uploadConfigurationLayout;
        private float lastResponsiveScale;
        private bool applyingResponsiveLayout;
        private bool showingInputPlaceholder;
        /// <summary>
        /// Once set, IsCurrentPlanRefresh reports false and RefreshAutomaticUploadSelection stops
        /// early.
        /// </summary>
        private bool shuttingDown;
        private bool refreshingDeliveryTypeOptions;
        private bool refreshingPlanOptions;
        private bool refreshingBackgroundPlans;
        private DateTime lastBackgroundPlanRefreshAttemptAt;
        private string lastBackgroundPlanRefreshAccountId;
        private DateTime lastBackgroundPlanRefreshSucceededAt;
        private string lastBackgroundPlanRefreshSucceededAccountId;
        private string backgroundPlanRefreshTimedOutScope;
        private string backgroundPlanRefreshMessage;
        private readonly Dictionary<string, DateTime> synchronizedBackgroundPlanAccounts;
        private readonly Dictionary<string, OneCutPlanListSnapshot> retainedBackgroundPlanLists;
        private readonly HashSet<string> loadedBackgroundPlanListScopes;
        /// <summary>
        /// Compared by reference in IsCurrentPlanRefresh. A completion that has been replaced by a
        /// newer refresh no longer counts as current.
        /// </summary>
        private TaskCompletionSource<bool> backgroundPlanRefreshCompletion;
        private string backgroundPlanRefreshScope;
        private readonly Dictionary<string, Task<bool>> backgroundPlanRefreshRequests;
        private string lockedPlanVerificationAccountId;
        private string lockedPlanVerificationPlanId;
        private int lockedPlanMissingSuccessfulRefreshes;
        private int activeRuns;
        private int activeUploads;
        private readonly SemaphoreSlim uploadLimiter;
        private readonly object uploadCancellationStateSync;
        private readonly object uploadDiagnosticSync;
        private readonly object legacySessionRetrySync;
        private readonly HashSet<string> scheduledLegacySessionRetries;
        private CancellationTokenSource uploadCancellation;
        private string uploadCancellationReason;
        private bool submittingBackgroundBatch;
        private bool startingAutomaticSessionCheck;
        private Dictionary<string, object> pendingBackgroundSubmission;
        /// <summary>
        /// The context string, ending in "|" plus the session revision, for which a preflight was
        /// last queued. Null forces the next refresh to queue a new one.
        /// </summary>
        private string automaticPreflightContext;
        /// <summary>
        /// The last title choice seen, as built by CurrentAutomaticTitleChoice. A change cancels
        /// the preflight and clears the context above.
        /// </summary>
        private string automaticTitleChoice;
        private string uploadTargetSelectionToken;
        /// <summary>
        /// Reentrancy guard. It is set for the whole of RefreshAutomaticUploadSelection and cleared
        /// in its finally block, so nested calls made while updating the switch return at once.
        /// </summary>
        private bool synchronizingAutomaticUpload;
        private readonly object uploadSessionPreflightSync;
        /// <summary>
        /// A non-null source together with a preflight whose status is "checking" is taken as a
        /// check already running. RefreshAutomaticUploadSelection will not queue a duplicate for
        /// the same account, advertiser and plan.
        /// </summary>
        private CancellationTokenSource uploadSessionPreflightCancellation;
        private OneCutUploadSessionCheckResult uploadSessionPreflight;
        private string inlineBackgroundBatchId;
        private bool clearingTaskRecords;
        private OneCutBackgroundCoordinator cachedPresentationCoordinator;
        private long cachedPresentationRevision;
        private IList<OneCutBackgroundBatchSummary> cachedPresentationSummaries;
        private List<Dictionary<string, object>> cachedPresentationTasks;
        private bool cachedPresentationSubmitting;
        private string cachedPresentationOfflineScope;
        private string materialAccountId;
        private string materialPlanId;
        private string materialTitle;
        private bool materialUseFileName;
        private bool materialRefreshing;
        private bool materialSubmitting;
        private readonly Dictionary<string, string> materialThumbnails;
        private readonly SemaphoreSlim materialThumbnailGate;
        private readonly Dictionary<string, string> materialPending;
        private readonly Dictionary<string, string> materialOriginalPaths;
        private readonly Dictionary<string, long> materialPendingOrder;
        private readonly Dictionary<string, string[]> materialPendingNames;
        private long materialPendingSequence;
        private long materialImportRevision;
        private int materialLastImportedCount;
        private string materialNotice;
        private bool materialRepairBusy;
        private CancellationTokenSource materialRepairCancellation;
        private readonly List<MaterialRepairItem> materialRepairItems;
        private readonly HashSet<string> materialRepairBlocked;
        private bool materialRepairDisposeHooked;
        private bool materialRepairForUpload;
        private CancellationTokenSource materialRepairRowCancellation;
        private string materialRepairActiveId;
        private readonly HashSet<string> materialRepairStoppedIds;

        /// <summary>
        /// Creates the default resolver and HTTP download service from the data root. Every
        /// provider, the upload handler and the remaining four arguments are null, so no upload
        /// targets are supplied.
        /// </summary>
        public OneCutDownloadForm(string mainDataRoot)
            : this(mainDataRoot, new DorberelOneCutVideoResolver(mainDataRoot), new HttpOneCutDownloadService(), null, null, null, null, null, null, null, null, null, null)
        {
        }

        /// <summary>
        /// Uses the caller's plan, shop, plan-id, advertiser-id and session-slot providers and
        /// upload handler. It creates its own resolver and download service, and passes null for
        /// the last four arguments.
        /// </summary>
        public OneCutDownloadForm(string dataRoot, Func<string, IEnumerable<string>> qianchuanPlanProvider, Func<IEnumerable<string>> loggedShopProvider, Func<string, string, string> qianchuanPlanIdProvider, Func<string, string> qianchuanAdvertiserIdProvider, Func<string, string> qianchuanSessionSlotProvider, OneCutQianchuanUploadHandler uploadHandler)
            : this(dataRoot, new DorberelOneCutVideoResolver(dataRoot), new HttpOneCutDownloadService(), qianchuanPlanProvider, loggedShopProvider, qianchuanPlanIdProvider, qianchuanAdvertiserIdProvider, qianchuanSessionSlotProvider, uploadHandler, null, null, null, null)
        {
        }

        /// <summary>
        /// True while a background submission is held in pendingBackgroundSubmission.
        /// </summary>
        internal bool HasPendingBackgroundSubmission
        {
            get { return pendingBackgroundSubmission != null; }
        }

        /// <summary>
        /// A fixed timeout of 7000 ms, i.e. seven seconds.
        /// </summary>
        private static int UploadSessionPreflightTimeoutMilliseconds
        {
            get { return 7000; }
        }

        /// <summary>
        /// Lets a finished plan refresh check whether it still applies. The form must be neither
        /// disposed nor shutting down. The completion must be the same instance as the current one,
        /// and the current account's scope must match the given scope, ignoring case. For example,
        /// if a refresh starts for account A and the user then picks account B, the scopes differ
        /// and this returns false. It also returns false when no account is selected.
        /// </summary>
        private bool IsCurrentPlanRefresh(string scope, TaskCompletionSource<bool> completion)
        {
            if (IsDisposed || Disposing || shuttingDown)
            {
                return false;
            }
            OneCutAccountOption account = CurrentBackgroundAccount();
            return account != null
                && ReferenceEquals(backgroundPlanRefreshCompletion, completion)
                && string.Equals(OneCutPlanListSnapshot.AccountScope(account), scope, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a change key from the title mode and the manual title text. A null mode counts as
        /// "existing" and a null text as empty, so mode null with text "abc" gives "existing\nabc".
        /// With no settings the key is empty.
        /// </summary>
        private string CurrentAutomaticTitleChoice()
        {
            if (settings != null)
            {
                return (settings.PlanTitleMode ?? "existing") + "\n" + (settings.PlanTitleManualText ?? string.Empty);
            }
            return string.Empty;
        }

        /// <summary>
        /// A plan counts as selected only if its text is not null, empty or whitespace.
        /// </summary>
        private bool HasSelectedUploadPlan()
        {
            return !string.IsNullOrWhiteSpace(CurrentUploadPlan());
        }

        /// <summary>
        /// Brings auto-upload and the upload-session preflight in line with the current selection.
        /// It returns without change while settings are missing, targets are not yet initialized,
        /// any target list is refreshing, the form is shutting down, or it is already running.
        /// </summary>
        private void RefreshAutomaticUploadSelection()
        {
            if (synchronizingAutomaticUpload || settings == null || shuttingDown || !uploadTargetsInitialized || refreshingUploadTargets || refreshingPlanOptions || refreshingDeliveryTypeOptions)
            {
                return;
            }
            synchronizingAutomaticUpload = true;
            try
            {
                string titleChoice = CurrentAutomaticTitleChoice();
                // A new title choice cancels any running check and clears the context, so the
                // check further down is queued again.
                if (automaticTitleChoice != titleChoice)
                {
                    CancelUploadSessionPreflight();
                    automaticPreflightContext = null;
                    automaticTitleChoice = titleChoice;
                }
                // Auto-upload follows plan selection alone: choosing any plan turns it on and
                // clearing the plan turns it off. The switch is then set to match.
                settings.AutoUploadEnabled = HasSelectedUploadPlan();
                SetAutoUploadSwitchFromWeb(settings.AutoUploadEnabled);
                OneCutUploadTargetUiState targetState = CurrentUploadTargetUiState();
                OneCutAccountOption account;
                OneCutPlanOption plan;
                // If upload is off, the target state is not ready, there is no coordinator or the
                // target cannot be resolved, any running check is cancelled and the context
                // cleared. A later valid selection then always starts a fresh check.
                if (!settings.AutoUploadEnabled || !targetState.Ready || backgroundCoordinator == null || !TryResolveBackgroundTarget(out account, out plan, false))
                {
                    CancelUploadSessionPreflight();
                    automaticPreflightContext = null;
                    return;
                }
                string context = UploadSessionPreflightContext(account, plan);
                // Accounts recognised by OneCutOfficialApi.IsAccount get no session preflight
                // here.
                if (OneCutOfficialApi.IsAccount(account.AccountId))
                {
                    return;
                }
                // Appending the coordinator's session revision means a change in that revision
                // alone produces a new context and a new check, even when account and plan are the
                // same.
                string preflightContext = context + "|" + backgroundCoordinator.UploadSessionRevision(account.AccountId);
                OneCutUploadSessionCheckResult preflight = uploadSessionPreflight;
                // A check still running for the same account, advertiser and plan is left alone
                // instead of being restarted.
                if (preflight != null && preflight.Status == "checking" && preflight.AccountId == account.AccountId && preflight.AdvertiserId == account.AdvertiserId && preflight.TargetPlanId == plan.PlanId && uploadSessionPreflightCancellation != null)
                {
                    return;
                }
                // A new check is queued when the context has changed, or when the last result was
                // ready but the coordinator no longer treats it as current. Recording the context
                // first stops repeat calls from queueing it again.
                if (preflightContext != automaticPreflightContext || (preflight != null && preflight.IsReady && !backgroundCoordinator.IsUploadSessionCheckCurrent(preflight)))
                {
                    automaticPreflightContext = preflightContext;
                    QueueUploadSessionPreflight(false);
                }
            }
            finally
            {
                synchronizingAutomaticUpload = false;
            }
        }
    }
}
