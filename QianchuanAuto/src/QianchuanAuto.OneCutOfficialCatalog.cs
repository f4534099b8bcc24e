/*
 * Keeps a per-login cache of API accounts and their plans, which a UI reads through Accounts,
 * Plans and PlanNotice and is told to redraw through the changed callback. Each public entry point
 * first calls CheckScope, which wipes every cache when api.Scope differs from the scope last seen.
 * Account loads run one at a time, are throttled by nextAccounts, and take rows from a shared
 * snapshot, a shared loader or the API, merging them by api.Key. Plan refreshes are shared per key
 * through flights, poll a queued server read for up to 60 seconds, and drop their result if the
 * scope, the account object or its authorization set changed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal sealed class OneCutOfficialCatalog
    {
        private readonly OneCutOfficialApi api;
        private readonly Action changed;
        /// <summary>
        /// Called with the third colon-separated part of a key and the advertiser id; it supplies a
        /// fallback display name only where the API gave none.
        /// </summary>
        private readonly Func<string, string, string> knownName;
        /// <summary>
        /// Every retry wait goes through this delegate, so the pause can be replaced; it defaults
        /// to Task.Delay.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> delay;
        /// <summary>
        /// A synchronous snapshot of account rows; Accounts compares its JSON text with
        /// sharedAccountSignature to force a reload whenever the snapshot changes.
        /// </summary>
        private readonly Func<Dictionary<string, object>> sharedAccounts;
        private readonly Func<Task<Dictionary<string, object>>> sharedAccountLoader;
        private string sharedAccountSignature;
        private readonly Func<DateTime> now;
        /// <summary>
        /// True while LoadAccounts runs, which stops a second load from starting in parallel.
        /// </summary>
        private bool loading;
        /// <summary>
        /// The api.Scope the caches belong to; an empty owner means no login, and no account load
        /// is started.
        /// </summary>
        private string owner = "";
        /// <summary>
        /// Earliest time another account load may start; DateTime.MinValue lets the next call load
        /// at once.
        /// </summary>
        private DateTime nextAccounts;
        private readonly Dictionary<string, OneCutAccountOption> accounts = new Dictionary<string, OneCutAccountOption>();
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();
        /// <summary>
        /// Per key, the sorted distinct authorization_status values joined by "|"; a change
        /// invalidates plans and makes running plan reads discard their result.
        /// </summary>
        private readonly Dictionary<string, string> authorizationStates = new Dictionary<string, string>();
        private readonly Dictionary<string, IList<OneCutPlanOption>> plans = new Dictionary<string, IList<OneCutPlanOption>>();
        /// <summary>
        /// Holds the RefreshCore task per key so overlapping Refresh calls share one read instead
        /// of polling twice.
        /// </summary>
        private readonly Dictionary<string, Task<bool>> flights = new Dictionary<string, Task<bool>>();
        /// <summary>
        /// Earliest time a plan read may run for a key; a missing entry means it may run now.
        /// </summary>
        private readonly Dictionary<string, DateTime> nextPlans = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, string> planNotices = new Dictionary<string, string>();

        /// <summary>
        /// Delay and clock default to Task.Delay and UTC; if both shared-account delegates are
        /// null, rows are read through api.Reads.
        /// </summary>
        internal OneCutOfficialCatalog(OneCutOfficialApi api, Action changed, Func<string, string, string> knownName = null, Func<TimeSpan, CancellationToken, Task> delay = null, Func<Dictionary<string, object>> sharedAccounts = null, Func<DateTime> now = null, Func<Task<Dictionary<string, object>>> sharedAccountLoader = null)
        {
            this.api = api;
            this.changed = changed;
            this.knownName = knownName;
            this.delay = delay ?? Task.Delay;
            this.sharedAccounts = sharedAccounts;
            this.sharedAccountLoader = sharedAccountLoader;
            this.now = now ?? (() => DateTime.UtcNow);
            AccountMessage = "正在读取API账户…";
        }
        internal string AccountMessage { get; private set; }
        internal bool AccountsLoading { get { return loading; } }
        /// <summary>
        /// A login change drops every account, name, plan, notice and pending flight, and resets
        /// nextAccounts so the next Accounts call reloads. A plan task from the old scope returns
        /// false on its own, because its captured owner no longer matches.
        /// </summary>
        private void CheckScope()
        {
            if (owner == api.Scope) return;
            owner = api.Scope;
            accounts.Clear(); names.Clear(); authorizationStates.Clear(); plans.Clear(); flights.Clear();
            nextPlans.Clear(); planNotices.Clear(); nextAccounts = DateTime.MinValue;
            AccountMessage = owner == "" ? "请先登录软件，再读取API账户" : "正在读取API账户…";
        }
        /// <summary>
        /// The advertiser id must be 6 to 19 digits with no leading zero, so "123456" passes and
        /// "012345" fails.
        /// </summary>
        internal static bool CanReadPlans(OneCutAccountOption account)
        {
            return account != null && OneCutOfficialApi.IsAccount(account.AccountId) && Regex.IsMatch(account.AdvertiserId ?? "", "^[1-9]\\d{5,18}$");
        }
        /// <summary>
        /// Clears cached plans, notice, readiness flags and sync time so nothing read under an
        /// earlier authorization looks current; nextPlans is kept so throttling still holds.
        /// </summary>
        private void InvalidatePlans(string key, OneCutAccountOption account)
        {
            plans.Remove(key); planNotices.Remove(key);
            account.VolumePlansReady = account.CostControlPlansReady = account.MultiplyPlansReady = false;
            account.PlanLastSyncedAt = default(DateTime);
        }
        internal bool CanRefreshAccounts { get { return !loading && !api.Disposed && now() >= nextAccounts; } }
        internal Task AccountLoad { get; private set; }
        /// <summary>
        /// Returns the first non-blank of the three fields, trimmed, or "" when all are blank.
        /// </summary>
        internal static string AccountName(Dictionary<string, object> row)
        {
            foreach (string key in new[] { "advertiser_name", "name", "account_name" })
            {
                string value = OfficialJson.Text(row, key);
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return "";
        }
        /// <summary>
        /// The first pass fills missing names from knownName without overwriting API names. The
        /// second builds "name · last four digits（API）", with a placeholder when no name is known;
        /// advertiser "1234567890" named "Shop" becomes "Shop · 7890（API）".
        /// </summary>
        private void UpdateLabels()
        {
            foreach (KeyValuePair<string, OneCutAccountOption> pair in accounts)
            {
                // Keys must have at least three colon-separated parts, or parts[2] throws.
                string[] parts = pair.Key.Split(':');
                string name = knownName == null ? "" : knownName(parts[2], pair.Value.AdvertiserId);
                if (!names.ContainsKey(pair.Key) && !string.IsNullOrWhiteSpace(name)) names[pair.Key] = name.Trim();
            }
            foreach (KeyValuePair<string, OneCutAccountOption> pair in accounts)
            {
                string name; names.TryGetValue(pair.Key, out name); string id = pair.Value.AdvertiserId;
                if (string.IsNullOrWhiteSpace(name)) name = "名称待同步";
                pair.Value.AccountName = name + " · " + id.Substring(Math.Max(0, id.Length - 4)) + "（API）";
            }
        }
        /// <summary>
        /// Returns the current snapshot at once and may start a load in the background, which is
        /// kept in AccountLoad and not awaited. A changed shared snapshot clears the throttle so
        /// the new data is picked up.
        /// </summary>
        internal IList<OneCutAccountOption> Accounts()
        {
            CheckScope();
            Dictionary<string, object> shared = sharedAccounts == null ? null : sharedAccounts();
            string signature = shared == null ? null : new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(shared);
            if (signature != sharedAccountSignature) { sharedAccountSignature = signature; nextAccounts = DateTime.MinValue; }
            if (!api.Disposed && OfficialApiFeature.Enabled && owner != "" && !loading && now() >= nextAccounts) AccountLoad = LoadAccounts();
            UpdateLabels();
            return accounts.Values.ToList();
        }
        /// <summary>
        /// Same start rules as Accounts, but it awaits whatever load sits in AccountLoad, including
        /// one already running; the shared snapshot signature is not checked here.
        /// </summary>
        internal async Task RefreshAccounts()
        {
            CheckScope();
            if (!api.Disposed && OfficialApiFeature.Enabled && owner != "" && !loading && now() >= nextAccounts) AccountLoad = LoadAccounts();
            if (AccountLoad != null) await AccountLoad.ConfigureAwait(false);
        }
        /// <summary>
        /// nextAccounts is pushed 30 seconds ahead before the first await, so calls made during the
        /// load don't start another. Up to five attempts run; another attempt happens only when
        /// names are still pending and rows came from the API itself.
        /// </summary>
        private async Task LoadAccounts()
        {
            loading = true;
            Func<Dictionary<string, object>, string> groupKey = null;
            // Checked after each await; once the scope changes the load stops without touching the
            // new scope's state.
            string capturedOwner = owner;
            nextAccounts = now().AddSeconds(30);
            AccountMessage = "正在读取API账户…";
            try
            {
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    // Keys seen in this attempt, used below to prune accounts that disappeared.
                    HashSet<string> current = new HashSet<string>();
                    if (capturedOwner != api.Scope || api.Disposed) return;
                    Dictionary<string, object> result = sharedAccounts == null ? null : sharedAccounts();
                    bool fromShared = result != null;
                    // Loader results count as shared, so they are never retried in this loop.
                    if (result == null && sharedAccountLoader != null) { result = await sharedAccountLoader(); fromShared = true; }
                    if (result == null) result = await api.Reads.AccountsAsync(api.Lifetime.Token);
                    if (capturedOwner != api.Scope) return;
                    bool recovering = false;
                    // Starts at 15 seconds and rises to the largest name_retry_after seen; rows
                    // giving 20 and 45 make it 45.
                    int retry = 15;
                    // Rows need an advertiser_id of 6 to 19 digits and an app_id of 1 to 80
                    // letters, digits, "_" or "-"; rows with the same api.Key merge into one
                    // group. The key lambda is built once and reused on later attempts.
                    foreach (var group in OfficialJson.Rows(result, "accounts").Where(row => Regex.IsMatch(OfficialJson.Text(row, "advertiser_id"), "^[1-9]\\d{5,18}$") && Regex.IsMatch(OfficialJson.Text(row, "app_id"), "^[a-zA-Z0-9_-]{1,80}$")).GroupBy(groupKey = groupKey ?? (row => api.Key(OfficialJson.Text(row, "app_id"), OfficialJson.Text(row, "advertiser_id")))))
                    {
                        Dictionary<string, object> first = group.First();
                        string advertiserId = OfficialJson.Text(first, "advertiser_id");
                        string key = api.Key(OfficialJson.Text(first, "app_id"), advertiserId);
                        current.Add(key);
                        OneCutAccountOption option;
                        // Existing option objects are updated in place, so references held by the
                        // UI and checked by CurrentPlanRead stay valid.
                        if (!accounts.TryGetValue(key, out option))
                            accounts[key] = option = new OneCutAccountOption { AccountId = key, AdvertiserId = advertiserId, PlanSyncStateKnown = true, PlanSyncState = "请刷新API计划" };
                        // Takes the first non-empty name in the group; when there is none, a
                        // stored name is kept.
                        string name = group.Select(AccountName).FirstOrDefault(value => value != "") ?? "";
                        if (name != "") names[key] = name;
                        string status = OfficialJson.Text(first, "name_status");
                        // A missing name whose status is empty or still in progress marks the
                        // attempt as worth repeating.
                        if (name == "" && (status == "" || status == "queued" || status == "loading" || status == "retrying")) recovering = true;
                        int requestedRetry;
                        if (int.TryParse(OfficialJson.Text(first, "name_retry_after"), out requestedRetry)) retry = Math.Max(retry, requestedRetry);
                        // Sorting makes the set independent of row order: rows "reauthorize" and
                        // "active" give "active|reauthorize".
                        string[] states = group.Select(row => OfficialJson.Text(row, "authorization_status")).Distinct().OrderBy(value => value, StringComparer.Ordinal).ToArray();
                        string stateSet = string.Join("|", states);
                        string oldState;
                        // Only a changed status set recomputes the login state and drops plans, so
                        // plans survive reloads where authorization stayed the same.
                        if (!authorizationStates.TryGetValue(key, out oldState) || oldState != stateSet)
                        {
                            authorizationStates[key] = stateSet;
                            // Ready only when every row in the group is "active".
                            option.LoginReady = states.Length == 1 && states[0] == "active";
                            option.LoginState = option.LoginReady ? "API已授权" : states.Length > 1 ? "API授权记录状态不一致，请刷新计划核实当前授权" : states[0] == "reauthorize" ? "API授权待核实，请刷新计划；确认失效后再到千川账户处理" : "API授权状态尚未确认，请刷新计划重试";
                            InvalidatePlans(key, option);
                        }
                    }
                    // Pruning happens only on a complete response; a partial or failed one may
                    // omit accounts that still exist.
                    if (OfficialJson.Text(result, "partial") != "True" && !OfficialJson.Rows(result, "errors").Any())
                        foreach (string key in accounts.Keys.Where(k => !current.Contains(k)).ToArray()) { accounts.Remove(key); names.Remove(key); authorizationStates.Remove(key); plans.Remove(key); planNotices.Remove(key); nextPlans.Remove(key); }
                    AccountMessage = accounts.Count > 0 ? "" : OfficialJson.Text(result, "partial") == "True" || OfficialJson.Rows(result, "errors").Any() ? "API账户读取不完整，请稍后刷新账户" : "当前授权下没有可用API账户";
                    UpdateLabels(); changed();
                    // The next load waits at least 30 seconds, or longer if the server asked for
                    // it.
                    nextAccounts = now().AddSeconds(Math.Max(30, retry));
                    // Stops for shared sources, when no name is pending, on the fifth attempt, or
                    // when the wait would exceed 60 seconds; in that last case nextAccounts
                    // governs the next load. For example, retry 45 while names are pending from
                    // the API waits 45 seconds and tries again.
                    if (fromShared || !recovering || attempt == 4 || retry > 60) break;
                    await delay(TimeSpan.FromSeconds(retry), api.Lifetime.Token);
                }
            }
            catch (OperationCanceledException) { if (capturedOwner == api.Scope) AccountMessage = "API账户读取已取消，请刷新账户"; }
            catch (OfficialApiException error) { if (capturedOwner == api.Scope) { nextAccounts = now().AddSeconds(Math.Max(30, error.RetrySeconds)); AccountReadFailed(error.Code == "RATE_LIMITED" || error.Status == 429 || error.Code == "40100" ? "API账户读取受限流，等待后自动重试；不是没有账户" : error.Code == "LOGIN_REQUIRED" || error.Code == "LOGIN_CHANGED" ? "软件登录状态已变化，请确认当前登录后刷新账户" : "API账户读取未完成（" + (Regex.IsMatch(error.Code ?? "", "^[A-Z0-9_]{1,64}$") ? error.Code : "UNKNOWN") + "），请稍后刷新账户"); } }
            catch { if (capturedOwner == api.Scope) { nextAccounts = now().AddSeconds(30); AccountReadFailed("API账户读取失败，请稍后刷新账户；不是没有账户"); } }
            finally { loading = false; changed(); }
        }
        /// <summary>
        /// Marks every known account as not ready with the failure message and drops its plans.
        /// Clearing authorizationStates makes the next successful load treat every status set as
        /// changed.
        /// </summary>
        private void AccountReadFailed(string message)
        {
            AccountMessage = message;
            foreach (KeyValuePair<string, OneCutAccountOption> pair in accounts)
            {
                pair.Value.LoginReady = false; pair.Value.LoginState = message;
                InvalidatePlans(pair.Key, pair.Value);
            }
            authorizationStates.Clear();
        }
        /// <summary>
        /// Unknown keys get a new empty list, never null.
        /// </summary>
        internal IList<OneCutPlanOption> Plans(string key)
        {
            CheckScope();
            IList<OneCutPlanOption> list;
            return plans.TryGetValue(key, out list) ? list : new List<OneCutPlanOption>();
        }
        /// <summary>
        /// Returns the running task for the key when it has not finished; otherwise starts a new
        /// read and records it.
        /// </summary>
        internal Task<bool> Refresh(string key)
        {
            CheckScope();
            Task<bool> active;
            if (flights.TryGetValue(key, out active) && !active.IsCompleted) return active;
            Task<bool> task = RefreshCore(key);
            flights[key] = task;
            return task;
        }
        internal bool CanRefreshPlans(string key)
        {
            CheckScope();
            DateTime next;
            return !api.Disposed && (!nextPlans.TryGetValue(key, out next) || now() >= next);
        }
        internal string PlanNotice(string key)
        {
            CheckScope();
            string value;
            return planNotices.TryGetValue(key, out value) ? value : "";
        }
        /// <summary>
        /// A plan result applies only if the scope is unchanged, the key still maps to the same
        /// option object (an account removed and added again is a new object), and the
        /// authorization set matches the one captured at start.
        /// </summary>
        private bool CurrentPlanRead(string key, OneCutAccountOption account, string captured, string authorization)
        {
            string oldAuthorization; authorizationStates.TryGetValue(key, out oldAuthorization);
            return captured == api.Scope && accounts.ContainsKey(key) && ReferenceEquals(accounts[key], account) && oldAuthorization == authorization;
        }
        /// <summary>
        /// Never shortens a deferral: the wait is at least one second, and a later existing
        /// deadline wins. With 12:00:40 stored and a new 12:00:20, 12:00:40 stays.
        /// </summary>
        private void DeferPlanRead(string key, OneCutAccountOption account, int seconds)
        {
            DateTime current = now(), until = current.AddSeconds(Math.Max(1, seconds)), old;
            if (nextPlans.TryGetValue(key, out old) && old > until) until = old; nextPlans[key] = until;
            account.PlanSyncState = "计划读取排队或受限流，请在 " + until.ToLocalTime().ToString("HH:mm:ss") + " 后刷新；不是没有计划";
        }
        /// <summary>
        /// Returns true only after a loaded plan list is stored. Plans are dropped before reading,
        /// so an old list is not shown during the refresh. API errors clear LoginReady and show the
        /// PlanReadError text; rate-limit codes also defer the next read, by 30 seconds when no
        /// retry time is given.
        /// </summary>
        private async Task<bool> RefreshCore(string key)
        {
            OneCutAccountOption account; if (!accounts.TryGetValue(key, out account) || !CanReadPlans(account)) return false;
            // While throttled, the answer is whether a list is still cached for the key.
            if (!CanRefreshPlans(key)) return plans.ContainsKey(key);
            string capturedOwner = owner; account.PlanSyncState = "正在读取API计划…";
            string captured; authorizationStates.TryGetValue(key, out captured);
            InvalidatePlans(key, account);
            using (CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(api.Lifetime.Token))
                try
                {
                    // The linked source is cancelled by the API lifetime or after 60 seconds; both
                    // end in the OperationCanceledException handler.
                    source.CancelAfter(TimeSpan.FromSeconds(60));
                    // The requested day comes from the system clock, while attemptUntil uses the
                    // injected now.
                    DateTime today = DateTime.UtcNow.AddHours(8).Date; DateTime attemptUntil = now().AddSeconds(60);
                    while (true)
                    {
                        Dictionary<string, object> result = await api.Reads.SelectedPlansAsync(account.AdvertiserId, today, today, source.Token);
                        if (!CurrentPlanRead(key, account, capturedOwner, captured)) return false;
                        if (OfficialJson.Text(result, "queue_status") == "loaded")
                        {
                            // plans must be a list; a missing field, a string or an object is
                            // rejected as invalid instead of being read as no plans.
                            if (!result.ContainsKey("plans") || !(result["plans"] is System.Collections.IEnumerable) || result["plans"] is string || result["plans"] is System.Collections.IDictionary) throw new OfficialApiException("INVALID_RESPONSE", 0, 0);
                            List<OneCutPlanOption> loaded = new List<OneCutPlanOption>();
                            foreach (Dictionary<string, object> row in OfficialJson.Rows(result, "plans"))
                            {
                                string planId = OfficialJson.Text(row, "plan_id"), bidType = OfficialJson.Text(row, "smart_bid_type"), goal = OfficialJson.Text(row, "marketing_goal");
                                // Only plans with a valid id, one of the two goals and one of the
                                // two bid types are kept; the others are skipped without notice.
                                if (!Regex.IsMatch(planId, "^[1-9]\\d{5,18}$") || !new[] { "VIDEO_PROM_GOODS", "LIVE_PROM_GOODS" }.Contains(goal) || !new[] { "SMART_BID_CUSTOM", "SMART_BID_CONSERVATIVE" }.Contains(bidType)) continue;
                                // SMART_BID_CUSTOM maps to the cost-control label and
                                // SMART_BID_CONSERVATIVE to the volume label.
                                loaded.Add(new OneCutPlanOption { AccountId = key, PlanId = planId, PlanName = OfficialJson.Text(row, "plan_name"), DeliveryType = bidType == "SMART_BID_CUSTOM" ? "控成本投放" : "放量投放", DeliveryStatus = OfficialJson.Text(row, "status_name"), ConfigurationJson = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { provider = "onecut_official_api", account_id = key, advertiser_id = account.AdvertiserId, plan_id = planId }) });
                            }
                            bool cached = OfficialJson.Text(result, "cached") == "True" || OfficialJson.Text(result, "stale") == "True";
                            DateTimeOffset at; bool valid = DateTimeOffset.TryParse(OfficialJson.Text(result, "fetched_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out at);
                            plans[key] = loaded;
                            account.LoginReady = true; account.LoginState = "API当前授权已核实";
                            account.VolumePlansReady = account.CostControlPlansReady = true;
                            account.MultiplyPlansReady = false;
                            // Uses fetched_at when it parses, read as UTC if it has no zone;
                            // otherwise cached results get no time and fresh ones get now.
                            account.PlanLastSyncedAt = valid ? at.LocalDateTime : cached ? default(DateTime) : now().ToLocalTime();
                            nextPlans.Remove(key);
                            if (cached)
                            {
                                string refreshStatus = OfficialJson.Text(result, "refresh_status"); bool stale = OfficialJson.Text(result, "stale") == "True";
                                // Precedence: a failed refresh first, then stale with work in
                                // progress, then stale, else a valid cache.
                                string scope = refreshStatus == "failed" ? "后台刷新未完成" : stale && (refreshStatus == "queued" || refreshStatus == "loading" || refreshStatus == "retrying") ? "后台刷新中" : stale ? "待刷新" : "有效缓存";
                                planNotices[key] = "计划缓存 · " + (valid ? at.LocalDateTime.ToString("MM-dd HH:mm:ss") : "时间未返回") + "；" + scope + "；上传前重新校验";
                                int remote;
                                // A stale cache with a positive retry_after postpones the next
                                // read; otherwise the Remove above leaves reads unthrottled.
                                if (stale && int.TryParse(OfficialJson.Text(result, "retry_after"), out remote) && remote > 0) nextPlans[key] = now().AddSeconds(remote);
                            }
                            // The message tells found plans apart from an account with only
                            // overall plans and one with none usable.
                            account.PlanSyncState = loaded.Count > 0 ? "API计划已同步" : OfficialJson.Text(result, "availability") == "only_overall" ? "该账户只有乘方计划，当前API自动上传暂不支持" : "未查询到可用于API自动上传的全域计划";
                            return true;
                        }
                        int refreshDelay;
                        // An unparseable retry_after leaves refreshDelay at 0.
                        int.TryParse(OfficialJson.Text(result, "retry_after"), out refreshDelay);
                        // A failed queue becomes an exception carrying the server's error code, so
                        // the catch below sets the messages.
                        if (OfficialJson.Text(result, "queue_status") == "failed") throw new OfficialApiException(OfficialJson.Text(OfficialJson.Object(result, "error"), "code"), 0, refreshDelay);
                        // A missing value gives 15, 1 gives 2, 40 stays 40.
                        refreshDelay = Math.Max(2, refreshDelay <= 0 ? 15 : refreshDelay);
                        DeferPlanRead(key, account, refreshDelay);
                        // Gives up rather than wait past the window: 50 seconds in, a 15-second
                        // delay returns false and leaves the deferral message.
                        if (now().AddSeconds(refreshDelay) >= attemptUntil) return false;
                        await delay(TimeSpan.FromSeconds(refreshDelay), source.Token);
                        if (!CurrentPlanRead(key, account, capturedOwner, captured)) return false;
                        // The wait used up the window, so the read ends with a still-queued
                        // message.
                        if (now() >= attemptUntil) { account.PlanSyncState = "API计划仍在排队，请稍后刷新"; return false; }
                    }
                }
                catch (OperationCanceledException) { if (CurrentPlanRead(key, account, capturedOwner, captured)) account.PlanSyncState = "API计划等待超时，请稍后刷新；未确认授权失效"; return false; }
                catch (OfficialApiException error) { if (CurrentPlanRead(key, account, capturedOwner, captured)) { account.LoginReady = false; account.LoginState = PlanReadError(error); account.PlanSyncState = account.LoginState; if (error.Status == 429 || error.Code == "RATE_LIMITED" || error.Code == "40100") { DeferPlanRead(key, account, error.RetrySeconds <= 0 ? 30 : error.RetrySeconds); account.LoginState = account.PlanSyncState; } } return false; }
                catch { if (CurrentPlanRead(key, account, capturedOwner, captured)) account.PlanSyncState = "API计划读取失败，请刷新重试"; return false; }
                finally { changed(); }
        }
        /// <summary>
        /// Codes without their own message are shown only if they match the uppercase pattern;
        /// anything else is shown as UNKNOWN.
        /// </summary>
        internal static string PlanReadError(OfficialApiException error)
        {
            switch (error.Code)
            {
                case "REAUTHORIZATION_REQUIRED": return "API已确认授权失效，请到千川账户处理后刷新计划";
                case "NO_PERMISSION":
                case "40002": return "计划读取被拒绝：软件身份、账户授权或接口权限校验未通过；不是没有计划";
                case "RATE_LIMITED":
                case "40100": return "计划读取受限流，请等待后刷新；不是没有计划";
                case "INVALID_RESPONSE": return "计划响应校验未通过，已停止使用该结果；请联系维护人员核对";
                case "NETWORK":
                case "TIMEOUT":
                case "HTTP_ERROR": return "计划读取连接失败，请稍后刷新；未确认授权失效";
                case "AUTHORIZATION_CHANGED": return "API授权记录已更新，请刷新计划重新核实";
                default: return "API计划读取未完成（" + (Regex.IsMatch(error.Code ?? "", "^[A-Z0-9_]{1,64}$") ? error.Code : "UNKNOWN") + "）；不是没有计划";
            }
        }
    }
}
