/*
 * Holds the official API's feature switch and endpoint, plus the exception that carries an error
 * code, HTTP status and retry delay. FromResponse builds that exception from a parsed error body.
 * ChineseMessage turns code and status into user-facing Chinese text, checked in order, so the
 * earlier rules win.
 */
using System;
using System.Collections.Generic;

namespace QianchuanAuto
{
    internal static class OfficialApiFeature
    {
        internal const string ProductionEndpoint = "https://service.example/api/qianchuan/overview";
        internal static bool Enabled { get { return true; } }
    }
    internal sealed class OfficialApiException : Exception
    {
        internal readonly string Code; internal readonly int Status; internal readonly int RetrySeconds;
        internal OfficialApiException(string code, int status, int retry) { Code = code; Status = status; RetrySeconds = retry; }
        internal static OfficialApiException FromResponse(Dictionary<string, object> root, int status, int retry)
        {
            // The code is read from the "error" object when there is one, otherwise from the root.
            var error = OfficialJson.Object(root, "error") ?? root; OfficialJson.Text(error, "message").Trim();
            string code = OfficialJson.Text(error, "code"); var nested = OfficialJson.Object(root, "data"); int parsed;
            // Takes the largest positive retryAfter or retry_after from root, error or data, and
            // never goes below the given retry: retry 5, root 30 and data 10 give 30.
            foreach (var source in new[] { root, error, nested }) foreach (var name in new[] { "retryAfter", "retry_after" })
                if (int.TryParse(OfficialJson.Text(source, name), out parsed) && parsed > 0) retry = Math.Max(retry, parsed);
            return new OfficialApiException(code, status, retry);
        }
        internal string ChineseMessage { get {
            if (Status == 403 && Code == "FEATURE_CLOSED") return "功能内测中：千川功能暂未向当前账号开放，请联系管理员确认开通情况。其他功能可正常使用。";
            if (Status == 403 && Code == "MEMBERSHIP_EXPIRED") return "会员已到期，请续费后重新查询。";
            if (Code == "TEST_IDENTITY_MISSING") return "尚未配置本机测试身份，请使用本机测试启动脚本。";
            // This check comes before the 401 rule, so a 401 with either of these codes shows the
            // updating text instead of re-login.
            if (Status == 429 || Code == "RATE_LIMITED" || Code == "40100") return "数据更新中";
            // Any other 401, including LOGIN_CHANGED and IDENTITY_EXPIRED, asks the user to log in
            // again.
            if (Status == 401) return "身份已失效，请重新登录";
            if (Code == "NO_PERMISSION") return "会员已过期或无权限，请检查会员状态";
            // This is the general 403 text for codes not matched above.
            if (Status == 403) return "没有该账户的读取权限，请确认账户授权及会员状态。";
            if (Code == "INVALID_DATE_RANGE") return "请选择最近180天内、截至今天且不超过31天的有效日期范围。"; if (Code == "INVALID_ACCOUNT") return "请输入有效的数字广告主编号。";
            if (Code == "INVALID_RESPONSE") return "服务器返回的数据格式异常，请稍后重试。";
            if (Code == "TIMEOUT") return "请求超时，请检查网络后重试。"; if (Code == "NETWORK") return "网络连接失败，请检查网络后重试。";
            // Anything unmatched gets a general ask to check the parameters or retry.
            if (Status >= 500 || Code == "IDENTITY_UNAVAILABLE") return "服务暂时不可用，请稍后重试。"; return "查询未完成，请检查参数或稍后重试。"; } }
    }
}
