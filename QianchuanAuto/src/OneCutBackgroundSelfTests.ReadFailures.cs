/*
 * Checks how failed platform reads are routed. First, RequireUnifiedReadSuccess is fed hand-built
 * QianchuanReadResult values, and the type of the exception it throws is checked: transient
 * errors, identity or permission denials, deferred plan reads and cancellation each have a fixed
 * outcome. The later scenarios build a background coordinator over fake downloader and gateway
 * objects. They inject deferred-read exceptions through the gateway's BeforeConfirmResponse and
 * FindFault hooks, then poll task state with WaitUntil to check retry budgets, kept video ids,
 * upload counts, and whether other plans and accounts keep running. Each passing step appends a
 * label to the shared checks list, and every coordinator scenario calls StopAndClean in a finally
 * so its root is torn down even when an assertion throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace QianchuanAuto
{
    internal static partial class OneCutBackgroundSelfTests
    {
        /// <summary>
        /// Calls the gateway's routing method directly, with no coordinator, so only the choice of
        /// exception type is tested; every call uses the same read path.
        /// </summary>
        private static void TestUnifiedReadFailureRoutes(List<string> checks)
        {
            // Transient read errors must come back as OneCutPlatformSessionStartingException, not
            // as an account pause; one check label is added per error value.
            QianchuanReadError[] allowed = new QianchuanReadError[]
            {
                QianchuanReadError.PageNotReady, QianchuanReadError.Network, QianchuanReadError.Timeout,
                QianchuanReadError.StaleSession, QianchuanReadError.Cancelled, QianchuanReadError.RateLimited,
                QianchuanReadError.CoolingDown
            };
            foreach (QianchuanReadError error in allowed)
            {
                // The exception is captured instead of asserted inside the try. If the call
                // returns normally, caught stays null and the `is` test below fails, so a missing
                // throw is caught as well as a wrong exception type.
                Exception caught = null;
                try
                {
                    QianchuanWebViewMaterialGateway.RequireUnifiedReadSuccess(new QianchuanReadResult
                    {
                        Error = error,
                        Message = QianchuanTransport.Describe(error)
                    }, "/ad/api/pmc/v1/uni-promotion/material/get-ad-material-counts?adId=private-plan", CancellationToken.None);
                }
                catch (Exception ex) { caught = ex; }
                Assert(caught is OneCutPlatformSessionStartingException, "暂时只读失败仍暂停整个账号：" + error);
                checks.Add("unified-read-auto-recovery-" + error);
            }

            // Identity, verification and access-denied errors must instead pause account uploads
            // through OneCutAccountUploadPauseException.
            QianchuanReadError[] deferred = new QianchuanReadError[]
            {
                QianchuanReadError.LoginExpired, QianchuanReadError.NeedVerification, QianchuanReadError.AccessDenied
            };
            foreach (QianchuanReadError error in deferred)
            {
                Exception caught = null;
                try
                {
                    QianchuanWebViewMaterialGateway.RequireUnifiedReadSuccess(new QianchuanReadResult
                    {
                        Error = error,
                        Message = QianchuanTransport.Describe(error)
                    }, "/ad/api/pmc/v1/uni-promotion/material/get-ad-material-counts?adId=private-plan", CancellationToken.None);
                }
                catch (Exception ex) { caught = ex; }
                Assert(caught is OneCutAccountUploadPauseException, "真实身份或权限拒绝被自动恢复：" + error);
                checks.Add("unified-read-security-pause-" + error);
            }
            // HTTP 401 and 403 still pause the account even when Error is BusinessError and the
            // body carries a business status code, so the HTTP status takes precedence over the
            // body classification.
            foreach (int status in new int[] { 401, 403 })
            {
                Exception caught = null;
                try
                {
                    QianchuanWebViewMaterialGateway.RequireUnifiedReadSuccess(new QianchuanReadResult
                    {
                        Status = status,
                        Error = QianchuanReadError.BusinessError,
                        Body = "{\"status_code\":-1}"
                    }, "/ad/api/pmc/v1/uni-promotion/material/get-ad-material-counts?adId=private-plan", CancellationToken.None);
                }
                catch (Exception ex) { caught = ex; }
                Assert(caught is OneCutAccountUploadPauseException,
                    "业务体覆盖了HTTP身份或权限拒绝");
                checks.Add("unified-read-http-security-precedence-" + status.ToString(CultureInfo.InvariantCulture));
            }
            // A status-200 BusinessError or ContractChanged read must be deferred rather than
            // pause anything. Only OneCutPlatformReadDeferredException is caught here, so any
            // other exception type escapes and fails the whole self-test run.
            QianchuanReadError[] deferredPlan = new QianchuanReadError[]
            {
                QianchuanReadError.BusinessError, QianchuanReadError.ContractChanged
            };
            foreach (QianchuanReadError error in deferredPlan)
            {
                OneCutPlatformReadDeferredException deferredPlanException = null;
                try
                {
                    QianchuanWebViewMaterialGateway.RequireUnifiedReadSuccess(new QianchuanReadResult
                    {
                        Status = 200,
                        Error = error,
                        Body = "{\"status_code\":-1,\"message\":\"private-token-value\",\"data\":null}"
                    }, "/ad/api/pmc/v1/uni-promotion/material/get-ad-material-counts?adId=private-plan", CancellationToken.None);
                }
                catch (OneCutPlatformReadDeferredException ex) { deferredPlanException = ex; }
                // The null check comes first so that short-circuiting avoids touching properties
                // when nothing was thrown. The exception must keep status 200 and platform code
                // "-1" taken from the body's status_code. Neither Message nor ResponseShape may
                // contain the body's message text, and ResponseShape must not contain the adId
                // value from the path either.
                Assert(deferredPlanException != null && deferredPlanException.HttpStatus == 200 &&
                    deferredPlanException.PlatformCode == "-1" &&
                    !deferredPlanException.Message.Contains("private-token-value") &&
                    !deferredPlanException.ResponseShape.Contains("private-plan") &&
                    !deferredPlanException.ResponseShape.Contains("private-token-value"),
                    "计划读取失败没有保留准确脱敏证据");
                checks.Add("unified-read-plan-deferral-metadata-" + error);
            }
            // The token is cancelled before the call and the result object is empty, so the
            // cancellation must be honoured regardless of result content. The catch also matches
            // derived cancellation exceptions.
            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            {
                cancellation.Cancel();
                bool cancelled = false;
                try
                {
                    QianchuanWebViewMaterialGateway.RequireUnifiedReadSuccess(new QianchuanReadResult(),
                        "/ad/api/pmc/v1/uni-promotion/material/get-ad-material-counts?adId=private-plan",
                        cancellation.Token);
                }
                catch (OperationCanceledException) { cancelled = true; }
                Assert(cancelled, "已取消的读取仍能继续");
                checks.Add("unified-read-cancellation-preserved");
            }
        }

        /// <summary>
        /// Covers video-info read waits, bare-403 session rechecks and their bounds, first directly
        /// against the gateway and then end to end through fresh coordinators, each on its own
        /// root.
        /// </summary>
        private static void TestLightweightReadRecovery(List<string> checks)
        {
            // A read-only video-info path; the bare-403 checks below contrast it with a write
            // path.
            string informationPath = "/ad/api/creation/v1/material/get-video-play-info?vid=test-video";
            Exception caught = null;
            try
            {
                // Business code 2 on this path must be deferred with ReasonCode READ_VIDEO_PENDING
                // rather than fail or pause.
                QianchuanWebViewMaterialGateway.RequireUnifiedReadSuccess(new QianchuanReadResult
                {
                    Status = 200, Error = QianchuanReadError.BusinessError, Body = "{\"status_code\":2,\"message\":\"pending\"}"
                }, informationPath, CancellationToken.None);
            }
            catch (Exception ex) { caught = ex; }
            Assert(caught is OneCutPlatformReadDeferredException && ((OneCutPlatformReadDeferredException)caught).ReasonCode == "READ_VIDEO_PENDING",
                "视频业务码2未进入只读自动重查");
            checks.Add("video-code2-scoped-read-only-recovery");
            // A bare rejection is recognised only for status 403 with a plain "Forbidden" body on
            // a read path. A JSON body with a message, a material-add path, or status 401 each
            // make the check return false.
            Assert(QianchuanWebViewMaterialGateway.IsBareReadAccessRejection(403, "Forbidden", informationPath) &&
                !QianchuanWebViewMaterialGateway.IsBareReadAccessRejection(403, "{\"message\":\"无权限\"}", informationPath) &&
                !QianchuanWebViewMaterialGateway.IsBareReadAccessRejection(403, "Forbidden", "/ad/api/creation/material/add") &&
                !QianchuanWebViewMaterialGateway.IsBareReadAccessRejection(401, "Forbidden", informationPath),
                "403重查越过了明确权限或写接口边界");
            // A bare 403 body still pauses the account when the result's Error is NeedVerification
            // or LoginExpired, so an explicit error outranks the bare-rejection rule.
            foreach (QianchuanReadError error in new QianchuanReadError[] { QianchuanReadError.NeedVerification, QianchuanReadError.LoginExpired })
            {
                bool paused = false;
                try
                {
                    QianchuanWebViewMaterialGateway.RequireUnifiedReadSuccess(new QianchuanReadResult
                    {
                        Status = 403, Body = "Forbidden", Error = error
                    }, informationPath, CancellationToken.None);
                }
                catch (OneCutAccountUploadPauseException) { paused = true; }
                Assert(paused, "自动核验绕过了登录或安全验证");
            }
            checks.Add("bare403-read-only-explicit-auth-security-permission-and-write-guards");
            // Two different official pages must both pass ValidateExistingPage with the same state
            // and value, so switching pages within one session keeps the basic account check
            // valid.
            Assert(OneCutUploadSessionCheckPolicy.ValidateExistingPage(
                    "https://compass.jinritemai.com/shop", "complete", "123") &&
                OneCutUploadSessionCheckPolicy.ValidateExistingPage(
                    "https://fxg.jinritemai.com/ffa/m/home", "complete", "123"),
                "同一会话官方页面切换使基础账户计划检查失效");
            checks.Add("shared-official-page-basic-proof-does-not-grant-write-readiness");
            string root = NewRoot("light-video-read-recovery");
            OneCutBackgroundSelfTests.FakeDownloader downloader = new OneCutBackgroundSelfTests.FakeDownloader(5);
            OneCutBackgroundSelfTests.FakeGateway gateway = new OneCutBackgroundSelfTests.FakeGateway();
            int misses = 0;
            // Throws only on the first confirm for recover-plan. The first call raises misses to 1
            // and throws; the second raises it to 2 and passes. Interlocked is used because the
            // hook runs on coordinator worker threads.
            gateway.BeforeConfirmResponse = delegate(OneCutBackgroundMaterialTask task)
            {
                if (task.Snapshot.TargetPlanId == "recover-plan" && Interlocked.Increment(ref misses) == 1)
                    throw new OneCutPlatformReadDeferredException(
                        "READ_VIDEO_PENDING", "self-test video pending", 200, "2", "", 0, null, null);
            };
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway, 3, 0, 2);
            try
            {
                string batchId = coordinator.EnqueueBatch(Request(root, "read-account", "recover-plan", 1, false));
                coordinator.Start();
                // Polls until the task has been moved to WaitingRetry with the pending code, which
                // shows that the worker released it instead of blocking.
                WaitUntil(delegate
                {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(batchId).Single();
                    return task.Status == OneCutBackgroundTaskStatus.WaitingRetry
                        && task.ErrorCode == "READ_VIDEO_PENDING";
                }, 4000, "没有释放读取等待任务");
                OneCutBackgroundMaterialTask waiting = coordinator.GetTasks(batchId).Single();
                string preservedVid = waiting.PlatformVideoId;
                // The wait must keep the uploaded video id, count exactly one video-info read, and
                // use at most one upload attempt, so the read wait does not spend the upload retry
                // budget.
                Assert(!string.IsNullOrWhiteSpace(preservedVid) &&
                    waiting.VideoInfoReadAttempts == 1 && waiting.UploadAttempts <= 1,
                    "读取等待丢失视频或消耗上传重试次数：" + waiting.Status + "/" + waiting.ErrorCode + "/" +
                    waiting.VideoInfoReadAttempts + "/" + waiting.UploadAttempts + "/" + preservedVid);
                // A second plan on the same account must finish while the first task is still
                // waiting.
                string healthyBatch = coordinator.EnqueueBatch(Request(root, "read-account", "healthy-plan", 1, false));
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(healthyBatch).Single().Status == OneCutBackgroundTaskStatus.Succeeded;
                }, 4000, "视频信息等待拖停其他计划");
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(batchId).Single().Status == OneCutBackgroundTaskStatus.Succeeded;
                }, 7000, "视频信息未自动恢复");
                // Two uploads means one per batch, so the recovered task reused its video instead
                // of transferring it again. Its read counter must be reset to 0 after success.
                Assert(gateway.UploadCalls == 2 &&
                    coordinator.GetTasks(batchId).Single().PlatformVideoId == preservedVid &&
                    coordinator.GetTasks(batchId).Single().VideoInfoReadAttempts == 0,
                    "自动重查重复传输视频或未清除计数");
                checks.Add("video-read-auto-recovery-releases-worker-healthy-plan-continues-no-retransfer");
            }
            finally { StopAndClean(coordinator, downloader, root); }

            // Restart scenario: this hook always throws, so the task can only leave the wait after
            // the coordinator is rebuilt with a gateway that has no hook.
            root = NewRoot("light-video-read-restart");
            downloader = new OneCutBackgroundSelfTests.FakeDownloader(5);
            gateway = new OneCutBackgroundSelfTests.FakeGateway();
            gateway.BeforeConfirmResponse = delegate(OneCutBackgroundMaterialTask task)
            {
                throw new OneCutPlatformReadDeferredException(
                    "READ_VIDEO_PENDING", "self-test pending before restart", 200, "2", "", 0, null, null);
            };
            coordinator = NewCoordinator(root, downloader, gateway, 3, 0, 2);
            try
            {
                string batchId = coordinator.EnqueueBatch(Request(root, "restart-account", "restart-plan", 1, false));
                coordinator.Start();
                WaitUntil(delegate
                {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(batchId).Single();
                    return task.ErrorCode == "READ_VIDEO_PENDING";
                }, 4000, "重启前未进入读取等待");
                string preservedVid = coordinator.GetTasks(batchId).Single().PlatformVideoId;
                // The first coordinator is shut down and disposed before a new one is built on the
                // same root, so the new one starts from what was stored under that root.
                coordinator.RequestShutdown();
                coordinator.Dispose();
                // A fresh gateway has no hook and starts its UploadCalls count at zero, which is
                // why the restart check below expects 0 uploads.
                gateway = new OneCutBackgroundSelfTests.FakeGateway();
                gateway.ReusePersistedVideo = true;
                coordinator = NewCoordinator(root, downloader, gateway, 3, 0, 2);
                // Read before Start, so the read budget of 1 and the video id must come from the
                // stored state alone.
                OneCutBackgroundMaterialTask restored = coordinator.GetTasks(batchId).Single();
                Assert(restored.VideoInfoReadAttempts == 1 &&
                    restored.PlatformVideoId == preservedVid,
                    "重启丢失读取预算或上传凭据");
                coordinator.Start();
                WaitUntil(delegate
                {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(batchId).Single();
                    return task.Status == OneCutBackgroundTaskStatus.Succeeded;
                }, 8000, "重启后未继续读取确认");
                Assert(gateway.UploadCalls == 0 &&
                    coordinator.GetTasks(batchId).Single().PlatformVideoId == preservedVid,
                    "重启后重复传输已有视频");
                checks.Add("video-read-restart-preserves-budget-vid-and-reuses-upload");
            }
            finally { StopAndClean(coordinator, downloader, root); }

            // Cancel scenario: every confirm throws pending, and the interlocked counter records
            // how many reads happen.
            root = NewRoot("light-video-read-cancel");
            downloader = new OneCutBackgroundSelfTests.FakeDownloader(5);
            gateway = new OneCutBackgroundSelfTests.FakeGateway();
            int cancelReads = 0;
            gateway.BeforeConfirmResponse = delegate(OneCutBackgroundMaterialTask task)
            {
                Interlocked.Increment(ref cancelReads);
                throw new OneCutPlatformReadDeferredException(
                    "READ_VIDEO_PENDING", "self-test pending before cancel", 200, "2", "", 0, null, null);
            };
            coordinator = NewCoordinator(root, downloader, gateway, 3, 0, 2);
            try
            {
                string batchId = coordinator.EnqueueBatch(Request(root, "cancel-account", "cancel-plan", 1, false));
                coordinator.Start();
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(batchId).Single().ErrorCode == "READ_VIDEO_PENDING";
                }, 4000, "取消前未进入读取等待");
                // After cancelling during the wait, the 2300 ms sleep gives any recheck timer time
                // to fire. The task must be Cancelled with exactly one read and one upload, so no
                // recheck runs after cancellation and the upload is kept.
                coordinator.CancelBatch(batchId);
                Thread.Sleep(2300);
                Assert(coordinator.GetTasks(batchId).Single().Status == OneCutBackgroundTaskStatus.Cancelled
                    && cancelReads == 1 && gateway.UploadCalls == 1,
                    "取消后自动重查仍在执行");
                checks.Add("video-read-cancel-stops-timer-and-retains-upload-identity");
            }
            finally { StopAndClean(coordinator, downloader, root); }

            // Bounded scenario: every confirm throws pending, so the task can only end by hitting
            // the recheck limit.
            root = NewRoot("light-video-read-bounded");
            downloader = new OneCutBackgroundSelfTests.FakeDownloader(5);
            gateway = new OneCutBackgroundSelfTests.FakeGateway();
            int terminalHits = 0;
            gateway.BeforeConfirmResponse = delegate(OneCutBackgroundMaterialTask task)
            {
                Interlocked.Increment(ref terminalHits);
                throw new OneCutPlatformReadDeferredException(
                    "READ_VIDEO_PENDING", "self-test pending", 200, "2", "", 0, null, null);
            };
            coordinator = NewCoordinator(root, downloader, gateway, 3, 0, 2);
            try
            {
                string batchId = coordinator.EnqueueBatch(Request(root, "limit-account", "limit-plan", 1, false));
                coordinator.Start();
                WaitUntil(delegate
                {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(batchId).Single();
                    return task.Status == OneCutBackgroundTaskStatus.Failed;
                }, 30000, "视频信息重查没有上限");
                OneCutBackgroundMaterialTask terminal = coordinator.GetTasks(batchId).Single();
                string preservedVid = terminal.PlatformVideoId;
                // Four hits means the first read plus three automatic rechecks before the task
                // fails. Uploads stay at one throughout.
                Assert(terminalHits == 4 && terminal.VideoInfoReadAttempts == 4 &&
                    gateway.UploadCalls == 1,
                    "重查上限不准确或重复上传");
                // The hook is cleared before RetryFailed so the next confirm succeeds. The manual
                // retry must reuse the stored video id without another upload.
                gateway.BeforeConfirmResponse = null;
                coordinator.RetryFailed(batchId);
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(batchId).Single().Status == OneCutBackgroundTaskStatus.Succeeded;
                }, 4000, "手动重试未复用已有结果");
                Assert(gateway.UploadCalls == 1 &&
                    coordinator.GetTasks(batchId).Single().PlatformVideoId == preservedVid,
                    "手动恢复重复上传");
                checks.Add("video-read-three-retries-terminal-explicit-retry-keeps-vid");
            }
            finally { StopAndClean(coordinator, downloader, root); }

            // FindFault returns, rather than throws, a status-403 READ_SESSION_RECHECK fault on
            // the first call only; later calls get null.
            root = NewRoot("light-session-read-recovery");
            downloader = new OneCutBackgroundSelfTests.FakeDownloader(5);
            gateway = new OneCutBackgroundSelfTests.FakeGateway();
            int forbidden = 0;
            gateway.FindFault = delegate(OneCutBackgroundMaterialTask task)
            {
                if (Interlocked.Increment(ref forbidden) != 1) return null;
                return new OneCutPlatformReadDeferredException(
                    "READ_SESSION_RECHECK", "self-test forbidden", 403, "unavailable", "", 0, null, null);
            };
            coordinator = NewCoordinator(root, downloader, gateway, 3, 0, 2);
            try
            {
                string batchId = coordinator.EnqueueBatch(Request(root, "session-account", "session-plan", 1, false));
                coordinator.Start();
                WaitUntil(delegate
                {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(batchId).Single();
                    return task.Status == OneCutBackgroundTaskStatus.WaitingRetry;
                }, 4000, "裸403立即暂停整个账户");
                OneCutBackgroundMaterialTask waiting = coordinator.GetTasks(batchId).Single();
                // After one bare 403 the task must have one session recheck, a pending session
                // page reset, and no upload attempts.
                Assert(waiting.ReadSessionRecheckAttempts == 1 &&
                    waiting.SessionPageResetPending &&
                    waiting.UploadAttempts == 0,
                    "裸403未请求重新准备页面或消耗了传输重试次数");
                // The 12-second timeout leaves room for the page to be prepared again. Success
                // must come with a single upload.
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(batchId).Single().Status == OneCutBackgroundTaskStatus.Succeeded;
                }, 12000, "会话核验未自动恢复");
                Assert(gateway.UploadCalls == 1, "会话核验重复上传");
                checks.Add("bare403-bounded-session-page-reprepare-and-automatic-continuation");
            }
            finally { StopAndClean(coordinator, downloader, root); }

            // Persistent-403 scenario: only denied-account gets the fault, so the other account
            // queued later runs clean.
            root = NewRoot("light-session-read-bounded");
            downloader = new OneCutBackgroundSelfTests.FakeDownloader(5);
            gateway = new OneCutBackgroundSelfTests.FakeGateway();
            gateway.FindFault = delegate(OneCutBackgroundMaterialTask task)
            {
                // When the task reaches two rechecks, its recovery deadline is moved into the
                // past, which ends the recovery window on the next pass. The assertions below
                // expect three rechecks in total and then a Paused task with PERMISSION_DENIED.
                if (task.Snapshot.AccountId != "denied-account") return null;
                if (task.ReadSessionRecheckAttempts == 2)
                    task.SessionRecoveryDeadlineUtc = DateTime.UtcNow.AddSeconds(-1);
                return new OneCutPlatformReadDeferredException(
                    "READ_SESSION_RECHECK", "self-test persistent forbidden", 403, "unavailable", "", 0, null, null);
            };
            coordinator = NewCoordinator(root, downloader, gateway, 3, 0, 2);
            try
            {
                string batchId = coordinator.EnqueueBatch(Request(root, "denied-account", "denied-plan", 1, false));
                coordinator.Start();
                WaitUntil(delegate
                {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(batchId).Single();
                    return task.Status == OneCutBackgroundTaskStatus.Paused;
                }, 23000, "持续403未暂停账户");
                OneCutBackgroundMaterialTask blocked = coordinator.GetTasks(batchId).Single();
                Assert(blocked.ReadSessionRecheckAttempts == 3 &&
                    blocked.ErrorCode == "PERMISSION_DENIED" && gateway.UploadCalls == 0,
                    "持续403未限制重查或绕过拒绝进行上传");
                // While denied-account is paused, a batch on a different account must still
                // succeed.
                string otherBatch = coordinator.EnqueueBatch(Request(root, "other-account", "healthy-plan", 1, false));
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(otherBatch).Single().Status == OneCutBackgroundTaskStatus.Succeeded;
                }, 4000, "持续403拖停其他账户");
                // The fault is cleared and the batch resumed. ResumeBatch must reset the recheck
                // budget to 0, and the final count of 2 uploads means one per batch.
                gateway.FindFault = null;
                coordinator.ResumeBatch(batchId);
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(batchId).Single().Status == OneCutBackgroundTaskStatus.Succeeded;
                }, 8000, "用户确认后继续上传没有重置恢复预算");
                Assert(coordinator.GetTasks(batchId).Single().ReadSessionRecheckAttempts == 0 &&
                    gateway.UploadCalls == 2,
                    "继续上传没有清除恢复预算或重复传输");
                checks.Add("persistent403-two-repreparations-stop-account-other-account-unaffected");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// A definite plan read failure must end the task at once, without upload or backoff, and
        /// must not block a healthy plan on the same account.
        /// </summary>
        private static void TestPlanReadFailureRecovery(List<string> checks)
        {
            string root = NewRoot("plan-read-recovery");
            OneCutBackgroundSelfTests.FakeDownloader downloader = new OneCutBackgroundSelfTests.FakeDownloader(5);
            OneCutBackgroundSelfTests.FakeGateway gateway = new OneCutBackgroundSelfTests.FakeGateway();
            int failures = 0;
            // Only blocked-plan is affected, and only on the first call; after RetryFailed the
            // counter passes 1 and the hook returns null.
            gateway.FindFault = delegate(OneCutBackgroundMaterialTask task)
            {
                if (task.Snapshot.TargetPlanId != "blocked-plan") return null;
                if (Interlocked.Increment(ref failures) != 1) return null;
                return new OneCutPlatformReadDeferredException(
                    "READ_BUSINESS_ERROR", "self-test counts failed", 200, "-1", "", 0, null, null);
            };
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway, 3, 0, 2);
            try
            {
                string batchId = coordinator.EnqueueBatch(Request(root, "same-account", "blocked-plan", 1, false));
                coordinator.Start();
                WaitUntil(delegate
                {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(batchId).Single();
                    return task.Status == OneCutBackgroundTaskStatus.Failed;
                }, 4000, "明确读取失败未返回结果");
                OneCutBackgroundMaterialTask failed = coordinator.GetTasks(batchId).Single();
                // The failure must be terminal, with READ_BUSINESS_ERROR, no upload attempts, one
                // read failure and NextAttemptAt left at DateTime.MinValue, so no automatic retry
                // is scheduled.
                Assert(failed.ErrorCode == "READ_BUSINESS_ERROR" && failed.UploadAttempts == 0 &&
                    failed.ReadFailureAttempts == 1 && failed.NextAttemptAt == DateTime.MinValue,
                    "读取失败状态错误：" + failed.Status + "/" + failed.UploadAttempts + "/" +
                    failed.ReadFailureAttempts + "/" + failed.NextAttemptAt.ToString("o"));
                string healthyBatch = coordinator.EnqueueBatch(Request(root, "same-account", "healthy-plan", 1, false));
                WaitUntil(delegate
                {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(healthyBatch).Single();
                    return task.Status == OneCutBackgroundTaskStatus.Succeeded;
                }, 4000, "故障计划拖停同账号健康计划");
                // The 250 ms pause gives the coordinator a chance to probe again on its own; the
                // hook count must still be 1.
                Thread.Sleep(250);
                Assert(failures == 1, "明确失败后自动重复探测故障计划");
                coordinator.RetryFailed(batchId);
                WaitUntil(delegate
                {
                    OneCutBackgroundMaterialTask task = coordinator.GetTasks(batchId).Single();
                    return task.Status == OneCutBackgroundTaskStatus.Succeeded;
                }, 4000, "显式重试未继续未完成任务");
                // Two uploads and two confirms are one each for the two batches, and the retried
                // task's read-failure count must be back to 0.
                Assert(gateway.UploadCalls == 2 && gateway.ConfirmCalls == 2 &&
                    coordinator.GetTasks(batchId).Single().ReadFailureAttempts == 0,
                    "恢复重复上传或未清除读取退避");
                // Read backoff values: a count of 2 gives 60 seconds, and a very large count such
                // as 1000 is capped at 300 seconds.
                Assert(OneCutUploadStabilityPolicy.ReadDelaySeconds(2) == 60 &&
                    OneCutUploadStabilityPolicy.ReadDelaySeconds(1000) == 300,
                    "长期读取故障未限制探测频率");
                checks.Add("definite-read-failure-terminal-healthy-plan-isolation-explicit-retry");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }


        /// <summary>
        /// A non-retryable metadata error on one task must fail only that task, keep its video, and
        /// let the next task in the batch complete.
        /// </summary>
        private static void TestMetadataFailureKeepsVideoAndQueueMoving(List<string> checks)
        {
            string root = NewRoot("metadata-failure");
            OneCutBackgroundSelfTests.FakeDownloader downloader = new OneCutBackgroundSelfTests.FakeDownloader(5);
            OneCutBackgroundSelfTests.FakeGateway gateway = new OneCutBackgroundSelfTests.FakeGateway();
            // Only the task with Sequence 1 throws the non-retryable error before confirmation;
            // Sequence 2 runs normally.
            gateway.BeforeConfirmResponse = delegate(OneCutBackgroundMaterialTask task)
            {
                if (task.Sequence == 1)
                    throw new OneCutPlatformNonRetryableException(
                        "VIDEO_METADATA_INCOMPLETE",
                        "加入计划失败：缺少封面链接；视频已保留，本次没有发送添加计划请求。");
            };
            OneCutBackgroundCoordinator coordinator = NewCoordinator(root, downloader, gateway, 1, 0, 1);
            try
            {
                string batchId = coordinator.EnqueueBatch(Request(root, "metadata-account", "metadata-plan", 2, false));
                coordinator.Start();
                // Both conditions are checked in one poll: task 1 has failed while task 2 has
                // succeeded.
                WaitUntil(delegate
                {
                    return coordinator.GetTasks(batchId).Any(t =>
                        t.Sequence == 1 && t.Status == OneCutBackgroundTaskStatus.Failed) &&
                           coordinator.GetTasks(batchId).Any(t =>
                        t.Sequence == 2 && t.Status == OneCutBackgroundTaskStatus.Succeeded);
                }, 4000, "元数据失败阻塞后续任务");
                OneCutBackgroundMaterialTask failed = coordinator.GetTasks(batchId)
                    .Single(t => t.Sequence == 1);
                // The failed task keeps its video id, is not marked for read-only recovery, and
                // has PlanBindingSubmittedAtUtc still at default, so no plan binding is recorded
                // as submitted.
                Assert(failed.ErrorCode == "VIDEO_METADATA_INCOMPLETE" &&
                    !failed.ReadOnlyRecoveryPending && !string.IsNullOrWhiteSpace(failed.PlatformVideoId) &&
                    failed.PlanBindingSubmittedAtUtc == default(DateTime),
                    "本地失败丢失视频或错误进入提交核验");
                // After a short pause the counts are still two uploads and two confirms, one per
                // task, so the failed task was not uploaded again automatically.
                Thread.Sleep(250);
                Assert(gateway.UploadCalls == 2 && gateway.ConfirmCalls == 2,
                    "明确元数据失败被自动重传");
                checks.Add("metadata-failure-retains-vid-no-pending-next-task-completes");
            }
            finally { StopAndClean(coordinator, downloader, root); }
        }

        /// <summary>
        /// Runs RunReadFailureAfterWriteCase once per case name, in the listed order, with the
        /// shared checks list.
        /// </summary>
        private static void TestReadFailureAfterWriteDoesNotResubmit(List<string> checks)
        {
            string[] cases = new string[] { "business", "page", "rate" };
            foreach (string name in cases)
                RunReadFailureAfterWriteCase(checks, name);
        }

    }
}
