// Stand-in for the maker's Qianchuan official-API relay behind the accounts page (千川账户):
// the authorised advertiser accounts, one account's overview for a date range, and its plans.
// Answers are computed from what is sent: the bearer token names the authorised advertiser ids
// ("adv:<id>,<id>"), each day of the requested range gets one report row, each account one plan.
// No figure comes from a real ad platform; spend, GMV and ROI are derived from the id and date.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CloudService
{
    internal static partial class Routes
    {
        internal static void RegisterSession(Dictionary<string, Func<CloudRequest, CloudResponse>> routes)
        {
            routes["GET /api/qianchuan/accounts"] = request => WithAccounts(request, ids =>
                Envelope(new Dictionary<string, object> { { "accounts", ids.Select(id => new Dictionary<string, object> { { "advertiser_id", id } }).ToArray() } }));
            routes["GET /api/qianchuan/overview"] = request => WithAccount(request, (id, start, end) => Envelope(new Dictionary<string, object>
            {
                { "advertiser_id", id }, { "start", Day(start) }, { "end", Day(end) },
                { "fetched_at", DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                { "report", new Dictionary<string, object> { { "daily", Daily(id, start, end) } } },
                { "plans", new Dictionary<string, object> { { "plans", Plans(id) } } },
                { "errors", new object[0] }
            }));
            routes["GET /api/qianchuan/plans"] = request => WithAccount(request, (id, start, end) => Envelope(new Dictionary<string, object>
            {
                { "advertiser_id", id }, { "start_date", Day(start) }, { "end_date", Day(end) }, { "plans", Plans(id) }
            }));
        }

        static CloudResponse WithAccounts(CloudRequest request, Func<string[], CloudResponse> answer)
        {
            string authorization = request.Headers == null ? null : request.Headers["Authorization"];
            Match token = Regex.Match(authorization ?? string.Empty, @"\ABearer adv:(\d{6,32}(?:,\d{6,32})*)\z");
            if (!token.Success)
                return CloudResponse.Json(new { ok = false, error = new { code = "LOGIN_REQUIRED", message = "请先登录" } }, 401);
            return answer(token.Groups[1].Value.Split(','));
        }

        static CloudResponse WithAccount(CloudRequest request, Func<string, DateTime, DateTime, CloudResponse> answer)
        {
            return WithAccounts(request, ids =>
            {
                string id, from, to;
                DateTime start, end;
                request.Query.TryGetValue("advertiser_id", out id);
                request.Query.TryGetValue("start", out from);
                request.Query.TryGetValue("end", out to);
                if (!ids.Contains(id ?? string.Empty))
                    return CloudResponse.Json(new { ok = false, error = new { code = "ACCOUNT_NOT_AUTHORIZED", message = "账户未授权" } }, 403);
                if (!DateTime.TryParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)
                    || !DateTime.TryParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out end) || start > end)
                    return CloudResponse.Json(new { ok = false, error = new { code = "INVALID_DATE_RANGE", message = "日期无效" } }, 400);
                return answer(id, start, end);
            });
        }

        static CloudResponse Envelope(Dictionary<string, object> data)
        {
            return CloudResponse.Json(new Dictionary<string, object> { { "ok", true }, { "data", data } });
        }

        static string Day(DateTime value) { return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        static object[] Daily(string id, DateTime start, DateTime end)
        {
            var rows = new List<object>();
            for (DateTime day = start; day <= end; day = day.AddDays(1))
            {
                decimal spend = 100m + (decimal)((long.Parse(id.Substring(id.Length - 4)) + day.Day) % 400);
                decimal gmv = spend * 2.5m;
                rows.Add(new Dictionary<string, object>
                {
                    { "date", Day(day) }, { "spend", spend }, { "gmv", gmv }, { "overall_payment_roi", 2.5m },
                    { "impressions", 10000 + day.Day }, { "clicks", 300 + day.Day }, { "net_gmv", gmv - 10m }, { "net_roi", decimal.Round((gmv - 10m) / spend, 2) }
                });
            }
            return rows.ToArray();
        }

        static object[] Plans(string id)
        {
            return new object[]
            {
                new Dictionary<string, object> { { "plan_id", id + "01" }, { "plan_name", "千川计划 " + id.Substring(id.Length - 4) }, { "status_name", "投放中" }, { "roi", 2.5m } }
            };
        }
    }
}
