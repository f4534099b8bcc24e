/*
 * Declares background task statuses, batch states, and the stage a retry targets: download, upload
 * or confirmation.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    /// <summary>
    /// Waiting is member zero, so a status that was never set reads as Waiting. The same holds for
    /// the batch state below.
    /// </summary>
    internal enum OneCutBackgroundTaskStatus
    {
        Waiting,
        Resolving,
        Downloading,
        Downloaded,
        Uploading,
        WaitingConfirmation,
        Succeeded,
        WaitingRetry,
        Failed,
        Paused,
        Cancelled
    }

    internal enum OneCutBackgroundBatchState
    {
        Waiting,
        Running,
        Paused,
        AccountPaused,
        Completed,
        Failed,
        Cancelled
    }

    internal enum OneCutRetryStage
    {
        Download,
        Upload,
        Confirmation
    }
}
