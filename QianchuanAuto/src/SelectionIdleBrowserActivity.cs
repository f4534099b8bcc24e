/*
 * Tracks whether a WebView2 page still has work in flight. It watches three things, all fed by
 * event handlers attached in the constructor: outstanding fetch and XHR requests keyed by method
 * and URI, a navigation in progress, and downloads. Busy is polled with a caller-supplied time. It
 * first drops finished downloads, requests waiting over two minutes (counted in ExpiredRequests)
 * and a navigation older than two minutes. It then reports whether anything is left. Dispose
 * detaches the handlers and empties the tracked state.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace QianchuanAuto
{
    internal sealed class SelectionIdleBrowserActivity : IDisposable
    {
        private readonly CoreWebView2 core;
        private DateTime navigationStarted;
        internal int ExpiredRequests;
        private bool navigating;
        /// <summary>
        /// Each key holds a queue of request start times, oldest first, so two concurrent identical
        /// requests count separately and a response removes only one of them; the ordinal comparer
        /// keeps keys case-sensitive.
        /// </summary>
        private readonly Dictionary<string, Queue<DateTime>> pending = new Dictionary<string, Queue<DateTime>>(StringComparer.Ordinal);
        private readonly HashSet<CoreWebView2DownloadOperation> downloads = new HashSet<CoreWebView2DownloadOperation>();
        private DateTime lastNetworkUtc = DateTime.MinValue;
        internal SelectionIdleBrowserActivity(CoreWebView2 value)
        {
            core = value;
            // Requested checks the context again, so only these two kinds are counted even if
            // other filters raise the event.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.Fetch);
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.XmlHttpRequest);
            core.WebResourceRequested += Requested; core.WebResourceResponseReceived += Responded; core.NavigationStarting += NavigationStarting; core.NavigationCompleted += NavigationCompleted; core.DownloadStarting += DownloadStarting;
        }
        /// <summary>
        /// Two GETs to the same URI map to one key, so their times share a queue.
        /// </summary>
        private static string Key(CoreWebView2WebResourceRequest request) { return request.Method + " " + request.Uri; }
        private void Requested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            if (e.ResourceContext != CoreWebView2WebResourceContext.Fetch && e.ResourceContext != CoreWebView2WebResourceContext.XmlHttpRequest) return;
            var key = Key(e.Request);
            Queue<DateTime> times;
            if (!pending.TryGetValue(key, out times)) { times = new Queue<DateTime>(); pending.Add(key, times); }
            times.Enqueue(DateTime.UtcNow);
            lastNetworkUtc = DateTime.UtcNow;
        }
        private void Responded(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            var key = Key(e.Request);
            Queue<DateTime> times;
            if (pending.TryGetValue(key, out times))
            {
                // A response with no pending entry, such as one for a request cleared by a
                // navigation, changes no count.
                if (times.Count > 0) times.Dequeue();
                if (times.Count == 0) pending.Remove(key);
            }
            lastNetworkUtc = DateTime.UtcNow;
        }
        private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Clearing here means requests from before the navigation no longer keep the activity
            // busy.
            navigating = !e.Cancel;
            pending.Clear();
            navigationStarted = lastNetworkUtc = DateTime.UtcNow;
        }
        private void NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            navigating = false;
            lastNetworkUtc = DateTime.UtcNow;
        }
        private void DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e) { downloads.Add(e.DownloadOperation); }
        internal bool Busy(DateTime now)
        {
            // Downloads leave the set once they are no longer InProgress, whether they finished or
            // were interrupted.
            downloads.RemoveWhere(d => d.State != CoreWebView2DownloadState.InProgress);
            // The keys are copied first because entries are removed inside the loop, and removing
            // while enumerating the live key collection would throw.
            foreach (var key in pending.Keys.ToArray())
            {
                var times = pending[key];
                // Example: with start times three minutes and ninety seconds before now, the first
                // is dequeued and counted as expired; the loop stops at the second because later
                // entries are newer.
                while (times.Count > 0 && now - times.Peek() > TimeSpan.FromMinutes(2)) { times.Dequeue(); ExpiredRequests++; }
                if (times.Count == 0) pending.Remove(key);
            }
            // A navigation whose completion event never arrives stops counting as busy two minutes
            // after it started.
            if (navigating && now - navigationStarted > TimeSpan.FromMinutes(2)) navigating = false;
            return navigating || pending.Count != 0 || downloads.Count != 0;
        }
        /// <summary>
        /// After this, events from the browser no longer change any counts.
        /// </summary>
        public void Dispose() { core.WebResourceRequested-=Requested; core.WebResourceResponseReceived-=Responded; core.NavigationStarting-=NavigationStarting; core.NavigationCompleted-=NavigationCompleted; core.DownloadStarting-=DownloadStarting; pending.Clear(); downloads.Clear(); }
    }
}
