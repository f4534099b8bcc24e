/*
 * Keeps a local library of stickers, background music, LUTs and fonts, built from manifest.json
 * files that list each asset with a category, source, license and SHA-256. Load reads the active
 * version folder (named in state.json, else the bundled v1.0.0) and then the user's custom folder,
 * both through ReadVersion, which keeps only entries that pass every check. Import checks a single
 * audio or PNG file, stores it in custom under its content hash and rewrites the custom manifest.
 * Update downloads an HTTPS zip whose hash must match, unpacks it into a staging folder and
 * validates it strictly with ReadVersion. It then moves the folder into versions and marks it
 * active in state.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed class SuperMixAssets
    {
        /// <summary>
        /// Writable folder under dataRoot holding state.json, the versions and custom folders and
        /// temporary incoming-* staging folders.
        /// </summary>
        internal readonly string Root;
        /// <summary>
        /// Folder whose versions/v1.0.0 is the default library and the source of fallback fonts.
        /// </summary>
        internal readonly string Bundled;
        /// <summary>
        /// Only Load replaces this list; ReadVersion appends to it in non-strict mode, so messages
        /// from Import or Update calls stay until the next Load.
        /// </summary>
        internal List<string> Warnings = new List<string>();
        internal SuperMixAssets(string dataRoot, string bundleRoot)
        {
            Root = Path.Combine(dataRoot, "auto-mix-assets");
            Bundled = bundleRoot;
        }
        /// <summary>
        /// Rejects blank, rooted or colon-bearing paths, then requires the resolved path to lie
        /// strictly below root. For root C:\a, "..\b" resolves to C:\b and fails the C:\a\ prefix
        /// test, and "." resolves to C:\a itself, which fails too.
        /// </summary>
        static string SafePath(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":")) throw new InvalidDataException("素材包路径无效");
            string full = Path.GetFullPath(Path.Combine(root, relative));
            if (!full.StartsWith(Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("素材包路径越界");
            return full;
        }
        /// <summary>
        /// In strict mode (Update) the first problem throws. Otherwise problems become Warnings and
        /// only the bad entry or manifest is skipped.
        /// </summary>
        void ReadVersion(string directory, List<SuperMixAsset> result, bool strict)
        {
            string manifest = Path.Combine(directory, "manifest.json");
            if (!File.Exists(manifest))
            {
                if (strict) throw new InvalidDataException("素材包缺少清单");
                return;
            }
            SuperMixAssetManifest items;
            try
            {
                items = SuperMixJson.New().Deserialize<SuperMixAssetManifest>(File.ReadAllText(manifest, Encoding.UTF8));
                // A manifest with no files list or more than 10000 entries is treated the same as
                // unparsable JSON.
                if (items == null || items.files == null || items.files.Count > 10000) throw new InvalidDataException("素材库清单无效");
            }
            catch (Exception)
            {
                if (strict) throw;
                Warnings.Add("素材库清单无法读取，保留原文件并跳过该素材库");
                return;
            }
            foreach (SuperMixAsset item in items.files)
            {
                try
                {
                    string file = SafePath(directory, item.path);
                    // Checks run in order: allowed category, non-blank source and license, file
                    // present, then hash equal ignoring case. A null item fails earlier on
                    // item.path, and the catch below names it as an invalid record.
                    if (!new[] { "stickers", "bgm", "luts", "fonts" }.Contains(item.category) || string.IsNullOrWhiteSpace(item.source) || string.IsNullOrWhiteSpace(item.license) || !File.Exists(file) || !string.Equals(SuperMixJson.FileHash(file), item.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("缺失、校验失败或没有授权记录");
                    SuperMixAsset copy = SuperMixJson.Clone(item);
                    // The path is replaced with the absolute file location, so callers need not
                    // know which version folder the asset came from.
                    copy.path = file;
                    result.Add(copy);
                }
                catch (Exception exception)
                {
                    if (strict) throw;
                    Warnings.Add((item == null ? "无效素材记录" : item.name) + "：" + exception.Message + "，已排除");
                }
            }
        }
        internal List<SuperMixAsset> Load()
        {
            Warnings = new List<string>();
            List<SuperMixAsset> result = new List<SuperMixAsset>();
            string version = Path.Combine(Bundled, "versions", "v1.0.0");
            string state = Path.Combine(Root, "state.json");
            if (File.Exists(state))
            {
                try
                {
                    Dictionary<string, string> map = SuperMixJson.New().Deserialize<Dictionary<string, string>>(File.ReadAllText(state, Encoding.UTF8));
                    // An activeVersion of "1.2.3" maps to Root/versions/v1.2.3. A missing key or
                    // bad JSON throws here and leaves the bundled default in place.
                    version = SafePath(Path.Combine(Root, "versions"), "v" + map["activeVersion"]);
                }
                catch (Exception exception)
                {
                    Warnings.Add("素材库版本记录无效，使用随软件提供的素材：" + exception.Message);
                }
            }
            ReadVersion(version, result, false);
            // Custom assets are appended after the version's assets, and duplicates between the
            // two are not removed.
            ReadVersion(Path.Combine(Root, "custom"), result, false);
            string bundledVersion = Path.Combine(Bundled, "versions", "v1.0.0");
            // Fallback runs only when no font survived and the active folder is not already the
            // bundled one, compared as full paths, so the bundled folder is not read twice.
            if (!result.Any(x => x.category == "fonts") && !string.Equals(Path.GetFullPath(version), Path.GetFullPath(bundledVersion), StringComparison.OrdinalIgnoreCase))
            {
                List<SuperMixAsset> fallback = new List<SuperMixAsset>();
                ReadVersion(bundledVersion, fallback, false);
                result.AddRange(fallback.Where(x => x.category == "fonts"));
                // The warning is added only when the bundled folder actually supplied fonts.
                if (result.Any(x => x.category == "fonts")) Warnings.Add("当前素材库没有有效字体，已使用软件自带中文字体");
            }
            // These minimum counts only add warnings; the list is returned regardless.
            if (result.Count(x => x.category == "stickers") < 20) Warnings.Add("贴纸不足20个，成品包装差异可能较小");
            if (result.Count(x => x.category == "bgm") < 10) Warnings.Add("背景音乐不足10首，可导入有商用授权的音乐");
            return result;
        }
        internal void Import(string path, string category, SuperMixTools tools, CancellationToken token)
        {
            // Only bgm and stickers can be imported; fonts and LUTs come only from version
            // packages.
            if (category != "bgm" && category != "stickers") throw new InvalidOperationException();
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (!(category == "bgm" ? new[] { ".mp3", ".m4a", ".wav" } : new[] { ".png" }).Contains(extension)) throw new InvalidDataException("不支持的素材库格式");
            double duration = 0;
            if (category == "bgm")
            {
                Dictionary<string, object> probe = tools.Probe(path, token);
                List<Dictionary<string, object>> streams = SuperMixTools.Streams(probe);
                if (!streams.Any(x => Convert.ToString(SuperMixTools.Get(x, "codec_type")) == "audio")) throw new InvalidDataException("文件没有音轨");
                // Duration comes from the probe's format section, and anything under 30 seconds is
                // refused.
                duration = SuperMixJson.Number(SuperMixTools.Get(SuperMixTools.Get(probe, "format") as Dictionary<string, object>, "duration"));
                if (duration < 30) throw new InvalidDataException("背景音乐至少需要30秒");
            }
            // Decodes the whole file into ffmpeg's null output with -xerror, so any decode error
            // gives a nonzero exit code and the import is refused.
            SuperMixProcessResult decode = tools.FfmpegRun(new[] { "-v", "error", "-xerror", "-nostdin", "-i", path, "-f", "null", "-" }, token, null, 600000);
            if (decode.Code != 0) throw new InvalidDataException("素材无法完整解码");
            string custom = Path.Combine(Root, "custom");
            Directory.CreateDirectory(Path.Combine(custom, category));
            string hash = SuperMixJson.FileHash(path);
            // Naming the copy by content hash means importing the same bytes again reuses the
            // stored file, and File.Copy is only attempted when it is absent.
            string destination = Path.Combine(custom, category, hash + extension);
            if (!File.Exists(destination)) File.Copy(path, destination);
            string manifest = Path.Combine(custom, "manifest.json");
            SuperMixAssetManifest set = File.Exists(manifest) ? SuperMixJson.New().Deserialize<SuperMixAssetManifest>(File.ReadAllText(manifest, Encoding.UTF8)) : new SuperMixAssetManifest();
            // Removing any record with the same hash first means a re-import replaces the entry,
            // with the newest file name, rather than duplicating it.
            set.files.RemoveAll(x => x.id == hash);
            // The relative path uses forward slashes and is resolved against custom by SafePath
            // when Load reads it back. Stickers keep duration 0.
            set.files.Add(new SuperMixAsset { id = hash, name = Path.GetFileName(path), path = category + "/" + hash + extension, category = category, sha256 = hash, source = "用户自行导入：" + Path.GetFileName(path), license = "用户已确认拥有商用使用授权", duration = duration });
            SuperMixJson.Save(manifest, set);
        }
        internal void Update(string url, string expectedHash, CancellationToken token)
        {
            Uri uri;
            // Both checks run before anything touches the disk: the URL must be absolute https and
            // the hash exactly 64 hex digits.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || expectedHash == null || !Regex.IsMatch(expectedHash, "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("更新需要HTTPS素材包地址及可信SHA256校验值");
            Directory.CreateDirectory(Root);
            // A fresh GUID-named staging folder per call keeps concurrent or failed updates apart;
            // the finally block removes it.
            string incoming = Path.Combine(Root, "incoming-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(incoming);
            string archive = Path.Combine(incoming, "assets.zip");
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = 60000;
                request.ReadWriteTimeout = 60000;
                // Redirects are not followed, so a redirect target is never downloaded. Any
                // response other than 200 that reaches the loop is rejected.
                request.AllowAutoRedirect = false;
                // Cancelling the token aborts the request, which makes a blocked GetResponse or
                // Read fail instead of waiting out the 60-second timeouts.
                using (token.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream source = response.GetResponseStream())
                using (FileStream target = File.Create(archive))
                {
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("素材包下载失败或重定向未获校验");
                    byte[] buffer = new byte[65536];
                    int count;
                    long bytes = 0;
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        bytes += count;
                        // The 1 GiB cap (1073741824 bytes) is checked while streaming, so an
                        // oversized download stops early instead of filling the disk.
                        if (bytes > 1024L * 1024L * 1024L) throw new InvalidDataException("素材包超过1GiB，请拆分素材包");
                        target.Write(buffer, 0, count);
                    }
                }
                // The hash is computed after the using block has closed the file, so it covers
                // every written byte.
                if (!string.Equals(SuperMixJson.FileHash(archive), expectedHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("素材包SHA256不匹配，未安装");
                string staged = Path.Combine(incoming, "version");
                Directory.CreateDirectory(staged);
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                {
                    // Limits use the entries' declared uncompressed sizes, checked before anything
                    // is extracted.
                    if (zip.Entries.Count > 10000 || zip.Entries.Sum(x => x.Length) > 1024L * 1024L * 1024L) throw new InvalidDataException("素材包解压范围过大");
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        token.ThrowIfCancellationRequested();
                        string target = SafePath(staged, entry.FullName);
                        // Entries whose name ends in "/" are directory records.
                        if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(target);
                        else
                        {
                            // The high 16 bits of the external attributes hold a Unix mode, and
                            // file-type bits 0xA000 mark a symbolic link.
                            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("素材包不能包含符号链接");
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // Overwrite is off, so two entries with the same name make extraction
                            // throw.
                            entry.ExtractToFile(target, false);
                        }
                    }
                }
                List<SuperMixAsset> ignored = new List<SuperMixAsset>();
                // Validation is strict, so any bad entry aborts the update. The collected assets
                // are discarded because only the check matters here.
                ReadVersion(staged, ignored, true);
                SuperMixAssetManifest set = SuperMixJson.New().Deserialize<SuperMixAssetManifest>(File.ReadAllText(Path.Combine(staged, "manifest.json"), Encoding.UTF8));
                // A version such as "2.0.1" is installed at Root/versions/v2.0.1.
                if (!Regex.IsMatch(set.version, @"^[0-9]+\.[0-9]+\.[0-9]+$")) throw new InvalidDataException("素材版本无效");
                string versionRoot = Path.Combine(Root, "versions");
                string final = SafePath(versionRoot, "v" + set.version);
                if (Directory.Exists(final)) throw new InvalidDataException("该素材版本已存在，拒绝覆盖");
                Directory.CreateDirectory(Path.GetDirectoryName(final));
                // The package becomes visible under versions only after it has been fully
                // extracted and validated.
                Directory.Move(staged, final);
                string state = Path.Combine(Root, "state.json");
                string previous = "";
                if (File.Exists(state))
                {
                    Dictionary<string, string> map = SuperMixJson.New().Deserialize<Dictionary<string, string>>(File.ReadAllText(state, Encoding.UTF8));
                    if (map.ContainsKey("activeVersion")) previous = map["activeVersion"];
                }
                // state.json is written last, so a failure earlier leaves the previously active
                // version in use. The old activeVersion, or an empty string, is kept as
                // previousVersion.
                SuperMixJson.Save(state, new Dictionary<string, string> { { "activeVersion", set.version }, { "previousVersion", previous } });
            }
            finally
            {
                string full = Path.GetFullPath(incoming);
                // The folder is deleted only when it resolves to Root\incoming-*. After a
                // successful move it still holds the downloaded zip.
                if (full.StartsWith(Path.GetFullPath(Root).TrimEnd('\\') + "\\incoming-", StringComparison.OrdinalIgnoreCase)) Directory.Delete(full, true);
            }
        }
    }
}
