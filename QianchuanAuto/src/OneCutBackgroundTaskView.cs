/*
 * Defines the shapes that surround background tasks: account and plan choices for selection lists,
 * batch requests with their local-file candidates, upload session check results, batch summaries
 * for display, and containers for stored snapshots and deletion indexes. The only real logic is
 * OneCutPlanLockPolicy.ResolveVerifiedPlan, which finds a previously chosen plan again among fresh
 * options. It prefers an exact plan ID over a name and returns null rather than pick between
 * ambiguous matches. The display properties and ToString overrides turn states and counts into
 * Chinese text for the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed class OneCutAccountQueueState
    {
        public string AccountId { get; set; }
        public bool UploadPaused { get; set; }
        public string ReasonCode { get; set; }
        public string Reason { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    internal sealed class OneCutUploadSessionCheckResult
    {
        public string AccountId { get; set; }
        public string AdvertiserId { get; set; }
        public string TargetPlanId { get; set; }
        public string Status { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public DateTime CheckedAt { get; set; }
        public long SessionRevision { get; set; }
        /// <summary>
        /// The comparison ignores case, so "READY" also counts; a null or any other Status gives
        /// false.
        /// </summary>
        public bool IsReady { get { return string.Equals(Status, "ready", StringComparison.OrdinalIgnoreCase); } }
    }

    /// <summary>
    /// Carries the settings that become an OneCutBackgroundBatch, plus the inputs to queue:
    /// candidates to download and files that are already local.
    /// </summary>
    internal sealed class OneCutBackgroundBatchRequest
    {
        public string AccountId { get; set; }
        public string AccountName { get; set; }
        public string AdvertiserId { get; set; }
        public string TargetPlanId { get; set; }
        public string TargetPlanName { get; set; }
        public string DownloadRoot { get; set; }
        public string UploadParametersJson { get; set; }
        public string PerformanceMode { get; set; }
        public int DownloadConcurrency { get; set; }
        public int UploadConcurrencyPerAccount { get; set; }
        public string PlanConfigurationJson { get; set; }
        public bool CleanupLocalAfterSuccess { get; set; }
        public IList<OneCutInputCandidate> Candidates { get; set; }
        public IList<OneCutBackgroundLocalFileCandidate> DownloadedFiles { get; set; }
    }

    internal sealed class OneCutBackgroundLocalFileCandidate
    {
        public string OriginalInput { get; set; }
        public string NormalizedValue { get; set; }
        public bool IsVideoId { get; set; }
        public string LocalFilePath { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string PlatformVideoId { get; set; }
        public string SourceAdvertiserId { get; set; }
        public string SourcePlanId { get; set; }
        public DateTime PlanBindingSubmittedAtUtc { get; set; }
        public bool HasPriorUploadOutcome { get; set; }
        public string ResumeUploadFileName { get; set; }
    }

    internal sealed class OneCutAccountOption
    {
        public string AccountId { get; set; }
        public string AccountName { get; set; }
        public string AdvertiserId { get; set; }
        public bool LoginReady { get; set; }
        public bool LoginOffline { get; set; }
        public string LoginState { get; set; }
        public bool PlanSyncStateKnown { get; set; }
        public bool VolumePlansReady { get; set; }
        public bool CostControlPlansReady { get; set; }
        public bool MultiplyPlansReady { get; set; }
        public DateTime PlanLastSyncedAt { get; set; }
        public string PlanSyncState { get; set; }
        /// <summary>
        /// A null AccountName concatenates as empty, so an account that is not logged in shows only
        /// the login-needed marker.
        /// </summary>
        public override string ToString()
        {
            return AccountName + (LoginReady ? string.Empty : "（需登录）");
        }
    }

    internal sealed class OneCutPlanOption
    {
        public string AccountId { get; set; }
        public string PlanId { get; set; }
        public string PlanName { get; set; }
        public string DeliveryType { get; set; }
        public string DeliveryStatus { get; set; }
        public bool IsCachedSelection { get; set; }
        public string ConfigurationJson { get; set; }
        /// <summary>The plan's product ids as the plan list gives them (none when it gives none).</summary>
        public string[] ProductIds { get; set; }
        public override string ToString()
        {
            // A null PlanName shows as empty; cached selections get a suffix marking them as
            // waiting for plan verification.
            return (PlanName ?? string.Empty) + (IsCachedSelection ? "（等待计划校验）" : string.Empty);
        }
    }

    internal static class OneCutPlanLockPolicy
    {
        /// <summary>
        /// Re-resolves a plan selection against the given options. An exact
        /// Plan ID is authoritative whenever one is present; otherwise the
        /// display name is matched.
        /// </summary>
        public static OneCutPlanOption ResolveVerifiedPlan(
            IEnumerable<OneCutPlanOption> options,
            string lockedPlanId,
            string displayPlanName,
            string deliveryType)
        {
            // The filter runs before either kind of match. An option that is null, has a blank
            // PlanId or fails the delivery-type check can never be returned, even if its ID or
            // name matches exactly.
            IEnumerable<OneCutPlanOption> eligible = (options ?? Enumerable.Empty<OneCutPlanOption>())
                .Where(value => value != null
                    && !string.IsNullOrWhiteSpace(value.PlanId)
                    && OneCutPlanDeliveryPolicy.Matches(value, deliveryType));
            // The ID is trimmed and compared ordinally, so case must match exactly, unlike the
            // name comparison below.
            string exactId = (lockedPlanId ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(exactId))
            {
                // When an ID is present the name is ignored completely. If no eligible option has
                // that ID, the result is null, with no fallback to the name.
                return eligible.FirstOrDefault(value => string.Equals(value.PlanId ?? string.Empty, exactId, StringComparison.Ordinal));
            }
            string exactName = (displayPlanName ?? string.Empty).Trim();
            // With neither an ID nor a name there is nothing to match, so the result is null.
            if (string.IsNullOrWhiteSpace(exactName)) return null;
            // Duplicate names fail closed rather than selecting one of them.
            List<OneCutPlanOption> matches = eligible.Where(value => string.Equals(value.PlanName ?? string.Empty, exactName, StringComparison.OrdinalIgnoreCase)).ToList();
            // Names match without regard to case. For example, "Plan A" and "plan a" both match
            // "PLAN A", the count is 2, and null is returned.
            return matches.Count == 1 ? matches[0] : null;
        }
    }

    internal sealed class OneCutBackgroundBatchSummary
    {
        public string BatchId { get; set; }
        public string AccountName { get; set; }
        public string TargetPlanName { get; set; }
        public int TotalCount { get; set; }
        public int DownloadedCount { get; set; }
        public int UploadedCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailedCount { get; set; }
        public OneCutBackgroundBatchState State { get; set; }
        public string StateReason { get; set; }
        public string FailureSummary { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// For example, 3 downloaded out of 10 displays as "3/10"; UploadDisplay uses the same
        /// format.
        /// </summary>
        public string DownloadDisplay { get { return DownloadedCount + "/" + TotalCount; } }
        public string UploadDisplay { get { return UploadedCount + "/" + TotalCount; } }
        public string StateDisplay
        {
            get
            {
                switch (State)
                {
                    case OneCutBackgroundBatchState.Waiting: return "等待";
                    case OneCutBackgroundBatchState.Running: return "执行中";
                    case OneCutBackgroundBatchState.Paused: return "暂停";
                    case OneCutBackgroundBatchState.AccountPaused: return "账号上传已暂停";
                    case OneCutBackgroundBatchState.Completed: return "完成";
                    case OneCutBackgroundBatchState.Failed: return "有失败项";
                    case OneCutBackgroundBatchState.Cancelled: return "已取消";
                    // Any value not listed above displays the same as Waiting.
                    default: return "等待";
                }
            }
        }
    }

    /// <summary>
    /// The constructor starts each list empty, and because the setters are private, outside code
    /// changes the lists' contents rather than replacing the lists.
    /// </summary>
    internal sealed class OneCutBackgroundStoreSnapshot
    {
        public List<OneCutBackgroundBatch> Batches { get; private set; }
        public List<OneCutBackgroundMaterialTask> Tasks { get; private set; }
        public List<OneCutAccountQueueState> AccountStates { get; private set; }

        public OneCutBackgroundStoreSnapshot()
        {
            Batches = new List<OneCutBackgroundBatch>();
            Tasks = new List<OneCutBackgroundMaterialTask>();
            AccountStates = new List<OneCutAccountQueueState>();
        }
    }

    /// <summary>
    /// One batch together with its tasks. Unlike the store snapshot, Tasks has no initializer and
    /// stays null until assigned.
    /// </summary>
    internal sealed class OneCutCommittedBatchSnapshot
    {
        public int SchemaVersion { get; set; }
        public OneCutBackgroundBatch Batch { get; set; }
        public List<OneCutBackgroundMaterialTask> Tasks { get; set; }
    }

    internal sealed class OneCutBackgroundDeletionIndex
    {
        public int SchemaVersion { get; set; }
        public List<string> BatchIds { get; set; }
        public List<string> TaskKeys { get; set; }

        /// <summary>
        /// Both lists start empty, so a new index records no deleted batches or tasks.
        /// </summary>
        public OneCutBackgroundDeletionIndex()
        {
            BatchIds = new List<string>();
            TaskKeys = new List<string>();
        }
    }
}
