/*
 * Returns an installer download address only when it passes fixed checks, and returns an empty
 * string for every failure. ValidUrl requires an absolute https URI of at most 4096 characters
 * with a host, no user info, no fragment, and a path ending in ".exe" in any letter case. Read
 * first confirms that a field dictionary names the expected app and version, and ForTarget first
 * confirms that a discovery is Available for the requested version. Both then pass the candidate
 * address through ValidUrl.
 */
using System;
using System.Collections.Generic;
namespace QianchuanAuto
{
    internal static class SoftwareUpdateInstaller
    {
        internal const string Unavailable = "暂时无法下载，请稍后重试或联系客服。";
        internal static string ValidUrl(string value)
        {
            Uri uri;
            if (value == null || value.Length > 4096 ||
                !Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                !string.IsNullOrEmpty(uri.Fragment) ||
                string.IsNullOrEmpty(uri.Host) ||
                !uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// A null dictionary, a missing key and a non-string value all come back as an empty
        /// string.
        /// </summary>
        static string Text(
            Dictionary<string, object> fields, string key)
        {
            object value;
            return fields != null &&
                fields.TryGetValue(key, out value) &&
                value is string
                ? (string)value : string.Empty;
        }

        internal static string Read(
            Dictionary<string, object> fields, string appId, string version)
        {
            // Both expected values must be non-empty. Without that check, an empty expected value
            // would equal the empty text of a missing field and match.
            return !string.IsNullOrEmpty(appId) && !string.IsNullOrEmpty(version) &&
                Text(fields, "appId") == appId &&
                Text(fields, "version") == version
                ? ValidUrl(Text(fields, "downloadUrl"))
                : string.Empty;
        }
        internal static string ForTarget(
            SoftwareUpdateDiscovery discovery,
            string targetVersion)
        {
            // This is checked before the discovery, so while it is set, no address is returned for
            // any discovery.
            if (ElleLix.LocalUpdateAcceptance.Requested)
                return string.Empty;
            if (discovery == null ||
                discovery.Stage != SoftwareUpdateStage.Available ||
                discovery.Release == null ||
                discovery.Release.Version != targetVersion)
                return string.Empty;
            return ValidUrl(discovery.Release.InstallerDownloadUrl);
        }
    }
}
