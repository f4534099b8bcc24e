/*
 * Keeps a JSON ledger of Qianchuan upload operations and turns pasted batch text into deduplicated
 * Douyin video candidates. Several stateless policies sit alongside: one clamps where a new batch
 * is inserted, one lists the allowed task status transitions, one sorts statuses into Web list
 * buckets, and one maps background ledger tasks to Web panel status, error and action text.
 * OneCutTaskItem is the bindable row the UI shows. Its setters raise change events both for the
 * edited property and for every computed display string. Its TransitionTo method checks each
 * status change against the transition table before applying it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>一刀不剪上传账本：在视频/素材中间 ID 出现前持久化，供同会话安全恢复。</summary>
    internal sealed class OneCutUploadReceiptStore
    {
        /// <summary>
        /// Static, so every store instance in the process shares one lock around the
        /// read-modify-write of the receipt file.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private readonly string receiptPath;

        public OneCutUploadReceiptStore(string mainDataRoot)
        {
            // A null root becomes an empty string, which leaves a relative path under "one_cut" in
            // the current directory.
            receiptPath = Path.Combine(mainDataRoot ?? string.Empty, "one_cut", "upload_receipts_v1.json");
        }

        /// <summary>
        /// Returns null for an id that fails the operation-id check or has no receipt. Ids are
        /// compared case-insensitively.
        /// </summary>
        public OneCutUploadReceipt Find(string operationId)
        {
            if (!OneCutUploadOperationPolicy.IsValidOperationId(operationId)) return null;
            lock (SyncRoot) { return LoadUnsafe().FirstOrDefault(receipt => receipt != null && string.Equals(receipt.OperationId, operationId, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// Replaces any receipt with the same operation id and stamps UpdatedAt. It sets StartedAt
        /// only when it is unset. The receipt object passed in is changed in place. Invalid ids are
        /// silently ignored.
        /// </summary>
        public void Upsert(OneCutUploadReceipt receipt)
        {
            if (receipt == null || !OneCutUploadOperationPolicy.IsValidOperationId(receipt.OperationId)) return;
            lock (SyncRoot)
            {
                var receipts = LoadUnsafe();
                // Removing the old entry first keeps at most one receipt per operation id, even
                // when the ids differ only in letter case.
                receipts.RemoveAll(existing => existing != null && string.Equals(existing.OperationId, receipt.OperationId, StringComparison.OrdinalIgnoreCase));
                receipt.UpdatedAt = DateTime.Now;
                if (receipt.StartedAt == default(DateTime)) receipt.StartedAt = receipt.UpdatedAt;
                receipts.Insert(0, receipt);
                // Keeps the 500 most recently updated valid receipts. For example, with 500 stored
                // and one new upsert, the entry with the oldest UpdatedAt is dropped.
                receipts = receipts.Where(existing => existing != null && OneCutUploadOperationPolicy.IsValidOperationId(existing.OperationId))
                    .OrderByDescending(existing => existing.UpdatedAt).Take(500).ToList();
                SaveUnsafe(receipts);
            }
        }

        /// <summary>
        /// Creates the receipt before the upload starts, while the video and material ids are still
        /// empty. It returns null when the request is invalid or the local file does not exist.
        /// </summary>
        public OneCutUploadReceipt Begin(OneCutQianchuanUploadRequest request)
        {
            if (request == null || !OneCutUploadOperationPolicy.IsValidOperationId(request.OperationId)
                || string.IsNullOrWhiteSpace(request.LocalFilePath) || !File.Exists(request.LocalFilePath))
                return null;
            var existing = Find(request.OperationId);
            // An operation id that is already recorded returns its stored receipt unchanged.
            // Calling Begin again therefore never resets the stage or any ids that were already
            // saved.
            if (existing != null) return existing;
            // The file's size and last write time in UTC ticks are captured as they were when
            // Begin ran.
            var info = new FileInfo(request.LocalFilePath);
            var receipt = new OneCutUploadReceipt
            {
                OperationId = request.OperationId,
                TaskId = request.TaskId ?? string.Empty,
                Title = request.Title ?? string.Empty,
                AdvertiserId = request.AdvertiserId ?? string.Empty,
                PlanId = request.PlanId ?? string.Empty,
                FileName = info.Name,
                LocalFilePath = info.FullName,
                FileLength = info.Length,
                FileLastWriteUtcTicks = info.LastWriteTimeUtc.Ticks,
                Stage = "started",
                VideoId = string.Empty,
                MaterialId = string.Empty,
                ProductIds = OneCutPlanProductContextPolicy.Normalize(request.ProductIds, request.AdvertiserId, request.PlanId, string.Empty),
                LastMessage = "已创建同会话上传操作",
                StartedAt = DateTime.Now,
                UpdatedAt = DateTime.Now
            };
            Upsert(receipt);
            return receipt;
        }

        /// <summary>
        /// Caller must hold SyncRoot. A missing file counts as an empty ledger. A JSON "null"
        /// document also yields an empty list.
        /// </summary>
        private List<OneCutUploadReceipt> LoadUnsafe()
        {
            try
            {
                if (!File.Exists(receiptPath)) return new List<OneCutUploadReceipt>();
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                return serializer.Deserialize<List<OneCutUploadReceipt>>(File.ReadAllText(receiptPath, Encoding.UTF8))
                    ?? new List<OneCutUploadReceipt>();
            }
            catch (Exception exception)
            {
                // Any read or parse failure is raised rather than treated as empty. A fresh ledger
                // would lose the record of earlier uploads.
                throw new InvalidDataException("一刀不剪上传恢复记录损坏，已停止自动上传以避免重复素材。", exception);
            }
        }

        /// <summary>
        /// Caller must hold SyncRoot. Writes to a ".tmp" sibling and then swaps it in, so an
        /// interrupted write leaves the previous ledger file in place.
        /// </summary>
        private void SaveUnsafe(List<OneCutUploadReceipt> receipts)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(receiptPath));
            var temp = receiptPath + ".tmp";
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            var json = serializer.Serialize(receipts ?? new List<OneCutUploadReceipt>());
            // UTF-8 without a byte order mark. LoadUnsafe reads the file back as UTF-8.
            File.WriteAllText(temp, json, new UTF8Encoding(false));
            // File.Replace swaps an existing file without keeping a backup copy. File.Move covers
            // the first save, when there is nothing to replace.
            if (File.Exists(receiptPath)) File.Replace(temp, receiptPath, null, true);
            else File.Move(temp, receiptPath);
        }
    }

    /// <summary>从批量视频输入中提取去重后的候选；只接受抖音视频链接或视频 ID。</summary>
    internal static class OneCutInputPolicy
    {
        /// <summary>
        /// Default cap for Parse. Callers may ask for a different cap, which is then clamped to the
        /// range 100 to HardMaximumCount.
        /// </summary>
        public const int MaximumCount = 500;
        public const int HardMaximumCount = 5000;
        /// <summary>
        /// Greedy up to whitespace, angle brackets or quotes. Trailing punctuation is stripped
        /// afterwards by TrimTrailingPunctuation.
        /// </summary>
        private static readonly Regex UrlPattern = new Regex(@"https?://[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// A bare video id is a whole line of 15 to 24 ASCII-style digits and nothing else.
        /// </summary>
        private static readonly Regex VideoIdPattern = new Regex(@"^\d{15,24}$", RegexOptions.Compiled);

        public static OneCutInputParseResult Parse(string input) { return Parse(input, MaximumCount); }
        public static OneCutInputParseResult Parse(string input, int maximumCount)
        {
            // Clamps the cap to the range 100 to 5000. For example, 50 becomes 100 and 9000
            // becomes 5000.
            maximumCount = Math.Max(100, Math.Min(HardMaximumCount, maximumCount));
            var result = new OneCutInputParseResult();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each line is handled on its own. LF, CR and CRLF line breaks are all accepted.
            foreach (var line in Regex.Split(input ?? string.Empty, @"\r\n|\n|\r"))
            {
                var trimmed = (line ?? string.Empty).Trim();
                if (trimmed.Length == 0) continue;
                var urlMatches = UrlPattern.Matches(trimmed);
                var consumed = false;
                foreach (Match match in urlMatches)
                {
                    var candidate = TrimTrailingPunctuation(match.Value);
                    Uri uri;
                    // Each URL that fails to parse, is not http(s), carries user info or is off
                    // douyin.com counts as one rejection.
                    if (!Uri.TryCreate(candidate, UriKind.Absolute, out uri) || !IsAllowedVideoUri(uri)) { result.RejectedCount++; continue; }
                    var normalized = NormalizeUri(uri);
                    // Candidates are deduplicated on the normalized URL, so the same link with a
                    // different fragment or host case is only kept once.
                    if (seen.Add(normalized))
                    {
                        // Past the cap, HadOverflow is set and the URL is skipped. Its key stays
                        // in seen, so a later repeat of it counts as a duplicate.
                        if (result.Candidates.Count >= maximumCount) { result.HadOverflow = true; continue; }
                        // OriginalInput is the whole trimmed line, so two links pasted on one line
                        // share the same OriginalInput.
                        result.Candidates.Add(new OneCutInputCandidate { OriginalInput = trimmed, NormalizedValue = normalized, IsVideoId = false });
                    }
                    consumed = true;
                }
                // A line that yielded any accepted or duplicate link is never also tried as a bare
                // video id.
                if (consumed) continue;
                var raw = TrimTrailingPunctuation(trimmed);
                if (VideoIdPattern.IsMatch(raw))
                {
                    // The "video-id:" prefix keeps id keys apart from URL keys in seen.
                    // NormalizedValue still holds the plain digits.
                    var normalized = "video-id:" + raw;
                    if (seen.Add(normalized))
                    {
                        if (result.Candidates.Count >= maximumCount) result.HadOverflow = true;
                        else result.Candidates.Add(new OneCutInputCandidate { OriginalInput = trimmed, NormalizedValue = raw, IsVideoId = true });
                    }
                    continue;
                }
                // A line whose URLs were all rejected was already counted per URL. Only lines with
                // no URL at all add a rejection here, for example plain words such as "hello".
                if (!UrlPattern.IsMatch(trimmed)) result.RejectedCount++;
            }
            return result;
        }

        /// <summary>
        /// Accepts only absolute http or https URLs without user info whose host is douyin.com or
        /// one of its subdomains.
        /// </summary>
        private static bool IsAllowedVideoUri(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.UserInfo)) return false;
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            // IdnHost gives the punycode form, and a trailing root dot is dropped, so
            // "douyin.com." still matches.
            var host = (uri.IdnHost ?? string.Empty).TrimEnd('.');
            return HostMatches(host, "douyin.com");
        }

        /// <summary>
        /// Matches on a dot boundary: "v.douyin.com" matches, while "notdouyin.com" does not.
        /// </summary>
        private static bool HostMatches(string host, string root)
        {
            return string.Equals(host, root, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + root, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeUri(Uri uri)
        {
            var builder = new UriBuilder(uri);
            builder.Fragment = string.Empty;
            builder.Host = builder.Host.ToLowerInvariant();
            if ((builder.Scheme == Uri.UriSchemeHttps && builder.Port == 443)
                || (builder.Scheme == Uri.UriSchemeHttp && builder.Port == 80))
                builder.Port = -1;
            return builder.Uri.AbsoluteUri.TrimEnd('/');
        }

        private static string TrimTrailingPunctuation(string value) { return (value ?? string.Empty).Trim().TrimEnd('.', ',', ';', ':', '!', '?', '。', '，', '；', '：', '！', '？', ')', '）', ']', '】'); }
    }

    /// <summary>新批次的插入位置限制在当前任务列表范围之内。</summary>
    internal static class OneCutTaskQueuePolicy
    {
        public static int NewBatchInsertionIndex(int batchOffset, int currentCount)
        {
            // Clamps the offset to the range 0 to currentCount. Offset 7 with 3 tasks gives 3,
            // offset -2 gives 0, and a negative count gives 0.
            return Math.Max(0, Math.Min(batchOffset, Math.Max(0, currentCount)));
        }
    }

    /// <summary>
    /// The transition table that TransitionTo enforces. A status set directly on a task is not
    /// checked against it.
    /// </summary>
    internal static class OneCutStatePolicy
    {
        /// <summary>UI 可提交 UploadFailed -> UploadPending 作为重试意图。</summary>
        public static bool CanTransition(OneCutTaskStatus from, OneCutTaskStatus to)
        {
            // Re-entering the current status is always allowed, so repeating a transition is
            // harmless.
            if (from == to) return true;
            switch (from)
            {
                case OneCutTaskStatus.Waiting: return to == OneCutTaskStatus.Resolving || to == OneCutTaskStatus.Cancelled;
                case OneCutTaskStatus.Resolving: return to == OneCutTaskStatus.Ready || to == OneCutTaskStatus.Failed || to == OneCutTaskStatus.Cancelled;
                case OneCutTaskStatus.Ready: return to == OneCutTaskStatus.Downloading || to == OneCutTaskStatus.Failed || to == OneCutTaskStatus.Cancelled;
                case OneCutTaskStatus.Downloading: return to == OneCutTaskStatus.Paused || to == OneCutTaskStatus.UploadPending || to == OneCutTaskStatus.Completed || to == OneCutTaskStatus.Failed || to == OneCutTaskStatus.Cancelled;
                case OneCutTaskStatus.Paused: return to == OneCutTaskStatus.Downloading || to == OneCutTaskStatus.Cancelled || to == OneCutTaskStatus.Failed;
                case OneCutTaskStatus.Failed:
                // Failed and Cancelled can only go back to Waiting. Retrying them restarts the
                // task from resolution.
                case OneCutTaskStatus.Cancelled: return to == OneCutTaskStatus.Waiting;
                case OneCutTaskStatus.Completed: return to == OneCutTaskStatus.UploadPending;
                case OneCutTaskStatus.UploadPending: return to == OneCutTaskStatus.Uploading || to == OneCutTaskStatus.UploadFailed || to == OneCutTaskStatus.Cancelled;
                // Uploading may fall back to UploadPending, which puts the task back in the upload
                // queue.
                case OneCutTaskStatus.Uploading: return to == OneCutTaskStatus.UploadCompleted || to == OneCutTaskStatus.UploadFailed || to == OneCutTaskStatus.UploadPending || to == OneCutTaskStatus.Cancelled;
                case OneCutTaskStatus.UploadFailed: return to == OneCutTaskStatus.UploadPending || to == OneCutTaskStatus.Cancelled;
                // UploadCompleted is terminal and allows no further transition except to itself.
                case OneCutTaskStatus.UploadCompleted: return false;
                default: return false;
            }
        }
    }

    /// <summary>Web 端视频列表的互斥桶。Completed/UploadPending 只能出现在下载完成、待上传队列。</summary>
    internal static class OneCutTaskBucketPolicy
    {
        public static bool IsPendingUpload(OneCutTaskStatus status) { return status == OneCutTaskStatus.Completed || status == OneCutTaskStatus.UploadPending; }
        public static bool IsUploadCompleted(OneCutTaskStatus status) { return status == OneCutTaskStatus.UploadCompleted; }
        /// <summary>
        /// Statuses whose rows may be cleared from the list: finished uploads plus every failed or
        /// cancelled state.
        /// </summary>
        public static bool IsClearable(OneCutTaskStatus status)
        {
            return IsUploadCompleted(status) || status == OneCutTaskStatus.Failed || status == OneCutTaskStatus.UploadFailed || status == OneCutTaskStatus.Cancelled;
        }
    }

    /// <summary>将后台账本摘要转换为 Web 面板需要的状态与操作文本。</summary>
    internal static class OneCutBackgroundUiPolicy
    {
        private const char TaskKeySeparator = ':';

        /// <summary>
        /// Drops null summaries and those with a blank BatchId, then sorts the rest newest first by
        /// CreatedAt.
        /// </summary>
        public static IList<OneCutBackgroundBatchSummary> VisibleSummaries(IEnumerable<OneCutBackgroundBatchSummary> summaries)
        {
            return (summaries ?? Enumerable.Empty<OneCutBackgroundBatchSummary>())
                .Where(value => value != null && !string.IsNullOrWhiteSpace(value.BatchId))
                .OrderByDescending(value => value.CreatedAt)
                .ToList();
        }

        /// <summary>
        /// Builds a key of the form "batch:task" with both parts trimmed, which TryParseTaskKey
        /// reads back.
        /// </summary>
        public static string BuildTaskKey(string batchId, string localTaskId)
        {
            return (batchId ?? string.Empty).Trim() + TaskKeySeparator + (localTaskId ?? string.Empty).Trim();
        }

        /// <summary>
        /// Splits at the first colon only when both sides are non-empty. For example, "b1:t:9"
        /// gives "b1" and "t:9". Otherwise the whole text is the local id and fallbackBatchId is
        /// used, so "t9" with fallback "b1" gives "b1" and "t9", and ":t9" keeps ":t9" as the local
        /// id. Returns false when either part ends up blank.
        /// </summary>
        public static bool TryParseTaskKey(string value, string fallbackBatchId, out string batchId, out string localTaskId)
        {
            batchId = string.Empty;
            localTaskId = string.Empty;
            var text = (value ?? string.Empty).Trim();
            var separator = text.IndexOf(TaskKeySeparator);
            if (separator > 0 && separator < text.Length - 1)
            {
                batchId = text.Substring(0, separator).Trim();
                localTaskId = text.Substring(separator + 1).Trim();
            }
            else
            {
                batchId = (fallbackBatchId ?? string.Empty).Trim();
                localTaskId = text;
            }
            return !string.IsNullOrWhiteSpace(batchId) && !string.IsNullOrWhiteSpace(localTaskId);
        }

        public static bool CanPause(OneCutBackgroundBatchSummary summary)
        {
            return summary != null && (summary.State == OneCutBackgroundBatchState.Waiting || summary.State == OneCutBackgroundBatchState.Running);
        }

        public static bool CanResume(OneCutBackgroundBatchSummary summary)
        {
            return summary != null && (summary.State == OneCutBackgroundBatchState.Paused || summary.State == OneCutBackgroundBatchState.AccountPaused);
        }

        /// <summary>
        /// Failed and paused tasks can always be acted on. Downloaded tasks and tasks waiting to
        /// retry can only be acted on while the account is paused.
        /// </summary>
        public static bool CanOperate(OneCutBackgroundMaterialTask task, bool accountPaused)
        {
            if (task == null) return false;
            if (task.Status == OneCutBackgroundTaskStatus.Failed || task.Status == OneCutBackgroundTaskStatus.Paused) return true;
            return accountPaused && (task.Status == OneCutBackgroundTaskStatus.Downloaded || task.Status == OneCutBackgroundTaskStatus.WaitingRetry);
        }

        public static string DisplayError(OneCutBackgroundMaterialTask task, bool accountPaused, string accountReason)
        {
            if (task == null) return string.Empty;
            // The checks run in priority order. An unconfirmed plan title comes first. An
            // unconfirmed write comes next, but only when a platform video id exists. Then the
            // normalized resolver message is used. Last comes the account pause reason.
            if (task.ErrorCode == "PLAN_TITLE_PENDING")
                return string.IsNullOrWhiteSpace(task.ErrorMessage) ? "历史标题提交结果未确认；本条未发送添加计划请求。" : task.ErrorMessage;
            if (task.ErrorCode == "WRITE_RESULT_UNCONFIRMED" && !string.IsNullOrWhiteSpace(task.PlatformVideoId))
                return string.IsNullOrWhiteSpace(task.ErrorMessage) ? "结果未确认：视频已上传，添加计划的响应尚未确认。" : task.ErrorMessage;
            var normalized = OneCutResolverUserMessagePolicy.Normalize(task.ErrorMessage);
            if (!string.IsNullOrWhiteSpace(normalized)) return normalized;
            // The account pause reason is shown only for rows that the Web panel lists as
            // UploadPending.
            return accountPaused && WebStatus(task) == "UploadPending" ? (accountReason ?? string.Empty) : string.Empty;
        }

        public static string OperationText(OneCutBackgroundMaterialTask task, bool accountPaused)
        {
            if (task == null) return "—";
            switch (task.Status)
            {
                case OneCutBackgroundTaskStatus.Succeeded:
                case OneCutBackgroundTaskStatus.Cancelled:
                    return "—";
                case OneCutBackgroundTaskStatus.Failed:
                    // When the snapshot's account fails OneCutOfficialApi.IsAccount, the action
                    // text is always "retry failed item". The verify-and-continue wording is used
                    // only for accounts that pass the check.
                    if (task.Snapshot != null && !OneCutOfficialApi.IsAccount(task.Snapshot.AccountId))
                        return "重试失败项";
                    return task.ReadOnlyRecoveryPending || task.UploadResultUncertain || task.ErrorCode == "PLAN_TITLE_PENDING" ? "核实并继续" : "重试失败项";
                case OneCutBackgroundTaskStatus.Paused:
                    return "继续";
                case OneCutBackgroundTaskStatus.Downloaded:
                case OneCutBackgroundTaskStatus.WaitingRetry:
                    return accountPaused ? "继续上传" : "后台执行中";
                default:
                    return "后台执行中";
            }
        }

        /// <summary>
        /// Returns the name of a OneCutTaskStatus bucket for the Web list. Null and unknown
        /// statuses show as "Downloading".
        /// </summary>
        public static string WebStatus(OneCutBackgroundMaterialTask task)
        {
            if (task == null) return "Downloading";
            switch (task.Status)
            {
                case OneCutBackgroundTaskStatus.Waiting:
                case OneCutBackgroundTaskStatus.Resolving:
                case OneCutBackgroundTaskStatus.Downloading:
                    return "Downloading";
                case OneCutBackgroundTaskStatus.Downloaded:
                    return "UploadPending";
                case OneCutBackgroundTaskStatus.WaitingRetry:
                case OneCutBackgroundTaskStatus.Paused:
                    // A paused or retrying task counts as still downloading only when its retry
                    // stage is Download and no DownloadedAt is recorded. Otherwise it shows as
                    // UploadPending.
                    return task.RetryStage != OneCutRetryStage.Download || task.DownloadedAt.HasValue ? "UploadPending" : "Downloading";
                case OneCutBackgroundTaskStatus.Uploading:
                case OneCutBackgroundTaskStatus.WaitingConfirmation:
                    return "Uploading";
                case OneCutBackgroundTaskStatus.Succeeded:
                    return "UploadCompleted";
                case OneCutBackgroundTaskStatus.Failed:
                    return "UploadFailed";
                case OneCutBackgroundTaskStatus.Cancelled:
                    return "Cancelled";
                default:
                    return "Downloading";
            }
        }
    }

    /// <summary>绑定到界面的任务观察对象。</summary>
    internal sealed class OneCutTaskItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The fields below back properties whose setters raise change events. The plain
        /// auto-properties further down raise no events.
        /// </summary>
        private string title;
        private string author;
        private string coverAddress;
        private string targetPath;
        private long totalBytes;
        private long downloadedBytes;
        private double bytesPerSecond;
        private int progressPercent;
        private OneCutTaskStatus status;
        private int retryCount;
        private string errorMessage;
        private string resolveStage;

        public string Id { get; set; }
        public string OriginalInput { get; set; }
        public string NormalizedInput { get; set; }
        public bool IsVideoId { get; set; }
        public string SourceAddress { get; set; }
        public string OutputDirectory { get; set; }
        public int FileNameSequence { get; set; }
        public bool UseFlatNumberedDownloadName { get; set; }
        public string UploadShop { get; set; }
        public string UploadPlan { get; set; }
        public string UploadAdvertiserId { get; set; }
        public string UploadPlanId { get; set; }
        public string UploadSessionSlot { get; set; }
        public string UploadedVideoId { get; set; }
        public string UploadedMaterialId { get; set; }
        public string[] UploadProductIds { get; set; }
        public string UploadOperationId { get; set; }
        public string UploadStage { get; set; }
        public DateTime? UploadStartedAt { get; set; }
        public DateTime? UploadVerifiedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public int DownloadedSegments { get; set; }
        public int TotalSegments { get; set; }
        public string SpeedText { get; set; }

        /// <summary>
        /// Title and Author feed VideoInfoDisplay, so their setters also re-announce all the
        /// computed display properties.
        /// </summary>
        public string Title { get { return title ?? string.Empty; } set { SetValue(ref title, value, "Title"); NotifyDisplays(); } }
        public string Author { get { return author ?? string.Empty; } set { SetValue(ref author, value, "Author"); NotifyDisplays(); } }
        /// <summary>
        /// CoverAddress and TargetPath appear in no display string, so their setters notify only
        /// themselves.
        /// </summary>
        public string CoverAddress { get { return coverAddress ?? string.Empty; } set { SetValue(ref coverAddress, value, "CoverAddress"); } }
        public string TargetPath { get { return targetPath ?? string.Empty; } set { SetValue(ref targetPath, value, "TargetPath"); } }
        public long TotalBytes { get { return totalBytes; } set { if (totalBytes == value) return; totalBytes = value; Notify("TotalBytes"); NotifyDisplays(); } }
        public long DownloadedBytes { get { return downloadedBytes; } set { if (downloadedBytes == value) return; downloadedBytes = value; Notify("DownloadedBytes"); NotifyDisplays(); } }
        /// <summary>
        /// Changes smaller than 0.5 bytes per second are ignored, which avoids a flood of display
        /// events from jittery speed samples.
        /// </summary>
        public double BytesPerSecond { get { return bytesPerSecond; } set { if (Math.Abs(bytesPerSecond - value) < 0.5) return; bytesPerSecond = value; Notify("BytesPerSecond"); NotifyDisplays(); } }
        /// <summary>
        /// The value is clamped before comparing. For example, 130 is stored as 100 and -5 as 0.
        /// </summary>
        public int ProgressPercent { get { return progressPercent; } set { value = Math.Max(0, Math.Min(100, value)); if (progressPercent == value) return; progressPercent = value; Notify("ProgressPercent"); NotifyDisplays(); } }
        public OneCutTaskStatus Status { get { return status; } set { if (status == value) return; status = value; Notify("Status"); NotifyDisplays(); } }
        /// <summary>
        /// RetryCount appears in no display string, so its setter notifies only itself.
        /// </summary>
        public int RetryCount { get { return retryCount; } set { if (retryCount == value) return; retryCount = value; Notify("RetryCount"); } }
        public string ErrorMessage { get { return errorMessage ?? string.Empty; } set { SetValue(ref errorMessage, value, "ErrorMessage"); NotifyDisplays(); } }
        public string ResolveStage { get { return resolveStage ?? string.Empty; } set { SetValue(ref resolveStage, value, "ResolveStage"); NotifyDisplays(); } }

        public string VideoInfoDisplay
        {
            get
            {
                // The second argument is true while the task is still Waiting or Resolving.
                var display = OneCutQianchuanTitlePolicy.DisplayTitle(Title, Status == OneCutTaskStatus.Waiting || Status == OneCutTaskStatus.Resolving);
                return string.IsNullOrWhiteSpace(Author) ? display : display + "  ·  @" + Author;
            }
        }

        public string StageDisplay
        {
            get
            {
                switch (Status)
                {
                    case OneCutTaskStatus.Waiting: return "等待中";
                    case OneCutTaskStatus.Resolving: return OneCutResolutionProgress.Display(ResolveStage);
                    case OneCutTaskStatus.Ready: return "已获取原视频";
                    case OneCutTaskStatus.Downloading: return "下载文件";
                    case OneCutTaskStatus.Paused: return "已暂停";
                    case OneCutTaskStatus.Completed: return "下载完成 · 待上传";
                    case OneCutTaskStatus.UploadPending: return "下载完成 · 待上传";
                    case OneCutTaskStatus.Uploading: return "上传中";
                    case OneCutTaskStatus.UploadCompleted: return "全部完成";
                    // UploadFailed reads as "adding to plan failed" once UploadStage is
                    // "video_registered". Otherwise it reads as "upload failed".
                    case OneCutTaskStatus.UploadFailed: return string.Equals(UploadStage, "video_registered", StringComparison.OrdinalIgnoreCase) ? "加入计划失败" : "上传失败";
                    case OneCutTaskStatus.Failed: return "失败";
                    case OneCutTaskStatus.Cancelled: return "已取消";
                    default: return "等待中";
                }
            }
        }

        public string SizeDisplay
        {
            get
            {
                // Falls back to the downloaded byte count when the total size is unknown, and
                // shows a dash when neither is known.
                if (TotalBytes > 0) return OneCutFormat.Bytes(TotalBytes);
                return DownloadedBytes > 0 ? OneCutFormat.Bytes(DownloadedBytes) : "—";
            }
        }

        /// <summary>
        /// Written as !(x &gt; 0), so zero, negative and NaN speeds all show a dash.
        /// </summary>
        public string SpeedDisplay { get { return !(BytesPerSecond > 0) ? "—" : OneCutFormat.Bytes((long)BytesPerSecond) + "/s"; } }
        public string ProgressDisplay
        {
            get
            {
                // Completed and UploadCompleted always show 100%, whatever ProgressPercent holds.
                if (Status == OneCutTaskStatus.Completed || Status == OneCutTaskStatus.UploadCompleted) return "100%";
                // With an unknown total but some bytes received, a percentage would be
                // meaningless, so the text "in progress" is shown instead.
                if (TotalBytes <= 0 && DownloadedBytes > 0) return "进行中";
                return ProgressPercent.ToString(CultureInfo.InvariantCulture) + "%";
            }
        }

        /// <summary>
        /// UploadShop and UploadPlan are plain properties. This display is re-announced only when a
        /// notifying setter such as Status or Title runs.
        /// </summary>
        public string UploadTargetDisplay
        {
            get
            {
                var shop = string.IsNullOrWhiteSpace(UploadShop) ? "—" : UploadShop;
                var plan = string.IsNullOrWhiteSpace(UploadPlan) ? "未选择计划" : UploadPlan;
                return shop + Environment.NewLine + plan;
            }
        }

        public string OperationText
        {
            get
            {
                switch (Status)
                {
                    case OneCutTaskStatus.Downloading: return "暂停";
                    case OneCutTaskStatus.Paused: return "继续";
                    case OneCutTaskStatus.Completed: return "立即上传";
                    case OneCutTaskStatus.UploadPending: return "立即上传";
                    case OneCutTaskStatus.Uploading: return "暂停";
                    case OneCutTaskStatus.UploadFailed: return "重试";
                    case OneCutTaskStatus.UploadCompleted: return "打开目录";
                    case OneCutTaskStatus.Failed:
                    case OneCutTaskStatus.Cancelled: return "重试";
                    // Waiting, Resolving and Ready fall through to "cancel".
                    default: return "取消";
                }
            }
        }

        /// <summary>
        /// The Status setter itself does no checking. Use TransitionTo when the move must follow
        /// OneCutStatePolicy. An illegal move throws and leaves Status unchanged.
        /// </summary>
        public void TransitionTo(OneCutTaskStatus next)
        {
            if (!OneCutStatePolicy.CanTransition(Status, next)) throw new InvalidOperationException("非法的一刀不剪任务状态转换：" + Status + " -> " + next);
            Status = next;
        }

        /// <summary>
        /// Stores null as an empty string and compares ordinally, so null and "" are treated as
        /// equal and raise no event.
        /// </summary>
        private void SetValue(ref string field, string value, string propertyName)
        {
            value = value ?? string.Empty;
            if (string.Equals(field, value, StringComparison.Ordinal)) return;
            field = value;
            Notify(propertyName);
        }

        /// <summary>
        /// Every computed display property depends on one or more notifying fields. It is simpler
        /// to re-announce all seven than to track which ones changed.
        /// </summary>
        private void NotifyDisplays()
        {
            Notify("VideoInfoDisplay");
            Notify("StageDisplay");
            Notify("SizeDisplay");
            Notify("SpeedDisplay");
            Notify("ProgressDisplay");
            Notify("UploadTargetDisplay");
            Notify("OperationText");
        }

        private void Notify(string name)
        {
            // Copying the delegate to a local first stops a handler that unsubscribes mid-call
            // from causing a null invoke.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
