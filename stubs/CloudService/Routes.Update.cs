// Stand-in for the maker's software-update service: the release check and the package download.
// It serves one release made from a folder of built files, named by the setting
// DORBEREL_STANDIN_RELEASE_DIRECTORY (the folder holds release-manifest.json and the files it
// lists). It signs nothing: the manifest carries whatever publisher signature the folder has, so
// the client refuses an unsigned release where it checks the signature.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CloudService
{
    internal static partial class Routes
    {
        internal static void RegisterUpdate(Dictionary<string, Func<CloudRequest, CloudResponse>> routes)
        {
            routes["GET /v1/software-updates/latest"] = LatestRelease;
            routes["GET /v1/software-updates/package.zip"] = request =>
            {
                string folder = ReleaseFolder();
                return folder == null ? CloudResponse.Json(new { success = false, code = "NOT_FOUND" }, 404) : CloudResponse.Bytes(Package(folder), "application/zip");
            };
        }

        static string ReleaseFolder()
        {
            string folder = Environment.GetEnvironmentVariable("DORBEREL_STANDIN_RELEASE_DIRECTORY");
            return !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, "release-manifest.json")) ? folder : null;
        }

        /// <summary>The release is offered only to a client whose currentVersion is older than the folder's manifest.</summary>
        static CloudResponse LatestRelease(CloudRequest request)
        {
            string appId, current, folder = ReleaseFolder();
            request.Query.TryGetValue("appId", out appId);
            request.Query.TryGetValue("currentVersion", out current);
            var answer = new Dictionary<string, object> { { "protocol", "shared-core-v1" }, { "appId", appId ?? "" }, { "updateAvailable", false } };
            if (folder == null) return CloudResponse.Json(answer);
            var manifest = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(folder, "release-manifest.json"), Encoding.UTF8)) as Dictionary<string, object>;
            string version = Convert.ToString(manifest["Version"]);
            Version installed, offered;
            if (!Version.TryParse(version, out offered) || (Version.TryParse(current, out installed) && installed >= offered)) return CloudResponse.Json(answer);
            byte[] package = Package(folder);
            answer["updateAvailable"] = true;
            answer["releaseId"] = "local-" + version;
            answer["version"] = version;
            answer["displayVersion"] = version;
            answer["channel"] = "stable";
            answer["mandatory"] = false;
            answer["releaseNotes"] = new[] { "本机构建的版本 " + version };
            answer["package"] = new Dictionary<string, object>
            {
                { "downloadUrl", "http://" + request.Headers["Host"] + "/v1/software-updates/package.zip" },
                { "fileName", "package.zip" },
                { "size", package.Length },
                { "sha256", Sha256(package) }
            };
            return CloudResponse.Json(answer);
        }

        /// <summary>Every file of the folder, under its relative path, in name order.</summary>
        static byte[] Package(string folder)
        {
            using (var buffer = new MemoryStream())
            {
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
                    Array.Sort(files, StringComparer.Ordinal);
                    foreach (string file in files)
                        zip.CreateEntryFromFile(file, file.Substring(folder.TrimEnd('/', '\\').Length + 1).Replace('\\', '/'));
                }
                return buffer.ToArray();
            }
        }

        static string Sha256(byte[] value)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "");
        }
    }
}
