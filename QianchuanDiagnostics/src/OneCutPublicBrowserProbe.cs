/*
 * Resolves a numeric work id to its public video detail JSON and prints one JSON line, with exit
 * code 0 on success, 1 on failure and 2 for bad arguments. When a pipe name is set in the
 * environment, the request is relayed to another process over a named pipe. Otherwise, or when the
 * reply asks for it, a hidden WebView2 window loads the public video page and captures the
 * matching detail API response. In that window a single `complete` flag, set only by `Finish`,
 * stops the start-up, the response handler and the watchdog timer from acting after the result is
 * decided. Closing the form ends `Application.Run`, and disposal deletes the temporary browser
 * profile. `IgnoredExceptionLog` records swallowed exceptions, throttled per location, either to a
 * sink or to a size-capped local file with query strings and credential-like values masked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanDiagnostics
{
    /// <summary>
    /// Reports exceptions that callers catch and continue past. Each location is reported at most
    /// once per interval, and the next report that gets through carries the count of repeats
    /// dropped in between.
    /// </summary>
    internal static class IgnoredExceptionLog
    {
        /// <summary>
        /// Per-location state: the tick time of the last reported exception and how many were
        /// dropped since then.
        /// </summary>
        private sealed class Entry
        {
            internal long Last;
            internal int Suppressed;
        }

        /// <summary>
        /// 60 seconds in ticks (10,000,000 ticks per second). A repeat at the same location inside
        /// this window is only counted.
        /// </summary>
        private const long IntervalTicks = 60L * 10000000L;
        /// <summary>
        /// At 1 MiB the log is moved to a single ".previous" file before the next append, so disk
        /// use stays near 2 MiB.
        /// </summary>
        private const long MaximumFileBytes = 1024L * 1024L;
        private static object Sync;
        private static Dictionary<string, Entry> Sites;
        private static string directory;
        private static Action<string, Exception> defaultSink;
        /// <summary>
        /// Per-thread reentrancy flag. If a sink makes the same thread call `Write` again, the
        /// nested call goes straight to the file fallback instead of recursing.
        /// </summary>
        [ThreadStatic] private static bool writing;

        /// <summary>
        /// Sets the process-wide sink used when `Write` gets none. Passing null sends reports back
        /// to the file fallback.
        /// </summary>
        internal static void UseSink(Action<string, Exception> sink)
        {
            defaultSink = sink;
        }

        /// <summary>
        /// `CompareExchange` makes racing first callers agree on one lock object; a losing thread's
        /// new object is discarded.
        /// </summary>
        private static object Gate()
        {
            if (Sync == null)
            {
                System.Threading.Interlocked.CompareExchange(ref Sync, new object(), null);
            }
            return Sync;
        }

        internal static void Write(Exception error, string location, Action<string, Exception> sink = null)
        {
            // The flag is saved and restored in `finally`, so it unwinds correctly for both outer
            // and nested calls.
            bool previous = writing;
            try
            {
                if (writing)
                {
                    Fallback(error, location);
                    return;
                }
                writing = true;
                int suppressed = 0;
                long now = DateTime.UtcNow.Ticks;
                // Throttle bookkeeping runs under the lock, while the sink is called after the
                // lock is released. Example: a report at t=0 goes out; repeats at 10 s and 30 s
                // raise `Suppressed` to 2 and return; a repeat at 70 s goes out with
                // "(suppressed=2)" and resets the count.
                lock (Gate())
                {
                    if (Sites == null) Sites = new Dictionary<string, Entry>();
                    string key = location ?? "unknown";
                    Entry entry;
                    if (Sites.TryGetValue(key, out entry))
                    {
                        if (now - entry.Last < IntervalTicks)
                        {
                            // The counter stops at `int.MaxValue` rather than wrapping negative.
                            if (entry.Suppressed < int.MaxValue) entry.Suppressed++;
                            return;
                        }
                        suppressed = entry.Suppressed;
                    }
                    else
                    {
                        // Bounds memory: once 2048 distinct locations are tracked the whole table
                        // is dropped, so throttling restarts for every location.
                        if (Sites.Count >= 2048) Sites.Clear();
                        entry = new Entry();
                        Sites[key] = entry;
                    }
                    entry.Last = now;
                    entry.Suppressed = 0;
                }
                string message = "[DEBUG ignored] " + location + (suppressed == 0 ? "" : " (suppressed=" + suppressed + ")");
                Action<string, Exception> target = sink ?? defaultSink;
                // With no sink, the composed message is passed to `Fallback` as its location text.
                if (target == null) Fallback(error, message);
                else target(message, error);
            }
            catch (Exception writeFailure)
            {
                // If the sink throws, both the original error and the sink's failure go to the
                // file, the original without its suppression count.
                Fallback(error, location);
                Fallback(writeFailure, location + " [diagnostic sink]");
            }
            finally
            {
                writing = previous;
            }
        }

        /// <summary>
        /// Appends one UTF-8 line without BOM to a log under local application data. Any failure in
        /// building or writing the line goes to `Debugger.Log` instead of escaping.
        /// </summary>
        internal static void Fallback(Exception error, string location)
        {
            string line = null;
            try
            {
                string message = error == null ? "unknown exception" : error.GetType().FullName + ": " + error.Message;
                line = DateTime.UtcNow.ToString("O") + " [DEBUG ignored] " + location + " " + message;
                line = Regex.Replace(line, @"(?i)(https?://[^\s?]+)\?[^\s]+", "$1?[redacted]");
                // Masks the value after credential-like keys up to a line break, comma or
                // semicolon, e.g. "token: abc; x" becomes "token=[redacted]; x".
                line = Regex.Replace(line, @"(?i)(authorization|cookie|password|passwd|access_token|refresh_token|token|csrf|secret)\s*[:=]\s*[^\r\n,;]+", "$1=[redacted]");
                // Line breaks are folded so each entry stays on one line, then the line is cut to
                // 2048 characters.
                line = line.Replace("\r", " ").Replace("\n", " ");
                if (line.Length > 2048) line = line.Substring(0, 2048);
                // Rotation and append share the throttle lock, so threads of this process never
                // interleave lines or rotate twice.
                lock (Gate())
                {
                    if (directory == null)
                    {
                        directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QianchuanAuto", "Diagnostics");
                    }
                    Directory.CreateDirectory(directory);
                    string path = Path.Combine(directory, "ignored-exceptions.log");
                    if (File.Exists(path) && new FileInfo(path).Length >= MaximumFileBytes)
                    {
                        string previous = path + ".previous";
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(path, previous);
                    }
                    File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch (Exception writeFailure)
            {
                // If the failure came before `line` was built, a minimal location and exception
                // type are logged instead.
                Debugger.Log(0, "ignored-catch", (line ?? ((location ?? "unknown") + " " + (error == null ? "unknown exception" : error.GetType().FullName))) + " [diagnostic write failed: " + writeFailure.GetType().FullName + "]\r\n");
            }
        }
    }

    internal static class OneCutPublicBrowserProbe
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            // Arguments are the work id (10–30 digits), the app root, an optional parent process
            // id and an optional profile id. The digits-only id is later placed into a URL and a
            // regex pattern.
            if (args.Length < 2 || args.Length > 4 || !Regex.IsMatch(args[0], @"^\d{10,30}$"))
            {
                return 2;
            }
            int parentProcessId = 0;
            if (args.Length >= 3)
            {
                if (!int.TryParse(args[2], out parentProcessId) || parentProcessId <= 0) return 2;
            }
            // `"N"` formatting gives 32 lowercase hex characters, so a generated id passes the
            // check below.
            string profileId = args.Length == 4 ? args[3] : Guid.NewGuid().ToString("N");
            if (!Regex.IsMatch(profileId, @"^[a-f0-9]{32}$")) return 2;
            string appRoot = Path.GetFullPath(args[1]);
            // Loads the two WebView2 assemblies from the app root when normal probing fails. Any
            // other name returns null so its resolution fails as usual.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e) {
                string name = new AssemblyName(e.Name).Name;
                if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
                return Assembly.LoadFrom(Path.Combine(appRoot, name + ".dll"));
            };

            // With a pipe name set, one line "key|id" is written and one reply line is read.
            string pipeName = Environment.GetEnvironmentVariable("DORBEREL_ANON_PIPE");
            string pipeKey = Environment.GetEnvironmentVariable("DORBEREL_ANON_KEY");
            if (!string.IsNullOrEmpty(pipeName))
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                    {
                        pipe.Connect(3000);
                        using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                        using (var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true))
                        {
                            writer.WriteLine(pipeKey + "|" + args[0]);
                            Task<string> read = reader.ReadLineAsync();
                            // Connect (3 s) or read (28 s) timeouts, an invalid reply and any
                            // other failure all land in the catch, which prints the fixed failure
                            // JSON.
                            if (!read.Wait(28000)) throw new TimeoutException("匿名页面读取超时");
                            string result = read.Result;
                            // This exact reply hands the work back to this process and its own
                            // hidden browser.
                            if (result == "{\"useLegacy\":true}") return Run(args[0], parentProcessId, profileId);
                            if (string.IsNullOrEmpty(result) || result.Length > 2097152)
                            {
                                throw new InvalidDataException("匿名页面结果无效");
                            }
                            Console.WriteLine(result);
                            // Success is judged by a substring check on the reply; it is not
                            // parsed.
                            return result.Contains("\"success\":true") ? 0 : 1;
                        }
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine("{\"protocol\":1,\"success\":false,\"errorCode\":\"PUBLIC_PAGE_UNAVAILABLE\",\"error\":\"匿名共享浏览器未能完成解析，请稍后重试。\"}");
                    return 1;
                }
            }

            return Run(args[0], parentProcessId, profileId);
        }

        /// <summary>
        /// `NoInlining` keeps the WebView2-typed code out of `Main`, so those types are resolved
        /// only when `Run` is compiled, after the resolve handler exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string workId, int parentId, string profileId)
        {
            Application.EnableVisualStyles();
            using (var form = new ProbeForm(workId, parentId, profileId))
            {
                Application.Run(form);
                // Printed after the form closes: the default failure JSON unless `Finish`
                // succeeded.
                Console.WriteLine(form.Result);
                return form.Succeeded ? 0 : 1;
            }
        }

        /// <summary>
        /// Invisible, non-activating, taskbar-less window that hosts the browser until `Finish`
        /// closes it.
        /// </summary>
        private sealed class ProbeForm : Form
        {
            protected override bool ShowWithoutActivation { get { return true; } }
            private readonly string workId;
            private readonly string profile;
            private readonly int parentId;
            private readonly DateTime started = DateTime.UtcNow;
            /// <summary>
            /// Serializer limits match the 2 MiB body cap in `Response`.
            /// </summary>
            private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 64 };
            private readonly WebView2 browser = new WebView2();
            /// <summary>
            /// A WinForms timer ticks on the UI thread, like the async continuations here, so
            /// `complete` needs no locking.
            /// </summary>
            private readonly Timer timeout = new Timer { Interval = 500 };
            private bool complete;
            private int browserProcessId;
            internal string Result = "{\"protocol\":1,\"success\":false,\"errorCode\":\"PUBLIC_PAGE_UNAVAILABLE\",\"error\":\"公开网页未返回该作品的播放数据，不能据此判断作品不存在。\"}";
            internal bool Succeeded;

            internal ProbeForm(string id, int owner, string profileId)
            {
                workId = id;
                parentId = owner;
                // Refusing an existing folder means the recursive delete in `Dispose` never
                // removes a profile this run didn't start with.
                profile = Path.Combine(Path.GetTempPath(), "DorberelPublicResolver", profileId);
                if (Directory.Exists(profile)) throw new IOException("A fresh public browser profile is required.");
                ShowInTaskbar = false;
                FormBorderStyle = FormBorderStyle.None;
                Opacity = 0.0;
                Size = new Size(1024, 768);
                browser.Dock = DockStyle.Fill;
                Controls.Add(browser);
                // Each tick ends with failure if the parent is gone (`GetProcessById` throws
                // `ArgumentException`) or 23 s have passed since construction.
                timeout.Tick += delegate {
                    bool parentExited = false;
                    if (parentId > 0)
                    {
                        try { using (Process parent = Process.GetProcessById(parentId)) { parentExited = parent.HasExited; } }
                        catch (ArgumentException) { parentExited = true; }
                    }
                    if (parentExited || (DateTime.UtcNow - started).TotalSeconds >= 23) Finish(false, null);
                };
                // Start waits for `Shown` so the window handle exists before WebView2 attaches.
                Shown += Start;
            }

            /// <summary>
            /// `complete` is rechecked after each await because the timer may already have finished
            /// and disposed the browser. Any start-up exception ends in failure.
            /// </summary>
            private async void Start(object sender, EventArgs e)
            {
                timeout.Start();
                try
                {
                    // Audio is muted, and below popups, downloads, permission prompts and script
                    // dialogs are all refused.
                    var options = new CoreWebView2EnvironmentOptions("--mute-audio");
                    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, options).ConfigureAwait(true);
                    if (complete) return;
                    await browser.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
                    if (complete) return;
                    browserProcessId = (int)browser.CoreWebView2.BrowserProcessId;
                    browser.CoreWebView2.IsMuted = true;
                    browser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                    browser.CoreWebView2.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs a) {
                        a.State = CoreWebView2PermissionState.Deny;
                    };
                    browser.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs a) {
                        a.Handled = true;
                    };
                    browser.CoreWebView2.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs a) {
                        a.Cancel = true;
                    };
                    // The handler is attached before `Navigate` so the detail request can't be
                    // missed.
                    browser.CoreWebView2.WebResourceResponseReceived += Response;
                    browser.CoreWebView2.Navigate("https://www.douyin.com/video/" + workId);
                }
                catch (Exception)
                {
                    Finish(false, null);
                }
            }

            /// <summary>
            /// Accepts only a 200 https response from the exact detail path whose `aweme_id`
            /// parameter equals the whole id. For id 1234567890, "?aweme_id=1234567890&amp;x=1"
            /// matches but "?aweme_id=12345678901" does not.
            /// </summary>
            private async void Response(object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
            {
                Uri uri;
                if (complete
                    || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri)
                    || uri.Scheme != "https"
                    || uri.Host != "www.douyin.com"
                    || uri.AbsolutePath != "/aweme/v1/web/aweme/detail/"
                    || !Regex.IsMatch(uri.Query, @"(?:^\?|&)aweme_id=" + workId + "(?:&|$)")
                    || e.Response.StatusCode != 200)
                {
                    return;
                }
                try
                {
                    Stream stream = await e.Response.GetContentAsync().ConfigureAwait(true);
                    if (stream == null) return;
                    string body;
                    using (var input = stream)
                    using (var buffer = new MemoryStream())
                    {
                        // `complete` is rechecked after every await. A body over 2 MiB is dropped
                        // without finishing, leaving the timer to fail the probe.
                        if (complete) return;
                        var chunk = new byte[32768];
                        int read;
                        while ((read = await input.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(true)) > 0)
                        {
                            if (buffer.Length + read > 2097152 || complete) return;
                            buffer.Write(chunk, 0, read);
                        }
                        body = Encoding.UTF8.GetString(buffer.ToArray());
                    }

                    // Objects deserialize as dictionaries. The detail must echo the same id and
                    // carry an object-valued `video`; otherwise the handler returns and waits for
                    // another response.
                    var root = json.DeserializeObject(body) as Dictionary<string, object>;
                    Dictionary<string, object> detail = root != null && root.TryGetValue("aweme_detail", out object detailValue)
                        ? detailValue as Dictionary<string, object> : null;
                    object detailId;
                    if (detail == null || !detail.TryGetValue("aweme_id", out detailId) || Convert.ToString(detailId) != workId) return;
                    object video;
                    if (!detail.TryGetValue("video", out video) || !(video is Dictionary<string, object>)) return;

                    detail.TryGetValue("desc", out object description);
                    detail.TryGetValue("author", out object author);
                    var authorDictionary = author as Dictionary<string, object>;
                    object nickname = null;
                    if (authorDictionary != null) authorDictionary.TryGetValue("nickname", out nickname);
                    // A missing description or nickname becomes an empty string through
                    // `Convert.ToString(null)`.
                    Finish(true, new {
                        id = workId,
                        description = Convert.ToString(description),
                        author = new { nickname = Convert.ToString(nickname) },
                        video = video
                    });
                }
                catch (Exception error) { IgnoredExceptionLog.Write(error, "OneCutPublicBrowserProbe.cs:166 OneCutPublicBrowserProbe.ProbeForm.Response", null); }
            }

            /// <summary>
            /// Only the first call acts. It stops the timer, records the outcome, stops and
            /// disposes the browser, and closes the form, which returns control to `Run`.
            /// </summary>
            private void Finish(bool success, object detail)
            {
                if (complete) return;
                complete = true;
                timeout.Stop();
                Succeeded = success;
                if (success)
                {
                    // The captured `video` dictionary is re-serialized as received inside the
                    // protocol-1 envelope.
                    Result = json.Serialize(new { protocol = 1, success = true, detail = detail });
                }
                try { if (browser.CoreWebView2 != null) browser.CoreWebView2.Stop(); }
                catch (Exception error) { IgnoredExceptionLog.Write(error, "OneCutPublicBrowserProbe.cs:176 OneCutPublicBrowserProbe.ProbeForm.Finish", null); }
                browser.Dispose();
                Close();
            }

            /// <summary>
            /// Waits up to 200 ms for the browser process to exit so profile files are released
            /// before the folder is deleted. `ArgumentException` means the process is already gone.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    timeout.Dispose();
                    browser.Dispose();
                    if (browserProcessId > 0)
                    {
                        try
                        {
                            using (Process process = Process.GetProcessById(browserProcessId)) { process.WaitForExit(200); }
                        }
                        catch (ArgumentException error) { IgnoredExceptionLog.Write(error, "OneCutPublicBrowserProbe.cs:188 OneCutPublicBrowserProbe.ProbeForm.Dispose", null); }
                        browserProcessId = 0;
                    }
                }
                base.Dispose(disposing);
                if (disposing)
                {
                    try
                    {
                        // The trailing separator makes the prefix check reject sibling folders
                        // such as "DorberelPublicResolverX". Together with the 32-hex name check,
                        // the recursive delete is limited to a profile folder this probe could
                        // have created.
                        string parent = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "DorberelPublicResolver")) + Path.DirectorySeparatorChar;
                        string child = Path.GetFullPath(profile);
                        if (child.StartsWith(parent, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(Path.GetFileName(child), @"^[a-f0-9]{32}$"))
                        {
                            // If the delete fails, for example because files are still locked, the
                            // failure is logged and the folder stays.
                            Directory.Delete(child, true);
                        }
                    }
                    catch (Exception error) { IgnoredExceptionLog.Write(error, "OneCutPublicBrowserProbe.cs:201 OneCutPublicBrowserProbe.ProbeForm.Dispose", null); }
                }
            }
        }
    }
}
