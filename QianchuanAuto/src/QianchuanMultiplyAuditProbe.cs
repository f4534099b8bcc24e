/*
 * Guards and records one target-ROI change that a WebView2 page submits, then checks the result
 * against the platform. WebTargetRoiNetworkAudit attaches itself once per CoreWebView2 and counts
 * matching POSTs while an operation is open. It appends one JSON line per stage to a log file, and
 * Complete then insists on exactly one observed POST. WebTargetRoiSafety parses the confirmation
 * JSON into WebTargetRoiInput and checks a PlanRow against it. SubmitOnceAndVerifyAsync runs the
 * submit delegate once, re-reads the plan, and requires the new value with budget, bid type,
 * delivery state and cost items unchanged. Start must run before the submit so that the count
 * begins at zero for that operation.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    // 仅记录 Current ROI 目标值是否已由官方页面提交回服务器。
    // 不保存请求体、Cookie、账户 ID、计划 ID、任务 ID 或原始 URL。
    internal sealed class WebTargetRoiNetworkAudit
    {
        /// <summary>
        /// The path is used twice: with a trailing wildcard as the WebView2 request filter, so
        /// query strings still reach the handler, and as an exact AbsolutePath match in
        /// IsTargetPost.
        /// </summary>
        private const string Endpoint = "/ad/api/pmc/v1/uni-promotion/ad/update_uni_promotion_roi";
        /// <summary>
        /// Keyed weakly on the CoreWebView2, so each view gets one audit object and one event
        /// handler, and repeated Start calls reuse them.
        /// </summary>
        private static readonly ConditionalWeakTable<CoreWebView2, WebTargetRoiNetworkAudit> Observers = new ConditionalWeakTable<CoreWebView2, WebTargetRoiNetworkAudit>();
        /// <summary>
        /// Set only by the first Start for a given view; a later Start with a different path still
        /// writes to this one.
        /// </summary>
        private readonly string path;
        /// <summary>
        /// Stays null until the first Start, so Observe ignores matching requests that arrive
        /// before any operation has begun.
        /// </summary>
        private string operation;
        private int posts;
        /// <summary>
        /// Set when writing a post record throws; Complete treats that as a failed count check.
        /// </summary>
        private bool logFailed;
        /// <summary>
        /// Serialises Observe, which runs from the WebView2 event, with Start and Complete.
        /// </summary>
        private readonly object gate = new object();

        private WebTargetRoiNetworkAudit(string path) { this.path = path; }

        internal static WebTargetRoiNetworkAudit Start(CoreWebView2 core, string path)
        {
            if (core == null) throw new InvalidOperationException("请求计数器未就绪，本次未提交。");
            // The factory runs only when this view has no audit yet; it adds the filter and
            // subscribes the handler exactly once.
            var audit = Observers.GetValue(core, key =>
            {
                var created = new WebTargetRoiNetworkAudit(path);
                key.AddWebResourceRequestedFilter(
                    "https://qianchuan.jinritemai.com" + Endpoint + "*",
                    CoreWebView2WebResourceContext.All);
                // The handler captures this instance for the view's lifetime and is never
                // unsubscribed.
                key.WebResourceRequested += (sender, e) => created.Observe(e.Request.Method, e.Request.Uri);
                return created;
            });
            lock (audit.gate) {
                // Each Start opens a new operation id and resets the counters, so records from
                // earlier operations are not counted.
                audit.operation = Guid.NewGuid().ToString("N");
                audit.posts = 0;
                audit.logFailed = false;
                // If this write throws, the exception leaves Start after the reset has already
                // happened.
                audit.Write("begin");
            }
            return audit;
        }

        /// <summary>
        /// Requires POST (any case), an absolute https URI on the fixed host with the default port,
        /// and this exact path. A query string still passes, because AbsolutePath excludes it, but
        /// an http URL or an explicit :8443 fails.
        /// </summary>
        internal static bool IsTargetPost(string method, string url)
        {
            Uri uri;
            return string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(url, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && uri.Host == "qianchuan.jinritemai.com"
                && uri.IsDefaultPort
                && uri.AbsolutePath == Endpoint;
        }

        private void Observe(string method, string url)
        {
            // The WebView2 filter also lets GET and other methods through, so each request is
            // checked again here.
            if (!IsTargetPost(method, url)) return;
            lock (gate) {
                if (operation == null) return;
                posts++;
                // The second and later POSTs are logged as duplicates. A write failure is only
                // recorded here so that the exception does not escape the event handler.
                try { Write(posts > 1 ? "duplicate-post-observed" : "post-observed"); }
                catch { logFailed = true; }
            }
        }

        /// <summary>
        /// Always logs the outcome. It throws only for a verified readback whose count is off:
        /// posts = 2, or posts = 0, or a failed log write. An unverified readback logs and returns.
        /// </summary>
        internal void Complete(bool verified)
        {
            lock (gate) {
                Write(verified ? "readback-verified" : "readback-unverified");
                if (verified && (posts != 1 || logFailed))
                    throw new InvalidOperationException("平台回读已完成，但请求次数核查未通过，请先核对实际值及诊断记录，不要重复提交。");
            }
        }

        /// <summary>
        /// Holds no lock itself; every caller already holds gate, so the posts and operation values
        /// written match the current state.
        /// </summary>
        private void Write(string stage)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // One JSON object per line holding a UTC round-trip timestamp, the operation id, the
            // stage and the running POST count.
            var payload = new JavaScriptSerializer().Serialize(new {
                at = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                operation,
                stage,
                posts,
                observer = "WebView2.WebResourceRequested"
            });
            // UTF-8 without a byte-order mark, so the file stays plain JSON lines.
            File.AppendAllText(path, payload + Environment.NewLine, new UTF8Encoding(false));
        }
    }

    // 只有在平台明确告诉当前切片可以指定目标 ROI 时允许提交。
    // 不从页面文本、标题、布局或计划数量推断按钮是否应显示。
    internal sealed class WebTargetRoiInput
    {
        public string AccountKey;
        public string AdvertiserId;
        public string PlanId;
        /// <summary>
        /// ExpectedValue and ExpectedEnabled hold what the confirmation showed, and ValidatePlan
        /// compares them with the live plan. Value is the new target.
        /// </summary>
        public decimal ExpectedValue;
        public decimal Value;
        public bool ExpectedEnabled;
    }

    internal static class WebTargetRoiSafety
    {
        /// <summary>
        /// Accepts only a JSON object with exactly these six keys, matched case-sensitively. An
        /// extra or missing key, or an expectedEnabled that is not a JSON boolean, is rejected
        /// before any field is read.
        /// </summary>
        internal static WebTargetRoiInput Parse(string json)
        {
            var root = new JavaScriptSerializer().DeserializeObject(json ?? "") as System.Collections.Generic.Dictionary<string, object>;
            var names = new[] { "accountKey", "advertiserId", "planId", "expectedValue", "value", "expectedEnabled" };
            if (root == null || root.Count != names.Length || names.Any(k => !root.ContainsKey(k)) ||
                !(root["expectedEnabled"] is bool)) throw new InvalidOperationException("目标 ROI 确认信息不完整，请重新打开确认条。");
            var item = new WebTargetRoiInput {
                AccountKey = root["accountKey"] as string,
                AdvertiserId = root["advertiserId"] as string,
                PlanId = root["planId"] as string,
                ExpectedEnabled = (bool)root["expectedEnabled"]
            };
            // AccountKey must be non-blank and at most 80 characters; both ids must be 6–32 ASCII
            // digits.
            if (string.IsNullOrWhiteSpace(item.AccountKey) ||
                item.AccountKey.Length > 80 ||
                !System.Text.RegularExpressions.Regex.IsMatch(item.AdvertiserId ?? "", @"^\d{6,32}$") ||
                !System.Text.RegularExpressions.Regex.IsMatch(item.PlanId ?? "", @"^\d{6,32}$") ||
                !DecimalValue(root["expectedValue"], out item.ExpectedValue) ||
                !DecimalValue(root["value"], out item.Value))
                throw new InvalidOperationException("目标 ROI 确认参数无效，本次没有提交。");
            return item;
        }
        /// <summary>
        /// Parses the invariant text with only a decimal point allowed, so signs, exponents,
        /// separators and whitespace fail. The value must lie between 0.01 and 10000 with at most
        /// two decimals: 2.5 passes, while 2.555 and "1e3" fail.
        /// </summary>
        private static bool DecimalValue(object value, out decimal result) =>
            decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out result) &&
            result >= 0.01M && result <= 10000M && decimal.Round(result, 2) == result;

        /// <summary>
        /// Checks in order: the same plan id, the plan being ready, then the platform target and
        /// delivery state still equal what the confirmation saw. Readiness guarantees that
        /// DeliveryEnabled has a value before .Value is read.
        /// </summary>
        internal static void ValidatePlan(PlanRow row, WebTargetRoiInput input)
        {
            if (row == null || input == null || row.PlanId != input.PlanId)
                throw new InvalidOperationException("当前计划已变化，请重新选择计划并打开确认条；本次没有提交。");
            string reason = PlanReadinessError(row);
            if (!string.IsNullOrEmpty(reason)) throw new InvalidOperationException(reason);
            if (row.TargetRoi != input.ExpectedValue || row.DeliveryEnabled.Value != input.ExpectedEnabled)
                throw new InvalidOperationException("平台目标 ROI 或投放状态已变化，请同步后重新确认；本次没有提交。");
        }

        /// <summary>
        /// Returns the first failing check's message, in the order shown; an empty string means the
        /// plan is ready to edit.
        /// </summary>
        internal static string PlanReadinessError(PlanRow row)
        {
            if (row == null || !row.DataValidated) return "当前计划尚未完成平台校验，请等待同步完成后重新打开确认条；本次没有提交。";
            if (!row.HasTargetRoi || row.TargetRoi <= 0) return "平台未返回有效的目标 ROI，请刷新计划后重试；本次没有提交。";
            if (row.DeepExternalAction <= 0) return "计划转化目标尚未核实，请刷新计划；仍失败请导出诊断，本次没有提交。";
            if (!row.CanEditTargetRoi) return "千川当前未开放此计划的目标 ROI 修改，请到千川核对修改权限后刷新计划；本次没有提交。";
            if (row.OverallRoiCostItems == null) return "计划 ROI 成本口径未读取完整，请刷新计划；仍失败请导出诊断，本次没有提交。";
            if (!row.DeliveryEnabled.HasValue) return "计划投放状态尚未核实，请刷新计划确认是暂停还是投放中；本次没有提交。";
            if (row.Budget <= 0) return "计划日预算尚未核实，请刷新计划；仍失败请导出诊断，本次没有提交。";
            return string.Empty;
        }

        /// <summary>
        /// Account and state flags take priority over the plan checks, so for example a creator
        /// account reports that reason even when the plan is also not ready.
        /// </summary>
        internal static string DisplayBlockReason(
            PlanRow row, bool revalidating, bool creator, bool bound,
            bool pendingBinding, bool cooldown, bool verificationPending)
        {
            if (creator) return "达人账户暂不支持此修改入口，请在对应商家账户中查看计划；本次没有提交。";
            if (!bound || pendingBinding) return "千川广告账户尚未确认，请先完成账户选择并同步计划；本次没有提交。";
            if (verificationPending) return "上次调整结果尚未确认，请先同步核对千川实际值，不要重复提交。";
            if (revalidating) return "账户或计划的实时状态尚未校验完成，请等待同步完成后重新打开确认条；本次没有提交。";
            return PlanReadinessError(row);
        }

        /// <summary>
        /// Compares the plan before the submit with the readback. before.DeliveryEnabled must be
        /// known, and the cost items must match element by element in order; ReadCostItems sorts
        /// them, so equal sets compare equal.
        /// </summary>
        internal static void VerifyUnchanged(PlanRow before, PlanRow after)
        {
            if (after == null || before.PlanId != after.PlanId || before.Budget != after.Budget ||
                before.SmartBidType != after.SmartBidType || before.DeliveryType != after.DeliveryType ||
                !before.DeliveryEnabled.HasValue || before.DeliveryEnabled != after.DeliveryEnabled ||
                before.DeepExternalAction != after.DeepExternalAction || after.OverallRoiCostItems == null ||
                !System.Linq.Enumerable.SequenceEqual(before.OverallRoiCostItems, after.OverallRoiCostItems))
                throw new InvalidOperationException("回查发现预算、出价方式、投放状态或成本口径变化，不能确认本次操作安全；页面保留原值，请到千川核对，不会自动重发。");
        }

        // 提交请求只执行这个函数里的一次调用，随后回查平台实际值。
        internal static async System.Threading.Tasks.Task<PlanRow> SubmitOnceAndVerifyAsync(
            Func<System.Threading.Tasks.Task> submit, Func<System.Threading.Tasks.Task<PlanRow>> read, PlanRow before, decimal value)
        {
            // A submit exception does not stop the readback, since the request may still have
            // reached the server; only the exception type name is kept for the message.
            string submitNote = string.Empty;
            try { await submit(); } catch (Exception e) { submitNote = "（提交异常：" + e.GetType().Name + "）"; }
            PlanRow readback;
            // A failed read is wrapped and rethrown; the submit is never retried.
            try { readback = await read(); }
            catch (Exception e) {
                throw new InvalidOperationException("目标 ROI 回查失败：" + e.GetType().Name + submitNote +
                    "；页面保留原值，不会自动重发。", e);
            }
            // Success needs a validated readback of the same plan whose target equals value
            // exactly. The message quotes the platform's value only when the readback is for that
            // plan.
            if (readback == null || !readback.DataValidated || !readback.HasTargetRoi ||
                readback.PlanId != before.PlanId || readback.TargetRoi != value)
                throw new InvalidOperationException("目标 ROI 修改未确认：" +
                    (readback != null && readback.HasTargetRoi && readback.PlanId == before.PlanId
                        ? "平台当前值为 " + readback.TargetRoi.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                        : "未能读取该计划最新值") +
                    submitNote + "；页面保留原值，请先同步核实，不会自动重发。");
            // Runs only after the value matched, so a correct target with a changed budget or cost
            // items still fails.
            VerifyUnchanged(before, readback);
            return readback;
        }
    }
}
