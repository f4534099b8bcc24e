/*
 * Validates JSON responses from three HTTPS endpoints on one host and gathers them into a snapshot
 * of a creator account's identity, balance and settlement figures. It also drives the WebView2
 * window those responses come from: the window is shown when a login or verification gate appears,
 * hidden while data loads, and closed once the data is complete or a grace period ends.
 * CreatorBuyinCapture.Accept is fed one response at a time and reports true only when identity,
 * profile and overview have all succeeded with no pending error. CreatorBuyinPortalLifecycle
 * combines navigation events, messages posted by an injected observer script and an on-demand gate
 * probe. A generation counter and a hide ticket let stale async work notice that it has been
 * overtaken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>
    /// A stored identity is valid for reuse only under schema version 1, for the same session id,
    /// and with both ids being 1 to 40 digits; a null id is treated as empty and so fails the
    /// check.
    /// </summary>
    public sealed class CreatorBuyinLoginIdentity
    {
        public int SchemaVersion { get; set; }
        public string SessionId { get; set; }
        public string AccountId { get; set; }
        public string UserId { get; set; }
        public DateTime VerifiedAtUtc { get; set; }

        public bool Matches(string sessionId)
        {
            return SchemaVersion == 1 && SessionId == sessionId &&
                Regex.IsMatch(AccountId ?? "", @"^\d{1,40}$") &&
                Regex.IsMatch(UserId ?? "", @"^\d{1,40}$");
        }
    }

    /// <summary>
    /// Every metric is nullable, so a missing or invalid value stays null instead of reading as
    /// zero.
    /// </summary>
    public sealed class CreatorBuyinSnapshot
    {
        public int SchemaVersion { get; set; }
        public string SessionId { get; set; }
        public string AccountId { get; set; }
        public string UserId { get; set; }
        public string Name { get; set; }
        public int Period { get; set; }
        public long SourceUpdateTime { get; set; }
        public DateTime CapturedAtUtc { get; set; }
        public decimal? WithdrawYuan { get; set; }
        public decimal? SettlementYuan { get; set; }
        public decimal? Orders { get; set; }
        public decimal? Customers { get; set; }
        public decimal? CommissionYuan { get; set; }
        public string CommissionDisplay { get; set; }
    }

    public sealed class CreatorBuyinCapture
    {
        /// <summary>
        /// Starts at schema 1 and Period 2, and Accept never changes Period.
        /// </summary>
        public CreatorBuyinSnapshot Snapshot = new CreatorBuyinSnapshot { SchemaVersion = 1, Period = 2 };
        /// <summary>
        /// When these are non-empty, a getUser response carrying different ids is rejected as the
        /// wrong account.
        /// </summary>
        public string ExpectedAccountId;
        public string ExpectedUserId;
        /// <summary>
        /// Any non-empty Error blocks Complete and makes Accept ignore later non-getUser responses
        /// unless their status is 401.
        /// </summary>
        public string Error;
        /// <summary>
        /// Each flag is set only by its endpoint's success branch, and identity is reset whenever a
        /// getUser response arrives.
        /// </summary>
        private bool identity, profile, overview;
        private string identityName, profileName;

        public bool IdentityVerified { get { return identity; } }
        public bool LoginExpired { get; private set; }
        public bool IdentityRejected { get; private set; }
        public bool Complete { get { return identity && profile && overview && string.IsNullOrEmpty(Error); } }

        /// <summary>
        /// Returns the path only for https, the exact host (case-insensitive) and the default port;
        /// overviews_v2 counts only with type=2, e.g. "?type=2&amp;a=1" passes and "?type=1"
        /// returns null.
        /// </summary>
        public static string Endpoint(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https" ||
                !string.Equals(u.Host, "buyin.jinritemai.com", StringComparison.OrdinalIgnoreCase) ||
                !u.IsDefaultPort) return null;
            if (u.AbsolutePath == "/index/getUser" || u.AbsolutePath == "/api/anchor/workbench/info") return u.AbsolutePath;
            if (u.AbsolutePath == "/api/anchor/workbench/overviews_v2" &&
                HttpUtility.ParseQueryString(u.Query)["type"] == "2") return u.AbsolutePath;
            return null;
        }

        private static Dictionary<string, object> Map(object value)
        {
            return value as Dictionary<string, object>;
        }

        private static object Get(Dictionary<string, object> data, string key)
        {
            object value;
            return data != null && data.TryGetValue(key, out value) ? value : null;
        }

        private static string Str(Dictionary<string, object> data, string key)
        {
            return Convert.ToString(Get(data, key), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts only a plain non-negative decimal: "12.50" gives 12.50, while "-1", "1e3",
        /// "1,000", booleans and null all give null.
        /// </summary>
        private static decimal? Num(object value)
        {
            decimal number;
            if (value == null || value is bool ||
                !decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out number) || number < 0) return null;
            return number;
        }

        /// <summary>
        /// Reads total[key]["origin"]; for counts a fractional value such as 3.5 becomes null,
        /// while 3.0 passes.
        /// </summary>
        private static decimal? Metric(Dictionary<string, object> total, string key, bool count)
        {
            var metric = Map(Get(total, key));
            var value = Num(Get(metric, "origin"));
            return count && value.HasValue && decimal.Truncate(value.Value) != value.Value ? (decimal?)null : value;
        }

        private static bool Id(string value) { return Regex.IsMatch(value ?? "", @"^\d{1,40}$"); }

        /// <summary>
        /// The 200-character limit is checked before trimming.
        /// </summary>
        private static string DisplayName(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length <= 200 ? value.Trim() : null;
        }

        /// <summary>
        /// Call once per intercepted response; the return is true only when this response leaves
        /// the capture Complete.
        /// </summary>
        public bool Accept(string url, int httpStatus, string json)
        {
            var endpoint = Endpoint(url);
            // Once an error is set, only getUser responses and 401s are processed, so a fresh
            // identity response can clear a login or role error while data errors stay.
            if (endpoint == null || (!string.IsNullOrEmpty(Error) && endpoint != "/index/getUser" && httpStatus != 401)) return false;
            if (endpoint == "/index/getUser")
            {
                // Clears only errors that came from expiry or rejection; any other error survives
                // a new getUser.
                if (LoginExpired || IdentityRejected) Error = null;
                identity = false;
            }
            if (httpStatus != 200)
            {
                // A 401 from any of the endpoints marks the login expired and drops the verified
                // identity.
                if (httpStatus == 401) { LoginExpired = true; identity = false; }
                Error = httpStatus == 401 ? "百应登录已失效，请重新登录百应" :
                    httpStatus == 403 ? "百应接口无权限，请打开百应检查达人角色" : "百应数据读取失败，请打开百应重试";
                return false;
            }
            Dictionary<string, object> response;
            try
            {
                // Caps on size and nesting bound the parse, and any exception it throws becomes an
                // Error.
                response = Map(new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 50 }.DeserializeObject(json));
            }
            catch { Error = "百应数据格式变化，请重新同步"; return false; }
            // Both a numeric 0 and a string "0" pass, because the code is compared as its
            // invariant string.
            if (Get(response, "code") == null || Str(response, "code") != "0") { Error = "百应未返回有效数据，请检查登录状态"; return false; }
            var data = Map(Get(response, "data"));
            if (data == null) { Error = "百应响应缺少数据"; return false; }

            if (endpoint == "/index/getUser")
            {
                var accountId = Str(data, "buyin_account_id");
                var userId = Str(data, "user_id");
                // Both ids must be 1 to 40 digits and user_role must be "1", otherwise the role is
                // rejected.
                if (!Id(accountId) || !Id(userId) || Str(data, "user_role") != "1") { IdentityRejected = true; Error = "请选择百应达人角色登录"; return false; }
                // Ids already held in Snapshot from an earlier getUser must also match, so
                // switching account inside one capture is refused.
                if ((!string.IsNullOrEmpty(ExpectedAccountId) && ExpectedAccountId != accountId) ||
                    (!string.IsNullOrEmpty(ExpectedUserId) && ExpectedUserId != userId) ||
                    (!string.IsNullOrEmpty(Snapshot.AccountId) && (Snapshot.AccountId != accountId || Snapshot.UserId != userId)))
                { IdentityRejected = true; Error = "百应账号与此记录不一致，请登录原达人或新增账号"; return false; }
                Snapshot.AccountId = accountId; Snapshot.UserId = userId; identityName = DisplayName(Str(data, "user_name"));
                identity = true;
                LoginExpired = false;
                IdentityRejected = false;
            }
            else if (endpoint == "/api/anchor/workbench/info")
            {
                profileName = DisplayName(Str(data, "name"));
                var withdraw = Num(Get(data, "withdraw_balance"));
                // The raw balance is divided by 100, e.g. 12345 becomes 123.45.
                Snapshot.WithdrawYuan = withdraw.HasValue ? withdraw.Value / 100m : (decimal?)null;
                profile = true;
            }
            else
            {
                var overviewData = Map(Get(data, "overview_data"));
                var total = Map(Get(overviewData, "total_metric"));
                long updateTime;
                // update_time must parse as a positive long below a fixed upper limit, or the
                // overview counts as incomplete.
                if (total == null || !long.TryParse(Str(overviewData, "update_time"), out updateTime) || updateTime <= 0 || updateTime >= 4102444800L) { Error = "百应经营数据尚未完整返回"; return false; }
                Snapshot.SourceUpdateTime = updateTime;
                Snapshot.SettlementYuan = Metric(total, "settle_amt", false);
                Snapshot.Orders = Metric(total, "settle_order_cnt", true);
                Snapshot.Customers = Metric(total, "settle_user_cnt", true);
                // Str on a missing key yields an empty string, so display is never null.
                var display = Str(Map(Get(total, "predict_commission_income")), "format");
                Snapshot.CommissionDisplay = display.Length <= 60 ? display : "—";
                // Accepts either yen sign, optional spaces, properly grouped or plain digits and
                // up to two decimals: "¥1,234.5" gives 1234.5, while "¥1234,5" does not match and
                // leaves commission null.
                var match = Regex.Match(display, @"^[¥￥]\s*((?:\d{1,3}(?:,\d{3})+|\d+)(?:\.\d{1,2})?)$");
                Snapshot.CommissionYuan = match.Success ? Num(match.Groups[1].Value.Replace(",", "")) : (decimal?)null;
                // Commission is optional; only settlement amount, orders and customers decide the
                // overview.
                overview = Snapshot.SettlementYuan.HasValue && Snapshot.Orders.HasValue && Snapshot.Customers.HasValue;
                if (!overview) Error = "百应结算指标缺失，请保持首页近7日后重试";
            }
            if (Complete)
            {
                // Prefers the profile name, then the getUser name, then a fixed placeholder.
                Snapshot.Name = profileName ?? identityName ?? "达人账户（名称暂未返回）";
                Snapshot.CapturedAtUtc = DateTime.UtcNow;
            }
            return Complete;
        }
    }

    /// <summary>
    /// Owns Buyin identity detection and exact-navigation authentication gate observation for
    /// one WebView2 sync window.
    /// </summary>
    internal sealed class CreatorBuyinPortalLifecycle : IDisposable
    {
        /// <summary>
        /// Returns 'blocked' off the expected host, on a login-like path, or when any captcha or
        /// code-input element is visible with nonzero size; ExecuteScriptAsync returns this result
        /// JSON-encoded.
        /// </summary>
        internal const string GateScript = @"(function(){
if(location.protocol!=='https:'||location.hostname!=='buyin.jinritemai.com')return 'blocked';
if(/(?:^|\/)(login|passport|auth|verify|verification|captcha|security)(?:\/|$)/i.test(location.pathname))return 'blocked';
var nodes=document.querySelectorAll('iframe[src*=""captcha""],iframe[src*=""verify""],iframe[src*=""security""],[class*=""captcha""],[id*=""captcha""],input[autocomplete=""one-time-code""],input[placeholder*=""验证码""]');
for(var i=0;i<nodes.length;i++){var n=nodes[i],r=n.getBoundingClientRect(),s=getComputedStyle(n);if(r.width>0&&r.height>0&&s.display!=='none'&&s.visibility!=='hidden')return 'blocked';}
return 'ready';})()";

        /// <summary>
        /// Runs the same gate check 150 ms after batched DOM mutations and installs once per page
        /// through a window flag. It posts only on a change into or out of 'blocked', so a first
        /// 'ready' is silent.
        /// </summary>
        internal static string ObserverScript
        {
            get
            {
                return @"(function(){
if(location.protocol!=='https:'||location.hostname!=='buyin.jinritemai.com'||window.__buyinLoginGateObserver)return;
window.__buyinLoginGateObserver=true;var pending=false,last='';
function check(){pending=false;var state=(function(){
if(location.protocol!=='https:'||location.hostname!=='buyin.jinritemai.com')return 'blocked';
if(/(?:^|\/)(login|passport|auth|verify|verification|captcha|security)(?:\/|$)/i.test(location.pathname))return 'blocked';
var nodes=document.querySelectorAll('iframe[src*=""captcha""],iframe[src*=""verify""],iframe[src*=""security""],[class*=""captcha""],[id*=""captcha""],input[autocomplete=""one-time-code""],input[placeholder*=""验证码""]');
for(var i=0;i<nodes.length;i++){var n=nodes[i],r=n.getBoundingClientRect(),s=getComputedStyle(n);if(r.width>0&&r.height>0&&s.display!=='none'&&s.visibility!=='hidden')return 'blocked';}
return 'ready';})();if(state===last)return;var previous=last;last=state;
if(state==='blocked'||previous==='blocked')window.chrome.webview.postMessage('buyin-login-gate:'+state);}
function schedule(){if(!pending){pending=true;setTimeout(check,150);}}
function start(){new MutationObserver(schedule).observe(document.documentElement,{childList:true,subtree:true,attributes:true,attributeFilter:['class','style','src','hidden']});schedule();}
if(document.documentElement)start();else document.addEventListener('DOMContentLoaded',start,{once:true});
})()";
            }
        }

        private readonly Form window;
        private readonly WebView2 web;
        /// <summary>
        /// While this predicate returns false, every handler and probe does nothing.
        /// </summary>
        private readonly Func<bool> current;
        private readonly Action<bool> interaction;
        private readonly Action timedOut;
        private readonly int graceMilliseconds;
        /// <summary>
        /// probing and probeAgain make ReconcileAsync single-flight: overlapping calls queue one
        /// more pass instead of running together.
        /// </summary>
        private bool identity, complete, hidden, disposed, probing, probeAgain;
        /// <summary>
        /// generation rises on every navigation or auth failure so an in-flight probe can see it is
        /// stale; hideTicket marks the latest hide so older grace timers give up.
        /// </summary>
        private long generation, hideTicket;
        private readonly System.Threading.CancellationTokenSource lifetime = new System.Threading.CancellationTokenSource();
        internal bool NeedsInteraction { get; private set; }

        /// <summary>
        /// The constructor subscribes on web.CoreWebView2 directly, so that object must already
        /// exist.
        /// </summary>
        internal CreatorBuyinPortalLifecycle(Form window, WebView2 web, Func<bool> current, Action<bool> interaction,
            Action timedOut, int graceMilliseconds = 30000)
        {
            this.window = window;
            this.web = web;
            this.current = current;
            this.interaction = interaction;
            this.timedOut = timedOut;
            this.graceMilliseconds = graceMilliseconds;
            web.CoreWebView2.NavigationStarting += Navigating;
            web.CoreWebView2.WebMessageReceived += MessageReceived;
            window.FormClosed += Closed;
        }

        private bool Current { get { return !disposed && !window.IsDisposed && !web.IsDisposed && current(); } }

        private void SetInteraction(bool needed)
        {
            NeedsInteraction = needed;
            interaction(needed);
        }

        /// <summary>
        /// Raising hideTicket cancels the effect of any pending grace-period close.
        /// </summary>
        private void ShowForInteraction()
        {
            if (!Current) return;
            hidden = false;
            hideTicket++;
            SetInteraction(true);
            if (!window.Visible) window.Show();
        }

        /// <summary>
        /// Every navigation invalidates identity and completion, and a navigation while hidden
        /// brings the window back.
        /// </summary>
        private void Navigating(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            generation++;
            identity = complete = false;
            if (hidden || IsAuthenticationUrl(e.Uri)) ShowForInteraction();
        }

        /// <summary>
        /// Anything unparsable, not https, off-host or on a login-like path counts as
        /// authentication.
        /// </summary>
        internal static bool IsAuthenticationUrl(string url)
        {
            Uri uri;
            return !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                uri.Host != "buyin.jinritemai.com" ||
                Regex.IsMatch(uri.AbsolutePath, @"(?:^|/)(login|passport|auth|verify|verification|captcha|security)(?:/|$)",
                    RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Exceptions are swallowed because nothing awaits this async void handler; only messages
        /// from an https page on the expected host are acted on.
        /// </summary>
        private async void MessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                Uri uri;
                if (!Current || !Uri.TryCreate(e.Source, UriKind.Absolute, out uri) ||
                    uri.Scheme != "https" || uri.Host != "buyin.jinritemai.com") return;
                var message = e.TryGetWebMessageAsString();
                if (message == "buyin-login-gate:blocked") ShowForInteraction();
                else if (message == "buyin-login-gate:ready") await ReconcileAsync();
            }
            catch { }
        }

        internal void AuthenticationFailed()
        {
            identity = complete = false;
            generation++;
            ShowForInteraction();
        }

        /// <summary>
        /// Completion stays true once reached, until the next navigation or auth failure clears it.
        /// </summary>
        internal Task IdentityConfirmedAsync(bool dataComplete)
        {
            identity = true;
            complete = complete || dataComplete;
            return ReconcileAsync();
        }

        private async Task ReconcileAsync()
        {
            if (!Current || !identity) return;
            probeAgain = true;
            if (probing) return;
            probing = true;
            try
            {
                while (probeAgain && Current && identity)
                {
                    probeAgain = false;
                    var observedGeneration = generation;
                    // Generation and source are captured before the await so a navigation during
                    // the probe can be detected.
                    var observedSource = web.CoreWebView2.Source;
                    if (IsAuthenticationUrl(observedSource)) { ShowForInteraction(); return; }
                    string state;
                    try
                    {
                        var script = web.CoreWebView2.ExecuteScriptAsync(GateScript);
                        // If the probe takes longer than 3 seconds, the page is treated as
                        // blocked; cancellation from Dispose throws into the catch, where Current
                        // is already false.
                        var completed = await Task.WhenAny(script, Task.Delay(3000, lifetime.Token));
                        if (completed != script) { ShowForInteraction(); return; }
                        state = await script;
                    }
                    catch { if (Current) ShowForInteraction(); return; }
                    // A stale result is dropped silently, and a later message or confirmation
                    // reconciles again.
                    if (!Current || observedGeneration != generation ||
                        observedSource != web.CoreWebView2.Source || !identity) return;
                    if (new JavaScriptSerializer().Deserialize<string>(state) != "ready") { ShowForInteraction(); return; }
                    SetInteraction(false);
                    // Closing the form raises FormClosed, which disposes this lifecycle.
                    if (complete) { window.Close(); return; }
                    if (!hidden)
                    {
                        // The first ready state with data still incomplete hides the window and
                        // starts a grace timer under a new ticket, without awaiting it.
                        window.Hide(); hidden = true; FinishHiddenReadAsync(++hideTicket);
                    }
                }
            }
            catch { if (Current) ShowForInteraction(); }
            finally { probing = false; }
        }

        /// <summary>
        /// After the grace period, if the window is still hidden under the same ticket and needs no
        /// interaction, reports a timeout and closes it.
        /// </summary>
        private async void FinishHiddenReadAsync(long ticket)
        {
            try
            {
                await Task.Delay(graceMilliseconds, lifetime.Token);
                if (Current && hidden && ticket == hideTicket && !NeedsInteraction)
                {
                    timedOut();
                    window.Close();
                }
            }
            catch (OperationCanceledException) { }
        }

        private void Closed(object sender, FormClosedEventArgs e) { Dispose(); }

        /// <summary>
        /// Safe to call more than once; lifetime is cancelled first so pending delays end, and
        /// handlers are removed only while CoreWebView2 is still reachable.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            lifetime.Cancel();
            window.FormClosed -= Closed;
            if (!web.IsDisposed && web.CoreWebView2 != null)
            {
                web.CoreWebView2.NavigationStarting -= Navigating;
                web.CoreWebView2.WebMessageReceived -= MessageReceived;
            }
            lifetime.Dispose();
        }
    }
}
