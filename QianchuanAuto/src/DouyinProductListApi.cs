/*
 * Holds one page of a Douyin product-list API response and the details of a captured product-list
 * request and response. It also provides a guard that decides when an empty product result must
 * not replace an existing cached list. Products are kept as raw key–value dictionaries rather than
 * typed records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization.Json;

namespace QianchuanAuto
{
    internal sealed class DouyinProductListApiPage
    {
        public int Page { get; set; }
        public int Size { get; set; }
        public int Total { get; set; }
        public List<Dictionary<string, object>> Products { get; private set; }

        public DouyinProductListApiPage()
        {
            Products = new List<Dictionary<string, object>>();
        }
    }

    internal sealed class DouyinProductListApiCapture
    {
        public bool RequiresUnfilteredRead { get; set; }
        public bool PreferredPageSizeRejected { get; set; }
        public int StatusCode { get; set; }
        public string RequestUri { get; set; }
        public string ResponseJson { get; set; }
        public string FromAppId { get; set; }
        public string FromEnd { get; set; }
        public string FromPage { get; set; }
        public string FromVersion { get; set; }
    }

    internal static class DouyinProductSnapshotSafety
    {
        /// <summary>
        /// True only when the incoming count is zero or negative and the cache is non-empty: (0,
        /// 12) is true, (0, 0) is false and (5, 12) is false.
        /// </summary>
        public static bool ShouldProtectEmptySnapshot(int incomingProductCount, int existingProductCount)
        {
            return incomingProductCount <= 0 && existingProductCount > 0;
        }

        /// <summary>
        /// Negative counts are clamped to 0. The number is formatted with the invariant culture so
        /// the message text does not depend on locale.
        /// </summary>
        public static string SuspiciousEmptyMessage(int existingProductCount)
        {
            return "商品接口返回0件，疑似页面初始化、筛选条件或平台临时空响应；" +
                "已保留历史缓存" + Math.Max(0, existingProductCount).ToString(CultureInfo.InvariantCulture) + "件";
        }
    }
}
