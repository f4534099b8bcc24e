/*
 * Self-tests for the background one-cut coordinator, each run against its own data folder from
 * NewRoot with a fake resolver and a fake downloader. A scenario enqueues a batch, starts the
 * coordinator, polls with WaitUntil and then checks task rows and resolver call counts. Restart
 * scenarios dispose the coordinator, edit task records, save them through a separate task store on
 * the same data path, and build a new coordinator so it picks up the edited state. Every scenario
 * ends in StopAndClean inside finally, even when an assertion throws. The reflection helpers at
 * the end read private coordinator fields and call private methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal static partial class OneCutBackgroundSelfTests
    {
        internal static string IsolatedRoot;

        /// <summary>
        /// Runs three scenarios in sequence: a material that cannot be resolved, ordering of a
        /// persisted retry against fresh work, and migration of resolution failures saved in an
        /// older format.
        /// </summary>
        private static void TestUnavailableSourceAndFirstPassPriority(List<string> checks)
        {
            string root = NewRoot("source-availability");
            // The assertions below expect the first task by sequence to fail resolution while the
            // other two succeed.
            AvailabilityQueueResolver resolver = new AvailabilityQueueResolver { RejectFirst = true };
            FakeDownloader downloader = new FakeDownloader(5);
            // With concurrency 1, tasks are handled one at a time, so resolver call order is
            // predictable. MaxRetries of 2 shows that a resolution failure is not retried even
            // when retries are allowed. The later scenarios reuse this settings object.
            OneCutSettings settings = new OneCutSettings
            {
                MaxConcurrency = 1,
                CustomDownloadConcurrency = 1,
                PerformanceMode = "custom",
                MaxInputCount = 500,
                MaxRetries = 2
            };
            OneCutBackgroundCoordinator first = new OneCutBackgroundCoordinator(
                Path.Combine(root, "data"), resolver, downloader, null,
                settings, false);

            try
            {
                string batch = first.EnqueueBatch(Request(root, "availability-account", "availability-plan", 3, false));
                first.Start();
                // The batch is done when every task has either failed or reached 100 percent
                // download, within 5000 ms.
                WaitUntil(() => first.GetTasks(batch).All(row =>
                    row.Status == OneCutBackgroundTaskStatus.Failed || row.DownloadPercent == 100),
                    5000,
                    "不可用作品没有退出队列或挡住后续健康任务");
                List<OneCutBackgroundMaterialTask> tasks = first.GetTasks(batch)
                    .OrderBy(row => row.Sequence).ToList();
                // One attempt, one primary call and one API call mean the failed material was
                // tried once and not retried. The two later tasks still downloaded.
                Assert(tasks[0].Status == OneCutBackgroundTaskStatus.Failed
                    && tasks[0].ErrorCode == "RESOLUTION_EXHAUSTED"
                    && tasks[0].DownloadAttempts == 1
                    && resolver.PrimaryCalls == 1
                    && resolver.ApiCalls == 1
                    && tasks.Skip(1).All(row => row.DownloadPercent == 100),
                    "永久解析结果被自动重试，或后续两条没有下载");
                // The boolean marks a failure as transient. A resolver failure is not retried even
                // when flagged transient, while a download failure is retried only when flagged.
                Assert(!OneCutBackgroundCoordinator.CanRetryDownloadFailure(
                        new OneCutDownloadException("forbidden", false))
                    && !OneCutBackgroundCoordinator.CanRetryDownloadFailure(
                        new OneCutResolverException("timeout", true))
                    && OneCutBackgroundCoordinator.CanRetryDownloadFailure(
                        new OneCutDownloadException("timeout", true)),
                    "解析失败不应重试，文件传输瞬时失败仍可有限重试");
                checks.Add("two-channels-once-despite-MaxRetries-2/two-later-healthy-downloads/parser-no-retry-file-transfer-retry-preserved");
            }
            finally { StopAndClean(first, downloader, root); }

            root = NewRoot("first-pass-priority");
            resolver = new AvailabilityQueueResolver();
            downloader = new FakeDownloader(5);
            first = new OneCutBackgroundCoordinator(
                Path.Combine(root, "data"), resolver, downloader, null,
                settings, false);
            try
            {
                string batch = first.EnqueueBatch(Request(root, "priority-account", "priority-plan", 3, false));
                // The first task is read before Dispose, so its record can be changed and saved
                // before a new coordinator loads the data folder.
                OneCutBackgroundMaterialTask retry = first.GetTasks(batch).OrderBy(row => row.Sequence).First();
                first.Dispose();
                retry.Status = OneCutBackgroundTaskStatus.WaitingRetry;
                retry.RetryStage = OneCutRetryStage.Download;
                retry.DownloadAttempts = 1;
                // The retry is made due one second ago, so any delay in retrying it comes from
                // queue priority and not from its schedule.
                retry.NextAttemptAt = DateTime.Now.AddSeconds(-1);
                new OneCutBackgroundTaskStore(Path.Combine(root, "data")).SaveTask(retry);
                first = new OneCutBackgroundCoordinator(
                    Path.Combine(root, "data"), resolver, downloader, null,
                    settings, false);
                first.Start();
                WaitUntil(() => first.GetTasks(batch).All(row => row.DownloadPercent == 100),
                    5000, "首轮优先队列没有完成");
                // Calls is locked before reading because the resolver records calls while the
                // coordinator runs. Three calls with the retried link last show that both
                // untouched tasks were resolved first.
                lock (resolver.Calls)
                {
                    Assert(resolver.Calls.Count == 3
                        && resolver.Calls[2] == retry.Snapshot.MaterialLink,
                        "失败的第一条抢在尚未解析的后续任务前面重试");
                }
                checks.Add("persisted-retry-yields-to-untouched-tasks");
            }
            finally { StopAndClean(first, downloader, root); }

            // Only a known-resolution short-circuit from an older binary is
            // retired.
            root = NewRoot("old-resolution-retry-migration");
            resolver = new AvailabilityQueueResolver();
            downloader = new FakeDownloader(5);
            first = new OneCutBackgroundCoordinator(
                Path.Combine(root, "data"), resolver, downloader, null,
                settings, false);
            try
            {
                // Four tasks: two in the old failed-resolution state, one interrupted mid-resolve
                // and one untouched.
                string batch = first.EnqueueBatch(Request(root, "migration-account", "migration-plan", 4, false));
                List<OneCutBackgroundMaterialTask> tasks = first.GetTasks(batch)
                    .OrderBy(row => row.Sequence).ToList();
                first.Dispose();
                OneCutBackgroundTaskStore store = new OneCutBackgroundTaskStore(Path.Combine(root, "data"));
                // Task 0 is saved as WaitingRetry and task 1 as Failed. Both get the exception
                // type name as the error code and a message listing every channel's outcome, which
                // is the old stored form.
                for (int index = 0; index < 2; ++index)
                {
                    tasks[index].Status = index == 0
                        ? OneCutBackgroundTaskStatus.WaitingRetry
                        : OneCutBackgroundTaskStatus.Failed;
                    tasks[index].RetryStage = OneCutRetryStage.Download;
                    tasks[index].DownloadAttempts = 1;
                    tasks[index].NextAttemptAt = DateTime.Now.AddSeconds(-1);
                    tasks[index].ErrorCode = "OneCutResolverException";
                    tasks[index].ErrorMessage = "三个解析通道均未成功。高码率解析：无资源；备用 API：超时；旧版：无数据";
                    store.SaveTask(tasks[index]);
                }
                // Resolving with one attempt stands for work cut off by a shutdown. It must still
                // be resolved and downloaded after restart.
                tasks[2].Status = OneCutBackgroundTaskStatus.Resolving;
                tasks[2].DownloadAttempts = 1;
                store.SaveTask(tasks[2]);
                first = new OneCutBackgroundCoordinator(
                    Path.Combine(root, "data"), resolver, downloader, null,
                    settings, false);
                first.Start();
                WaitUntil(() => first.GetTasks(batch).All(row =>
                    row.Status == OneCutBackgroundTaskStatus.Failed
                    || row.DownloadPercent == 100),
                    5000, "旧版已完成的解析失败未停止，或误拦截了中断恢复任务");
                List<OneCutBackgroundMaterialTask> final = first.GetTasks(batch)
                    .OrderBy(row => row.Sequence).ToList();
                // The two old records must become Failed with RESOLUTION_EXHAUSTED and the new
                // message prefix, with no extra attempt. Tasks 2 and 3 must still download.
                Assert(final.Take(2).All(row => row.Status == OneCutBackgroundTaskStatus.Failed
                    && row.DownloadAttempts == 1
                    && row.ErrorCode == "RESOLUTION_EXHAUSTED"
                    && row.ErrorMessage.StartsWith("暂未取得视频，请稍后重试"))
                    && final.Skip(2).All(row => row.DownloadPercent == 100),
                    "旧版解析失败迁移不准确");
                lock (resolver.Calls)
                {
                    // Exactly two resolver calls, for tasks 2 and 3, prove the migrated records
                    // were not resolved again.
                    Assert(resolver.Calls.Count == 2,
                        "旧版解析失败任务在重启后又被调用");
                }
                checks.Add("old-completed-parse-failure-no-retry-after-restart/interrupted-and-untouched-work-still-recover");
            }
            finally { StopAndClean(first, downloader, root); }
        }

        // Non-public planner members are inspected through reflection.
        private static object PlanTestField(object owner, string name)
        {
            // If the field does not exist, GetField returns null and this line throws a
            // NullReferenceException.
            return owner.GetType().GetField(name,
                System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic).GetValue(owner);
        }

        private static object PlanTestCall(object owner, string name,
            params object[] values)
        {
            try
            {
                return owner.GetType().GetMethod(name,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(owner, values);
            }
            catch (System.Reflection.TargetInvocationException error)
            {
                // The inner exception is rethrown so callers see the planner's own exception type
                // and not the reflection wrapper.
                throw error.InnerException;
            }
        }

        private static OneCutBackgroundMaterialTask PlanLiveTask(
            OneCutBackgroundCoordinator owner, string id)
        {
            // Returns the object held in the coordinator's private tasks dictionary, so a test
            // sees and changes the live task. An unknown id throws KeyNotFoundException.
            return ((Dictionary<string, OneCutBackgroundMaterialTask>)PlanTestField(owner, "tasks"))[id];
        }
    }
}
