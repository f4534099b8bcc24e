using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal static partial class OneCutBackgroundSelfTests
    {
        private sealed partial class FakeGateway : IOneCutPlatformMaterialGateway, IOneCutPlatformMaterialCheckpointSource
        {
            /// <summary>
            /// Guards the dictionaries, the target list and the call counters, because gateway
            /// methods for different tasks can run at the same time.
            /// </summary>
            private readonly object sync = new object();
            /// <summary>
            /// Keyed by local task id. UploadAsync writes it after its delay and
            /// ConfirmAndBindAsync writes it too; FindExistingAsync treats an entry as proof that
            /// the video already exists remotely.
            /// </summary>
            private readonly Dictionary<string, string> remoteVideos = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Only ConfirmAndBindAsync fills this map. An entry makes FindExistingAsync report the
            /// binding as confirmed, and a missing entry makes it report an unbound video.
            /// </summary>
            private readonly Dictionary<string, string> remoteMaterials = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// In-flight uploads per account id. Example: two overlapping uploads on account A
            /// raise this to 2; once both finish it returns to 0.
            /// </summary>
            private readonly Dictionary<string, int> activeByAccount = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Highest in-flight count seen per account, which is never lowered. In the example
            /// above it stays at 2 after both uploads finish.
            /// </summary>
            private readonly Dictionary<string, int> maximumByAccount = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Gets one account/plan entry per FindExistingAsync call that gets past the fault
            /// checks and per UploadAsync call.
            /// </summary>
            private readonly List<string> observedTargets = new List<string>();

            /// <summary>
            /// When true and no material id is recorded, a found video is reported with
            /// PlanBindingAbsentConfirmed set.
            /// </summary>
            public bool ExistingAbsenceConfirmed = true;
            /// <summary>
            /// Failure checks run in a fixed order: optional delay, cancellation, the SessionFault
            /// callback, the two countdown counters under the lock, then the plan-title flag.
            /// acquireCalls counts every call, including ones that throw. On success the lease does
            /// nothing when disposed.
            /// </summary>
            public async Task<IDisposable> AcquireSessionLeaseAsync(
                OneCutBackgroundMaterialTask task,
                CancellationToken cancellationToken)
            {
                Interlocked.Increment(ref acquireCalls);
                if (SessionPreparationDelayMilliseconds > 0)
                    await Task.Delay(SessionPreparationDelayMilliseconds, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                Exception fault = SessionFault == null ? null : SessionFault(task);
                if (fault != null) throw fault;
                lock (sync)
                {
                    // Each failing call uses up one count, and session-starting is checked first.
                    // Example: with both counters at 1, call 1 throws the starting exception, call
                    // 2 throws the HTTP 0 error and call 3 gets past both.
                    if (SessionStartingFailures > 0)
                    {
                        SessionStartingFailures--;
                        throw new OneCutPlatformSessionStartingException("self-test session is starting");
                    }
                    if (LegacyHttpZeroPlanReadFailures > 0)
                    {
                        LegacyHttpZeroPlanReadFailures--;
                        throw new InvalidOperationException("读取目标计划配置失败：HTTP 0");
                    }
                }
                // This flag is never reset, so every call that reaches here fails with the
                // non-retryable code.
                if (MissingPlanTitleDuringPreflight)
                    throw new OneCutPlatformNonRetryableException("PLAN_TITLE_REQUIRED", "self-test target plan has no title");
                return new EmptyLease();
            }
            /// <summary>
            /// All work happens synchronously under the lock, and the method returns an already
            /// completed task.
            /// </summary>
            public Task<OneCutPlatformUploadResult> FindExistingAsync(
                OneCutBackgroundMaterialTask task,
                CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                lock (sync)
                {
                    FindCalls++;
                    Exception fault = FindFault == null ? null : FindFault(task);
                    if (fault != null) throw fault;
                    // The counter is tested before it is decremented. Example: with FindFailures =
                    // 1, the first call sees 1 and throws, and later calls see 0, -1 and so on, so
                    // they pass.
                    if (FindFailures-- > 0)
                        throw new IOException("self-test existing-material query unavailable");
                    observedTargets.Add(task.Snapshot.AccountId + "/" +
                        task.Snapshot.TargetPlanId);
                    // This returns synthetic existing-* ids with the binding confirmed, without
                    // looking at the recorded uploads.
                    if (ExistingBindingConfirmed)
                    {
                        return Task.FromResult(new OneCutPlatformUploadResult
                        {
                            PlatformVideoId = "existing-vid-" + task.LocalTaskId,
                            PlatformMaterialId = "existing-mid-" + task.LocalTaskId,
                            AlreadyExisted = true,
                            BindingConfirmed = true
                        });
                    }
                    // With no recorded upload, the task's own persisted video id can stand in when
                    // ReusePersistedVideo is set. Otherwise null means nothing exists remotely.
                    if (!remoteVideos.TryGetValue(task.LocalTaskId, out string videoId))
                    {
                        if (!ReusePersistedVideo ||
                            string.IsNullOrWhiteSpace(task.PlatformVideoId))
                            return Task.FromResult<OneCutPlatformUploadResult>(null);
                        videoId = task.PlatformVideoId;
                    }
                    // This is only consumed once a video id is known. It hides that video for the
                    // first N such finds, so the pipeline sees nothing and uploads again.
                    if (HiddenExistingFinds-- > 0)
                        return Task.FromResult<OneCutPlatformUploadResult>(null);
                    // materialId stays null when confirm never ran. Then BindingConfirmed is false
                    // and only PlanBindingAbsentConfirmed can be true.
                    remoteMaterials.TryGetValue(task.LocalTaskId,
                        out string materialId);
                    return Task.FromResult(new OneCutPlatformUploadResult
                    {
                        PlatformVideoId = videoId,
                        PlatformMaterialId = materialId,
                        AlreadyExisted = true,
                        BindingConfirmed = !string.IsNullOrWhiteSpace(materialId),
                        PlanBindingAbsentConfirmed =
                            ExistingAbsenceConfirmed &&
                            string.IsNullOrWhiteSpace(materialId)
                    });
                }
            }

            /// <summary>
            /// Concurrency is counted under the lock before the simulated transfer, and the finally
            /// block undoes it whether the transfer succeeds, is cancelled or throws.
            /// </summary>
            public async Task<OneCutPlatformUploadResult> UploadAsync(
                OneCutBackgroundMaterialTask task, IProgress<int> progress,
                CancellationToken cancellationToken)
            {
                lock (sync)
                {
                    UploadCalls++;
                    observedTargets.Add(task.Snapshot.AccountId + "/" +
                        task.Snapshot.TargetPlanId);
                    activeByAccount.TryGetValue(task.Snapshot.AccountId, out int active);
                    active++;
                    activeByAccount[task.Snapshot.AccountId] = active;
                    maximumByAccount.TryGetValue(task.Snapshot.AccountId, out int max);
                    maximumByAccount[task.Snapshot.AccountId] = Math.Max(max, active);
                }
                try
                {
                    // The short delay keeps overlapping uploads in flight long enough for
                    // maximumByAccount to record them. Cancellation here throws before any video
                    // id is recorded.
                    await Task.Delay(15, cancellationToken).ConfigureAwait(false);
                    if (progress != null) progress.Report(100);
                    string videoId = "vid-" + task.LocalTaskId;
                    lock (sync) remoteVideos[task.LocalTaskId] = videoId;
                    // The video id is already stored when this throws. It fires only while
                    // UploadCalls still reads 1 at this point, so a later FindExistingAsync
                    // reports the upload the caller was told was uncertain.
                    if (UploadUncertainWithoutIdOnce && UploadCalls == 1)
                        throw new OneCutPlatformUploadUncertainException(
                            "self-test response lost after remote upload");
                    return new OneCutPlatformUploadResult
                    {
                        PlatformVideoId = videoId
                    };
                }
                finally
                {
                    // Math.Max keeps the per-account count from going below zero.
                    lock (sync)
                        activeByAccount[task.Snapshot.AccountId] =
                            Math.Max(0, activeByAccount[task.Snapshot.AccountId] - 1);
                }
            }

            /// <summary>
            /// Fault injection happens in this order: count, hook, race failure,
            /// checkpoint-then-fail, paused account, one-time uncertain result. Only after all of
            /// them are the remote records written.
            /// </summary>
            public Task<OneCutPlatformUploadResult> ConfirmAndBindAsync(
                OneCutBackgroundMaterialTask task,
                OneCutPlatformUploadResult upload,
                CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                lock (sync) ConfirmCalls++;
                // The hook runs after the call is counted and before any failure switch, so a test
                // can act, for example cancel, while a confirm is in progress.
                if (BeforeConfirmResponse != null)
                    BeforeConfirmResponse(task);
                if (FailAfterConfirmCallback)
                    throw new IOException(
                        "self-test network failure races with cancellation");
                // Reports progress through PlatformCheckpoint and then fails. remoteMaterials is
                // not updated, so later finds still see only the video. The delegate is read once
                // so both checkpoint calls use the same one.
                if (CheckpointThenFailBind)
                {
                    Action<OneCutBackgroundMaterialTask,
                        OneCutPlatformUploadResult> checkpoint = PlatformCheckpoint;
                    if (checkpoint != null)
                        checkpoint(task, new OneCutPlatformUploadResult
                        {
                            PlatformVideoId = upload.PlatformVideoId,
                            PlatformMaterialId = "checkpoint-mid-" + task.LocalTaskId,
                            PlanBindingSubmittedAtUtc = DateTime.UtcNow
                        });
                    if (checkpoint != null && ClearSubmissionBeforeFailure)
                        checkpoint(task, new OneCutPlatformUploadResult
                        {
                            ClearPlanBindingSubmission = true
                        });
                    throw new IOException(
                        "self-test bind fails after confirmed material registration");
                }
                // The account id is matched with ordinal comparison, and a match pauses that
                // account with the LOGIN_EXPIRED code.
                if (string.Equals(task.Snapshot.AccountId, PausedAccountId,
                    StringComparison.Ordinal))
                    throw new OneCutAccountUploadPauseException(
                        "LOGIN_EXPIRED", "self-test account login expired");
                // CompareExchange moves the flag from 0 to 1 exactly once across all calls and
                // threads, so only the first confirm to reach here throws.
                if (ConfirmUncertainOnce &&
                    Interlocked.CompareExchange(ref uncertainConfirmRaised, 1, 0) == 0)
                    throw new OneCutPlatformUploadUncertainException(
                        "self-test unknown confirmation result");
                // A null upload means the task is being confirmed from its persisted state, so the
                // video id comes from the task.
                string videoId = upload == null
                    ? task.PlatformVideoId : upload.PlatformVideoId;
                string materialId = "mid-" + task.LocalTaskId;
                lock (sync)
                {
                    remoteVideos[task.LocalTaskId] = videoId;
                    remoteMaterials[task.LocalTaskId] = materialId;
                }
                // When the once-switch is on, the first call swaps the flag from 0 and gets
                // BindingConfirmed false, and later calls get true. The remote records are written
                // either way, so a following find reports the binding.
                bool confirmComplete = !ReturnIncompleteConfirmationOnce ||
                    Interlocked.CompareExchange(
                        ref incompleteConfirmRaised, 1, 0) != 0;
                return Task.FromResult(new OneCutPlatformUploadResult
                {
                    PlatformVideoId = videoId,
                    PlatformMaterialId = materialId,
                    BindingConfirmed = confirmComplete
                });
            }

            public void Dispose()
            {
            }

            private sealed class EmptyLease : IDisposable
            {
                public void Dispose()
                {
                }
            }
        }

        /// <summary>
        /// Swaps in a replaceable Probe delegate for the quick session check, which returns a fixed
        /// message by default. Every other gateway call goes to Inner unchanged.
        /// </summary>
        private sealed class QuickProbeGateway :
            IOneCutPlatformMaterialGateway, IOneCutQuickSessionGateway
        {
            public readonly FakeGateway Inner = new FakeGateway();
            public Func<OneCutBackgroundMaterialTask, CancellationToken,
                Task<string>> Probe = (task, token) =>
                    Task.FromResult("基础检查通过，上传前仍需准备与校验。");

            public Task<string> CheckExistingSessionAsync(
                OneCutBackgroundMaterialTask task, CancellationToken token)
            {
                return Probe(task, token);
            }

            public Task<IDisposable> AcquireSessionLeaseAsync(
                OneCutBackgroundMaterialTask task, CancellationToken token)
            {
                return Inner.AcquireSessionLeaseAsync(task, token);
            }

            public Task<OneCutPlatformUploadResult> FindExistingAsync(
                OneCutBackgroundMaterialTask task, CancellationToken token)
            {
                return Inner.FindExistingAsync(task, token);
            }

            public Task<OneCutPlatformUploadResult> UploadAsync(
                OneCutBackgroundMaterialTask task, IProgress<int> progress,
                CancellationToken token)
            {
                return Inner.UploadAsync(task, progress, token);
            }

            public Task<OneCutPlatformUploadResult> ConfirmAndBindAsync(
                OneCutBackgroundMaterialTask task,
                OneCutPlatformUploadResult result, CancellationToken token)
            {
                return Inner.ConfirmAndBindAsync(task, result, token);
            }

            public void Dispose()
            {
                Inner.Dispose();
            }
        }

        /// <summary>
        /// Each upload waits on its own TaskCompletionSource until ReleaseOne, ReleaseAll, Dispose
        /// or cancellation completes it. active and maximumActive track how many uploads are
        /// waiting at once.
        /// </summary>
        private sealed class BarrierGateway : IOneCutPlatformMaterialGateway
        {
            private readonly object sync = new object();
            private readonly List<TaskCompletionSource<bool>> uploads =
                new List<TaskCompletionSource<bool>>();
            private int active;
            private int maximumActive;

            /// <summary>
            /// Counts uploads ever started, not those still waiting, because the list is never
            /// trimmed.
            /// </summary>
            public int Entered { get { lock (sync) return uploads.Count; } }
            public int MaximumActive { get { lock (sync) return maximumActive; } }

            public Task<IDisposable> AcquireSessionLeaseAsync(
                OneCutBackgroundMaterialTask task,
                CancellationToken cancellationToken)
            {
                return Task.FromResult((IDisposable)new EmptyLease());
            }

            public Task<OneCutPlatformUploadResult> FindExistingAsync(
                OneCutBackgroundMaterialTask task,
                CancellationToken cancellationToken)
            {
                // The result depends only on the task's persisted ids. It is null when there is no
                // video id; otherwise it is an existing result with BindingConfirmed left false.
                return Task.FromResult(string.IsNullOrWhiteSpace(task.PlatformVideoId)
                    ? null
                    : new OneCutPlatformUploadResult
                {
                    PlatformVideoId = task.PlatformVideoId,
                    PlatformMaterialId = task.PlatformMaterialId,
                    AlreadyExisted = true
                });
            }

            public async Task<OneCutPlatformUploadResult> UploadAsync(
                OneCutBackgroundMaterialTask task, IProgress<int> progress,
                CancellationToken cancellationToken)
            {
                var release = new TaskCompletionSource<bool>();
                lock (sync)
                {
                    uploads.Add(release);
                    active++;
                    maximumActive = Math.Max(maximumActive, active);
                }
                try
                {
                    // Cancellation moves the completion source to canceled, so the await throws.
                    // The registration is disposed as soon as the wait ends.
                    using (cancellationToken.Register(() => release.TrySetCanceled()))
                        await release.Task.ConfigureAwait(false);
                    return new OneCutPlatformUploadResult
                    {
                        PlatformVideoId = "barrier-vid-" + task.LocalTaskId
                    };
                }
                finally
                {
                    lock (sync) active--;
                }
            }

            public Task<OneCutPlatformUploadResult> ConfirmAndBindAsync(
                OneCutBackgroundMaterialTask task,
                OneCutPlatformUploadResult upload,
                CancellationToken cancellationToken)
            {
                return Task.FromResult(new OneCutPlatformUploadResult
                {
                    PlatformVideoId = upload.PlatformVideoId,
                    PlatformMaterialId = "barrier-mid-" + task.LocalTaskId,
                    BindingConfirmed = true
                });
            }

            /// <summary>
            /// Picks the earliest-started upload that is still waiting; completed ones are skipped
            /// through IsCompleted. It does nothing when none is waiting. The choice is made under
            /// the lock and the release happens outside it.
            /// </summary>
            public void ReleaseOne()
            {
                TaskCompletionSource<bool> value;
                lock (sync)
                    value = uploads.FirstOrDefault(item => !item.Task.IsCompleted);
                if (value != null) value.TrySetResult(true);
            }

            /// <summary>
            /// Copies the list under the lock, then completes every entry. TrySetResult leaves
            /// entries that are already completed or canceled unchanged.
            /// </summary>
            public void ReleaseAll()
            {
                List<TaskCompletionSource<bool>> values;
                lock (sync) values = uploads.ToList();
                foreach (TaskCompletionSource<bool> value in values)
                    value.TrySetResult(true);
            }

            /// <summary>
            /// Releasing everything here means no upload stays parked once the gateway is disposed.
            /// </summary>
            public void Dispose()
            {
                ReleaseAll();
            }

            private sealed class EmptyLease : IDisposable
            {
                public void Dispose()
                {
                }
            }
        }

        private sealed partial class ConfirmationBarrierGateway :
            IOneCutPlatformMaterialGateway
        {
            /// <summary>
            /// Counts ConfirmAndBindAsync entries. It is incremented with Interlocked and read with
            /// Volatile.Read, so a test thread can poll it.
            /// </summary>
            private int entered;
            public readonly FakeGateway Inner = new FakeGateway();
            public readonly TaskCompletionSource<bool> Release =
                new TaskCompletionSource<bool>();

            public int Entered { get { return Volatile.Read(ref entered); } }

            public Task<IDisposable> AcquireSessionLeaseAsync(
                OneCutBackgroundMaterialTask task,
                CancellationToken token)
            {
                return Inner.AcquireSessionLeaseAsync(task, token);
            }

            public Task<OneCutPlatformUploadResult> FindExistingAsync(
                OneCutBackgroundMaterialTask task,
                CancellationToken token)
            {
                return Inner.FindExistingAsync(task, token);
            }

            public Task<OneCutPlatformUploadResult> UploadAsync(
                OneCutBackgroundMaterialTask task,
                IProgress<int> progress, CancellationToken token)
            {
                return Inner.UploadAsync(task, progress, token);
            }

            /// <summary>
            /// WhenAny returns whichever of Release or cancellation finishes first, and awaiting
            /// that task again throws if cancellation won. Release is shared and never reset, so
            /// once it is set every current and later confirm passes immediately. Inner's confirm
            /// is never called, so FindExistingAsync still sees no material.
            /// </summary>
            public async Task<OneCutPlatformUploadResult> ConfirmAndBindAsync(
                OneCutBackgroundMaterialTask task,
                OneCutPlatformUploadResult upload,
                CancellationToken token)
            {
                Interlocked.Increment(ref entered);
                var cancelled = new TaskCompletionSource<bool>();
                using (token.Register(() => cancelled.TrySetCanceled()))
                    await (await Task.WhenAny(Release.Task, cancelled.Task)
                        .ConfigureAwait(false)).ConfigureAwait(false);
                return new OneCutPlatformUploadResult
                {
                    PlatformVideoId = upload.PlatformVideoId,
                    PlatformMaterialId = "cancel-mid-" + task.LocalTaskId,
                    BindingConfirmed = true
                };
            }

            /// <summary>
            /// Completing Release frees any confirm still waiting before Inner is disposed.
            /// </summary>
            public void Dispose()
            {
                Release.TrySetResult(true);
                Inner.Dispose();
            }
        }
    }
}
