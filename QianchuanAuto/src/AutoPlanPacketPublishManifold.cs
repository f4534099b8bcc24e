/*
 * Supporting types for automated plan publication: one pending publish confirmation keyed by a
 * request id, a short-lived proof that lets a verified existing-plan inventory be reused, retry
 * rules for plan-list page reads, and the building of a product-to-plan inventory from paged
 * account plan lists across three delivery types. Inventory pages go to Add in page order,
 * Complete decides whether the result is verified, and Combine merges the per-type results only
 * when each type is verified. In-flight dedupe and a per-shop manual refresh queue coordinate
 * repeated requests. The remaining classes carry results and errors.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
/// <summary>
/// Holds at most one open confirmation at a time; each Begin must be closed by Resolve with the
/// same RequestId, or by Cancel, before another Begin.
/// </summary>
internal sealed class AutoPlanPublicationDecision {
    TaskCompletionSource<bool> pending;
    internal string RequestId { get; private set; }
    internal bool IsPending { get { return pending != null; } }
    internal Task<bool> Begin() {
        if (pending != null) throw new InvalidOperationException("A publication confirmation is already open.");
        RequestId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps awaiting code from running inside the TrySetResult
        // call in Resolve.
        pending = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return pending.Task;
    }
    /// <summary>
    /// Returns false for a stale or foreign id, such as a reply to a request already resolved or
    /// cancelled, and leaves the open request untouched.
    /// </summary>
    internal bool Resolve(string requestId, bool accepted) {
        if (pending == null || !string.Equals(requestId, RequestId, StringComparison.Ordinal)) return false;
        // State is cleared before the result is set, so a continuation that calls Begin again
        // finds no open request.
        var source = pending; pending = null; RequestId = null;
        source.TrySetResult(accepted);
        return true;
    }
    internal void Cancel() {
        // Rejects the open request as if it were declined; does nothing when none is open.
        if (pending != null) Resolve(RequestId, false);
    }
}

/// <summary>
/// Snapshot of a verified inventory together with the session identity it was read under, so a
/// publish step can reuse a very recent read instead of reading again.
/// </summary>
internal sealed class AutoPlanPublishInventoryProof {
    internal DateTime ReadAt, BindingAt; internal string Advertiser, Shop; internal int AuthenticationBlock;
    internal AutoPlanPacketInventory Inventory;
    internal static AutoPlanPublishInventoryProof Capture(AccountSession session, string advertiser, AutoPlanPacketInventory inventory, DateTime now) {
        // Only verified inventories are captured; null means there is nothing to reuse.
        if (session == null || inventory == null || !inventory.Verified) return null;
        return new AutoPlanPublishInventoryProof { ReadAt = now, BindingAt = session.QianchuanBindingConfirmedAt,
            Advertiser = advertiser, Shop = session.ShopId,
            AuthenticationBlock = session.QianchuanAuthenticationBlockGeneration, Inventory = Copy(inventory) };
    }
    /// <summary>
    /// Returns a fresh copy only when the read is at most 30 seconds old, on the same calendar day
    /// and not in the future. The session's binding time, authentication block generation, shop and
    /// advertiser must all still match, with no inventory error recorded. For example, a read at
    /// 10:00:00 reused at 10:00:31 yields null.
    /// </summary>
    internal AutoPlanPacketInventory TryReuse(AccountSession session, string advertiser, DateTime now) {
        if (session == null || session.IsRetired || session.IsRemovalInProgress ||
            !session.QianchuanBindingConfirmed || Inventory == null || !Inventory.Verified ||
            now.Date != ReadAt.Date || now < ReadAt || (now - ReadAt).TotalSeconds > 30 ||
            BindingAt != session.QianchuanBindingConfirmedAt ||
            AuthenticationBlock != session.QianchuanAuthenticationBlockGeneration ||
            !string.Equals(Shop, session.ShopId, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(advertiser) ||
            !string.Equals(Advertiser, advertiser, StringComparison.Ordinal) ||
            !string.IsNullOrWhiteSpace(session.AutoPlanExistingPlanInventoryLastError)) return null;
        return Copy(Inventory);
    }
    /// <summary>
    /// Rebuilds the inventory through Remember from new plan objects, so callers cannot change the
    /// stored snapshot and ByProductId is recomputed; Error stays at its empty default.
    /// </summary>
    static AutoPlanPacketInventory Copy(AutoPlanPacketInventory source) {
        var copy = new AutoPlanPacketInventory { Verified = source.Verified,
            ReadTransport = source.ReadTransport, CompleteReadStartedAt = source.CompleteReadStartedAt,
            NormalPlanPagesRead = source.NormalPlanPagesRead,
            MultiplyPlanRowsRead = source.MultiplyPlanRowsRead };
        foreach (var plan in source.ByPlanId.Values) copy.Remember(new AutoPlanPacketExistingPlan {
            ProductId = plan.ProductId, PlanId = plan.PlanId, PlanName = plan.PlanName,
            DeliveryType = plan.DeliveryType, DeliveryStatus = plan.DeliveryStatus });
        return copy;
    }
}

internal static class AutoPlanListReadRecovery {
    /// <summary>
    /// Retries on no response, the named fetch errors, status 0, 408, 429 and 5xx; other non-2xx
    /// statuses are final. A 2xx body is retried only when its business message reports a failed
    /// query with a network or try-later hint and mentions no login, verification, permission,
    /// parameter or account issue.
    /// </summary>
    internal static bool ShouldRetry(QianchuanPlanFetchPageResult response) {
        if (response == null) return true;
        if (!string.IsNullOrWhiteSpace(response.Error))
            return response.Error.StartsWith("PAGE_FETCH_FAILED", StringComparison.Ordinal) ||
                response.Error == "PAGE_FETCH_TIMEOUT";
        if (response.HttpStatus == 0 || response.HttpStatus == 408 || response.HttpStatus == 429 || response.HttpStatus >= 500)
            return true;
        if (response.HttpStatus < 200 || response.HttpStatus >= 300) return false;
        var body = AutoPlanPacketContract.ParseDictionary(response.ResponseBody);
        string message;
        // A body that cannot be parsed, or a business success, is not retried.
        if (body == null || AutoPlanPacketContract.IsBusinessSuccess(body, out message)) return false;
        foreach (var durable in new[] { "登录", "验证", "权限", "参数", "账户", "账号" })
            if (message.IndexOf(durable, StringComparison.Ordinal) >= 0) return false;
        return message.IndexOf("查询失败", StringComparison.Ordinal) >= 0 &&
            (message.IndexOf("网络异常", StringComparison.Ordinal) >= 0 ||
             message.IndexOf("稍后重试", StringComparison.Ordinal) >= 0);
    }
    /// <summary>
    /// Makes at most three reads, passing 800 and then 1600 to the supplied delay between them; the
    /// third response is returned whether or not it is retryable.
    /// </summary>
    internal static async Task<QianchuanPlanFetchPageResult> ReadAsync(
            Func<Task<QianchuanPlanFetchPageResult>> read,
            Func<int, CancellationToken, Task> delay,
            CancellationToken cancellationToken) {
        QianchuanPlanFetchPageResult response = null;
        for (int attempt = 0; attempt < 3; attempt++) {
            // Cancellation is checked on both sides of the read, so a cancel during the read
            // discards its result instead of returning it.
            cancellationToken.ThrowIfCancellationRequested();
            response = await read();
            cancellationToken.ThrowIfCancellationRequested();
            if (!ShouldRetry(response) || attempt == 2) return response;
            await delay(attempt == 0 ? 800 : 1600, cancellationToken);
        }
        return response;
    }
    /// <summary>
    /// Builds a user-facing reason. It uses the transport error if there is one; on a business
    /// failure, the HTTP status plus the body's status_code and message, e.g. "HTTP 200，业务码 …";
    /// otherwise just the HTTP status.
    /// </summary>
    internal static string DescribeFailure(QianchuanPlanFetchPageResult response) {
        if (response == null) return "页面请求未启动";
        if (!string.IsNullOrWhiteSpace(response.Error)) return response.Error;
        var body = AutoPlanPacketContract.ParseDictionary(response.ResponseBody);
        string message;
        if (body != null && !AutoPlanPacketContract.IsBusinessSuccess(body, out message))
            return "HTTP " + response.HttpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                "，业务码 " + AutoPlanPacketContract.TextValue(AutoPlanPacketContract.Value(body, "status_code")) +
                "：" + message;
        return "HTTP " + response.HttpStatus.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

internal sealed class AutoPlanPacketIdentity { public string BoundUserId { get; set; } public string CreativeSource { get; set; } public bool SupportMall { get; set; } }

internal sealed class AutoPlanPacketExistingPlan { public string PlanId { get; set; } public string PlanName { get; set; } public string DeliveryType { get; set; } public string DeliveryStatus { get; set; } public string ProductId { get; set; } }
/// <summary>
/// Existing plans indexed two ways; Verified stays false until a complete read sets it.
/// </summary>
internal sealed class AutoPlanPacketInventory {
    public bool Verified { get; set; }
    public DateTime CompleteReadStartedAt { get; set; }
    public string Error { get; set; }
    public string ReadTransport { get; set; }
    public int NormalPlanPagesRead { get; set; }
    public int MultiplyPlanRowsRead { get; set; }
    public Dictionary<string, AutoPlanPacketExistingPlan> ByProductId { get; private set; }
    public Dictionary<string, AutoPlanPacketExistingPlan> ByPlanId { get; private set; }
    public AutoPlanPacketInventory() { Error = string.Empty; ReadTransport = "page-fetch"; ByPlanId = new Dictionary<string, AutoPlanPacketExistingPlan>(StringComparer.Ordinal); ByProductId = new Dictionary<string, AutoPlanPacketExistingPlan>(StringComparer.Ordinal); }
    /// <summary>
    /// Plans without a stable product id are dropped. ByPlanId keys pair the plan id with the
    /// product id, so one plan linked to two products gives two entries.
    /// </summary>
    public void Remember(AutoPlanPacketExistingPlan plan) {
        if (plan == null || !AutoPlanPacketContract.IsStableId(plan.ProductId)) return;
        if (AutoPlanPacketContract.IsStableId(plan.PlanId))
            ByPlanId[plan.PlanId + "\n" + plan.ProductId] = plan;
        AutoPlanPacketExistingPlan current;
        // For each product the first plan seen is kept, except that a 乘方投放 plan replaces a plan of
        // another type; otherwise a blank name, type or status on the kept plan is filled from the
        // new one.
        if (!ByProductId.TryGetValue(plan.ProductId, out current)) { ByProductId[plan.ProductId] = plan; return; }
        if (plan.DeliveryType == "乘方投放" && current.DeliveryType != "乘方投放") { ByProductId[plan.ProductId] = plan; return; }
        // These fills change the kept object itself, which may also be an entry in ByPlanId.
        if (string.IsNullOrWhiteSpace(current.PlanName) && !string.IsNullOrWhiteSpace(plan.PlanName)) current.PlanName = plan.PlanName;
        if (string.IsNullOrWhiteSpace(current.DeliveryType) && !string.IsNullOrWhiteSpace(plan.DeliveryType)) current.DeliveryType = plan.DeliveryType;
        if (string.IsNullOrWhiteSpace(current.DeliveryStatus) && !string.IsNullOrWhiteSpace(plan.DeliveryStatus)) current.DeliveryStatus = plan.DeliveryStatus;
    }
}

/// <summary>
/// Builds one delivery type's plan list page by page. Pages must arrive as 1, 2, 3 and so on, and
/// any inconsistency leaves an Error that blocks verification in Complete.
/// </summary>
internal sealed class AutoPlanAccountInventoryPages {
    internal readonly AutoPlanPacketInventory Inventory = new AutoPlanPacketInventory { ReadTransport = "account-plan-sync" };
    readonly HashSet<string> planIds = new HashSet<string>(StringComparer.Ordinal);
    int nextPage = 1; int? expectedCount; bool reachedLastPage;
    /// <summary>
    /// Maps each row's plan id through goodsMap to an array of dictionaries that carry an "id". A
    /// row without links, or any invalid id, marks the page unverified, but the remaining rows are
    /// still recorded.
    /// </summary>
    internal static AutoPlanPacketInventory ReadPage(QianchuanPlanListSnapshot page, Dictionary<string, object> goodsMap) {
        var inventory = new AutoPlanPacketInventory { Verified = true, ReadTransport = "account-plan-sync" };
        foreach (var row in page.Rows) {
            object ids; var values = goodsMap != null && goodsMap.TryGetValue(row.PlanId, out ids) ? ids as object[] : null;
            if (values == null || values.Length == 0) { inventory.Verified = false; inventory.Error = "计划列表缺少商品 ID 关联，暂不能确认未创建的商品。"; continue; }
            foreach (var value in values) {
                var d = value as Dictionary<string, object>; object id; object raw = d != null && d.TryGetValue("id", out id) ? id : null;
                // Floating-point values are treated as missing: they become empty and fail
                // IsStableId.
                var productId = raw == null || raw is double || raw is float || raw is decimal ? string.Empty
                    : Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture).Trim();
                if (!AutoPlanPacketContract.IsStableId(productId) ||
                    !AutoPlanPacketContract.IsStableId(row.PlanId)) {
                    inventory.Verified = false; inventory.Error = "计划列表的商品或计划 ID 无效，需重新核实关联。"; continue;
                }
                inventory.Remember(new AutoPlanPacketExistingPlan { ProductId = productId, PlanId = row.PlanId,
                    PlanName = row.PlanName, DeliveryType = row.DeliveryType, DeliveryStatus = row.DeliveryStatus });
            }
        }
        return inventory;
    }
    internal void Add(QianchuanPlanListSnapshot page) {
        // A skipped, repeated or after-last page is not counted, and nextPage does not advance.
        if (page == null || page.Page != nextPage || reachedLastPage) { Inventory.Error = "计划分页不连续，未认证为完整计划列表。"; return; }
        nextPage++;
        // Only pages that report an exact total are compared, so a change in the total between
        // pages is caught.
        if (page.HasExactTotalCount) {
            if (expectedCount.HasValue && expectedCount.Value != page.TotalCount) Inventory.Error = "计划总数在同步期间变化，需重新核实。";
            expectedCount = page.TotalCount;
        }
        foreach (var row in page.Rows) if (!planIds.Add(row.PlanId)) Inventory.Error = "计划分页包含重复计划 ID。";
        if (page.Rows.Count == 0 && page.Page < page.TotalPage) Inventory.Error = "计划分页提前返回空页，尚未读取完整。";
        if (page.ProductPlanInventory == null || !page.ProductPlanInventory.Verified) Inventory.Error = page.ProductPlanInventory == null ? "计划列表缺少商品关联核实结果。" : page.ProductPlanInventory.Error;
        if (page.ProductPlanInventory != null) foreach (var plan in page.ProductPlanInventory.ByPlanId.Values) Inventory.Remember(plan);
        // Pages of the multiply type add their row count; pages of other types each count as one
        // page.
        if (page.DeliveryType == "乘方投放") Inventory.MultiplyPlanRowsRead += page.Rows.Count; else Inventory.NormalPlanPagesRead++;
        reachedLastPage = page.Page >= page.TotalPage;
    }
    /// <summary>
    /// Verified requires reaching the last page, a distinct plan id count equal to the last
    /// reported total, and no error from any page.
    /// </summary>
    internal void Complete() {
        if (!reachedLastPage || (expectedCount.HasValue && expectedCount.Value != planIds.Count))
            Inventory.Error = "计划分页或总数尚未核实完整。";
        Inventory.Verified = reachedLastPage && string.IsNullOrEmpty(Inventory.Error);
    }
    /// <summary>
    /// Needs exactly one successful, verified result for each of the three delivery types. The
    /// first missing, duplicate or failed result ends the merge with its error and Verified left
    /// false; otherwise plans and counters are summed.
    /// </summary>
    internal static AutoPlanPacketInventory Combine(QianchuanPlanModeFetchResult[] modes) {
        var combined = new AutoPlanPacketInventory { ReadTransport = "account-plan-sync" };
        var missing = new HashSet<string>(new[] { "放量投放", "控成本投放", "乘方投放" }, StringComparer.Ordinal);
        foreach (var result in modes ?? new QianchuanPlanModeFetchResult[0]) {
            if (result == null || !missing.Remove(result.DeliveryType) ||
                !result.Success || !result.ProductPlanPages.Inventory.Verified) {
                combined.Error = result == null ? "计划同步结果缺失。" :
                    AutoPlanPacketContract.FirstNonEmpty(new[] { result.Error, result.ProductPlanPages.Inventory.Error, "计划类型尚未完整核实。" });
                return combined;
            }
            foreach (var plan in result.ProductPlanPages.Inventory.ByPlanId.Values) combined.Remember(plan);
            combined.NormalPlanPagesRead += result.ProductPlanPages.Inventory.NormalPlanPagesRead;
            combined.MultiplyPlanRowsRead += result.ProductPlanPages.Inventory.MultiplyPlanRowsRead;
        }
        // With null or empty modes all three types remain missing, so the result is unverified.
        combined.Verified = missing.Count == 0;
        if (!combined.Verified) combined.Error = "仍有计划类型尚未完成同步。";
        return combined;
    }
    /// <summary>
    /// True only while the session is live and bound, the advertiser id is stable and still
    /// current, the binding time is unchanged, and day falls on today.
    /// </summary>
    internal static bool ScopeMatches(AccountSession session, string advertiser,
            string currentAdvertiser, DateTime binding, DateTime day) {
        return session != null && !session.IsRetired && session.QianchuanBindingConfirmed &&
            AutoPlanPacketContract.IsStableId(advertiser) &&
            string.Equals(advertiser, currentAdvertiser, StringComparison.Ordinal) &&
            session.QianchuanBindingConfirmedAt == binding && day.Date == DateTime.Today;
    }
}

/// <summary>
/// Joins concurrent calls with the same key onto one running work item. The entry is removed when
/// the work ends, so the next call after that starts new work.
/// </summary>
internal sealed class AutoPlanInventoryFlights {
    readonly Dictionary<string, Task<bool>> flights = new Dictionary<string, Task<bool>>(StringComparer.Ordinal);
    /// <summary>
    /// The suffix keeps manual refreshes apart from automatic runs with the same key, while
    /// concurrent manual calls still join each other.
    /// </summary>
    internal Task<bool> RunFreshAsync(string key, Func<Task<bool>> work) { return RunAsync(key + "|manual", work); }
    internal async Task<bool> RunAsync(string key, Func<Task<bool>> work) {
        Task<bool> existing;
        if (flights.TryGetValue(key, out existing)) return await existing;
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        flights[key] = completion.Task;
        // A failure reaches both the starter, through the rethrow, and any joined callers, through
        // the shared task.
        try { bool result = await work(); completion.TrySetResult(result); return result; }
        catch (Exception error) { completion.TrySetException(error); throw; }
        finally { flights.Remove(key); }
    }
}

/// <summary>
/// Pending manual refresh commands for one shop; commands for a previous shop are dropped when
/// another shop enqueues or takes.
/// </summary>
internal sealed class AutoPlanManualRefreshQueue {
    string shopKey = string.Empty;
    readonly HashSet<string> commands = new HashSet<string>(StringComparer.Ordinal);
    internal void Enqueue(string shop, string command) { if (shopKey != shop) commands.Clear(); shopKey = shop; commands.Add(command); }
    internal bool Contains(string shop, string command) { return shopKey == shop && commands.Contains(command); }
    internal void Remove(string shop, string command) { if (shopKey == shop) commands.Remove(command); }
    internal string TakeNext(string shop) {
        if (shopKey != shop) { commands.Clear(); return string.Empty; }
        // Plan status refresh is taken before product refresh; other command names are never
        // returned here.
        foreach (var command in new[] { "refreshPlanStatuses", "refreshProducts" }) if (commands.Remove(command)) return command;
        return string.Empty;
    }
}

internal sealed class AutoPlanPacketEligibility {
    public bool Verified { get; set; }
    public string Error { get; set; }
    public HashSet<string> ProductIds { get; private set; }
    public Dictionary<string, SharedProductRecord> Products { get; private set; }
    public AutoPlanPacketEligibility() { Error = string.Empty; ProductIds = new HashSet<string>(StringComparer.Ordinal); Products = new Dictionary<string, SharedProductRecord>(StringComparer.Ordinal); }
}

internal sealed class AutoPlanPacketResponse {
    public int HttpStatus { get; set; }
    public string Body { get; set; }
    public string Error { get; set; }
    public string Transport { get; set; }
    public string Stage { get; set; }
    public string Diagnostic { get; set; }
    public bool? RequestDispatched { get; set; }
    /// <summary>
    /// A body of only whitespace counts as no body.
    /// </summary>
    public bool HasBody { get { return !string.IsNullOrWhiteSpace(Body); } }
}

/// <summary>
/// The message states that preparation failed and no plan was sent, followed by the inner message.
/// </summary>
internal sealed class AutoPlanPreparationException : InvalidOperationException {
    internal AutoPlanPreparationException(Exception inner) : base("发布准备失败，计划未发送：" + inner.Message, inner) { }
}
internal sealed class AutoPlanJournalException : IOException {
    internal AutoPlanJournalException(string message) : base(message) { }
}

internal sealed class AutoPlanPacketCreateResult {
    public bool Success { get; set; }
    public bool ResultUnknown { get; set; }
    public string ErrorCode { get; set; }
    public string Message { get; set; }
    public string OrderId { get; set; }
    public string AdId { get; set; }
}

internal sealed class AutoPlanPauseResult {
    public AutoPlanPacketExistingPlan Plan;
    public bool Confirmed;
    public string Error;
    public int Writes;
    public int Reads;
}
}
