/*
 * Keeps one account's list of plans, split across three delivery modes, and refreshes it one mode
 * at a time. FetchAllAsync runs FetchModeAsync for every mode at once. Each run pulls pages
 * through a caller-supplied delegate and throws on inconsistent paging. An optional callback
 * reports each mode's list as soon as that mode finishes. CommitMode swaps in a mode's list only
 * if it is newer than the last accepted one and passes validation. Plans are readable only while
 * their mode was verified on the current calendar day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto {
 internal sealed class OneCutLivePlanCatalog {
  internal string AccountId, AdvertiserId; internal DateTime BindingConfirmedAt, CompletedAt;
  internal IList<OneCutPlanOption> Plans = new List<OneCutPlanOption>();
  /// <summary>
  /// Completion time of the last accepted commit per mode; this gates readability.
  /// </summary>
  private readonly Dictionary<string, DateTime> verifiedAt = new Dictionary<string, DateTime>();
  /// <summary>
  /// Start time of the last accepted commit per mode, used to reject commits that started earlier.
  /// </summary>
  private readonly Dictionary<string, DateTime> requestedAt = new Dictionary<string, DateTime>();
  /// <summary>
  /// Plan id mapped to the time its creation was confirmed, so CommitMode keeps it for two minutes
  /// even if a fetched list lacks it.
  /// </summary>
  private readonly Dictionary<string, DateTime> recentlyCreated = new Dictionary<string, DateTime>();
  /// <summary>
  /// The check compares dates only: a mode verified yesterday at 23:59 is not ready at 00:01 today.
  /// </summary>
  internal bool IsModeReady(string type, DateTime now) { DateTime at; return verifiedAt.TryGetValue(type, out at) && at.Date == now.Date; }
  internal IList<OneCutPlanOption> ReadPlans(DateTime now) { return Plans.Where(plan => IsModeReady(plan.DeliveryType, now)).ToList(); }
  /// <summary>
  /// Also requires the verification time to be no later than now and within maxAge; a zero or
  /// negative maxAge returns nothing.
  /// </summary>
  internal IList<OneCutPlanOption> ReadRecentPlans(DateTime now, TimeSpan maxAge) { return Plans.Where(plan => plan != null && maxAge > TimeSpan.Zero && verifiedAt.TryGetValue(plan.DeliveryType, out DateTime at) && at.Date == now.Date && at <= now && now - at <= maxAge).ToList(); }
  internal bool CommitMode(string type, DateTime started, DateTime completed, IList<OneCutPlanOption> plans) {
   // A commit started before binding confirmation, or completed on a day other than today's system
   // date, is refused.
   if (!OneCutPlanCatalogQuery.DeliveryTypes.Contains(type) || plans == null || started < BindingConfirmedAt || completed.Date != DateTime.Today) return false;
   // Out-of-order results lose: a fetch started at 10:00 that finishes after an accepted 10:05
   // fetch is rejected.
   if (requestedAt.TryGetValue(type, out DateTime current) && started < current) return false;
   // One bad plan or duplicate id rejects the whole list.
   if (plans.Any(plan => plan == null || plan.AccountId != AccountId || plan.DeliveryType != type || !Regex.IsMatch(plan.PlanId ?? "", "^\\d{6,32}$") || string.IsNullOrWhiteSpace(plan.PlanName)) || plans.Select(plan => plan.PlanId).Distinct(StringComparer.Ordinal).Count() != plans.Count) return false;
   // Readable plans of the other modes are carried over, and an id already held by another mode
   // rejects the commit.
   var preserved = ReadPlans(completed).Where(plan => plan.DeliveryType != type).ToList();
   if (preserved.Any(other => plans.Any(plan => plan.PlanId == other.PlanId))) return false;
   // A plan confirmed at 10:00:00 but missing from a list completed at 10:01:30 is kept; at
   // 10:02:00 it is dropped.
   var dayCreations = Plans.Where(plan => plan.DeliveryType == type && recentlyCreated.ContainsKey(plan.PlanId) && completed - recentlyCreated[plan.PlanId] < TimeSpan.FromMinutes(2) && !plans.Any(value => value.PlanId == plan.PlanId)).ToList();
   // The whole list is replaced, so plans of modes not verified today disappear here.
   Plans = preserved.Concat(plans).Concat(dayCreations).ToList();
   requestedAt[type] = started; verifiedAt[type] = completed; if (completed > CompletedAt) CompletedAt = completed; return true;
  }
  internal bool AddConfirmedCreation(OneCutPlanOption plan, DateTime now) {
   // Any older entry with the same id is replaced; if the mode is not ready, the new plan becomes
   // the mode's only entry.
   var plans = ReadPlans(now).Where(value => value.DeliveryType == plan.DeliveryType && value.PlanId != plan.PlanId).ToList();
   // Uses now as both start and completion, so a fetch that started earlier and finishes later is
   // then rejected by the requestedAt check.
   plans.Add(plan); if (!CommitMode(plan.DeliveryType, now, now, plans)) return false;
   recentlyCreated[plan.PlanId] = now; return true;
  }
 }
 internal static class OneCutPlanModeCompletion {
  /// <summary>
  /// If the task faults, the callback is skipped and the exception propagates.
  /// </summary>
  internal static async Task<T> ObserveAsync<T>(Task<T> task, Action<T> completed) { T value = await task; completed(value); return value; }
 }
 internal static class OneCutPlanCatalogQuery {
  internal static readonly string[] DeliveryTypes = { "放量投放", "控成本投放", "乘方投放" };
  internal const int PageSize = 100, QueryTimeoutMilliseconds = 12000;
  internal static Dictionary<string, object> BuildRequest(string advertiser, string deliveryType, int page) {
   // The page range matches the 500-page loop in FetchModeAsync.
   if (!Regex.IsMatch(advertiser ?? "", "^\\d{6,32}$") || !DeliveryTypes.Contains(deliveryType) || page < 1 || page > 500) throw new ArgumentException("计划清单请求范围无效");
   if (deliveryType == "乘方投放") {
    var request = QianchuanMultiplyQuery.BuildRequest(advertiser, DateTime.Today, page, PageSize);
    var modulesParameters = (Dictionary<string, object>)request["Params"]; modulesParameters["NeedRequestOptional"] = false; modulesParameters["Metrics"] = new object[0]; modulesParameters["ListAdsModules"] = new object[0]; modulesParameters["Dimensions"] = new object[0];
    return request;
   }
   // smartBidType is 7 for the first mode and 0 otherwise; the window covers today from midnight
   // to 23:59:59.
   return new Dictionary<string, object> {{"_origin_ajax_",true},{"aavid",advertiser},{"adlabScene",0},{"ad_status_filter_type",0},{"dataSetKey","product_roi2_promotion"},{"mar_goal",1},{"uniPromShopView",1},{"smartBidType",deliveryType=="放量投放"?7:0},{"ad_cost_status",-1},{"page",page},{"page_size",PageSize},{"start_time",DateTime.Today.ToString("yyyy-MM-dd 00:00:00",CultureInfo.InvariantCulture)},{"end_time",DateTime.Today.ToString("yyyy-MM-dd 23:59:59",CultureInfo.InvariantCulture)},{"order_by_field","create_time"},{"order_by_type",2},{"needRequestOptional",false},{"DiscardTotalNum",true},{"listModules",new object[0]},{"metrics",new object[0]}};
  }
  internal static async Task<IList<OneCutPlanOption>> FetchModeAsync(string accountId, string advertiser, string deliveryType, Func<int, Task<QianchuanPlanFetchPageResult>> fetch) {
   var plans = new List<OneCutPlanOption>(); var ids = new HashSet<string>(StringComparer.Ordinal); int? expected = null;
   for (int page = 1; page <= 500; page++) {
    var result = await fetch(page);
    if (result == null || result.HttpStatus < 200 || result.HttpStatus >= 300 || !string.IsNullOrWhiteSpace(result.Error)) throw new InvalidOperationException(deliveryType + "计划清单请求未完成，请稍后刷新");
    if (!QianchuanAccountPacketParser.TryParseOneCutPlanCatalogPage(result.ResponseBody, accountId, advertiser, deliveryType, page, PageSize, out OneCutPlanCatalogPage catalog, out string error)) throw new InvalidOperationException(error);
    // The first reported total is remembered, and any later page reporting a different total
    // aborts the fetch.
    if (catalog.TotalCount.HasValue) { if (expected.HasValue && expected.Value != catalog.TotalCount.Value) throw new InvalidOperationException("查询期间计划数量发生变化，已保留上次计划，请重新刷新"); expected = catalog.TotalCount; }
    foreach (var plan in catalog.Plans) { if (!ids.Add(plan.PlanId)) throw new InvalidOperationException("计划分页包含重复 ID，已保留上次计划"); plans.Add(plan); }
    // On the last page, the collected count must equal the reported total whenever one was given.
    if (!catalog.HasMore) { if (expected.HasValue && plans.Count != expected.Value) throw new InvalidOperationException("计划清单未完整返回，已保留上次计划"); return plans; }
    // An empty page that still claims more is treated as an error instead of paging on.
    if (catalog.Plans.Count == 0) throw new InvalidOperationException("计划清单出现空白中间页，已保留上次计划");
   }
   throw new InvalidOperationException("计划清单超过分页上限，已保留上次计划");
  }
  internal static async Task<IList<OneCutPlanOption>> FetchAllAsync(string accountId, string advertiser, Func<string, int, Task<QianchuanPlanFetchPageResult>> fetch, Action<string, IList<OneCutPlanOption>> modeCompleted = null) {
   // One failing mode faults the whole call, though modeCompleted may already have run for modes
   // that finished.
   var results = await Task.WhenAll(DeliveryTypes.Select(t => OneCutPlanModeCompletion.ObserveAsync(FetchModeAsync(accountId, advertiser, t, page => fetch(t, page)), completedPlans => { if (modeCompleted != null) modeCompleted(t, completedPlans); })));
   var all = results.SelectMany(result => result).ToList();
   if (all.Select(plan => plan.PlanId).Distinct(StringComparer.Ordinal).Count() != all.Count) throw new InvalidOperationException("计划 ID 在不同投放方式中重复，已保留上次计划");
   // Sorted by name, ignoring case, with id as the tiebreak.
   return all.OrderBy(plan => plan.PlanName, StringComparer.CurrentCultureIgnoreCase).ThenBy(plan => plan.PlanId, StringComparer.Ordinal).ToList();
  }
 }
}
