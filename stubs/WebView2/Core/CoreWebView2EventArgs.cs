// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core): renders nothing and reaches no network.
// Event arguments of the browser. Without network, pages or processes only the navigation ones
// are ever raised; the others exist for the handlers the programs attach.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Deferral
    {
        internal CoreWebView2Deferral() { }
        /// <summary>
        /// This stub's Complete does nothing. In WebView2, Complete ends the deferral so that the
        /// event's changes take effect.
        /// </summary>
        public void Complete() { }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs() { }
        /// <summary>
        /// Always true in this stub, unlike WebView2, where it reports whether initialization
        /// actually succeeded.
        /// </summary>
        public bool IsSuccess { get { return true; } }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
        {
            Uri = uri;
            NavigationId = navigationId;
        }

        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, CoreWebView2WebErrorStatus status)
        {
            NavigationId = navigationId;
            WebErrorStatus = status;
        }

        /// <summary>
        /// Always false in this stub, unlike WebView2, where it is true for a successful
        /// navigation.
        /// </summary>
        public bool IsSuccess { get { return false; } }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
        public ulong NavigationId { get; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs(bool isNewDocument) { IsNewDocument = isNewDocument; }
        public bool IsNewDocument { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private CoreWebView2WebMessageReceivedEventArgs() { }
        public string Source { get; }
        public string WebMessageAsJson { get; }
        /// <summary>
        /// Always null in this stub, unlike WebView2, which returns the message text or throws
        /// ArgumentException when the message is not a string.
        /// </summary>
        public string TryGetWebMessageAsString() { return null; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        private CoreWebView2NewWindowRequestedEventArgs() { }
        public string Uri { get; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        private CoreWebView2ProcessFailedEventArgs() { }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
    {
        private CoreWebView2BrowserProcessExitedEventArgs() { }
        public CoreWebView2BrowserProcessExitKind BrowserProcessExitKind { get; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        private CoreWebView2PermissionRequestedEventArgs() { }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        private CoreWebView2DownloadStartingEventArgs() { }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        private CoreWebView2DownloadOperation() { }
        public CoreWebView2DownloadState State { get; }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        /// <summary>
        /// Nothing fills this dictionary, so in this stub Contains is always false and GetHeader
        /// always throws. In WebView2 the collection holds the request's headers.
        /// </summary>
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2HttpRequestHeaders() { }

        public bool Contains(string name) { return values.ContainsKey(name); }

        public string GetHeader(string name)
        {
            string value;
            if (!values.TryGetValue(name, out value)) throw new ArgumentException("The header is not present.", nameof(name));
            return value;
        }
    }

    public class CoreWebView2HttpResponseHeaders : CoreWebView2HttpRequestHeaders
    {
        private CoreWebView2HttpResponseHeaders() { }
    }

    public class CoreWebView2WebResourceRequest
    {
        private CoreWebView2WebResourceRequest() { }
        public string Uri { get; }
        public string Method { get; }
        public CoreWebView2HttpRequestHeaders Headers { get; }
    }

    // No request is ever made, so a response given back is never read.
    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse() { }
    }

    public class CoreWebView2WebResourceResponseView
    {
        private CoreWebView2WebResourceResponseView() { }
        public int StatusCode { get; }
        public CoreWebView2HttpResponseHeaders Headers { get; }
        public Task<Stream> GetContentAsync() { return Task.FromResult<Stream>(null); }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        private CoreWebView2WebResourceRequestedEventArgs() { }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2WebResourceContext ResourceContext { get; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        private CoreWebView2WebResourceResponseReceivedEventArgs() { }
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponseView Response { get; }
    }

    public class CoreWebView2ProcessInfo
    {
        private CoreWebView2ProcessInfo() { }
        public int ProcessId { get; }
        public CoreWebView2ProcessKind Kind { get; }
    }
}
