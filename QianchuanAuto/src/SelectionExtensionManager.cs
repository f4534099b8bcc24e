/*
 * Checks a bundled zip extension package against a fixed SHA-256 hash, unpacks it once into a
 * folder named after that hash under the data root, and installs it into a WebView2 profile.
 * EnsureLoadedAsync first calls EnsureExpandedExtension. That method hashes the package and reuses
 * the unpacked folder if its marker, required files and manifest still pass. Otherwise it extracts
 * into a staging folder and moves that folder into place. Each profile keeps its own marker file
 * holding the hash last installed there; when that marker matches and an extension with the
 * expected name exists, the extension is reused, otherwise every same-named extension is removed
 * and the folder is added again. EnsureLoadedAsync reports failures as
 * SelectionExtensionLoadResult values instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    /// <summary>
    /// Holds only paths and a serializer set in the constructor; all install state lives on disk in
    /// the marker files, so separate instances pointing at the same folders see the same state.
    /// </summary>
    internal sealed class SelectionExtensionManager
    {
        /// <summary>
        /// The manifest and the installed extension must match these values exactly, because name
        /// and version comparisons here are ordinal.
        /// </summary>
        internal const string ExpectedExtensionName = "创爆数据助手";
        internal const string ExpectedExtensionVersion = "1.1.2";
        /// <summary>
        /// Uppercase hex with no separators, the same form ComputeSha256 returns; every comparison
        /// against it ignores case.
        /// </summary>
        internal const string ExpectedPackageSha256 = "0309D45B8F88313B3B9754721F00B3C3127382EB94F5176ABC0C585097FE3612";

        /// <summary>
        /// Written into the WebView2 profile folder only after an add succeeds; its content tells
        /// later runs which package hash that profile already holds.
        /// </summary>
        private const string ProfileMarkerFileName = ".dorberel-extension-active.sha256";
        /// <summary>
        /// Written inside a staged folder as the last step before it is moved into place, so a
        /// folder without a matching copy of this marker counts as incomplete.
        /// </summary>
        private const string PackageMarkerFileName = ".dorberel-package.sha256";
        /// <summary>
        /// Only when the user data folder has this leaf name must the profile name start with
        /// "selection_".
        /// </summary>
        private const string SharedUserDataDirectoryName = "webview2_shared_v1";
        /// <summary>
        /// ExtractValidatedArchive requires between 1 and 256 entries, directory entries included.
        /// </summary>
        private const int MaximumArchiveEntries = 256;
        /// <summary>
        /// 24 MiB is 25,165,824 bytes, the cap on the summed declared uncompressed sizes of all
        /// entries.
        /// </summary>
        private const long MaximumExpandedBytes = 24L * 1024L * 1024L;
        /// <summary>
        /// Forward-slash names, matching NormalizeEntryName output; IsExpandedExtensionValid swaps
        /// in the platform separator before probing disk.
        /// </summary>
        private static readonly string[] RequiredEntries = new string[]
        {
            "manifest.json",
            "service-worker.js",
            "content/main-hook.js",
            "content/bridge.js"
        };

        private readonly string packagePath;
        private readonly string extensionStoreRoot;
        private readonly JavaScriptSerializer serializer;

        /// <summary>
        /// Both arguments must be non-blank; they are made absolute here so later prefix checks
        /// compare full paths, and nothing is read or created on disk yet.
        /// </summary>
        internal SelectionExtensionManager(string assetsDirectory, string mainDataRoot)
        {
            if (string.IsNullOrWhiteSpace(assetsDirectory))
            {
                throw new ArgumentException("Assets directory is required.", "assetsDirectory");
            }
            if (string.IsNullOrWhiteSpace(mainDataRoot))
            {
                throw new ArgumentException("Main data directory is required.", "mainDataRoot");
            }
            packagePath = Path.Combine(
                Path.GetFullPath(assetsDirectory),
                "extension",
                "dorberel-data-assistant.zip");
            extensionStoreRoot = Path.Combine(
                Path.GetFullPath(mainDataRoot),
                "extensions",
                "dorberel-data-assistant");
            serializer = new JavaScriptSerializer();
            // 4 * 1024 * 1024 = 4,194,304 characters, the largest manifest text the serializer
            // will accept.
            serializer.MaxJsonLength = 4 * 1024 * 1024;
        }

        /// <summary>
        /// A null WebView returns Failed, and any exception from unpacking, profile access or the
        /// extension calls is caught and returned as Failed with a shortened message. InstalledNow
        /// is true only when the extension was added during this call.
        /// </summary>
        internal async Task<SelectionExtensionLoadResult> EnsureLoadedAsync(CoreWebView2 coreWebView)
        {
            if (coreWebView == null)
            {
                return SelectionExtensionLoadResult.Failed("WebView2 尚未初始化。");
            }

            try
            {
                // Unpacking and hash checking run before the profile checks, so a bad package
                // fails even for a profile that would also be rejected.
                string expandedDirectory = EnsureExpandedExtension();
                CoreWebView2Profile profile = coreWebView.Profile;
                if (profile == null)
                {
                    return SelectionExtensionLoadResult.Failed("WebView2 Profile 不可用。");
                }
                string userDataFolder = coreWebView.Environment.UserDataFolder;
                // TrimEnd keeps a trailing separator from making GetFileName return an empty
                // string, e.g. "…\webview2_shared_v1\" still yields "webview2_shared_v1".
                string userDataLeaf = Path.GetFileName(
                    userDataFolder.TrimEnd(Path.DirectorySeparatorChar));
                if (string.Equals(
                        userDataLeaf,
                        SharedUserDataDirectoryName,
                        StringComparison.OrdinalIgnoreCase)
                    && !profile.ProfileName.StartsWith("selection_", StringComparison.Ordinal))
                {
                    return SelectionExtensionLoadResult.Failed(
                        "选品插件仅允许安装到选品独立 Profile。");
                }
                // Set before any extension is looked up or added, on both the reuse and the
                // install path.
                profile.AreWebViewScriptApisEnabledForServiceWorkers = true;
                string markerPath = GetProfileMarkerPath(profile);
                // An empty result, whether from a missing, oversized or unreadable marker, never
                // equals the hash and so forces the reinstall path.
                string activeMarker = ReadSmallTextFile(markerPath);
                IReadOnlyList<CoreWebView2BrowserExtension> extensions = await profile
                    .GetBrowserExtensionsAsync()
                    .ConfigureAwait(true);
                CoreWebView2BrowserExtension preferred = extensions
                    .FirstOrDefault(item => string.Equals(
                        item.Name, ExpectedExtensionName, StringComparison.Ordinal));
                // Reuse needs both conditions: a same-named extension and a marker equal to the
                // expected hash; either one missing leads to removal and a fresh add.
                if (preferred != null
                    && string.Equals(
                        activeMarker,
                        ExpectedPackageSha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    if (!preferred.IsEnabled)
                    {
                        await preferred.EnableAsync(true).ConfigureAwait(true);
                    }
                    return SelectionExtensionLoadResult.Loaded(
                        preferred.Id,
                        ExpectedExtensionVersion,
                        expandedDirectory,
                        false);
                }

                // ToList takes a snapshot before removing, and every extension with the expected
                // name is removed, duplicates included.
                foreach (CoreWebView2BrowserExtension item in extensions
                    .Where(item => string.Equals(
                        item.Name, ExpectedExtensionName, StringComparison.Ordinal))
                    .ToList())
                {
                    await item.RemoveAsync();
                }

                // The extension is added from the unpacked folder, which EnsureExpandedExtension
                // has just validated or rebuilt.
                CoreWebView2BrowserExtension loaded = await profile
                    .AddBrowserExtensionAsync(expandedDirectory)
                    .ConfigureAwait(true);
                if (loaded == null)
                {
                    return SelectionExtensionLoadResult.Failed("WebView2 没有返回插件加载结果。");
                }
                if (!loaded.IsEnabled)
                {
                    await loaded.EnableAsync(true).ConfigureAwait(true);
                }
                // The marker is written only after the add and enable succeed, so a failure
                // earlier in this block leaves no new marker and the next call reinstalls.
                WriteSmallTextFile(markerPath, ExpectedPackageSha256);
                return SelectionExtensionLoadResult.Loaded(
                    loaded.Id,
                    ExpectedExtensionVersion,
                    expandedDirectory,
                    true);
            }
            catch (Exception exception)
            {
                // SafeErrorMessage flattens newlines and caps the length so the message fits in
                // the result.
                return SelectionExtensionLoadResult.Failed(
                    BrandRuntime.Text("创爆插件加载失败：") + SafeErrorMessage(exception));
            }
        }

        /// <summary>
        /// Runs the same hash check and unpacking as the load path without a WebView; unlike
        /// EnsureLoadedAsync it lets exceptions reach the caller.
        /// </summary>
        internal string PreparePackageForDiagnostics()
        {
            return EnsureExpandedExtension();
        }

        /// <summary>
        /// The whole package is hashed on every call, even when a valid unpacked folder already
        /// exists, so a swapped package is refused before any reuse.
        /// </summary>
        private string EnsureExpandedExtension()
        {
            if (!File.Exists(packagePath))
            {
                throw new FileNotFoundException(BrandRuntime.Text("创爆插件安装包不存在。"), packagePath);
            }
            string actualPackageHash = ComputeSha256(packagePath);
            if (!string.Equals(
                    actualPackageHash,
                    ExpectedPackageSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    BrandRuntime.Text("创爆插件安装包安全校验失败。"));
            }

            Directory.CreateDirectory(extensionStoreRoot);
            // The folder name is the version text plus the first 12 hash characters in lowercase,
            // so a package with a different hash unpacks into a different folder.
            string generationFingerprint = "1.1.2-" + ExpectedPackageSha256.Substring(0, 12).ToLowerInvariant();
            string extensionDirectory = Path.Combine(extensionStoreRoot, generationFingerprint);

            if (IsExpandedExtensionValid(extensionDirectory))
            {
                return extensionDirectory;
            }

            // Staging sits beside the target so the final Directory.Move stays on one volume, and
            // the GUID in "N" form, 32 hex digits without dashes, keeps the name unique.
            string stagingDirectory = extensionDirectory + ".staging-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(stagingDirectory);
                ExtractValidatedArchive(stagingDirectory);
                // The manifest is checked after extraction and before the marker is written, so a
                // folder with a wrong manifest never receives the marker.
                VerifyManifest(File.ReadAllText(
                    Path.Combine(stagingDirectory, "manifest.json"),
                    Encoding.UTF8));
                WriteSmallTextFile(
                    Path.Combine(stagingDirectory, PackageMarkerFileName),
                    ExpectedPackageSha256);

                string preservedInvalidDirectory = null;
                // An existing target at this point has already failed IsExpandedExtensionValid; it
                // is renamed aside with a UTC timestamp suffix to the second, not deleted.
                if (Directory.Exists(extensionDirectory))
                {
                    preservedInvalidDirectory = extensionDirectory
                        + ".invalid-" + DateTime.UtcNow
                            .ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    Directory.Move(extensionDirectory, preservedInvalidDirectory);
                }
                Directory.Move(stagingDirectory, extensionDirectory);
                return extensionDirectory;
            }
            catch
            {
                // Only the staging folder is removed here; a folder already renamed aside stays
                // where it is.
                SafeDeleteDirectory(stagingDirectory);
                throw;
            }
        }

        /// <summary>
        /// Returns true only if the folder exists, its marker equals the expected hash, all
        /// required files are present and the manifest passes. Any exception counts as false, so an
        /// unreadable folder is rebuilt like a missing one.
        /// </summary>
        private bool IsExpandedExtensionValid(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    return false;
                }
                string marker = ReadSmallTextFile(Path.Combine(directory, PackageMarkerFileName));
                if (!string.Equals(marker, ExpectedPackageSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                foreach (string entry in RequiredEntries)
                {
                    if (!File.Exists(Path.Combine(directory, entry.Replace('/', Path.DirectorySeparatorChar))))
                    {
                        return false;
                    }
                }
                VerifyManifest(File.ReadAllText(Path.Combine(directory, "manifest.json"), Encoding.UTF8));
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void ExtractValidatedArchive(string destinationDirectory)
        {
            // The trailing separator stops a sibling from passing the prefix test, e.g.
            // "C:\x\abc-evil\f" does not start with "C:\x\abc\".
            string destinationRoot = Path.GetFullPath(destinationDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // Case-insensitive, so "a.js" and "A.js" count as duplicates, as they would collide on
            // a case-insensitive file system.
            HashSet<string> writtenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long expandedBytes = 0;

            using (FileStream stream = new FileStream(
                packagePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, false))
            {
                if (archive.Entries.Count == 0 || archive.Entries.Count > MaximumArchiveEntries)
                {
                    throw new InvalidDataException(BrandRuntime.Text("创爆插件安装包文件数量无效。"));
                }

                // NormalizeEntryName throws on an unsafe name while this set is built, so every
                // name is checked before any file is written.
                HashSet<string> entries = new HashSet<string>(
                    archive.Entries.Select(item => NormalizeEntryName(item.FullName)),
                    StringComparer.OrdinalIgnoreCase);
                foreach (string required in RequiredEntries)
                {
                    if (!entries.Contains(required))
                    {
                        throw new InvalidDataException(
                            BrandRuntime.Text("创爆插件缺少关键文件：") + required);
                    }
                }

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string normalized = NormalizeEntryName(entry.FullName);
                    // Names that normalize to empty, such as a bare "/", are skipped and neither
                    // counted nor written.
                    if (string.IsNullOrWhiteSpace(normalized))
                    {
                        continue;
                    }
                    if (!writtenNames.Add(normalized))
                    {
                        throw new InvalidDataException(
                            BrandRuntime.Text("创爆插件包含重复文件：") + normalized);
                    }
                    // entry.Length is the uncompressed size the archive declares; the total is
                    // checked before the entry is written, and Math.Max keeps a negative value
                    // from lowering it.
                    expandedBytes += Math.Max(0, entry.Length);
                    if (expandedBytes > MaximumExpandedBytes)
                    {
                        throw new InvalidDataException(
                            BrandRuntime.Text("创爆插件解压后大小超过安全限制。"));
                    }

                    string relative = normalized.Replace('/', Path.DirectorySeparatorChar);
                    // A second guard after full path resolution: a bare ".." passes
                    // NormalizeEntryName but resolves to the staging folder's parent and fails
                    // this prefix test.
                    string destination = Path.GetFullPath(Path.Combine(destinationDirectory, relative));
                    if (!destination.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(
                            BrandRuntime.Text("创爆插件包含不安全的文件路径。"));
                    }

                    // Normalization keeps trailing slashes, so the raw name still shows whether
                    // the entry is a directory.
                    bool isDirectory = entry.FullName.EndsWith("/", StringComparison.Ordinal)
                        || entry.FullName.EndsWith("\\", StringComparison.Ordinal);
                    if (isDirectory)
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }

                    string parent = Path.GetDirectoryName(destination);
                    if (!string.IsNullOrWhiteSpace(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }
                    // CreateNew throws if the file already exists, which backs up the
                    // duplicate-name check inside the fresh staging folder.
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(
                        destination,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        /// <summary>
        /// Requires manifest_version 3 and the exact expected name and version. A missing key
        /// becomes null, which Convert turns into 0 or an empty string, so the comparison fails
        /// instead of throwing; parse errors are wrapped in InvalidDataException.
        /// </summary>
        private void VerifyManifest(string json)
        {
            Dictionary<string, object> manifest;
            try
            {
                manifest = serializer.Deserialize<Dictionary<string, object>>(json);
            }
            catch (Exception exception)
            {
                throw new InvalidDataException(
                    BrandRuntime.Text("创爆插件 manifest.json 无效。"),
                    exception);
            }
            if (manifest == null
                || Convert.ToInt32(GetValue(manifest, "manifest_version"), CultureInfo.InvariantCulture) != 3
                || !string.Equals(
                    Convert.ToString(GetValue(manifest, "name")),
                    ExpectedExtensionName,
                    StringComparison.Ordinal)
                || !string.Equals(
                    Convert.ToString(GetValue(manifest, "version")),
                    ExpectedExtensionVersion,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    BrandRuntime.Text("创爆插件名称、版本或清单格式不匹配。"));
            }
        }

        /// <summary>
        /// Returns null for a null dictionary or a missing key rather than throwing.
        /// </summary>
        private static object GetValue(Dictionary<string, object> dictionary, string key)
        {
            object value;
            return dictionary != null && dictionary.TryGetValue(key, out value)
                ? value
                : null;
        }

        /// <summary>
        /// Backslashes become slashes and leading slashes are trimmed, e.g. "\content\bridge.js"
        /// becomes "content/bridge.js". Blank input yields empty, while NUL characters, parent
        /// segments and rooted forms such as "C:/x" throw.
        /// </summary>
        private static string NormalizeEntryName(string value)
        {
            string normalized = (value ?? string.Empty).Replace('\\', '/').TrimStart('/');
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }
            if (normalized.IndexOf('\0') >= 0
                || normalized.StartsWith("../", StringComparison.Ordinal)
                || normalized.Contains("/../")
                || normalized.EndsWith("/..", StringComparison.Ordinal)
                || Path.IsPathRooted(normalized))
            {
                throw new InvalidDataException(
                    BrandRuntime.Text("创爆插件包含不安全的压缩包路径。"));
            }
            return normalized;
        }

        /// <summary>
        /// Reads the file as a stream and returns 64 uppercase hex characters, with BitConverter's
        /// dashes removed.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Creates the profile folder if it is missing; a blank profile path throws, and
        /// EnsureLoadedAsync turns that into a Failed result.
        /// </summary>
        private static string GetProfileMarkerPath(CoreWebView2Profile profile)
        {
            string profilePath = profile.ProfilePath;
            if (string.IsNullOrWhiteSpace(profilePath))
            {
                throw new InvalidOperationException("WebView2 Profile 路径不可用。");
            }
            Directory.CreateDirectory(profilePath);
            return Path.Combine(profilePath, ProfileMarkerFileName);
        }

        /// <summary>
        /// Returns the trimmed content, or an empty string for a missing file, one over 512 bytes,
        /// or any read error, so callers only need to compare strings.
        /// </summary>
        private static string ReadSmallTextFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return string.Empty;
                }
                FileInfo info = new FileInfo(path);
                if (info.Length > 512)
                {
                    return string.Empty;
                }
                return File.ReadAllText(path, Encoding.UTF8).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Creates the parent folder and writes UTF-8 without a BOM, so a later trimmed read
        /// compares equal to the hash; write errors reach the caller.
        /// </summary>
        private static void WriteSmallTextFile(string path, string value)
        {
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(path, value ?? string.Empty, new UTF8Encoding(false));
        }

        /// <summary>
        /// Paths shorter than 12 characters and drive roots are not deleted. Errors are logged, not
        /// thrown, so the exception rethrown by EnsureExpandedExtension is the one that surfaces.
        /// </summary>
        private static void SafeDeleteDirectory(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                {
                    return;
                }
                string fullPath = Path.GetFullPath(path);
                if (fullPath.Length < 12
                    || string.Equals(
                        fullPath,
                        Path.GetPathRoot(fullPath),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                Directory.Delete(fullPath, true);
            }
            catch (Exception swallowed)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    swallowed,
                    "SelectionExtensionManager.cs:361 SelectionExtensionManager.SafeDeleteDirectory",
                    null);
            }
        }

        /// <summary>
        /// Null or blank messages become a fixed fallback; others have CR and LF replaced by
        /// spaces, are trimmed and are cut to 240 characters.
        /// </summary>
        private static string SafeErrorMessage(Exception exception)
        {
            string message = exception == null ? string.Empty : exception.Message;
            if (string.IsNullOrWhiteSpace(message))
            {
                return "未知错误";
            }
            message = message.Replace("\r", " ").Replace("\n", " ").Trim();
            return message.Length > 240 ? message.Substring(0, 240) : message;
        }
    }

    /// <summary>
    /// Created only through Loaded and Failed; every string property is non-null, with empty
    /// strings in place of missing values.
    /// </summary>
    internal sealed class SelectionExtensionLoadResult
    {
        internal bool Success { get; private set; }
        internal bool InstalledNow { get; private set; }
        internal string ExtensionId { get; private set; }
        internal string Version { get; private set; }
        internal string ExtensionDirectory { get; private set; }
        internal string ErrorMessage { get; private set; }

        internal static SelectionExtensionLoadResult Loaded(
            string extensionId,
            string version,
            string extensionDirectory,
            bool installedNow)
        {
            return new SelectionExtensionLoadResult
            {
                Success = true,
                InstalledNow = installedNow,
                ExtensionId = extensionId ?? string.Empty,
                Version = version ?? string.Empty,
                ExtensionDirectory = extensionDirectory ?? string.Empty,
                ErrorMessage = string.Empty
            };
        }

        /// <summary>
        /// A blank message is replaced by a default text so ErrorMessage is never empty on failure.
        /// </summary>
        internal static SelectionExtensionLoadResult Failed(string message)
        {
            return new SelectionExtensionLoadResult
            {
                Success = false,
                InstalledNow = false,
                ExtensionId = string.Empty,
                Version = string.Empty,
                ExtensionDirectory = string.Empty,
                ErrorMessage = string.IsNullOrWhiteSpace(message)
                    ? BrandRuntime.Text("创爆插件加载失败。")
                    : message
            };
        }
    }
}
