/*
 * Keeps one shared disposable context per key: the first caller for a key starts its creation, and
 * every caller waiting on that key gets the same context through a lease that counts toward the
 * key's member total. When the last lease for a key is released, initialization is cancelled, the
 * context is disposed and the key is removed, so a later caller builds a fresh one. Errors raised
 * while tearing down are kept in LastCleanupError instead of being thrown to callers. The file
 * also declares an OperationCanceledException subtype.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Authentication.ExtendedProtection.Configuration;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    internal sealed class OneCutSharedSessionLeasePool<TKey, TContext>
        : IDisposable
        where TContext : class, IDisposable
    {
        /// <summary>
        /// Handle returned by AcquireAsync; disposing it gives back this caller's share of the
        /// entry's member count.
        /// </summary>
        internal sealed class Lease : IDisposable
        {
            private Action release;
            public TContext Context { get; private set; }

            public Lease(TContext context, Action releaseAction)
            {
                Context = context;
                release = releaseAction;
            }

            public void Dispose()
            {
                // Swapping the action out atomically makes the release run at most once, even if
                // Dispose is called twice or from two threads.
                Action action = Interlocked.Exchange(ref release, null);
                if (action != null)
                    action();
            }
        }

        /// <summary>
        /// Per-key state; every field is read and written under the pool's sync lock, apart from
        /// the Ready and Cancellation objects, which are thread-safe themselves.
        /// </summary>
        private sealed class Entry
        {
            public TKey Key;
            /// <summary>
            /// Number of callers currently holding or waiting for this entry; it reaching zero is
            /// what triggers teardown.
            /// </summary>
            public int Members;
            public bool Closing;
            public bool CloseStarted;
            public bool InitializationFinished;
            public TContext Context;
            /// <summary>
            /// Passed to the initialize delegate, so releasing the last member can abort a creation
            /// that is still running.
            /// </summary>
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            /// <summary>
            /// Continuations run asynchronously so that completing Ready inside InitializeAsync
            /// does not run waiting callers' code inline on that thread.
            /// </summary>
            public readonly TaskCompletionSource<TContext> Ready =
                new TaskCompletionSource<TContext>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private readonly object sync = new object();
        private readonly Dictionary<TKey, Entry> entries = new Dictionary<TKey, Entry>();
        private bool disposed;
        /// <summary>
        /// Only the latest error is kept; each new one overwrites the previous.
        /// </summary>
        private Exception lastCleanupError;

        public Exception LastCleanupError
        {
            get { lock (sync) return lastCleanupError; }
        }

        private void RecordCleanupError(Exception error)
        {
            lock (sync)
                lastCleanupError = error;
        }

        /// <summary>
        /// Joins the existing entry for the key or creates one, then waits up to the timeout for
        /// its context. On any failure after the member count was raised, the catch releases that
        /// share again, so a timed-out or cancelled caller cannot keep the entry alive.
        /// </summary>
        public async Task<Lease> AcquireAsync(
            TKey key,
            Func<CancellationToken, Task<TContext>> initialize,
            int timeoutMilliseconds,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool createdEntry = false;
            Entry entry;
            lock (sync)
            {
                if (disposed)
                    throw new ObjectDisposedException("OneCutSharedSessionLeasePool");
                if (!entries.TryGetValue(key, out entry))
                {
                    entry = new Entry { Key = key };
                    entries.Add(key, entry);
                    createdEntry = true;
                }
                // An entry that is closing stays in the dictionary until CloseEntry removes it, so
                // callers during that window get this TimeoutException instead of a new entry.
                if (entry.Closing)
                    throw new TimeoutException("共享千川上传会话正在释放，请稍后重试。");
                entry.Members++;
            }

            // Only the caller that created the entry starts initialization; it is not awaited
            // here, and a fault is recorded as a cleanup error, since waiters see the failure
            // through Ready.
            if (createdEntry)
            {
                Task initializationTask = InitializeAsync(entry, initialize);
                initializationTask.ContinueWith(
                    faulted => RecordCleanupError(faulted.Exception),
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
            }
            try
            {
                using (var timeoutSource =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // A zero or negative timeout becomes 1 ms, e.g. timeoutMilliseconds = -5 gives
                    // Task.Delay(1).
                    Task timeoutTask = Task.Delay(
                        Math.Max(1, timeoutMilliseconds),
                        timeoutSource.Token);
                    Task completed = await Task.WhenAny(
                        entry.Ready.Task,
                        timeoutTask).ConfigureAwait(false);
                    // When the delay wins, caller cancellation is reported as
                    // OperationCanceledException; only a true timeout becomes TimeoutException.
                    if (!ReferenceEquals(completed, entry.Ready.Task))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new TimeoutException("共享千川上传会话准备超时。");
                    }
                    // Stops the pending delay once Ready has won.
                    timeoutSource.Cancel();
                    cancellationToken.ThrowIfCancellationRequested();
                    // Ready is already complete here; awaiting it rethrows an initialization
                    // failure to this caller.
                    TContext context = await entry.Ready.Task.ConfigureAwait(false);
                    bool disposedAfterReady;
                    // Pool disposal or entry teardown may have happened between Ready completing
                    // and this point, so the context is not handed out then.
                    lock (sync)
                        disposedAfterReady = disposed || entry.Closing;
                    if (disposedAfterReady)
                        throw new ObjectDisposedException("OneCutSharedSessionLeasePool");
                    return new Lease(context, () => Release(entry));
                }
            }
            catch
            {
                Release(entry);
                throw;
            }
        }

        /// <summary>
        /// Runs the initialize delegate once per entry and publishes the result through Ready. If
        /// creation failed, returned null, or nobody is left to use it, the created context is
        /// disposed and Ready is failed instead.
        /// </summary>
        private async Task InitializeAsync(
            Entry entry,
            Func<CancellationToken, Task<TContext>> initialize)
        {
            TContext created = null;
            Exception failure = null;
            try
            {
                created = await initialize(entry.Cancellation.Token)
                    .ConfigureAwait(false);
                if (created == null)
                    throw new InvalidOperationException("共享上传会话初始化结果为空。");
            }
            catch (Exception error)
            {
                failure = error;
            }

            bool closeBecauseUnused;
            lock (sync)
            {
                // Marks initialization done so CloseEntry, which ignores unfinished entries, may
                // now tear it down.
                entry.InitializationFinished = true;
                // Example: if the only caller timed out and released during creation, Members is 0
                // and Closing is true, so the new context is disposed rather than stored.
                if (failure != null || entry.Closing || disposed ||
                    entry.Members == 0)
                {
                    entry.Closing = true;
                    closeBecauseUnused = true;
                }
                else
                {
                    entry.Context = created;
                    closeBecauseUnused = false;
                }
            }
            if (closeBecauseUnused)
            {
                try
                {
                    if (created != null)
                        created.Dispose();
                }
                catch (Exception closeError)
                {
                    RecordCleanupError(closeError);
                    failure = failure == null
                        ? closeError
                        : new AggregateException(failure, closeError);
                }
                finally
                {
                    // With no initialization error, waiters see OperationCanceledException because
                    // the entry was stopped.
                    entry.Ready.TrySetException(
                        failure ?? new OperationCanceledException(
                            "共享上传会话已停止。"));
                    // Reading the Exception property marks the faulted task's exception as
                    // observed even when no caller is still awaiting it.
                    GC.KeepAlive(entry.Ready.Task.Exception);
                    CloseEntry(entry);
                }
                return;
            }
            entry.Ready.TrySetResult(created);
        }

        /// <summary>
        /// Drops one member; at zero the entry is marked closing, its initialization token is
        /// cancelled and CloseEntry is tried.
        /// </summary>
        private void Release(Entry entry)
        {
            bool shouldClose = false;
            lock (sync)
            {
                // The guard keeps the count from going below zero.
                if (entry.Members > 0)
                    entry.Members--;
                if (entry.Members == 0)
                {
                    entry.Closing = true;
                    shouldClose = true;
                }
            }
            if (shouldClose)
            {
                try
                {
                    try { entry.Cancellation.Cancel(); }
                    catch (Exception error) { RecordCleanupError(error); }
                }
                finally { CloseEntry(entry); }
            }
        }

        /// <summary>
        /// Tears down an entry at most once, and only when initialization has finished and no
        /// members remain; otherwise it does nothing and a later Release or InitializeAsync call
        /// retries. The context is disposed outside the lock.
        /// </summary>
        private void CloseEntry(Entry entry)
        {
            TContext context = null;
            bool shouldDispose = false;
            lock (sync)
            {
                if (entry.InitializationFinished && entry.Members == 0 &&
                    !entry.CloseStarted)
                {
                    entry.CloseStarted = true;
                    context = entry.Context;
                    entry.Context = null;
                    shouldDispose = true;
                }
            }
            try
            {
                if (context != null) context.Dispose();
            }
            catch (Exception error) { RecordCleanupError(error); }
            finally
            {
                if (shouldDispose)
                {
                    lock (sync)
                    {
                        Entry current;
                        // Removes the key only if it still maps to this entry object, so a newer
                        // entry for the same key is never dropped.
                        if (entries.TryGetValue(entry.Key, out current) &&
                            object.ReferenceEquals(current, entry))
                        {
                            entries.Remove(entry.Key);
                        }
                    }
                    try { entry.Cancellation.Dispose(); }
                    catch (Exception error)
                    {
                        IgnoredExceptionLog.Write(
                            error, "OneCutQianchuanGateway.cs:206 OneCutSharedSessionLeasePool.CloseEntry", null);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the pool and every entry as closing and cancels their initialization. Entries that
        /// still have lease holders are only disposed when those leases are released.
        /// </summary>
        public void Dispose()
        {
            List<Entry> active;
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
                active = entries.Values.ToList();
                foreach (Entry entry in active)
                    entry.Closing = true;
            }
            foreach (Entry entry in active)
            {
                try
                {
                    try { entry.Cancellation.Cancel(); }
                    catch (Exception error) { RecordCleanupError(error); }
                }
                finally { CloseEntry(entry); }
            }
        }
    }

    /// <summary>
    /// Being an OperationCanceledException, it is caught by handlers written for cancellation and
    /// carries the given token.
    /// </summary>
    internal sealed class OneCutPlatformRequestNotSentException
        : OperationCanceledException
    {
        public OneCutPlatformRequestNotSentException(
            string message,
            CancellationToken token)
            : base(message, token)
        {
        }
    }
}
