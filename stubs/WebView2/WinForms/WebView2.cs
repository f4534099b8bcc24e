// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.WinForms): renders nothing and reaches no network.
// The control is a blank Control over the stand-in CoreWebView2.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Task initialization;
        private Uri source;
        private double zoomFactor = 1.0;

        [Browsable(false)]
        public CoreWebView2 CoreWebView2 { get; private set; }

        // Before initialization a set Source starts it and is navigated to once it completes.
        public Uri Source
        {
            get { return CoreWebView2 != null && Uri.TryCreate(CoreWebView2.Source, UriKind.Absolute, out Uri current) ? current : source; }
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                source = value;
                if (CoreWebView2 != null) CoreWebView2.Navigate(value.AbsoluteUri);
                else if (initialization == null) EnsureCoreWebView2Async();
            }
        }

        /// <summary>
        /// In this stub the value is only stored and reported through ZoomFactorChanged. In
        /// WebView2 it also scales the rendered page.
        /// </summary>
        public double ZoomFactor
        {
            get { return zoomFactor; }
            set
            {
                if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value));
                if (value == zoomFactor) return;
                zoomFactor = value;
                ZoomFactorChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Only stored in this stub, whereas WebView2 paints this colour behind the page.
        /// </summary>
        public Color DefaultBackgroundColor { get; set; } = Color.White;

        /// <summary>
        /// Only stored in this stub, whereas WebView2 uses it to allow or refuse items dragged onto
        /// the control from outside.
        /// </summary>
        public bool AllowExternalDrop { get; set; } = true;

        public event EventHandler<EventArgs> ZoomFactorChanged;
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            return EnsureCoreWebView2Async(environment, null);
        }

        // The first call decides the environment and options; later calls share its task.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions)
        {
            if (IsDisposed) throw new ObjectDisposedException(GetType().Name);
            if (initialization == null) initialization = Initialize(environment, controllerOptions);
            return initialization;
        }

        private async Task Initialize(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions)
        {
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            var core = new CoreWebView2(environment, controllerOptions, () => ClientSize);
            core.NavigationStarting += (s, e) => NavigationStarting?.Invoke(this, e);
            core.NavigationCompleted += (s, e) => NavigationCompleted?.Invoke(this, e);
            core.SourceChanged += (s, e) => SourceChanged?.Invoke(this, e);
            core.WebMessageReceived += (s, e) => WebMessageReceived?.Invoke(this, e);
            CoreWebView2 = core;
            // Initialization cannot fail in this stub, so the event always reports success.
            // WebView2 raises it with IsSuccess false when initialization fails.
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            if (source != null) core.Navigate(source.AbsoluteUri);
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("The instance of CoreWebView2 is uninitialized.");
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        public void Reload()
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("The instance of CoreWebView2 is uninitialized.");
            CoreWebView2.Reload();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }

    // Stand-in for the WebView2 SDK: only the member the programs set.
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }
}
