/*
 * Schedules read requests to the qianchuan.jinritemai.com web API per account and runs each one as
 * a fetch inside a WebView2 page. ReadAsync checks a request and adds a 90-second deadline.
 * Enqueue places the work in the account's AccountQueue and starts one DrainAsync loop for that
 * queue if none is running. DrainAsync chooses the next work by priority and age and limits
 * concurrency. CompleteWorkAsync runs RunAsync on the caller's SynchronizationContext, which
 * handles the session and login checks, the request budget, the cross-account slot limit, the
 * timeout, classification, the contract check and retries. The queues dictionary, every
 * AccountQueue field and activeAccounts are shared and are only changed under the sync lock;
 * ExecutePageAsync and BuildReadScript do the in-page fetch and return the response through a web
 * message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal static class QianchuanTransport
    {
        /// <summary>
        /// Enqueue rejects new work with QueueFull once this many items are waiting for one
        /// account.
        /// </summary>
        internal const int MaxWaitingPerAccount = 16;
        /// <summary>
        /// Cap on waiting items summed over every account; Enqueue recounts it on each call.
        /// </summary>
        internal const int MaxWaitingTotal = 128;
        /// <summary>
        /// One lock guards the queues dictionary, all mutable AccountQueue fields and
        /// activeAccounts.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Entries are created on demand by Enqueue, RecordWriteResponse and
        /// RecordPreparationFailure, and none of these methods remove them.
        /// </summary>
        private static readonly Dictionary<string, AccountQueue> queues = new Dictionary<string, AccountQueue>(StringComparer.Ordinal);
        /// <summary>
        /// One queued request, the context it must run on, and a global order number used to break
        /// ties between equal priorities.
        /// </summary>
        private sealed class Work
        {
            internal QianchuanReadRequest Request;
            internal SynchronizationContext Context;
            internal long Order;
            /// <summary>
            /// Starts when the Work is built, so CompleteWorkAsync can record how long the item sat
            /// in the queue.
            /// </summary>
            internal readonly System.Diagnostics.Stopwatch QueueClock = System.Diagnostics.Stopwatch.StartNew();
            /// <summary>
            /// RunContinuationsAsynchronously keeps the caller's awaiting code from running inline
            /// on the drain or completion thread that sets the result.
            /// </summary>
            internal TaskCompletionSource<QianchuanReadResult> Completion =
                new TaskCompletionSource<QianchuanReadResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        /// <summary>
        /// Per-account scheduling state; Running means a DrainAsync loop owns the queue, and
        /// ActiveRequests counts dispatched work that CompleteWorkAsync has not yet finished.
        /// </summary>
        private sealed class AccountQueue
        {
            internal bool Running;
            internal int ActiveRequests;
            /// <summary>
            /// Counts RunAsync attempts holding an execution slot; moving between 0 and 1 adjusts
            /// activeAccounts.
            /// </summary>
            internal int InFlight;
            /// <summary>
            /// True while the dispatched work cannot share the account with other requests;
            /// DrainAsync then admits nothing else.
            /// </summary>
            internal bool ExclusiveRunning;
            /// <summary>
            /// Sticky flag set when a response classifies as LoginExpired; only
            /// ResumeAfterVerifiedLogin clears it, and until then only authentication probes get
            /// through.
            /// </summary>
            internal bool LoginExpired;
            internal long Count;
            internal long Errors;
            internal long PreparationErrors;
            internal DateTime LastPreparationFailureUtc;
            internal QianchuanReadError LastError;
            internal readonly List<Work> Waiting = new List<Work>();
            /// <summary>
            /// Send timestamps; Snapshot trims entries older than one minute to report a per-minute
            /// rate.
            /// </summary>
            internal readonly Queue<DateTime> Sent = new Queue<DateTime>();
            /// <summary>
            /// The budget is built with the RequestsPerMinute setting current when the queue is
            /// created; later calls pass the then-current setting to it.
            /// </summary>
            internal QianchuanRequestBudget Budget = new QianchuanRequestBudget(DateTime.UtcNow,
                ControlConsoleOptions.Current.RequestsPerMinute);
        }
        /// <summary>
        /// Number of accounts that have at least one request in flight, limited by the
        /// ParallelAccounts option in RunAsync.
        /// </summary>
        private static int activeAccounts;
        /// <summary>
        /// Increasing counter that gives each Work its Order; RunAsync also takes its retry jitter
        /// from it.
        /// </summary>
        private static long sequence;
        /// <summary>
        /// Clears the expired-login block so queued reads for the account run again; a null account
        /// is looked up as "", and no queue is created if none exists.
        /// </summary>
        internal static void ResumeAfterVerifiedLogin(string account)
        {
            AccountQueue queue;
            lock (sync)
            {
                if (queues.TryGetValue(account ?? "", out queue)) queue.LoginExpired = false;
            }
        }
        /// <summary>
        /// Handle for an exclusive write slot from ReserveWriteAsync; the slot is held until the
        /// lease is disposed.
        /// </summary>
        internal sealed class DispatchLease : IDisposable
        {
            internal readonly TaskCompletionSource<QianchuanReadResult> Finished =
                new TaskCompletionSource<QianchuanReadResult>();
            /// <summary>
            /// Completing Finished lets the reservation's Execute return, so RunAsync finishes and
            /// DrainAsync can dispatch again; an undisposed lease keeps the account's queue
            /// blocked.
            /// </summary>
            public void Dispose()
            {
                Finished.TrySetResult(new QianchuanReadResult { Status = 200, Body = "{\"status_code\":0}" });
            }
        }
        /// <summary>
        /// Allowlist of API paths that may use this channel, compared ordinally with the request
        /// path after trailing slashes are removed.
        /// </summary>
        private static readonly HashSet<string> ReadPaths = new HashSet<string>(StringComparer.Ordinal)
        {
            "/ad/api/v1/account/finance/get_adv_balance",
            "/ad/api/v1/account/finance/get-adv-balance",
            "/ad/api/data/v1/common/statQuery",
            "/ad/api/pmc/v1/standard/get_summary_info",
            "/ad/api/pmc/v1/uni-promotion/ad/list-required",
            "/ad/api/pmc/v1/uni-promotion/ad/list-optional",
            "/ad/api/pmc/v1/uni-promotion/ad/list-summary",
            "/ad/api/creation/v1/ad/ad-detail-plus",
            "/ad/api/creation/v1/ad/ad-detail-basic",
            "/ad/api/creation/v1/ad/preCheckOperation",
            "/ad/api/creation/v1/material/get-video-play-info",
            "/ad/api/creation/material/video-list",
            "/ad/api/creation/material/auth-key",
            "/ad/api/creation/v1/material/check-text",
            "/ad/api/creation/v1/material/get-ebp-group-video-list",
            "/ad/api/pmc/v1/uni-promotion/material/list-required",
            "/ad/api/pmc/v1/uni-promotion/material/get-ad-material-counts"
        };
        /// <summary>
        /// Only the two plan-list endpoints qualify, and never for SingleDispatch requests;
        /// DrainAsync lets up to three of them run together for one account.
        /// </summary>
        internal static bool AllowsParallelPlanRead(QianchuanReadRequest request)
        {
            Uri uri;
            return !request.SingleDispatch && IsReadEndpoint(request.Url) &&
                Uri.TryCreate(request.Url, UriKind.Absolute, out uri) &&
                (uri.AbsolutePath == "/ad/api/pmc/v1/uni-promotion/ad/list-required" ||
                uri.AbsolutePath == "/ad/api/pmc/v1/uni-promotion/ad/list-optional");
        }
        /// <summary>
        /// Requires an absolute https URL on the exact host and an allowlisted path. For example,
        /// ".../common/statQuery/" matches after the trim, the query string is ignored because it
        /// is not part of AbsolutePath, and an http URL is rejected.
        /// </summary>
        internal static bool IsReadEndpoint(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                uri.Host != "qianchuan.jinritemai.com") return false;
            return ReadPaths.Contains(uri.AbsolutePath.TrimEnd('/'));
        }
        /// <summary>
        /// Contract check: true only when the body parses to a JSON object with a non-null "data"
        /// member; any parse error gives false.
        /// </summary>
        internal static bool HasDataContract(string body)
        {
            try
            {
                var value = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }.DeserializeObject(body);
                var fields = value as Dictionary<string, object>;
                return fields != null && fields.ContainsKey("data") && fields["data"] != null;
            }
            catch { return false; }
        }
        /// <summary>
        /// The checks below throw before any task exists, so callers see the exceptions
        /// synchronously rather than as a failed task.
        /// </summary>
        internal static Task<QianchuanReadResult> ReadAsync(QianchuanReadRequest request)
        {
            if (request == null || String.IsNullOrEmpty(request.AccountKey) || request.Execute == null ||
                request.IsCurrent == null)
                throw new ArgumentException("读取请求缺少账户、执行器或会话校验。");
            if (!IsReadEndpoint(request.Url))
                throw new InvalidOperationException("该地址不允许进入千川只读重试通道。");
            // Re-verifying a login is allowed only as a plain GET to the hyphenated balance path.
            // IsReadEndpoint has already parsed the URL, so new Uri cannot fail here.
            if (request.AuthenticationProbe && (request.Method != "GET" || request.SingleDispatch ||
                new Uri(request.Url).AbsolutePath != "/ad/api/v1/account/finance/get-adv-balance"))
                throw new InvalidOperationException("重新登录核验仅允许余额只读接口。");
            return ReadWithDeadlineAsync(request);
        }
        /// <summary>
        /// Limits the whole read to 90 seconds, including time spent queued, by swapping the
        /// request's token for a linked one that RunAsync and the queue-removal callback both
        /// observe.
        /// </summary>
        private static async Task<QianchuanReadResult> ReadWithDeadlineAsync(QianchuanReadRequest request)
        {
            var token = request.Cancellation;
            using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                bounded.CancelAfter(90000);
                request.Cancellation = bounded.Token;
                var queued = Enqueue(request);
                // The infinite delay finishes only when the bounded token is cancelled, so the
                // first task to finish shows whether the queued work or the deadline came first.
                var first = await Task.WhenAny(queued, Task.Delay(Timeout.Infinite, bounded.Token));
                if (first != queued)
                {
                    // The queued task keeps running and is only observed. If the work is still
                    // waiting, its cancellation callback removes it; a cancelled caller token
                    // reports Cancelled, otherwise the 90-second limit reports Timeout.
                    BrowserStability.Observe(queued, "cancelled-queued-read");
                    return Failure(token.IsCancellationRequested
                        ? QianchuanReadError.Cancelled : QianchuanReadError.Timeout);
                }
                return await queued;
            }
        }
        /// <summary>
        /// Uses the account queue as a mutex for writes: a Manual-priority SingleDispatch item
        /// whose Execute signals the lease and then waits on it. When UnifiedReads is off, a lease
        /// is returned at once without queuing.
        /// </summary>
        internal static async Task<DispatchLease> ReserveWriteAsync(string account,
            Func<bool> current, CancellationToken token)
        {
            if (!ControlConsoleOptions.Current.UnifiedReads) return new DispatchLease();
            var acquired = new TaskCompletionSource<DispatchLease>();
            var lease = new DispatchLease();
            // SingleDispatch makes AllowsParallelPlanRead false, so DrainAsync runs this item with
            // no other request on the account, and RunAsync applies no timeout to it.
            var reservation = Enqueue(new QianchuanReadRequest
            {
                AccountKey = account,
                Priority = QianchuanRequestPriority.Manual,
                IsCurrent = current,
                Cancellation = token,
                SingleDispatch = true,
                Execute = ignored => { acquired.TrySetResult(lease); return lease.Finished.Task; }
            });
            // If the reservation finishes before Execute ran, the item was refused or failed
            // before dispatch (queue full, cancelled, login expired, stale session and similar),
            // and its message becomes the exception.
            var first = await Task.WhenAny(acquired.Task, reservation);
            if (first != acquired.Task)
            {
                var result = await reservation;
                throw new InvalidOperationException(result.Message);
            }
            // After the slot is acquired, the reservation keeps running until the lease is
            // disposed, so it is only observed.
            BrowserStability.Observe(reservation, "single-write-dispatch");
            return await acquired.Task;
        }
        /// <summary>
        /// Captures the caller's SynchronizationContext so the request later runs back on that
        /// context, which the WebView2 calls need.
        /// </summary>
        private static Task<QianchuanReadResult> Enqueue(QianchuanReadRequest request)
        {
            AccountQueue queue;
            var item = new Work { Request = request, Context = SynchronizationContext.Current,
                Order = Interlocked.Increment(ref sequence) };
            bool run;
            Task<QianchuanReadResult> completion;
            lock (sync)
            {
                if (!queues.TryGetValue(request.AccountKey, out queue))
                    queues[request.AccountKey] = queue = new AccountQueue();
                // Both limits are checked under the lock together with the add, so concurrent
                // callers cannot push past either cap.
                if (queue.Waiting.Count >= MaxWaitingPerAccount ||
                    queues.Values.Sum(q => q.Waiting.Count) >= MaxWaitingTotal)
                    return Task.FromResult(Failure(QianchuanReadError.QueueFull));
                queue.Waiting.Add(item);
                // Only the caller that finds no running drain starts one. Running is set and
                // cleared under the same lock as the drain's empty check, so no item is left
                // without a drain.
                run = !queue.Running;
                queue.Running = true;
            }
            // Registered after the lock; if the token is already cancelled, the callback runs at
            // once and removes the item again.
            completion = WaitForQueuedWorkAsync(queue, item);
            if (run) BrowserStability.Observe(BrowserStability.OutsideRound(() => DrainAsync(queue)),
                "transport-queue");
            return completion;
        }
        /// <summary>
        /// Cancellation fails the work only while it is still waiting; once DrainAsync has removed
        /// it, Remove returns false and the result comes from RunAsync instead.
        /// </summary>
        private static async Task<QianchuanReadResult> WaitForQueuedWorkAsync(AccountQueue queue, Work item)
        {
            using (item.Request.Cancellation.Register(() =>
            {
                bool waiting;
                lock (sync) waiting = queue.Waiting.Remove(item);
                if (waiting) item.Completion.TrySetResult(Failure(QianchuanReadError.Cancelled));
            }))
                return await item.Completion.Task.ConfigureAwait(false);
        }
        /// <summary>
        /// The first delay makes sure Enqueue returns before the loop starts, and
        /// ConfigureAwait(false) keeps the loop off the caller's context. The loop exits only when
        /// nothing is waiting or active.
        /// </summary>
        private static async Task DrainAsync(AccountQueue queue)
        {
            await Task.Delay(1).ConfigureAwait(false);
            while (true)
            {
                Work work;
                int wait;
                lock (sync)
                {
                    if (queue.Waiting.Count == 0 && queue.ActiveRequests == 0)
                    {
                        queue.Running = false;
                        return;
                    }
                    work = null;
                    if (queue.Waiting.Count > 0)
                        work = queue.Waiting.OrderBy(x => x.Request.Priority).ThenBy(x => x.Order).First();
                    // At most three active. While any are active, a new item joins only if nothing
                    // exclusive is running and it is itself a parallel plan read: a list-optional
                    // read joins a running list-required read, but a statQuery read waits until
                    // ActiveRequests reaches 0.
                    if (work != null && (queue.ActiveRequests >= 3 ||
                        (queue.ActiveRequests > 0 && (queue.ExclusiveRunning ||
                        !AllowsParallelPlanRead(work.Request)))))
                        work = null;
                    // Cancelled work, an expired login, or Visible-or-higher work during cooldown
                    // is dispatched without a budget wait, so RunAsync can return its failure at
                    // once. Other work asks the budget how long to wait.
                    wait = work == null || work.Request.Cancellation.IsCancellationRequested ||
                        queue.LoginExpired ||
                        (work.Request.Priority >= QianchuanRequestPriority.Visible &&
                            queue.Budget.CooldownUntil > DateTime.UtcNow) ? 0 :
                        queue.Budget.WaitMilliseconds(DateTime.UtcNow,
                            ControlConsoleOptions.Current.RequestsPerMinute, false);
                    if (wait == 0 && work != null)
                    {
                        queue.Waiting.Remove(work);
                        queue.ActiveRequests++;
                        // Set from the item just dispatched; a parallel read can only join when
                        // this was already false.
                        queue.ExclusiveRunning = !AllowsParallelPlanRead(work.Request);
                    }
                }
                // Nothing is eligible yet: poll again in 25 ms.
                if (work == null) { await Task.Delay(25).ConfigureAwait(false); continue; }
                // Sleeps at most 250 ms before choosing again, because a higher-priority item may
                // arrive meanwhile.
                if (wait > 0) { await Task.Delay(Math.Min(wait, 250)).ConfigureAwait(false); continue; }
                // Not awaited, so the loop can dispatch parallel plan reads next to this one.
                BrowserStability.Observe(CompleteWorkAsync(queue, work), "transport-dispatch");
            }
        }
        /// <summary>
        /// Always completes the work's task, turning exceptions into Cancelled or Network results.
        /// The finally releases the active count, and clearing ExclusiveRunning at zero is what
        /// lets DrainAsync dispatch again.
        /// </summary>
        private static async Task CompleteWorkAsync(AccountQueue queue, Work work)
        {
            try
            {
                if (work.Request.Perf != null)
                    work.Request.Perf.RecordElapsed("request_queue_wait", work.Request.PerfKind,
                        work.QueueClock.ElapsedMilliseconds);
                QianchuanReadResult metric;
                try
                {
                    metric = await OnContextAsync(work.Context, () => RunAsync(queue, work.Request));
                }
                catch (OperationCanceledException) { metric = Failure(QianchuanReadError.Cancelled); }
                catch (Exception exception)
                {
                    BrowserStability.Log("transport-queue-request", exception);
                    metric = Failure(QianchuanReadError.Network);
                }
                work.Completion.TrySetResult(metric);
            }
            finally
            {
                lock (sync)
                {
                    queue.ActiveRequests--;
                    if (queue.ActiveRequests == 0) queue.ExclusiveRunning = false;
                }
            }
        }
        /// <summary>
        /// Runs inline when there is no captured context or it is already current; otherwise it
        /// posts to that context and carries success, cancellation or failure back through a
        /// TaskCompletionSource.
        /// </summary>
        private static Task<T> OnContextAsync<T>(SynchronizationContext context, Func<Task<T>> operation)
        {
            if (context == null || ReferenceEquals(context, SynchronizationContext.Current))
                return operation();
            var result = new TaskCompletionSource<T>();
            context.Post(async ignored =>
            {
                try { result.TrySetResult(await operation()); }
                catch (OperationCanceledException) { result.TrySetCanceled(); }
                catch (Exception exception) { result.TrySetException(exception); }
            }, null);
            return result.Task;
        }
        /// <summary>
        /// Up to three attempts, each one: login, session and cooldown checks, budget wait,
        /// execution slot, execute, classify, contract check. Then bookkeeping and the retry
        /// decision.
        /// </summary>
        private static async Task<QianchuanReadResult> RunAsync(AccountQueue queue, QianchuanReadRequest request)
        {
            var token = request.Cancellation;
            QianchuanReadResult metric = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                token.ThrowIfCancellationRequested();
                bool loginExpired;
                // Authentication probes pass an expired login, since they are how a new login gets
                // verified.
                lock (sync) loginExpired = queue.LoginExpired && !request.AuthenticationProbe;
                if (loginExpired)
                    return Failure(QianchuanReadError.LoginExpired);
                if (!request.IsCurrent()) return Failure(QianchuanReadError.StaleSession);
                if (request.Priority >= QianchuanRequestPriority.Visible && IsCooling(queue))
                    return Failure(QianchuanReadError.CoolingDown);
                // Polls the budget at most once a second and re-checks the session after each
                // sleep, so a switched account stops waiting.
                using (QianchuanSyncPerf.Measure(request.Perf, "request_budget_wait", request.PerfKind))
                while (true)
                {
                    int wait;
                    lock (sync)
                        wait = queue.Budget.WaitMilliseconds(DateTime.UtcNow,
                            ControlConsoleOptions.Current.RequestsPerMinute, true);
                    if (wait == 0) break;
                    await Task.Delay(Math.Min(wait, 1000), token);
                    if (!request.IsCurrent()) return Failure(QianchuanReadError.StaleSession);
                }
                bool acquired = false;
                try
                {
                    // An account that already has a request in flight may always add more; a new
                    // account waits in 25 ms steps while activeAccounts equals ParallelAccounts.
                    // With ParallelAccounts=2 and accounts A and B in flight, a read for C waits,
                    // but a second read for A proceeds.
                    using (QianchuanSyncPerf.Measure(request.Perf, "request_slot_wait", request.PerfKind))
                    while (true)
                    {
                        lock (sync)
                        {
                            if (queue.InFlight > 0 ||
                                activeAccounts < ControlConsoleOptions.Current.ParallelAccounts)
                            {
                                if (queue.InFlight++ == 0) activeAccounts++;
                                acquired = true;
                            }
                        }
                        if (acquired) break;
                        await Task.Delay(25, token);
                    }
                    // State is re-checked after the slot wait, since the login or session may have
                    // changed meanwhile.
                    token.ThrowIfCancellationRequested();
                    bool expiredNow;
                    lock (sync) expiredNow = queue.LoginExpired && !request.AuthenticationProbe;
                    if (expiredNow) return Failure(QianchuanReadError.LoginExpired);
                    if (!request.IsCurrent()) return Failure(QianchuanReadError.StaleSession);
                    // Recorded just before sending; Count and Sent feed Snapshot.
                    lock (sync) { queue.Sent.Enqueue(DateTime.UtcNow); queue.Count++; }
                    if (request.SingleDispatch)
                    {
                        metric = await request.Execute(token);
                    }
                    else
                    using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // Twenty-second limit applied both through the linked token and through
                        // WithTimeout. A cancellation caused only by the limit becomes Timeout,
                        // while a cancelled caller token rethrows and ends as Cancelled.
                        bounded.CancelAfter(20000);
                        try
                        {
                            using (QianchuanSyncPerf.Measure(request.Perf, "request_execute", request.PerfKind))
                                metric = await BrowserStability.WithTimeout(request.Execute(bounded.Token), 20000, token);
                        }
                        catch (OperationCanceledException)
                        {
                            if (token.IsCancellationRequested) throw;
                            metric = Failure(QianchuanReadError.Timeout);
                        }
                        finally { bounded.Cancel(); }
                    }
                    if (!request.IsCurrent()) return Failure(QianchuanReadError.StaleSession);
                    // Only results marked successful are classified, on the thread pool so large
                    // JSON bodies are parsed off the captured context; Classify writes Error and
                    // Message into the same result object.
                    if (metric.Success)
                    {
                        var response = metric;
                        await Task.Run(() => response.Error = Classify(response.Status, response.Body,
                            response.Url, out response.Message));
                    }
                    token.ThrowIfCancellationRequested();
                    if (!request.IsCurrent()) return Failure(QianchuanReadError.StaleSession);
                    // A LoginExpired response marks the account. If another request marked it
                    // meanwhile, this result is replaced so no data slips through after expiry
                    // (probes are exempt).
                    lock (sync)
                    {
                        if (metric.Error == QianchuanReadError.LoginExpired)
                            queue.LoginExpired = true;
                        else if (queue.LoginExpired && !request.AuthenticationProbe)
                            metric = Failure(QianchuanReadError.LoginExpired);
                    }
                    if (metric.Success && request.Contract != null)
                    {
                        var readBody = metric.Body;
                        bool contract = await Task.Run(() => request.Contract(readBody));
                        token.ThrowIfCancellationRequested();
                        if (!request.IsCurrent()) return Failure(QianchuanReadError.StaleSession);
                        // A failed contract keeps the HTTP status but drops the body, so callers
                        // keep their previous data.
                        if (!contract) metric = new QianchuanReadResult
                        {
                            Status = metric.Status,
                            Error = QianchuanReadError.ContractChanged,
                            Message = Describe(QianchuanReadError.ContractChanged)
                        };
                    }
                    // Failed reads are logged as a structural summary from SafeResponseShape, not
                    // as the raw body.
                    if (!request.SingleDispatch && !metric.Success)
                    {
                        var failed = metric;
                        await Task.Run(() => BrowserStability.Log("read-response-shape " + failed.Error,
                            new InvalidOperationException(SafeResponseShape(request.Url, failed.Status, failed.Body))));
                    }
                }
                catch (OperationCanceledException) { return Failure(QianchuanReadError.Cancelled); }
                catch (TimeoutException) { metric = Failure(QianchuanReadError.Timeout); }
                catch (Exception exception)
                {
                    BrowserStability.Log("transport-read", exception);
                    metric = Failure(QianchuanReadError.Network);
                }
                finally
                {
                    // Released in finally so that the early returns inside the try also free the
                    // slot and, at zero, the account's activeAccounts place.
                    if (acquired)
                        lock (sync) { if (--queue.InFlight == 0) activeAccounts--; }
                }
                metric.Attempts = attempt + 1;
                // Write reservations skip error and budget bookkeeping; RecordWriteResponse is a
                // separate entry point that updates the same counters.
                if (request.SingleDispatch) return metric;
                lock (sync)
                {
                    queue.LastError = metric.Error;
                    if (!metric.Success) queue.Errors++;
                    // Every read outcome, success included, is reported to the budget.
                    queue.Budget.Complete(metric.Error, DateTime.UtcNow);
                }
                // Retries only a rate-limit result or a timeout on a summary POST read. Probes,
                // the third attempt, and Visible-or-higher work while the account cools are
                // returned as they are.
                if (request.SingleDispatch || request.AuthenticationProbe || metric.Success || attempt == 2 ||
                    !(Retryable(metric) || IsSummaryTimeoutRetry(request, metric)) ||
                    (IsCooling(queue) && request.Priority >= QianchuanRequestPriority.Visible))
                    return metric;
                // Backoff is 2000·2^attempt ms plus 0–250 ms of jitter from the sequence counter:
                // 2000–2250 ms after attempt 0 and 4000–4250 ms after attempt 1.
                using (QianchuanSyncPerf.Measure(request.Perf, "request_retry_wait", request.PerfKind))
                    await Task.Delay(2000 * (1 << attempt) +
                        (int)(Interlocked.Read(ref sequence) % 251), token);
            }
            return metric;
        }
        private static bool IsCooling(AccountQueue queue)
        {
            lock (sync) return queue.Budget.CooldownUntil > DateTime.UtcNow;
        }
        /// <summary>
        /// Cooldown check by account key for callers outside the class; a null or unknown key gives
        /// false without creating a queue.
        /// </summary>
        internal static bool IsCooling(string key)
        {
            AccountQueue queue;
            lock (sync) return queues.TryGetValue(key ?? "", out queue) &&
                queue.Budget.CooldownUntil > DateTime.UtcNow;
        }
        internal static bool Retryable(QianchuanReadResult result)
        {
            return result.Error == QianchuanReadError.RateLimited;
        }
        /// <summary>
        /// Summary reads also retry on timeout, but probes and SingleDispatch requests never do.
        /// </summary>
        internal static bool IsSummaryTimeoutRetry(
            QianchuanReadRequest request, QianchuanReadResult result)
        {
            return result.Error == QianchuanReadError.Timeout &&
                !request.SingleDispatch && !request.AuthenticationProbe &&
                IsSummaryRead(request.Url, request.Method);
        }
        /// <summary>
        /// True only for POST requests to the three summary paths; IsReadEndpoint runs first, so
        /// new Uri cannot throw.
        /// </summary>
        internal static bool IsSummaryRead(string url, string method)
        {
            if (method != "POST" || !IsReadEndpoint(url)) return false;
            switch (new Uri(url).AbsolutePath)
            {
                case "/ad/api/data/v1/common/statQuery":
                case "/ad/api/pmc/v1/standard/get_summary_info":
                case "/ad/api/pmc/v1/uni-promotion/ad/list-summary":
                    return true;
                default: return false;
            }
        }
        /// <summary>
        /// Builds a failure with the error's text; Status stays 0 and Body stays unset.
        /// </summary>
        internal static QianchuanReadResult Failure(QianchuanReadError error)
        {
            return new QianchuanReadResult { Error = error, Message = Describe(error) };
        }
        /// <summary>
        /// User-facing status text for each error; BusinessError and any value not listed fall to
        /// the default text.
        /// </summary>
        internal static string Describe(QianchuanReadError error)
        {
            switch (error)
            {
                case QianchuanReadError.None: return "正常";
                case QianchuanReadError.LoginExpired: return "千川登录失效，已停止更新，请重新登录";
                case QianchuanReadError.NeedVerification: return "千川需要安全验证，已停止更新";
                case QianchuanReadError.InteractionRequired: return "请打开千川完成登录或选择账户";
                case QianchuanReadError.RateLimited: return "千川请求限流，已进入冷却";
                case QianchuanReadError.AccessDenied: return "千川接口无权限，已停止更新";
                case QianchuanReadError.ContractChanged: return "千川接口格式变化，保留旧数据";
                case QianchuanReadError.Network: return "千川网络异常，待重试";
                case QianchuanReadError.Timeout: return "千川读取超时，待重试";
                case QianchuanReadError.PageNotReady: return "千川读取页面未就绪，请求尚未发出，待重建";
                case QianchuanReadError.ShopAuthorizationDenied: return "店铺使用授权被拒绝，已暂停同步，请重新选择店铺";
                case QianchuanReadError.StaleSession: return "账户或会话已变化，已丢弃旧响应";
                case QianchuanReadError.CoolingDown: return "账户冷却中，已暂停自动更新";
                case QianchuanReadError.Cancelled: return "读取已取消";
                case QianchuanReadError.QueueFull: return "同步队列已满，保留旧数据，请稍后重试";
                default: return "千川业务读取失败，待重试";
            }
        }
        /// <summary>
        /// Builds a JSON summary of a response that records types and sizes rather than content:
        /// the path only when it is allowlisted, the HTTP status, the body length, the types of
        /// known fields and a numeric business code. For {"code":"0","data":{"list":[]}} it gives
        /// bodyType object, code as string, data as object, businessCode 0 and list as array.
        /// </summary>
        internal static string SafeResponseShape(string url, int status, string body)
        {
            var root = new Dictionary<string, object>();
            Uri uri;
            root["path"] = IsReadEndpoint(url) && Uri.TryCreate(url, UriKind.Absolute, out uri) ?
                uri.AbsolutePath : "unrecognized";
            root["httpStatus"] = status;
            root["characters"] = (body ?? "").Length;
            try
            {
                var json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                var value = json.DeserializeObject(body ?? "");
                root["bodyType"] = ShapeType(value);
                var fields = value as Dictionary<string, object>;
                if (fields != null)
                {
                    var rootFields = new Dictionary<string, string>();
                    foreach (var key in new[] { "status_code", "code", "message", "msg", "status_msg",
                        "data", "BaseResp", "base_resp" })
                        if (fields.TryGetValue(key, out value)) rootFields[key] = ShapeType(value);
                    root["knownRootFields"] = rootFields;
                    object code; long businessCode;
                    // String codes such as "0" are accepted because the value is formatted and
                    // then parsed.
                    if ((fields.TryGetValue("status_code", out code) || fields.TryGetValue("code", out code)) &&
                        Int64.TryParse(Convert.ToString(code, CultureInfo.InvariantCulture), out businessCode))
                        root["businessCode"] = businessCode;
                    var dataFields = new Dictionary<string, string>();
                    object dataValue;
                    var data = fields.TryGetValue("data", out dataValue) ?
                        dataValue as Dictionary<string, object> : null;
                    if (data != null)
                        foreach (var key in new[] { "adInfos", "sessionId", "sessionID", "moduleErrors", "list", "rows", "total" })
                            if (data.TryGetValue(key, out value)) dataFields[key] = ShapeType(value);
                    root["knownDataFields"] = dataFields;
                }
            }
            catch { root["bodyType"] = String.IsNullOrWhiteSpace(body) ? "empty" : "non-json"; }
            return new JavaScriptSerializer().Serialize(root);
        }
        /// <summary>
        /// JavaScriptSerializer returns dictionaries for objects and arrays as lists; any other
        /// non-string, non-bool value is taken to be a number.
        /// </summary>
        private static string ShapeType(object value)
        {
            if (value == null) return "null";
            if (value is Dictionary<string, object>) return "object";
            if (value is System.Collections.IList) return "array";
            if (value is string) return "string";
            if (value is bool) return "boolean";
            return "number";
        }
        /// <summary>
        /// HTTP status comes first (401, 429, 5xx or 0, 403), then a verify or captcha URL. The
        /// body is only inspected while the result is None or AccessDenied. Status 500 therefore
        /// stays Network, while status 200 with {"status_code":10008} becomes LoginExpired.
        /// </summary>
        internal static QianchuanReadError Classify(int status, string body, string responseUrl,
            out string message)
        {
            message = "";
            var error = QianchuanReadError.None;
            if (status == 401) error = QianchuanReadError.LoginExpired;
            else if (status == 429) error = QianchuanReadError.RateLimited;
            else if (status >= 500 || status == 0) error = QianchuanReadError.Network;
            else if (status == 403) error = QianchuanReadError.AccessDenied;
            // Matches a verify or captcha path segment, in any case, followed by /, #, ?, or the
            // end; it overrides the status-based result.
            if (Regex.IsMatch(responseUrl ?? "", @"(?i)/(verify|captcha)(?:[/#?]|$)"))
                error = QianchuanReadError.NeedVerification;
            if (error == QianchuanReadError.None || error == QianchuanReadError.AccessDenied)
            {
                try
                {
                    var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                    var obj = serializer.DeserializeObject(body ?? "") as Dictionary<string, object>;
                    object codeValue;
                    // A body that is valid JSON but not an object, such as an array, counts as a
                    // changed contract.
                    if (obj == null) error = QianchuanReadError.ContractChanged;
                    else
                    {
                        long code = 0;
                        // A missing code leaves code at 0. A non-numeric code marks
                        // ContractChanged, which the checks below can still override, for example
                        // with verification text.
                        if ((obj.TryGetValue("status_code", out codeValue) || obj.TryGetValue("code", out codeValue)) &&
                            !Int64.TryParse(Convert.ToString(codeValue, CultureInfo.InvariantCulture), out code))
                            error = QianchuanReadError.ContractChanged;
                        string text = obj.TryGetValue("message", out codeValue) ||
                            obj.TryGetValue("msg", out codeValue) ||
                            obj.TryGetValue("status_msg", out codeValue) ? Convert.ToString(codeValue) : "";
                        // Order matters: login codes beat verification text, which beats 429, 403
                        // and other non-zero codes. A 403 whose body has code 0 stays
                        // AccessDenied.
                        if (code == 10008 || code == 401) error = QianchuanReadError.LoginExpired;
                        else if (Regex.IsMatch(text ?? "", @"安全验证|验证码|(?i)captcha|verification required"))
                            error = QianchuanReadError.NeedVerification;
                        else if (code == 429) error = QianchuanReadError.RateLimited;
                        else if (code == 403) error = QianchuanReadError.AccessDenied;
                        else if (code != 0 && code != 200) error = QianchuanReadError.BusinessError;
                    }
                }
                catch { if (error == QianchuanReadError.None) error = QianchuanReadError.ContractChanged; }
            }
            message = Describe(error);
            return error;
        }
        /// <summary>
        /// Feeds write responses into the same per-account error counters and budget as reads. The
        /// response URL is empty, so the verify/captcha URL check cannot fire.
        /// </summary>
        internal static void RecordWriteResponse(string account, int status, string body)
        {
            if (!ControlConsoleOptions.Current.UnifiedReads || String.IsNullOrEmpty(account)) return;
            string message;
            var error = Classify(status, body, "", out message);
            lock (sync)
            {
                AccountQueue queue;
                if (!queues.TryGetValue(account, out queue)) queues[account] = queue = new AccountQueue();
                queue.LastError = error;
                if (error != QianchuanReadError.None) queue.Errors++;
                queue.Budget.Complete(error, DateTime.UtcNow);
            }
        }
        /// <summary>
        /// Records failures that happen before any request is sent. Cancellations are ignored, and
        /// only NeedVerification and RateLimited are passed to the budget.
        /// </summary>
        internal static void RecordPreparationFailure(string account, QianchuanReadError error)
        {
            if (String.IsNullOrEmpty(account) || error == QianchuanReadError.Cancelled) return;
            lock (sync)
            {
                AccountQueue queue;
                if (!queues.TryGetValue(account, out queue)) queues[account] = queue = new AccountQueue();
                queue.Errors++;
                queue.PreparationErrors++;
                queue.LastError = error;
                queue.LastPreparationFailureUtc = DateTime.UtcNow;
                if (error == QianchuanReadError.NeedVerification || error == QianchuanReadError.RateLimited)
                    queue.Budget.Complete(error, DateTime.UtcNow);
            }
        }
        /// <summary>
        /// Returns one anonymous status object per account. It trims Sent entries older than a
        /// minute under the lock, so requestsPerMinute counts sends in the last 60 seconds.
        /// </summary>
        internal static object[] Snapshot()
        {
            lock (sync)
            {
                var now = DateTime.UtcNow;
                return queues.Select(pair =>
                {
                    while (pair.Value.Sent.Count > 0 && pair.Value.Sent.Peek() < now.AddMinutes(-1)) pair.Value.Sent.Dequeue();
                    return (object)new { account = pair.Key, requestsPerMinute = pair.Value.Sent.Count, totalRequests = pair.Value.Count, errors = pair.Value.Errors,
                        preparationErrors = pair.Value.PreparationErrors,
                        preparationLastUtc = pair.Value.LastPreparationFailureUtc,
                        waiting = pair.Value.Waiting.Count, cooldownUntil = pair.Value.Budget.CooldownUntil, lastError = Describe(pair.Value.LastError) };
                }).ToArray();
            }
        }
        /// <summary>
        /// Runs the fetch inside the page so the page's cookies are used, and matches the reply by
        /// channel name and a random id. A navigation start gives StaleSession, a process failure
        /// gives Network, and there is a 20-second limit. CoreWebView2 must be used on its UI
        /// thread, which the context captured by Enqueue provides.
        /// </summary>
        internal static async Task<QianchuanReadResult> ExecutePageAsync(CoreWebView2 core, string url, string method,
            string body, CancellationToken token)
        {
            var id = Guid.NewGuid().ToString("N");
            var json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            var source = core.Source;
            var completion = new TaskCompletionSource<QianchuanReadResult>();
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> received = (sender, e) =>
            {
                try
                {
                    // Ignores messages from another document or sent after the page source
                    // changed, so an older page cannot complete this request.
                    if (e.Source != source || core.Source != source) return;
                    var message = json.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
                    object value;
                    if (message == null || !message.TryGetValue("channel", out value) ||
                        Convert.ToString(value) != "cb-transport-v1" || !message.TryGetValue("id", out value) ||
                        Convert.ToString(value) != id) return;
                    var errorName = message.TryGetValue("error", out value) ? Convert.ToString(value) : "";
                    completion.TrySetResult(new QianchuanReadResult
                    {
                        Status = message.TryGetValue("status", out value) ? Convert.ToInt32(value) : 0,
                        Body = message.TryGetValue("body", out value) ? Convert.ToString(value) : "",
                        Date = message.TryGetValue("date", out value) ? Convert.ToString(value) : "",
                        Url = message.TryGetValue("url", out value) ? Convert.ToString(value) : "",
                        Error = errorName == "timeout" ? QianchuanReadError.Timeout
                            : errorName.Length > 0 ? QianchuanReadError.Network : QianchuanReadError.None
                    });
                }
                catch (Exception exception)
                {
                    BrowserStability.Log("transport-message", exception);
                    // A malformed message completes the read as ContractChanged instead of leaving
                    // it waiting.
                    completion.TrySetResult(Failure(QianchuanReadError.ContractChanged));
                }
            };
            EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs> navigating = delegate
            {
                completion.TrySetResult(Failure(QianchuanReadError.StaleSession));
            };
            EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs> processFailed = delegate
            {
                completion.TrySetResult(Failure(QianchuanReadError.Network));
            };
            core.WebMessageReceived += received;
            core.NavigationStarting += navigating;
            core.ProcessFailed += processFailed;
            try
            {
                // Caller cancellation cancels the task, which RunAsync turns into a Cancelled
                // result.
                using (token.Register(() => completion.TrySetCanceled()))
                {
                    var script = BuildReadScript(id, url, method, body);
                    await ShopBrowserHost.ExecuteScriptAsync(core, script);
                    return await BrowserStability.WithTimeout(completion.Task, 20000, token);
                }
            }
            finally
            {
                try { core.WebMessageReceived -= received; core.NavigationStarting -= navigating;
                    core.ProcessFailed -= processFailed; }
                catch (Exception exception) { BrowserStability.Log("transport-detach", exception); }
                // Fire-and-forget abort of the in-page fetch. If the fetch already finished, the
                // script's finally has deleted the entry, and the && chain does nothing.
                try { BrowserStability.Observe(BrowserStability.ExecuteScriptWithTimeoutAsync(core,
                    "window.__cbTransportAbort&&window.__cbTransportAbort[" + json.Serialize(id) +
                    "]&&window.__cbTransportAbort[" + json.Serialize(id) + "].abort()"), "transport-abort"); }
                catch (Exception exception) { BrowserStability.Log("transport-abort", exception); }
            }
        }
        /// <summary>
        /// Every value is inserted as a JSON-serialized literal. The script returns true at once,
        /// and the response comes back later through chrome.webview.postMessage. Its 15-second
        /// abort fires before the host's 20-second limit, so a slow fetch normally reports
        /// "timeout". It copies the csrftoken cookie into X-CSRFToken, and GET requests send no
        /// body.
        /// </summary>
        internal static string BuildReadScript(string id, string url, string method, string body)
        {
            var json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            return "(()=>{const id=" + json.Serialize(id) + ",c=new AbortController();window.__cbTransportAbort=window.__cbTransportAbort||{};window.__cbTransportAbort[id]=c;const timer=setTimeout(()=>c.abort(),15000);(async()=>{try{const headers={'Accept':'application/json','Content-Type':'application/json;charset=UTF-8'};const csrf=document.cookie.match(/(?:^|;\\s*)csrftoken=([^;]*)/);if(csrf)headers['X-CSRFToken']=decodeURIComponent(csrf[1]);const r=await fetch(" + json.Serialize(url) + ",{method:" + json.Serialize(method) + ",credentials:'include',cache:'no-store',headers,signal:c.signal" + (method == "GET" ? "" : ",body:" + json.Serialize(body ?? "")) + "});const text=await r.text();chrome.webview.postMessage({channel:'cb-transport-v1',id,status:r.status,url:r.url,date:r.headers.get('date')||'',body:text});}catch(e){chrome.webview.postMessage({channel:'cb-transport-v1',id,status:0,error:e&&e.name==='AbortError'?'timeout':'network'});}finally{clearTimeout(timer);delete window.__cbTransportAbort[id];}})();return true;})()";
        }
    }
}
