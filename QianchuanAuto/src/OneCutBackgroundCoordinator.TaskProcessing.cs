/*
 * Runs one background upload task from start to confirmed plan binding. First, under the shared
 * sync lock, it checks stop and deadline state and stacks linked cancellation sources so that each
 * await sees the tightest active deadline. It then takes a session lease and looks up any existing
 * platform result. It uploads only when no video id is known, optionally prepares material, and
 * binds to the target plan only while it holds that plan's slot in activePlanConfirmations. Task
 * state is persisted through store.SaveTask around each awaited gateway call, and exceptions are
 * routed to requeue, verification, pause or failure handlers by type and by which timer fired. The
 * outer finally releases every per-account and per-plan entry, and a material repair may start
 * once the lock is released.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal sealed partial class OneCutBackgroundCoordinator : IDisposable
    {
        /// <summary>
        /// Takes the task's own CancellationTokenSource and disposes it in the outer finally, so
        /// that source must not be used after this method returns.
        /// </summary>
        private async Task ProcessTaskWithSessionAsync(OneCutBackgroundMaterialTask task, CancellationTokenSource cancellation)
        {
            Action<int> reportProgress = null;
            // Set only when this call counts a fresh upload attempt; the requeue handlers get
            // "admission held and nothing dispatched yet" as their last argument.
            bool accountAdmissionHeld = false;
            // Set just before UploadAsync is awaited, so an exception thrown by the transfer
            // itself already counts as dispatched.
            bool uploadAttemptDispatched = false;
            // Computed in the non-retryable catch; read in the outer finally and again after it to
            // decide whether to start a repair.
            bool materialUploadNeedsAutomaticRepair = false;
            // Each of these four sources is linked into the token chain when its deadline applies.
            // The catch block checks which one fired to choose the failure path, and the outer
            // finally disposes all of them.
            CancellationTokenSource readOnlyRecoveryCancellation = null;
            CancellationTokenSource planUpdateCancellation = null;
            CancellationTokenSource planConfirmationCancellation = null;
            CancellationTokenSource browserWorkTimeoutCancellation = null;
            // Records when the 10-minute plan-confirmation timer ends, so the catch can tell that
            // timer apart from a parent cancellation that also cancels the linked source.
            DateTime planConfirmationReleaseAt = default(DateTime);
            // Replaced each time a linked source is created, so every later gateway call observes
            // the earliest deadline in effect.
            CancellationToken operationCancellation = cancellation.Token;
            try
            {
                try
                {
                    lock (sync)
                    {
                        // Runs under sync before any field is written; the same check is repeated
                        // after each await so a stop that arrives during a gateway call blocks
                        // further writes.
                        ThrowIfStoppedOrCancelledLocked(task, operationCancellation);
                        MigratePlanQueueWaitDeadline(task);
                        ResumeBrowserPlanQueueBudget(task, DateTime.UtcNow);
                        // A task that already has a platform video id is past the transfer, so its
                        // browser work deadline is ensured here before the expiry check below.
                        if (!String.IsNullOrWhiteSpace(task.PlatformVideoId))
                        {
                            EnsureBrowserWorkDeadline(task);
                        }
                        if (IsBrowserTask(task))
                        {
                            // An already expired browser deadline fails the task before any
                            // session or network work begins.
                            if (task.BrowserWorkDeadlineUtc != default(DateTime) && DateTime.UtcNow >= task.BrowserWorkDeadlineUtc)
                            { throw BrowserWorkTimeout(); }
                        }
                        if (task.PlanUpdateWaitDeadlineUtc != default(DateTime))
                        {
                            // The deadline is checked first, so the remaining time computed below
                            // is normally positive; Math.Max(1, …) still keeps the delay valid if
                            // the clock moved on. For example, a deadline 90 s away gives
                            // CancelAfter(90000).
                            if (DateTime.UtcNow >= task.PlanUpdateWaitDeadlineUtc)
                            { throw PlanUpdateTimeout(); }
                            planUpdateCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                            planUpdateCancellation.CancelAfter(Math.Max(1, (int)(task.PlanUpdateWaitDeadlineUtc - DateTime.UtcNow).TotalMilliseconds));
                            operationCancellation = planUpdateCancellation.Token;
                        }

                        if (!task.ReadOnlyRecoveryPending)
                        {
                            // Only non-recovery tasks can exhaust session recovery; a read-only
                            // verification is bounded by its own remote verification deadline
                            // instead.
                            if (task.SessionRecoveryDeadlineUtc != default(DateTime) && DateTime.UtcNow >= task.SessionRecoveryDeadlineUtc)
                            { throw new OneCutPlatformNonRetryableException("SESSION_RECOVERY_EXHAUSTED", "上传准备超时：" + (task.LastSessionFailureMessage ?? "会话未就绪") + "；本条已停止。"); }
                        }
                        if (!task.ReadOnlyRecoveryPending)
                        {
                            if (task.SessionRecoveryDeadlineUtc != default(DateTime))
                            {
                                // This source is linked to the root token, not to the plan-update
                                // token, and it reuses the planUpdateCancellation variable. So
                                // when both deadlines are set, the session-recovery timer takes
                                // over operationCancellation, and the catch reports it through the
                                // planUpdateCancellation branch.
                                planUpdateCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                                planUpdateCancellation.CancelAfter(Math.Max(1, (int)(task.SessionRecoveryDeadlineUtc - DateTime.UtcNow).TotalMilliseconds));
                                operationCancellation = planUpdateCancellation.Token;
                            }
                        }
                        if (task.ReadOnlyRecoveryPending)
                        {
                            // A recovery pass with no time left stops as unconfirmed rather than
                            // issuing any request; otherwise the remaining time until
                            // RemoteVerificationDeadlineUtc caps every call below.
                            EnsureRecoveryDeadline(task);
                            if (!HasRecoveryTimeRemaining(task, DateTime.UtcNow))
                            {
                                throw new OneCutPlatformNonRetryableException(
                                    "WRITE_RESULT_UNCONFIRMED",
                                    VerificationPendingMessage(task));
                            }
                            readOnlyRecoveryCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                            readOnlyRecoveryCancellation.CancelAfter(
                                Math.Max(1, (int)(task.RemoteVerificationDeadlineUtc - DateTime.UtcNow).TotalMilliseconds));
                            operationCancellation = readOnlyRecoveryCancellation.Token;
                        }
                        // Only tasks whose video is already uploaded get the 10-minute
                        // plan-confirmation cap. It is linked on top of the current chain, so
                        // whichever deadline ends first wins.
                        if (!task.ReadOnlyRecoveryPending && !String.IsNullOrWhiteSpace(task.PlatformVideoId))
                        {
                            planConfirmationCancellation = CancellationTokenSource.CreateLinkedTokenSource(operationCancellation);
                            planConfirmationReleaseAt = DateTime.UtcNow.AddMinutes(10);
                            planConfirmationCancellation.CancelAfter(10 * 60 * 1000);
                            operationCancellation = planConfirmationCancellation.Token;
                        }
                        // Official API accounts start with a pending title disposition; all others
                        // record that no title change was requested. The title warning is cleared
                        // in both cases.
                        task.TitleDisposition = OneCutOfficialApi.IsAccount(task.Snapshot.AccountId)
                            ? "api_pending"
                            : "not_requested";
                        task.TitleWarning = String.Empty;
                        // UploadStage moves through prepare_session, query_existing,
                        // transfer_video, prepare_material, register_or_bind and confirmed. The
                        // timeout handling below reads register_or_bind to judge whether a bind
                        // may have been submitted.
                        task.UploadStage = "prepare_session";
                        task.UpdatedAt = DateTime.Now;
                        store.SaveTask(task);
                    }
                    // Created outside the lock but after the lock's own deadline check, so it
                    // links onto whichever token the locked block left in operationCancellation.
                    if (IsBrowserTask(task))
                    {
                        if (task.BrowserWorkDeadlineUtc != default(DateTime))
                        {
                            browserWorkTimeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(operationCancellation);
                            browserWorkTimeoutCancellation.CancelAfter(Math.Max(
                                1,
                                (int)(task.BrowserWorkDeadlineUtc - DateTime.UtcNow).TotalMilliseconds));
                            operationCancellation = browserWorkTimeoutCancellation.Token;
                        }
                    }
                    // Only tasks without a video id need a local upload file. A false result ends
                    // the call here, and the outer finally still releases the account and plan
                    // bookkeeping.
                    if (String.IsNullOrWhiteSpace(task.PlatformVideoId)
                        && !await PrepareUploadFileIfNeededAsync(task, operationCancellation).ConfigureAwait(false))
                    {
                        return;
                    }
                    // If acquiring the lease throws, the inner try is never entered and no lease
                    // is disposed; the exception goes straight to the catches below.
                    IDisposable sessionLease = await gateway.AcquireSessionLeaseAsync(task, operationCancellation)
                        .ConfigureAwait(false);
                    try
                    {
                        MarkUploadSessionReady(task.Snapshot.AccountId);
                        lock (sync)
                        {
                            ThrowIfStoppedOrCancelledLocked(task, operationCancellation);
                            // Tasks with a known video id skip the Uploading status and wait for
                            // confirmation instead.
                            task.Status = String.IsNullOrWhiteSpace(task.PlatformVideoId)
                                ? OneCutBackgroundTaskStatus.Uploading
                                : OneCutBackgroundTaskStatus.WaitingConfirmation;
                            if (task.Status == OneCutBackgroundTaskStatus.Uploading)
                            {
                                // The browser worker normally reports true byte progress within
                                // seconds. A conservative dispatch baseline avoids leaving the
                                // visible queue at 0% during session preparation.
                                task.UploadPercent = OneCutOfficialApi.IsAccount(task.Snapshot.AccountId) ? 0 : 1;
                            }
                            // A fresh upload counts an attempt here, and the generic catch
                            // compares UploadAttempts against settings.MaxRetries. Tasks that only
                            // verify or bind do not consume an attempt.
                            task.RetryStage = OneCutRetryStage.Upload;
                            if (String.IsNullOrWhiteSpace(task.PlatformVideoId))
                            {
                                task.UploadAttempts++;
                                accountAdmissionHeld = true;
                            }
                            task.UploadStage = "query_existing";
                            task.ErrorCode = String.Empty;
                            task.ErrorMessage = String.Empty;
                            task.UpdatedAt = DateTime.Now;
                            store.SaveTask(task);
                        }
                        RaiseChanged();
                        // The existing-result lookup runs before any upload, so a video or binding
                        // that is already on the platform is reused instead of being sent again.
                        OneCutPlatformUploadResult existing = await gateway
                            .FindExistingAsync(task, operationCancellation)
                            .ConfigureAwait(false);
                        if (existing != null)
                        {
                            lock (sync)
                            {
                                ThrowIfStoppedOrCancelledLocked(task, operationCancellation);
                                // During recovery, a lookup that names a different non-empty video
                                // id than the task stops the task. If either id is empty, the
                                // result is applied as it is.
                                if (task.ReadOnlyRecoveryPending
                                    && !String.IsNullOrWhiteSpace(task.PlatformVideoId)
                                    && !String.IsNullOrWhiteSpace(existing.PlatformVideoId)
                                    && !String.Equals(task.PlatformVideoId, existing.PlatformVideoId,
                                        StringComparison.Ordinal))
                                {
                                    throw new OneCutPlatformNonRetryableException(
                                        "RECOVERY_VIDEO_MISMATCH",
                                        "核验返回的视频与本任务不一致，已停止提交，请核对素材。");
                                }
                                ApplyPlatformResult(task, existing);
                                store.SaveTask(task);
                            }
                        }
                        if (task.ReadOnlyRecoveryPending)
                        {
                            // Each verification pass is counted and classified: "present" when the
                            // binding is confirmed, "absent" when the platform confirmed the plan
                            // lacks the video, otherwise "unknown" (including a null lookup
                            // result).
                            lock (sync)
                            {
                                task.RemoteVerificationAttempts++;
                                task.LastRemoteVerificationAtUtc = DateTime.UtcNow;
                                task.RemoteVerificationResult = existing != null && existing.BindingConfirmed
                                    ? "present"
                                    : (existing != null && existing.PlanBindingAbsentConfirmed ? "absent" : "unknown");
                                store.SaveTask(task);
                            }
                            // A confirmed binding that carries a material id falls through and
                            // ends in success below; every other outcome must either resume or
                            // throw here.
                            if (existing == null || !existing.BindingConfirmed
                                || String.IsNullOrWhiteSpace(existing.PlatformMaterialId))
                            {
                                // Clearing the recovery flag lets the normal path continue with
                                // preparation and binding, using the video already verified.
                                if (CanResumeVerifiedExistingVideo(task, existing, DateTime.UtcNow))
                                {
                                    lock (sync)
                                    {
                                        task.ReadOnlyRecoveryPending = false;
                                        store.SaveTask(task);
                                    }
                                }
                                else if (existing != null && existing.PlanBindingAbsentConfirmed)
                                {
                                    throw new OneCutPlatformNonRetryableException(
                                        "REMOTE_PLAN_NOT_ADDED",
                                        "已核验目标计划尚未添加该视频。已保留上传视频；"
                                        + "点击重试后将再次核验，仅继续登记和加入计划，不重新传视频。");
                                }
                                else if (HasRecoveryTimeRemaining(task, DateTime.UtcNow))
                                {
                                    throw new OneCutPlatformUploadUncertainException(
                                        "远端结果仍不明确，将继续只读核验；不会重新上传或添加。");
                                }
                                else
                                {
                                    throw new OneCutPlatformNonRetryableException(
                                        "WRITE_RESULT_UNCONFIRMED",
                                        VerificationPendingMessage(task));
                                }
                            }
                        }
                        // A found result moves the task to WaitingConfirmation. It is applied
                        // again even if the recovery block above already applied it.
                        if (existing != null)
                        {
                            lock (sync)
                            {
                                ThrowIfStoppedOrCancelledLocked(task, operationCancellation);
                                ApplyPlatformResult(task, existing);
                                task.Status = OneCutBackgroundTaskStatus.WaitingConfirmation;
                                task.UpdatedAt = DateTime.Now;
                                store.SaveTask(task);
                            }
                        }
                        // Reached when no video id is known from the task's lookup, meaning a new
                        // transfer is needed; EnsureNewUploadIsSafe is called before any timer is
                        // changed.
                        if (existing == null || String.IsNullOrWhiteSpace(existing.PlatformVideoId))
                        {
                            EnsureNewUploadIsSafe(task);
                            // Each timer is checked once more and then disarmed with
                            // Timeout.Infinite, because a transfer can outlast the plan deadlines.
                            // operationCancellation falls back to the root token for the transfer.
                            if (planUpdateCancellation != null)
                            {
                                operationCancellation.ThrowIfCancellationRequested();
                                planUpdateCancellation.CancelAfter(Timeout.Infinite);
                                operationCancellation = cancellation.Token;
                            }
                            if (planConfirmationCancellation != null)
                            {
                                operationCancellation.ThrowIfCancellationRequested();
                                planConfirmationCancellation.CancelAfter(Timeout.Infinite);
                                operationCancellation = cancellation.Token;
                            }
                            // The browser timer is disarmed without a prior expiry check; if the
                            // chain still uses its token, that token stays linked to its parents.
                            if (browserWorkTimeoutCancellation != null)
                            {
                                browserWorkTimeoutCancellation.CancelAfter(Timeout.Infinite);
                            }
                            lock (sync)
                            {
                                // A stalled upload can legitimately take many minutes. Do not let
                                // that transfer consume the complete OneCut plan-confirmation
                                // deadline; the page-switch, add-to-plan and verification phases get
                                // their own explicit timers.
                                task.BrowserWorkDeadlineUtc = default(DateTime);
                                task.BrowserPlanQueueStartedUtc = default(DateTime);
                                task.SessionRecoveryDeadlineUtc = default(DateTime);
                                task.SessionRecoveryAttempts = 0;
                                task.PlanQueueWaitDeadlineUtc = default(DateTime);
                            }
                            lock (sync)
                            {
                                task.UploadStage = "transfer_video";
                                store.SaveTask(task);
                            }
                            // The handler is created once per call and wrapped in an
                            // UploadProgress for the gateway.
                            if (reportProgress == null)
                            {
                                reportProgress = UploadProgressHandler(task);
                            }
                            var progress = new UploadProgress(reportProgress);
                            uploadAttemptDispatched = true;
                            existing = await gateway.UploadAsync(task, progress, operationCancellation)
                                .ConfigureAwait(false);
                            // A transfer that returns without a video id is treated as uncertain,
                            // so the task is verified rather than blindly re-uploaded.
                            if (existing == null || String.IsNullOrWhiteSpace(existing.PlatformVideoId))
                            {
                                throw new OneCutPlatformUploadUncertainException("平台上传结果未知，未取得 Vid。");
                            }
                            lock (sync)
                            {
                                ThrowIfStoppedOrCancelledLocked(task, operationCancellation);
                                ApplyPlatformResult(task, existing);
                                task.Status = OneCutBackgroundTaskStatus.WaitingConfirmation;
                                task.UploadResultUncertain = false;
                                task.UploadedAt = DateTime.Now;
                                EnsureBrowserWorkDeadline(task);
                                task.UpdatedAt = DateTime.Now;
                                store.SaveTask(task);
                            }
                        }
                        // Material preparation runs only when this call did not upload, the result
                        // is not yet bound, and the task needs separate browser preparation. The
                        // explicit cast throws InvalidCastException if the gateway lacks that
                        // interface, and that exception reaches the generic catch.
                        if (!uploadAttemptDispatched && existing != null && !existing.BindingConfirmed
                            && NeedsIndependentBrowserPreparation(task))
                        {
                            lock (sync)
                            {
                                task.UploadStage = "prepare_material";
                                store.SaveTask(task);
                            }
                            IOneCutMaterialPreparationGateway materialGateway =
                                (IOneCutMaterialPreparationGateway)gateway;
                            OneCutPlatformUploadResult prepared = await materialGateway.PrepareMaterialAsync(
                                task, existing, operationCancellation).ConfigureAwait(false);
                            // Preparation must return verified browser metadata, a material id and
                            // metadata JSON; if any of these is missing, the task stops but the
                            // uploaded video is kept.
                            if (prepared == null || !prepared.BrowserMetadataVerified
                                || String.IsNullOrWhiteSpace(prepared.PlatformMaterialId)
                                || String.IsNullOrWhiteSpace(prepared.VideoMetadataJson))
                            {
                                throw new OneCutPlatformNonRetryableException(
                                    "VIDEO_METADATA_INCOMPLETE",
                                    "素材准备未返回完整结果，已保留上传视频。");
                            }
                            lock (sync)
                            {
                                ThrowIfStoppedOrCancelledLocked(task, operationCancellation);
                                ApplyPlatformResult(task, prepared);
                                store.SaveTask(task);
                            }
                            existing = prepared;
                        }
                        if (existing == null || !existing.BindingConfirmed
                            || String.IsNullOrWhiteSpace(existing.PlatformMaterialId))
                        {
                            string accountOwner;
                            lock (sync)
                            {
                                // Binding is allowed only when this task owns the plan's entry in
                                // activePlanConfirmations. Otherwise the task is requeued with
                                // PLAN_BINDING_BUSY and NextAttemptAt set to now, so the scheduler
                                // can pick it up again without delay.
                                if (!activePlanConfirmations.TryGetValue(
                                        UploadPlanKey(task), out accountOwner)
                                    || accountOwner != task.LocalTaskId)
                                {
                                    RequeueForPlanQueue(
                                        task,
                                        new OneCutPlatformSessionStartingException(
                                            "视频已上传，正在排队加入目标计划。",
                                            "PLAN_BINDING_BUSY", true, true),
                                        false);
                                    task.NextAttemptAt = DateTime.Now;
                                    store.SaveTask(task);
                                    return;
                                }
                                task.UploadStage = "register_or_bind";
                                store.SaveTask(task);
                            }
                            // Observers are notified and the scheduler is woken before the
                            // possibly long bind call, so other queued work is not blocked on it.
                            RaiseChanged();
                            wake.Set();
                            existing = await gateway.ConfirmAndBindAsync(task, existing, operationCancellation)
                                .ConfigureAwait(false);
                        }
                        if (existing != null)
                        {
                            lock (sync)
                            {
                                ThrowIfStoppedOrCancelledLocked(task, operationCancellation);
                                ApplyPlatformResult(task, existing);
                                task.UpdatedAt = DateTime.Now;
                                store.SaveTask(task);
                            }
                        }
                        // Success requires both a material id and a confirmed binding; anything
                        // less goes to verification instead of being treated as done.
                        if (existing == null || String.IsNullOrWhiteSpace(existing.PlatformMaterialId)
                            || !existing.BindingConfirmed)
                        {
                            throw new OneCutPlatformUploadUncertainException("平台尚未确认 materialId 或目标计划绑定结果。");
                        }

                        // Every timer, counter and recovery flag is reset on success, so a later
                        // retry of the same task starts clean.
                        lock (sync)
                        {
                            ThrowIfStoppedOrCancelledLocked(task, operationCancellation);
                            ApplyPlatformResult(task, existing);
                            task.UploadPercent = 100;
                            task.Status = OneCutBackgroundTaskStatus.Succeeded;
                            task.UploadStage = "confirmed";
                            task.PlanUpdateWaitDeadlineUtc = default(DateTime);
                            task.PlanUpdateRejectionCount = 0;
                            task.PlanQueueWaitDeadlineUtc = default(DateTime);
                            task.ReadOnlyRecoveryPending = false;
                            task.RecoveryRetryRequested = false;
                            task.SessionRecoveryAttempts = 0;
                            task.SessionRecoveryDeadlineUtc = default(DateTime);
                            // A confirmed bind ends any failure ladder: keep the counters
                            // truthful and drop the previous failure's remembered state.
                            if (task.ReadFailureAttempts > 0)
                            {
                                // Per-plan read-failure and deferral memory is dropped only when
                                // this task had recorded read failures.
                                readFailuresByPlan.Remove(UploadPlanKey(task));
                                uploadDeferralsByPlan.Remove(UploadPlanKey(task));
                            }
                            task.ReadFailureAttempts = 0;
                            task.VideoInfoReadAttempts = 0;
                            task.ReadSessionRecheckAttempts = 0;
                            task.SessionPageResetPending = false;
                            int accountSuccessCount;
                            // A missing account entry reads as 0, and the count is capped at 1000:
                            // a stored 1000 stays 1000, and 5 becomes 6.
                            confirmedUploadsByAccount.TryGetValue(task.Snapshot.AccountId, out accountSuccessCount);
                            confirmedUploadsByAccount[task.Snapshot.AccountId] =
                                Math.Min(1000, accountSuccessCount + 1);
                            task.UploadResultUncertain = false;
                            task.ConfirmedAt = DateTime.Now;
                            task.BoundAt = DateTime.Now;
                            task.UpdatedAt = DateTime.Now;
                            store.SaveTask(task);
                        }
                        // The local file is removed only after the success state has been saved.
                        CleanupLocalFileAfterConfirmedSuccess(task);
                    }
                    finally
                    {
                        // The lease is released on every exit from the inner try, including
                        // returns and exceptions.
                        if (sessionLease != null)
                        {
                            sessionLease.Dispose();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // The branches below work out which timer caused the cancellation. Each branch
                    // except the last requires that the root token was not cancelled, and their
                    // order sets precedence: browser deadline, read-only recovery, plan
                    // confirmation, plan-update deadline, then the plan-update/session-recovery
                    // source.
                    lock (sync) { task.RecoveryRetryRequested = false; }
                    if (IsBrowserTask(task) && task.BrowserWorkDeadlineUtc != default(DateTime)
                        && DateTime.UtcNow >= task.BrowserWorkDeadlineUtc
                        && !cancellation.IsCancellationRequested)
                    {
                        // These two fields are set without taking sync, unlike most task writes in
                        // this method.
                        if (task.PlanBindingSubmittedAtUtc != default(DateTime))
                        {
                            // The binding click may have been consumed after the deadline; the
                            // outcome is only verified read-only, never submitted again at once.
                            task.UploadResultUncertain = true;
                            task.ReadOnlyRecoveryPending = true;
                        }
                        HandleTaskFailure(task, OneCutRetryStage.Upload, BrowserWorkTimeout(), false);
                    }
                    else if (readOnlyRecoveryCancellation != null && readOnlyRecoveryCancellation.IsCancellationRequested
                        && !cancellation.IsCancellationRequested)
                    {
                        HandleTaskFailure(task, OneCutRetryStage.Upload,
                            new OneCutPlatformNonRetryableException(
                                "WRITE_RESULT_UNCONFIRMED",
                                VerificationPendingMessage(task)),
                            false);
                    }
                    else if (planConfirmationCancellation != null && planConfirmationCancellation.IsCancellationRequested
                        && !cancellation.IsCancellationRequested
                        && planConfirmationReleaseAt != default(DateTime)
                        && DateTime.UtcNow >= planConfirmationReleaseAt)
                    {
                        // If a bind may already have been submitted, the task only verifies; if
                        // the bind was never reached, it fails as non-retryable with the video and
                        // material kept.
                        if (task.UploadResultUncertain || task.PlanBindingSubmittedAtUtc != default(DateTime)
                            || task.UploadStage == "register_or_bind")
                        {
                            QueueUploadVerification(task, new OneCutPlatformUploadUncertainException(
                                "加入计划处理超时，将先核验已有结果。"));
                        }
                        else
                        {
                            HandleTaskFailure(task, OneCutRetryStage.Upload,
                                new OneCutPlatformNonRetryableException(
                                    "PLAN_CONFIRMATION_TIMEOUT",
                                    "加入计划处理超时；已保留视频和素材，重试时先核验已有结果。"),
                                false);
                        }
                    }
                    else if (task.PlanUpdateWaitDeadlineUtc != default(DateTime)
                        && DateTime.UtcNow >= task.PlanUpdateWaitDeadlineUtc
                        && !cancellation.IsCancellationRequested)
                    {
                        if (task.UploadResultUncertain || task.PlanBindingSubmittedAtUtc != default(DateTime))
                        {
                            QueueUploadVerification(task, new OneCutPlatformUploadUncertainException(
                                "加入计划期间等待超时，将先核验已有结果。"));
                        }
                        else
                        {
                            HandleTaskFailure(task, OneCutRetryStage.Upload, PlanUpdateTimeout(), false);
                        }
                    }
                    else if (planUpdateCancellation != null && planUpdateCancellation.IsCancellationRequested
                        && !cancellation.IsCancellationRequested)
                    {
                        if (task.UploadResultUncertain || task.PlanBindingSubmittedAtUtc != default(DateTime))
                        {
                            QueueUploadVerification(task, new OneCutPlatformUploadUncertainException(
                                "提交期间恢复超时，将只核验已有结果。"));
                        }
                        else
                        {
                            HandleTaskFailure(task, OneCutRetryStage.Upload, new OneCutPlatformNonRetryableException(
                                "SESSION_RECOVERY_EXHAUSTED", "上传准备超时，自动恢复已结束；视频及已有上传结果已保留。"), false);
                        }
                    }
                    else
                    {
                        // Any cancellation not matched above, including a cancelled root token,
                        // goes to the worker-cancellation handler.
                        HandleCancelledWorker(task, OneCutRetryStage.Upload);
                    }
                }
                catch (OneCutAccountUploadPauseException ex)
                {
                    PauseAccountUpload(task, ex);
                }
                catch (OneCutPlatformReadDeferredException ex)
                {
                    DeferReadFailure(task, ex, accountAdmissionHeld && !uploadAttemptDispatched);
                }
                catch (OneCutPlatformSessionStartingException ex)
                {
                    // Plan-update codes wait for the plan, plan-scoped busy codes wait in the
                    // local plan queue, and everything else waits for session preparation.
                    if (ex.ReasonCode == "PLAN_UPDATING" || ex.ReasonCode == "PLAN_UPDATE_COOLING_DOWN")
                    {
                        RequeueForPlanUpdate(task, ex, accountAdmissionHeld && !uploadAttemptDispatched);
                    }
                    else if (ex.PlanScoped && ex.ResourceBusy && IsLocalPlanQueueWaitCode(ex.ReasonCode))
                    {
                        RequeueForPlanQueue(task, ex, accountAdmissionHeld && !uploadAttemptDispatched);
                    }
                    else
                    {
                        RequeueForSessionPreparation(task, ex, accountAdmissionHeld && !uploadAttemptDispatched);
                    }
                }
                catch (OneCutPlatformUploadUncertainException ex)
                {
                    QueueUploadVerification(task, ex);
                }
                catch (OneCutPlatformNonRetryableException ex)
                {
                    HandleTaskFailure(task, OneCutRetryStage.Upload, ex, false);
                    // The repair flag is computed after the failure is recorded; it is true only
                    // for tasks MaterialManagerPolicy owns whose failure is a platform size
                    // rejection.
                    materialUploadNeedsAutomaticRepair = MaterialManagerPolicy.Owns(task)
                        && HasMaterialPlatformSizeRejection(task);
                }
                catch (Exception ex)
                {
                    // During recovery, any unexpected error sends the task back to verification.
                    // Readiness failures pass accountAdmissionHeld alone, without the dispatch
                    // check used in the catches above.
                    if (task.ReadOnlyRecoveryPending)
                    {
                        QueueUploadVerification(task, ex);
                    }
                    else if (OneCutPlatformSessionRetryPolicy.IsReadinessFailure(ex))
                    {
                        RequeueForSessionPreparation(task, ex, accountAdmissionHeld);
                    }
                    else
                    {
                        // A retry is allowed only when no upload may have been dispatched and
                        // attempts are within MaxRetries, which is clamped at 0. For example,
                        // MaxRetries 3 with 3 attempts allows a retry, but 4 attempts do not.
                        HandleTaskFailure(task, OneCutRetryStage.Upload, ex,
                            !UploadMayHaveBeenDispatched(task) && task.UploadAttempts <= Math.Max(0, settings.MaxRetries));
                    }
                }
            }
            finally
            {
                // The linked sources are disposed first, before the root source is disposed under
                // the lock below.
                if (readOnlyRecoveryCancellation != null)
                {
                    readOnlyRecoveryCancellation.Dispose();
                }
                if (planUpdateCancellation != null)
                {
                    planUpdateCancellation.Dispose();
                }
                if (planConfirmationCancellation != null)
                {
                    planConfirmationCancellation.Dispose();
                }
                if (browserWorkTimeoutCancellation != null)
                {
                    browserWorkTimeoutCancellation.Dispose();
                }
                lock (sync)
                {
                    string accountId = task.Snapshot.AccountId;
                    int activeCount;
                    // A missing account entry reads as 0. A count of 2 drops to 1, while a count
                    // of 1 or less removes the entry and also clears the account's
                    // session-preparing and session-ready marks.
                    activeUploadsByAccount.TryGetValue(accountId, out activeCount);
                    if (activeCount <= 1)
                    {
                        activeUploadsByAccount.Remove(accountId);
                    }
                    else
                    {
                        activeUploadsByAccount[accountId] = activeCount - 1;
                    }
                    if (activeCount <= 1)
                    {
                        uploadSessionPreparingAccounts.Remove(accountId);
                        readyUploadSessionAccounts.Remove(accountId);
                    }
                    // The plan slot is released only if this task still owns it, so a slot held by
                    // another task survives.
                    string planKey = UploadPlanKey(task);
                    string accountOwner;
                    if (activePlanConfirmations.TryGetValue(planKey, out accountOwner)
                        && accountOwner == task.LocalTaskId)
                    {
                        activePlanConfirmations.Remove(planKey);
                    }
                    activeTaskCancellations.Remove(task.LocalTaskId);
                    cancellation.Dispose();
                    // An automatic repair is queued only when the failure qualified, the upload
                    // parameters allow an automatic verdict, and no repair was tried before.
                    task.MaterialAutomaticRepairPending = materialUploadNeedsAutomaticRepair
                        && MaterialPlatformVerdict.Automatic(task.Snapshot.UploadParametersJson)
                        && !task.MaterialAutoRepairAttempted;
                    ReconcileMaterialSlotsLocked();
                    UpdateBatchForTaskLocked(task);
                }
                RaiseChanged();
                wake.Set();
            }
            // The repair is awaited after the outer finally, outside the lock, and it uses the
            // local flag rather than the stored task field.
            if (materialUploadNeedsAutomaticRepair)
            {
                await StartMaterialPlatformRepairLocked(task.LocalTaskId).ConfigureAwait(false);
            }
        }

    }
}
