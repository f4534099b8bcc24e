/*
 * Caches which products each plan held for one shop, advertiser, binding and product, and returns
 * the names of plans containing that product while the cache is fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QianchuanAuto
{
    internal sealed class AiGoodsCardProductPlanSnapshot
    {
        internal string ShopId, AdvertiserId, ProductId;
        internal DateTime BindingConfirmedAt, CompletedAt;
        internal Dictionary<string, string[]> ProductsByPlan;
        internal Dictionary<string, string> ErrorsByPlan = new Dictionary<string, string>(StringComparer.Ordinal);

        internal IList<string> ReadNames(IEnumerable<OneCutPlanOption> plans,
            string shopId, string advertiserId, DateTime binding, string productId, DateTime now)
        {
            // Any identity mismatch yields nothing. So does a completion that is in the future, on
            // another day or over five minutes old: a snapshot from 10:00 is used at 10:05 but not
            // at 10:06.
            if (ShopId != shopId || AdvertiserId != advertiserId || BindingConfirmedAt != binding
                || string.IsNullOrWhiteSpace(productId) || ProductId != productId || CompletedAt > now
                || CompletedAt.Date != now.Date || now - CompletedAt > TimeSpan.FromMinutes(5)
                || ProductsByPlan == null) return new string[0];
            // Names are trimmed and grouped case-insensitively. A name shared by plans with
            // different IDs is dropped as ambiguous; otherwise the group's single plan ID is
            // looked up.
            return (plans ?? Enumerable.Empty<OneCutPlanOption>())
                .Where(plan => plan != null && !string.IsNullOrWhiteSpace(plan.PlanName))
                .GroupBy(plan => plan.PlanName.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Select(plan => plan.PlanId).Distinct(StringComparer.Ordinal).Count() == 1)
                .Where(group =>
                {
                    string[] ids;
                    return ProductsByPlan.TryGetValue(group.First().PlanId, out ids)
                        && ids != null && ids.Contains(productId, StringComparer.Ordinal);
                }).Select(group => group.Key).ToList();
        }
    }
}
