// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core): renders nothing and reaches no network.
// The enums carry the SDK's names and values, only those the programs name.
using System;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus
    {
        Timeout = 7, Disconnected = 11, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        AllSite = 128, DiskCache = 256, GeneralAutofill = 1024, PasswordAutosave = 2048, AllProfile = 16384
    }

    public enum CoreWebView2WebResourceContext { All = 0, Document = 1, Image = 3, XmlHttpRequest = 7, Fetch = 8 }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0, RenderProcessExited = 1, RenderProcessUnresponsive = 2 }

    public enum CoreWebView2CookieSameSiteKind { None = 0, Lax = 1, Strict = 2 }

    public enum CoreWebView2PermissionState { Deny = 2 }

    public enum CoreWebView2HostResourceAccessKind { Allow = 1, DenyCors = 2 }

    public enum CoreWebView2CapturePreviewImageFormat { Png = 0 }

    public enum CoreWebView2DownloadState { InProgress = 0 }

    public enum CoreWebView2BrowserProcessExitKind { Normal = 0, Failed = 1 }

    public enum CoreWebView2ProcessKind { Browser = 0 }
}
