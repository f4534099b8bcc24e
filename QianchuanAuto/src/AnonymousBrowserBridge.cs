/*
 * Serves work-detail lookups to a child process over a named pipe, using a hidden WebView2 page
 * that has no shared browsing state. EnsureStarted creates the dispatcher control, the pipe name
 * and the key. Configure hands the name and key to a child's environment, and Listen accepts
 * connections. Handle checks the one-line request, limits concurrent lookups to two and moves each
 * lookup onto the dispatcher's thread. ResolveAsync opens the public video page there, captures
 * the matching detail API response and returns one JSON line.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal static class AnonymousBrowserBridge
    {
        /// <summary>
        /// Single-line JSON reply for every rejected, timed-out or failed request, so the client
        /// always reads exactly one line.
        /// </summary>
        private const string Failure = "{\"protocol\":1,\"success\":false,\"errorCode\":\"PUBLIC_PAGE_UNAVAILABLE\",\"error\":\"匿名页面未返回作品数据，请稍后重试。\"}";
        /// <summary>
        /// Allows at most two lookups at once; each holds a slot until its reply is written or its
        /// 28 s wait ends.
        /// </summary>
        private static readonly SemaphoreSlim slots = new SemaphoreSlim(2, 2);
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 64 };
        /// <summary>
        /// The dispatcher's window handle belongs to the thread that calls EnsureStarted, so later
        /// BeginInvoke calls run ResolveAsync on that thread, which must pump messages.
        /// </summary>
        private static Control dispatcher;
        private static string pipeName;
        private static string secret;

        internal static void EnsureStarted()
        {
            // Only the first call does anything; later calls keep the existing pipe name and key.
            if (dispatcher != null) return;
            dispatcher = new Control();
            // Reading Handle forces the window handle to be created now, which BeginInvoke needs
            // from pipe-handler threads.
            IntPtr ownerWindowHandle = dispatcher.Handle;
            pipeName = "cb-anonymous-" + Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N");
            // Per-run key; a client must send it before the work id to be served.
            secret = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            Task.Run(new Action(AnonymousBrowserBridge.Listen));
        }

        internal static void Configure(ProcessStartInfo info)
        {
            // When shared auxiliary pages are off, the child gets no pipe variables at all.
            if (!ControlConsoleOptions.Current.SharedAuxiliaryPages) return;
            // The pipe name and key exist only after EnsureStarted, so launching a child earlier
            // is refused.
            if (dispatcher == null) throw new InvalidOperationException("匿名浏览器入口尚未准备好，请打开主界面后重试。");
            info.EnvironmentVariables["DORBEREL_ANON_PIPE"] = pipeName;
            info.EnvironmentVariables["DORBEREL_ANON_KEY"] = secret;
        }

        private static void Listen()
        {
            while (true)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    PipeSecurity security = new PipeSecurity();
                    // The pipe's access rule grants only the current Windows user.
                    security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    // Allows up to 8 server instances. The loop creates the next instance as soon
                    // as one connects, so clients can wait in parallel.
                    pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 8, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
                    pipe.WaitForConnection();
                    // Each connection gets its own task so the accept loop is never blocked by a
                    // slow client.
                    Task.Run(delegate { return Handle(pipe); });
                }
                catch (Exception exception) { pipe?.Dispose(); BrowserStability.Log("anonymous-pipe", exception); Thread.Sleep(1000); }
            }
        }

        private static async Task Handle(NamedPipeServerStream pipe)
        {
            // The pipe is disposed when this handler ends, and reader and writer leave it open so
            // it is disposed only once.
            using (pipe)
            using (StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true))
            using (StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
            {
                try
                {
                    var request = new[] { "" };
                    char[] bytes = new char[1];
                    StringBuilder line = new StringBuilder();
                    Stopwatch headerTimer = Stopwatch.StartNew();
                    // Reads the request line one character at a time until a newline. The line
                    // length is capped near 256 characters.
                    while (line.Length <= 256)
                    {
                        // The whole header must arrive within 3 s of connecting, or the connection
                        // is dropped without a reply.
                        if (headerTimer.ElapsedMilliseconds >= 3000) return;
                        var read = reader.ReadAsync(bytes, 0, 1);
                        // Each read races only the time left. Math.Max keeps the delay at least 1
                        // ms, because a negative delay other than -1 would make Task.Delay throw.
                        if (await Task.WhenAny(read, Task.Delay(Math.Max(1, 3000 - (int)headerTimer.ElapsedMilliseconds))) != read || await read == 0) return;
                        if (bytes[0] == '\n') break;
                        line.Append(bytes[0]);
                    }
                    request = line.ToString().Trim().Split('|');
                    // Expected form is key|workid, with 10 to 30 digits. For example, a key
                    // followed by |7123456789012 passes, while a missing bar or 9 digits gets
                    // Failure.
                    if (request.Length != 2 || request[0] != secret || !Regex.IsMatch(request[1], "^\\d{10,30}$")) { await writer.WriteLineAsync(Failure); return; }
                    if (!ControlConsoleOptions.Current.SharedAuxiliaryPages)
                    {
                        // Tells the client to use its own legacy path when the option was switched
                        // off after the child started.
                        await writer.WriteLineAsync("{\"useLegacy\":true}");
                        return;
                    }
                    // Waits at most 1 s for a free slot before replying with Failure.
                    if (!await slots.WaitAsync(1000)) { await writer.WriteLineAsync(Failure); return; }
                    try
                    {
                        var response = new TaskCompletionSource<string>();
                        // ResolveAsync creates WinForms and WebView2 objects, so it is started on
                        // the dispatcher's thread rather than this pool thread.
                        dispatcher.BeginInvoke((new MethodInvoker(async delegate
                        {
                            try
                            {
                                response.TrySetResult(await ResolveAsync(request[1]));
                            }
                            catch (Exception exception)
                            {
                                BrowserStability.Log("anonymous-resolve", exception);
                                response.TrySetResult(Failure);
                            }
                        })));
                        // Gives the lookup 28 s, longer than ResolveAsync's own 23 s budget, so a
                        // normal timeout in ResolveAsync still arrives as its result.
                        if (await Task.WhenAny(response.Task, Task.Delay(28000)) != response.Task) await writer.WriteLineAsync(Failure);
                        else await writer.WriteLineAsync(await response.Task);
                    }
                    finally { slots.Release(); }
                }
                catch (Exception exception) { BrowserStability.Log("anonymous-pipe-client", exception); }
            }
        }

        internal static async Task<string> ResolveAsync(string workId)
        {
            // Starts the 23 s budget before browser creation, so creation time counts against it.
            var watchdog = Stopwatch.StartNew();
            if (!Regex.IsMatch(workId ?? "", @"^\d{10,30}$")) throw new ArgumentException("作品编号无效。");
            var result = new TaskCompletionSource<string>();
            EventHandler<CoreWebView2ProcessFailedEventArgs> processFailed = null;
            EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> received = null;
            // A fresh data folder per call keeps cookies and cache apart from every other page.
            string userDataFolder = "anonymous_" + Guid.NewGuid().ToString("N");
            CoreWebView2Profile profile = null;
            // The off-screen bounds give the page a real window that is never seen.
            using (Form host = new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(-24000, -24000, 1024, 768) })
            using (BrowserPageView page = new BrowserPageView { Dock = DockStyle.Fill })
            {
                host.Controls.Add(page);
                host.Show();
                try
                {
                    Task created = ApplicationBrowserEnvironment.InitializeAsync(page, userDataFolder, true);
                    // If creation takes over 10 s, the lookup fails at once and the unfinished
                    // task is passed to BrowserStability.Observe.
                    if (await Task.WhenAny(created, Task.Delay(10000)) != created) { BrowserStability.Observe(created, "anonymous-create-late"); return Failure; }
                    await created;
                    CoreWebView2 webView = page.CoreWebView2;
                    profile = webView.Profile;
                    webView.IsMuted = true;
                    webView.Settings.AreDefaultScriptDialogsEnabled = false;
                    // Denies permission prompts, blocks pop-up windows and cancels downloads so
                    // the page cannot act beyond loading.
                    webView.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; };
                    webView.NewWindowRequested += (s, e) => { e.Handled = true; };
                    webView.DownloadStarting += (s, e) => { e.Cancel = true; };
                    // A crashed browser process ends the lookup with Failure instead of waiting
                    // out the timeout.
                    processFailed = (s, e) => { result.TrySetResult(Failure); };
                    webView.ProcessFailed += processFailed;
                    received = async (s, e) =>
                    {
                        // Accepts only a 200 response from the detail endpoint whose aweme_id
                        // equals workId exactly. With workId 1234567890, a query of
                        // aweme_id=12345678901 is rejected. Because workId is digits only, it can
                        // go into the pattern as it stands.
                        if (result.Task.IsCompleted || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri uri) || uri.Scheme != "https" || uri.Host != "www.douyin.com" || uri.AbsolutePath != "/aweme/v1/web/aweme/detail/" || e.Response.StatusCode != 200 || !Regex.IsMatch(uri.Query, @"(?:^\?|&)aweme_id=" + workId + @"(?:&|$)")) return;
                        try
                        {
                            using (Stream source = await e.Response.GetContentAsync()) using (MemoryStream body = new MemoryStream())
                            {
                                if (source == null) return;
                                byte[] buffer = new byte[32768];
                                int count;
                                while ((count = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    // Stops once another response has won or the body would exceed
                                    // 2 MiB.
                                    if (result.Task.IsCompleted || body.Length + count > 2097152L) return;
                                    body.Write(buffer, 0, count);
                                }
                                Dictionary<string, object> data = json.DeserializeObject(Encoding.UTF8.GetString(body.ToArray())) as Dictionary<string, object>;
                                Dictionary<string, object> detail = data != null && data.TryGetValue("aweme_detail", out object value) ? value as Dictionary<string, object> : null;
                                // The detail must repeat the same aweme_id and contain a video
                                // object. Otherwise this response is ignored and the wait
                                // continues.
                                if (detail == null || !detail.TryGetValue("aweme_id", out value) || Convert.ToString(value) != workId || !detail.TryGetValue("video", out value) || !(value is Dictionary<string, object>)) return;
                                // TrySetResult lets only the first qualifying response count;
                                // later ones are dropped.
                                result.TrySetResult(json.Serialize(new { protocol = 1, success = true, detail = detail }));
                            }
                        }
                        catch (Exception exception) { BrowserStability.Log("anonymous-response", exception); }
                    };
                    webView.WebResourceResponseReceived += received;
                    webView.Navigate("https://www.douyin.com/video/" + workId);
                    // Waits only for what remains of the 23 s budget after creation.
                    if (await Task.WhenAny(result.Task, Task.Delay(Math.Max(1, 23000 - (int)watchdog.ElapsedMilliseconds))) != result.Task) result.TrySetResult(Failure);
                    return await result.Task;
                }
                finally
                {
                    // Completing the result here makes any still-running response handler stop at
                    // its IsCompleted checks.
                    result.TrySetResult(Failure);
                    // Deletes the throwaway profile's data so nothing from this lookup persists.
                    if (profile != null) { try { profile.Delete(); } catch (Exception exception) { BrowserStability.Log("anonymous-profile-delete", exception); } }
                    host.Close();
                }
            }
        }
    }
}
