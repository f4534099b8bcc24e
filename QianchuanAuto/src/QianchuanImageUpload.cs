/*
 * Records the progress of one image upload and decides whether a stored record can be reused for a
 * new request. MatchesRequest ties a receipt to a request through the operation and business ids
 * plus the local file's path, length and last-write time, so a file changed on disk invalidates
 * the receipt. RestoreArtifact rebuilds an upload artifact from a receipt that has reached at
 * least the "image_uploaded" stage. IsReusableArtifact is the final gate for restored artifacts
 * and checks the id, URL and dimension rules.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Persisted state of one upload attempt. The recovery policy below reads only the five
    /// identity ids, LocalFilePath, the file fingerprint, Stage and the image fields.
    /// </summary>
    internal sealed class QianchuanImageUploadReceipt
    {
        public string OperationId { get; set; }
        public string TaskId { get; set; }
        public string AdvertiserId { get; set; }
        public string PlanId { get; set; }
        public string ProductId { get; set; }

        public string ProductTitle { get; set; }
        public string ShopName { get; set; }
        public string PlanName { get; set; }

        public string FileName { get; set; }
        public string LocalFilePath { get; set; }
        /// <summary>
        /// FileLength and FileLastWriteUtcTicks are the fingerprint that MatchesRequest compares
        /// exactly with the file on disk. Rewriting the file breaks the match even when the bytes
        /// are unchanged, because the tick count moves.
        /// </summary>
        public long FileLength { get; set; }
        public long FileLastWriteUtcTicks { get; set; }

        /// <summary>
        /// RestoreArtifact compares this against "image_uploaded" through
        /// QianchuanUploadStage.Rank, so stages ranked lower yield no artifact.
        /// </summary>
        public string Stage { get; set; }
        public string MaterialId { get; set; }
        public string ImageWebUri { get; set; }
        public string SignedUrl { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long ImageSize { get; set; }

        public bool OwnerBound { get; set; }
        public bool PlanBound { get; set; }
        public string Outcome { get; set; }
        public int AttemptCount { get; set; }
        public string LastMessage { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? VerifiedAt { get; set; }
    }

    internal static class QianchuanImageUploadRecoveryPolicy
    {
        /// <summary>
        /// A null id on either side counts as empty, so a null TaskId matches an empty one.
        /// OperationId must pass IsValid and is compared case-insensitively, while the other ids
        /// are compared ordinally. The request's file must still exist.
        /// </summary>
        public static bool MatchesRequest(QianchuanImageUploadReceipt receipt, QianchuanImageUploadRequest request)
        {
            if (receipt == null || request == null || !QianchuanUploadOperationIdentity.IsValid(request.OperationId)
                || !string.Equals(receipt.OperationId, request.OperationId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(receipt.TaskId ?? string.Empty, request.TaskId ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(receipt.AdvertiserId ?? string.Empty, request.AdvertiserId ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(receipt.PlanId ?? string.Empty, request.PlanId ?? string.Empty, StringComparison.Ordinal)
                || !string.Equals(receipt.ProductId ?? string.Empty, request.ProductId ?? string.Empty, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(request.LocalFilePath) || !File.Exists(request.LocalFilePath))
            {
                return false;
            }

            FileInfo file;
            try
            {
                file = new FileInfo(request.LocalFilePath);
                // GetFullPath turns a relative receipt path into an absolute one against the
                // current directory. A null or empty receipt path makes it throw, and the catch
                // below turns that into false.
                return string.Equals(Path.GetFullPath(receipt.LocalFilePath ?? string.Empty), file.FullName,
                        StringComparison.OrdinalIgnoreCase)
                    && receipt.FileLength == file.Length
                    && receipt.FileLastWriteUtcTicks == file.LastWriteTimeUtc.Ticks;
            }
            catch
            {
                return false;
            }
        }

        public static QianchuanImageUploadArtifact RestoreArtifact(QianchuanImageUploadReceipt receipt)
        {
            // An unknown or earlier stage, or a null receipt, yields null, so callers must upload
            // again instead of reusing.
            if (receipt == null || QianchuanUploadStage.Rank(receipt.Stage) < QianchuanUploadStage.Rank("image_uploaded"))
            {
                return null;
            }

            QianchuanImageUploadArtifact artifact = new QianchuanImageUploadArtifact
            {
                MaterialId = receipt.MaterialId ?? string.Empty,
                ImageMode = "155",
                ImageWebUri = receipt.ImageWebUri ?? string.Empty,
                SignedUrl = receipt.SignedUrl ?? string.Empty,
                Width = receipt.Width,
                Height = receipt.Height,
                Size = receipt.ImageSize
            };
            return IsReusableArtifact(artifact) ? artifact : null;
        }

        /// <summary>
        /// MaterialId must be 6 to 32 digits and SignedUrl an absolute http or https URL. The image
        /// must be square with a side from 600 to 3000 and have a positive size. For example,
        /// 800x800 passes, while 800x600 or 3200x3200 fails.
        /// </summary>
        public static bool IsReusableArtifact(QianchuanImageUploadArtifact artifact)
        {
            Uri signed;
            if (artifact == null || !string.Equals(artifact.ImageMode, "155", StringComparison.Ordinal)
                || !System.Text.RegularExpressions.Regex.IsMatch(artifact.MaterialId ?? string.Empty, @"^\d{6,32}$")
                || string.IsNullOrWhiteSpace(artifact.ImageWebUri) || !Uri.TryCreate(
                    artifact.SignedUrl, UriKind.Absolute, out signed)
                || (signed.Scheme != Uri.UriSchemeHttps && signed.Scheme != Uri.UriSchemeHttp))
            {
                return false;
            }
            return artifact.Width >= 600 && artifact.Width <= 3000 && artifact.Width == artifact.Height
                && artifact.Size > 0;
        }
    }
}
