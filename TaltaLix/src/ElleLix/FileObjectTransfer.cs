/*
 * Downloads, verifies and unpacks update files, and reads the signed install profile that says
 * which install type a package is. A download made inside a using block of
 * UpdateTransferStatistics adds its byte and range-request counts to that thread's Current
 * instance, and Dispose writes the totals out as JSON. FileObjectTransfer.Download checks the URL
 * and target path, then resumes a ".part" file with up to three attempts and renames it only after
 * a SHA-256 match. RestoreFull swaps a staging folder for an extracted full package.
 * VerifiedFileIndex caches hashes by file identity. ComponentInstallProfile verifies an RSA
 * signature over the manifest core before it trusts the profile file's hash.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ElleLix {
    /// <summary>
    /// Collects counters for one preparation run and records them when disposed; create and dispose
    /// it on the thread that performs the downloads, because only that thread sees it through
    /// Current.
    /// </summary>
    internal sealed class UpdateTransferStatistics : IDisposable {
        /// <summary>
        /// Each thread has its own value, and downloads on a thread with no active instance skip
        /// counting because every use checks for null.
        /// </summary>
        [ThreadStatic] internal static UpdateTransferStatistics Current;
        internal long WireBytes, ReusedBytes;
        internal int RangeRequests; internal bool FullFallback;
        internal readonly UpdatePhaseMeasurements Phases = new UpdatePhaseMeasurements();
        /// <summary>
        /// The caller must set this to "prepared" before disposal for PreparationSucceeded to be
        /// written as true; otherwise the default value is recorded.
        /// </summary>
        internal string Outcome = "interrupted-or-failed";
        private readonly System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();
        private readonly string path, from, target;
        internal UpdateTransferStatistics(string file, string sourceVersion, string targetVersion) {
            path = file; from = sourceVersion; target = targetVersion; Current = this;
            Phases.Start(UpdatePhase.Preparation);
        }
        public void Dispose() {
            // Current is cleared first so that no download later on this thread adds to a record
            // that is already being written, and the phases are stopped so the snapshot is final.
            Current = null; Phases.Stop();
            try {
                // Write errors are swallowed so that Dispose never throws and hides the exception
                // that ended the using block.
                UpdateRecovery.DurableJson(path, new {
                    SchemaVersion = 1,
                    SourceVersion = from,
                    TargetVersion = target,
                    WireBytes,
                    ReusedBytes,
                    RangeRequests,
                    FullFallback,
                    ElapsedMilliseconds = elapsed.ElapsedMilliseconds,
                    Outcome,
                    Phases = Phases.Snapshot(),
                    PhasesComplete = true,
                    HelperMeasurementMode = "one-preparation-invocation",
                    PreparationSucceeded = (Outcome == "prepared")
                });
            } catch (Exception) { }
        }
    }
    /// <summary>
    /// Caches SHA-256 hashes by full path, compared without case, and keeps each hashed file open
    /// so a later call can reuse the hash while the file's identity is unchanged.
    /// </summary>
    internal sealed class VerifiedFileIndex : IDisposable {
        private readonly System.Collections.Generic.Dictionary<string, Entry> entries = new System.Collections.Generic.Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private sealed class Entry { internal FileStream Handle; internal Identity Identity; internal string Hash; }
        /// <summary>
        /// Matches the native by-handle file information layout, where each time is two 32-bit
        /// words; with Pack=4 the three longs sit at offsets 4, 12 and 20, for 52 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)] private struct Identity {
            public uint Attributes; public long Creation, Access, Write;
            public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, out Identity identity);
        internal int HashReads, ReusedReads;
        /// <summary>
        /// Returns a 64-character uppercase hex hash, reusing the cached one when volume, file
        /// index, size and last-write time all match the stored identity.
        /// </summary>
        internal string Hash(string path) {
            path = Path.GetFullPath(path);
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try {
                // When the native call fails, available is false, so the hash is still computed
                // but never cached.
                Identity identity; bool available = GetFileInformationByHandle(stream.SafeFileHandle, out identity);
                Entry entry;
                // Access time and link count are not compared, so reading the file does not
                // invalidate its entry.
                if (available && entries.TryGetValue(path, out entry) && identity.Volume == entry.Identity.Volume && identity.IndexHigh == entry.Identity.IndexHigh && identity.IndexLow == entry.Identity.IndexLow && identity.SizeHigh == entry.Identity.SizeHigh && identity.SizeLow == entry.Identity.SizeLow && identity.Write == entry.Identity.Write) { ReusedReads++; return entry.Hash; }
                // Closes any older cached handle for this path before the fresh hash replaces it,
                // which also keeps the Add below from meeting a duplicate key.
                Release(path);
                string hash; using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                // Ownership of the open stream passes to the index, and setting it to null stops
                // the finally block from closing it; Release or Dispose closes it later. While it
                // is open with FileShare.Read, no one can open the file for writing.
                HashReads++; if (available) { entries.Add(path, new Entry { Handle = stream, Identity = identity, Hash = hash }); stream = null; }
                return hash;
            } finally { if (stream != null) stream.Dispose(); }
        }
        /// <summary>
        /// Does nothing for a path that has no entry.
        /// </summary>
        internal void Release(string path) { path = Path.GetFullPath(path); Entry entry; if (!entries.TryGetValue(path, out entry)) return; entries.Remove(path); entry.Handle.Dispose(); }
        public void Dispose() { foreach (Entry entry in entries.Values) entry.Handle.Dispose(); entries.Clear(); }
    }
    internal static class FileObjectTransfer {
        internal static void ValidateUri(string value) {
            // Plain http is accepted only for a loopback host, and only when
            // DORBEREL_UPDATE_ALLOW_HTTP_LOOPBACK is exactly "1". URIs that carry user info are
            // always rejected.
            Uri uri; if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.UserInfo.Length != 0 || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback || Environment.GetEnvironmentVariable("DORBEREL_UPDATE_ALLOW_HTTP_LOOPBACK") != "1"))) throw new InvalidDataException("更新文件地址必须为 HTTPS。");
        }
        internal static string SafePath(string root, string relative) {
            relative = (relative ?? "").Replace('/', '\\');
            if (relative.Length == 0 || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0) throw new InvalidDataException("更新文件路径无效。");
            // Names that end in a dot or space are rejected because Windows trims them, which
            // would let two different names reach the same file.
            foreach (string part in relative.Split(new[]{'\\'})) if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("更新文件路径无效。");
            root = Path.GetFullPath(root).TrimEnd('\\', '/');
            string path = Path.GetFullPath(Path.Combine(root, relative));
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新文件路径越界。");
            // Walks from the result up to root, including both ends, and rejects any existing
            // component that is a reparse point; components that do not exist yet are skipped.
            for (string walk = path; walk != null; walk = Path.GetDirectoryName(walk)) {
                if ((File.Exists(walk) || Directory.Exists(walk)) && (File.GetAttributes(walk) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("更新目录不能包含链接。");
                if (string.Equals(walk, root, StringComparison.OrdinalIgnoreCase)) break;
            }
            return path;
        }
        /// <summary>
        /// Checks the size first so that files of the wrong length are never hashed; the hex
        /// comparison ignores case, and a missing file returns false.
        /// </summary>
        internal static bool Matches(string path, long size, string hash) {
            if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
            using (FileStream input = File.OpenRead(path)) using (SHA256 sha = SHA256.Create())
                return string.Equals(BitConverter.ToString(sha.ComputeHash(input)).Replace("-", ""), hash, StringComparison.OrdinalIgnoreCase);
        }
        internal static void Download(string url, string target, long size, string hash, System.Threading.CancellationToken cancel, Action<long> progress, bool allowRedirects = false, bool localAcceptanceOnly = false) {
            if (localAcceptanceOnly) LocalUpdateAcceptance.ValidateRequest(url);
            ValidateUri(url);
            // The size must lie between 0 and 2 GiB (2147483648 bytes), and the hash must be
            // exactly 64 hex digits.
            if (size < 0 || size > 2147483648L || !Regex.IsMatch(hash ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("更新文件校验信息无效。");
            // Called only for its checks: with the target's own directory as root, it validates
            // the file name and rejects links at the target and its directory.
            SafePath(Path.GetDirectoryName(target), Path.GetFileName(target));
            // An existing file that already verifies counts as reused bytes and is reported as
            // fully downloaded.
            if (Matches(target, size, hash)) { if (UpdateTransferStatistics.Current != null) UpdateTransferStatistics.Current.ReusedBytes += size; if (progress != null) progress(size); return; }
            // A target that does not verify is removed because the final File.Move fails if the
            // destination exists.
            if (File.Exists(target)) File.Delete(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            string part = target + ".part";
            SafePath(Path.GetDirectoryName(part), Path.GetFileName(part));
            Exception last = null;
            // Three attempts, with waits of 250 ms and then 500 ms between them and no wait after
            // the last.
            for (int attempt = 0; attempt < 3; attempt++) {
                cancel.ThrowIfCancellationRequested();
                try {
                    // If a crash happened after full validation but before the
                    // final rename, never discard the verified bytes.
                    if (Matches(part, size, hash)) { File.Move(part, target); return; }
                    // Resumes from the part file's current length; a part file as long as the
                    // declared size but failing verification restarts from zero.
                    long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
                    if (offset >= size) { File.Delete(part); offset = 0; }
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 30000; request.ReadWriteTimeout = 30000;
                    request.AllowAutoRedirect = allowRedirects && !localAcceptanceOnly;
                    if (localAcceptanceOnly) request.Proxy = null;
                    // Turning off compression keeps the byte counts equal to the declared size and
                    // to the Content-Range values.
                    request.MaximumAutomaticRedirections = 5; request.AutomaticDecompression = DecompressionMethods.None;
                    request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
                    // AddRange(offset) asks for everything from the offset to the end.
                    if (offset > 0) { request.AddRange(offset); if (UpdateTransferStatistics.Current != null) UpdateTransferStatistics.Current.RangeRequests++; }
                    // Cancellation aborts the request so that a blocked GetResponse or Read call
                    // fails at once instead of waiting for the 30-second timeouts.
                    using (System.Threading.CancellationTokenRegistration registration = cancel.Register(request.Abort)) using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        if (localAcceptanceOnly) {
                            LocalUpdateAcceptance.ValidateRequest(response.ResponseUri.AbsoluteUri);
                            if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
                                throw new UpdateSafetyException("LOCAL_SOURCE_INVALID", "本地模拟更新不接受下载跳转。");
                        }
                        // Checked on the final response URI so that a redirect cannot move the
                        // download to plain http or to a URI that carries user info.
                        ValidateUri(response.ResponseUri.AbsoluteUri);
                        // A 200 response to a resumed request holds the whole file, so offset is
                        // reset and the part file is overwritten through FileMode.Create.
                        bool partial = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                        if (partial) {
                            // For example, offset 1000 and size 5000 require exactly "bytes
                            // 1000-4999/5000"; any other value deletes the part file so the next
                            // attempt starts over.
                            string expected = "bytes " + offset + "-" + (size - 1) + "/" + size;
                            if (response.Headers["Content-Range"] != expected) { File.Delete(part); throw new InvalidDataException("断点响应范围不一致。"); }
                        } else if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("更新文件响应无效。");
                        else offset = 0;
                        // A length of -1, meaning unknown, skips this check; any other length must
                        // equal the remaining bytes.
                        if (response.ContentLength >= 0 && response.ContentLength != size - offset) throw new InvalidDataException("更新文件响应大小不一致。");
                        using (Stream input = response.GetResponseStream())
                        using (FileStream output = new FileStream(part, partial ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None)) {
                            byte[] buffer = new byte[131072]; int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                                if (UpdateTransferStatistics.Current != null) UpdateTransferStatistics.Current.WireBytes += read;
                                cancel.ThrowIfCancellationRequested();
                                if (offset + read > size) throw new InvalidDataException("更新文件超出声明大小。");
                                output.Write(buffer, 0, read); offset += read;
                                // Progress reports the total number of bytes on disk, including
                                // the resumed offset.
                                if (progress != null) progress(offset);
                            }
                            // Flushing to disk before verification and rename means a crash cannot
                            // leave a renamed target whose data never reached the disk.
                            output.Flush(true);
                        }
                    }
                    // A part file of full length that fails verification is deleted so the next
                    // attempt starts over; a shorter one is kept so the next attempt can resume
                    // it.
                    if (!Matches(part, size, hash)) {
                        if (new FileInfo(part).Length == size) File.Delete(part);
                        throw new InvalidDataException("更新文件 SHA-256 或长度校验失败。");
                    }
                    File.Move(part, target); return;
                } catch (Exception ex) {
                    // Cancellation wins over a retry, and this also rethrows a cancellation that
                    // was caught from inside the try.
                    cancel.ThrowIfCancellationRequested();
                    last = ex;
                    // WaitOne returns true when cancellation arrives during the wait, which ends
                    // the loop at once.
                    if (attempt < 2 && cancel.WaitHandle.WaitOne(250 * (attempt + 1))) cancel.ThrowIfCancellationRequested();
                }
            }
            throw new IOException("逐文件下载失败。", last);
        }
        /// <summary>
        /// Replaces staging with a full package: it checks space, downloads the package beside
        /// staging, extracts it into a uniquely named folder, calls validate on it, and only then
        /// swaps the folders. If any step before the moves throws, staging is left untouched.
        /// </summary>
        internal static void RestoreFull(string staging, string url, long size, string hash, Action<string> validate) {
            string packageParent = Path.GetDirectoryName(staging);
            UpdateSafety.CheckPackageSpace(packageParent, packageParent, size);
            string downloaded = Path.Combine(packageParent, "fallback.zip");
            Download(url, downloaded, size, hash, System.Threading.CancellationToken.None, null, true, LocalUpdateAcceptance.Requested);
            string replacement = Path.Combine(packageParent, "full-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(replacement); Extract(downloaded, replacement); validate(replacement);
            // The rejected staging folder is renamed aside instead of deleted, which frees the
            // name for the move that follows.
            Directory.Move(staging, Path.Combine(packageParent, "failed-sparse-" + Guid.NewGuid().ToString("N")));
            Directory.Move(replacement, staging);
        }
        /// <summary>
        /// Stops at more than 20000 entries or more than 2 GiB of declared uncompressed size;
        /// FileMode.CreateNew makes a duplicate entry name or an existing file throw.
        /// </summary>
        internal static void Extract(string zip, string destination) {
            long bytes = 0; int entries = 0;
            using (ZipArchive archive = ZipFile.OpenRead(zip)) foreach (ZipArchiveEntry entry in archive.Entries) {
                if (++entries > 20000 || (bytes+=entry.Length) > 2147483648L) throw new InvalidDataException("更新包解压规模超过安全限制。");
                bool directory = entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\");
                // Trailing separators are trimmed because SafePath rejects an empty last segment.
                string path = SafePath(destination, entry.FullName.TrimEnd('/', '\\'));
                if (directory) Directory.CreateDirectory(path); else {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (Stream input = entry.Open()) using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                }
            }
        }
    }
}
namespace QianchuanAuto {
    internal static class ComponentInstallProfile {
        internal const string FileName = "install-profile.json";
        /// <summary>
        /// CoreProof holds base64 UTF-8 JSON for Core, and CoreSignature signs those exact decoded
        /// bytes.
        /// </summary>
        private sealed class Envelope { public string CoreProof, CoreSignature; }
        private sealed class Core { public int SchemaVersion; public string AppId, PackageKind; public FileRow[] Files; }
        private sealed class FileRow { public string Path, Sha256; public long Size; }
        private sealed class Profile {
            public int SchemaVersion;
            public string InstallProfile;
            public string[] OptionalComponents;
        }
        /// <summary>
        /// Verifies with the public key that BrandTrust returns for "dorberel".
        /// </summary>
        internal static string Read(string root, string fallback = null) {
            return ReadWithKey(root, fallback, BrandTrust.Find("dorberel").PublicKeyXml);
        }
        /// <summary>
        /// Returns "full-v1" or "base-v1", or throws. A profile is trusted only when the signed
        /// manifest lists it exactly once and its size and SHA-256 match that row.
        /// </summary>
        internal static string ReadWithKey(string root, string fallback, string key) {
            string path = ElleLix.FileObjectTransfer.SafePath(root, FileName);
            string manifest = ElleLix.FileObjectTransfer.SafePath(root, "release-manifest.json");
            // A profile file with no manifest is an error; when both files are missing, the result
            // is "full-v1".
            if (!File.Exists(manifest)) { if (File.Exists(path)) throw ElleLix.UpdateDiagnostics.Attach(new InvalidDataException("安装模式缺少发布签名。"), "Profile.ManifestPresent", manifest, "signed manifest", "missing"); return "full-v1"; }
            if (new FileInfo(manifest).Length > 16777216L) throw new InvalidDataException("安装清单过大。");
            string document = File.ReadAllText(manifest, System.Text.Encoding.UTF8);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 32 };
            var envelope = serializer.Deserialize<Envelope>(document);
            if (envelope == null || string.IsNullOrEmpty(envelope.CoreProof)) throw ElleLix.UpdateDiagnostics.Attach(new InvalidDataException("安装清单公共签名缺失。"), "Profile.CoreProofPresent", manifest, "CoreProof", "missing");
            // The signature is checked over the decoded bytes before any of them are parsed.
            var coreBytes = Convert.FromBase64String(envelope.CoreProof);
            using (var signer=new System.Security.Cryptography.RSACryptoServiceProvider()){ signer.PersistKeyInCsp=false; signer.FromXmlString(key); if(!signer.VerifyData(coreBytes,System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(envelope.CoreSignature)))throw ElleLix.UpdateDiagnostics.Attach(new InvalidDataException("安装模式发布签名无效。"), "Profile.Signature", manifest, "valid publisher signature", "invalid");}
            // The strict UTF-8 decoder throws on invalid byte sequences instead of replacing them.
            var core = serializer.Deserialize<Core>(new System.Text.UTF8Encoding(false,true).GetString(coreBytes));
            if (core == null || core.SchemaVersion != 1 || core.AppId != "shared-desktop-core" || core.PackageKind != "shared-core-v1" || core.Files == null) throw ElleLix.UpdateDiagnostics.Attach(new InvalidDataException("安装模式公共身份无效。"), "Profile.CoreIdentity", manifest, "schema=1; app=shared-desktop-core; kind=shared-core-v1", "invalid-core-identity");
            var rows = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(core.Files,f=>f!=null&&string.Equals(f.Path,FileName,StringComparison.OrdinalIgnoreCase)));
            // When the manifest does not list a profile and no file exists, the install is treated
            // as "full-v1"; an unlisted file that does exist fails below with count=0.
            if (rows.Length == 0 && !File.Exists(path)) return "full-v1";
            if (rows.Length != 1 || rows[0].Size > 4096L) throw ElleLix.UpdateDiagnostics.Attach(new InvalidDataException("安装模式没有唯一的发布签名记录。"), "Profile.SignedEntry", path, "one entry; size<=4096", "count=" + rows.Length + (rows.Length == 1 ? "; size=" + rows[0].Size : ""));
            // When root has no profile file, the copy in the fallback directory is checked against
            // the same signed row.
            if (!File.Exists(path) && fallback != null) path = ElleLix.FileObjectTransfer.SafePath(fallback,FileName);
            if (!ElleLix.FileObjectTransfer.Matches(path, rows[0].Size, rows[0].Sha256)) {
                string evidence;
                // Records the actual size and lowercase hash as evidence, skipping the hash above
                // 4096 bytes; a read failure such as a missing file is reported as not
                // established.
                try { evidence = ElleLix.UpdateDiagnostics.Run("Profile.FileRead", path, rows[0].Sha256, () => { using (FileStream input=File.OpenRead(path)) using (var digest=SHA256.Create()) return "size=" + input.Length + "; sha256=" + (input.Length>4096L?"not-computed-size-limit":BitConverter.ToString(digest.ComputeHash(input)).Replace("-","").ToLowerInvariant()); }); }
                catch (Exception readError) { throw ElleLix.UpdateDiagnostics.Attach(new InvalidDataException("安装模式文件校验失败。", readError), "Profile.FileRead", path, "size=" + rows[0].Size + "; sha256=" + rows[0].Sha256, "not-established"); }
                throw ElleLix.UpdateDiagnostics.Attach(new InvalidDataException("安装模式文件校验失败。"), "Profile.FileIntegrity", path, "size=" + rows[0].Size + "; sha256=" + rows[0].Sha256, evidence);
            }
            // The profile is parsed only after its bytes match the signed row.
            Profile profile = serializer.Deserialize<Profile>(File.ReadAllText(path, System.Text.Encoding.UTF8));
            if (profile == null || profile.SchemaVersion != 1 || profile.OptionalComponents == null) throw new InvalidDataException("安装模式格式无效。");
            // Only two forms are accepted: "full-v1" with no optional components, and "base-v1"
            // with exactly "face-avatars" and "speech" in any order and without duplicates.
            if (profile.InstallProfile == "full-v1" && profile.OptionalComponents.Length == 0) return profile.InstallProfile;
            if (profile.InstallProfile == "base-v1" && System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.OrderBy(profile.OptionalComponents,x=>x,StringComparer.Ordinal),new[]{"face-avatars","speech"})) return profile.InstallProfile;
            throw new InvalidDataException("安装模式或按需组件范围未经支持。");
        }
        /// <summary>
        /// Throws when the incoming package's profile differs from the installed one; an install
        /// without a manifest accepts any incoming profile that reads without error.
        /// </summary>
        internal static void ValidateTransition(string installed, string incoming, string fallback = null) {
            string requested = Read(incoming, fallback);
            if (File.Exists(Path.Combine(installed,"release-manifest.json"))) { string current = Read(installed); if (current!=requested) throw ElleLix.UpdateDiagnostics.Attach(new InvalidDataException("安装包类型与原安装不匹配，请使用相同类型的安装包；已有组件和数据未更改。"), "Profile.Transition", Path.Combine(installed,FileName), current, requested); }
        }
        /// <summary>
        /// Matches after turning backslashes into slashes, ignoring case; "Tools" with no trailing
        /// slash does not match.
        /// </summary>
        internal static bool PreserveLegacyPath(string relative) {
            string item=(relative??"").Replace('\\','/');
            return item.StartsWith("Tools/",StringComparison.OrdinalIgnoreCase)||item.StartsWith("assets/face-mask/avatars/",StringComparison.OrdinalIgnoreCase);
        }
    }
}
