/*
 * Works out, for diagnostics, which branded build is installed in a directory, trying three
 * sources in order: a signed brand bundle, a release manifest, and finally known executable file
 * names. Paths are rejected unless they are rooted at a drive letter and no existing component is
 * a reparse point. identityStatus records which source produced the result: unverified or
 * signed-brand-verified for the bundle, manifest-display-only for the manifest, and
 * legacy-filename for file names. Null means no source matched.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Linq;

namespace Dorberel.Diagnostics
{
    internal sealed class DiagnosticInstallationIdentity
    {
        public string directory;
        public string brand;
        public string entryPoint;
        public string runtimeName;
        public string updater;
        public string storageProduct;
        public string identityStatus;
        /// <summary>
        /// Entries, Brands and Vendors are parallel arrays in which index i of each describes the
        /// same build, so they must keep the same length and order.
        /// </summary>
        private static readonly string[] Entries = new[] { "QianchuanAuto.exe", "一刀不剪.exe", "抖自动.exe", "瞬爆.exe", "Renvibex.exe", "Pelvefen.exe", "Velribex.exe" };
        private static readonly string[] Brands = new[] { "创爆", "一刀不剪", "抖自动", "瞬爆", "一刀不剪", "抖自动", "瞬爆" };
        private static readonly string[] Vendors = new[] { "Dorberel", "Renvibex", "Pelvefen", "Velribex", "Renvibex", "Pelvefen", "Velribex" };
        /// <summary>
        /// Returns true only when the full path's root is a drive letter followed by a backslash,
        /// which rules out UNC and device paths, and neither the path nor any existing ancestor has
        /// the ReparsePoint attribute. Any exception gives false.
        /// </summary>
        internal static bool Plain(string path)
        {
            try
            {
                if (!Regex.IsMatch(Path.GetPathRoot(Path.GetFullPath(path)) ?? "", @"^[A-Za-z]:\\$")) return false;
                for (var p = path; !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
                    if ((System.IO.File.Exists(p) || Directory.Exists(p)) && (System.IO.File.GetAttributes(p) & System.IO.FileAttributes.ReparsePoint) != 0) return false;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Looks up the key case-insensitively and returns the value only if it is a string. A null
        /// dictionary, a missing key or a non-string value all give an empty string, so callers
        /// never receive null.
        /// </summary>
        private static string Text(System.Collections.Generic.Dictionary<string, object> row, string key) { if (row == null) return ""; var value = row.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase)); return value.Value as string ?? ""; }
        /// <summary>
        /// Returns null if the file is missing or fails Plain, and throws InvalidDataException when
        /// the file exceeds limit bytes. The same limit caps the JSON length, nesting is limited to
        /// 32, and the share flags let other processes write or delete the file while it is read.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> Read(string path, int limit)
        {
            if (!File.Exists(path) || !Plain(path)) return null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length > limit) throw new InvalidDataException("identity file too large");
                using (var reader = new StreamReader(stream, Encoding.UTF8, true)) return new JavaScriptSerializer { MaxJsonLength = limit, RecursionLimit = 32 }.Deserialize<System.Collections.Generic.Dictionary<string, object>>(reader.ReadToEnd());
            }
        }
        /// <summary>
        /// Accepts a bare file name only: non-blank, equal to its own GetFileName, free of
        /// separators, colons, wildcards and other invalid characters, and at most 120 characters.
        /// "Foo.exe" passes; "sub\Foo.exe" fails.
        /// </summary>
        private static bool LocalFile(string value) { return !string.IsNullOrWhiteSpace(value) && Path.GetFileName(value) == value && value.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) < 0 && value.Length <= 120; }
        internal static DiagnosticInstallationIdentity Detect(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory) || !Plain(directory)) return null;
            // Stored as a full path without trailing separators, so the combined paths below and
            // the result's directory use one form.
            directory = Path.GetFullPath(directory).TrimEnd('\\', '/');
            var bundlePath = Path.Combine(directory, "brand", "brand.bundle.json");
            if (File.Exists(bundlePath))
            {
                // The bundle is used only when an entry executable or a manifest sits beside it;
                // otherwise control falls through to the manifest and file-name checks.
                if (File.Exists(Path.Combine(directory, "QianchuanAuto.exe")) || File.Exists(Path.Combine(directory, "release-manifest.json")) || Entries.Any(e => File.Exists(Path.Combine(directory, e))))
                {
                    // The result starts as unverified and is returned unchanged on an unknown key
                    // id, bad base64, a failed signature, a wrong kind or brand id, or any
                    // exception.
                    var result = new DiagnosticInstallationIdentity { directory = directory, brand = "OEM（身份未核验）", entryPoint = "QianchuanAuto.exe", identityStatus = "unverified" };
                    try
                    {
                        var bundle = Read(bundlePath, 25 * 1024 * 1024); var key = QianchuanAuto.BrandTrust.Find(Text(bundle, "KeyId"));
                        if (key == null) return result;
                        var payload = Convert.FromBase64String(Text(bundle, "Payload")); var signature = Convert.FromBase64String(Text(bundle, "Signature"));
                        using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider { PersistKeyInCsp = false })
                        { rsa.FromXmlString(key.PublicKeyXml); if (!rsa.VerifyData(payload, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), signature)) return result; }
                        var display = new JavaScriptSerializer { MaxJsonLength = 25 * 1024 * 1024 }.Deserialize<System.Collections.Generic.Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
                        // The payload is parsed only after verification, and must name
                        // brand-bundle-v1 and the same BrandId as the key, which ties the bundle
                        // to the key that signed it.
                        if (Text(display, "Kind") != "brand-bundle-v1" || Text(display, "BrandId") != key.BrandId) return result;
                        // Known brand ids map to fixed display names; any other verified id gets
                        // the generic OEM name.
                        result.brand = key.BrandId == "dorberel" ? "创爆" : key.BrandId == "oem-renvibex" ? "一刀不剪" : key.BrandId == "pelvefen" ? "抖自动" : key.BrandId == "velribex" ? "瞬爆" : "本软件 OEM";
                        result.runtimeName = key.StorageVendor; result.storageProduct = key.StorageProduct; result.updater = "TaltaLix.exe"; result.identityStatus = "signed-brand-verified";
                    }
                    catch { }
                    return result;
                }
            }
            var manifestPath = Path.Combine(directory, "release-manifest.json");
            try
            {
                if (File.Exists(manifestPath))
                {
                    var manifest = Read(manifestPath, 2 * 1024 * 1024);
                    var entry = Text(manifest, "entryPoint");
                    // The manifest counts only if entryPoint is a bare .exe name, the web app
                    // script exists under assets, and either appId matches or both brandSlug and
                    // brandName are non-empty.
                    if (LocalFile(entry) && entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(Path.Combine(directory, "assets", "one-cut-web", "app.js")) && (Text(manifest, "appId") == "qianchuan-auto" || (Text(manifest, "brandSlug").Length > 0 && Text(manifest, "brandName").Length > 0)))
                    {
                        // index is -1 when entry is not a known file name, which selects the later
                        // fallbacks.
                        var index = Array.FindIndex(Entries, e => e.Equals(entry, StringComparison.OrdinalIgnoreCase));
                        var updater = Text(manifest, "updater"); var trust = QianchuanAuto.BrandTrust.Find(Text(manifest, "brandSlug"));
                        // brandName takes priority over the Entries lookup; runtimeName comes from
                        // the trust entry, then the Vendors array, then the updater name without
                        // "Updater". For example, "PelvefenUpdater.exe" gives "Pelvefen".
                        return new DiagnosticInstallationIdentity { directory = directory, entryPoint = entry, brand = Data.Clean(Text(manifest, "brandName").Length > 0 ? Text(manifest, "brandName") : index >= 0 ? Brands[index] : "本软件 OEM"), runtimeName = trust != null ? trust.StorageVendor : index >= 0 ? Vendors[index] : LocalFile(updater) ? Path.GetFileNameWithoutExtension(updater).Replace("Updater", "") : "", storageProduct = trust == null ? "" : trust.StorageProduct, updater = LocalFile(updater) ? updater : "", identityStatus = "manifest-display-only" };
                    }
                }
            }
            catch { }
            // As a last resort, the first executable found in Entries order wins, and the updater
            // name is the vendor plus "Updater.exe": QianchuanAuto.exe, for example, gives
            // DorberelUpdater.exe. Exceptions from the manifest step are swallowed, so this scan
            // still runs after them.
            for (var i = 0; i < Entries.Length; i++)
                if (File.Exists(Path.Combine(directory, Entries[i]))) return new DiagnosticInstallationIdentity { directory = directory, brand = Brands[i], entryPoint = Entries[i], runtimeName = Vendors[i], updater = Vendors[i] + "Updater.exe", identityStatus = "legacy-filename" };
            return null;
        }
    }
}
