/*
 * Classifies shop-access failures from the cloud by HTTP status and error code, so sync logic can
 * tell retryable errors from those that pause sync or need a new shop selection, and builds the
 * user-facing message by the same status-first rules.
 */
using System;

namespace QianchuanAuto
{
    /// <summary>Distinguishes temporary cloud failures from authorization rejection before sync policy sees them.</summary>
    internal sealed class DorberelShopAccessException : InvalidOperationException
    {
        internal string ErrorCode { get; private set; }
        internal int StatusCode { get; private set; }
        /// <summary>
        /// Status 0, the default, counts as transient along with 408, 429 and every 5xx.
        /// </summary>
        internal bool IsTransient { get { return StatusCode == 0 || StatusCode == 408 || StatusCode == 429 || StatusCode >= 500; } }
        /// <summary>
        /// A transient status overrides the code: SHOP_ACCESS_CONFLICT with 503 neither pauses sync
        /// nor requires selection.
        /// </summary>
        internal bool PausesSync { get { return !IsTransient && (StatusCode == 409 || RequiresSelection || ErrorCode == "SHOP_ACCESS_CONFLICT" || ErrorCode == "SHOP_ACCESS_REFRESH_REQUIRED"); } }
        internal bool RequiresSelection { get { return !IsTransient && (ErrorCode == "SHOP_SELECTION_REQUIRED" || ErrorCode == "SHOP_LIMIT_REACHED"); } }
        internal bool IsReleased { get; private set; }
        /// <summary>
        /// IsReleased depends on message phrases, so it is set only when the server text contains
        /// one of them.
        /// </summary>
        internal DorberelShopAccessException(string code, string message, int statusCode = 0) : base(FriendlyMessage(code, message, statusCode)) { ErrorCode = code ?? string.Empty; StatusCode = statusCode; IsReleased = !IsTransient && code == "SHOP_SELECTION_REQUIRED" && ((message ?? "").Contains("已取消使用授权") || (message ?? "").Contains("授权已取消") || (message ?? "").Contains("已被释放")); }
        internal static string FriendlyMessage(string code, string message, int statusCode)
        {
            message = message ?? string.Empty;
            // Status is checked before code, so SHOP_LIMIT_REACHED with 503 yields the maintenance
            // message.
            if (statusCode == 503) return "服务维护中，已有数据已保留，恢复后自动重试";
            if (statusCode == 429) return "请求暂时受限，已有数据已保留，请稍后重试";
            if (statusCode == 0 || statusCode == 408 || statusCode >= 500) return "网络或服务暂不可用，已有数据已保留，恢复后自动重试";
            switch (code)
            {
                case "SHOP_LIMIT_REACHED": return "名额已满，请在添加流程内核对已占用项，确认释放后继续";
                case "SHOP_SELECTION_REQUIRED": return message.Contains("已取消使用授权") || message.Contains("授权已取消") ? "已被释放，来源未知" : message.Contains("套餐店铺名额已变化") ? "套餐店铺名额已变化，请重新选择允许使用的店铺" : "请先选择允许使用的店铺，再同步数据";
                case "SHOP_ACCESS_CONFLICT": return "店铺授权名单已变化，请重新打开选择窗口并确认";
                case "SHOP_ACCESS_REFRESH_REQUIRED": return "请重新打开选择窗口，确认需要取消的店铺后再提交";
            }
            // Unmatched codes get a generic rejection under 409; otherwise the server message is
            // returned as is, or empty when it was null.
            return statusCode == 409 ? "店铺使用授权被拒绝，已暂停同步，请重新选择店铺" : message;
        }
    }
}
