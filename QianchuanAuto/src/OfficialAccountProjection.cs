/*
 * Builds the display model for officially authorized advertiser accounts. MergeWithLocalRoi copies
 * a state map and adds or updates one row per session account with today's spend, GMV, balance and
 * plan status. It then recomputes totals and profit metrics and, when a session account is
 * selected, lists that account's plans. Plan amounts pass through VerifiedPlanMoney, which shows a
 * figure only when a fresh amount policy lists the field with the expected unit, and otherwise
 * shows "—". Break-even ROI values come from a local settings map keyed by LocalRoiKey, after
 * WithLegacyRoiAliases folds session-keyed entries into those keys. "Today" is the UTC+8 date
 * derived from DateTime.UtcNow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace QianchuanAuto {
internal static class OfficialAccountProjection {
 /// <summary>
 /// With a parseable fetched_at, the row is usable unless that time is more than one minute in the
 /// future. Without one, a cached or stale flag of True rejects it. A null row is never usable.
 /// </summary>
 internal static bool CacheUsable(Dictionary<string,object> row){if(row==null)return false;DateTimeOffset f;if(DateTimeOffset.TryParse(OfficialJson.Text(row,"fetched_at"),out f))return f<=DateTimeOffset.UtcNow.AddMinutes(1);return OfficialJson.Text(row,"cached")!="True"&&OfficialJson.Text(row,"stale")!="True";}
 /// <summary>
 /// Parses with the invariant culture and float style, so "1.5" and "1e3" parse but "1,5" does not.
 /// Unparsable input gives null rather than zero, so callers can tell a missing value from a real
 /// zero.
 /// </summary>
 internal static decimal? Number(Dictionary<string,object> row,string key){decimal v;return decimal.TryParse(OfficialJson.Text(row,key),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out v)?v:(decimal?)null;}
 /// <summary>
 /// Formats with two decimals and invariant separators, e.g. 1234.5 → "1,234.50". Null becomes the
 /// dash used for every unavailable amount here.
 /// </summary>
 private static string Money(decimal? v){return v.HasValue?v.Value.ToString("N2",System.Globalization.CultureInfo.InvariantCulture):"—";}
 /// <summary>
 /// Skips missing or unparsable values and returns null only when no row has a number. For example,
 /// 10, missing and 2.5 sum to 12.5.
 /// </summary>
 private static decimal? Sum(IEnumerable<Dictionary<string,object>> rows,string key){var values=rows.Select(r=>Number(r,key)).Where(v=>v.HasValue).ToArray();return values.Length>0?values.Sum(v=>v.Value):(decimal?)null;}

 /// <summary>
 /// Takes the first non-blank of the three name keys in order, else a fixed placeholder name.
 /// </summary>
 private static string Name(Dictionary<string,object> r){foreach(var key in new[]{"advertiser_name","name","account_name"}){var v=OfficialJson.Text(r,key);if(!string.IsNullOrWhiteSpace(v))return v;}return "未命名账户";}

 /// <summary>
 /// Returns "—" unless every gate passes: a recent policy, matching schema, scope and revision, a
 /// goods-video plan, and an allowed field the policy lists as verified with the right unit.
 /// Callers pass DateTime.UtcNow, so received must be UTC too.
 /// </summary>
 internal static string VerifiedPlanMoney(Dictionary<string,object> plan,Dictionary<string,object> policy,DateTime received,string field,DateTime now){
  // A received time after now is rejected, not treated as fresh. With received 12:00:00 and now
  // 12:01:00, the gap is exactly 60 s, so it is rejected.
  if(policy==null||now<received||now-received>=TimeSpan.FromSeconds(60))return "—";
  // schema_version must be neither a string nor a bool, so a policy sending "1" as text fails here
  // even though its text would match below.
  object schemaValue;object revisionObject;if(!policy.TryGetValue("schema_version",out schemaValue)||schemaValue is string||schemaValue is bool||!policy.TryGetValue("revision",out revisionObject)||!(revisionObject is string))return "—";
  string schema=OfficialJson.Text(policy,"schema_version"),scope=OfficialJson.Text(policy,"scope"),revision=OfficialJson.Text(policy,"revision");
  if(schema!="1"||scope!="PRODUCT_UNI_PLAN"||string.IsNullOrWhiteSpace(revision))return "—";
  if(OfficialJson.Text(plan,"marketing_goal")!="VIDEO_PROM_GOODS")return "—";
  // Budget mode is checked only for the daily budget; other fields skip this test.
  if(field=="daily_budget"&&OfficialJson.Text(plan,"budget_mode")!="BUDGET_MODE_DAY")return "—";
  if(!new[]{"daily_budget","spend","gmv","net_gmv","cpa","estimated_profit","orders"}.Contains(field))return "—";
  // A plain string is excluded because a string is itself enumerable as characters.
  object fieldsValue;if(!policy.TryGetValue("verified_fields",out fieldsValue)||!(fieldsValue is System.Collections.IEnumerable)||fieldsValue is string)return "—";
  var verifiedFields=((System.Collections.IEnumerable)fieldsValue).Cast<object>().ToArray();
  // One non-string entry voids the whole list, not just that entry.
  if(verifiedFields.Any(v=>!(v is string)))return "—";
  if(!verifiedFields.Any(v=>v is string&&(string)v==field))return "—";
  // The policy's unit must be count for orders and yuan for every money field.
  if(OfficialJson.Text(OfficialJson.Object(policy,"units"),field)!=(field=="orders"?"count":"yuan"))return "—";
  // Orders must be a whole number from 0 to 2^53−1 and print without decimals. "12.0" gives "12",
  // while "3.5" or "-1" gives "—".
  if(field=="orders"){var o=Number(plan,field);return o.HasValue&&o.Value>=0&&o.Value<=9007199254740991m&&decimal.Truncate(o.Value)==o.Value?o.Value.ToString("0",System.Globalization.CultureInfo.InvariantCulture):"—";}
  return Money(Number(plan,field));
 }
 /// <summary>
 /// Needs both spend and orders to pass VerifiedPlanMoney. Zero orders gives "—" instead of a
 /// division by zero.
 /// </summary>
 internal static string VerifiedPlanCpa(Dictionary<string,object> plan,Dictionary<string,object> policy,DateTime received,DateTime now){
  if(VerifiedPlanMoney(plan,policy,received,"spend",now)=="—"||VerifiedPlanMoney(plan,policy,received,"orders",now)=="—")return "—";
  var spend=Number(plan,"spend");var orders=Number(plan,"orders");if(!(spend>=0&&orders>0))return "—";
  // Rounds half away from zero before formatting. Spend 100 with 3 orders gives "33.33"; spend
  // 0.125 with 1 order gives "0.13".
  var value=spend/orders;return Money(Math.Round(value.Value,2,MidpointRounding.AwayFromZero));
 }


 /// <summary>
 /// Needs a goods-video plan whose target ROI is tagged as a ratio from ad_info.roi2_goal. A
 /// missing, zero or negative value gives "—", because a comparison with null is false.
 /// </summary>
 internal static string PlanTargetRoi(Dictionary<string,object> plan){if(OfficialJson.Text(plan,"marketing_goal")!="VIDEO_PROM_GOODS"||OfficialJson.Text(plan,"target_roi_unit")!="ratio"||OfficialJson.Text(plan,"target_roi_source")!="ad_info.roi2_goal")return "—";var v=Number(plan,"target_roi");return v>0?Money(v):"—";}

 /// <summary>
 /// The checks run in priority order and the first match wins, so reordering them changes which
 /// message appears.
 /// </summary>
 internal static string EmptyPlanMessage(Dictionary<string,object> plans){
  var availability=OfficialJson.Text(plans,"availability");switch(availability){case "only_overall":return "该账户仅有乘方计划，暂未接入";case "no_uni_or_overall":return "未查询到全域或乘方计划，标准计划未统计";case "type_check_failed":return "全域计划为空，乘方计划查询失败，请稍后重试";}
  if(OfficialJson.Text(plans,"queue_status")=="failed")return "计划暂未加载成功，可点击重试";
  foreach(var key in new[]{"message","status_message","plan_type_status"}){var v=OfficialJson.Text(plans,key);if(v=="仅有乘方计划")return "该账户仅有乘方计划，暂未接入";if(v=="仅有标准计划")return "该账户仅有标准计划，暂未接入";}
  var types=OfficialJson.Object(plans,"plan_types");var u=OfficialJson.Object(types,"uni");var o=OfficialJson.Object(types,"overall");
  // A missing uni count is null and does not equal 0, so this case needs an explicit zero.
  if(OfficialJson.Text(u,"status")=="loaded"&&Number(u,"count")==0&&OfficialJson.Text(o,"status")=="loaded"&&(Number(o,"count")??0)>0)return "暂无全域计划，存在乘方计划（暂未接入）；标准计划未统计";
  if(OfficialJson.Text(plans,"inventory_complete")=="True"&&((Number(plans,"standard_plan_count")??0)>0||(Number(plans,"multiply_plan_count")??0)>0))return "该账户计划为乘方或标准类型，暂未接入";
  // Until the queue reports loaded and a plans collection exists, the account reads as loading.
  if(OfficialJson.Text(plans,"queue_status")!="loaded")return "加载中";
  if(!(plans!=null&&plans.TryGetValue("plans",out object rowsObject)&&rowsObject is System.Collections.IEnumerable&&!(rowsObject is string)))return "加载中";
  // With a complete inventory, only counts of exactly 0 give the no-plans text. Missing counts
  // fall through to the generic text.
  if(OfficialJson.Text(plans,"inventory_complete")=="True"){var total=Number(plans,"total_plan_count");var standard=Number(plans,"standard_plan_count");var multiply=Number(plans,"multiply_plan_count");if(total==0&&standard==0&&multiply==0)return "该账户暂无计划";if((standard??0)>0||(multiply??0)>0)return "该账户计划为乘方或标准类型，暂未接入";}return "暂无全域计划，其他计划类型待确认";
 }

 /// <summary>
 /// Both ids must be 6–32 digits; ("1234567","7654321") becomes "official_adv_1234567|7654321".
 /// Anything else gives the empty string, which finds no setting.
 /// </summary>
 internal static string LocalRoiKey(string advertiser,string plan){return Regex.IsMatch(advertiser??"","^\\d{6,32}$")&&Regex.IsMatch(plan??"","^\\d{6,32}$")?"official_adv_"+advertiser+"|"+plan:"";}
 internal static Dictionary<string,decimal> WithLegacyRoiAliases(Dictionary<string,object> state,Dictionary<string,decimal> settings){return WithLegacyRoiAliases(state,settings,null);}
 /// <summary>
 /// Returns a case-insensitive copy where each setting reachable through an official_adv_ prefix or
 /// a mapped session key is also written under its canonical key. A resolved value is copied back
 /// to every mapped session key; disagreements store -1 under the canonical key.
 /// </summary>
 internal static Dictionary<string,decimal> WithLegacyRoiAliases(Dictionary<string,object> state,Dictionary<string,decimal> settings,Dictionary<string,DateTime> modified){
  var result=settings==null?new Dictionary<string,decimal>(StringComparer.OrdinalIgnoreCase):new Dictionary<string,decimal>(settings,StringComparer.OrdinalIgnoreCase);
  var sessionToOfficial=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  // A session key maps to an advertiser only when its rows carry exactly one distinct valid id and
  // the key is 8–96 safe characters. Ambiguous sessions are left out.
  foreach(var account in OfficialJson.Rows(state,"accounts").Where(r=>OfficialJson.Text(r,"key").StartsWith("session:",StringComparison.Ordinal)).GroupBy(r=>OfficialJson.Text(r,"key").Substring(8),StringComparer.OrdinalIgnoreCase)){
   var ids=account.Select(r=>OfficialJson.Text(r,"advertiserId")).Where(id=>Regex.IsMatch(id,"^\\d{6,32}$")).Distinct().ToArray();
   if(ids.Length==1&&Regex.IsMatch(account.Key,"^[A-Za-z0-9_-]{8,96}$"))sessionToOfficial[account.Key]=ids[0];
  }
  var groups=new Dictionary<string,List<string>>(StringComparer.OrdinalIgnoreCase);
  // Groups "prefix|plan" keys by canonical key. The prefix is either official_adv_ plus an id
  // (matched case-insensitively, 13 characters stripped) or a mapped session key. Other keys are
  // left untouched.
  foreach(var pair in result.ToArray()){var parts=pair.Key.Split('|');if(parts.Length!=2)continue;string advertiser;if(parts[0].StartsWith("official_adv_",StringComparison.OrdinalIgnoreCase))advertiser=parts[0].Substring(13);else if(!sessionToOfficial.TryGetValue(parts[0],out advertiser))continue;var normalized=LocalRoiKey(advertiser,parts[1]);if(normalized=="")continue;List<string> grouped;if(!groups.TryGetValue(normalized,out grouped))groups[normalized]=grouped=new List<string>();grouped.Add(pair.Key);}
  // Only keys carrying the newest modification time are candidates. When no key has a time, all
  // keys compete.
  foreach(var group in groups){DateTime newest=DateTime.MinValue;if(modified!=null)foreach(var key in group.Value){DateTime time;if(modified.TryGetValue(key,out time)&&time>newest)newest=time;}
   var winners=group.Value.Where(key=>newest==DateTime.MinValue||(modified!=null&&modified.TryGetValue(key,out var time)&&time==newest)).ToArray();
   // The canonical key wins outright if it is a candidate; otherwise the candidates must agree.
   // "abcdefgh|1111111"=2.5 and "ijklmnop|1111111"=3.0 on one advertiser with no times resolve to
   // -1.
   var winner=winners.FirstOrDefault(key=>string.Equals(key,group.Key,StringComparison.OrdinalIgnoreCase));var values=winners.Select(key=>result[key]).Distinct().ToArray();var resolved=winner!=null?result[winner]:values.Length==1?values[0]:-1m;result[group.Key]=resolved;if(resolved<0)continue;var advertiser=group.Key.Split('|')[0].Substring(13);
   foreach(var pair in sessionToOfficial.Where(pair=>pair.Value==advertiser))result[pair.Key+"|"+group.Key.Split('|')[1]]=resolved;
  }return result;
 }
 /// <summary>
 /// Only positive values count as set, so the -1 conflict marker and zero both read as unset.
 /// </summary>
 private static decimal? LocalRoi(Dictionary<string,decimal> settings,string advertiser,string plan){decimal roi;return settings!=null&&settings.TryGetValue(LocalRoiKey(advertiser,plan),out roi)&&roi>0?roi:(decimal?)null;}
 /// <summary>
 /// Spend and gmv must verify and spend must be positive. The plan's roi field, held in the
 /// variable gmv, is then compared with the break-even roi: 2.1 against 2.5 is a loss, and 2.5
 /// against 2.5 is a profit.
 /// </summary>
 internal static string LocalProfitStatus(Dictionary<string,object> plan,Dictionary<string,object> policy,DateTime received,decimal? roi){if(VerifiedPlanMoney(plan,policy,received,"spend",DateTime.UtcNow)=="—"||VerifiedPlanMoney(plan,policy,received,"gmv",DateTime.UtcNow)=="—")return "数据不足";var spend=Number(plan,"spend");var gmv=Number(plan,"roi");if((spend??0)<=0||!gmv.HasValue)return "数据不足";if(!roi.HasValue)return "未设置";return gmv<roi.Value?"亏损":"盈利";}
 /// <summary>
 /// Shows active/total counts, where active means status_name is the delivering text. It switches
 /// to profitable/losing counts only when the period is exactly today, some plan has a local roi,
 /// and some plan reached profit or loss. An unusable cache yields no rows.
 /// </summary>
 private static string AccountPlanStatus(OfficialAccountSession session,string advertiser,Dictionary<string,decimal> settings){Dictionary<string,object> data;session.PeriodData.TryGetValue(advertiser,out data);var plans=OfficialJson.Object(data,"plans");var rows=CacheUsable(plans)?OfficialJson.Rows(plans,"plans").ToArray():new Dictionary<string,object>[0];if(plans==null)return session.PlanLoadStates.ContainsKey(advertiser)&&session.PlanLoadStates[advertiser]=="failed"?"暂未获取":"—";if(rows.Length==0)return OfficialJson.Text(plans,"queue_status")=="loaded"?EmptyPlanMessage(plans):(session.PlanLoadStates.ContainsKey(advertiser)&&session.PlanLoadStates[advertiser]=="failed"?"暂未获取":"—");var status="在投 "+rows.Count(p=>OfficialJson.Text(p,"status_name")=="投放中")+" / 共 "+rows.Length;Dictionary<string,object> policy;session.AmountPolicies.TryGetValue(advertiser,out policy);DateTime received;session.AmountPolicyReceived.TryGetValue(advertiser,out received);var states=rows.Select(p=>LocalProfitStatus(p,policy,received,LocalRoi(settings,advertiser,OfficialJson.Text(p,"plan_id")))).ToArray();var date=DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd");if(OfficialJson.Text(data,"start")!=date||OfficialJson.Text(data,"end")!=date||states.All(s=>s=="数据不足"))return status;if(!rows.Any(p=>LocalRoi(settings,advertiser,OfficialJson.Text(p,"plan_id")).HasValue))return status;if(!states.Any(s=>s=="盈利"||s=="亏损"))return status;return states.Count(s=>s=="盈利")+"个盈利 / "+states.Count(s=>s=="亏损")+"个亏损";}
 internal static Dictionary<string,object> Merge(Dictionary<string,object> state,OfficialAccountSession session){return MergeWithLocalRoi(state,session,null);}

 /// <summary>
 /// unsetRoiCount is written first, but profitStatReady is set only if every plan with a local roi
 /// passes verification. A single failing plan keeps the whole account out of the profit totals.
 /// </summary>
 private static void ApplyProfitStatistics(Dictionary<string,object> row,OfficialAccountSession session,string id,Dictionary<string,decimal> settings){
  Dictionary<string,object> data;session.PeriodData.TryGetValue(id,out data);
  var plans=OfficialJson.Object(data,"plans");var today=DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd");
  if(!CacheUsable(plans)||OfficialJson.Text(data,"start")!=today||OfficialJson.Text(data,"end")!=today||OfficialJson.Text(plans,"queue_status")!="loaded")return;
  var allPlans=OfficialJson.Rows(plans,"plans").ToArray();
  row["unsetRoiCount"]=allPlans.Count(p=>!LocalRoi(settings,id,OfficialJson.Text(p,"plan_id")).HasValue);
  Dictionary<string,object> policy;session.AmountPolicies.TryGetValue(id,out policy);DateTime policyReceived;session.AmountPolicyReceived.TryGetValue(id,out policyReceived);
  decimal profit=0;int profitable=0,losing=0;
  // Passing VerifiedPlanMoney means both numbers parsed, so .Value holds. Profit is gmv / roi −
  // spend with banker's rounding: gmv 1000, roi 2.5 and spend 300 give 100.00.
  foreach(var p in allPlans){decimal? roi=LocalRoi(settings,id,OfficialJson.Text(p,"plan_id"));if(!roi.HasValue)continue;if(VerifiedPlanMoney(p,policy,policyReceived,"spend",DateTime.UtcNow)=="—"||VerifiedPlanMoney(p,policy,policyReceived,"gmv",DateTime.UtcNow)=="—")return;string status=LocalProfitStatus(p,policy,policyReceived,roi);if(status!="盈利"&&status!="亏损")continue;decimal? gmv=Number(p,"gmv")/roi.Value;decimal? spend=Number(p,"spend");profit+=Math.Round((gmv-spend).Value,2);if(status=="盈利")profitable++;else losing++;
  }
  row["profitStatReady"]=true;row["profitStatValue"]=profit;row["profitStatCount"]=profitable;row["lossStatCount"]=losing;
 }

 internal static Dictionary<string,object> MergeWithLocalRoi(Dictionary<string,object> state,OfficialAccountSession session,Dictionary<string,decimal> roiSettings){
  // Canonical keys and -1 conflict markers must exist before any lookup below.
  roiSettings=WithLegacyRoiAliases(state,roiSettings);
  // The state and each account row are copied, so assigning row fields below leaves the input maps
  // unchanged.
  var merged=new Dictionary<string,object>(state);var accounts=OfficialJson.Rows(state,"accounts").Select(r=>new Dictionary<string,object>(r)).ToList();
  merged["officialEnabled"]=true;merged["officialWaiting"]=session.Waiting;merged["officialMessage"]=session.Message;merged["officialClosed"]=session.Closed;merged["officialSummaryProgress"]=session.SummaryProgress;merged["officialInitialLoading"]=session.InitialAccountLoading;
  var updated=new List<string>();
  // Rows are matched by advertiserId, and only daily report rows dated today in UTC+8 count.
  foreach(var pair in session.Accounts){string id=pair.Key;var row=accounts.FirstOrDefault(r=>OfficialJson.Text(r,"advertiserId")==id);Dictionary<string,object> today;session.Today.TryGetValue(id,out today);var daily=OfficialJson.Rows(OfficialJson.Object(today,"report"),"daily").ToArray();var date=DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd");daily=daily.Where(r=>OfficialJson.Text(r,"date")==date).ToArray();
   // The time is added to the list before a stale summary rewrites ts, so the list holds
   // timestamps rather than the failure text.
   var spend=Sum(daily,"spend");var gmv=Sum(daily,"gmv");var balance=Number(OfficialJson.Object(OfficialJson.Object(today,"balance"),"amounts"),"account_valid");DateTimeOffset fetched;string ts=DateTimeOffset.TryParse(OfficialJson.Text(today,"fetched_at"),out fetched)?fetched.ToOffset(TimeSpan.FromHours(8)).ToString("MM-dd HH:mm:ss"):"尚未更新";if(today!=null)updated.Add(ts);if(OfficialJson.Text(today,"client_summary_stale")=="True"){ts="更新失败，显示的是 "+(DateTimeOffset.TryParse(OfficialJson.Text(today,"fetched_at"),out fetched)?fetched.ToOffset(TimeSpan.FromHours(8)).ToString("HH:mm"):"上次成功")+" 的数据";}
   // A session account absent from the state gets a new official-only row. Its roi is shown only
   // with positive spend, e.g. 250 / 100 → "2.50".
   if(row==null){row=new Dictionary<string,object>{{"key","official:"+id},{"advertiserId",id},{"name",Name(pair.Value)},{"accountKind","merchant"},{"isOfficialOnly",true},{"loginStatus","登录成功"},{"syncStatus",session.States.ContainsKey(id)?session.States[id]:"排队加载中"},{"binding","官方授权"},{"rawBalance",balance},{"rawSpend",spend},{"rawGmv",gmv},{"balance",Money(balance)},{"spend",Money(spend)},{"gmv",Money(gmv)},{"roi",spend>0&&gmv.HasValue?Money(gmv/spend):"—"},{"orders","—"},{"dataUpdatedAt",ts},{"planStatus",AccountPlanStatus(session,id,roiSettings)},{"action","刷新"},{"actionEnabled",true},{"canRemove",false},{"officialPeriod","今日 · 商品全域推广"}};accounts.Add(row);}
   if(OfficialJson.Text(row,"isOfficialOnly")=="True")row["summaryFailure"]=OfficialJson.Text(today,"client_summary_stale")=="True"?ts:"";string summaryState;session.SummaryStates.TryGetValue(id,out summaryState);row["officialSummaryState"]=summaryState??(today==null?"loading":"loaded");row["officialSummaryNotice"]=summaryState=="failed"?"暂未获取，稍后自动重试":summaryState=="loading"||today==null?"加载中":"";row["hasOfficial"]=true;row["officialId"]=id;row["officialUpdatedAt"]=ts;
   // Plan status, profit statistics and advertiserName are refreshed only on official-only rows.
   if(OfficialJson.Text(row,"isOfficialOnly")=="True")row["planStatus"]=AccountPlanStatus(session,id,roiSettings);if(OfficialJson.Text(row,"isOfficialOnly")=="True")ApplyProfitStatistics(row,session,id,roiSettings);row["officialAccountName"]=Name(pair.Value);if(OfficialJson.Text(row,"isOfficialOnly")=="True")row["advertiserName"]=Name(pair.Value);row["nameStatus"]=OfficialJson.Text(pair.Value,"name_status");
   // Fills shop grouping only when the group is empty and both the shop id and name are present.
   if(string.IsNullOrEmpty(OfficialJson.Text(row,"shopGroupId"))&&!string.IsNullOrEmpty(OfficialJson.Text(pair.Value,"shop_id"))&&!string.IsNullOrEmpty(OfficialJson.Text(pair.Value,"shop_name"))){row["shopGroupId"]=OfficialJson.Text(pair.Value,"shop_id");row["shopGroupName"]=OfficialJson.Text(pair.Value,"shop_name");}
   if(id==session.SelectedId)merged["selectedAccountKey"]=OfficialJson.Text(row,"key");
  }
  merged["accounts"]=accounts;var metrics=new Dictionary<string,object>(OfficialJson.Object(state,"metrics"));
  if(accounts.Any(r=>OfficialJson.Text(r,"isOfficialOnly")=="True"))
  {
   // Totals sum raw fields across all rows ("spend" reads rawSpend) and skip rows without a
   // number.
   foreach(var name in new[]{"balance","spend","gmv"})metrics[name]=Money(Sum(accounts,"raw"+char.ToUpperInvariant(name[0])+name.Substring(1)));
   // ROI needs positive total spend and every row with either raw value to have both. Row A
   // 100/250 plus row B with spend 50 and no gmv gives "—".
   var sp=Sum(accounts,"rawSpend");var gm=Sum(accounts,"rawGmv");metrics["roi"]=sp>0&&gm.HasValue&&accounts.Where(r=>{var rs=Number(r,"rawSpend");var rg=Number(r,"rawGmv");return rs.HasValue||rg.HasValue;}).All(r=>{var rs=Number(r,"rawSpend");var rg=Number(r,"rawGmv");return rs.HasValue&&rg.HasValue;})?Money(gm/sp):"—";foreach(var name in new[]{"balance","spend","gmv"})metrics[name+"Note"]="含官方账户 · 已加载数据";
  }
  // Only rows that passed ApplyProfitStatistics feed today's profit. The note counts those
  // accounts against all accounts and counts plans without a break-even ROI.
  var profitRows=accounts.Where(r=>OfficialJson.Text(r,"profitStatReady")=="True").ToArray();
  decimal profitSum=profitRows.Sum(r=>Number(r,"profitStatValue")??0);
  metrics["todayProfitValue"]=profitSum;metrics["todayProfit"]=profitRows.Length>0?Money(profitSum):"—";
  metrics["profitPlans"]=profitRows.Sum(r=>Number(r,"profitStatCount")??0).ToString();metrics["lossPlans"]=profitRows.Sum(r=>Number(r,"lossStatCount")??0).ToString();
  var unsetTotal=accounts.Sum(r=>Number(r,"unsetRoiCount")??0);
  var profitNote="已设置保本ROI的计划"+(profitRows.Length<accounts.Count?" · 已统计 "+profitRows.Length+"/"+accounts.Count+" 个账户":"")+(unsetTotal>0?" · "+unsetTotal+" 个计划未设置保本ROI":"");
  foreach(var name in new[]{"todayProfit","profitPlans","lossPlans"})metrics[name+"Note"]=profitNote;
  // Picks the earliest time, since MM-dd HH:mm:ss text sorts chronologically within one year. The
  // plan list is built only when the selected id is a session account.
  merged["metrics"]=metrics;merged["officialUpdatedAt"]=updated.Count>0?updated.OrderBy(x=>x,StringComparer.Ordinal).First():"尚未更新";merged["officialSelected"]=!string.IsNullOrEmpty(session.SelectedId)&&session.Accounts.ContainsKey(session.SelectedId);if(!(bool)merged["officialSelected"])return merged;
  // Delivering plans come first, then higher spend, with missing spend last. A negative raw
  // setting marks a conflict that replaces the status. estimatedProfit is computed only for profit
  // or loss, where roi, gmv and spend are all known.
  Dictionary<string,object> data;session.PeriodData.TryGetValue(session.SelectedId,out data);var plans=OfficialJson.Object(data,"plans");if(!CacheUsable(plans))plans=new Dictionary<string,object>();var modelled=new List<Dictionary<string,object>>();Dictionary<string,object> policy;session.AmountPolicies.TryGetValue(session.SelectedId,out policy);DateTime policyReceived;session.AmountPolicyReceived.TryGetValue(session.SelectedId,out policyReceived);foreach(var p in OfficialJson.Rows(plans,"plans").OrderByDescending(p=>OfficialJson.Text(p,"status_name")=="投放中").ThenByDescending(p=>Number(p,"spend")??-1)){string id=OfficialJson.Text(p,"plan_id");decimal? roi=LocalRoi(roiSettings,session.SelectedId,id);decimal roiRaw;bool roiConflict=roiSettings!=null&&roiSettings.TryGetValue(LocalRoiKey(session.SelectedId,id),out roiRaw)&&roiRaw<0;var status=roiConflict?"ROI待确认":LocalProfitStatus(p,policy,policyReceived,roi);modelled.Add(new Dictionary<string,object>{{"uiKey","official:"+id},{"id",id},{"name",OfficialJson.Text(p,"plan_name")},{"advertiserId",session.SelectedId},{"metadataStatus",OfficialJson.Text(p,"metadata_status")},{"metadata",OfficialJson.Object(p,"metadata")},{"metadataError",OfficialJson.Object(p,"metadata_error")},{"date",string.IsNullOrEmpty(OfficialJson.Text(data,"start"))?session.Period:OfficialJson.Text(data,"start")+" 至 "+OfficialJson.Text(data,"end")},{"deliveryStatus",OfficialJson.Text(p,"status_name")},{"deliveryType","全域推广"},{"canDelete",false},{"canToggleDelivery",false},{"canEditTargetRoi",false},{"deliveryStatusCurrent",true},{"isOfficial",true},{"dailyBudget",VerifiedPlanMoney(p,policy,policyReceived,"daily_budget",DateTime.UtcNow)},{"netGmv",VerifiedPlanMoney(p,policy,policyReceived,"net_gmv",DateTime.UtcNow)},{"spend",VerifiedPlanMoney(p,policy,policyReceived,"spend",DateTime.UtcNow)},{"gmv",VerifiedPlanMoney(p,policy,policyReceived,"gmv",DateTime.UtcNow)},{"orders",VerifiedPlanMoney(p,policy,policyReceived,"orders",DateTime.UtcNow)},{"cpa",VerifiedPlanCpa(p,policy,policyReceived,DateTime.UtcNow)},{"roi",(Number(p,"spend")??0)>0?Money(Number(p,"roi")):"—"},{"targetRoi",PlanTargetRoi(p)},{"canEditRoi",!string.IsNullOrEmpty(LocalRoiKey(session.SelectedId,id))},{"breakEvenRoi",roiConflict?"设置冲突":roi.HasValue?Money(roi):"未设置"},{"breakEvenRoiConflict",roiConflict},{"breakEvenRoiValue",roi.HasValue?roi.Value.ToString(System.Globalization.CultureInfo.InvariantCulture):""},{"estimatedProfit",(status=="盈利"||status=="亏损")?Money(Math.Round((Number(p,"gmv")/roi.Value-(Number(p,"spend")??0)).Value,2)):"—"},{"profitStatus",status}});}
  merged["plans"]=modelled;merged["actions"]=new object[0];merged["planFallbackActive"]=false;merged["planFreshnessMessage"]="官方数据暂仅含全域推广 · 只读 · 未列入服务器已核对清单的金额显示 —";DateTimeOffset planFetched;string planUpdated=DateTimeOffset.TryParse(OfficialJson.Text(plans,"fetched_at"),out planFetched)?"更新于 "+planFetched.ToOffset(TimeSpan.FromHours(8)).ToString("HH:mm"):"更新时间待确认";
  // Cached-data wording shows while the cache is stale, client-refreshing, or queued, loading,
  // retrying or failed. Once the list stops waiting, the Period:SelectedId wait entry is removed,
  // so a later wait starts a fresh timer.
  bool refreshing=(OfficialJson.Text(plans,"stale")=="True"||OfficialJson.Text(plans,"client_refreshing")=="True")||new[]{"queued","loading","retrying","failed"}.Contains(OfficialJson.Text(plans,"refresh_status"));merged["officialPlanUpdated"]=modelled.Count>0?planUpdated+(refreshing?" · 缓存数据，后台更新中":""):"";var msg=EmptyPlanMessage(plans);bool waiting=modelled.Count==0&&msg=="加载中";bool expired=waiting&&session.PlanWaitExpired(session.SelectedId,DateTime.UtcNow);if(!waiting)session.PlanWaitStarted.Remove(session.Period+":"+session.SelectedId);
  // Retry is offered after an expired wait, a failed queue or a failed type check. An expired wait
  // also replaces the loading message.
  merged["officialPlanRetryAvailable"]=(expired||OfficialJson.Text(plans,"queue_status")=="failed"||OfficialJson.Text(plans,"availability")=="type_check_failed");merged["planEmptyMessage"]=expired?"加载较慢，可点击重试":msg;
  return merged;
 }
}}
