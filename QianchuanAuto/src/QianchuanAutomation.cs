/*
 * Tracks a login-and-plan-reading attempt and a shared shop-quota release dialog as two small
 * state machines for the UI. LoginPlanFlow holds the current step with per-step and whole-attempt
 * deadlines, maps raw error text to a user message and a follow-up action, and exposes a snapshot.
 * LoginQuotaFlow reads the quota list through injected callbacks, lets the user pick one entry,
 * sends one release, then re-reads to confirm. Its Completion resolves true once the target shop
 * already holds a slot or there is room under the limit, and resolves false when the flow closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto {
    internal sealed class LoginPlanFlow {
        internal string Step = "等待登录", Reason = "", Action = "", LastFailedStep = "", LastFailedReason = "";
        /// <summary>
        /// A default(DateTime) value means "not set"; Snapshot turns those into empty strings.
        /// </summary>
        internal DateTime StartedUtc, ChangedUtc, LastFailedUtc, LoginUtc, FirstPlanPaintUtc, AttemptStartedUtc;
        internal int DeadlineSeconds;
        internal bool Failed;
        internal object[] LastErrors = new object[0];
        /// <summary>
        /// A fresh 32-hex-digit id is generated on every Reset, so each attempt can be told apart.
        /// </summary>
        internal string Round = Guid.NewGuid().ToString("N");
        internal void Reset(string step, int seconds, DateTime now) {
            // Step is blanked first so the same-step guard in Enter cannot skip the new step.
            Failed = false; Reason = Action = ""; Step = ""; Round = Guid.NewGuid().ToString("N");
            // A seconds value of zero or less leaves the whole-attempt clock unset, so Expire
            // applies only the per-step deadline.
            AttemptStartedUtc = seconds <= 0 ? default(DateTime) : now;
            Enter(step, seconds, now);
        }
        internal void Enter(string step, int seconds, DateTime now) {
            // Re-entering the current step keeps the original StartedUtc, so repeated calls never
            // extend the deadline. Nothing changes while the flow is failed.
            if (Failed || Step == step) return;
            Step = step; StartedUtc = ChangedUtc = now; DeadlineSeconds = seconds;
        }
        internal void Fail(string reason, string action, DateTime now) {
            Failed = true; Reason = reason; Action = action; ChangedUtc = now;
            // The LastFailed fields are not cleared by Reset or Complete, so the snapshot keeps
            // the most recent failure.
            LastFailedStep = Step; LastFailedReason = reason; LastFailedUtc = now;
        }
        internal bool Expire(DateTime now) {
            // There are two limits: the step deadline from StartedUtc, and a fixed 120 s from
            // AttemptStartedUtc. For example, with a 60 s deadline, a step started at t=0 and an
            // attempt started at t=-100, the flow fails at t=20. A DeadlineSeconds of 0 turns off
            // both limits.
            if (!Failed && DeadlineSeconds > 0 && StartedUtc != default(DateTime) && ((now - StartedUtc).TotalSeconds >= DeadlineSeconds || (AttemptStartedUtc != default(DateTime) && (now - AttemptStartedUtc).TotalSeconds >= 120))) {
                Fail(Step + "超时，请重试；已有数据已保留", Step == "确认千川身份" ? "select" : "retry", now);
                return true;
            }
            return false;
        }
        internal void Complete(DateTime now) {
            // Setting DeadlineSeconds to 0 stops Expire from failing the finished flow.
            Failed = false; Reason = Action = ""; Step = "计划读取完成"; DeadlineSeconds = 0; ChangedUtc = now;
        }
        /// <summary>
        /// Any action not listed, including "retry", falls through to the default label.
        /// </summary>
        internal static string Label(string action) {
            switch (action) {
                case "shops": return "重新选店";
                case "restoreShop": return "一键恢复";
                case "select": return "选择千川账户";
                case "login": return "重新登录";
                case "verify": return "完成安全验证";
                case "creator": return "打开百应";
                default: return "重新同步";
            }
        }
        /// <summary>
        /// The checks run in order and the first match wins. For example, "网络中断" hits the
        /// temporary-fault rule before the later network rule. Null is treated as empty and gets
        /// the generic message with action "retry".
        /// </summary>
        internal static string Classify(string raw, out string action) {
            raw = raw ?? ""; action = "retry";
            if (raw.Contains("维护") || raw.Contains("暂不可用") || raw.Contains("网络中断")) return "临时故障，已有数据已保留，恢复后自动重试";
            if (raw.Contains("已被释放") || raw.Contains("已取消使用授权") || raw.Contains("授权已取消")) { action = "restoreShop"; return "已被释放，来源未知"; }
            if (raw.Contains("名额") || raw.Contains("店铺使用授权") || raw.Contains("店铺授权") || raw.Contains("SHOP_")) {
                action = "shops";
                // "LIMIT" only picks the message text here; a message gets into this branch only
                // through the checks above.
                if (raw.Contains("名额") || raw.Contains("LIMIT")) return "店铺名额已满，请到共享名额管理中明确释放其他店铺后再添加";
                return raw.Contains("取消") ? "此店铺授权已取消，请重新选择" : "店铺使用授权未通过，请重新选店";
            }
            if (raw.Contains("不匹配") || (raw.Contains("不一致") && raw.Contains("账户"))) { action = "select"; return "千川账户号不一致，已拒绝读取，请选择原账户"; }
            if (raw.Contains("身份") && (raw.Contains("未确认") || raw.Contains("未验证"))) { action = "select"; return "千川身份尚未确认，请选择账户并完成校验"; }
            if (raw.Contains("安全验证")) { action = "verify"; return "千川要求安全验证，请打开窗口完成验证"; }
            if (raw.Contains("登录失效") || raw.Contains("重新登录") || raw.Contains("已掉线")) { action = "login"; return "已掉线，请重新登录"; }
            if (raw.Contains("选择") || raw.Contains("关窗")) { action = "select"; return "千川账户选择未完成，请重新打开选择窗口"; }
            if (raw.Contains("队列已满"))  return "同步队列已满，已有数据已保留，请稍后重试";
            if (raw.Contains("超时") || raw.Contains("超过90秒"))  return "千川读取超时，已有数据已保留，请重新同步";
            if (raw.Contains("限流") || raw.Contains("额度") || raw.Contains("冷却") || raw.Contains("频繁"))  return "千川请求正在冷却，请稍后重新同步";
            if (raw.Contains("无权限") || raw.Contains("权限不足")) { action = "verify"; return "当前账户无读取权限，请打开千川检查账户权限"; }
            if (raw.Contains("网络") || raw.Contains("连接"))  return "网络连接失败，已有数据已保留，请检查网络后重新同步";
            if (raw.Contains("页面"))  return "千川页面未就绪，请重新同步或打开千川检查页面";
            if (raw.Contains("期间") || raw.Contains("已改变") || raw.Contains("过期") || raw.Contains("取消")) return "同步期间账户或页面已改变，旧结果未采用，请重新同步";
            if (raw.Contains("分页") || raw.Contains("格式") || raw.Contains("响应") || raw.Contains("数据")) return "千川返回数据未通过校验，已有数据已保留，请重新同步";
            return "千川读取未完成，已有数据已保留，请重新同步；仍失败可导出诊断";
        }
        internal object Snapshot(string suffix) {
            // loginToFirstPaintSeconds is null unless both times are set and the paint is not
            // before the login. It is rounded to 3 decimals, so 4.56789 s becomes 4.568. The
            // action is exposed as its label text.
            return new { step = Step, reason = Reason, action = Label(Action), errors = LastErrors, updatedAt = ChangedUtc.ToString("o"), failed = Failed, lastFailedStep = LastFailedStep, lastFailedReason = LastFailedReason, lastFailedAt = LastFailedUtc == default(DateTime) ? "" : LastFailedUtc.ToString("o"), suffix = suffix, loginAt = LoginUtc == default(DateTime) ? "" : LoginUtc.ToString("o"), firstPlanPaintAt = FirstPlanPaintUtc == default(DateTime) ? "" : FirstPlanPaintUtc.ToString("o"), loginToFirstPaintSeconds = LoginUtc != default(DateTime) && FirstPlanPaintUtc >= LoginUtc ? (object)Math.Round((FirstPlanPaintUtc - LoginUtc).TotalSeconds, 3) : null };
        }
    }

    // 释放请求可能已经送达服务器但响应在客户端丢失。该状态机只查询并必要重读，绝不伪造成功或重复释放。
    internal sealed class LoginQuotaFlow {
        /// <summary>
        /// TrySetResult is used everywhere, so the first outcome wins; Close sets false.
        /// </summary>
        internal readonly TaskCompletionSource<bool> Completion = new TaskCompletionSource<bool>();
        internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        private readonly string targetId;
        private readonly Func<bool> valid;
        private readonly Func<Task<Dictionary<string, object>>> read;
        private readonly Func<string, Task<bool>> release;
        private readonly Action changed;
        private readonly Action<Exception> diagnostic;
        internal sealed class Item { internal string Key, Id, Name; }
        internal readonly List<Item> Items = new List<Item>();
        internal bool Busy, Loaded, Closed;
        private int readRetries;
        internal string SelectedKey = "", Error = "", UncertainId = "";
        internal int? Limit;
        /// <summary>
        /// MaxValue means no read is scheduled.
        /// </summary>
        private DateTime nextReadUtc = DateTime.MaxValue;
        internal LoginQuotaFlow(string target, Func<bool> isValid, Func<Task<Dictionary<string, object>>> readStatus, Func<string, Task<bool>> releaseOne, Action onChanged, Action<Exception> onError) {
            targetId = target; valid = isValid; read = readStatus; release = releaseOne; changed =
 onChanged; diagnostic = onError;
        }
        /// <summary>
        /// The validity callback runs again on every check, so the flow can close as soon as the
        /// outside state changes.
        /// </summary>
        private bool Active { get { return !Closed && valid(); } }
        internal object Snapshot() { return new { scope = "shared-v1", busy = Busy, total = Loaded ? Items.Count : (int?)null, limit = Limit, items = Items.Select(x => new { key = x.Key, name = x.Name }).ToArray(), selectedKey = SelectedKey, error = Error, uncertain = !string.IsNullOrEmpty(UncertainId) }; }
        internal void Close() { Closed = true; Cancellation.Cancel(); Completion.TrySetResult(false); }
        internal void CheckValidity() { if (!Active) Close(); }
        /// <summary>
        /// Callers poll this on a timer; it is the only thing that runs the delayed retries
        /// scheduled by RetryReadAfter.
        /// </summary>
        internal Task PollAsync(DateTime now) { CheckValidity(); return Active && !Busy && nextReadUtc != DateTime.MaxValue && now >= nextReadUtc ? RefreshAsync() : Task.FromResult(false); }
        private void RetryReadAfter(Exception ex) {
            nextReadUtc = DateTime.MaxValue;
            // Only transport or cancellation errors are retried, at most 3 times, after 2, 5 and
            // then 15 s. A successful read sets the counter back to zero.
            if (!Active || readRetries >= 3 || !(AccountLoginWizardState.IsRetryableTransport(ex) || ex is OperationCanceledException)) return;
            nextReadUtc = DateTime.UtcNow.AddSeconds(new[] { 2, 5, 15 }[readRetries++]);
        }
        internal void Choose(string key) {
            if (!Active || Busy || !string.IsNullOrEmpty(UncertainId)) return;
            // A key not found in the list clears the selection instead of keeping a stale one.
            SelectedKey = Items.Any(x => x.Key == key) ? key : ""; changed();
        }
        internal void CancelConfirmation() { if (Active && !Busy) { SelectedKey = ""; changed(); } }
        private async Task ReadCoreAsync() {
            var r = await read();
            // The flow may have closed or become invalid while the read was awaited.
            if (!Active) { Close(); return; }
            object list, limitObj;
            // The shopLimit key must be present, but a null value means there is no limit.
            if (r == null || !r.TryGetValue("authorizedShops", out list) || !(list is object[]) || !r.TryGetValue("shopLimit", out limitObj)) throw new InvalidOperationException("暂未取得完整名额状态，请重试查询。已有数据保留。");
            int n; if (limitObj != null && (!int.TryParse(Convert.ToString(limitObj), out n) || n < 0)) throw new InvalidOperationException("服务器名额上限无效，请重试查询。");
            var source = (object[])list; var old = new List<Item>();
            foreach (var value in source) {
                object idObj, nameObj; var id = value as Dictionary<string, object>;
                // Every entry is checked before Items is replaced, so any bad or duplicate entry
                // throws and the previous list stays as it was.
                if (id == null || !id.TryGetValue("shopId", out idObj) || !id.TryGetValue("shopName", out nameObj)) throw new InvalidOperationException("名额列表不完整，请重试查询；不会释放任何项目。");
                var shopId = Convert.ToString(idObj);
                if (!Regex.IsMatch(shopId, @"^(?:\d{3,32}|creator_\d{6,32})$") || old.Any(x => x.Id == shopId)) throw new InvalidOperationException("名额列表标识无效，请重试查询。");
                // Keys are random on each read, so a selection from an older list can never match;
                // SelectedKey is cleared next.
                old.Add(new Item { Id = shopId, Key = Guid.NewGuid().ToString("N"), Name = string.IsNullOrWhiteSpace(Convert.ToString(nameObj)) ? "名称待同步" : Convert.ToString(nameObj) });
            }
            Items.Clear(); Items.AddRange(old); SelectedKey = ""; Loaded = true; Limit = limitObj == null ? (int?)null : Convert.ToInt32(limitObj); readRetries = 0; nextReadUtc = DateTime.MaxValue;
            // This runs after a release. If the released id is still listed, Error is set and
            // Completion stays open. UncertainId is cleared in both cases, which allows choosing
            // and confirming again.
            if (!string.IsNullOrEmpty(UncertainId)) {
                var found = Items.Any(x => x.Id == UncertainId); UncertainId = "";
                if (found) { Error = "服务器仍显示该项占用名额，未继续添加。可重新选择并确认释放。"; return; }
            }
            Error = "";
            // && binds tighter than ||, so the flow completes if the target is listed, if there is
            // no limit, or if there is room. For example, a limit of 5 with 4 items completes.
            if (!string.IsNullOrEmpty(targetId) && Items.Any(x => x.Id == targetId) || (!Limit.HasValue || Items.Count < Limit.Value)) Completion.TrySetResult(true);
        }
        internal async Task RefreshAsync() {
            // Setting Busy before the await blocks overlapping reads and confirmations.
            if (!Active || Busy) return; Busy = true; nextReadUtc = DateTime.MaxValue; changed();
            try { await ReadCoreAsync(); }
            catch (Exception ex) { diagnostic(ex); RetryReadAfter(ex); if (Active) Error = "暂时无法核对名额，已有数据保留，请重试查询；不会自动重复释放。"; }
            finally { Busy = false; if (Active) changed(); }
        }
        internal async Task ConfirmAsync() {
            if (!Active || Busy || !string.IsNullOrEmpty(UncertainId)) return;
            var item = Items.SingleOrDefault(x => x.Key == SelectedKey); if (item == null) return;
            // UncertainId is set before the release is sent, so no second release can start until
            // a read settles the result.
            Busy = true; SelectedKey = ""; UncertainId = item.Id; Error = ""; changed();
            try {
                // The release's result and any exception are ignored because the request may have
                // reached the server anyway; the re-read below decides the outcome.
                try { await release(item.Id); } catch (Exception ex) { diagnostic(ex); }
                if (!Active) { Close(); return; }
                // If this read fails, UncertainId stays set and only RefreshAsync, through a retry
                // or by the user, can clear it.
                await ReadCoreAsync();
            } catch (Exception ex) { diagnostic(ex); RetryReadAfter(ex); if (Active) Error = "释放结果尚未确认，请重试查询；不会重复发送释放请求。"; }
            finally { Busy = false; if (Active) changed(); }
        }
    }
}
