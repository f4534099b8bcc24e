/*
 * Works out whether a plan's delivery is switched on, either from a raw info dictionary or from a
 * plan row, and builds the request that switches it on or off. Values it does not recognise give
 * null instead of a guess.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QianchuanAuto
{
    internal static class QianchuanPlanDeliveryOperation
    {
        internal static bool? ReadEnabled(Dictionary<string, object> info)
        {
            object optType;
            // A null dictionary and a missing adOptType key both give null.
            if (info == null || !info.TryGetValue("adOptType", out optType)) return null;
            switch (Convert.ToString(optType, CultureInfo.InvariantCulture))
            {
                case "0":
                    return true;
                case "1":
                    return false;
                default:
                    return null;
            }
        }

        internal static bool? Enabled(PlanRow row)
        {
            if (row == null) return null;
            // An explicit flag takes precedence over the status text, and a null or blank status
            // falls through to null.
            if (row.DeliveryEnabled.HasValue) return row.DeliveryEnabled;
            var status = (row.DeliveryStatus ?? string.Empty).Trim();
            if (status == "投放中" || status == "已启用" || status == "运行中") return true;
            if (status == "已暂停" || status == "暂停") return false;
            return null;
        }

        internal static Dictionary<string, object> BuildRequest(string planId, bool enabled)
        {
            var request = AutoPlanPauseOperation.BuildRequest(planId);
            // Sets optType to 1 to enable or 2 to pause, whereas ReadEnabled reads adOptType 0 as
            // on and 1 as off.
            request["optType"] = enabled ? 1 : 2;
            return request;
        }
    }
}
