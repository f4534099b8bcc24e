using System;
using System.IO;
using System.Text.RegularExpressions;

namespace ElleLix
{
    internal static class LocalUpdateAcceptance
    {
        internal static bool Requested
        {
            // Only the exact string "1" turns the mode on; "true" or an unset variable leave it
            // off.
            get { return Environment.GetEnvironmentVariable("DORBEREL_UPDATE_LOCAL_ACCEPTANCE") == "1"; }
        }

        internal static bool TryResolve(out Uri source, out string cache)
        {
            source = null;
            cache = null;
            // All three flags must equal "1"; missing any one means nothing resolves.
            if (!Requested || Environment.GetEnvironmentVariable("DORBEREL_DISABLE_AUTO_UPDATE") != "1" ||
                Environment.GetEnvironmentVariable("DORBEREL_UPDATE_ALLOW_HTTP_LOOPBACK") != "1")
            {
                return false;
            }
            try
            {
                Uri endpoint;
                if (!Uri.TryCreate(Environment.GetEnvironmentVariable("DORBEREL_UPDATE_ENDPOINT"), UriKind.Absolute,
                        out endpoint) ||
                    endpoint.Scheme != "http" || endpoint.Host != "127.0.0.1" || endpoint.Port < 1 ||
                    endpoint.UserInfo.Length != 0 || endpoint.Fragment.Length != 0 ||
                    endpoint.AbsolutePath != "/latest")
                {
                    return false;
                }
                var root = Environment.GetEnvironmentVariable("DORBEREL_UPDATE_STORAGE_ROOT");
                // Requires a drive-letter start such as C:\ or D:/, so relative, empty and UNC
                // values are rejected.
                if (string.IsNullOrWhiteSpace(root) || !Regex.IsMatch(root, @"^[A-Za-z]:[\\/]") ||
                    root.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    return false;
                }
                // Trailing separators are trimmed so the segment split and parent walk below see a
                // bare path.
                root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (File.Exists(root)) return false;
                var insideQaBuild = false;
                // A segment named .qa-build at any depth and in any case qualifies; for example
                // C:\work\.QA-Build\cache passes.
                foreach (var segment in root.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                {
                    if (string.Equals(segment, ".qa-build", StringComparison.OrdinalIgnoreCase))
                    {
                        insideQaBuild = true;
                    }
                }
                if (!insideQaBuild) return false;
                // Walks up through each parent until GetDirectoryName returns null, rejecting any
                // existing entry that is a reparse point; entries that don't exist yet are
                // skipped, so a root not yet created can resolve.
                for (var current = root; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                {
                    if ((Directory.Exists(current) || File.Exists(current)) &&
                        (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    {
                        return false;
                    }
                }
                source = endpoint;
                cache = root;
                return true;
            }
            catch
            {
                // Any exception from environment, path or file-system calls counts as an invalid
                // configuration.
                return false;
            }
        }

        /// <summary>
        /// Does nothing when the mode is not requested; otherwise throws if TryResolve fails, so
        /// callers stop before using an unresolved source.
        /// </summary>
        internal static void RequireConfigured()
        {
            if (!Requested) return;
            Uri source;
            string cache;
            if (!TryResolve(out source, out cache))
            {
                throw new UpdateSafetyException("LOCAL_SOURCE_INVALID", "本地模拟更新配置无效，公开更新仍保持关闭。");
            }
        }

        /// <summary>
        /// Compares a request only by scheme, host and port with the resolved endpoint, so any path
        /// on that loopback server is allowed; a non-absolute URL, user info or a fragment is
        /// rejected.
        /// </summary>
        internal static void ValidateRequest(string value)
        {
            if (!Requested) return;
            Uri source, request;
            string cache;
            if (!TryResolve(out source, out cache) || !Uri.TryCreate(value, UriKind.Absolute, out request) ||
                request.Scheme != source.Scheme || request.Host != source.Host || request.Port != source.Port ||
                request.UserInfo.Length != 0 || request.Fragment.Length != 0)
            {
                throw new UpdateSafetyException("LOCAL_SOURCE_INVALID", "本地验收只允许指定的本机更新源。");
            }
        }

        /// <summary>
        /// Null whenever the configuration does not resolve, including when the mode is not
        /// requested, so callers must handle null.
        /// </summary>
        internal static string LogPath
        {
            get
            {
                Uri source;
                string cache;
                if (!TryResolve(out source, out cache)) return null;
                return Path.Combine(cache, "update.log");
            }
        }
    }
}
