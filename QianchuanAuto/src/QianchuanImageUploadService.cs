/*
 * Declares the media kinds an upload can carry, plus a delegate that uploads an image. The
 * delegate reports progress through a callback and takes a cancellation token.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal enum QianchuanUploadMediaKind
    {
        Video,
        Image
    }

    internal delegate Task<QianchuanImageUploadResult> QianchuanImageUploadHandler(
        QianchuanImageUploadRequest request,
        Action<QianchuanUploadProgress> progress,
        CancellationToken cancellationToken);
}
