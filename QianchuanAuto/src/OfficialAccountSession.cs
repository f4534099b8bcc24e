/*
 * Keeps advertising data for a set of authorized accounts in memory and refreshes it in the
 * background from a two-second WinForms timer, whose ticks run on the UI thread.
 * RefreshAccountsAsync loads the account list. RunSummariesAsync reads each account's figures for
 * the current day, with at most two reads at once. StartSelected reads the plans of the selected
 * account, and LoadBackgroundPlanAsync reads plans for one other account at a time. All paths
 * share the dictionaries keyed by advertiser id, the current Period, and a session-wide retryAt
 * backoff set by HandleScopedError, and they call changed after updating state. The session is
 * usable only while Owner equals the runtime shop identity; a mismatch or Dispose cancels lifetime
 * and empties all state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto {
/// <summary>
/// Disposable because it owns a timer and a cancellation source; Dispose stops both and clears
/// every per-account collection.
/// </summary>
internal sealed class OfficialAccountSession : IDisposable {
    /// <summary>
    /// Account rows keyed by advertiser_id. A full refresh only admits ids of 6 to 32 digits, and a
    /// complete snapshot removes ids it no longer lists.
    /// </summary>
    internal readonly Dictionary<string, Dictionary<string, object>> Accounts = new Dictionary<string, Dictionary<string, object>>();
    /// <summary>
    /// The current day's summary per account, built by ApplyToday, which may carry over values from
    /// the previous read.
    /// </summary>
    internal readonly Dictionary<string, Dictionary<string, object>> Today = new Dictionary<string, Dictionary<string, object>>();
    /// <summary>
    /// Plan snapshot per account for the current Period, wrapped with its start and end dates; it
    /// is cleared whenever Period changes or the day rolls over.
    /// </summary>
    internal readonly Dictionary<string, Dictionary<string, object>> PeriodData = new Dictionary<string, Dictionary<string, object>>();
    internal readonly Dictionary<string, string> States = new Dictionary<string, string>();
    /// <summary>
    /// Period holds a label matched against three ranges below; any other label reads today only.
    /// Owner is the shop identity captured at construction.
    /// </summary>
    internal string SelectedId = "", Period = "今日", Message = "", Owner;
    /// <summary>
    /// Busy is true only while an account refresh runs; Closed is set by a closed-feature error and
    /// reset by later successful or non-closing responses.
    /// </summary>
    internal bool Waiting, Busy, Closed, AccountsLoaded, InitialAccountLoading;
    internal bool SelectionChosen;
    internal bool PreferBrowser;
    internal readonly Dictionary<string, string> SummaryStates = new Dictionary<string, string>();
    /// <summary>
    /// Time at which an account whose summary failed may be read again; due entries trigger partial
    /// summary runs.
    /// </summary>
    private readonly Dictionary<string, DateTime> summaryRetries = new Dictionary<string, DateTime>();
    internal int SummaryCompleted, SummaryTotal;
    internal string SummaryProgress = "";
    /// <summary>
    /// These flags stop a tick from starting a second supplement pass or renewal while an earlier
    /// tick's await is still pending.
    /// </summary>
    private bool disposed, renewing, supplementBusy;
    /// <summary>
    /// amount_verification objects taken from plan snapshots; the timer drops each entry 55 seconds
    /// after AmountPolicyReceived records it.
    /// </summary>
    internal readonly Dictionary<string, Dictionary<string, object>> AmountPolicies = new Dictionary<string, Dictionary<string, object>>();
    internal readonly Dictionary<string, DateTime> AmountPolicyReceived = new Dictionary<string, DateTime>();
    /// <summary>
    /// Start of the wait for plans, keyed "Period:id" so each period and account pair has its own
    /// clock.
    /// </summary>
    internal readonly Dictionary<string, DateTime> PlanWaitStarted = new Dictionary<string, DateTime>();
    DateTime nextNames, selectedReceived;
    /// <summary>
    /// The "id:Period" pair last served; the timer compares it with the current values to notice
    /// selections made without SelectOfficial.
    /// </summary>
    string prioritySelection = "";
    internal Func<bool> CanPoll = () => true;
    /// <summary>
    /// Non-null while a selected-account plan read is in flight; completions compare against it so
    /// an outdated read does not touch state.
    /// </summary>
    CancellationTokenSource selectedRequest;
    DateTime nextSelected;
    /// <summary>
    /// One account's summary read. Attempts counts tries that were not rate limited, and Due is the
    /// earliest time it may start.
    /// </summary>
    private sealed class SummaryJob { internal string Id; internal int Attempts; internal DateTime Due; }
    /// <summary>
    /// The first call for a pair records now and returns false; for example, a first call at
    /// 10:00:00 starts the clock and a call at 10:01:00 returns true.
    /// </summary>
    internal bool PlanWaitExpired(string id, DateTime now) {
        string key = Period + ":" + id; DateTime started;
        if (!PlanWaitStarted.TryGetValue(key, out started)) PlanWaitStarted[key] = started = now;
        return now - started >= TimeSpan.FromSeconds(60);
    }
    /// <summary>
    /// Restarts the wait clock, but only issues a read when neither the global backoff nor the
    /// selected poll delay is still running; otherwise it only redraws.
    /// </summary>
    internal void RetryPlans() {
        if (!Current || Closed || string.IsNullOrEmpty(SelectedId)) return;
        PlanWaitStarted.Remove(Period + ":" + SelectedId);
        if (DateTime.UtcNow >= retryAt && DateTime.UtcNow >= nextSelected) StartSelected();
        changed();
    }
    internal readonly Dictionary<string, string> PlanLoadStates = new Dictionary<string, string>();
    /// <summary>
    /// Reads plans for one account other than the selected one. It yields while a selected read is
    /// in flight, and it prefers accounts for which HasLocalRoi is true, then the earliest
    /// scheduled; accounts never scheduled count as DateTime.MinValue and go first.
    /// </summary>
    async Task LoadBackgroundPlanAsync() {
        if (backgroundPlanBusy || Closed || !Current || !CanPoll() || selectedRequest != null) return;
        string id = Accounts.Keys.Where(x => x != SelectedId && (!nextBackgroundPlan.ContainsKey(x) || DateTime.UtcNow >= nextBackgroundPlan[x]))
            .OrderByDescending(x => HasLocalRoi(x)).ThenBy(x => nextBackgroundPlan.ContainsKey(x) ? nextBackgroundPlan[x] : DateTime.MinValue).FirstOrDefault();
        if (id == null) return;
        backgroundPlanBusy = true; string period = Period;
        // The calendar day at a fixed UTC+8 offset. The seven-day range starts six days back and
        // the thirty-day range 29 days back, so both include today. The previous-day period uses
        // the same day for start and end.
        DateTime day = DateTime.UtcNow.AddHours(8).Date;
        DateTime from = period == "昨日" ? day.AddDays(-1) : period == "近7天" ? day.AddDays(-6) : period == "近30天" ? day.AddDays(-29) : day;
        DateTime to = period == "昨日" ? from : day; PlanLoadStates[id] = "queued";
        try {
            var r = await api.PlansAsync(id, from, to, lifetime.Token);
            // Drops the result if the period changed, the account became selected (StartSelected
            // then owns it) or the account was removed during the await.
            if (!Current || Closed || Period != period || SelectedId == id || !Accounts.ContainsKey(id)) return;
            ApplyPlanSnapshot(id, r, from, to);
            // A loaded snapshot is read again after 300 seconds; otherwise the server's
            // retry_after is used, floored at 15 seconds by PollSeconds.
            nextBackgroundPlan[id] = DateTime.UtcNow.AddSeconds(OfficialJson.Text(r, "queue_status") == "loaded" ? 300 : PollSeconds(new[] { r }, "retry_after"));
        } catch (OperationCanceledException) {
        } catch (OfficialApiException x) {
            // Rate limiting delays only this account and leaves its load state untouched, without
            // a session-wide backoff.
            if (x.Status == 429 || x.Code == "RATE_LIMITED" || x.Code == "40100") nextBackgroundPlan[id] = DateTime.UtcNow.AddSeconds(Math.Max(1, x.RetrySeconds));
            else { PlanLoadStates[id] = "failed"; nextBackgroundPlan[id] = DateTime.UtcNow.AddSeconds(30); HandleScopedError(x, false); }
        } catch { PlanLoadStates[id] = "failed"; nextBackgroundPlan[id] = DateTime.UtcNow.AddSeconds(30); }
        finally { backgroundPlanBusy = false; changed(); }
    }
    /// <summary>
    /// Switching accounts cancels the old read and resets both poll times, so the new account is
    /// read at once. Setting prioritySelection keeps the timer from treating the switch as a second
    /// change.
    /// </summary>
    internal void SelectOfficial(string id) {
        if (SelectedId != id) { if (selectedRequest != null) selectedRequest.Cancel(); selectedRequest = null; nextSelected = DateTime.MinValue; selectedReceived = DateTime.MinValue; }
        SelectedId = id; prioritySelection = id + ":" + Period; changed(); StartSelected();
    }
    /// <summary>
    /// Fire-and-forget; returns early when polling is not allowed. The linked token makes both
    /// Dispose and a selection change cancel the read.
    /// </summary>
    internal async void StartSelected() {
        if (!Current || Closed || !CanPoll() || selectedRequest != null || !Accounts.ContainsKey(SelectedId) || DateTime.UtcNow < nextSelected || DateTime.UtcNow < retryAt) return;
        CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        selectedRequest = request; string id = SelectedId, period = Period; DateTime day = DateTime.UtcNow.AddHours(8).Date;
        DateTime from = period == "昨日" ? day.AddDays(-1) : period == "近7天" ? day.AddDays(-6) : period == "近30天" ? day.AddDays(-29) : day;
        DateTime to = period == "昨日" ? from : day;
        try {
            var r = await api.SelectedPlansAsync(id, from, to, request.Token);
            // A response that arrives after cancellation is discarded rather than applied.
            request.Token.ThrowIfCancellationRequested();
            if (!Current || SelectedId != id || Period != period || !Accounts.ContainsKey(id)) return;
            // The next poll waits the server's retry_after, at least 15 seconds.
            ApplyPlanSnapshot(id, r, from, to); selectedReceived = DateTime.UtcNow; nextSelected = DateTime.UtcNow.AddSeconds(PollSeconds(new[] { r }, "retry_after")); changed();
        } catch (OperationCanceledException) {
        } catch (OfficialApiException x) {
            // Errors are reported only if this request is still the current one for the same
            // account and period, and they wait at least 15 seconds before the next try.
            if (!request.IsCancellationRequested && ReferenceEquals(selectedRequest, request) && Current && SelectedId == id && Period == period) { HandleScopedError(x, false); nextSelected = DateTime.UtcNow.AddSeconds(Math.Max(15, x.RetrySeconds)); changed(); }
        } catch {
            if (!request.IsCancellationRequested && ReferenceEquals(selectedRequest, request) && Current && SelectedId == id && Period == period) { nextSelected = DateTime.UtcNow.AddSeconds(30); Message = "数据更新中"; changed(); }
        } finally {
            // A newer request may already sit in the field, so it is cleared only when it still
            // holds this one.
            if (ReferenceEquals(selectedRequest, request)) selectedRequest = null;
            request.Dispose();
        }
    }
    /// <summary>
    /// Stores one plan snapshot. If the new snapshot is still loading and has no plans, but the
    /// cached plans are still usable and non-empty, the cached copy is kept with client_refreshing
    /// set, so the old plans stay visible.
    /// </summary>
    private void ApplyPlanSnapshot(string id, Dictionary<string, object> row, DateTime from, DateTime to) {
        PlanLoadStates[id] = OfficialJson.Text(row, "queue_status") == "loaded" ? "loaded" : "queued";
        // A loaded snapshot also pushes this account's background read five minutes out.
        if (OfficialJson.Text(row, "queue_status") == "loaded") nextBackgroundPlan[id] = DateTime.UtcNow.AddMinutes(5);
        AmountPolicies[id] = OfficialJson.Object(row, "amount_verification");
        AmountPolicyReceived[id] = DateTime.UtcNow; string status = OfficialJson.Text(row, "queue_status");
        States[id] = status == "loaded" ? "已加载" : "数据更新中";
        Dictionary<string, object> previous; PeriodData.TryGetValue(id, out previous);
        var plans = OfficialJson.Object(previous, "plans");
        if (status != "loaded" && !OfficialJson.Rows(row, "plans").Any() && OfficialAccountProjection.CacheUsable(plans) && OfficialJson.Rows(plans, "plans").Any()) {
            row = new Dictionary<string, object>(plans); row["client_refreshing"] = true;
        }
        PeriodData[id] = new Dictionary<string, object> { { "start", from.ToString("yyyy-MM-dd") }, { "end", to.ToString("yyyy-MM-dd") }, { "plans", row } };
    }
    /// <summary>
    /// Name statuses still waiting on the server.
    /// </summary>
    private static bool Pending(string status) { return status == "queued" || status == "loading" || status == "retrying"; }
    /// <summary>
    /// Takes the largest per-row value, with each value floored at 1, unparseable values counted as
    /// 15, and the result floored at 15. Values "5" and "40" give 40; "5" alone gives 15; no rows
    /// give 15.
    /// </summary>
    private static int PollSeconds(IEnumerable<Dictionary<string, object>> rows, string field) {
        return Math.Max(15, rows.Select(r => int.TryParse(OfficialJson.Text(r, field), out int v) ? Math.Max(1, v) : 15).DefaultIfEmpty(15).Max());
    }
    /// <summary>
    /// One supplementary pass per tick, in this order: a pending account retry (which ends the
    /// pass), a name refresh, summaries, then one background plan read.
    /// </summary>
    async Task PollSupplementAsync() {
        if (supplementBusy || Busy || Closed || !Current || !CanPoll() || DateTime.UtcNow < retryAt) return;
        supplementBusy = true;
        try {
            // The flag is consumed before the await, so a failing retry only sets it again through
            // the error handlers.
            if (accountsRetryPending) {
                accountsRetryPending = false;
                await RefreshAccountsAsync(false);
                return;
            } else if (DateTime.UtcNow >= nextNames && Accounts.Values.Any(r => Pending(OfficialJson.Text(r, "name_status")))) {
                nextNames = DateTime.UtcNow.AddSeconds(15);
                var names = await api.AccountsAsync(lifetime.Token);
                if (!Current) return;
                foreach (var row in OfficialJson.Rows(names, "accounts")) {
                    string id = OfficialJson.Text(row, "advertiser_id");
                    // Only rows for ids already known are replaced; new ids wait for a full
                    // account refresh.
                    if (Accounts.ContainsKey(id)) Accounts[id] = row;
                }
                nextNames = DateTime.UtcNow.AddSeconds(PollSeconds(Accounts.Values, "name_retry_after")); changed();
            }
            // Summaries start when the full interval has passed, an account has no summary state
            // yet, or a failed account's retry time has come.
            if (Accounts.Count > 0 && (DateTime.UtcNow >= nextSummary || Accounts.Keys.Any(id => !SummaryStates.ContainsKey(id)) || summaryRetries.Values.Any(t => t <= DateTime.UtcNow))) StartSummaries();
            await LoadBackgroundPlanAsync();
        } catch (OperationCanceledException) {
        } catch (OfficialApiException x) { HandleError(x); changed(); }
        finally { supplementBusy = false; }
    }
    /// <summary>
    /// Wires the tick handler. Each tick purges old amount policies, checks identity and day
    /// rollover, polls authorization, serves the selected account, runs the supplement pass and
    /// renews identity every 30 seconds.
    /// </summary>
    internal OfficialAccountSession(QianchuanOfficialApi api, Action changed) {
        this.api = api; this.changed = changed; Owner = DorberelRuntimeAuthorization.ShopAuthorizationIdentity;
        timer.Tick += async (_, __) => {
            if (disposed) return;
            // Amount policies older than 55 seconds are dropped.
            var purge = AmountPolicyReceived.Where(p => DateTime.UtcNow - p.Value >= TimeSpan.FromSeconds(55)).Select(p => p.Key).ToArray();
            foreach (string id in purge) { AmountPolicies.Remove(id); AmountPolicyReceived.Remove(id); }
            if (purge.Length > 0) changed();
            // Requests a redraw every tick while any cached plan list exists but is no longer
            // usable.
            if (PeriodData.Values.Any(p => OfficialJson.Rows(OfficialJson.Object(p, "plans"), "plans").Any() && !OfficialAccountProjection.CacheUsable(OfficialJson.Object(p, "plans")))) changed();
            if (!string.IsNullOrEmpty(SelectedId) && PlanWaitStarted.ContainsKey(Period + ":" + SelectedId)) changed();
            // A different shop identity ends this session for good; the caller learns of it
            // through changed.
            if (Owner != DorberelRuntimeAuthorization.ShopAuthorizationIdentity) { Dispose(); changed(); return; }
            // On a new UTC+8 day, the day's summaries and period data are cleared and reloaded.
            // While Busy, the check simply repeats next tick.
            if (reportDay != DateTime.UtcNow.AddHours(8).Date && !Busy) { reportDay = DateTime.UtcNow.AddHours(8).Date; Today.Clear(); PeriodData.Clear(); StartRefresh(Period); }
            if ((Waiting || InitialAccountLoading) && DateTime.UtcNow >= waitingUntil) { Waiting = false; InitialAccountLoading = false; Message = "授权等待已结束，请刷新账户或重新授权。"; changed(); }
            // While waiting for authorization, the account list is polled each tick.
            if ((Waiting || InitialAccountLoading) && !Busy) await RefreshAccountsAsync(true);
            // Catches Period or SelectedId changes assigned directly: it cancels the old read and
            // resets poll times like SelectOfficial.
            if (prioritySelection != SelectedId + ":" + Period) { if (selectedRequest != null) selectedRequest.Cancel(); selectedRequest = null; prioritySelection = SelectedId + ":" + Period; nextSelected = DateTime.MinValue; selectedReceived = DateTime.MinValue; }
            StartSelected();
            await PollSupplementAsync();
            if (!renewing && DateTime.UtcNow >= nextRenewal && DateTime.UtcNow >= retryAt) {
                renewing = true;
                // The next renewal time is set before the await, so a failed renewal waits 30
                // seconds instead of retrying on the next tick.
                nextRenewal = DateTime.UtcNow.AddSeconds(30);
                try {
                    await api.MaintainIdentityAsync(lifetime.Token);
                } catch (OperationCanceledException) {
                } catch (OfficialApiException x) { HandleError(x); changed(); }
                catch { Message = InitialAccountLoading ? "数据正在获取中…" : "服务暂时不可用，已保留上次数据。"; changed(); }
                finally { renewing = false; }
            }
        };
        timer.Start();
    }
    /// <summary>
    /// Cancels in-flight work and empties all per-account state. Period, Message and the backoff
    /// fields are kept.
    /// </summary>
    private void Clear() {
        if (batch != null) batch.Cancel();
        if (selectedRequest != null) selectedRequest.Cancel();
        selectedRequest = null;
        Accounts.Clear(); Today.Clear(); PeriodData.Clear(); States.Clear(); PlanLoadStates.Clear(); nextBackgroundPlan.Clear(); SummaryStates.Clear(); summaryRetries.Clear(); SummaryProgress = ""; PlanWaitStarted.Clear(); AmountPolicies.Clear(); AmountPolicyReceived.Clear(); SelectedId = ""; Waiting = false; InitialAccountLoading = false;
    }
    private bool Current { get { return !disposed && Owner == DorberelRuntimeAuthorization.ShopAuthorizationIdentity; } }
    /// <summary>
    /// Blocked during backoff. The account ids are recorded first, so a later refresh can tell that
    /// authorization added an account.
    /// </summary>
    internal async Task AuthorizeAsync() {
        if (!Current || DateTime.UtcNow < retryAt) { Message = "数据更新中"; changed(); return; }
        var flow = new QianchuanAuthorizationFlow(c => api.GetAuthorizationTicketAsync(c), u => Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }));
        try {
            beforeAuthorization = new HashSet<string>(Accounts.Keys);
            var ticket = await flow.StartAsync(lifetime.Token);
            if (Current && ticket != null) {
                Waiting = true;
                waitingUntil = ticket.ExpiresAt;
                // With no accounts yet, the wait shows the initial loading message instead of the
                // browser prompt.
                InitialAccountLoading = Accounts.Count == 0;
                Message = InitialAccountLoading ? "数据正在获取中…" : "等待授权完成…请在浏览器完成授权。";
            }
        } catch (OperationCanceledException) {
        } catch (OfficialApiException x) { HandleError(x); } catch { Message = "无法打开授权页面，请稍后重试。"; }
        changed();
    }
    private void HandleError(OfficialApiException error) { HandleScopedError(error, true); }
    /// <summary>
    /// global is true for the account list, supplement and renewal paths, and false for per-account
    /// reads. Checks run in order: closed feature, login changed after identity loss, 401, network
    /// or server error, rate limit, other.
    /// </summary>
    private void HandleScopedError(OfficialApiException error, bool global) {
        if (error.Status == 403 && error.Code == "FEATURE_CLOSED") { Closed = true; StopInitialAccountLoading(); Message = error.ChineseMessage; return; }
        if (error.Code == "LOGIN_CHANGED" && !Current) { Clear(); Message = error.ChineseMessage; return; }
        Closed = false;
        if (error.Status == 401) {
            // Further 401s during the backoff are ignored, so the attempt counter advances at most
            // once per window.
            if (DateTime.UtcNow < retryAt) return;
            if (identityRetryAttempt < 3) {
                // Successive 401s wait 2, 5, then 15 seconds; a fourth gives up. A successful
                // account refresh resets the counter to zero.
                retryAt = DateTime.UtcNow.AddSeconds(new[] { 2, 5, 15 }[identityRetryAttempt++]);
                accountsRetryPending = true;
                Message = "身份恢复中，已保留上次数据…";
            } else {
                accountsRetryPending = false;
                StopInitialAccountLoading();
                Message = "身份已失效，请点击同步或重新登录";
            }
            return;
        }
        // Status 0 is treated like a server error: the whole session waits 30 seconds and the
        // account list is retried.
        if (error.Status == 0 || error.Status >= 500) {
            accountsRetryPending = true;
            retryAt = DateTime.UtcNow.AddSeconds(30);
            Message = InitialAccountLoading ? "数据正在获取中…" : "数据更新失败，已保留上次数据，稍后自动重试。";
            return;
        }
        if (error.Status == 429 || error.Code == "RATE_LIMITED" || error.Code == "40100") { if (global) retryAt = DateTime.UtcNow.AddSeconds(Math.Max(1, error.RetrySeconds)); Message = "数据更新中"; return; }
        // Unclassified errors end the initial loading state only in the global scope.
        if (global) StopInitialAccountLoading();
        Message = error.ChineseMessage;
    }
    private void StopInitialAccountLoading() {
        if (!InitialAccountLoading) return;
        InitialAccountLoading = false; Waiting = false;
    }
    /// <summary>
    /// A period change cancels the selected read and clears period-bound state before refreshing;
    /// Today is kept because it always holds the current day.
    /// </summary>
    internal async void StartRefresh(string period) {
        if (!Current || DateTime.UtcNow < retryAt) return;
        if (Period != period) {
            if (selectedRequest != null) selectedRequest.Cancel(); selectedRequest = null; nextSelected = DateTime.MinValue; selectedReceived = DateTime.MinValue;
            Period = period; if (batch != null) batch.Cancel(); PeriodData.Clear(); PlanLoadStates.Clear(); nextBackgroundPlan.Clear(); AmountPolicies.Clear(); AmountPolicyReceived.Clear();
        }
        // While a refresh runs, the period switch still applies but no second refresh starts.
        if (Busy) return;
        // Forces the next summary run to cover every account.
        nextSummary = DateTime.MinValue;
        await RefreshAccountsAsync(false);
    }
    /// <summary>
    /// Concurrent callers share the in-flight task instead of starting a second read.
    /// </summary>
    internal Task RefreshAccountsAsync(bool poll) {
        if (accountReadTask != null && !accountReadTask.IsCompleted) return accountReadTask;
        return accountReadTask = RefreshAccountsCoreAsync(poll);
    }
    private async Task RefreshAccountsCoreAsync(bool poll) {
        if (!Current || Busy || DateTime.UtcNow < retryAt) return;
        Busy = true;
        try {
            var snapshot = await api.AccountsAsync(lifetime.Token);
            var rows = OfficialJson.Rows(snapshot, "accounts").Where(r => System.Text.RegularExpressions.Regex.IsMatch(OfficialJson.Text(r, "advertiser_id"), "^\\d{6,32}$")).ToArray();
            var ids = new HashSet<string>(rows.Select(r => OfficialJson.Text(r, "advertiser_id")));
            if (!Current) return;
            AccountsLoaded = true;
            // Accounts missing from the snapshot are removed only when it is complete (partial is
            // not "True" and errors is empty), so a partial answer never drops accounts.
            foreach (string id in Accounts.Keys.Where(id => !ids.Contains(id) && OfficialJson.Text(snapshot, "partial") != "True" && !OfficialJson.Rows(snapshot, "errors").Any()).ToArray()) {
                Accounts.Remove(id); Today.Remove(id); PeriodData.Remove(id); States.Remove(id); AmountPolicies.Remove(id); AmountPolicyReceived.Remove(id);
            }
            foreach (var row in rows) Accounts[OfficialJson.Text(row, "advertiser_id")] = row;
            // Initial loading ends only with a complete, non-empty list.
            if (ids.Count > 0 && OfficialJson.Text(snapshot, "partial") != "True" && !OfficialJson.Rows(snapshot, "errors").Any()) InitialAccountLoading = false;
            Closed = false; identityRetryAttempt = 0;
            // Authorization counts as done when an id appears that was not present before it; for
            // example, before {A} and now {A, B} ends the wait.
            if (Waiting && ids.Any(id => beforeAuthorization != null && !beforeAuthorization.Contains(id))) { Waiting = false; Message = "授权成功，账户列表已刷新。"; } else { Message = InitialAccountLoading ? "数据正在获取中…" : Waiting ? "等待授权完成…" : ids.Count == 0 ? "未授权千川账户，请点击官方授权。" : ""; }
            changed();
            // A lost selection falls back to the first account, or to none when PreferBrowser is
            // set.
            if (!Accounts.ContainsKey(SelectedId)) SelectedId = PreferBrowser ? "" : Accounts.Keys.FirstOrDefault() ?? "";
            // A poll that returns no accounts starts neither summaries nor the selected read.
            if (!poll || ids.Count > 0) { StartSummaries(); StartSelected(); }
        } catch (OperationCanceledException) {
        } catch (OfficialApiException x) { accountsRetryPending = true; HandleError(x); }
        catch { accountsRetryPending = true; retryAt = DateTime.UtcNow.AddSeconds(30); Message = InitialAccountLoading ? "数据正在获取中…" : "服务暂时不可用，已保留上次数据。"; }
        finally { Busy = false; changed(); }
    }
    /// <summary>
    /// With still no accounts, initial loading gets a two-minute grace period before the timer ends
    /// it.
    /// </summary>
    internal void FinishAuthorizationWait() {
        InitialAccountLoading = Accounts.Count == 0;
        Waiting = false; beforeAuthorization = null;
        waitingUntil = InitialAccountLoading ? DateTime.UtcNow.AddMinutes(2) : DateTime.MinValue;
        Message = InitialAccountLoading ? "数据正在获取中…" : "";
        changed();
    }
    /// <summary>
    /// Merges a new summary with the previous one when both belong to this account and to today's
    /// UTC+8 date, and the previous fetched_at is not more than a minute ahead. Gaps are filled
    /// from the old data, which marks the result stale and keeps the old fetched_at.
    /// </summary>
    internal void ApplyToday(string id, Dictionary<string, object> data) {
        Dictionary<string, object> previous;
        Today.TryGetValue(id, out previous);
        var merged = new Dictionary<string, object>(data);
        string date = DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd");
        var held = previous != null && OfficialJson.Text(previous, "advertiser_id") == id && OfficialJson.Text(data, "advertiser_id") == id
            && OfficialJson.Text(previous, "start") == date && OfficialJson.Text(previous, "end") == date
            && OfficialJson.Text(data, "start") == date && OfficialJson.Text(data, "end") == date
            && DateTimeOffset.TryParse(OfficialJson.Text(previous, "fetched_at"), out var fetched) && fetched <= DateTimeOffset.UtcNow.AddMinutes(1);
        if (held) {
            foreach (string branch in new[] { "balance", "report" }) {
                var current = OfficialJson.Object(data, branch);
                var old = OfficialJson.Object(previous, branch);
                // A branch that is missing, empty or carries an error is replaced by the old one,
                // unless the new branch carries amount_verification.
                if (old != null && (current == null || current.Count == 0 || current.ContainsKey("error")) && (current == null || !current.ContainsKey("amount_verification"))) {
                    merged[branch] = old;
                    merged["client_summary_stale"] = true;
                    merged["fetched_at"] = previous["fetched_at"];
                }
            }
        }
        if (held) {
            var report = OfficialJson.Object(data, "report");
            var oldReport = OfficialJson.Object(previous, "report");
            // If the old report had today's row and the new report has none, the old report is
            // kept. If both have one row for today, missing metrics are copied into the new row.
            if (report != null && oldReport != null && !report.ContainsKey("error")) {
                var days = OfficialJson.Rows(oldReport, "daily").Where(r => OfficialJson.Text(r, "date") == date).ToArray();
                var current = OfficialJson.Rows(report, "daily").ToArray();
                if (days.Length == 1 && current.Length == 0) {
                    merged["report"] = oldReport; merged["client_summary_stale"] = true; merged["fetched_at"] = previous["fetched_at"];
                }
                if (days.Length == 1 && current.Length == 1 && OfficialJson.Text(current[0], "date") == date) {
                    var row = new Dictionary<string, object>(current[0]);
                    bool changed = false;
                    foreach (string m in new[] { "spend", "gmv", "net_gmv", "roi", "overall_payment_roi", "net_roi" }) {
                        if (!OfficialAccountProjection.Number(row, m).HasValue && OfficialAccountProjection.Number(days[0], m).HasValue) { row[m] = days[0][m]; changed = true; }
                    }
                    if (changed) {
                        // The copied report keeps the new report's other fields and replaces only
                        // daily with the patched row.
                        var fallback = new Dictionary<string, object>(report); fallback["daily"] = new[] { row };
                        merged["report"] = fallback; merged["client_summary_stale"] = true; merged["fetched_at"] = previous["fetched_at"];
                    }
                }
            }
            var balance = OfficialJson.Object(data, "balance");
            var oldAmounts = OfficialJson.Object(OfficialJson.Object(previous, "balance"), "amounts");
            var amounts = OfficialJson.Object(balance, "amounts");
            if (balance != null && amounts != null && oldAmounts != null && !balance.ContainsKey("error")) {
                var fallback = new Dictionary<string, object>(amounts);
                bool changed = false;
                // Only these two balance amounts are filled from the previous read when the new
                // value is missing.
                foreach (string amount in new[] { "account_valid", "account_total" }) {
                    if (!OfficialAccountProjection.Number(fallback, amount).HasValue && OfficialAccountProjection.Number(oldAmounts, amount).HasValue) { fallback[amount] = oldAmounts[amount]; changed = true; }
                }
                if (changed) {
                    var row = new Dictionary<string, object>(balance); row["amounts"] = fallback; merged["balance"] = row;
                    merged["client_summary_stale"] = true; merged["fetched_at"] = previous["fetched_at"];
                }
            }
        }
        Today[id] = merged;
    }
    /// <summary>
    /// Flags the existing summary stale on a copy without changing its figures; nothing is recorded
    /// for an account that has no summary yet.
    /// </summary>
    internal void MarkSummaryFailure(string id) {
        Dictionary<string, object> previous;
        if (!Today.TryGetValue(id, out previous)) return;
        var copy = new Dictionary<string, object>(previous);
        copy["client_summary_stale"] = true;
        Today[id] = copy;
    }
    private void UpdateSummaryProgress() {
        SummaryProgress = "正在获取账户数据 " + SummaryCompleted + "/" + SummaryTotal;
        changed();
    }
    async void StartSummaries() { await RunSummariesAsync(); }
    /// <summary>
    /// A full run covers every account; a partial run covers accounts with no summary and no retry,
    /// plus retries that are due. The selected account is read first. Up to two reads run at once,
    /// and failed jobs return to pending with a later Due.
    /// </summary>
    internal async Task RunSummariesAsync() {
        if (summaryBusy || !Current || Closed || DateTime.UtcNow < retryAt) return;
        bool full = DateTime.UtcNow >= nextSummary;
        string[] ids = Accounts.Keys.Where(id => full || (!Today.ContainsKey(id) && !summaryRetries.ContainsKey(id))
            || (summaryRetries.ContainsKey(id) && summaryRetries[id] <= DateTime.UtcNow))
            .OrderByDescending(id => id == SelectedId).ToArray();
        if (ids.Length == 0) return;
        summaryBusy = true;
        // Completed starts at the accounts outside this run that are already loaded; for example,
        // 5 accounts with 2 in the run and 3 loaded others show 3/5.
        SummaryTotal = Accounts.Count;
        SummaryCompleted = Accounts.Keys.Count(id => !ids.Contains(id) && SummaryStates.ContainsKey(id) && SummaryStates[id] == "loaded");
        foreach (string id in ids) SummaryStates[id] = "loading";
        UpdateSummaryProgress();
        DateTime day = DateTime.UtcNow.AddHours(8).Date;
        var pending = ids.Select(id => new SummaryJob { Id = id, Due = DateTime.MinValue }).ToList();
        var workers = new List<Task>();
        try {
            while (true) {
                // Refills up to two workers from due jobs, then waits for a worker to finish or
                // for the earliest Due time.
                workers.RemoveAll(t => t.IsCompleted);
                while (workers.Count < 2) {
                    var next = pending.FirstOrDefault(j => j.Due <= DateTime.UtcNow);
                    if (next == null) break;
                    pending.Remove(next);
                    // Jobs for accounts removed in the meantime are dropped.
                    if (Accounts.ContainsKey(next.Id)) workers.Add(ReadSummaryJobAsync(next, day, pending));
                }
                if (workers.Count == 0 && pending.Count == 0) break;
                var tasks = new List<Task>(workers);
                if (pending.Count > 0 && workers.Count < 2) {
                    var wait = pending.Min(j => j.Due) - DateTime.UtcNow;
                    // A Due already past still waits 1 ms, so the loop never spins without
                    // yielding.
                    tasks.Add(Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(1), lifetime.Token));
                }
                await Task.WhenAny(tasks);
                lifetime.Token.ThrowIfCancellationRequested();
                // Leaves the loop when the session becomes invalid or the UTC+8 day changes; jobs
                // still pending are then abandoned.
                if (!Current || Closed || day != DateTime.UtcNow.AddHours(8).Date || (pending.Count == 0 && workers.Count == 0)) break;
            }
            await Task.WhenAll(workers);
        } catch (OperationCanceledException) {
        } finally {
            // The next full run comes five minutes after this one ends, whatever its outcome.
            summaryBusy = false; nextSummary = DateTime.UtcNow.AddMinutes(5);
            if (Current && !Closed && day == DateTime.UtcNow.AddHours(8).Date) {
                int failures = Accounts.Keys.Count(id => SummaryStates.ContainsKey(id) && SummaryStates[id] == "failed");
                SummaryProgress = "更新于 " + DateTime.UtcNow.AddHours(8).ToString("HH:mm") + (failures > 0 ? " · " + failures + " 户暂未获取，稍后自动重试" : "");
                if (Message == "数据更新中") Message = "";
                changed();
            }
        }
    }
    /// <summary>
    /// Reads the day's data and applies it through ApplyToday before checking it. The read counts
    /// as loaded only with account_valid and a today row that has both spend and gmv; otherwise it
    /// goes through the failure path.
    /// </summary>
    private async Task ReadSummaryJobAsync(SummaryJob job, DateTime day, List<SummaryJob> pending) {
        job.Attempts++;
        try {
            var data = await api.ReadAsync(job.Id, day, day, lifetime.Token);
            if (!Current || Closed || day != DateTime.UtcNow.AddHours(8).Date || !Accounts.ContainsKey(job.Id)) return;
            ApplyToday(job.Id, data);
            var report = OfficialJson.Object(data, "report"); var balance = OfficialJson.Object(data, "balance");
            var days = OfficialJson.Rows(report, "daily").Where(r => OfficialJson.Text(r, "date") == day.ToString("yyyy-MM-dd")).ToArray();
            var amounts = OfficialJson.Object(balance, "amounts");
            if (!(OfficialAccountProjection.Number(amounts, "account_valid").HasValue && days.Any(r => OfficialAccountProjection.Number(r, "spend").HasValue && OfficialAccountProjection.Number(r, "gmv").HasValue))) throw new OfficialApiException("SUMMARY_PARTIAL", 0, 15);
            SummaryStates[job.Id] = "loaded"; summaryRetries.Remove(job.Id); SummaryCompleted++;
            // Until a selection has been chosen, the account with the highest spend today is
            // selected automatically.
            if (!SelectionChosen && !PreferBrowser) {
                var best = Today.Where(p => Accounts.ContainsKey(p.Key) && HasSpend(p.Value))
                    .OrderByDescending(p => OfficialJson.Rows(OfficialJson.Object(p.Value, "report"), "daily").Sum(r => OfficialAccountProjection.Number(r, "spend") ?? 0)).FirstOrDefault();
                if (best.Key != null && SelectedId != best.Key) SelectOfficial(best.Key);
            }
            UpdateSummaryProgress();
        } catch (OperationCanceledException) {
        } catch (OfficialApiException x) { SummaryJobFailed(job, day, pending, x); }
        catch { SummaryJobFailed(job, day, pending, new OfficialApiException("NETWORK", 0, 0)); }
    }
    /// <summary>
    /// Rate limiting returns the job to pending without using up an attempt. Other errors mark the
    /// summary stale. Closed-feature, expired-membership and changed-login errors stop retrying
    /// this job. Other jobs get three attempts; for example, failures on attempts 1 and 2 requeue
    /// the job and the third marks it failed, with a retry after at least 30 seconds. A 401 or 403
    /// fails at once.
    /// </summary>
    private void SummaryJobFailed(SummaryJob job, DateTime day, List<SummaryJob> pending, OfficialApiException error) {
        if (!Current || Closed || day != DateTime.UtcNow.AddHours(8).Date || !Accounts.ContainsKey(job.Id)) return;
        if (error.Status == 429 || error.Code == "RATE_LIMITED" || error.Code == "40100") {
            job.Attempts--; job.Due = DateTime.UtcNow.AddSeconds(Math.Max(1, error.RetrySeconds));
            pending.Add(job); UpdateSummaryProgress(); return;
        }
        MarkSummaryFailure(job.Id);
        if (error.Status == 403 && (error.Code == "FEATURE_CLOSED" || error.Code == "MEMBERSHIP_EXPIRED") || error.Code == "LOGIN_CHANGED") { HandleScopedError(error, false); changed(); return; }
        int wait = Math.Max(0, error.RetrySeconds);
        job.Due = DateTime.UtcNow.AddSeconds(wait);
        if (job.Attempts < 3 && error.Status != 401 && error.Status != 403) { SummaryStates[job.Id] = "loading"; pending.Add(job); }
        else { SummaryStates[job.Id] = "failed"; summaryRetries[job.Id] = DateTime.UtcNow.AddSeconds(Math.Max(30, wait)); }
        UpdateSummaryProgress();
    }
    /// <summary>
    /// True when any daily row in the report shows spend above zero.
    /// </summary>
    private static bool HasSpend(Dictionary<string, object> data) { return OfficialJson.Rows(OfficialJson.Object(data, "report"), "daily").Any(r => (OfficialAccountProjection.Number(r, "spend") ?? 0) > 0); }
    private readonly QianchuanOfficialApi api;
    private readonly Action changed;
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Stops the timer and cancels in-flight reads. Resuming only restarts the timer, and later
    /// ticks start reads again.
    /// </summary>
    internal void SuspendPagePolling() {
        if (disposed || pagePollingSuspended) return;
        pagePollingSuspended = true; timer.Stop();
        if (batch != null) batch.Cancel();
        if (selectedRequest != null) selectedRequest.Cancel();
    }
    internal void ResumePagePolling() { if (!disposed && pagePollingSuspended) { pagePollingSuspended = false; timer.Start(); } }
    CancellationTokenSource batch;
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
    /// <summary>
    /// reportDay starts at the UTC+8 day of construction, so rollover is measured from then.
    /// </summary>
    DateTime nextRenewal, reportDay = DateTime.UtcNow.AddHours(8).Date;
    HashSet<string> beforeAuthorization;
    Task accountReadTask; bool accountsRetryPending, summaryBusy, pagePollingSuspended;
    int identityRetryAttempt;
    DateTime nextSummary, waitingUntil, retryAt;
    readonly Dictionary<string, DateTime> nextBackgroundPlan = new Dictionary<string, DateTime>();
    /// <summary>
    /// Lets the host rank accounts for background plan reads; by default no account is preferred.
    /// </summary>
    internal Func<string, bool> HasLocalRoi = _ => false;
    bool backgroundPlanBusy;
    /// <summary>
    /// Safe to call more than once. Cancelling lifetime first makes pending awaits end through
    /// their cancellation handlers before the state is cleared.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true; lifetime.Cancel(); Clear(); timer.Dispose();
    }
}
}
