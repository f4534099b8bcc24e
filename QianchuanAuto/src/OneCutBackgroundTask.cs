/*
 * Holds the state of background material tasks and their batches. Each task keeps an immutable
 * snapshot of its source, along with its download and upload progress, remote evidence, retry
 * counters, deadlines and timestamps. A batch keeps the account, target plan, concurrency and
 * cleanup settings that its tasks share. A task's download location is resolved in a fixed order:
 * the repair path first, then the numbered path, then the snapshot's path.
 * PrepareNumberedDownloadPath fills the numbered path at most once, and only when no original or
 * partial file is already on disk. Properties marked ScriptIgnore are skipped by
 * JavaScriptSerializer, so they exist only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QianchuanAuto
{
    /// <summary>
    /// One unit of background work: a single video that moves through download, upload and plan
    /// binding, along with the evidence and counters gathered on the way.
    /// </summary>
    internal sealed class OneCutBackgroundMaterialTask
    {
        public int SchemaVersion { get; set; }
        public string LocalTaskId { get; set; }
        public int Sequence { get; set; }
        public OneCutImmutableTaskSnapshot Snapshot { get; set; }
        public bool UseNumberedDownloadName { get; set; }
        public string NumberedDownloadPath { get; set; }
        public int DownloadFileSequence { get; set; }

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Value and string properties are independent, but
        /// Snapshot, the evidence objects and the lists are shared with the original, so changing
        /// them through the copy changes the task as well.
        /// </summary>
        internal OneCutBackgroundMaterialTask CopyForDisplay()
        {
            return (OneCutBackgroundMaterialTask)MemberwiseClone();
        }

        /// <summary>Local video path that takes precedence over the download path.</summary>
        public string MaterialRepairPath { get; set; }

        public string MaterialManualRepairPath { get; set; }

        public string MaterialManualRepairSha256 { get; set; }

        public string MaterialManualRepairBatchId { get; set; }

        public OneCutRemoteEvidence MaterialRemoteSizeRejection { get; set; }

        public string MaterialRemoteRejectedFileSha256 { get; set; }

        public bool MaterialAutoRepairAttempted { get; set; }

        public string MaterialAutomaticRepairMessage { get; set; }

        /// <summary>
        /// This flag and the other ScriptIgnore properties are not written by JavaScriptSerializer,
        /// so a task read back from serialized form has them at their defaults (false or null).
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool MaterialAutomaticRepairRunning { get; set; }

        [System.Web.Script.Serialization.ScriptIgnore]
        public bool MaterialAutomaticRepairPending { get; set; }

        [System.Web.Script.Serialization.ScriptIgnore]
        public bool MaterialSlotActive { get; set; }

        [System.Web.Script.Serialization.ScriptIgnore]
        public bool MaterialSlotNeedsFreshDeadline { get; set; }

        public DateTime MaterialSlotAcquiredAtUtc { get; set; }

        [System.Web.Script.Serialization.ScriptIgnore]
        public string MaterialAutomaticRepairStage { get; set; }

        /// <summary>
        /// Whitespace-only values count as unset. For example, a MaterialRepairPath of "  " with a
        /// null NumberedDownloadPath falls through to Snapshot.DownloadPath. With nothing set and
        /// no Snapshot, the result is an empty string, not null.
        /// </summary>
        public string GetDownloadPath()
        {
            if (!string.IsNullOrWhiteSpace(MaterialRepairPath)) return MaterialRepairPath;
            return string.IsNullOrWhiteSpace(NumberedDownloadPath)
                ? (Snapshot == null ? string.Empty : Snapshot.DownloadPath)
                : NumberedDownloadPath;
        }

        /// <summary>
        /// Idempotent: once NumberedDownloadPath is set, later calls do nothing. The reservedPaths
        /// argument may be null, and the parameterless overload passes null.
        /// </summary>
        public void PrepareNumberedDownloadPath(IEnumerable<string> reservedPaths)
        {
            // Returns early when numbering is turned off, when a numbered path has already been
            // chosen, or when there is no snapshot to take the directory from.
            if (!UseNumberedDownloadName || !string.IsNullOrWhiteSpace(NumberedDownloadPath) || Snapshot == null) return;
            // A task whose original file or partial file already exists keeps
            // its original path instead of being given a numbered one.
            if (File.Exists(Snapshot.DownloadPath)
                || File.Exists(OneCutFilePolicy.PartPath(Snapshot.DownloadPath)))
            {
                return;
            }
            // The name is built from DownloadFileSequence and Title in the snapshot path's
            // directory, with a fixed .mp4 extension. If Title is changed before this call, the
            // chosen file name changes too.
            NumberedDownloadPath = OneCutFilePolicy.CreateUniquePath(Path.GetDirectoryName(Snapshot.DownloadPath), OneCutFilePolicy.NumberedTitle(DownloadFileSequence, Title), ".mp4", reservedPaths);
        }
        public OneCutBackgroundTaskStatus Status { get; set; }
        public OneCutRetryStage RetryStage { get; set; }
        public string ResolveStage { get; set; }
        public string Title { get; set; }
        public string PreparedUploadTitle { get; set; }
        public string TitleDisposition { get; set; }
        public string TitleWarning { get; set; }
        public DateTime PlanBindingSubmittedAtUtc { get; set; }
        /// <summary>
        /// This list and RemoteEvidence have no initializer and stay null until something assigns
        /// them.
        /// </summary>
        public List<string> PlanBindingAcceptedProductIds { get; set; }
        public OneCutRemoteEvidence FirstBindingResponse { get; set; }
        public OneCutRemoteEvidence FirstRemoteFailure { get; set; }
        public List<OneCutRemoteEvidence> RemoteEvidence { get; set; }
        public string Author { get; set; }
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        public string UploadPath { get; set; }
        public bool DownloadVideoAdapted { get; set; }
        public string UploadFileFingerprintMd5 { get; set; }
        public int DownloadPercent { get; set; }
        public int UploadPercent { get; set; }
        public string FileFingerprintSha256 { get; set; }
        public string FileFingerprintMd5 { get; set; }
        public string PlatformVideoId { get; set; }
        public string PlatformMaterialId { get; set; }
        public int DownloadAttempts { get; set; }
        public int UploadAttempts { get; set; }
        public DateTime PlanUpdateWaitDeadlineUtc { get; set; }
        public DateTime PlanQueueWaitDeadlineUtc { get; set; }
        public DateTime BrowserWorkDeadlineUtc { get; set; }
        public DateTime BrowserPlanQueueStartedUtc { get; set; }
        public string BrowserMetadataVideoId { get; set; }
        public string BrowserVideoMetadataJson { get; set; }
        public int PlanUpdateRejectionCount { get; set; }
        public bool UploadResultUncertain { get; set; }
        public bool ReadOnlyRecoveryPending { get; set; }
        public bool RecoveryRetryRequested { get; set; }
        public int RemoteVerificationAttempts { get; set; }
        public DateTime LastRemoteVerificationAtUtc { get; set; }
        public DateTime RemoteVerificationDeadlineUtc { get; set; }
        public string RemoteVerificationResult { get; set; }
        public string UploadStage { get; set; }
        public int SessionRecoveryAttempts { get; set; }
        public DateTime SessionRecoveryDeadlineUtc { get; set; }
        public string PublishedVideoId { get; set; }
        public string ResumeUploadFileName { get; set; }
        public int ReadFailureAttempts { get; set; }
        public int VideoInfoReadAttempts { get; set; }
        public int ReadSessionRecheckAttempts { get; set; }
        public bool SessionPageResetPending { get; set; }
        public string LastSessionFailureCode { get; set; }
        public string LastSessionFailureMessage { get; set; }
        public string RequestTransportNotice { get; set; }
        public OneCutApiReadFailure LastApiReadFailure { get; set; }
        /// <summary>
        /// DateTime properties that are never assigned keep DateTime.MinValue. The nullable
        /// timestamps below use null instead to mean the step has not been recorded.
        /// </summary>
        public DateTime NextAttemptAt { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? DownloadedAt { get; set; }
        public DateTime? UploadedAt { get; set; }
        public DateTime? ConfirmedAt { get; set; }
        public DateTime? BoundAt { get; set; }
        public DateTime? CleanedAt { get; set; }

        /// <summary>
        /// Same as the overload above, with no reserved paths forwarded.
        /// </summary>
        public void PrepareNumberedDownloadPath()
        {
            PrepareNumberedDownloadPath(null);
        }
    }

    /// <summary>
    /// Details of a failed API read, stored on a task as LastApiReadFailure; RetrySeconds and AtUtc
    /// record when and how long to wait.
    /// </summary>
    internal sealed class OneCutApiReadFailure
    {
        public OneCutApiDiagnostic Diagnostic { get; set; }
        public string Action { get; set; }
        public string Code { get; set; }
        public int HttpStatus { get; set; }
        public string PlatformCode { get; set; }
        public int RetrySeconds { get; set; }
        public DateTime AtUtc { get; set; }
    }

    /// <summary>
    /// Batch-wide settings; every field up to CleanupLocalAfterSuccess has a same-named counterpart
    /// on OneCutBackgroundBatchRequest.
    /// </summary>
    internal sealed class OneCutBackgroundBatch
    {
        public int SchemaVersion { get; set; }
        public string BatchId { get; set; }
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
        /// <summary>
        /// Pause and cancel requests are flags kept apart from State, so a request can be recorded
        /// before the batch's State reflects it.
        /// </summary>
        public bool PauseRequested { get; set; }
        public bool CancelRequested { get; set; }
        public OneCutBackgroundBatchState State { get; set; }
        public string StateReason { get; set; }
        public int TotalCount { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
