/*
 * Provides timeout, cancellation and crash-logging helpers around WebView2 browser controls. A
 * Round sets a cancellation deadline in an AsyncLocal, so delays, semaphore waits and script calls
 * made in that async flow all end when the round expires. Each CoreWebView2 gets a Lifetime record
 * that tracks in-flight script and DevTools calls, detach callbacks and a single close task. Run,
 * Invalidate and CloseCoreAsync work through that record: a timed-out call invalidates the
 * browser, and closing stops it, drains pending calls for a bounded time, and then disposes the
 * control. Log writes redacted daily crash files once Initialize has set the log folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    internal static class BrowserStability
    {
        /// <summary>
        /// Serializes appends to the daily crash file across threads.
        /// </summary>
        private static readonly object logLock = new object();

        /// <summary>
        /// Limit for each script or DevTools call, and also the drain limit used when closing.
        /// </summary>
        internal const int ScriptTimeoutMs = 30000;
        /// <summary>
        /// Limit for controller creation in EnsureCoreWebView2WithTimeoutAsync.
        /// </summary>
        internal const int CreationTimeoutMs = 60000;
        /// <summary>
        /// Stays null until Initialize runs, and Log writes nothing while it is empty.
        /// </summary>
        private static string logRoot;
        /// <summary>
        /// Set to 1 through Interlocked.Exchange, so the global exception handlers are attached
        /// only once.
        /// </summary>
        private static int registered;
        /// <summary>
        /// Kept per thread because the unhandled-exception mode is set once on each UI thread that
        /// calls PrepareUiThreadExceptionMode.
        /// </summary>
        [ThreadStatic]
        private static bool exceptionModePrepared;
        /// <summary>
        /// Holds the innermost active Round for the current async flow. Child async calls inherit
        /// it, but values set inside an awaited async method do not flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<Round> currentRound
            = new AsyncLocal<Round>();

        /// <summary>
        /// Scoped deadline: creating a Round makes it current, and disposing it restores the round
        /// that was current before. Rounds must be disposed in reverse order of creation, or the
        /// AsyncLocal is restored to the wrong round.
        /// </summary>
        internal sealed class Round : IDisposable
        {
            internal readonly CancellationTokenSource Cancellation
                = new CancellationTokenSource();
            internal readonly CancellationToken Token;
            /// <summary>
            /// Becomes true once the CancelAfter deadline passes, even while the round is still
            /// current.
            /// </summary>
            internal bool Expired { get { return Cancellation.IsCancellationRequested; } }
            private readonly Round previous;
            internal Round(int milliseconds)
            {
                previous = currentRound.Value;
                Token = Cancellation.Token;
                currentRound.Value = this;
                // The timer starts after the round is installed, so a very short deadline still
                // applies to this round.
                Cancellation.CancelAfter(milliseconds);
            }
            public void Dispose()
            {
                currentRound.Value = previous;
                Cancellation.Dispose();
            }
        }
        /// <summary>
        /// Makes WinForms route UI-thread exceptions to Application.ThreadException instead of
        /// showing its default dialog. WinForms only allows this before the thread creates any
        /// window.
        /// </summary>
        internal static void PrepareUiThreadExceptionMode()
        {
            if (exceptionModePrepared)
            {
                return;
            }
            System.Windows.Forms.Application.SetUnhandledExceptionMode(
                UnhandledExceptionMode.CatchException);
            exceptionModePrepared = true;
        }
        internal static Round BeginRound(int milliseconds)
        {
            return new Round(milliseconds);
        }
        /// <summary>
        /// Runs operation with no current round, so a round created inside it is not linked to the
        /// caller's deadline. The caller's value is restored once operation returns its task, which
        /// is after the operation's synchronous part has run.
        /// </summary>
        internal static Task OutsideRound(Func<Task> operation)
        {
            Round previous = currentRound.Value;
            currentRound.Value = null;
            try
            {
                return operation();
            }
            finally
            {
                currentRound.Value = previous;
            }
        }
        /// <summary>
        /// Starts a fresh round of the given length that is not cut short by any outer round.
        /// </summary>
        internal static Task RunIndependentRoundAsync(
            Func<Task> operation, int milliseconds)
        {
            if (operation == null) throw new ArgumentNullException("operation");
            if (milliseconds <= 0) throw new ArgumentOutOfRangeException("milliseconds");
            return OutsideRound(delegate { return RunOwnedRoundAsync(operation, milliseconds); });
        }
        /// <summary>
        /// Being async, the round set here stays inside this method's flow and does not change the
        /// caller's current round.
        /// </summary>
        private async static Task RunOwnedRoundAsync(
            Func<Task> operation, int milliseconds)
        {
            using (Round round = BeginRound(milliseconds))
            {
                await operation();
            }
        }
        /// <summary>
        /// Token of the current round, or None when no round is active, so the helpers below work
        /// with or without a round.
        /// </summary>
        internal static CancellationToken RoundToken
        {
            get
            {
                Round round = currentRound.Value;
                return round != null
                    ? round.Token : CancellationToken.None;
            }
        }
        internal static Task DelayAsync(int milliseconds)
        {
            return Task.Delay(milliseconds, BrowserStability.RoundToken);
        }
        internal static Task DelayAsync(TimeSpan delay)
        {
            return Task.Delay(delay, BrowserStability.RoundToken);
        }
        /// <summary>
        /// Ends on whichever comes first: the given token or the current round.
        /// </summary>
        internal static Task DelayAsync(
            int milliseconds, CancellationToken token)
        {
            return DelayLinkedAsync(milliseconds, token);
        }

        private async static Task DelayLinkedAsync(
            int milliseconds, CancellationToken token)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, BrowserStability.RoundToken))
                await Task.Delay(milliseconds, linked.Token);
        }

        /// <summary>
        /// logRoot and the ignored-exception sink are updated on every call, but the global
        /// handlers are attached only on the first call.
        /// </summary>
        internal static void Initialize(string dataRoot)
        {
            logRoot = Path.Combine(dataRoot, "logs");
            IgnoredExceptionLog.UseSink(Log);
            if (Interlocked.Exchange(ref registered, 1) != 0)
            {
                return;
            }
            PrepareUiThreadExceptionMode();
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e)
            {
                Log("UI.ThreadException", e.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
            {
                Log(e.IsTerminating ? "AppDomain.Terminating" : "AppDomain.Unhandled",
                    e.ExceptionObject as Exception);
            };
            // Logs the fault and then marks it observed, so the runtime takes no further action on
            // it.
            TaskScheduler.UnobservedTaskException += delegate(object sender, UnobservedTaskExceptionEventArgs e)
            {
                Log("Task.Unobserved", e.Exception);
                e.SetObserved();
            };
        }

        /// <summary>
        /// Strips query strings from http(s) URLs and masks credential-like key/value pairs. For
        /// example, "password: abc" becomes "password=[redacted]". The result is then cut to 12000
        /// characters.
        /// </summary>
        internal static string Redact(string text)
        {
            text = text ?? "";
            // Everything after the first '?' up to the next whitespace is replaced.
            text = Regex.Replace(text, @"(?i)(https?://[^\s?]+)\?[^\s]+", "$1?[redacted]");
            text = Regex.Replace(text,
                @"(?i)(authorization|cookie|password|passwd|access_token|refresh_token|token|csrf|secret)\s*[:=]\s*[^\r\n,;]+",
                "$1=[redacted]");
            return text.Length > 12000 ? text.Substring(0, 12000) : text;
        }

        /// <summary>
        /// Appends one timestamped entry to crash_yyyyMMdd.log under logRoot. A null error is
        /// written as "unknown", which covers a non-Exception ExceptionObject. Logging failures are
        /// passed to IgnoredExceptionLog and are never rethrown.
        /// </summary>
        internal static void Log(string operation, Exception error)
        {
            try
            {
                if (string.IsNullOrEmpty(logRoot)) return;
                string line = DateTime.Now.ToString("O") + " " + operation
                              + " " + (error == null
                                  ? "unknown"
                                  : error.GetType().Name + ": " + error.Message
                                    + "\r\n" + error.StackTrace)
                              + "\r\n";
                lock (logLock)
                {
                    Directory.CreateDirectory(logRoot);
                    File.AppendAllText(Path.Combine(logRoot,
                        "crash_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        Redact(line), Encoding.UTF8);
                }
            }
            catch (Exception ex) { IgnoredExceptionLog.Write(ex, "BrowserStability.cs:100 BrowserStability.Log", null); }
        }

        /// <summary>
        /// Attaches a logging continuation that runs only if the task faults. Successful or
        /// cancelled tasks are not logged.
        /// </summary>
        internal static void Observe(Task task, string operation)
        {
            if (task == null) return;
            task.ContinueWith(delegate(Task t) { Log(operation, t.Exception); },
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Reuses the non-generic wait for the timeout and cancellation checks, then awaits the
        /// task to get its result or rethrow its fault.
        /// </summary>
        internal static async Task<T> WithTimeout<T>(Task<T> task, int milliseconds,
            CancellationToken token = default(CancellationToken))
        {
            await WithTimeout((Task)task, milliseconds, token);
            token.ThrowIfCancellationRequested();
            return await task;
        }
        /// <summary>
        /// Races task against a delay of the given length. The delay's token is linked to the
        /// caller's token, the current round and a private source. Cancelling either outer token
        /// ends the delay at once, so cancellation is reported as OperationCanceledException and
        /// not as a timeout. Example: 30000 ms with neither token cancelled gives a
        /// TimeoutException that says 30 seconds.
        /// </summary>
        internal static async Task WithTimeout(Task task, int milliseconds,
            CancellationToken token = default(CancellationToken))
        {
            if (task == null) throw new ArgumentNullException("task");
            using (var cancellation = new CancellationTokenSource())
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, BrowserStability.RoundToken, cancellation.Token))
            {
                Task timeout = Task.Delay(milliseconds, linked.Token);
                Task completed = await Task.WhenAny(task, timeout);
                // A task that finished while a token was also cancelled is still treated as
                // cancelled.
                if (completed != task || token.IsCancellationRequested || BrowserStability.RoundToken.IsCancellationRequested)
                {
                    // The abandoned task may still fault later, so its fault is logged instead of
                    // going unobserved.
                    Observe(task, "late-browser-operation");
                    token.ThrowIfCancellationRequested();
                    BrowserStability.RoundToken.ThrowIfCancellationRequested();
                    throw new TimeoutException("浏览器操作超过 " + (milliseconds / 1000)
                        + " 秒，本轮已停止，请重试。");
                }
                // Stops the delay timer once the task has won the race.
                cancellation.Cancel();
                await task;
            }
        }
        /// <summary>
        /// Per-browser state. Stopped is cancelled on invalidation. Pending holds started calls
        /// under its own lock. Closing is the single shared close task. Notified limits the
        /// Invalidated callback to one call.
        /// </summary>
        internal sealed class Lifetime
        {
            internal readonly CancellationTokenSource Stopped
                = new CancellationTokenSource();
            internal readonly HashSet<Task> Pending = new HashSet<Task>();
            internal Task Closing;
            internal Action<string> Invalidated;
            internal readonly List<Action> Detach = new List<Action>();
            internal bool Notified;
        }
        /// <summary>
        /// Weak keys let a Lifetime be collected together with its CoreWebView2, with no explicit
        /// removal.
        /// </summary>
        private static readonly ConditionalWeakTable<CoreWebView2, Lifetime> lifetimes
            = new ConditionalWeakTable<CoreWebView2, Lifetime>();

        private static Lifetime Life(CoreWebView2 core)
        {
            return lifetimes.GetValue(core, delegate(CoreWebView2 _) { return new Lifetime(); });
        }

        /// <summary>
        /// A null core is ignored here, but TrackDetach and Life expect a non-null core.
        /// </summary>
        internal static void Register(CoreWebView2 core, Action<string> invalidated)
        {
            if (core != null) Life(core).Invalidated = invalidated;
        }
        internal static void TrackDetach(CoreWebView2 core, Action detach)
        {
            Life(core).Detach.Add(detach);
        }
        /// <summary>
        /// Cancels Stopped, so later Run calls fail at once. It then runs and clears the detach
        /// callbacks, logging each failure, so one failing detach does not skip the rest.
        /// </summary>
        internal static void Invalidate(CoreWebView2 core)
        {
            if (core == null) return;
            Lifetime life = Life(core);
            if (!life.Stopped.IsCancellationRequested) life.Stopped.Cancel();
            // ToArray lets a detach callback change the list without breaking the loop.
            foreach (Action detach in life.Detach.ToArray())
            {
                try { detach(); } catch (Exception ex) { Log("detach-browser-event", ex); }
            }
            life.Detach.Clear();
        }

        /// <summary>
        /// Refuses to start on an invalidated browser or an expired round. Otherwise it records the
        /// call in Pending and waits up to ScriptTimeoutMs.
        /// </summary>
        private static async Task<T> Run<T>(CoreWebView2 core, Func<Task<T>> start)
        {
            Lifetime life = BrowserStability.Life(core);
            life.Stopped.Token.ThrowIfCancellationRequested();
            BrowserStability.RoundToken.ThrowIfCancellationRequested();
            Task<T> operation = start();
            lock (life.Pending) life.Pending.Add(operation);
            try
            {
                return await WithTimeout(operation, ScriptTimeoutMs, life.Stopped.Token);
            }
            catch (Exception ex)
            {
                // Only a timeout or an expired round invalidates the browser. Cancellation through
                // Stopped alone does not trigger it again.
                if (ex is TimeoutException || BrowserStability.RoundToken.IsCancellationRequested)
                {
                    if (!life.Notified)
                    {
                        life.Notified = true;
                        BrowserStability.Invalidate(core);
                        if (life.Invalidated != null)
                        {
                            try { life.Invalidated("页面请求超时，待重试"); }
                            catch (Exception ignored) { BrowserStability.Log("invalidate-browser", ignored); }
                        }
                    }
                }
                throw;
            }
            finally
            {
                // A call still running after a timeout stays in Pending until it ends, so closing
                // can wait for it.
                if (operation.IsCompleted)
                {
                    lock (life.Pending) life.Pending.Remove(operation);
                }
                else
                {
                    BrowserStability.Observe(
                        BrowserStability.RemoveAfterCompletionAsync(life, operation),
                        "drain-browser-operation");
                }
            }
        }

        /// <summary>
        /// Waits for a call that was abandoned after a timeout, logs its fault, then removes it
        /// from Pending.
        /// </summary>
        private static async Task RemoveAfterCompletionAsync(
            Lifetime life, Task task)
        {
            try { await task; }
            catch (Exception ex) { BrowserStability.Log("late-script", ex); }
            finally { lock (life.Pending) life.Pending.Remove(task); }
        }

        internal static Task<string> ExecuteScriptWithTimeoutAsync(this CoreWebView2 core, string script)
        {
            return Run(core, delegate { return core.ExecuteScriptAsync(script); });
        }

        /// <summary>
        /// Works on the control's current CoreWebView2, which Run needs to be non-null.
        /// </summary>
        internal static Task<string> ExecuteScriptWithTimeoutAsync(this WebView2 view, string script)
        {
            return ExecuteScriptWithTimeoutAsync(view.CoreWebView2, script);
        }

        internal static Task<string> CallDevToolsProtocolMethodWithTimeoutAsync(
            this CoreWebView2 core, string method, string parameters)
        {
            return Run(core, delegate { return core.CallDevToolsProtocolMethodAsync(method, parameters); });
        }

        internal static async Task<CoreWebView2Environment> CreateEnvironmentAsync(
            string executable = null, string directory = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            return await ApplicationBrowserEnvironment.GetLegacyAsync(
                executable, directory, options);
        }

        /// <summary>
        /// Re-enters itself on the UI thread when needed, then creates the controller within
        /// CreationTimeoutMs. After that it restores login state and attaches the brand runtime.
        /// </summary>
        internal static async Task EnsureCoreWebView2WithTimeoutAsync(
            this WebView2 view, CoreWebView2Environment environment = null,
            CoreWebView2ControllerOptions options = null)
        {
            if (view.InvokeRequired)
            {
                await BrowserStability.OnUiAsync(view,
                    delegate
                    {
                        return BrowserStability.EnsureCoreWebView2WithTimeoutAsync(
                            view, environment, options);
                    });
                return;
            }
            ApplicationBrowserEnvironment.AttachController(view, environment);

            Task initialization = null;
            try
            {
                initialization = (options == null)
                    ? view.EnsureCoreWebView2Async(environment)
                    : view.EnsureCoreWebView2Async(environment, options);
                await WithTimeout(initialization, CreationTimeoutMs);
                if (EmailDevelopmentRuntime.Enabled)
                {
                    EmailDevelopmentRuntime.GuardBrowser(view.CoreWebView2, false);
                }
                // With no environment given, the controller is attached again with the environment
                // the control actually created.
                if (environment == null)
                {
                    ApplicationBrowserEnvironment.AttachController(
                        view, view.CoreWebView2.Environment);
                }
                await ApplicationBrowserEnvironment.RestoreLoginAsync(view);
                await BrandRuntimeWeb.AttachAsync(view.CoreWebView2);
            }
            catch
            {
                // 初始化可能在超时后才完成；此时等它结束再释放控件。
                if (initialization == null) view.Dispose();
                else Observe(DisposeAfterInitializationAsync(view, initialization),
                    "late-controller-initialization");
                throw;
            }
        }

        /// <summary>
        /// Disposes the control only after a late initialization has ended, so disposal does not
        /// race controller creation.
        /// </summary>
        private async static Task DisposeAfterInitializationAsync(
            WebView2 view, Task task)
        {
            try { await task; }
            catch (Exception ex) { IgnoredExceptionLog.Write(ex, "BrowserStability.cs:234 BrowserStability.DisposeAfterInitializationAsync", null); }
            finally { if (!view.IsDisposed) view.Dispose(); }
        }

        internal static Task CloseAsync(WebView2 view)
        {
            return CloseCoreAsync(view, true);
        }
        internal static Task CloseInvalidatedAsync(WebView2 view)
        {
            return CloseCoreAsync(view, false);
        }
        /// <summary>
        /// Idempotent per browser: later calls get the same Closing task. preserveLogin is true for
        /// CloseAsync and false for CloseInvalidatedAsync.
        /// </summary>
        private static Task CloseCoreAsync(WebView2 view, bool preserveLogin)
        {
            if (view == null || view.IsDisposed)
            {
                return Task.FromResult(true);
            }
            if (view.InvokeRequired)
            {
                return BrowserStability.OnUiAsync(view,
                    delegate { return CloseCoreAsync(view, preserveLogin); });
            }
            CoreWebView2 core = view.CoreWebView2;
            if (core == null)
            {
                view.Dispose();
                return Task.FromResult(true);
            }
            Lifetime life = Life(core);
            // A close already in progress or finished is reused, so the browser is drained and
            // disposed only once.
            if (life.Closing != null) return life.Closing;
            ApplicationBrowserEnvironment.ControllerClosing(view);
            // Invalidating before draining makes new script calls fail at once while pending ones
            // finish.
            Invalidate(core);
            life.Closing = DrainAndDisposeAsync(view, life, preserveLogin);
            return life.Closing;
        }
        /// <summary>
        /// Runs operation on the control's UI thread and completes when the async operation
        /// completes. A control that is already disposed gives an already-completed task.
        /// </summary>
        internal static Task OnUiAsync(Control control, Func<Task> operation)
        {
            if (control.IsDisposed)
            {
                return Task.FromResult(true);
            }
            if (!control.InvokeRequired)
            {
                return operation();
            }
            var result = new TaskCompletionSource<bool>();
            bool started = false;
            // If the control is disposed before the queued delegate starts, the task faults with
            // ObjectDisposedException instead of never completing.
            EventHandler disposed = delegate
            {
                if (!started)
                {
                    result.TrySetException(new ObjectDisposedException("browser owner"));
                }
            };
            control.Disposed += disposed;
            // The Disposed handler is removed however the task ends.
            result.Task.ContinueWith(delegate { control.Disposed -= disposed; },
                TaskScheduler.Default);
            try
            {
                control.BeginInvoke((Action)(async delegate
                {
                    try
                    {
                        // Set on the UI thread at the start, so disposal after this point no
                        // longer faults the task.
                        started = true;
                        await operation();
                        result.TrySetResult(true);
                    }
                    catch (Exception ex) { result.TrySetException(ex); }
                }));
            }
            catch (Exception ex)
            {
                result.TrySetException(ex);
            }
            return result.Task;
        }
        /// <summary>
        /// Also true once closing has begun, even after the close has finished.
        /// </summary>
        internal static bool HasPendingOperations(CoreWebView2 core)
        {
            if (core == null) return false;
            Lifetime life = Life(core);
            lock (life.Pending)
            {
                return life.Pending.Any(delegate(Task t) { return !t.IsCompleted; })
                       || life.Closing != null;
            }
        }

        /// <summary>
        /// Stops navigation, waits up to ScriptTimeoutMs for the calls pending at that moment, and
        /// optionally snapshots login. The finally block always records the environment and
        /// disposes the control.
        /// </summary>
        private async static Task DrainAndDisposeAsync(WebView2 view,
            Lifetime life, bool preserveLogin)
        {
            try
            {
                try
                {
                    view.CoreWebView2.Stop();
                }
                catch (Exception ex) { Log("stop-browser", ex); }
                Task drain;
                // Takes a copy under the lock. Calls added later are not waited for.
                lock (life.Pending) drain = Task.WhenAll(life.Pending.ToArray());
                if (await Task.WhenAny(drain, Task.Delay(ScriptTimeoutMs)) == drain)
                {
                    try
                    {
                        await drain;
                    }
                    catch (Exception ex) { Log("drain-browser", ex); }
                }
                else BrowserStability.Observe(drain, "disposed-browser-late-result");
                if (preserveLogin)
                {
                    try
                    {
                        await ApplicationBrowserEnvironment.PreserveLastControllerLoginAsync(view);
                    }
                    catch (Exception ex) { Log("closing-login-snapshot", ex); }
                }
            }
            finally { if (!view.IsDisposed) { if (view.CoreWebView2 != null) BrowserResourceRegistry.Remember(view.CoreWebView2.Environment); view.Dispose(); } }
        }
        /// <summary>
        /// Semaphore wait that also ends when the current round expires, by throwing
        /// OperationCanceledException.
        /// </summary>
        internal static async Task WaitStabilityAsync(this SemaphoreSlim gate, CancellationToken token = default(CancellationToken))
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, BrowserStability.RoundToken))
                await gate.WaitAsync(linked.Token);
        }
        /// <summary>
        /// Returns false if the timeout passes first. Cancellation of either token throws instead.
        /// </summary>
        internal static async Task<bool> WaitStabilityAsync(this SemaphoreSlim gate,
            int milliseconds, CancellationToken token = default(CancellationToken))
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, BrowserStability.RoundToken))
                return await gate.WaitAsync(milliseconds, linked.Token);
        }
        /// <summary>
        /// TimeSpan form of the timed wait, with the same false and cancellation behavior.
        /// </summary>
        internal static async Task<bool> WaitStabilityAsync(this SemaphoreSlim gate,
            TimeSpan timeout, CancellationToken token = default(CancellationToken))
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, BrowserStability.RoundToken))
                return await gate.WaitAsync(timeout, linked.Token);
        }
    }
}
