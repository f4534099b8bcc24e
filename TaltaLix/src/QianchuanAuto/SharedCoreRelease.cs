/*
 * Checks a release manifest whose base64 "CoreProof" payload is verified with RSA and SHA-256
 * against "CoreSignature" using the "dorberel" public key, and only then parsed as the descriptor.
 * Validate also checks the schema and the brand's supported version range. It requires the outer
 * manifest's identity fields and file list to match the signed descriptor in path, size and hash,
 * and rejects any brand-owned, data/ or LOCAL_ONLY_ target. ValidateEntryExecutable hashes
 * QianchuanAuto.exe on disk against its signed record. Files turns a Files list into a
 * case-insensitive path map, and SafePath rejects each entry Windows would treat specially.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace QianchuanAuto
{
    /// <summary>
    /// Checks a shared core update package and the installed entry executable against a manifest
    /// signed with the "dorberel" key from BrandTrust.
    /// </summary>
    static class SharedCoreRelease
    {
        internal const string AppId = "shared-desktop-core";
        /// <summary>
        /// A null dictionary or a missing key gives "", and values become strings, so a JSON number
        /// 1024 is compared as "1024".
        /// </summary>
        static string Text(Dictionary<string, object> item, string key) { object v; return item != null && item.TryGetValue(key, out v) ? Convert.ToString(v) : ""; }
        internal static bool IsBrandOwnedPath(string path)
        {
            // Backslashes are normalised so "brand\x" matches like "brand/x"; paths coming from
            // Files cannot contain one, because SafePath rejects them.
            var p=(path??"").Replace('\\','/');
            return p.StartsWith("brand/",StringComparison.OrdinalIgnoreCase)||p.StartsWith("assets/branding/",StringComparison.OrdinalIgnoreCase)
                || p.Equals("oem-brand.json",StringComparison.OrdinalIgnoreCase) || p.Equals("core-release.json",StringComparison.OrdinalIgnoreCase)
                || IsLegacyEntry(p) || p.Equals("VelribexUpdater.exe",StringComparison.OrdinalIgnoreCase)
                || p.Equals("PelvefenUpdater.exe",StringComparison.OrdinalIgnoreCase) || p.Equals("RenvibexUpdater.exe",StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Unlike the other checks in IsBrandOwnedPath, this comparison is exact and
        /// case-sensitive.
        /// </summary>
        internal static bool IsLegacyEntry(string name)
        { return name == "瞬爆.exe" || name == "抖自动.exe" || name == "一刀不剪.exe"; }
        /// <summary>
        /// Any other brand value, null included, falls through to "QianchuanAuto.exe".
        /// </summary>
        internal static string LegacyEntry(string brand)
        { return brand == "velribex" ? "瞬爆.exe" : brand == "pelvefen" ? "抖自动.exe" : brand == "oem-renvibex" ? "一刀不剪.exe" : "QianchuanAuto.exe"; }
        /// <summary>
        /// Returns the value unchanged or throws: it must be non-blank, at most 220 characters and
        /// use only forward slashes.
        /// </summary>
        internal static string SafePath(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 220 || value.Contains("\\")) throw new InvalidDataException("文件清单路径无效。");
            // Empty segments reject leading, trailing or doubled slashes such as "/a" or "a//b";
            // "." and ".." reject relative traversal.
            foreach (string part in value.Split('/')) if (part.Length == 0 || part=="." || part=="..") throw new InvalidDataException("文件清单包含不安全的 Windows 路径。");
              // Reserved device names match with or without an extension, so "nul" and "com1.txt"
              // fail while "console.txt" passes.
              Regex unsafePart=new Regex(@"[<>:""|?*\x00-\x1f]"), reserved=new Regex(@"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\.|$)",RegexOptions.IgnoreCase);
              foreach (string part in value.Split('/'))
                if (unsafePart.IsMatch(part) || part.EndsWith(".") || part.EndsWith(" ") || reserved.IsMatch(part)) throw new InvalidDataException("文件清单包含不安全的 Windows 路径。");
              return value;
        }
        internal static void ValidateEntryExecutable(string directory)
        {
            // JSON is limited to 16 MiB and 32 levels of nesting.
            var serializer=new JavaScriptSerializer{MaxJsonLength=16777216,RecursionLimit=32};
            var outer=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(directory,"release-manifest.json"),Encoding.UTF8));
            byte[] payload=Convert.FromBase64String(Text(outer,"CoreProof"));
            using(var rsa=new RSACryptoServiceProvider())
            {
                // PersistKeyInCsp false keeps the imported public key out of a stored key
                // container.
                rsa.PersistKeyInCsp=false; rsa.FromXmlString(BrandTrust.Find("dorberel").PublicKeyXml);
                if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(Text(outer,"CoreSignature")))) throw new InvalidDataException("主程序签名无效，请修复安装。");
            }
            var descriptor=serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
            // Only identity is checked here; SchemaVersion and the brand version range are not.
            if(Text(descriptor,"AppId")!=AppId || Text(descriptor,"PackageKind")!="shared-core-v1" || Text(descriptor,"EntryPoint")!="QianchuanAuto.exe") throw new InvalidDataException("主程序身份不匹配。");
            // Files also enforces path safety, uniqueness and hash format on the signed list.
            var files=Files(descriptor); Dictionary<string,object> item;
            if(!files.TryGetValue("QianchuanAuto.exe",out item)) throw new InvalidDataException("缺少主程序签名记录。");
            // The size must match the record's text exactly, and the hash is compared as uppercase
            // dash-free hex, ignoring case.
            using(var stream=File.OpenRead(Path.Combine(directory,"QianchuanAuto.exe"))) using(var sha256=SHA256.Create())
                if(stream.Length.ToString()!=Text(item,"Size") || !string.Equals(BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-",""),Text(item,"Sha256"),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("主程序文件与发布签名不一致。");
        }
        internal static void Validate(string path)
        {
            // Uses the running brand's version bounds.
            Validate(path,BrandRuntime.Current);
        }
        /// <summary>
        /// A null brand skips the version range check.
        /// </summary>
        internal static void Validate(string path,BrandDescriptor brand)
        {
            var serializer=new JavaScriptSerializer{MaxJsonLength=16777216,RecursionLimit=32};
            var outer=serializer.Deserialize<Dictionary<string,object>>(File.ReadAllText(path,Encoding.UTF8));
            byte[] payload=Convert.FromBase64String(Text(outer,"CoreProof"));
            using(var rsa=new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp=false; rsa.FromXmlString(BrandTrust.Find("dorberel").PublicKeyXml);
                if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(Text(outer,"CoreSignature")))) throw new InvalidDataException("公共程序包签名无效。");
            }
            var descriptor=serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
            if(Text(descriptor,"AppId")!=AppId || Text(descriptor,"PackageKind")!="shared-core-v1" || Text(descriptor,"SchemaVersion")!="1" || Text(descriptor,"EntryPoint")!="QianchuanAuto.exe")
                throw new InvalidDataException("更新包不是受支持的公共程序包。");
            // Version.TryParse needs at least major.minor, so "2.3.1" parses and "2" is rejected.
            Version coreVersion; if(!Version.TryParse(Text(descriptor,"Version"),out coreVersion)) throw new InvalidDataException("公共更新版本无效。");
            // Both bounds are inclusive; a version equal to the minimum or maximum passes.
            if(brand!=null && (coreVersion<brand.MinimumCoreVersion || coreVersion>brand.MaximumCoreVersion)) throw new InvalidDataException("当前品牌资源不支持此程序版本，请先更新品牌资源。");
            // The unsigned outer copies of these fields must equal the signed ones.
            foreach(string key in new[]{"SchemaVersion","AppId","Version","EntryPoint","PackageKind"}) if(Text(descriptor,key)!=Text(outer,key)) throw new InvalidDataException("更新描述与公共签名不一致。");
            // files comes from the signed descriptor, while signed comes from the outer manifest.
            var files=Files(descriptor); var signed=Files(outer);
            // Equal counts and every descriptor key being found in the outer map mean both lists
            // name the same paths.
            if(files.Count!=signed.Count) throw new InvalidDataException("公共更新文件数量与签名不一致。");
            Dictionary<string,object> proof;
            foreach(var pair in files)
            {
                if(!signed.TryGetValue(pair.Key,out proof) || Text(pair.Value,"Size")!=Text(proof,"Size") || !string.Equals(Text(pair.Value,"Sha256"),Text(proof,"Sha256"),StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("公共更新文件与签名不一致。");
                if(IsBrandOwnedPath(pair.Key) || pair.Key.StartsWith("data/",StringComparison.OrdinalIgnoreCase) || pair.Key.StartsWith("LOCAL_ONLY_",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("公共更新包不允许覆盖品牌或用户数据。");
            }
            // The map ignores case, so "taltalix.exe" also satisfies this check.
            if(!files.ContainsKey("QianchuanAuto.exe") || !files.ContainsKey("TaltaLix.exe")) throw new InvalidDataException("公共更新包缺少主程序或更新器。");
        }
        static Dictionary<string,Dictionary<string,object>> Files(Dictionary<string,object> descriptor)
        {
            object list;
            // A missing Files key, or a value that cannot be enumerated, is rejected.
            if(!descriptor.TryGetValue("Files",out list) || !(list is System.Collections.IEnumerable)) throw new InvalidDataException("公共文件清单缺失。");
            var result=new Dictionary<string,Dictionary<string,object>>(StringComparer.OrdinalIgnoreCase);
            foreach(object raw in (System.Collections.IEnumerable)list)
            {
                // An entry that is not an object gives a null item, so Text returns "" and
                // SafePath throws.
                var item=raw as Dictionary<string,object>; string path=SafePath(Text(item,"Path")); long size;
                // Duplicates are found ignoring case ("A.dll" and "a.dll" collide), sizes must be
                // non-negative longs, and hashes must be 64 hex digits.
                if(result.ContainsKey(path) || !long.TryParse(Text(item,"Size"),out size) || size<0 || !Regex.IsMatch(Text(item,"Sha256"),"^[a-fA-F0-9]{64}$")) throw new InvalidDataException("公共文件清单路径无效或重复。");
                result.Add(path,item);
            }
            // Checked after the loop: an empty list or more than 20000 entries is rejected.
            if(result.Count==0 || result.Count>20000) throw new InvalidDataException("公共文件清单数量无效。");
            return result;
        }
    }
}
