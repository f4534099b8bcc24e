/*
 * Declares the data that moves through the one-cut workflow, from parsed input candidates and
 * import counts to upload requests and results, along with two upload policies.
 * OneCutUploadCompletionPolicy decides when an upload result shows the upload reached the
 * requested advertiser and plan, and when a task item's stored fields show a confirmed upload.
 * OneCutUploadOperationPolicy names the upload stage values and builds or checks operation ids by
 * handing off to QianchuanUploadOperationIdentity.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QianchuanAuto
{
    internal sealed class OneCutInputCandidate
    {
        internal string DiagnosticTaskId;
        public string OriginalInput { get; set; }
        public string NormalizedValue { get; set; }
        public bool IsVideoId { get; set; }
    }

    internal sealed class OneCutInputParseResult
    {
        public List<OneCutInputCandidate> Candidates { get; private set; }
        public int RejectedCount { get; set; }
        public bool HadOverflow { get; set; }

        /// <summary>
        /// Candidates is created here and has a private setter, so it is never null after
        /// construction; callers add to the list rather than replace it.
        /// </summary>
        public OneCutInputParseResult()
        {
            Candidates = new List<OneCutInputCandidate>();
        }
    }

    internal sealed class OneCutSelectionImportResult
    {
        public int RequestedCount { get; set; }
        public int AddedCount { get; set; }
        public int DuplicateCount { get; set; }
        public int RejectedCount { get; set; }
        public int OverflowCount { get; set; }
        public int RecognizedCount { get; set; }
    }

    internal sealed class OneCutQianchuanUploadRequest
    {
        public string TaskId { get; set; }
        public string Title { get; set; }
        public string ShopName { get; set; }
        public string PlanName { get; set; }
        public string SessionSlot { get; set; }
        public string AdvertiserId { get; set; }
        public string PlanId { get; set; }
        public string[] ProductIds { get; set; }
        public string LocalFilePath { get; set; }
        public string OperationId { get; set; }
    }

    internal sealed class OneCutQianchuanUploadResult
    {
        public string Status { get; set; }
        public string Message { get; set; }
        public bool SessionReady { get; set; }
        public bool UploadCompleted { get; set; }
        public bool PlatformConfirmed { get; set; }
        public string AdvertiserId { get; set; }
        public string PlanId { get; set; }
        public string VideoId { get; set; }
        public string MaterialId { get; set; }
    }

    internal static class OneCutUploadCompletionPolicy
    {
        /// <summary>
        /// Every condition must hold: both objects non-null, all three flags set, status
        /// 'completed' in any letter case, and matching advertiser and plan ids, with null compared
        /// as empty so null and '' match. The video id must be 8–80 letters, digits, '_' or '-',
        /// and the material id 6–32 digits.
        /// </summary>
        public static bool MatchesTarget(
            OneCutQianchuanUploadRequest request,
            OneCutQianchuanUploadResult result)
        {
            return request != null
                && result != null
                && result.SessionReady
                && result.UploadCompleted
                && result.PlatformConfirmed
                && string.Equals(result.Status, "completed", StringComparison.OrdinalIgnoreCase)
                && string.Equals(result.AdvertiserId ?? string.Empty, request.AdvertiserId ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(result.PlanId ?? string.Empty, request.PlanId ?? string.Empty, StringComparison.Ordinal)
                && Regex.IsMatch(result.VideoId ?? string.Empty, @"^[A-Za-z0-9_-]{8,80}$")
                && Regex.IsMatch(result.MaterialId ?? string.Empty, @"^\d{6,32}$");
        }

        /// <summary>
        /// Uses only stored task fields. The stage must equal Confirmed exactly and the advertiser
        /// id must be 6–32 digits like the material id, while the plan id only needs to be
        /// non-blank.
        /// </summary>
        public static bool HasPersistedConfirmation(OneCutTaskItem item)
        {
            return item != null
                && string.Equals(item.UploadStage, OneCutUploadOperationPolicy.Confirmed, StringComparison.Ordinal)
                && Regex.IsMatch(item.UploadedVideoId ?? string.Empty, @"^[A-Za-z0-9_-]{8,80}$")
                && Regex.IsMatch(item.UploadedMaterialId ?? string.Empty, @"^\d{6,32}$")
                && Regex.IsMatch(item.UploadAdvertiserId ?? string.Empty, @"^\d{6,32}$")
                && !string.IsNullOrWhiteSpace(item.UploadPlanId);
        }
    }

    internal static class OneCutUploadOperationPolicy
    {
        /// <summary>
        /// Values stored as a task's upload stage; in this code only Confirmed is compared, using
        /// an ordinal match.
        /// </summary>
        public const string Started = "started";
        public const string FileAttached = "file_attached";
        public const string VideoRegistered = "video_registered";
        public const string PlanBound = "plan_bound";
        public const string Confirmed = "confirmed";

        /// <summary>
        /// A null request gives an empty id; otherwise the id is built from the task id, advertiser
        /// id, plan id and local file path, in that order.
        /// </summary>
        public static string BuildOperationId(OneCutQianchuanUploadRequest request)
        {
            if (request == null)
                return string.Empty;
            return QianchuanUploadOperationIdentity.Build(
                request.TaskId,
                request.AdvertiserId,
                request.PlanId,
                request.LocalFilePath);
        }

        public static bool IsValidOperationId(string value)
        {
            return QianchuanUploadOperationIdentity.IsValid(value);
        }
    }
}
