/*
 * Declares the contracts around one-cut video tasks. Resolvers turn an input candidate into a
 * resolved video, and downloaders write that video to a directory or to an exact path. Gateways
 * check sessions and readiness, and find, upload, prepare, confirm and bind platform material. A
 * media transport opens ranged reads, and a checkpoint event passes on upload results.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal enum OneCutTaskStatus
    {
        Waiting,
        Resolving,
        Ready,
        Downloading,
        Paused,
        Completed,
        UploadPending,
        Uploading,
        UploadCompleted,
        UploadFailed,
        Failed,
        Cancelled
    }

    internal interface IOneCutVideoResolver
    {
        bool IsAvailable { get; }
        string AvailabilityMessage { get; }
        Task<OneCutResolvedVideo> ResolveAsync(OneCutInputCandidate input, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Adds an overload that also reports progress as text. It takes the same input and token as
    /// the base method.
    /// </summary>
    internal interface IOneCutStagedVideoResolver : IOneCutVideoResolver
    {
        Task<OneCutResolvedVideo> ResolveAsync(OneCutInputCandidate input, CancellationToken cancellationToken, IProgress<string> progress);
    }

    /// <summary>
    /// AcquireSessionLeaseAsync returns an IDisposable lease, which the caller disposes. Each step
    /// returns a OneCutPlatformUploadResult. ConfirmAndBindAsync and preparation take an earlier
    /// result as input.
    /// </summary>
    internal interface IOneCutPlatformMaterialGateway : IDisposable
    {
        Task<IDisposable> AcquireSessionLeaseAsync(OneCutBackgroundMaterialTask task, CancellationToken cancellationToken);
        Task<OneCutPlatformUploadResult> FindExistingAsync(OneCutBackgroundMaterialTask task, CancellationToken cancellationToken);
        Task<OneCutPlatformUploadResult> UploadAsync(OneCutBackgroundMaterialTask task, IProgress<int> progress, CancellationToken cancellationToken);
        Task<OneCutPlatformUploadResult> ConfirmAndBindAsync(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult upload, CancellationToken cancellationToken);
    }

    internal interface IOneCutUploadReadinessGateway
    {
        Task<string> CheckUploadReadinessAsync(OneCutBackgroundMaterialTask task, CancellationToken cancellationToken);
    }

    internal interface IOneCutQuickSessionGateway
    {
        Task<string> CheckExistingSessionAsync(OneCutBackgroundMaterialTask task, CancellationToken token);
    }

    internal interface IOneCutMaterialPreparationGateway
    {
        bool SupportsMaterialPreparation { get; }
        /// <summary>
        /// SupportsMaterialPreparation tells callers whether PrepareMaterialAsync applies.
        /// </summary>
        Task<OneCutPlatformUploadResult> PrepareMaterialAsync(OneCutBackgroundMaterialTask task, OneCutPlatformUploadResult upload, CancellationToken token);
    }

    internal interface IOneCutPlanTitleSourceConsumer
    {
        void SetPlanTitleSourceProvider(Func<OneCutBackgroundMaterialTask, string> provider);
    }

    internal interface IOneCutDownloadService
    {
        Task<string> DownloadAsync(OneCutResolvedVideo video, string outputDirectory, IProgress<OneCutDownloadProgress> progress, OneCutPauseGate pauseGate, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Unlike IOneCutDownloadService, which takes an output directory and a pause gate, this
    /// downloader writes to an exact target path and takes no pause gate.
    /// </summary>
    internal interface IOneCutBackgroundDownloader
    {
        Task<string> DownloadAsync(OneCutResolvedVideo video, string exactTargetPath, IProgress<OneCutDownloadProgress> progress, CancellationToken cancellationToken);
    }

    internal interface IOneCutAccountChannelGate
    {
        bool AllowsAccount(string accountId);
    }

    /// <summary>
    /// Delegate form of an upload step that takes a request and a token and returns a result task.
    /// </summary>
    internal delegate Task<OneCutQianchuanUploadResult> OneCutQianchuanUploadHandler(OneCutQianchuanUploadRequest request, CancellationToken cancellationToken);

    internal interface IOneCutMediaTransport
    {
        /// <summary>
        /// The read starts at a byte offset. The ETag from an earlier response is passed along so
        /// that a resumed read can be checked against it.
        /// </summary>
        Task<IOneCutMediaResponse> OpenAsync(Uri mediaUri, long offset, string expectedETag, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Describes one opened response: its stream, total length, whether it is partial, the final
    /// URI, and the ETag and Last-Modified values. Dispose it when done.
    /// </summary>
    internal interface IOneCutMediaResponse : IDisposable
    {
        Stream Stream { get; }
        long TotalLength { get; }
        bool IsPartial { get; }
        Uri ResponseUri { get; }
        string ETag { get; }
        string LastModified { get; }
    }

    internal interface IOneCutPlatformMaterialCheckpointSource
    {
        /// <summary>
        /// Raised with a task and the platform upload result reached for it.
        /// </summary>
        event Action<OneCutBackgroundMaterialTask, OneCutPlatformUploadResult> PlatformCheckpoint;
    }
}
