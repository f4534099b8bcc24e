/*
 * Defines the request, result and progress shapes for uploading a local image against an
 * advertiser plan, plus helpers that decide how an attempt is identified and whether it may be
 * repeated. Build derives a repeatable SHA-256 operation id from the task, advertiser, plan and
 * file facts, and IsValid checks that shape. Rank turns stage names into an ordered scale.
 * CanRetry uses that scale to allow a retry only before the file has been attached and while
 * attempts remain.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed class QianchuanImageUploadRequest
    {
        public string TaskId { get; set; }
        public string ShopName { get; set; }
        public string PlanName { get; set; }
        public string SessionSlot { get; set; }
        public string AdvertiserId { get; set; }
        public string PlanId { get; set; }
        public string ProductId { get; set; }
        public string ProductTitle { get; set; }
        public string LocalFilePath { get; set; }
        public string OperationId { get; set; }
        public bool ReceiptAttemptInitialized { get; set; }
    }

    internal sealed class QianchuanImageUploadResult
    {
        public string Status { get; set; }
        public string Stage { get; set; }
        public string Message { get; set; }
        public bool SessionReady { get; set; }
        public bool UploadCompleted { get; set; }
        public bool OwnerBound { get; set; }
        public bool PlanBound { get; set; }
        public bool PlatformConfirmed { get; set; }
        public bool AuditPending { get; set; }
        public string AdvertiserId { get; set; }
        public string PlanId { get; set; }
        public string ProductId { get; set; }
        public string MaterialId { get; set; }
        public string ImageWebUri { get; set; }
    }

    internal sealed class QianchuanUploadProgress
    {
        public string Stage { get; set; }
        public string Message { get; set; }
        public int Percent { get; set; }
    }

    internal static class QianchuanUploadOperationIdentity
    {
        /// <summary>
        /// Returns an empty string, never null, when any id is blank, the file is missing, or
        /// reading file info or hashing throws, and that empty value fails IsValid. Ids are trimmed
        /// and the path is upper-cased, so surrounding whitespace or path casing alone give the
        /// same id. Any change in file length or last-write time gives a new one.
        /// </summary>
        public static string Build(string taskId, string advertiserId, string planId, string localFilePath)
        {
            if (string.IsNullOrWhiteSpace(taskId)
                || string.IsNullOrWhiteSpace(advertiserId)
                || string.IsNullOrWhiteSpace(planId)
                || string.IsNullOrWhiteSpace(localFilePath)
                || !File.Exists(localFilePath))
                return string.Empty;

            try
            {
                var file = new FileInfo(localFilePath);
                string source = string.Join(
                    "|",
                    taskId.Trim(),
                    advertiserId.Trim(),
                    planId.Trim(),
                    file.FullName.ToUpperInvariant(),
                    file.Length.ToString(CultureInfo.InvariantCulture),
                    file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
                // BitConverter writes uppercase hex pairs joined by dashes; removing the dashes
                // leaves the 64 characters that IsValid expects.
                using (var sha256 = SHA256.Create())
                    return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Accepts exactly 64 hex digits in either case; null is treated as empty and so rejected.
        /// </summary>
        public static bool IsValid(string value)
        {
            return Regex.IsMatch(value ?? string.Empty, "^[A-F0-9]{64}$", RegexOptions.IgnoreCase);
        }
    }

    internal static class QianchuanUploadStage
    {
        public const string Started = "started";
        public const string FileAttached = "file_attached";
        public const string ImageUploaded = "image_uploaded";
        public const string OwnerBound = "owner_bound";
        public const string PlanBound = "plan_bound";
        public const string Confirmed = "confirmed";

        /// <summary>
        /// Matching is trimmed and case-insensitive, so " Plan_Bound " ranks 5; any unknown or
        /// empty stage ranks 0, below Started.
        /// </summary>
        public static int Rank(string value)
        {
            value = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (value == Started) return 1;
            if (value == FileAttached) return 2;
            if (value == ImageUploaded) return 3;
            if (value == OwnerBound) return 4;
            if (value == PlanBound) return 5;
            if (value == Confirmed) return 6;
            return 0;
        }
    }

    internal static class QianchuanImageUploadRetryPolicy
    {
        /// <summary>
        /// A negative maximum counts as zero, so no retry is allowed. Example: attempt 1 of 3 with
        /// stage "started" (rank 1) may retry. Stage "file_attached" (rank 2) or later may not, nor
        /// may a confirmed or completed result. A null result or an unknown stage (rank 0) is
        /// retried while attempts remain.
        /// </summary>
        public static bool CanRetry(QianchuanImageUploadResult result, int attempt, int maximumRetries)
        {
            if (attempt >= Math.Max(0, maximumRetries))
                return false;
            if (result != null && (result.PlatformConfirmed
                || string.Equals(result.Status, "completed", StringComparison.OrdinalIgnoreCase)))
                return false;
            return result == null
                || QianchuanUploadStage.Rank(result.Stage) < QianchuanUploadStage.Rank(QianchuanUploadStage.FileAttached);
        }
    }
}
