/*
 * Checks that an installation directory holds a well-formed release manifest before files in it
 * are replaced. Read rejects drive roots, missing or linked directories and linked or oversized
 * manifests, then checks the schema, the optional app, entry point and version, and every file
 * record. Any failure is turned into InstallationRepairRequiredException, whose reason code and
 * message tell the user to reinstall into a new empty folder.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal static class InstalledReleaseInventory
    {
        internal const string ManifestName = "release-manifest.json";

        /// <summary>
        /// Returns the parsed manifest, or null only when allowEmpty is set and the directory has
        /// no entries at all. Empty expected values skip the matching identity check.
        /// </summary>
        internal static Dictionary<string, object> Read(string directory, bool allowEmpty,
            string expectedAppId = null, string expectedEntryPoint = null, string expectedVersion = null)
        {
            string root = Path.GetFullPath(directory);
            string path = Path.Combine(root, ManifestName);
            // InstallationRepairRequiredException derives from IOException, so it is rethrown by
            // the first handler before the IOException handler can wrap it a second time. Other
            // errors are mapped to reason codes.
            try
            {
                string normalized = root.TrimEnd('\\', '/');
                string driveRoot = (Path.GetPathRoot(root) ?? "").TrimEnd('\\', '/');
                // Comparing against the trimmed path root rejects a path such as "D:\" itself.
                if (string.Equals(normalized, driveRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InstallationRepairRequiredException(root, "directory-root", "安装目录不能是磁盘根目录");
                if (!Directory.Exists(root)) throw new InstallationRepairRequiredException(root, "directory-missing", "安装目录不存在");
                if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new InstallationRepairRequiredException(root, "directory-link", "安装目录是链接目录，无法安全更新");
                if (!File.Exists(path))
                {
                    // An empty directory is a fresh install target; a non-empty one without a
                    // manifest needs repair.
                    if (allowEmpty && Directory.GetFileSystemEntries(root).Length == 0) return null;
                    throw new InstallationRepairRequiredException(root, "inventory-missing", "安装目录缺少安装清单");
                }
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InstallationRepairRequiredException(root, "inventory-link", "安装清单是链接文件");
                if (new FileInfo(path).Length > 16L * 1024 * 1024) throw new InvalidDataException("安装清单超出大小限制。");
                JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 32 };
                Dictionary<string, object> manifest = s.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, System.Text.Encoding.UTF8));
                Version manifestVersion;
                // Value turns a numeric 1 into "1", so SchemaVersion may be stored as a number or
                // as a string.
                if (Value(manifest, "SchemaVersion") != "1" || !Version.TryParse(Value(manifest, "Version"), out manifestVersion))
                    throw new InvalidDataException("安装清单格式或版本无效。");
                if ((!string.IsNullOrEmpty(expectedAppId) && Value(manifest, "AppId") != expectedAppId) ||
                    (!string.IsNullOrEmpty(expectedEntryPoint) && Value(manifest, "EntryPoint") != expectedEntryPoint))
                    throw new InvalidDataException("安装清单与当前软件身份不匹配。");
                if (!string.IsNullOrEmpty(expectedVersion))
                {
                    Version expectedInstalled;
                    if (!Version.TryParse(expectedVersion, out expectedInstalled) || !SameVersion(manifestVersion, expectedInstalled))
                        throw new InvalidDataException("安装清单与当前程序版本不一致。");
                }
                object rawFiles;
                // Files must be a JSON array.
                if (!manifest.TryGetValue("Files", out rawFiles) || !(rawFiles is IEnumerable)) throw new InvalidDataException("安装文件记录缺失。");
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object o in (IEnumerable)rawFiles)
                {
                    Dictionary<string, object> item = o as Dictionary<string, object>;
                    // An entry that is not an object yields empty strings for every field, so it
                    // fails here or at the size check and is reported as inventory-invalid.
                    string rel = SharedCoreRelease.SafePath(Value(item, "Path").Replace('\\', '/'));
                    long size;
                    // Paths must be unique ignoring case, with at most 20000 records. Size must be
                    // a non-negative integer and Sha256 exactly 64 hex digits.
                    if (!seen.Add(rel) || seen.Count > 20000 || !long.TryParse(Value(item, "Size"), out size) ||
                        size < 0 || !Regex.IsMatch(Value(item, "Sha256"), "^[a-fA-F0-9]{64}$"))
                        throw new InvalidDataException("安装文件记录无效或重复。");
                }
                if (seen.Count == 0) throw new InvalidDataException("安装文件记录为空。");
                return manifest;
            }
            catch (InstallationRepairRequiredException) { throw; }
            catch (InvalidDataException ex) { throw new InstallationRepairRequiredException(root, "inventory-invalid", "安装清单损坏或与当前软件不一致", ex); }
            catch (UnauthorizedAccessException ex) { throw new InstallationRepairRequiredException(root, "inventory-unreadable", "无法读取安装目录或清单", ex); }
            catch (IOException ex) { throw new InstallationRepairRequiredException(root, "inventory-unreadable", "无法读取安装目录或清单", ex); }
            catch (Exception ex) { throw new InstallationRepairRequiredException(root, "inventory-invalid", "安装清单损坏或与当前软件不一致", ex); }
        }

        private static bool SameVersion(Version left, Version right)
        {
            return left.Major == right.Major && left.Minor == right.Minor &&
                Math.Max(0, left.Build) == Math.Max(0, right.Build) &&
                Math.Max(0, left.Revision) == Math.Max(0, right.Revision);
        }

        /// <summary>
        /// Returns "" for a null item or a missing key, so lookups never throw and the checks
        /// reject the empty value.
        /// </summary>
        private static string Value(Dictionary<string, object> item, string key)
        {
            object value;
            return item != null && item.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }
    }

    /// <summary>
    /// Carries a stable ReasonCode, such as "inventory-missing", for callers, while the message
    /// shows the user both paths and the recovery steps. Because it is an IOException, general
    /// IOException handlers catch it too.
    /// </summary>
    internal sealed class InstallationRepairRequiredException : IOException
    {
        internal readonly string ReasonCode;
        internal readonly string InstallDirectory;
        internal readonly string ManifestPath;
        internal InstallationRepairRequiredException(string directory, string code, string reason, Exception inner = null)
            : base(reason + "，本轮没有替换程序文件。\r\n\r\n安装目录：" + directory + "\r\n安装清单：" + Path.Combine(directory, "release-manifest.json") + "\r\n\r\n请使用本品牌最新的完整安装包，在安装位置选择一个新的空文件夹。没有清单的非空目录会由新版安装器自动改用新目录。原目录的账号、素材和任务文件已保留，请勿删除原目录或手动补写清单。", inner)
        {
            ReasonCode = code; InstallDirectory = directory; ManifestPath = Path.Combine(directory, InstalledReleaseInventory.ManifestName);
        }
    }
}
