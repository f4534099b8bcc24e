/*
 * Decides whether a session or plan error means "wait and retry", and how long to wait before
 * trying again. The wait is a fixed pause for busy resources and otherwise doubles with each
 * attempt up to a cap. Error chains are scanned for a starting-session exception type or for
 * plan-read message markers. The retry message shown to the user depends on that scan, and it
 * swaps in canned text for some cases.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal static class OneCutPlatformSessionRetryPolicy
    {
        public static int RecoveryDelaySeconds(int attempts, bool resourceBusy)
        {
            if (resourceBusy) { return 10; }
            // The shift is clamped to 5, so the result is at most 5*32 before the 120 cap. For
            // example, attempts 1, 2 and 3 give 5, 10 and 20, and attempts 6 and above give 160,
            // which is capped to 120. Attempts of 0 or less give 5.
            return Math.Min(120, 5 * (1 << Math.Min(Math.Max(0, attempts - 1), 5)));
        }

        public static bool IsWaitingCode(string code)
        {
            return code == "SESSION_PREPARING"
                || code == "SESSION_STARTING"
                || code == "SESSION_RECOVERING"
                || code == "ACCOUNT_BUSY"
                || code == "PLAN_BUSY"
                || code == "PLAN_UPDATING";
        }

        public static bool IsReadinessFailure(Exception exception)
        {
            Exception current = exception;
            // Walks at most eight levels of InnerException and stops early at null.
            for (int index = 0; current != null && index < 8; index++, current = current.InnerException)
            {
                if (current is OneCutPlatformSessionStartingException) { return true; }
                string text = (current.Message ?? string.Empty).Trim();
                bool planReadFailure = text.IndexOf("读取目标计划配置", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("千川读取请求", StringComparison.OrdinalIgnoreCase) >= 0;
                // The transient markers below count only when the same message is also a plan-read
                // message.
                if (!planReadFailure) { continue; }
                if (text.IndexOf("HTTP 0", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("尚未取得请求响应", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("浏览器尚未", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("会话尚未", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("会话正在", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("页面脚本响应超时", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static string RetryMessage(Exception exception)
        {
            // Errors that are not readiness failures keep their own message, with a default when
            // it is null or blank.
            if (!IsReadinessFailure(exception)) { return string.IsNullOrWhiteSpace(exception == null ? string.Empty : exception.Message) ? "千川会话尚未就绪，任务将自动重新排队。" : exception.Message; }
            string text = exception == null ? string.Empty : exception.Message ?? string.Empty;
            if (text.IndexOf("公开接口", StringComparison.Ordinal) >= 0) { return text; }
            // Only the outermost message is checked here, even when the match came from an inner
            // exception.
            if (text.IndexOf("HTTP 0", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("尚未取得请求响应", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "千川计划页面仍在加载，任务将自动重新排队。";
            }
            return string.IsNullOrWhiteSpace(text) ? "千川会话尚未就绪，任务将自动重新排队。" : text;
        }
    }

}
