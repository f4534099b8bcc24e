/*
 * Tracks one account-login wizard run: its stage, progress step, error and automatic-retry budget.
 * Callers advance it with Move or Fail, match requests to it by its random Id through Accepts, and
 * end it with Close, which also releases any AwaitStepAsync waiting on a step. TakeAutomaticRetry
 * restarts a failed run at "preparing" only while RetryTransport is set, and Move clears that flag
 * on every real stage change.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal sealed class AccountLoginWizardState
    {
        internal readonly string Id = Guid.NewGuid().ToString("N");
        internal readonly string Kind;
        internal readonly DateTime StartedUtc = DateTime.UtcNow;
        internal DateTime ChangedUtc = DateTime.UtcNow;
        internal string Stage = "preparing";
        internal int StepIndex;
        internal bool Busy;
        internal bool Closed;
        internal bool SyncBrowserReleased;
        internal bool RetryTransport;
        internal int AutomaticRetries;
        internal string Error = "";
        internal readonly TaskCompletionSource<bool> ClosedCompletion =
            new TaskCompletionSource<bool>();
        internal AccountLoginWizardState(string kind) { Kind = kind; }
        internal void Move(string stage)
        {
            if (Closed || Stage == stage) return;
            Stage = stage;
            Error = "";
            ChangedUtc = DateTime.UtcNow;
            RetryTransport = false;
            // "failed", "preparing" and "quota" keep the previous StepIndex. Creator runs have no
            // select step, so sync is 2 and success 3 for them, against 3 and 4 for other kinds;
            // unknown stages give 0.
            if (stage != "failed" && stage != "preparing" && stage != "quota")
                StepIndex = stage == "identity" ? 1
                    : stage == "select" ? 2
                    : stage == "sync" ? (Kind == "creator" ? 2 : 3)
                    : stage == "success" ? (Kind == "creator" ? 3 : 4) : 0;
        }
        internal void Fail(string message)
        { if (Closed) return; Move("failed"); Error = message; }
        internal void Close()
        {
            Closed = true;
            Busy = false;
            RetryTransport = false;
            ClosedCompletion.TrySetResult(true);
        }
        internal bool Accepts(string id)
        { return !Closed && string.Equals(Id, id, StringComparison.Ordinal); }
        internal async Task AwaitStepAsync(Task operation)
        {
            // Returns when the step ends or Close fires; awaiting an open step rethrows its
            // exception, while a closed run's step goes to BrowserStability.Observe instead.
            await Task.WhenAny(operation, ClosedCompletion.Task);
            if (!Closed) await operation;
            else BrowserStability.Observe(operation, "cancelled-login-step-drain");
        }
        internal bool TakeAutomaticRetry(DateTime now)
        {
            // Seconds since the failure before retry n: the second retry (AutomaticRetries 1)
            // waits 5 seconds; after three, none remain.
            int[] delays = new int[] { 2, 5, 15 };
            if (Closed || Busy || Stage != "failed" || !RetryTransport
                || AutomaticRetries >= delays.Length
                || (now - ChangedUtc).TotalSeconds < delays[AutomaticRetries])
                return false;
            AutomaticRetries++;
            Move("preparing");
            return true;
        }
        internal static bool IsRetryableTransport(Exception error)
        {
            var access = error as DorberelShopAccessException;
            if (access != null)
                return access.IsTransient
                    && access.StatusCode != 429;
            var web = error as WebException;
            if (web != null) return web.Status == WebExceptionStatus.Timeout
                || web.Status == WebExceptionStatus.ConnectFailure
                || web.Status == WebExceptionStatus.NameResolutionFailure
                || web.Status == WebExceptionStatus.ConnectionClosed;
            return error is TimeoutException;
        }
    }
}
