/*
 * Declares the delegate for a graphic upload. It takes a request, an IProgress for
 * GraphicUploadProgress and a cancellation token, and returns a result task.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal delegate Task<GraphicQianchuanUploadResult> GraphicQianchuanUploadHandler(
        GraphicQianchuanUploadRequest request,
        IProgress<GraphicUploadProgress> progress,
        CancellationToken cancellationToken);
}
