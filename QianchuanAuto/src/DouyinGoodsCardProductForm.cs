/*
 * Reads each plan's current product IDs with at most three fetches at a time and checks a chosen
 * product against them. ReadAsync lets a failure propagate. ReadAvailableAsync, given an error
 * map, records failures per plan ID and returns whatever succeeded. The policy returns an empty
 * string when the product is present and a user message otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal static class AiGoodsCardPlanMatchReader
    {
        internal static async Task<Dictionary<string, string[]>> ReadAsync(
            IList<OneCutPlanOption> plans,
            Func<OneCutPlanOption, CancellationToken, Task<string[]>> fetch,
            CancellationToken cancellationToken)
        {
            return await ReadAvailableAsync(plans, fetch, cancellationToken, null);
        }

        internal static async Task<Dictionary<string, string[]>> ReadAvailableAsync(
            IList<OneCutPlanOption> plans,
            Func<OneCutPlanOption, CancellationToken, Task<string[]>> fetch,
            CancellationToken cancellationToken,
            Dictionary<string, string> errors)
        {
            // The semaphore caps concurrent fetches at three and is disposed only after WhenAll,
            // once every task has finished with it.
            using (var gate = new SemaphoreSlim(3))
            {
                var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
                var tasks = plans.Select(async plan =>
                {
                    // Release runs only if the wait succeeded, so a wait cancelled before entry
                    // does not release a slot it never took.
                    var acquired = false;
                    try
                    {
                        await gate.WaitAsync(cancellationToken);
                        acquired = true;
                        cancellationToken.ThrowIfCancellationRequested();
                        var products = await fetch(plan, cancellationToken);
                        // Checking again means a fetch that finishes after cancellation is treated
                        // as cancelled instead of being stored.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Fetches finish concurrently, so the shared map is locked. A null list is
                        // stored as empty, and a duplicate plan ID overwrites the earlier entry.
                        lock (result) result[plan.PlanId] = products ?? new string[0];
                    }
                    catch (Exception ex)
                    {
                        if (errors == null) throw;
                        // Cancellation is reported as a timeout message; other failures keep their
                        // exception message.
                        lock (errors) errors[plan.PlanId] = ex is OperationCanceledException
                            ? "计划商品读取超时，请重试刷新计划。" : ex.Message;
                    }
                    finally { if (acquired) gate.Release(); }
                }).ToArray();
                await Task.WhenAll(tasks);
                return result;
            }
        }
    }

    internal static class AiGoodsCardPlanProductPolicy
    {
        internal static string Validate(string productId, IEnumerable<string> planProductIds)
        {
            var products = (planProductIds ?? Enumerable.Empty<string>()).ToList();
            // An empty list means the plan's products are unknown, which is reported separately
            // from a mismatch.
            if (products.Count == 0)
                return "无法确认所选计划的当前商品，请刷新计划或在千川账户确认计划仍有效；本次未发送图片或写入计划。";
            // The product ID is trimmed but matched case-sensitively.
            if (!products.Contains((productId ?? string.Empty).Trim(), StringComparer.Ordinal))
                return "当前商品不在所选计划中，请选择包含该商品的计划；本次未发送图片或写入计划。";
            return string.Empty;
        }
    }
}
