using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Checks a prepared update before it is offered for install: the staged release manifest must
    /// carry the publisher's signature (SharedCoreRelease.Validate), name the expected version, and
    /// every file it lists must be staged (or, for a file update, already installed) with the listed
    /// size and SHA-256.
    /// </summary>
    internal static class DorberelUpdatePackageValidator
    {
        /// <summary>
        /// Turns a package or manifest path into a relative "/" path; a directory entry's trailing
        /// separator is dropped and an empty name stays empty. Rooted, "..", drive and reserved
        /// names throw InvalidDataException.
        /// </summary>
        internal static string NormalizeRelativePath(string value)
        {
            string path = (value ?? string.Empty).Replace('\\', '/').TrimEnd('/');
            return path.Length == 0 ? path : SharedCoreRelease.SafePath(path);
        }

        internal static DorberelReleasePackageManifest ValidateStaging(string staging, string version, string installDirectory, bool manifestOnly)
        {
            string path = Path.Combine(staging, InstalledReleaseInventory.ManifestName);
            if (!File.Exists(path) || new FileInfo(path).Length > 16777216L) throw new InvalidDataException("更新包缺少发布清单。");
            // Any failure of the signature check is a refusal of the package.
            try { SharedCoreRelease.Validate(path); }
            catch (Exception error) when (!(error is InvalidDataException)) { throw new InvalidDataException("更新包发布签名无效。", error); }
            DorberelReleasePackageManifest manifest = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 32 }
                .Deserialize<DorberelReleasePackageManifest>(File.ReadAllText(path, Encoding.UTF8));
            Version expected, actual;
            if (manifest == null || manifest.Files == null || !DorberelAutoUpdateClient.TryParseVersion(version, out expected) ||
                !DorberelAutoUpdateClient.TryParseVersion(manifest.Version, out actual) || expected != actual)
                throw new InvalidDataException("更新包版本与发布信息不一致。");
            foreach (DorberelReleasePackageFile file in manifest.Files)
            {
                file.Path = NormalizeRelativePath(file.Path);
                if (manifestOnly) continue;
                string staged = Path.Combine(staging, file.Path);
                if (!File.Exists(staged) && installDirectory != null) staged = Path.Combine(installDirectory, file.Path);
                if (!ElleLix.FileObjectTransfer.Matches(staged, file.Size, file.Sha256)) throw new InvalidDataException("更新文件校验失败：" + file.Path);
            }
            return manifest;
        }
    }
}
