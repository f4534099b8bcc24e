/*
 * Provides self-test fixtures for the background one-cut coordinator: a test of how the browser
 * plan-queue work budget is suspended, persisted and resumed, plus in-process resolvers, a
 * downloader and a gateway that replace network and platform calls. The budget test first calls
 * coordinator static helpers on a single task. It then builds full coordinators over temporary
 * roots, seeds already-uploaded tasks, and checks an expiry sweep and a restart through gateway
 * counters. The resolvers return synthetic videos, which can be held back or made to fail. The
 * downloader writes small files while tracking how many run at once, and the gateway exposes
 * switches and counters that tests set and read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    // This fixed fixture crosses the coordinator and upload pipeline; it uses only a synthetic
    // local resolver/downloader and never starts UI, network, a real browser, or platform binding.
    internal static partial class OneCutBackgroundSelfTests
    {
        /// <summary>
        /// Checks that time spent waiting in the local plan queue does not consume a task's browser
        /// work budget, across persistence, repeated waits, large queues and a coordinator restart.
        /// It also checks that tasks already submitted or blocked on reads keep their original
        /// limits.
        /// </summary>
        private static void TestBrowserQueueBudgetExcludesResidence(List<string> checks)
        {
            // One captured instant is used so every expected deadline below is compared against
            // the same reference.
            DateTime now = DateTime.UtcNow;
            // The task went idle two hours ago with a deadline eight minutes after that, so eight
            // minutes of budget remained when it entered the plan queue; the wait_plan_queue stage
            // and PLAN_BINDING_BUSY code mark it as a queued binding wait.
            OneCutBackgroundMaterialTask task = new OneCutBackgroundMaterialTask
            {
                Snapshot = new OneCutImmutableTaskSnapshot { AccountId = "synthetic-browser" },
                Status = OneCutBackgroundTaskStatus.WaitingRetry,
                RetryStage = OneCutRetryStage.Upload,
                PlatformVideoId = "synthetic-video", PlatformMaterialId = "synthetic-material",
                UploadStage = "wait_plan_queue", LastSessionFailureCode = "PLAN_BINDING_BUSY",
                UpdatedAt = now.AddHours(-2), BrowserWorkDeadlineUtc = now.AddHours(-2).AddMinutes(8)
            };
            // The first suspension must report true, showing that the old deadline-only state was
            // converted into a suspended budget.
            Assert(OneCutBackgroundCoordinator.SuspendBrowserPlanQueueBudget(task, now), "old queue was not migrated");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // A round trip through the store's serializer proves the suspended budget survives
            // persistence rather than living only in memory.
            task = serializer.Deserialize<OneCutBackgroundMaterialTask>(OneCutBackgroundTaskStore.Serialize(task));
            OneCutBackgroundCoordinator.ResumeBrowserPlanQueueBudget(task, now);
            // Worked case: deadline minus UpdatedAt is 8 minutes, so resuming at now must give now
            // plus 8, ignoring the two hours spent queued.
            Assert(Math.Abs((task.BrowserWorkDeadlineUtc - now).TotalMinutes - 8) < .01, "restart lost remaining work budget");

            // Second wait: with UpdatedAt at now+2min and the deadline at now+8min, suspending
            // stores 6 minutes, and resuming an hour later must give now+1h+6min rather than
            // restoring the full 8.
            task.UpdatedAt = now.AddMinutes(2);
            OneCutBackgroundCoordinator.SuspendBrowserPlanQueueBudget(task, now.AddMinutes(2));
            OneCutBackgroundCoordinator.ResumeBrowserPlanQueueBudget(task, now.AddHours(1));
            Assert(Math.Abs((task.BrowserWorkDeadlineUtc - now.AddHours(1)).TotalMinutes - 6) < .01, "requeue reset active budget");

            // Each label puts the task into a condition other than a pure local queue wait:
            // submitted, uncertain result, read-only recovery, platform update wait, or a
            // read-side failure code.
            string[] submittedStates = { "submitted", "uncertain", "recovery", "platform-update", "read-network", "title-pending" };
            foreach (string state in submittedStates)
            {
                // Each state gets a fresh deep copy, so flags set for one label do not carry over
                // into the next iteration.
                OneCutBackgroundMaterialTask candidate = serializer.Deserialize<OneCutBackgroundMaterialTask>(OneCutBackgroundTaskStore.Serialize(task));
                // A queue start an hour back means a resume would have residence time to add if it
                // wrongly treated the candidate as queued.
                candidate.BrowserPlanQueueStartedUtc = now.AddHours(-1);
                DateTime original = candidate.BrowserWorkDeadlineUtc;
                if (state == "submitted") candidate.PlanBindingSubmittedAtUtc = now;
                if (state == "uncertain") candidate.UploadResultUncertain = true;
                if (state == "recovery") candidate.ReadOnlyRecoveryPending = true;
                if (state == "platform-update") candidate.PlanUpdateWaitDeadlineUtc = now.AddMinutes(1);
                if (state == "read-network") candidate.LastSessionFailureCode = "READ_NETWORK";
                if (state == "title-pending") candidate.LastSessionFailureCode = "TITLE_SOURCE_PENDING";
              Assert(!OneCutBackgroundCoordinator.IsPureBrowserPlanQueueWait(candidate), state + " was treated as local queue");
              OneCutBackgroundCoordinator.ResumeBrowserPlanQueueBudget(candidate, now.AddHours(2));
              // Resuming two hours later must leave the deadline exactly unchanged for these
              // states.
              Assert(candidate.BrowserWorkDeadlineUtc == original, state + " verification limit was extended");
            }
            checks.Add("queue-clock/persist-restart/repeated-wait-preserves-active-budget/submitted-and-network-limits-preserved");

            // Two plans of 462 items each give the 924-task fixture; each batch is seeded as
            // already uploaded so only binding work remains.
            string root = NewRoot("924-expired-browser-queue");
            FakeDownloader localDownloader = new FakeDownloader(5);
            PlanPipelineGateway localGateway = new PlanPipelineGateway();
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, localDownloader, localGateway, 5, 0, 1);
            try
            {
                List<string> jobIds = new List<string>();
                List<OneCutBackgroundMaterialTask> allTasks = new List<OneCutBackgroundMaterialTask>();
                foreach (string plan in new[] { "synthetic-plan-a", "synthetic-plan-b" })
                {
                    string jobId = coordinator.EnqueueBatch(Request(root, "synthetic-account", plan, 462, false));
                    jobIds.Add(jobId);
                    allTasks.AddRange(SeedUploadedQueue(coordinator, jobId));
                }
                Assert(allTasks.Count == 924, "924 queue fixture not created");
                foreach (OneCutBackgroundMaterialTask queued in allTasks)
                {
                    // Every deadline is set 110 minutes in the past, so a sweep that counted queue
                    // residence would fail them all.
                    queued.BrowserWorkDeadlineUtc = now.AddMinutes(-110);
                    queued.UpdatedAt = now.AddHours(-2);
                }
                // The private expiry sweep is invoked by name so the real production path runs
                // without starting the coordinator loop.
                PlanTestCall(coordinator, "ExpireBrowserWaitingTasks", now);
                // Passing tasks stay WaitingRetry and carry a queue start time, showing they were
                // moved into a suspended budget instead of being failed.
                Assert(allTasks.All(item => item.Status == OneCutBackgroundTaskStatus.WaitingRetry && item.BrowserPlanQueueStartedUtc != default(DateTime)),
                    "sweep failed unstarted queued tasks");
                // Zero upload and confirm calls show the sweep only changed local state.
                Assert(localGateway.Inner.UploadCalls == 0 && localGateway.Inner.ConfirmCalls == 0, "queue sweep wrote to platform");
                checks.Add("924-aged-queued-tasks/real-expiry-sweep/zero-premature-failure/zero-platform-write");
            }
            finally { localGateway.Dispose(); StopAndClean(coordinator, localDownloader, root); }

            root = NewRoot("aged-browser-queue-resumes");
            localDownloader = new FakeDownloader(5);
            localGateway = new PlanPipelineGateway();
            coordinator = NewCoordinator(root, localDownloader, localGateway, 5, 0, 1);
            try
            {
                string jobId = coordinator.EnqueueBatch(Request(root, "synthetic-account", "synthetic-plan", 20, false));
                List<OneCutBackgroundMaterialTask> tasks = SeedUploadedQueue(coordinator, jobId);
                foreach (OneCutBackgroundMaterialTask queuedTask in tasks)
                {
                    // The aged values are saved to the coordinator's store, so the restarted
                    // instance reads them from disk.
                    queuedTask.BrowserWorkDeadlineUtc = DateTime.UtcNow.AddMinutes(-110);
                    queuedTask.UpdatedAt = DateTime.UtcNow.AddHours(-2);
                    ((OneCutBackgroundTaskStore)PlanTestField(coordinator, "store")).SaveTask(queuedTask);
                }
                // The batch snapshot is written next to the tasks, then the coordinator is
                // disposed so the new instance must rebuild everything from the root directory.
                OneCutBackgroundBatch batch = ((Dictionary<string, OneCutBackgroundBatch>)PlanTestField(coordinator, "batches"))[jobId];
                ((OneCutBackgroundTaskStore)PlanTestField(coordinator, "store")).SaveBatchSnapshot(batch, tasks);
                coordinator.Dispose();
                coordinator = NewCoordinator(root, localDownloader, localGateway, 5, 0, 1);
                // Persisted video IDs must survive the reload; without them the resumed tasks
                // would need a fresh upload.
                Assert(coordinator.GetTasks(jobId).All(item => !String.IsNullOrWhiteSpace(item.PlatformVideoId)), "fixture lost persisted video IDs");
                coordinator.Start();
                // Waits up to 20000 ms for all 20 tasks to succeed after the restart.
                WaitUntil(() => coordinator.GetTasks(jobId).All(item => item.Status == OneCutBackgroundTaskStatus.Succeeded), 20000,
                    "aged browser queue did not resume after restart");
                // Expected counts: no uploads because video IDs already exist, one confirm per
                // task (20), and at most one binding at a time for the plan.
                Assert(localGateway.Inner.UploadCalls == 0 && localGateway.Inner.ConfirmCalls == 20 &&
                       localGateway.Maximum["synthetic-plan"] == 1, "resume duplicated upload or overlapping binding: uploads=" +
                       localGateway.Inner.UploadCalls + ", confirms=" + localGateway.Inner.ConfirmCalls + ", concurrency=" +
                       localGateway.Maximum["synthetic-plan"]);
                // The gateway's start order must equal the seeding order, so the restart kept the
                // queue first-in, first-out.
                Assert(localGateway.Started.SequenceEqual(tasks.Select(item => item.LocalTaskId)), "resumed queue lost FIFO");
                checks.Add("persisted-aged-queue/restart/20-completed/FIFO/single-plan-writer/zero-reupload");
            }
            finally { localGateway.Dispose(); StopAndClean(coordinator, localDownloader, root); }
        }
        /// <summary>
        /// Throws InvalidOperationException with a fixed prefix followed by the check message,
        /// which aborts the calling self-test at the first failed condition.
        /// </summary>
        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("一刀不剪后台自测失败：" + message);
        }


        /// <summary>
        /// Resolves any candidate immediately to a synthetic video whose title and media URI are
        /// derived from the candidate's normalized value.
        /// </summary>
        private sealed class FakeResolver : IOneCutVideoResolver
        {
            public bool EmptyTitle { get; set; }
            public bool TrustedMediaFixture { get; set; }
            public bool IsAvailable { get { return true; } }
            public string AvailabilityMessage { get { return "ready"; } }

            /// <summary>
            /// Returns an already completed task; cancellation is only honoured if it was requested
            /// before the call.
            /// </summary>
            public Task<OneCutResolvedVideo> ResolveAsync(OneCutInputCandidate candidate, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The normalized value is URI-escaped, so an input such as "a b" gives a path
                // ending in a%20b.mp4 and any input forms a valid URI; TrustedMediaFixture
                // switches the host, and EmptyTitle yields an empty title.
                return Task.FromResult(new OneCutResolvedVideo
                {
                    Title = EmptyTitle ? String.Empty : "self-test-" + candidate.NormalizedValue,
                    Author = "self-test",
                    DirectMediaUri = new Uri((TrustedMediaFixture ? "https://v3.douyinvod.com/" : "https://self-test.invalid/") + Uri.EscapeDataString(candidate.NormalizedValue) + ".mp4"),
                    SuggestedExtension = ".mp4"
                });
            }
        }

        /// <summary>
        /// Records every resolve request and, when RejectFirst is set, runs the real ordered
        /// resolution pipeline with both stages failing for inputs ending in 0000.
        /// </summary>
        private sealed class AvailabilityQueueResolver : IOneCutVideoResolver
        {
            internal readonly List<string> Calls = new List<string>();
            internal bool RejectFirst;
            internal int PrimaryCalls;
            internal int ApiCalls;
            public bool IsAvailable { get { return true; } }
            public string AvailabilityMessage { get { return "fixture"; } }
            public Task<OneCutResolvedVideo> ResolveAsync(OneCutInputCandidate input, CancellationToken token)
            {
                token.ThrowIfCancellationRequested();
                // Calls is locked because concurrent resolves append to the same list.
                lock (Calls) Calls.Add(input.NormalizedValue);
                // Both stages throw a resolver exception flagged true, and PrimaryCalls and
                // ApiCalls count how often the pipeline reached each stage.
                if (RejectFirst && input.NormalizedValue.EndsWith("0000", StringComparison.Ordinal))
                    return new OneCutOrderedResolutionPipeline(
                        (candidate, cancellation) => { PrimaryCalls++; throw new OneCutResolverException("primary transient network error", true); },
                        (candidate, cancellation) => { ApiCalls++; throw new OneCutResolverException("API transient network error", true); }, 35000, 45000, 120000)
                        .ResolveAsync(input, token);
                // Other inputs, and every input when RejectFirst is false, go to a default
                // FakeResolver with a non-empty title.
                return new FakeResolver().ResolveAsync(input, token);
            }
        }

        /// <summary>
        /// Holds the resolution of one chosen input until ReleaseFirst supplies its title; every
        /// other input resolves at once with a fixed title.
        /// </summary>
        private sealed class FirstTitleBarrierResolver : IOneCutVideoResolver
        {
            private readonly string firstInput;
            /// <summary>
            /// A single completion source is shared, so once it completes, any later resolve of the
            /// same input gets that same outcome immediately.
            /// </summary>
            private readonly TaskCompletionSource<string> firstTitle = new TaskCompletionSource<string>();
            public FirstTitleBarrierResolver(string input) { firstInput = input; }
            public bool IsAvailable { get { return true; } }
            public string AvailabilityMessage { get { return "ready"; } }
            /// <summary>
            /// TrySetResult makes repeated releases, or a release after cancellation, do nothing
            /// instead of throwing.
            /// </summary>
            public void ReleaseFirst(string title) { firstTitle.TrySetResult(title); }
            public async Task<OneCutResolvedVideo> ResolveAsync(OneCutInputCandidate candidate, CancellationToken cancellationToken)
            {
                string title = "后完成选择不能影响本批首条原标题";
                if (candidate.NormalizedValue == firstInput)
                {
                    // Cancelling the token cancels the pending source, so the await ends with a
                    // cancellation exception instead of hanging; the registration is disposed in
                    // finally so it does not outlive the call.
                    IDisposable registration = cancellationToken.Register(delegate { firstTitle.TrySetCanceled(); });
                    try { title = await firstTitle.Task.ConfigureAwait(false); }
                    finally { registration.Dispose(); }
                }
                return new OneCutResolvedVideo
                {
                    Title = title,
                    Author = "self-test",
                    DirectMediaUri = new Uri("https://self-test.invalid/title-source.mp4"),
                    SuggestedExtension = ".mp4"
                };
            }
        }

        /// <summary>
        /// Writes a small fixed file to the exact target path after a configurable delay, while
        /// tracking how many downloads run at once and the order they started.
        /// </summary>
        private sealed class FakeDownloader : IOneCutBackgroundDownloader
        {
            private readonly int delayMilliseconds;
            private int active;
            private int maximumActive;
            private readonly List<string> startedPaths = new List<string>();
            private readonly object sync = new object();

            public FakeDownloader(int delay) { delayMilliseconds = delay; }
            public int Active { get { return active; } }
            public int MaximumActive { get { return maximumActive; } }
            /// <summary>
            /// Returns a copy taken under the lock, so callers can enumerate it while downloads
            /// keep appending.
            /// </summary>
            public IList<string> StartedPaths { get { lock (sync) return startedPaths.ToList(); } }

            public async Task<string> DownloadAsync(OneCutResolvedVideo video, string exactTargetPath,
                IProgress<OneCutDownloadProgress> progress, CancellationToken cancellationToken)
            {
                // The incremented value is this call's view of concurrent downloads.
                int current = Interlocked.Increment(ref active);
                int maximum;
                // Compare-and-swap loop for the peak: it retries only while the count is higher
                // than the stored maximum and another thread changed the maximum in between; for
                // example, two overlapping calls leave the maximum at 2.
                do { maximum = maximumActive; }
                while (current > maximum && Interlocked.CompareExchange(ref maximumActive, current, maximum) != maximum);
                try
                {
                    lock (sync) startedPaths.Add(exactTargetPath);
                    await Task.Delay(delayMilliseconds, cancellationToken).ConfigureAwait(false);
                    // Covers a cancellation that arrives just as the delay completes, before any
                    // file is written.
                    cancellationToken.ThrowIfCancellationRequested();
                    Directory.CreateDirectory(Path.GetDirectoryName(exactTargetPath));
                    // A non-trivial ISO BMFF header for the production file verifier.
                    byte[] content = new byte[2048];
                    content[4] = (byte)'f'; content[5] = (byte)'t'; content[6] = (byte)'y'; content[7] = (byte)'p';
                    for (int i = 12; i < content.Length; i++) content[i] = (byte)(i % 251);
                    File.WriteAllBytes(exactTargetPath, content);
                    // Progress is reported once at 100 percent with the full byte count, and only
                    // when a progress sink was supplied.
                    if (progress != null) progress.Report(new OneCutDownloadProgress { DownloadedBytes = content.Length, TotalBytes = content.Length, Percent = 100 });
                    return exactTargetPath;
                }
                finally { Interlocked.Decrement(ref active); }
            }
        }

        private sealed partial class FakeGateway : IOneCutPlatformMaterialGateway, IDisposable, IOneCutPlatformMaterialCheckpointSource
        {
            /// <summary>
            /// Read through Volatile.Read in AcquireCalls so readers on other threads see the
            /// latest count.
            /// </summary>
            private int acquireCalls;
            private int uncertainConfirmRaised;
            private int incompleteConfirmRaised;
            public bool ReusePersistedVideo;
            public event Action<OneCutBackgroundMaterialTask, OneCutPlatformUploadResult> PlatformCheckpoint;
            public string PausedAccountId { get; set; }
            public bool ConfirmUncertainOnce { get; set; }
            public int SessionStartingFailures { get; set; }
            public int LegacyHttpZeroPlanReadFailures { get; set; }
            public int SessionPreparationDelayMilliseconds { get; set; }
            public int AcquireCalls { get { return Volatile.Read(ref acquireCalls); } }
            public int FindCalls { get; private set; }
            public int FindFailures { get; set; }
            public bool UploadUncertainWithoutIdOnce { get; set; }
            public int HiddenExistingFinds { get; set; }
            public int UploadCalls { get; private set; }
            public int ConfirmCalls { get; private set; }
            public bool ExistingBindingConfirmed { get; set; }
            public bool CheckpointThenFailBind { get; set; }
            public bool ClearSubmissionBeforeFailure { get; set; }
            public bool ReturnIncompleteConfirmationOnce { get; set; }
            public bool MissingPlanTitleDuringPreflight { get; set; }
            public Action<OneCutBackgroundMaterialTask> BeforeConfirmResponse { get; set; }
            public bool FailAfterConfirmCallback { get; set; }
            public Func<OneCutBackgroundMaterialTask, Exception> SessionFault { get; set; }
            public Func<OneCutBackgroundMaterialTask, Exception> FindFault { get; set; }
            /// <summary>
            /// Reports the peak recorded for an account under the shared lock, and 0 for an account
            /// never seen.
            /// </summary>
            public int MaximumFor(string accountId) { lock (sync) { int value; return maximumByAccount.TryGetValue(accountId, out value) ? value : 0; } }
            /// <summary>
            /// Returns a snapshot copy taken under the lock, like the downloader's StartedPaths.
            /// </summary>
            public IList<string> ObservedTargets { get { lock (sync) return observedTargets.ToList(); } }
        }
    }
}
