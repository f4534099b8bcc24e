/*
 * Times the stages of an account sync and appends one tab-separated line per stage to a
 * size-capped log. Each instance tags its lines with a random 8-hex sync id and the first 8 hex
 * digits of a SHA-256 of the advertiser id, so the raw id is not written. Activate makes an
 * instance the ambient one for the current async flow until the returned scope is disposed, and
 * Current lets deeper code find it. Durations reach the log by three routes sharing one lock: Mark
 * measures since the previous line, RecordElapsed takes a caller's figure, and Measure returns a
 * scope timed from creation to disposal.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace QianchuanAuto
{
    internal sealed class QianchuanSyncPerf
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly object gate = new object();
        private readonly Action<string> writer;
        private readonly string syncId = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string accountKey;
        /// <summary>
        /// Holds the clock reading at the previous write, which Mark measures from. It starts at 0,
        /// so the first Mark spans from construction.
        /// </summary>
        private long last;
        private static readonly AsyncLocal<ActiveScope> active = new AsyncLocal<ActiveScope>();

        internal static QianchuanSyncPerf Current
        {
            get
            {
                ActiveScope scope = active.Value;
                // A scope copied into another async flow can outlive its Dispose there, so a
                // closed scope counts as having no active instance.
                return scope != null && !scope.Closed ? scope.Perf : null;
            }
        }

        internal QianchuanSyncPerf(string advertiserId)
            : this(advertiserId, QianchuanSyncPerfLog.Append)
        {
        }

        internal QianchuanSyncPerf(string advertiserId, Action<string> writer)
        {
            this.writer = writer;
            using (SHA256 sha = SHA256.Create()) accountKey = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(advertiserId ?? string.Empty))).Replace("-", string.Empty).Substring(0, 8);
        }

        internal IDisposable Activate()
        {
            // Scopes nest: each remembers the previous one and restores it on disposal.
            ActiveScope scope = new ActiveScope(this, active.Value);
            active.Value = scope;
            return scope;
        }

        private sealed class ActiveScope : IDisposable
        {
            private readonly ActiveScope previous;
            internal readonly QianchuanSyncPerf Perf;
            internal bool Closed;
            internal ActiveScope(QianchuanSyncPerf perf, ActiveScope previous) { Perf = perf; this.previous = previous; }
            /// <summary>
            /// A second Dispose is a no-op, so the previous scope is restored only once.
            /// </summary>
            public void Dispose() { if (Closed) return; Closed = true; active.Value = previous; }
        }

        internal static string ReadKind(string endpoint)
        {
            Uri uri;
            // An absolute URL uses its path; anything else has its query cut off by splitting at
            // the first '?'. For example, an absolute URL with path /v1/ad/list and a page query
            // yields "plans".
            string path = Uri.TryCreate(endpoint, UriKind.Absolute, out uri) ? uri.AbsolutePath : (endpoint ?? string.Empty).Split('?')[0];
            if (path.EndsWith("/get-adv-balance", StringComparison.Ordinal)) return "balance";
            // Suffix checks are ordinal, so case must match exactly. The balance check runs first,
            // then the overview checks, then the plan-list substring.
            if (path.EndsWith("/statQuery", StringComparison.Ordinal) || path.EndsWith("/get_summary_info", StringComparison.Ordinal) || path.EndsWith("/list-summary", StringComparison.Ordinal)) return "overview";
            return path.IndexOf("/ad/list", StringComparison.Ordinal) >= 0 ? "plans" : "other";
        }

        internal void RecordElapsed(string stage, string detail, long elapsed)
        {
            // A negative input is clamped to zero.
            lock (gate) Write(stage, detail, Math.Max(0L, elapsed));
        }

        internal void Mark(string stage, string detail)
        {
            lock (gate) Write(stage, detail, clock.ElapsedMilliseconds - last);
        }

        private void Write(string stage, string detail, long elapsed)
        {
            long now = clock.ElapsedMilliseconds;
            // The value of last moves even if the writer then throws, so the next Mark still
            // measures from this call.
            last = now;
            try
            {
                // The columns are: local timestamp, sync id, account key, stage, this duration,
                // total ms since the instance was created, and detail. Only IO and access errors
                // from the writer are swallowed.
                writer(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "\t" + syncId + "\t" + accountKey + "\t" + Field(stage) + "\t" + elapsed.ToString(CultureInfo.InvariantCulture) + "ms\t" + now.ToString(CultureInfo.InvariantCulture) + "ms\t" + Field(detail));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Tabs and line breaks become spaces, so each record stays on one line with fixed columns.
        /// </summary>
        private static string Field(string value) { return (value ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }
        internal static IDisposable Measure(QianchuanSyncPerf perf, string stage, string detail) { return Measure(perf, stage, () => detail); }
        /// <summary>
        /// A null instance gives a null scope, which a using statement accepts, so callers need no
        /// null check. The detail function runs only at disposal, so it can report results produced
        /// inside the measured block.
        /// </summary>
        internal static IDisposable Measure(QianchuanSyncPerf perf, string stage, Func<string> detail) { return perf == null ? null : new Stage(perf, stage, detail); }

        private sealed class Stage : IDisposable
        {
            private readonly QianchuanSyncPerf owner;
            private readonly string name;
            private readonly Func<string> detail;
            private readonly Stopwatch timer = Stopwatch.StartNew();
            private bool disposed;
            internal Stage(QianchuanSyncPerf owner, string name, Func<string> detail) { this.owner = owner; this.name = name; this.detail = detail; }
            public void Dispose()
            {
                lock (owner.gate)
                {
                    // The check sits inside the lock, so repeated or concurrent disposal writes
                    // only one line.
                    if (disposed) return;
                    disposed = true;
                    owner.Write(name, detail(), timer.ElapsedMilliseconds);
                }
            }
        }
    }

    internal static class QianchuanSyncPerfLog
    {
        /// <summary>
        /// 5 &lt;&lt; 20 is 5,242,880 bytes (5 MiB).
        /// </summary>
        internal const long MaxBytes = 5L << 20;
        /// <summary>
        /// This static lock serializes every in-process append, so the rotation and the append
        /// happen together.
        /// </summary>
        private static readonly object Gate = new object();

        internal static void Append(string line)
        {
            Append(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "qianchuan_sync_perf.log"), line);
        }

        internal static void Append(string path, string line)
        {
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Size is checked before the append, so the file can exceed the cap by one
                    // line. It then becomes the .1 backup, replacing any older backup, and a fresh
                    // file starts.
                    if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    {
                        if (File.Exists(path + ".1")) File.Delete(path + ".1");
                        File.Move(path, path + ".1");
                    }
                    // Lines are written as UTF-8 without a byte order mark.
                    File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch (IOException exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanSyncPerf.cs:103 QianchuanSyncPerfLog.Append", null); }
            catch (UnauthorizedAccessException exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "QianchuanSyncPerf.cs:104 QianchuanSyncPerfLog.Append", null); }
        }
    }
}
