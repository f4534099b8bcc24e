/*
 * Self-checks for the one-cut plan catalog, run through RunAll, which throws an exception with a
 * Chinese message at the first failed expectation and otherwise returns a slash-separated summary.
 * Page builds fake JSON list responses, which are fed to the request builder, the page parser and
 * the fetch routines for each delivery type, with fetchers driven by hand-completed tasks.
 * VerifySharedModeSnapshots then checks one OneCutLivePlanCatalog through a sequence of commits
 * and confirmed creations whose timestamps depend on each other, so the steps only hold in the
 * order written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace QianchuanAuto
{
    internal static class OneCutPlanCatalogSelfTests
    {
        private const string Advertiser = "1853457141672964";

        /// <summary>
        /// Builds a success response with count plans for one delivery type and page; ids are a
        /// base plus mode*10000 + (page-1)*100 + index, so mode 1, page 2, index 3 gives base+10103
        /// and ids never collide across modes or pages. Mode 0 and mode 2 also get distinct
        /// smartBidType and adlab flags. totalCount is written only when total has a value;
        /// unknownTotal overwrites both counts with -1.
        /// </summary>
        private static string Page(string type, int page, int count, int? total, bool unknownTotal = false)
        {
            // Index of the type within DeliveryTypes; an unknown type yields -1 and gets no
            // mode-specific flags.
            int mode = Array.IndexOf(OneCutPlanCatalogQuery.DeliveryTypes, type);
            object[] plans = Enumerable.Range(0, count)
                .Select(index => (object)new Dictionary<string, object> {
                    {"id",(1866969882900000L + mode * 10000L + (page - 1) * 100L + index).ToString(System.Globalization.CultureInfo.InvariantCulture)},
                    {"name","计划 " + index}, {"advId",Advertiser},
                    {"smartBidType", mode == 0 ? 7 : 0}, {"adlabScene", mode == 2 ? 1 : 0},
                    {"adlabMode", mode == 2 ? 1 : 0}
                }).ToArray();
            var pagination = new Dictionary<string, object> { { "page", page }, { "pageSize", 100 } };
            if (total.HasValue) pagination["totalCount"] = total.Value;
            if (unknownTotal) { pagination["totalCount"] = -1; pagination["totalPage"] = -1; }
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                {"status_code",0}, {"data",new Dictionary<string,object>{{"adInfos",plans},{"pagination",pagination}}}
            });
        }

        internal static string RunAll()
        {
            foreach (string type in OneCutPlanCatalogQuery.DeliveryTypes)
            {
                // Only page 1 is built; one type nests its fields under "Params" with capitalised
                // "Metrics", the others keep them at top level.
                Dictionary<string, object> request = OneCutPlanCatalogQuery.BuildRequest(Advertiser, type, 1);
                Dictionary<string, object> payload = type == "乘方投放" ?
                    (Dictionary<string, object>)request["Params"] : request;
                object[] metrics = (object[])payload[type == "乘方投放" ? "Metrics" : "metrics"];
                if (metrics.Length != 0) throw new Exception("轻量清单不能请求经营指标");
                OneCutPlanCatalogPage parsed;
                string error;
                // Baseline: a two-row page with total 2 must parse, report no further page and
                // yield both plans, before each mismatch below is expected to be rejected.
                if (!QianchuanAccountPacketParser.TryParseOneCutPlanCatalogPage(Page(type, 1, 2, 2), "account", Advertiser, type, 1, 100, out parsed, out error) ||
                    parsed.HasMore || parsed.Plans.Count != 2)
                {
                    throw new Exception("无经营指标的清单必须能正常读取：" + error);
                }
                if (QianchuanAccountPacketParser.TryParseOneCutPlanCatalogPage(Page(type, 1, 2, 2), "account", "1853457141672965", type, 1, 100, out parsed, out error))
                    throw new Exception("清单不能接受其他广告主计划");
                if (QianchuanAccountPacketParser.TryParseOneCutPlanCatalogPage(Page(type, 1, 2, 2), "account", Advertiser, type, 2, 100, out parsed, out error))
                    throw new Exception("清单不能接受重复页码");
                if (QianchuanAccountPacketParser.TryParseOneCutPlanCatalogPage(Page(type, 1, 2, 5), "account", Advertiser, type, 1, 100, out parsed, out error))
                    throw new Exception("清单不能把缺行结果当作完整列表");
                // Checks against the next type in the list; (index + 1) % 3 wraps the last type
                // back to the first, which assumes exactly three types.
                if (QianchuanAccountPacketParser.TryParseOneCutPlanCatalogPage(Page(type, 1, 2, 2), "account", Advertiser,
                    OneCutPlanCatalogQuery.DeliveryTypes[(Array.IndexOf(OneCutPlanCatalogQuery.DeliveryTypes, type) + 1) % 3], 1, 100, out parsed, out error))
                    throw new Exception("不能混淆三种投放方式");
            }
            // Each fetch call stores its pending task by type; Dictionary.Add throws on a repeated
            // type, so a second page request or a duplicate mode would also fail the check.
            var completions = new Dictionary<string, TaskCompletionSource<QianchuanPlanFetchPageResult>>();
            Task<System.Collections.Generic.IList<OneCutPlanOption>> combined = OneCutPlanCatalogQuery.FetchAllAsync(
                "account", Advertiser, (type, page) => {
                    var pending = new TaskCompletionSource<QianchuanPlanFetchPageResult>();
                    completions.Add(type, pending);
                    return pending.Task;
                });
            // All three fetches must already be started, and the combined task still pending,
            // before any page is delivered.
            if (completions.Count != 3 || combined.IsCompleted) throw new Exception("三种投放方式必须并行请求，完成前不能提交部分结果");
            foreach (KeyValuePair<string, TaskCompletionSource<QianchuanPlanFetchPageResult>> pending in completions)
                pending.Value.SetResult(new QianchuanPlanFetchPageResult { HttpStatus = 200, ResponseBody = Page(pending.Key, 1, 2, 2) });
            // Two plans per mode across three modes gives six.
            if (combined.GetAwaiter().GetResult().Count != 6) throw new Exception("并行清单合并丢失计划");

            int calls = 0;
            Task<System.Collections.Generic.IList<OneCutPlanOption>> sequential = OneCutPlanCatalogQuery.FetchModeAsync("account", Advertiser, "放量投放", page => {
                // Pages 1 and 2 return 100 rows and page 3 returns 50, matching the stated total
                // of 250, so a fourth call or a short result fails.
                calls++; int size = page == 3 ? 50 : 100;
                return Task.FromResult(new QianchuanPlanFetchPageResult { HttpStatus = 200, ResponseBody = Page("放量投放", page, size, 250) });
            });
            IList<OneCutPlanOption> five = sequential.GetAwaiter().GetResult();
            if (calls != 3 || five.Count != 250) throw new Exception("250 条计划必须只需 3 页且不丢行");
            calls = 0;
            Task<System.Collections.Generic.IList<OneCutPlanOption>> unknownTotal = OneCutPlanCatalogQuery.FetchModeAsync(
                "account", Advertiser, "乘方投放", page => {
                    calls++;
                    return Task.FromResult(new QianchuanPlanFetchPageResult {
                        HttpStatus = 200, ResponseBody = Page("乘方投放", page, page == 1 ? 100 : 0, null, true)
                    });
                });
            IList<OneCutPlanOption> unknown = unknownTotal.GetAwaiter().GetResult();
            if (calls != 2 || unknown.Count != 100) throw new Exception("未知总数必须补查末页，不能截断列表");
            bool partialFailureRejected = false;
            try {
                OneCutPlanCatalogQuery.FetchAllAsync("account", Advertiser,
                    (type, page) => Task.FromResult(new QianchuanPlanFetchPageResult {
                        HttpStatus = type == "乘方投放" ? 500 : 200, ResponseBody = Page(type, 1, 2, 2)
                    })).GetAwaiter().GetResult();
            }
            catch (InvalidOperationException) { partialFailureRejected = true; }
            if (!partialFailureRejected) throw new Exception("部分模式失败不能覆盖锁定清单");
            VerifySharedModeSnapshots();
            MainForm.VerifyOneCutAccountPlanSharing();
            return "light-plan-catalog-metadata-only/three-parallel-modes/250-plans-three-pages/unknown-total-final-page/account-mode-page-guard/verified-mode-independent/refresh-failure-preserves-verified/new-creation-immediate/late-result-guard/account-rebind-guard";
        }

        private static void VerifySharedModeSnapshots()
        {
            // All later timestamps are offsets from this one instant, so the checks do not depend
            // on how long the steps take.
            DateTime now = DateTime.Now;
            const string mode = "控成本投放";
            var catalog = new OneCutLivePlanCatalog {
                AccountId = "account", AdvertiserId = Advertiser, BindingConfirmedAt = now.AddMinutes(-10)
            };
            var old = new OneCutPlanOption {
                AccountId = "account", PlanId = "1866969882900711", PlanName = "原计划", DeliveryType = mode
            };
            // The first commit must succeed and make only this mode ready; another mode without a
            // commit must stay not ready.
            if (!catalog.CommitMode(mode, now.AddMinutes(-2), now.AddMinutes(-1), new[] { old }) ||
                !catalog.IsModeReady(mode, now) || catalog.IsModeReady("放量投放", now))
                throw new Exception("已验证结果必须按投放方式分别就绪");
            var primary = new TaskCompletionSource<int>();
            var otherMode = new TaskCompletionSource<int>();
            var newPlan = new OneCutPlanOption {
                AccountId = "account", PlanId = "1866969882900722", PlanName = "新计划", DeliveryType = mode
            };
            // The pair stays pending until otherMode settles, so reading two plans right after
            // primary completes shows the commit from the observer callback took effect without
            // waiting for the other mode.
            var pair = Task.WhenAll(
                OneCutPlanModeCompletion.ObserveAsync(primary.Task, _ => {
                    catalog.CommitMode(mode, now, now, new[] { old, newPlan });
                }),
                otherMode.Task);
            primary.SetResult(1);
            if (pair.IsCompleted || catalog.ReadPlans(now).Count != 2)
                throw new Exception("当前方式完成后必须立即生效，不能等待其他方式");
            // Faulting the other mode makes GetResult on WhenAll rethrow its
            // InvalidOperationException; it is logged and swallowed so the following checks can
            // confirm the verified result survived.
            otherMode.SetException(new InvalidOperationException("模拟其他方式失败"));
            try { pair.GetAwaiter().GetResult(); }
            catch (InvalidOperationException e)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(e, "OneCutPlanCatalog.cs:367 OneCutPlanCatalogSelfTests.VerifySharedModeSnapshots", null);
            }
            if (!catalog.IsModeReady(mode, now) || catalog.ReadPlans(now).Count != 2)
                throw new Exception("其他方式失败不得作废已验证结果");
            // A commit whose first timestamp is earlier than the last accepted one must be
            // refused.
            if (catalog.CommitMode(mode, now.AddMinutes(-1), now.AddSeconds(1), new[] { old }))
                throw new Exception("晚返回的旧请求不得覆盖新计划");
            // An explicitly verified empty list at a newer time must succeed and clear the mode's
            // plans.
            if (!catalog.CommitMode(mode, now.AddSeconds(1), now.AddSeconds(1), new OneCutPlanOption[0]) ||
                catalog.ReadPlans(now).Count != 0)
                throw new Exception("明确验证的空列表必须移除旧计划");
            if (catalog.IsModeReady(mode, now.AddDays(1))) throw new Exception("跨天不能沿用旧验证");
            // The same object is mutated to a foreign account and restored afterwards, because
            // later steps reuse it.
            newPlan.AccountId = "wrong-account";
            if (catalog.CommitMode(mode, now.AddSeconds(2), now.AddSeconds(2), new[] { newPlan }))
                throw new Exception("不能接受其他账户计划");
            newPlan.AccountId = "account";
            catalog.AddConfirmedCreation(newPlan, now.AddSeconds(2));
            if (!catalog.ReadPlans(now).Any(plan => plan.PlanId == newPlan.PlanId))
                throw new Exception("确认创建成功必须立即进入选择列表");
            // An empty commit three seconds later must keep the confirmed creation; one three
            // minutes later must drop it.
            catalog.CommitMode(mode, now.AddSeconds(3), now.AddSeconds(3), new OneCutPlanOption[0]);
            if (catalog.ReadPlans(now).Count != 1)
                throw new Exception("短暂的列表索引延迟不能吞掉确认创建的计划");
            catalog.CommitMode(mode, now.AddMinutes(3), now.AddMinutes(3), new OneCutPlanOption[0]);
            if (catalog.ReadPlans(now).Count != 0)
                throw new Exception("新建索引宽限必须有明确上限");
        }
    }
}
