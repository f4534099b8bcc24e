// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core): renders nothing and reaches no network.
// A browser without network or JavaScript: every navigation fails with CannotConnect, scripts
// yield "null" and no page ever posts a message.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
#pragma warning disable CS0067 // events a page, a process or a download would raise; this browser has none
    public class CoreWebView2
    {
        private readonly SynchronizationContext context;
        private readonly Func<Size> size;
        private ulong lastNavigationId;
        private int lastScriptId;
        private bool closed;

        internal CoreWebView2(CoreWebView2Environment environment, CoreWebView2ControllerOptions options, Func<Size> size)
        {
            Environment = environment;
            Profile = environment.GetProfile(options);
            this.size = size;
            context = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Profile Profile { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get { return Profile.CookieManager; } }
        public string Source { get; private set; } = "about:blank";
        /// <summary>
        /// This is always 0 here because no browser process exists. The SDK gives the id of the
        /// running browser process.
        /// </summary>
        public uint BrowserProcessId { get { return 0; } }
        public bool IsSuspended { get; private set; }
        public bool IsMuted { get; set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<object> WindowCloseRequested;

        public void Navigate(string uri)
        {
            Uri parsed;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed)) throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            Start(parsed.AbsoluteUri);
        }

        public void Reload()
        {
            Start(Source);
        }

        public void Stop()
        {
            // A navigation still pending completes as cancelled.
            lastNavigationId++;
        }

        // Raises NavigationStarting and then NavigationCompleted on the creating thread, each in
        // its own posted turn as a browser would; a navigation overtaken by a newer one or by
        // Stop completes as cancelled.
        private void Start(string uri)
        {
            ulong id = ++lastNavigationId;
            Post(delegate {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel || id != lastNavigationId)
                {
                    Complete(id, CoreWebView2WebErrorStatus.OperationCanceled);
                    return;
                }
                if (Source != uri)
                {
                    Source = uri;
                    SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs(true));
                }
                Post(delegate {
                    Complete(id, id == lastNavigationId ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.OperationCanceled);
                });
            });
        }

        private void Complete(ulong id, CoreWebView2WebErrorStatus status)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, status));
        }

        private void Post(Action action)
        {
            try
            {
                context.Post(delegate { if (!closed) action(); }, null);
            }
            catch (InvalidOperationException)
            {
                // The thread's window is gone, so there is no one left to tell.
            }
        }

        internal void Close()
        {
            closed = true;
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }

        // DevTools has no page to work on: an evaluation yields undefined, any other method an
        // empty result.
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            return Task.FromResult(methodName == "Runtime.evaluate" ? "{\"result\":{\"type\":\"undefined\"}}" : "{}");
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // The script is kept nowhere and never runs, whereas the SDK runs it on the creation
            // of each new document. Only the returned id counts up.
            return Task.FromResult("script-" + Interlocked.Increment(ref lastScriptId));
        }

        /// <summary>
        /// The message is dropped. The SDK delivers it to the page's window.chrome.webview message
        /// listeners.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson) { }

        /// <summary>
        /// No filter is recorded, so WebResourceRequested never fires. The SDK raises it for
        /// requests that match the filter.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext) { }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

        public Task<bool> TrySuspendAsync()
        {
            IsSuspended = true;
            return Task.FromResult(true);
        }

        public void Resume()
        {
            IsSuspended = false;
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            // Nothing is rendered, so the requested format is ignored and a blank white PNG of the
            // control's size is written, where the SDK captures the page as shown.
            Size current = size();
            using (var image = new Bitmap(Math.Max(1, current.Width), Math.Max(1, current.Height)))
            {
                using (Graphics graphics = Graphics.FromImage(image)) graphics.Clear(Color.White);
                image.Save(imageStream, ImageFormat.Png);
            }
            return Task.CompletedTask;
        }
    }
#pragma warning restore CS0067
}
