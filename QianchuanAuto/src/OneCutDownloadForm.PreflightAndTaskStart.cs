using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        private string EffectiveInput()
        {
            // The placeholder text is treated as empty input, so it is never parsed as a link.
            return inputBox != null && !string.Equals(inputBox.Text, InputPlaceholder, StringComparison.Ordinal) ? inputBox.Text : string.Empty;
        }

        /// <summary>
        /// This merges picked links into the input box without duplicates. A link counts as
        /// rejected unless it parses to exactly one candidate, and as a duplicate if its identity
        /// is already in the box, already a task, or appeared earlier in this call. It counts as
        /// overflow once the box would hold MaxInputCount candidates.
        /// </summary>
        internal OneCutSelectionImportResult ImportSelectionVideoLinks(IEnumerable<string> links)
        {
            OneCutSelectionImportResult result = new OneCutSelectionImportResult();
            if (inputBox == null || shuttingDown)
            {
                return result;
            }
            List<string> requested = (links ?? Enumerable.Empty<string>())
                .Select(value => (value ?? string.Empty).Trim())
                .Where(value => value.Length > 0)
                .ToList();
            result.RequestedCount = requested.Count;
            string input = EffectiveInput();
            OneCutInputParseResult existing = OneCutInputPolicy.Parse(input, settings.MaxInputCount);
            // The identities come from both the current text and the existing task rows. A video
            // that was already downloaded is not added to the box again.
            HashSet<string> identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (OneCutInputCandidate candidate in existing.Candidates)
            {
                identities.Add(SelectionImportIdentity(candidate.NormalizedValue));
            }
            foreach (OneCutTaskItem item in items)
            {
                if (item != null && !string.IsNullOrWhiteSpace(item.NormalizedInput))
                {
                    identities.Add(SelectionImportIdentity(item.NormalizedInput));
                }
            }

            List<string> accepted = new List<string>();
            // Capacity starts from what the box already holds. For example, with 48 links present
            // and a limit of 50, only the next two new links are accepted and the rest count as
            // overflow.
            int capacity = existing.Candidates.Count;
            foreach (string link in requested)
            {
                OneCutInputParseResult parsed = OneCutInputPolicy.Parse(link, settings.MaxInputCount);
                if (parsed.Candidates.Count != 1 || parsed.RejectedCount > 0)
                {
                    result.RejectedCount++;
                    continue;
                }
                OneCutInputCandidate candidate = parsed.Candidates[0];
                string identity = SelectionImportIdentity(candidate.NormalizedValue);
                // The duplicate test comes before the capacity test. A repeated link is always
                // counted as a duplicate, even when the box is already full.
                if (!identities.Add(identity))
                {
                    result.DuplicateCount++;
                    continue;
                }
                if (capacity >= settings.MaxInputCount)
                {
                    result.OverflowCount++;
                    continue;
                }
                accepted.Add(link);
                capacity++;
                result.AddedCount++;
            }

            if (accepted.Count > 0)
            {
                RemovePlaceholder();
                // Accepted links are appended after the existing text with its trailing whitespace
                // removed, one per line, so no blank line is left between the old and new entries.
                inputBox.Text = string.IsNullOrWhiteSpace(input)
                    ? string.Join(Environment.NewLine, accepted)
                    : input.TrimEnd() + Environment.NewLine + string.Join(Environment.NewLine, accepted);
            }
            else if (string.IsNullOrWhiteSpace(input))
            {
                ApplyPlaceholder();
            }
            RefreshInputState();
            // RecognizedCount is re-parsed from the final text, so it reflects the whole box and
            // not just the links added in this call.
            result.RecognizedCount = OneCutInputPolicy.Parse(EffectiveInput(), settings.MaxInputCount).Candidates.Count;
            return result;
        }

        /// <summary>
        /// The upload preflight is awaited first. The single link is then parsed with a limit of 1,
        /// and the start is skipped if a run or batch submit is already in progress or the input is
        /// not exactly one valid candidate.
        /// </summary>
        internal async Task StartSelectionVideoDownloadsAsync(IEnumerable<string> links)
        {
            if (!await WaitForUploadSessionPreflightAsync())
            {
                return;
            }
            var parsed = OneCutInputPolicy.Parse(string.Join(Environment.NewLine, (links ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value))), 1);
            if (activeRuns > 0 || submittingBackgroundBatch || shuttingDown
                || parsed.Candidates.Count != 1 || parsed.RejectedCount > 0)
            {
                return;
            }
            await StartCandidateTasksAsync(parsed.Candidates, true);
            // Without a background coordinator, the candidate tasks started above do not go
            // through a batch. In inspection or QA mode, the normal start path is also run in
            // download-only mode.
            if (backgroundCoordinator == null
                && (OneCutStartupSafety.InspectionOnly || Program.OneCutUiQaEnabled))
            {
                await StartNewTasksAsync(true, false);
            }
        }

        private static string SelectionImportIdentity(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            string videoId;
            return TryExtractSelectionVideoId(trimmed, out videoId)
                ? "video-id:" + videoId
                : "input:" + trimmed.TrimEnd('/');
        }

        /// <summary>
        /// Only a bare run of 15 to 24 digits, or an absolute URL whose path holds a
        /// "video/&lt;15-24 digits&gt;" segment, gives an id. The query string and host are never
        /// inspected.
        /// </summary>
        private static bool TryExtractSelectionVideoId(string value, out string videoId)
        {
            videoId = string.Empty;
            if (Regex.IsMatch(value ?? string.Empty, @"^\d{15,24}$"))
            {
                videoId = value;
                return true;
            }
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                return false;
            }
            Match match = Regex.Match(uri.AbsolutePath ?? string.Empty, @"(?:^|/)video/(\d{15,24})(?:/|$)", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return false;
            }
            videoId = match.Groups[1].Value;
            return true;
        }

        /// <summary>
        /// The source is taken out and the state is reset under the lock, but the cancel itself
        /// happens outside the lock. An in-flight check that later compares the sources will see
        /// that it is no longer current.
        /// </summary>
        private void CancelUploadSessionPreflight()
        {
            CancellationTokenSource source = null;
            lock (uploadSessionPreflightSync)
            {
                source = uploadSessionPreflightCancellation;
                uploadSessionPreflightCancellation = null;
                uploadSessionPreflight = NewUploadSessionPreflightState(
                    "not_checked",
                    "SESSION_NOT_CHECKED",
                    "等待核实上传条件。");
            }
            if (source == null)
            {
                return;
            }
            // The source may already have been disposed by the finally block of the check that
            // owned it. That race is logged and ignored.
            try
            {
                source.Cancel();
            }
            catch (ObjectDisposedException exception)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    exception,
                    "OneCutFeature.cs:6839 OneCutDownloadForm.CancelUploadSessionPreflight",
                    null);
            }
        }

        private static string UploadSessionPreflightContext(OneCutAccountOption account, OneCutPlanOption plan)
        {
            return (account == null ? string.Empty : account.AccountId ?? string.Empty) + "|"
                + (account == null ? string.Empty : account.AdvertiserId ?? string.Empty) + "|"
                + (plan == null ? string.Empty : plan.PlanId ?? string.Empty);
        }

        private static OneCutUploadSessionCheckResult NewUploadSessionPreflightState(
            string status,
            string code,
            string message)
        {
            return new OneCutUploadSessionCheckResult
            {
                Status = status ?? "not_checked",
                Code = code ?? string.Empty,
                Message = message ?? string.Empty,
                CheckedAt = DateTime.Now
            };
        }

        /// <summary>
        /// The order of the checks sets the priority of what the user sees. A disabled auto-upload
        /// wins, then an offline account, then an unready target, then QA mode, then a missing
        /// coordinator, and only then a stored session result.
        /// </summary>
        private OneCutUploadSessionCheckResult CurrentUploadSessionPreflightState(
            OneCutUploadTargetUiState targetState)
        {
            if (settings == null || !settings.AutoUploadEnabled)
            {
                return NewUploadSessionPreflightState(
                    "disabled",
                    "AUTO_UPLOAD_DISABLED",
                    "未选择计划，视频将保存在本机。");
            }
            // An offline account is mapped to a distinct "login required" state so the hint can
            // tell the user to sign in again rather than to pick a plan.
            if (targetState.Code == "account_offline")
            {
                return NewUploadSessionPreflightState(
                    "login_required",
                    "LOGIN_REQUIRED",
                    targetState.Message);
            }
            if (!targetState.Ready)
            {
                return NewUploadSessionPreflightState(
                    "not_checked",
                    targetState.Code ?? "TARGET_NOT_READY",
                    targetState.Message ?? "请先确认店铺和千川计划。");
            }
            if (Program.OneCutUiQaEnabled)
            {
                return NewUploadSessionPreflightState("ready", "QA_SESSION_CHECK", "模拟检查通过。");
            }
            if (backgroundCoordinator == null)
            {
                return NewUploadSessionPreflightState(
                    "session_unavailable",
                    "UPLOAD_GATEWAY_UNAVAILABLE",
                    "上传队列正在准备，请稍后重新检查。");
            }
            OneCutAccountOption account;
            OneCutPlanOption plan;
            if (!TryResolveBackgroundTarget(out account, out plan, false))
            {
                return NewUploadSessionPreflightState(
                    "not_checked",
                    "TARGET_NOT_READY",
                    "当前计划需要重新确认，请点击“刷新计划”后再检查上传会话。");
            }
            string context = UploadSessionPreflightContext(account, plan);
            // Shared API accounts are reported ready without any session proof. This matches the
            // check method, which never sends a session check for them.
            if (OneCutOfficialApi.IsAccount(account.AccountId))
            {
                return new OneCutUploadSessionCheckResult
                {
                    AccountId = account.AccountId,
                    AdvertiserId = account.AdvertiserId,
                    TargetPlanId = plan.PlanId,
                    Status = "ready",
                    Code = "SHARED_ACCOUNT_READY",
                    Message = "千川账户与目标计划已同步，可以开始。",
                    CheckedAt = DateTime.Now
                };
            }
            lock (uploadSessionPreflightSync)
            {
                // The stored result is rebuilt into a context string so it can be compared with
                // the live selection. A result checked for a different shop or plan is never shown
                // as the current one.
                if (uploadSessionPreflight != null
                    && string.Equals(
                        UploadSessionPreflightContext(
                            new OneCutAccountOption
                            {
                                AccountId = uploadSessionPreflight.AccountId,
                                AdvertiserId = uploadSessionPreflight.AdvertiserId
                            },
                            new OneCutPlanOption
                            {
                                PlanId = uploadSessionPreflight.TargetPlanId
                            }),
                        context,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // A ready result that the coordinator no longer accepts is reported as "not
                    // checked" and not as a failure. Starting a task re-runs the check, and the
                    // chosen plan is kept.
                    if (uploadSessionPreflight.IsReady
                        && !backgroundCoordinator.IsUploadSessionCheckCurrent(uploadSessionPreflight))
                    {
                        return NewUploadSessionPreflightState(
                            "not_checked",
                            "SESSION_PROOF_EXPIRED",
                            "上传会话需要重新校验；开始任务时会自动检查，原目标计划保持不变。");
                    }
                    return uploadSessionPreflight;
                }
            }
            return NewUploadSessionPreflightState(
                "not_checked",
                "SESSION_NOT_CHECKED",
                "上传会话将在开始下载时自动检查；也可点击“检查”提前校验。");
        }

        /// <summary>
        /// A preflight request carries only the target and the title settings, and it falls back to
        /// "existing" and empty text when there are no settings.
        /// </summary>
        private OneCutBackgroundBatchRequest CreateUploadSessionPreflightRequest(
            OneCutAccountOption account,
            OneCutPlanOption plan)
        {
            return new OneCutBackgroundBatchRequest
            {
                AccountId = account.AccountId,
                AccountName = account.AccountName,
                AdvertiserId = account.AdvertiserId,
                TargetPlanId = plan.PlanId,
                TargetPlanName = plan.PlanName,
                DownloadRoot = settings == null ? string.Empty : settings.OutputDirectory,
                UploadParametersJson = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    {
                        "title_mode",
                        settings == null
                            ? "existing"
                            : OneCutPlanTitleSettingsPolicy.NormalizeMode(settings.PlanTitleMode)
                    },
                    {
                        "title_manual_text",
                        settings == null
                            ? string.Empty
                            : settings.PlanTitleManualText ?? string.Empty
                    }
                })
            };
        }

        private void QueueUploadSessionPreflight(bool force)
        {
            if (OneCutStartupSafety.InspectionOnly
                || (backgroundCoordinator != null && backgroundCoordinator.InspectionOnly))
            {
                return;
            }
            CheckUploadSessionPreflightAsync(force);
        }

        private async Task CheckUploadSessionPreflightAsync(bool force)
        {
            OneCutAccountOption account = null;
            OneCutPlanOption plan = null;
            string context = string.Empty;
            CancellationTokenSource source;
            // This is a quick test for a check already in flight. A forced call skips it and
            // replaces the running check instead.
            lock (uploadSessionPreflightSync)
            {
                if (!force
                    && uploadSessionPreflight != null
                    && string.Equals(
                        uploadSessionPreflight.Status,
                        "checking",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            // The conditions are evaluated outside the lock because they read UI state and the
            // target lists. A QA session, a shared API account, no coordinator or an unready
            // target all bypass the network check and store the locally derived state instead.
            bool hasTarget = settings.AutoUploadEnabled
                && CurrentUploadTargetUiState().Ready
                && TryResolveBackgroundTarget(out account, out plan, false)
                && backgroundCoordinator != null
                && !Program.OneCutUiQaEnabled
                && !OneCutOfficialApi.IsAccount(account.AccountId);
            lock (uploadSessionPreflightSync)
            {
                context = hasTarget
                    ? UploadSessionPreflightContext(account, plan)
                    : string.Empty;
                if (!hasTarget)
                {
                    uploadSessionPreflight = CurrentUploadSessionPreflightState(
                        CurrentUploadTargetUiState());
                    return;
                }
                // A non-forced call does nothing when the stored result is ready, was made for the
                // same account, advertiser and plan, and the coordinator still accepts it as
                // current.
                if (!force
                    && uploadSessionPreflight != null
                    && uploadSessionPreflight.IsReady
                    && string.Equals(
                        UploadSessionPreflightContext(
                            new OneCutAccountOption
                            {
                                AccountId = uploadSessionPreflight.AccountId,
                                AdvertiserId = uploadSessionPreflight.AdvertiserId
                            },
                            new OneCutPlanOption
                            {
                                PlanId = uploadSessionPreflight.TargetPlanId
                            }),
                        context,
                        StringComparison.OrdinalIgnoreCase)
                    && backgroundCoordinator.IsUploadSessionCheckCurrent(
                        uploadSessionPreflight))
                {
                    return;
                }
                // Any check still in flight is cancelled before the new source is installed. The
                // stale run then sees a source that is no longer current and drops its result.
                CancellationTokenSource old = uploadSessionPreflightCancellation;
                try
                {
                    if (old != null)
                    {
                        old.Cancel();
                    }
                }
                catch (ObjectDisposedException exception)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(
                        exception,
                        "OneCutFeature.cs:" + new StackTrace(true).GetFrame(0).GetFileLineNumber().ToString(System.Globalization.CultureInfo.InvariantCulture) + " OneCutDownloadForm.CheckUploadSessionPreflightAsync");
                }
                source = new CancellationTokenSource();
                uploadSessionPreflightCancellation = source;
                // The "checking" state is set while the lock is still held. A second non-forced
                // call that arrives now will return at the early exit above and will not start a
                // duplicate request.
                uploadSessionPreflight = NewUploadSessionPreflightState(
                    "checking",
                    "SESSION_CHECKING",
                    "正在核实上传条件…");
            }
            RefreshInputState();
            OneCutBackgroundBatchRequest request = CreateUploadSessionPreflightRequest(
                account,
                plan);
            try
            {
                OneCutUploadSessionCheckResult result = await backgroundCoordinator
                    .CheckUploadSessionAsync(request, source.Token)
                    .ConfigureAwait(false);
                bool currentContext;
                // The await above uses ConfigureAwait(false), so this code may run on a pool
                // thread. State is written only under the lock, and the UI refresh is marshalled
                // back through SafeInvoke.
                lock (uploadSessionPreflightSync)
                {
                    // The result is kept only if this run still owns the cancellation source, the
                    // account, advertiser and plan have not changed while the check was awaited,
                    // and no cancel was requested. A slower, older check therefore never
                    // overwrites a newer state or one for a different target.
                    currentContext = uploadSessionPreflightCancellation == source
                        && string.Equals(context, CurrentUploadSessionContext(), StringComparison.OrdinalIgnoreCase)
                        && !source.IsCancellationRequested;
                    if (currentContext)
                    {
                        uploadSessionPreflight = result;
                    }
                }
                if (currentContext)
                {
                    SafeInvoke(delegate { RefreshInputState(); });
                }
            }
            catch (OperationCanceledException exception)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    exception,
                    "OneCutFeature.cs:" + new StackTrace(true).GetFrame(0).GetFileLineNumber().ToString(System.Globalization.CultureInfo.InvariantCulture) + " OneCutDownloadForm.CheckUploadSessionPreflightAsync");
            }
            catch (Exception exception)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    exception,
                    "OneCutFeature.cs:" + new StackTrace(true).GetFrame(0).GetFileLineNumber().ToString(System.Globalization.CultureInfo.InvariantCulture) + " OneCutDownloadForm.CheckUploadSessionPreflightAsync");
                if (shuttingDown)
                {
                    return;
                }
                SetStatus("上传会话检查失败：" + exception.Message);
                bool currentContext;
                lock (uploadSessionPreflightSync)
                {
                    currentContext = uploadSessionPreflightCancellation == source
                        && string.Equals(context, CurrentUploadSessionContext(), StringComparison.OrdinalIgnoreCase)
                        && !source.IsCancellationRequested;
                    if (currentContext)
                    {
                        uploadSessionPreflight = NewUploadSessionPreflightState(
                            "session_unavailable",
                            "SESSION_CHECK_FAILED",
                            "上传会话检查失败，请重试。");
                    }
                }
                if (currentContext)
                {
                    SafeInvoke(delegate { RefreshInputState(); });
                }
            }
            finally
            {
                // A newer check may already have put its own source in this field. It is cleared
                // only if it still holds this run's source, so a newer check's token is never lost
                // or disposed by an older run.
                lock (uploadSessionPreflightSync)
                {
                    if (uploadSessionPreflightCancellation == source)
                    {
                        uploadSessionPreflightCancellation = null;
                    }
                }
                source.Dispose();
            }
        }

        /// <summary>
        /// This is called from many places and must run on the UI thread. Target controls stay
        /// locked while any run, upload, submit, automatic check or shutdown is active.
        /// </summary>
        private void RefreshInputState()
        {
            if (inputBox == null)
            {
                return;
            }
            RefreshAutomaticUploadSelection();
            OneCutInputParseResult result = OneCutInputPolicy.Parse(EffectiveInput(), settings.MaxInputCount);
            inputCountLabel.Text = "已识别 " + result.Candidates.Count.ToString(CultureInfo.InvariantCulture) + " 条链接"
                + (result.RejectedCount > 0 ? "，无效 " + result.RejectedCount.ToString(CultureInfo.InvariantCulture) + " 条" : string.Empty);
            if (inputLimitLabel != null)
            {
                inputLimitLabel.Text = result.HadOverflow
                    ? "最多处理 " + settings.MaxInputCount.ToString(CultureInfo.InvariantCulture) + " 条"
                    : "自动识别已开启";
                inputLimitLabel.ForeColor = result.HadOverflow || result.RejectedCount > 0
                    ? Color.FromArgb(224, 92, 75)
                    : AppTheme.Muted;
            }

            bool businessIdle = activeRuns == 0 && !shuttingDown;
            bool canStart = result.Candidates.Count > 0 && businessIdle;
            OneCutUploadTargetUiState uploadState = CurrentUploadTargetUiState();
            bool interactionLocked = activeRuns > 0 || activeUploads > 0
                || submittingBackgroundBatch
                || startingAutomaticSessionCheck || shuttingDown;
            if (shopBox != null)
            {
                shopBox.Enabled = !interactionLocked && shopBox.Items.Count > 0;
            }
            if (deliveryTypeBox != null)
            {
                deliveryTypeBox.Enabled = !interactionLocked && uploadState.CanSelectDeliveryType;
            }
            if (planBox != null)
            {
                planBox.Enabled = !interactionLocked && uploadState.CanSelectPlan;
            }
            bool autoUploadEnabled = settings != null && settings.AutoUploadEnabled;
            OneCutUploadSessionCheckResult sessionState =
                CurrentUploadSessionPreflightState(uploadState);
            if (autoUploadSwitch != null)
            {
                autoUploadSwitch.Enabled = !interactionLocked
                    && (uploadState.AccountReady || autoUploadEnabled);
            }
            startButton.Text = activeRuns > 0
                ? "下载任务进行中…"
                : submittingBackgroundBatch
                    ? "正在提交任务…"
                    : startingAutomaticSessionCheck
                        ? "正在检查上传会话…"
                    : autoUploadEnabled
                        ? "开始下载并自动上传"
                        : "开始下载";
            startButton.AccessibleName = startButton.Text;
            // With auto-upload on, starting requires both a ready target and a ready session
            // proof. Download-only needs just a recognised link and an idle form.
            startButton.Enabled = canStart && (!autoUploadEnabled || (uploadState.Ready && sessionState.IsReady))
                && !submittingBackgroundBatch && !startingAutomaticSessionCheck;
            startButton.AccessibleDescription = autoUploadEnabled
                ? canStart && uploadState.Ready && sessionState.IsReady
                    ? "开始下载原视频并上传到所选千川计划"
                    : uploadState.Ready
                        ? "开始后将自动检查上传会话，并在校验成功后继续上传。"
                        : uploadState.Message
                : "开始下载原视频；下载完成后保留在待上传列表，不会自动上传";
            if (uploadTargetHintLabel != null)
            {
                bool autoUpload = settings != null && settings.AutoUploadEnabled;
                uploadTargetHintLabel.Text = autoUpload
                    ? uploadState.Ready ? sessionState.Message : uploadState.Message
                    : uploadState.AccountReady
                        ? "仅下载原视频；文件保存在本机，不会自动上传"
                        : "未选择计划，视频将保存到本机；选择计划后自动检查上传条件";
                // Amber is used while a check is running and also when the target is ready but the
                // session is not yet proven. Green needs both the target and the session to be
                // ready.
                string tone = autoUpload
                    ? uploadState.Ready && sessionState.IsReady
                        ? "success"
                        : string.Equals(sessionState.Status, "checking", StringComparison.OrdinalIgnoreCase)
                            ? "warning"
                        : uploadState.Ready ? "warning" : uploadState.Tone
                    : "info";
                uploadTargetHintLabel.ForeColor = string.Equals(tone, "error", StringComparison.OrdinalIgnoreCase)
                    ? Color.FromArgb(224, 92, 75)
                    : string.Equals(tone, "success", StringComparison.OrdinalIgnoreCase)
                        ? Color.FromArgb(35, 165, 104)
                        : string.Equals(tone, "info", StringComparison.OrdinalIgnoreCase)
                            ? Color.FromArgb(42, 105, 224)
                            : Color.FromArgb(199, 132, 32);
            }
        }

        private Task StartNewTasksAsync()
        {
            return StartNewTasksAsync(HasSelectedUploadPlan());
        }

        /// <summary>
        /// When a coordinator exists and the upload is not download-only, a fresh session check is
        /// forced before any task is created. A result that is not ready aborts the start and shows
        /// its message.
        /// </summary>
        private async Task StartNewTasksAsync(bool uploadAfterDownload, bool downloadOnly = false)
        {
            bool automaticSessionCheck = false;
            if (backgroundCoordinator != null
                && !downloadOnly
                && IsAutomaticSessionCheckEligible())
            {
                // If the check cannot begin because another one is starting, the method returns.
                // If it cannot begin for any other reason, it falls through and starts without the
                // forced check.
                if (!BeginAutomaticSessionCheck())
                {
                    if (startingAutomaticSessionCheck)
                    {
                        SetStatus("上传会话检查正在开始，请稍候。");
                        return;
                    }
                }
                else
                {
                    automaticSessionCheck = true;
                    RefreshInputState();
                    OneCutAccountOption account = null;
                    OneCutPlanOption plan = null;
                    OneCutUploadSessionCheckResult result;
                    try
                    {
                        if (TryResolveBackgroundTarget(out account, out plan, false))
                        {
                            // ConfigureAwait(true) keeps the rest of this method on the UI thread,
                            // because it touches controls and settings directly afterwards.
                            result = await backgroundCoordinator
                                .CheckUploadSessionAsync(
                                    CreateUploadSessionPreflightRequest(account, plan),
                                    CancellationToken.None)
                                .ConfigureAwait(true);
                            lock (uploadSessionPreflightSync)
                            {
                                uploadSessionPreflight = result;
                            }
                        }
                        else
                        {
                            result = NewUploadSessionPreflightState(
                                "not_checked",
                                "TARGET_NOT_READY",
                                "当前计划需要重新确认，请点击“刷新计划”后再开始。");
                        }
                    }
                    catch (Exception exception)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(
                            exception,
                            "OneCutFeature.cs:" + new StackTrace(true).GetFrame(0).GetFileLineNumber().ToString(System.Globalization.CultureInfo.InvariantCulture) + " OneCutDownloadForm.StartNewTasksAsync");
                        result = NewUploadSessionPreflightState(
                            "session_unavailable",
                            "SESSION_CHECK_FAILED",
                            "上传会话检查失败，请重试。");
                    }
                    finally
                    {
                        // The automatic-check flag is cleared in finally, so the start button
                        // cannot stay locked in "checking" after a failure.
                        CancelAutomaticSessionCheck();
                        RefreshInputState();
                    }
                    RefreshInputState();
                    if (result == null || !result.IsReady)
                    {
                        SetStatus("任务未开始：" + (result == null || string.IsNullOrWhiteSpace(result.Message) ? "请重新检查上传会话。" : result.Message));
                        return;
                    }
                }
            }
            if (downloadOnly)
            {
                // Download-only turns auto-upload off and saves that choice, so later starts also
                // default to saving files locally.
                settings.AutoUploadEnabled = false;
                store.SaveSettings(settings);
                if (autoUploadSwitch != null)
                {
                    autoUploadSwitch.SetState(false);
                }
                SetStatus("精选默认仅下载海外供应链视频到本地，不会自动上传，也不会修改计划。");
            }
            else
            {
                SetStatus(automaticSessionCheck
                    ? "上传会话已通过；正在创建任务并保持原目标计划。"
                    : downloadOnly
                        ? "精选下载任务已开始；下载完成后仅保存到本机"
                        : uploadAfterDownload ? "任务已开始；下载完成后将自动上传" : "任务已开始；下载完成后保留在待上传列表");
            }
            // With a coordinator, the whole parsed input goes to the background queue and the
            // local download path is skipped.
            if (backgroundCoordinator != null)
            {
                await SubmitBackgroundBatchAsync(OneCutInputPolicy.Parse(EffectiveInput(), settings.MaxInputCount).Candidates);
                return;
            }
            // The local path clears the saved shop, plan and plan configuration before creating
            // tasks. The items created next therefore carry empty plan fields.
            settings.UploadShop = string.Empty;
            settings.UploadPlanId = string.Empty;
            settings.UploadPlanName = string.Empty;
            settings.UploadPlanConfigurationJson = "{}";
            await StartCandidateTasksAsync(OneCutInputPolicy.Parse(EffectiveInput(), settings.MaxInputCount).Candidates, uploadAfterDownload && !downloadOnly);
        }

        /// <summary>
        /// The checks run in this order: whether a batch is allowed at all (otherwise a warning is
        /// shown), re-entry or an empty list (silent return), and then whether the target still
        /// resolves.
        /// </summary>
        private async Task SubmitBackgroundBatchAsync(IList<OneCutInputCandidate> candidates)
        {
            if (!IsBackgroundBatchReady())
            {
                ShowExclusiveWarningAlert();
                return;
            }
            if (submittingBackgroundBatch || candidates == null || candidates.Count == 0)
            {
                return;
            }
            OneCutAccountOption account;
            OneCutPlanOption plan;
            if (!TryResolveBackgroundTarget(out account, out plan, true))
            {
                SetStatus("请选择有效的千川店铺后重试");
                return;
            }
            // The flag is set before the first await and reset in finally. This locks the target
            // controls and the start button for the whole submission, including when it fails.
            submittingBackgroundBatch = true;
            SetStatus("正在提交任务队列…");
            RefreshInputState();
            try
            {
                string batchId = await backgroundCoordinator.SubmitBatchAsync(CreateBackgroundBatchRequest(account, plan), candidates);
                // The input box is cleared only after a successful submit. On failure, the links
                // stay in the box so the user can retry.
                CompleteBackgroundBatchSubmission(account, plan, candidates.Count, batchId);
                inputBox.Clear();
                ApplyPlaceholder();
                RefreshInputState();
            }
            catch (Exception exception)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    exception,
                    "OneCutFeature.cs:" + new StackTrace(true).GetFrame(0).GetFileLineNumber().ToString(System.Globalization.CultureInfo.InvariantCulture) + " OneCutDownloadForm.SubmitBackgroundBatchAsync");
                SetStatus("无法提交任务队列：" + exception.Message);
            }
            finally
            {
                submittingBackgroundBatch = false;
                RefreshInputState();
            }
        }

        /// <summary>
        /// The batch request carries the full pipeline, concurrency and title settings as JSON.
        /// Settings are saved first unless QA is on, so the saved settings match what was queued.
        /// </summary>
        private OneCutBackgroundBatchRequest CreateBackgroundBatchRequest(
            OneCutAccountOption account,
            OneCutPlanOption plan)
        {
            if (account == null)
            {
                throw new ArgumentNullException("account");
            }
            if (plan == null)
            {
                throw new ArgumentNullException("plan");
            }
            if (!Program.OneCutUiQaEnabled)
            {
                store.SaveSettings(settings);
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 100
            };
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "account_id", account.AccountId },
                { "advertiser_id", account.AdvertiserId ?? string.Empty },
                { "target_plan_id", plan.PlanId },
                {
                    "pipeline",
                    new[]
                    {
                        "resolve",
                        "download",
                        "validate",
                        "upload_library",
                        "confirm_material_id",
                        "bind_plan"
                    }
                },
                {
                    "performance_mode",
                    OneCutPerformanceModePolicy.Normalize(settings.PerformanceMode)
                },
                {
                    "download_concurrency",
                    OneCutPerformanceModePolicy.DownloadConcurrency(settings)
                },
                {
                    "upload_concurrency_per_account",
                    OneCutPerformanceModePolicy.UploadConcurrency(settings)
                },
                {
                    "video_adaptation_enabled",
                    OneCutVideoAdaptationPolicy.IsEnabled(settings)
                },
                {
                    "video_adaptation_mode",
                    OneCutVideoAdaptationPolicy.Normalize(settings.VideoAdaptationMode)
                },
                {
                    "upload_concurrency_policy_version",
                    3
                },
                {
                    "title_mode",
                    OneCutPlanTitleSettingsPolicy.NormalizeMode(settings.PlanTitleMode)
                },
                {
                    "title_manual_text",
                    settings.PlanTitleManualText ?? string.Empty
                },
                {
                    "formal_launch_requires_user_confirmation",
                    true
                }
            };
            return new OneCutBackgroundBatchRequest
            {
                AccountId = account.AccountId,
                AccountName = account.AccountName,
                AdvertiserId = account.AdvertiserId,
                TargetPlanId = plan.PlanId,
                TargetPlanName = plan.PlanName,
                DownloadRoot = settings.OutputDirectory,
                UploadParametersJson = serializer.Serialize(parameters),
                PerformanceMode = OneCutPerformanceModePolicy.Normalize(settings.PerformanceMode),
                DownloadConcurrency = OneCutPerformanceModePolicy.DownloadConcurrency(settings),
                UploadConcurrencyPerAccount = OneCutPerformanceModePolicy.UploadConcurrency(settings),
                PlanConfigurationJson = string.IsNullOrWhiteSpace(plan.ConfigurationJson) ? "{}" : plan.ConfigurationJson,
                CleanupLocalAfterSuccess = settings.CleanupLocalAfterSuccess
            };
        }

        /// <summary>
        /// Download mode and concurrency are set to "32" and 32 and saved before any task is added.
        /// Nothing starts while a run, an automatic check or shutdown is in progress.
        /// </summary>
#if ONECUT_SESSION_TASK_MODEL // Written for the task model of the RunTaskAsync copy below; the page starts tasks through OneCutDownloadForm.Support.cs.
        private async Task StartCandidateTasksAsync(IList<OneCutInputCandidate> candidates, bool uploadAfterDownload)
        {
            if (activeRuns > 0 || startingAutomaticSessionCheck
                || candidates == null || candidates.Count == 0 || shuttingDown)
            {
                return;
            }
            settings.DownloadMode = "32";
            settings.DownloadConcurrency = 32;
            if (!Program.OneCutUiQaEnabled)
            {
                store.SaveSettings(settings);
            }
            // If the batch cannot be stored, the method stops before any row changes state.
            if (!Program.OneCutUiQaEnabled && !store.AddTasks(candidates, OneCutStore.GenerateBatchId(), settings))
            {
                SetStatus("任务保存失败，请重试");
                return;
            }

            List<OneCutTaskItem> startable = new List<OneCutTaskItem>();
            List<OneCutTaskItem> duplicateCandidates = new List<OneCutTaskItem>();
            foreach (OneCutInputCandidate candidate in candidates)
            {
                OneCutTaskItem item = null;
                RetentionReconciliationResult saveResult = Program.OneCutUiQaEnabled ? null : BeginTaskWithRetention(
                    candidate,
                    out item);
                if (!Program.OneCutUiQaEnabled && saveResult != null && !saveResult.Succeeded)
                {
                    SetStatus("任务保存失败，请重试");
                    continue;
                }
                // A reconciliation that accepted nothing means an active task already holds this
                // link, so no new run starts for it.
                if (!Program.OneCutUiQaEnabled
                    && saveResult != null
                    && saveResult.AcceptedCount == 0)
                {
                    SetStatus("已有相同链接的处理中任务，请等待当前任务完成");
                    continue;
                }
                // If no row is returned, the newest active task for the same input is reused
                // instead. It is retargeted later to the current plan settings.
                if (!Program.OneCutUiQaEnabled && item == null)
                {
                    foreach (OneCutTaskItem match in items
                        .Where(value => value != null
                            && string.Equals(value.NormalizedInput, candidate.NormalizedValue, StringComparison.OrdinalIgnoreCase)
                            && OneCutTaskState.IsActive(value.State))
                        .OrderByDescending(value => value.UpdatedAt)
                        .Take(1))
                    {
                        duplicateCandidates.Add(match);
                    }
                    continue;
                }

                // Rows that are already active in a state other than Queued are skipped, so one
                // row never gets two runs.
                if (item == null
                    || (item.State != OneCutTaskState.Queued && OneCutTaskState.IsActive(item.State)))
                {
                    continue;
                }
                // The counter goes up once per started run and comes down in the finally block of
                // RunTaskAsync. This keeps the count balanced even when a run fails.
                Interlocked.Increment(ref activeRuns);
                item.UploadAfterDownload = uploadAfterDownload;
                item.PlanId = settings.UploadPlanId;
                item.PlanName = settings.UploadPlanName;
                item.UploadShop = settings.UploadShop;
                item.State = OneCutTaskState.Queued;
                item.SetMessage(Program.OneCutUiQaEnabled
                    ? (uploadAfterDownload ? "下载原视频后等待上传" : "等待下载原视频")
                    : (uploadAfterDownload ? "已提交后台队列，下载原视频后自动上传" : "已提交后台队列，等待下载原视频"));
                if (!Program.OneCutUiQaEnabled)
                {
                    store.UpdateTask(item);
                }
                startable.Add(item);
            }
            if (!Program.OneCutUiQaEnabled)
            {
                foreach (OneCutTaskItem item in duplicateCandidates)
                {
                    item.UploadAfterDownload = uploadAfterDownload;
                    item.PlanId = settings.UploadPlanId;
                    item.PlanName = settings.UploadPlanName;
                    item.UploadShop = settings.UploadShop;
                    item.SetOperatorReady(uploadAfterDownload
                        ? "后台正在复用已有下载任务"
                        : "后台正在复用已有下载；完成后将保留在待上传列表");
                }
            }
            foreach (OneCutTaskItem item in startable)
            {
                if (Program.OneCutUiQaEnabled)
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                    string queue = Path.Combine(Program.OneCutAppRoot, "Runtime", "onecut_ui_qa_download_requests.jsonl");
                    Directory.CreateDirectory(Path.GetDirectoryName(queue));
                    File.AppendAllText(queue, serializer.Serialize(new Dictionary<string, object>
                    {
                        { "type", "submit_resolved_download" },
                        { "batch_id", item.BatchId },
                        { "recovery_key", item.RecoveryKey },
                        { "original_input", item.OriginalInput },
                        { "normalized_input", item.NormalizedInput },
                        { "download_root", settings.OutputDirectory }
                    }) + Environment.NewLine, new UTF8Encoding(false));
                    continue;
                }
                _ = RunTaskAsync(item, new SemaphoreSlim(1, 1), uploadAfterDownload);
            }
        }

#endif
        /// <summary>
        /// The method runs on a pool thread. Each step first tries to move the row to its next
        /// state, and the run stops when that state change is refused.
        /// </summary>
#if ONECUT_SESSION_TASK_MODEL // RunTaskAsync/RetryTask for another task model; the page runs the copies in .TaskRun.cs.
        private async Task RunTaskAsync(OneCutTaskItem item, SemaphoreSlim limiter, bool uploadAfterDownload = false)
        {
            await limiter.WaitAsync();
            try
            {
                await Task.Run(delegate
                {
                    if (!SetItemState(item.BatchId, item.InputId, OneCutTaskState.Resolving, () => item.SetMessage("正在校验并解析视频"), 0))
                    {
                        return;
                    }
                    string resolvedVideoId;
                    string normalizedUrl;
                    string resolveError;
                    Dictionary<string, object> metadata = OneCutNativeDownloader.ResolveDetailed(
                        item.NormalizedInput,
                        Program.OneCutUiQaEnabled ? Program.OneCutUiQaHome : OneCutSettings.DefaultOutputDirectory,
                        out resolvedVideoId,
                        out normalizedUrl,
                        out resolveError);
                    // The session is created before the failed-resolve check, so a failed row
                    // still has a session id. The finally block clears it only after a download
                    // attempt.
                    string sessionId = CreateSession(item.BatchId, item.InputId, item.RecoveryKey);
                    if (metadata == null)
                    {
                        SetItemState(item.BatchId, item.InputId, OneCutTaskState.Failed, () => item.SetError(string.IsNullOrWhiteSpace(resolveError) ? "无法校验来源视频，请重试" : resolveError), 0);
                        return;
                    }
                    SetResolvedSource(item, resolvedVideoId, normalizedUrl, sessionId);
                    store.SetResolvedSource(item.BatchId, item.InputId, item.ResolvedVideoId, item.NormalizedInput, item.SessionId);
                    if (Program.OneCutUiQaEnabled)
                    {
                        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                        string queue = Path.Combine(Program.OneCutAppRoot, "Runtime", "onecut_ui_qa_download_requests.jsonl");
                        Directory.CreateDirectory(Path.GetDirectoryName(queue));
                        File.AppendAllText(queue, serializer.Serialize(new Dictionary<string, object>
                        {
                            { "type", "submit_resolved_download" },
                            { "batch_id", item.BatchId },
                            { "recovery_key", item.RecoveryKey },
                            { "original_input", item.OriginalInput },
                            { "normalized_input", item.NormalizedInput },
                            { "download_root", settings.OutputDirectory }
                        }) + Environment.NewLine, new UTF8Encoding(false));
                        return;
                    }
                    // Cancellation is checked before the download, and again after it, so a cancel
                    // that arrives mid-download still ends as Cancelled rather than as pending
                    // upload.
                    if (downloadToken.IsCancellationRequested)
                    {
                        SetItemState(item.BatchId, item.InputId, OneCutTaskState.Cancelled, () => item.SetMessage("已取消"), 0);
                        return;
                    }

                    if (!SetItemState(item.BatchId, item.InputId, OneCutTaskState.Downloading, () => item.SetMessageSilently("正在下载原视频"), 0))
                    {
                        return;
                    }
                    try
                    {
                        string target = OneCutNativeDownloader.Download(metadata, item, downloadToken.Token);
                        store.SetLocalFile(item.BatchId, item.InputId, target);
                        if (downloadToken.IsCancellationRequested)
                        {
                            SetItemState(item.BatchId, item.InputId, OneCutTaskState.Cancelled, () => item.SetMessage("已取消"), 0);
                            return;
                        }

                        // A count of 1 means this completion starts the upload, and more than 1
                        // means it joins the queue. Zero leaves the file for a manual upload.
                        int uploadCountAfterCompletion = OneCutTaskSwitchBoard.UploadCountAfterDownloadCompletion(
                            item.UploadAfterDownload,
                            uploadAfterDownload);
                        bool startUpload = uploadCountAfterCompletion == 1;
                        SetItemState(item.BatchId, item.InputId, OneCutTaskState.DownloadedPendingUpload, () =>
                        {
                            item.ProgressValue = 100;
                            if (uploadCountAfterCompletion > 1)
                            {
                                item.SetMessage("原视频已下载，已加入上传队列");
                            }
                            else if (startUpload)
                            {
                                item.SetMessage("原视频已下载，正在上传");
                            }
                            else
                            {
                                item.SetMessage("原视频已下载，可手动一键视频上传");
                            }
                        }, 100);
                    }
                    finally
                    {
                        store.ClearSession(item.BatchId, item.InputId);
                    }
                }, downloadToken.Token);
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    ex,
                    "OneCutFeature.cs:" + new StackTrace(true).GetFrame(0).GetFileLineNumber().ToString(System.Globalization.CultureInfo.InvariantCulture) + " OneCutDownloadForm.RunTaskAsync");
                SetItemState(item.BatchId, item.InputId, OneCutTaskState.Failed, () => item.SetError(ex.Message), 0);
            }
            finally
            {
                // This runs for success, failure and cancel alike. The completion alert appears
                // only when the last concurrent run ends.
                Interlocked.Decrement(ref activeRuns);
                limiter.Release();
                SafeInvoke(delegate
                {
                    SetStatus(activeRuns == 0 ? "下载完成，可进入精选号池处理视频" : "正在下载 " + activeRuns.ToString(CultureInfo.InvariantCulture) + " 条");
                    if (activeRuns == 0)
                    {
                        ShowCompletionAlert();
                    }
                    RefreshInputState();
                });
            }
        }

        /// <summary>
        /// This is async void and used as an event-style handler. Every exception is caught here,
        /// because an escaped exception would not be observed by any caller.
        /// </summary>
        private async void RetryTask(OneCutTaskItem item)
        {
            try
            {
                // If the row cannot be moved back to Queued, a warning is shown instead of
                // starting. The retry itself starts without uploading.
                bool selected = SetItemState(item.BatchId, item.InputId, OneCutTaskState.Queued, () => item.ReconcileSelectionForDownloadRetry(), 0, true);
                if (!selected)
                {
                    ShowExclusiveWarningAlert();
                    return;
                }
                await StartNewTasksAsync(false);
            }
            catch (Exception exception)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    exception,
                    "OneCutFeature.cs:" + new StackTrace(true).GetFrame(0).GetFileLineNumber().ToString(System.Globalization.CultureInfo.InvariantCulture) + " OneCutDownloadForm.RetryTask");
                SetItemState(item.BatchId, item.InputId, OneCutTaskState.Failed, () => item.SetError("无法重试，请稍后再试"), 0);
            }
        }

        /// <summary>
        /// This works only in QA mode. Elsewhere it does nothing.
        /// </summary>
#endif
        internal void TriggerPrimaryActionForQa()
        {
            if (!Program.OneCutUiQaEnabled)
            {
                return;
            }
            StartNewTasksAsync();
        }

        /// <summary>
        /// A stored account id must still appear in the new options. Otherwise null is returned,
        /// which forces the user to select an account again rather than falling back to a
        /// same-named shop.
        /// </summary>
        internal static string PreserveBackgroundAccountSelection(string previousShop, string previousId, IList<OneCutAccountOption> options)
        {
            if (string.IsNullOrEmpty(previousId))
            {
                return previousShop;
            }
            OneCutAccountOption account = options.FirstOrDefault(value => value != null && value.AccountId == previousId);
            return account == null ? null : account.AccountName;
        }

        internal static OneCutAccountOption ResolveBackgroundAccount(string label, IList<OneCutAccountOption> options)
        {
            OneCutAccountOption[] matches = options.Where(value => value != null && string.Equals(value.AccountName ?? string.Empty, label, StringComparison.OrdinalIgnoreCase)).ToArray();
            // When a name is shared by several accounts and one of them is an API account, the
            // name stays ambiguous and maps to nothing.
            if (matches.Length > 1 && matches.Any(value => (value.AccountId ?? string.Empty).StartsWith("onecut-api:", StringComparison.Ordinal)))
            {
                return null;
            }
            return matches.FirstOrDefault();
        }

        private void RefreshUploadTargets(bool preserveSelection)
        {
            if (shopBox == null || deliveryTypeBox == null || planBox == null)
            {
                return;
            }
            // The flag is set during the rebuild so that selection-change handlers can tell a
            // programmatic change apart from a user's choice. It is reset in finally.
            refreshingUploadTargets = true;
            try
            {
                string previousShop = preserveSelection ? shopBox.Text : settings.UploadShop;
                string previousId;
                backgroundAccountKeys.TryGetValue(previousShop ?? string.Empty, out previousId);
                bool previousRequired = false;
                List<string> labels = new List<string>();
                try
                {
                    if (backgroundAccountOptionsProvider != null)
                    {
                        IList<OneCutAccountOption> options = backgroundAccountOptionsProvider() ?? new List<OneCutAccountOption>();
                        previousShop = PreserveBackgroundAccountSelection(previousShop, previousId, options);
                        previousRequired = previousShop == null && !string.IsNullOrEmpty(previousId);
                        if (!string.IsNullOrEmpty(previousId))
                        {
                            requireBackgroundAccountSelection = previousRequired;
                        }
                        backgroundAccountKeys.Clear();
                        foreach (string label in options.Where(value => value != null && !string.IsNullOrWhiteSpace(value.AccountName))
                            .Select(value => value.AccountName)
                            .Distinct(StringComparer.OrdinalIgnoreCase))
                        {
                            OneCutAccountOption resolved = ResolveBackgroundAccount(label, options);
                            if (resolved != null)
                            {
                                backgroundAccountKeys[label] = resolved.AccountId;
                            }
                        }
                        labels.AddRange(options.Where(value => value != null && !string.IsNullOrWhiteSpace(value.AccountName)).Select(value => value.AccountName));
                    }
                    else if (shopProvider != null)
                    {
                        labels.AddRange((shopProvider() ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)));
                    }
                }
                catch (Exception exception)
                {
                    // A failing provider leaves the list empty and does not break the form. In QA
                    // mode, a demo shop then fills the list.
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(
                        exception,
                        "OneCutFeature.cs:7547 OneCutDownloadForm.RefreshUploadTargets",
                        null);
                }
                if (Program.OneCutUiQaEnabled && labels.Count == 0)
                {
                    labels.Add("演示店铺A");
                }
                labels = labels.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToList();
                shopBox.BeginUpdate();
                try
                {
                    shopBox.Items.Clear();
                    foreach (string label in labels)
                    {
                        shopBox.Items.Add(label);
                    }
                    if (!string.IsNullOrWhiteSpace(previousShop)
                        && labels.Contains(previousShop, StringComparer.OrdinalIgnoreCase))
                    {
                        shopBox.SelectedItem = labels.First(value => string.Equals(value, previousShop, StringComparison.OrdinalIgnoreCase));
                    }
                    else if (requireBackgroundAccountSelection)
                    {
                        shopBox.SelectedIndex = -1;
                        shopBox.Text = string.Empty;
                    }
                    else if (labels.Count > 0)
                    {
                        shopBox.SelectedIndex = 0;
                    }
                }
                finally
                {
                    shopBox.EndUpdate();
                }
                shopBox.AccessibleDescription = "可用店铺 " + labels.Count.ToString(CultureInfo.InvariantCulture) + "，当前 "
                    + (string.IsNullOrWhiteSpace(shopBox.Text) ? "未选择" : shopBox.Text);
                RefreshDeliveryTypeOptions(preserveSelection);
                RefreshPlanOptions(preserveSelection);
            }
            finally
            {
                refreshingUploadTargets = false;
                uploadTargetsInitialized = true;
            }
            // This runs after the flag is cleared, so the button states reflect the rebuilt lists.
            RefreshInputState();
        }

    }
}
