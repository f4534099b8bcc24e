/*
 * Supports a software update flow: it turns page names and blocking reasons into user-facing
 * Chinese text, maps update errors to messages, and runs update checks. SoftwareUpdateSession
 * wraps a discovery delegate, lets overlapping callers share one in-flight check, and publishes
 * each SoftwareUpdateSnapshot through its Changed event. Each result is built from a
 * SoftwareUpdateDiscovery, whose constructor rejects inconsistent stage and release pairs. A
 * thrown error becomes a Failed snapshot whose text comes from SoftwareUpdateFailure.ForCheck.
 * SoftwareUpdateOperations collects delegates for the later update steps, and
 * SoftwareUpdateFlowState keeps download progress numbers within range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ElleLix;
namespace QianchuanAuto
{
    /// <summary>
    /// Keeps user-facing text limited to a fixed set of page names and to two fixed message
    /// templates.
    /// </summary>
    internal static class SoftwareUpdateSafety
    {
        /// <summary>
        /// Ordinal comparison means a name matches only if its characters are exactly the same,
        /// with no culture-aware or case-insensitive matching.
        /// </summary>
        static readonly HashSet<string> names = new HashSet<string>(new[]
        {
            "首页","一刀不剪","自动创建计划","素材管理","素材上传","自动混剪","智能混剪",
            "视频裂变","视频水印","选品中心","图文下载","视频下载","AI 视频","AI 图文",
            "AI 商品卡","千川账户","账户中心","登录","ROI计算器"
        }, StringComparer.Ordinal);
        /// <summary>
        /// Only known page names are echoed; anything else, including null, becomes a generic
        /// label.
        /// </summary>
        internal static string FeatureName(string name)
        {
            return name != null && names.Contains(name) ? name : "功能页面";
        }
        /// <summary>
        /// Reasons mentioning unsaved work or drafts go in a "save or close" line, the rest in a
        /// "wait for tasks" line; duplicates removed, a line break only when both exist. A null
        /// array throws.
        /// </summary>
        internal static string WaitMessage(string[] reasons)
        {
            // Example: reasons {"草稿未保存", "下载中", "下载中"} gives logged ["草稿未保存"] and tasks ["下载中"],
            // so the result is the wait line for 下载中, a line break, then the save-or-close line
            // for 草稿未保存. An empty array gives an empty string, and a null element throws inside
            // Contains.
            var logged = reasons.Where(r => r.Contains("没保存") ||
                r.Contains("草稿")).Distinct().ToArray();
            // Except removes every reason equal to a logged one and keeps the rest in the order
            // they first appear.
            var tasks = reasons.Except(logged).Distinct().ToArray();
            return (tasks.Length == 0 ? "" :
                "等待以下任务完成后自动安装：" + string.Join("、", tasks)) +
                (tasks.Length > 0 && logged.Length > 0 ? "\r\n" : "") +
                (logged.Length == 0 ? "" :
                "请先保存或关闭以下页面：" + string.Join("、", logged));
        }
    }
    /// <summary>
    /// Joins two holds into one IDisposable so a caller can release both with a single Dispose.
    /// </summary>
    internal sealed class SoftwareUpdateCompositeHold : IDisposable
    {
        /// <summary>
        /// Both fields are set to null the first time Dispose runs.
        /// </summary>
        IDisposable first, second;
        /// <summary>
        /// Dispose releases primary before component; component is still disposed if primary
        /// throws.
        /// </summary>
        internal SoftwareUpdateCompositeHold(IDisposable primary, IDisposable component)
        {
            first = primary; second = component;
        }
        public void Dispose()
        {
            // Exchanging to null makes repeat or concurrent Dispose calls release each part at
            // most once.
            var held = Interlocked.Exchange(ref first, null);
            // A null component is allowed, because a using statement skips disposal of a null
            // resource.
            using (Interlocked.Exchange(ref second, null)) if (held != null) held.Dispose();
        }
    }
    /// <summary>
    /// An immutable, validated result of one discovery run, which the session copies into a
    /// snapshot.
    /// </summary>
    internal sealed class SoftwareUpdateDiscovery
    {
        internal readonly SoftwareUpdateStage Stage;
        internal readonly DorberelSoftwareRelease Release;
        internal readonly string Message;

        /// <summary>
        /// Enforces that only Available carries a release and that the stage is one of the four
        /// terminal check results.
        /// </summary>
        internal SoftwareUpdateDiscovery(
            SoftwareUpdateStage stage,
            DorberelSoftwareRelease release,
            string message)
        {
            if (stage == SoftwareUpdateStage.Available && release == null)
                throw new ArgumentException("An available update requires release metadata.");
            if (stage != SoftwareUpdateStage.Available && release != null)
                throw new ArgumentException("Unexpected release metadata for this discovery state.");
            // Idle and Checking are rejected here because they describe a session in progress, not
            // the outcome of a check.
            if (stage != SoftwareUpdateStage.Available &&
                stage != SoftwareUpdateStage.Current &&
                stage != SoftwareUpdateStage.Disabled &&
                stage != SoftwareUpdateStage.Failed)
                throw new ArgumentException("Discovery did not return a terminal check state.");

            Stage = stage;
            Release = release;
            // A null message becomes empty, so snapshots built from a discovery never carry a null
            // message.
            Message = message ?? string.Empty;
        }
    }

    /// <summary>
    /// Unlike the discovery, this class does no validation. The session also builds it directly for
    /// its Idle, Checking and Failed states.
    /// </summary>
    internal sealed class SoftwareUpdateSnapshot
    {
        internal readonly SoftwareUpdateStage Stage;
        internal readonly DorberelSoftwareRelease Release;
        internal readonly string Message;
        internal SoftwareUpdateSnapshot(
            SoftwareUpdateStage stage,
            DorberelSoftwareRelease release,
            string message)
        {
            Stage = stage; Release = release; Message = message;
        }
    }
    /// <summary>
    /// Turns exceptions into user messages: ForOperation covers the update steps after a check, and
    /// ForCheck covers the check itself.
    /// </summary>
    internal static class SoftwareUpdateFailure
    {
        internal static string ForOperation(Exception error)
        {
            // The classification codes are tried first. A code that is not listed here falls
            // through to the inner-exception scan below.
            switch (ElleLix.UpdateSafety.Classify(error))
            {
                case "LOCAL_SOURCE_INVALID":
                    return "更新暂时连不上。请退出软件，再从桌面的“创爆-最新修复版”重新打开；仍不行请联系客服。";
                case "SPACE_INSUFFICIENT":
                    return "磁盘空间不足，更新已停止。请释放空间后重试，或下载完整安装包。";
                case "ACCESS_DENIED":
                case "ELEVATION_REQUIRED":
                    return "没有写入软件目录的权限。请检查目录权限，或下载同品牌完整安装包进行修复。";
                case "ELEVATION_CANCELLED":
                    return "Windows 管理员授权已取消。当前版本保持不变，可重新尝试更新。";
                case "NETWORK":
                    return "下载连接失败。请检查网络后重试，已校验的下载内容会尽量复用。";
                case "RETRY_LIMIT":
                    return "此版本的更新重试次数已用完。请下载同品牌、本版本完整安装包。";
                case "LAUNCH_FAILED":
                    return "更新器启动失败，当前软件没有退出。请重试，或下载完整安装包。";
                case "RELEASE_CHANGED":
                    return "更新信息已变化或暂时无法确认。当前版本保持不变，请重新检查更新。";
                case "FILE_IN_USE":
                    return "程序文件正在使用，暂时无法更新。请完成任务并正常关闭相关窗口后重试。";
            }
            // Walking the InnerException chain finds an InvalidDataException even when it is
            // wrapped in another exception.
            for (var current = error; current != null; current = current.InnerException)
            {
                if (current is InvalidDataException)
                    return "更新文件校验失败，已停止安装。请重新下载，或使用同品牌完整安装包。";
            }
            return "更新未完成，当前版本保持不变。请重试，或下载同品牌完整安装包。";
        }
        internal static string ForCheck(Exception error)
        {
            // Only this one code reuses the operation text, with a check prefix; any other
            // classification is ignored here.
            if (ElleLix.UpdateSafety.Classify(error) ==
                "LOCAL_SOURCE_INVALID")
                return "无法检查更新：" + ForOperation(error);
            // The first match from the outermost exception inward wins. For example, an
            // HttpRequestException wrapping a FormatException gives the network message.
            for (var current = error; current != null; current = current.InnerException)
            {
                if (current is WebException || current is HttpRequestException ||
                    current is TimeoutException)
                    return "无法检查更新：网络连接失败，请检查网络后重试。";
                if (current is InvalidDataException || current is FormatException)
                    return "无法检查更新：更新信息校验失败，请稍后重试。";
                if (current is UnauthorizedAccessException)
                    return "无法检查更新：没有写入权限，请检查软件目录权限后重试。";
            }
            return "无法检查更新：更新服务暂时不可用，请稍后重试。";
        }
    }

    /// <summary>
    /// Owns the current update snapshot and the single running check. It is guarded by sync, and
    /// Dispose cancels and detaches everything.
    /// </summary>
    internal sealed class SoftwareUpdateSession : IDisposable
    {
        readonly object sync = new object();
        readonly Func<CancellationToken,
            Task<SoftwareUpdateDiscovery>> discover;
        /// <summary>
        /// Cancelled only by Dispose. Its token goes to every discovery call, and a cancellation is
        /// treated as a shutdown only when it comes from this token.
        /// </summary>
        readonly CancellationTokenSource shutdown =
            new CancellationTokenSource();
        SoftwareUpdateSnapshot snapshot =
            new SoftwareUpdateSnapshot(SoftwareUpdateStage.Idle,
                null, string.Empty);
        /// <summary>
        /// Non-null while a check is running. Its task is handed to every caller until the check
        /// finishes.
        /// </summary>
        TaskCompletionSource<SoftwareUpdateSnapshot> checking;
        bool disposed;

        internal event Action<SoftwareUpdateSnapshot> Changed;

        internal SoftwareUpdateSession(
            Func<CancellationToken, Task<SoftwareUpdateDiscovery>> check)
        {
            if (check == null) throw new ArgumentNullException("check");
            discover = check;
        }

        internal SoftwareUpdateSnapshot Snapshot
        {
            get { lock (sync) return snapshot; }
        }

        /// <summary>
        /// Concurrent calls share the single in-flight check; a new check starts only after the
        /// previous one completed or was cancelled.
        /// </summary>
        internal Task<SoftwareUpdateSnapshot> CheckAsync()
        {
            TaskCompletionSource<SoftwareUpdateSnapshot> completion;
            SoftwareUpdateSnapshot checkingSnapshot;
            lock (sync)
            {
                if (disposed)
                    throw new ObjectDisposedException("SoftwareUpdateSession");
                // A joining caller gets the same task, and no second Checking notification is
                // sent.
                if (checking != null) return checking.Task;
                checking = completion =
                    new TaskCompletionSource<SoftwareUpdateSnapshot>();
                snapshot = checkingSnapshot = new SoftwareUpdateSnapshot(
                    SoftwareUpdateStage.Checking, null, "正在检查更新…");
            }
            // Notified outside the lock so subscribers cannot deadlock against the session.
            Notify(checkingSnapshot);
            // RunCheckAsync runs synchronously until its first incomplete await, so a discovery
            // that completes synchronously has already notified its result before this line
            // returns.
            RunCheckAsync(completion);
            return completion.Task;
        }

        /// <summary>
        /// async void: every exception is caught here and turned into the task's outcome.
        /// </summary>
        async void RunCheckAsync(
            TaskCompletionSource<SoftwareUpdateSnapshot> completion)
        {
            SoftwareUpdateSnapshot result;
            try
            {
                // Covers a Dispose that lands between the lock release in CheckAsync and this
                // point.
                shutdown.Token.ThrowIfCancellationRequested();
                // Resumes on the captured context, so with a UI caller the Changed handlers run on
                // the UI thread.
                var value = await discover(shutdown.Token)
                    .ConfigureAwait(true);
                // A null result counts as invalid data, so ForCheck gives the validation-failed
                // message.
                if (value == null)
                    throw new InvalidDataException(
                        "Missing discovery result.");
                result = new SoftwareUpdateSnapshot(
                    value.Stage, value.Release, value.Message);
            }
            catch (OperationCanceledException) when (shutdown.IsCancellationRequested)
            {
                // Reached only when shutdown was requested. An OperationCanceledException from any
                // other source falls to the general handler and becomes a Failed snapshot. The
                // ReferenceEquals check keeps a newer check's completion from being cleared.
                lock (sync)
                {
                    if (ReferenceEquals(checking, completion))
                        checking = null;
                }
                completion.TrySetCanceled();
                return;
            }
            catch (Exception error)
            {
                // Release stays null because the discovery rule allows a release only for
                // Available.
                result = new SoftwareUpdateSnapshot(
                    SoftwareUpdateStage.Failed, null,
                    SoftwareUpdateFailure.ForCheck(error));
            }

            lock (sync)
            {
                // After Dispose the result is dropped and the caller sees a cancelled task, not a
                // stale snapshot.
                if (disposed)
                {
                    if (ReferenceEquals(checking, completion))
                        checking = null;
                    completion.TrySetCanceled();
                    return;
                }
                // Stored under the lock, so the Snapshot property never sees a half-updated state.
                snapshot = result;
            }
            Notify(result);

            lock (sync)
            {
                // Cleared only after subscribers ran, so a CheckAsync from inside a handler joins
                // this check.
                if (ReferenceEquals(checking, completion)) checking = null;
            }
            completion.TrySetResult(result);
        }

        /// <summary>
        /// Each subscriber is isolated: a throwing handler neither stops later handlers nor fails
        /// the check.
        /// </summary>
        void Notify(SoftwareUpdateSnapshot value)
        {
            var changed = Changed;
            if (changed == null) return;
            // Each handler is invoked separately, so one failure cannot skip the remaining
            // handlers of a multicast delegate.
            foreach (Action<SoftwareUpdateSnapshot> subscriber in
                changed.GetInvocationList())
            {
                // Every exception type is swallowed, so the specific catches behave the same as
                // the general one.
                try { subscriber(value); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            TaskCompletionSource<SoftwareUpdateSnapshot> pending;
            lock (sync)
            {
                // A repeated Dispose returns here without cancelling again.
                if (disposed) return;
                disposed = true;
                pending = checking;
                // Unsubscribes everyone so a check finishing late notifies nobody.
                Changed = null;
            }
            // Cancelling outside the lock matters because token callbacks registered by the
            // discovery delegate may run synchronously on this thread.
            shutdown.Cancel();
            // Awaiters are released at once, without waiting for the discovery delegate to notice
            // the token.
            if (pending != null) pending.TrySetCanceled();
        }
    }
    /// <summary>
    /// A plain mutable holder. Explanation starts empty rather than null.
    /// </summary>
    internal sealed class SoftwareUpdateEstimate
    {
        internal long Bytes, ManifestBytes;
        internal bool Delta;
        internal string Explanation = "";
    }
    internal sealed class SoftwareUpdateFlowState
    {
        internal readonly SoftwareUpdatePhase Phase;
        internal readonly string Message;
        internal readonly long DownloadedBytes;
        internal readonly long TotalBytes;
        internal readonly int Percentage;
        /// <summary>
        /// Negative values clamp to 0 and downloaded caps at total; percent rounds down, e.g. 999
        /// of 1000 bytes is 99, and 0 when total is 0.
        /// </summary>
        internal SoftwareUpdateFlowState(SoftwareUpdatePhase phase, string message,
            long downloaded, long total)
        {
            Phase = phase;
            Message = message;
            TotalBytes = Math.Max(0, total);
            DownloadedBytes = Math.Max(0, Math.Min(downloaded, TotalBytes));
            // Because downloaded is already capped at total, the result cannot exceed 100. For
            // example, 1500 of 1000 becomes 1000 of 1000, which gives 100. A negative total
            // becomes 0, which makes both the downloaded count and the percentage 0.
            Percentage = TotalBytes == 0 ? 0 : (int)Math.Min(100,
                Math.Floor((double)DownloadedBytes / TotalBytes * 100.0));
        }
    }
    /// <summary>
    /// A bundle of replaceable delegates for the update steps. Only UtcNow has a default, the
    /// system clock; the others stay null until they are assigned.
    /// </summary>
    internal sealed class SoftwareUpdateOperations
    {
        internal const string PreviewCompleteMessage =
            "演示完成，这是演示，不会真的更新";
        internal Func<DorberelSoftwareRelease, CancellationToken,
            Task<SoftwareUpdateEstimate>> Estimate;
        internal Func<DorberelSoftwareRelease,
            IProgress<DorberelUpdateProgress>, CancellationToken,
            Task<DorberelPreparedUpdate>> Prepare;
        internal Func<DorberelSoftwareRelease,
            IProgress<DorberelUpdateProgress>, CancellationToken,
            Task> PreviewDownload;
        internal Func<bool> PreviewCompleted;
        internal Func<Task<SoftwareUpdateDiscovery>> Discover;
        internal Func<Task<string[]>> BlockingReasons;
        internal Func<IDisposable> AcquireHold, FreezeCommands;
        internal Func<DateTime> UtcNow = () => DateTime.UtcNow;
        internal Func<bool> Writable;
        internal Func<string, bool> RetryLimitReached;
        internal Func<DorberelPreparedUpdate, DorberelSoftwareRelease, string> Launch;
        internal Action Close;
        internal bool RequireRestartConfirmation;
    }
}
