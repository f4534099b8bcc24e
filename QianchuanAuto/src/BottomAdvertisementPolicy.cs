/*
 * Chooses the bottom advertisement's image file, link target and accessible name from the runtime
 * brand id, and exposes an Enabled flag that, as written, is false.
 */
using System;

namespace QianchuanAuto
{
    internal static class BottomAdvertisementPolicy
    {
        internal const string AppId = "qianchuan-auto";
        internal static bool Enabled => false;

        /// <summary>
        /// Compares BrandRuntime.AppId case-insensitively; each property below returns its first
        /// value only when this is true.
        /// </summary>
        internal static bool IsVelribex =>
            string.Equals(BrandRuntime.AppId, "velribex", StringComparison.OrdinalIgnoreCase);

        internal static string AssetFileName
        {
            get { return IsVelribex ? "velribex.gif" : "selvemex.gif"; }
        }

        internal static string Url
        {
            get { return IsVelribex ? "https://www.partner-two.example" : "http://www.partner-one.example"; }
        }

        internal static string AccessibleName
        {
            get { return IsVelribex ? "抖帮手广告，打开抖帮手网站" : "抖小宝广告，打开抖小宝网站"; }
        }
    }
}
