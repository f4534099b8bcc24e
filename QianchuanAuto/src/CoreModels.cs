/*
 * Turns service and local error codes into user-facing messages, and declares enums for glyphs,
 * home KPI metrics and trends, idle-page actions and login states. FromEnvelope pulls a code and a
 * message out of a parsed response dictionary and hands them to ForServiceError. ForServiceError
 * keeps the server text only for INSUFFICIENT_CREDITS and otherwise uses ForCode. ForCode returns
 * null for unknown codes. LocalReason produces codes that ForCode recognises.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;

namespace QianchuanAuto
{
    internal enum BatchGlyphKind
    {
        None,
        Clipboard,
        Refresh,
        HomeRefresh,
        Download,
        StoreAdd,
        Check,
        Warning,
        Disk,
        Log,
        Play,
        Search,
        Trash,
        Clear,
        AddCircle,
        Folder,
        Magic,
        Sliders,
        Bag,
        Skip,
        Pause,
        Cancel,
        Revenue,
        Orders,
        UnitPrice,
        Refund,
        Spend,
        Roi,
        Megaphone,
        Profit,
        StoreVerified,
        ProfitPlan,
        LossPlan,
        Clock
    }

    internal enum HomeKpiMetric
    {
        Gmv,
        Orders,
        CustomerUnitPrice,
        RefundAmount,
        Spend,
        Roi
    }

    internal enum HomeKpiTrendState
    {
        Insufficient,
        Flat,
        Increased,
        Decreased,
        Added
    }

    internal enum IdlePageAction
    {
        Keep,
        Suspend,
        Release
    }

    internal enum HomePendingGlyphKind
    {
        Bell,
        Alert
    }

    /// <summary>
    /// Public, and Unknown is member zero, so a state that was never assigned reads as Unknown.
    /// </summary>
    public enum ConfirmedLoginState
    {
        Unknown,
        NeverLoggedIn,
        Valid,
        Expired,
        SecurityVerificationRequired,
        ManagementOpen,
        OnlyPlatformLogin
    }

    /// <summary>
    /// Values follow declaration order from zero with New, so inserting or reordering members
    /// changes the number of every later member, which matters wherever these values are stored or
    /// compared as integers.
    /// </summary>
    public enum AccountLoginWorkflowState
    {
        New,
        WaitingDouyinLogin,
        VerifyingDouyinIdentity,
        DouyinIdentityConfirmed,
        OpeningQianchuanSelector,
        LoadingQianchuanAccounts,
        WaitingQianchuanSelection,
        VerifyingQianchuanSelection,
        Ready,
        SecurityVerification,
        LoginExpired,
        SyncFailed,
        ShopIdentityMismatch,
        Cancelled
    }

    internal static class AiAccessMessages
    {
        /// <summary>
        /// The code is trimmed and upper-cased with the invariant culture, so " device_required "
        /// and "DEVICE_REQUIRED" give the same text. Null becomes empty and, like any unlisted
        /// code, yields null, which callers must handle.
        /// </summary>
        internal static string ForCode(string code)
        {
            string key = (code ?? string.Empty).Trim().ToUpperInvariant();
            switch (key)
            {
                case "MEMBERSHIP_REQUIRED":
                    return "会员已到期，请续费后再使用。";
                case "DEVICE_DISABLED":
                case "DEVICE_NOT_FOUND":
                case "DEVICE_REQUIRED":
                case "DEVICE_LIMIT_REACHED":
                    return "当前设备无法使用，请到“我的账号”检查设备状态。";
                case "INSUFFICIENT_CREDITS":
                    return "可用算力不足，请充值后再生成。";
                case "UNAUTHORIZED":
                case "ADMIN_UNAUTHORIZED":
                case "AUTH_REQUIRED":
                case "USER_NOT_FOUND":
                case "INVALID_REFRESH_TOKEN":
                case "REFRESH_TOKEN_REUSED":
                    return "登录已失效，请重新登录软件。";
                case "LOCAL_AUTH_CHECK_FAILED":
                    return "本机授权检查未通过，请重新登录；仍失败请联系客服。";
                case "FEATURE_NOT_ENTITLED":
                    return "当前套餐不含此功能，请查看套餐权益。";
                case "AUTH_REJECTED":
                    return "暂时无法确认访问权限，请稍后重试；仍失败请联系客服。";
                case "USER_DISABLED":
                    return "当前账号无法使用，请联系客服检查账号状态。";
                case "FEATURE_DAILY_LIMIT_REACHED":
                    return "今日使用次数已用完，请明天再试。";
                case "FEATURE_CONCURRENCY_LIMIT_REACHED":
                    return "当前任务较多，请等待已有任务完成后重试。";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The code inside a nested "error" dictionary is used first. If "error" is absent, is not
        /// a dictionary or has no "code", the top-level "code" is used instead. For example,
        /// {"error":{"code":"USER_DISABLED"}} gives the account message. Null comes back for a null
        /// root or when neither level holds a code.
        /// </summary>
        internal static string FromEnvelope(Dictionary<string, object> root)
        {
            if (root == null)
            {
                return null;
            }
            object raw;
            Dictionary<string, object> error = root.TryGetValue("error", out raw)
                ? raw as Dictionary<string, object> : null;
            object code;
            object message;
            if (error != null && error.TryGetValue("code", out code))
            {
                // Convert.ToString turns a null code value into an empty string, which ForCode
                // maps to null. A missing message passes null, and only INSUFFICIENT_CREDITS reads
                // the message.
                return ForServiceError(
                    Convert.ToString(code),
                    error.TryGetValue("message", out message) ? Convert.ToString(message) : null);
            }
            if (root.TryGetValue("code", out code))
            {
                return ForServiceError(
                    Convert.ToString(code),
                    root.TryGetValue("message", out message) ? Convert.ToString(message) : null);
            }
            return null;
        }

        /// <summary>
        /// The comparison ignores case but does not trim. A padded " INSUFFICIENT_CREDITS "
        /// therefore skips the message handling, and ForCode's trim still gives it the fixed
        /// shortage text.
        /// </summary>
        internal static string ForServiceError(string code, string message)
        {
            if (!string.Equals(code, "INSUFFICIENT_CREDITS", StringComparison.OrdinalIgnoreCase))
            {
                return ForCode(code);
            }
            string detail = (message ?? string.Empty).Trim();
            // A message that already states a shortage is shown with 积分 replaced by 算力. For
            // example, "积分不足，需要10" becomes "算力不足，需要10".
            foreach (string prefix in new[] { "积分不足", "积分余额不足", "算力不足", "算力余额不足" })
            {
                if (detail.IndexOf(prefix, StringComparison.Ordinal) >= 0)
                {
                    return detail.Replace("积分", "算力");
                }
            }
            // A message carrying an amount after a label, such as "available credits: 3", is kept
            // and prefixed with the shortage phrase. Anything else falls back to ForCode.
            if (Regex.IsMatch(detail, @"(?:所需|需要|当前|可用|required|available)\s*(?:算力|积分|credits?)?\s*[:：]?\s*[+-]?\d", RegexOptions.IgnoreCase))
            {
                return "算力不足，" + detail;
            }
            return ForCode(code);
        }

        /// <summary>
        /// An unauthenticated caller gives UNAUTHORIZED whatever valid is. Authenticated and valid
        /// gives FEATURE_NOT_ENTITLED, and authenticated but invalid gives LOCAL_AUTH_CHECK_FAILED.
        /// </summary>
        internal static string LocalReason(bool authenticated, bool valid)
        {
            return authenticated ? (valid ? "FEATURE_NOT_ENTITLED" : "LOCAL_AUTH_CHECK_FAILED") : "UNAUTHORIZED";
        }
    }
}
