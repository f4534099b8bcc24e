/*
 * Maintains an installed copy of the desktop app by checking its release files, its signatures and
 * its desktop shortcuts, and by logging administrators in. SharedBrandShell takes the update lock
 * and validates the signed main executable through SharedCoreRelease. Only then does it rewrite
 * the brand icon and the desktop shortcuts. BrandAdministratorProtocol posts a login and accepts
 * the session only when the returned identity, role, cookies and expiry agree with
 * BrandRuntime.Current. InstalledReleaseInventory vets the install manifest and turns every
 * failure into InstallationRepairRequiredException. SharedCoreRelease checks RSA signatures over a
 * signed proof and compares its file list with the package or with files on disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace QianchuanAuto {
    /// <summary>
    /// QueueRefresh runs at most once per process because Interlocked.Exchange lets only the first
    /// caller through. Its background STA thread waits up to 240 × 500 ms, which is 120 s, for an
    /// update to finish, and gives up if one is still busy. All exceptions are swallowed. Refresh
    /// rewrites desktop.ico through a temp file and File.Replace or File.Move when its bytes differ
    /// from the brand asset. It then uses the WScript.Shell COM object to retarget every desktop
    /// .lnk whose target sits in root and is the main or legacy exe. For one brand it renames a
    /// legacy-named shortcut to the preferred name, and it creates a new shortcut when none was
    /// found.
    /// </summary>
    internal static class SharedBrandShell { private static int started; private static ThreadStart hsf; internal static void QueueRefresh() { if (Interlocked.Exchange(ref started, 1) != 0) return; Thread t = new Thread(delegate() { try { string root = AppDomain.CurrentDomain.BaseDirectory; for (int wait = 0; wait < 240 && ElleLix.UpdateTransaction.IsBusy(root); wait++) Thread.Sleep(500); if (ElleLix.UpdateTransaction.IsBusy(root)) return; using (ElleLix.UpdateTransaction.Acquire(root)) { SharedCoreRelease.ValidateEntryExecutable(root); Refresh(root, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); } } catch (Exception) { } }); t.IsBackground = true; t.SetApartmentState(ApartmentState.STA); t.Start(); } internal static void Refresh(string root, string desktop) { root = Path.GetFullPath(root).TrimEnd('\\', '/'); BrandDescriptor brand = BrandRuntime.Current; string icon = Path.Combine(root, "brand", "desktop.ico"); byte[] expected = brand.Asset("app-icon"); string tempIcon; bool current = File.Exists(icon) && Convert.ToBase64String(File.ReadAllBytes(icon)) == Convert.ToBase64String(expected); if (!current) { tempIcon = icon + "." + Guid.NewGuid().ToString("N") + ".tmp"; try { File.WriteAllBytes(tempIcon, expected); if (File.Exists(icon)) File.Replace(tempIcon, icon, null); else File.Move(tempIcon, icon); } finally { if (File.Exists(tempIcon)) File.Delete(tempIcon); } } if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop)) return; object m = null; Type t = Type.GetTypeFromProgID("WScript.Shell", true); m = Activator.CreateInstance(t); try { bool owned = false; string name = DesktopName(brand), link = Path.Combine(desktop, name + ".lnk"), preferred = null; bool hasPreferred = false; foreach (string candidate in Directory.GetFiles(desktop, "*.lnk")) { object shortcut = null; try { shortcut = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, m, new object[] { candidate }); string targetPath = Convert.ToString(shortcut.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null)); if (string.IsNullOrWhiteSpace(targetPath) || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(targetPath)), root, StringComparison.OrdinalIgnoreCase)) continue; string target = Path.GetFileName(targetPath); if (!string.Equals(target, "QianchuanAuto.exe", StringComparison.OrdinalIgnoreCase) && target != SharedCoreRelease.LegacyEntry(brand.BrandId)) continue; Update(shortcut, root, icon); owned = true; string arguments = Convert.ToString(shortcut.GetType().InvokeMember("Arguments", BindingFlags.GetProperty, null, shortcut, null)); if (string.IsNullOrWhiteSpace(arguments)) { if (string.Equals(candidate, link, StringComparison.OrdinalIgnoreCase)) hasPreferred = true; if (brand.BrandId == "oem-yidaobujian" && string.Equals(Path.GetFileName(candidate), "一刀不剪.lnk", StringComparison.OrdinalIgnoreCase)) preferred = candidate; } } catch (COMException ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "SharedBrandShell.cs:61 SharedBrandShell.Refresh", null); } finally { if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut); } } if (preferred != null) { if (!File.Exists(link)) File.Move(preferred, link); else if (hasPreferred) File.Delete(preferred); } if (!owned && !File.Exists(link)) { object shortcut = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, m, new object[] { link }); try { Update(shortcut, root, icon); } finally { Marshal.FinalReleaseComObject(shortcut); } } } finally { if (m != null && Marshal.IsComObject(m)) Marshal.FinalReleaseComObject(m); } } private static string DesktopName(BrandDescriptor brand) { return brand.BrandId == "oem-yidaobujian" ? "抖玲珑" : brand.Name; } private static void Update(object link, string root, string icon) { Type t = link.GetType(); t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(root, "QianchuanAuto.exe") }); t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { root }); t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { icon + ",0" }); t.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { DesktopName(BrandRuntime.Current) }); t.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null); } }
    /// <summary>
    /// Handles two account kinds: the brand administrator set on the current brand, which uses that
    /// brand's API base and brand-derived cookie names, and one fixed platform account, which uses
    /// the platform host and fixed cookie names.
    /// </summary>
    internal static class BrandAdministratorProtocol {
        /// <summary>
        /// When the brand has no administrator account configured, nothing matches, not even an
        /// empty input.
        /// </summary>
        internal static bool IsBrandAccount(string account) { return !string.IsNullOrEmpty(BrandRuntime.Current.AdministratorAccount) && string.Equals(account, BrandRuntime.Current.AdministratorAccount, StringComparison.OrdinalIgnoreCase); }
        internal static bool IsAdministratorAccount(string account) { return string.Equals(account, "dorberel", StringComparison.OrdinalIgnoreCase) || IsBrandAccount(account); }
        internal static string BaseUrl(string account) { return IsBrandAccount(account) ? BrandRuntime.Current.ApiBase : "https://api.platform.example"; }
        /// <summary>
        /// Hyphens are stripped from the brand id, so a brand id of "a-b" yields
        /// "cb_oem_ab_session" and "cb_oem_ab_csrf".
        /// </summary>
        internal static string CookieName(string account, bool csrf) { return IsBrandAccount(account) ? "cb_oem_" + BrandRuntime.Current.AdministratorBrandId.Replace("-", "") + (csrf ? "_csrf" : "_session") : (csrf ? "cb_admin_csrf" : "cb_admin_session"); }
        /// <summary>
        /// A missing row or key yields "" instead of throwing, so the equality checks that follow
        /// simply fail.
        /// </summary>
        private static string Text(Dictionary<string, object> row, string key) { object value; return row != null && row.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
        /// <summary>
        /// The checks run in order: account kind and username, then role and brand ownership, then
        /// both cookies and the expiry. The first check that fails returns a Fail result with its
        /// own message.
        /// </summary>
        internal static DorberelAdministratorSessionResult Parse(string account, Dictionary<string, object> body, CookieCollection cookies) {
            object adminValue;
            Dictionary<string, object> admin = body != null && body.TryGetValue("admin", out adminValue) ? adminValue as Dictionary<string, object> : null;
            // The returned username must equal the requested account, ignoring case, so a response
            // for a different administrator is rejected.
            if (!IsAdministratorAccount(account) || admin == null || !string.Equals(Text(admin, "username"), account, StringComparison.OrdinalIgnoreCase)) return DorberelAdministratorSessionResult.Fail("管理员身份校验失败。");
            if (IsBrandAccount(account)) {
                // A brand administrator needs the configured id and role AGENT. A missing or empty
                // brandId is accepted, but a present one must equal the configured brand id.
                if (Text(admin, "id") != BrandRuntime.Current.AdministratorId || Text(admin, "role") != "AGENT" || (Text(admin, "brandId") != "" && Text(admin, "brandId") != BrandRuntime.Current.AdministratorBrandId)) return DorberelAdministratorSessionResult.Fail("管理员账号不属于当前品牌。");
            } else if (Text(admin, "role") != "OWNER") return DorberelAdministratorSessionResult.Fail("平台管理员权限校验失败。");
            // Cookie names come from CookieName, so brand and platform sessions are read from
            // different cookies.
            Cookie session = cookies == null ? null : cookies[CookieName(account, false)], csrf = cookies == null ? null : cookies[CookieName(account, true)]; DateTime expires;
            // expiresAt is parsed with the invariant culture and treated as UTC when it has no
            // offset. An expiry that is already past is rejected like a missing cookie.
            if (session == null || csrf == null || string.IsNullOrWhiteSpace(session.Value) || string.IsNullOrWhiteSpace(csrf.Value) || !DateTime.TryParse(Text(body, "expiresAt"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out expires) || expires <= DateTime.UtcNow) return DorberelAdministratorSessionResult.Fail("管理员登录已失效或返回不完整。");
            // Brand sessions are capped at five minutes. If the server says one hour, ExpiresAtUtc
            // becomes now plus 5 minutes, while platform sessions keep the server value.
            if (IsBrandAccount(account) && expires > DateTime.UtcNow.AddMinutes(5)) expires = DateTime.UtcNow.AddMinutes(5);
            return new DorberelAdministratorSessionResult { Success = true, Message = "管理员验证成功", SessionToken = session.Value, CsrfToken = csrf.Value, ExpiresAtUtc = expires };
        }
        /// <summary>
        /// Sends one JSON login POST and passes the parsed body, together with the cookies stored
        /// for the "/admin/" path, to Parse. Transport and HTTP errors become Fail results instead
        /// of exceptions.
        /// </summary>
        internal static DorberelAdministratorSessionResult Authenticate(string account, string password, string version) {
            if (!IsAdministratorAccount(account)) return DorberelAdministratorSessionResult.Fail("不支持此管理员账号。");
            Uri uri; HttpWebRequest request; CookieContainer cookies; JavaScriptSerializer serializer; byte[] payload; Stream output; HttpWebResponse response; StreamReader reader; HttpWebResponse fault;
            try {
                uri = new Uri(BaseUrl(account) + "/admin/api/login"); request = (HttpWebRequest)WebRequest.Create(uri);
                // Redirects are not followed, and both the connect and the read/write timeouts are
                // 12 seconds.
                request.Method = "POST"; request.ContentType = "application/json; charset=utf-8"; request.Accept = "application/json"; request.AllowAutoRedirect = false; request.Timeout = 12000; request.ReadWriteTimeout = 12000;
                // Origin is the scheme, host and port of the login URI. A fresh CookieContainer
                // per call collects the session and CSRF cookies from this response only.
                request.Headers["Origin"] = uri.GetLeftPart(UriPartial.Authority); request.UserAgent = "SharedDesktop/" + version; cookies = new CookieContainer(); request.CookieContainer = cookies;
                serializer = new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 32 };
                payload = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object> { { "username", account }, { "password", password } })); request.ContentLength = payload.Length;
                using (output = request.GetRequestStream()) output.Write(payload, 0, payload.Length);
                using (response = (HttpWebResponse)request.GetResponse()) using (reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return Parse(account, serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()), cookies.GetCookies(new Uri(BaseUrl(account) + "/admin/")));
            } catch (WebException errorResult) {
                // A response with a status below 500, such as 401, reports a credential failure. A
                // 5xx status, or no response at all (timeout, DNS failure), reports the service as
                // unreachable. The using block accepts a null fault.
                fault = errorResult.Response as HttpWebResponse;
                using (fault) return DorberelAdministratorSessionResult.Fail(fault != null && (int)fault.StatusCode < 500 ? "管理员账号或密码验证失败。" : "暂时无法连接管理员服务，请稍后重试。");
            } catch { return DorberelAdministratorSessionResult.Fail("管理员授权结果无效，请稍后重试。"); }
        }
    }
    /// <summary>
    /// Returns null only when allowEmpty is set and the directory is empty with no manifest.
    /// Otherwise it returns the parsed manifest or throws InstallationRepairRequiredException. The
    /// catch blocks map unreadable input to the code "inventory-unreadable" and any other failure
    /// to "inventory-invalid".
    /// </summary>
    internal static class InstalledReleaseInventory { internal const string ManifestName = "release-manifest.json"; internal static Dictionary<string, object> Read(string directory, bool allowEmpty, string expectedAppId = null, string expectedEntryPoint = null, string expectedVersion = null) {
            string installDirectory = Path.GetFullPath(directory), expected = Path.Combine(installDirectory, ManifestName); try {
                // Trailing separators are trimmed on both sides, so "C:\" and its root "C:"
                // compare equal and a drive root is refused.
                string comparableRoot = installDirectory.TrimEnd('\\', '/'), systemRoot = (Path.GetPathRoot(installDirectory) ?? "").TrimEnd('\\', '/');
                if (string.Equals(comparableRoot, systemRoot, StringComparison.OrdinalIgnoreCase)) throw new InstallationRepairRequiredException(installDirectory, "directory-root", "安装目录不能是磁盘根目录");
                if (!Directory.Exists(installDirectory)) throw new InstallationRepairRequiredException(installDirectory, "directory-missing", "安装目录不存在");
                // A directory that is a reparse point (junction or symlink) is refused before the
                // manifest inside it is read.
                if ((File.GetAttributes(installDirectory) & FileAttributes.ReparsePoint) != 0) throw new InstallationRepairRequiredException(installDirectory, "directory-link", "安装目录是链接目录，无法安全更新");
                if (!File.Exists(expected)) { if (allowEmpty && Directory.GetFileSystemEntries(installDirectory).Length == 0) return null; throw new InstallationRepairRequiredException(installDirectory, "inventory-missing", "安装目录缺少安装清单"); }
                if ((File.GetAttributes(expected) & FileAttributes.ReparsePoint) != 0) throw new InstallationRepairRequiredException(installDirectory, "inventory-link", "安装清单是链接文件");
                // The 16 MiB size check runs before the file is read, matching the serializer's
                // MaxJsonLength.
                if (new FileInfo(expected).Length > 16777216L) throw new InvalidDataException("安装清单超出大小限制。");
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 32 };
                Dictionary<string, object> value = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(expected, Encoding.UTF8));
                Version manifestVersion;
                // SchemaVersion must be exactly "1", and Version must parse as a System.Version.
                if (Text(value, "SchemaVersion") != "1" || !Version.TryParse(Text(value, "Version"), out manifestVersion)) throw new InvalidDataException("安装清单格式或版本无效。");
                // The app id and entry point are compared only when the caller supplies them; null
                // or empty skips each check.
                if ((!string.IsNullOrEmpty(expectedAppId) && Text(value, "AppId") != expectedAppId) || (!string.IsNullOrEmpty(expectedEntryPoint) && Text(value, "EntryPoint") != expectedEntryPoint)) throw new InvalidDataException("安装清单与当前软件身份不匹配。");
                Version requiredVersion;
                // An expectedVersion that cannot be parsed counts as a mismatch. Equality uses
                // SameVersion, not Version.Equals.
                if (!string.IsNullOrEmpty(expectedVersion) && (!Version.TryParse(expectedVersion, out requiredVersion) || !SameVersion(manifestVersion, requiredVersion))) throw new InvalidDataException("安装清单与当前程序版本不一致。");
                object filesValue; if (!value.TryGetValue("Files", out filesValue) || !(filesValue is IEnumerable)) throw new InvalidDataException("安装文件记录缺失。");
                HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Backslashes are turned into forward slashes before SafePath, so "bin\a.dll" and
                // "bin/a.dll" count as one path. Duplicates are detected case-insensitively. A
                // non-object entry reads as an empty path, which SafePath rejects.
                foreach (object item in (IEnumerable)filesValue) { var file = item as Dictionary<string, object>; string path = SharedCoreRelease.SafePath(Text(file, "Path").Replace('\\', '/')); long size; if (!paths.Add(path) || paths.Count > 20000 || !long.TryParse(Text(file, "Size"), out size) || size < 0 || !Regex.IsMatch(Text(file, "Sha256"), "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("安装文件记录无效或重复。"); }
                // A manifest whose file list is present but empty is also rejected.
                if (paths.Count == 0) throw new InvalidDataException("安装文件记录为空。"); return value; }
            catch (InstallationRepairRequiredException) { throw; }
            catch (InvalidDataException ex) { throw new InstallationRepairRequiredException(installDirectory, "inventory-invalid", "安装清单损坏或与当前软件不一致", ex); }
            catch (UnauthorizedAccessException ex) { throw new InstallationRepairRequiredException(installDirectory, "inventory-unreadable", "无法读取安装目录或清单", ex); }
            catch (IOException ex) { throw new InstallationRepairRequiredException(installDirectory, "inventory-unreadable", "无法读取安装目录或清单", ex); }
            catch (Exception ex) { throw new InstallationRepairRequiredException(installDirectory, "inventory-invalid", "安装清单损坏或与当前软件不一致", ex); }
        }
        private static bool SameVersion(Version left, Version right) { return left.Major == right.Major && left.Minor == right.Minor && Math.Max(0, left.Build) == Math.Max(0, right.Build) && Math.Max(0, left.Revision) == Math.Max(0, right.Revision); }
        private static string Text(Dictionary<string, object> item, string key) { object value; return item != null && item.TryGetValue(key, out value) ? Convert.ToString(value) : ""; } }
    /// <summary>
    /// Derives from IOException, so callers that catch IOException also catch it. ReasonCode holds
    /// the short code, such as "directory-missing", for callers that branch on the cause.
    /// </summary>
    internal sealed class InstallationRepairRequiredException : IOException {
        internal readonly string ReasonCode, InstallDirectory, ManifestPath;
        /// <summary>
        /// The message appends the reason, the install directory and the manifest path, so the
        /// directory appears in whatever the user sees.
        /// </summary>
        internal InstallationRepairRequiredException(string directory, string code, string reason, Exception inner = null) : base(reason + "，本轮没有替换程序文件。\r\n\r\n安装目录：" + directory + "\r\n安装清单：" + Path.Combine(directory, "release-manifest.json") + "\r\n\r\n请使用本品牌最新的完整安装包，在安装位置选择一个新的空文件夹。没有清单的非空目录会由新版安装器自动改用新目录。原目录的账号、素材和任务文件已保留，请勿删除原目录或手动补写清单。", inner) { ReasonCode = code; InstallDirectory = directory; ManifestPath = Path.Combine(directory, "release-manifest.json"); }
    }
    internal static class SharedCoreRelease {
        internal const string AppId = "shared-desktop-core";
        private static string Text(Dictionary<string, object> item, string key) { object value; return item != null && item.TryGetValue(key, out value) ? Convert.ToString(value) : ""; }
        /// <summary>
        /// Lists relative paths that belong to a brand and that Validate refuses to let a shared
        /// core package contain. Separators are normalized first. Most comparisons ignore case, but
        /// legacy entry names must match exactly.
        /// </summary>
        internal static bool IsBrandOwnedPath(string path) { string value = (path ?? "").Replace('\\', '/'); return value.StartsWith("brand/", StringComparison.OrdinalIgnoreCase) || value.StartsWith("assets/branding/", StringComparison.OrdinalIgnoreCase) || value.Equals("oem-brand.json", StringComparison.OrdinalIgnoreCase) || value.Equals("core-release.json", StringComparison.OrdinalIgnoreCase) || IsLegacyEntry(value) || value.Equals("ShunbaoUpdater.exe", StringComparison.OrdinalIgnoreCase) || value.Equals("DoubaodanUpdater.exe", StringComparison.OrdinalIgnoreCase) || value.Equals("YidaobujianUpdater.exe", StringComparison.OrdinalIgnoreCase); }
        internal static bool IsLegacyEntry(string name) { return name == "瞬爆.exe" || name == "抖自动.exe" || name == "一刀不剪.exe"; }
        /// <summary>
        /// Maps a brand id to its legacy executable name. Any other id, including null, falls back
        /// to the main executable name.
        /// </summary>
        internal static string LegacyEntry(string brand) { return brand == "shunbao" ? "瞬爆.exe" : brand == "doubaodan" ? "抖自动.exe" : brand == "oem-yidaobujian" ? "一刀不剪.exe" : "QianchuanAuto.exe"; }
        /// <summary>
        /// Accepts only relative forward-slash paths of at most 220 characters and returns the
        /// value unchanged.
        /// </summary>
        internal static string SafePath(string value) {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 220 || value.Contains("\\")) throw new InvalidDataException("文件清单路径无效。");
            // Empty segments reject leading, trailing and doubled slashes. The other checks reject
            // "." and "..", reserved and control characters, trailing dots or spaces, and device
            // names such as "con.txt" or "LPT1".
            foreach (string part in value.Split('/')) if (part.Length == 0 || part == "." || part == ".." || Regex.IsMatch(part, "[<>:\"|?*\\x00-\\x1f]") || part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, "^(con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\\.|$)", RegexOptions.IgnoreCase)) throw new InvalidDataException("文件清单包含不安全的 Windows 路径。");
            return value;
        }
        /// <summary>
        /// Reads the installed manifest and verifies its RSA SHA-256 signature over CoreProof with
        /// the platform trust key. It then parses the proof itself as JSON and requires the
        /// shared-core identity. Finally it hashes QianchuanAuto.exe on disk against the signed
        /// size and hash. Any mismatch throws InvalidDataException.
        /// </summary>
        internal static void ValidateEntryExecutable(string directory) {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 32 };
            Dictionary<string, object> identity = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(directory, "release-manifest.json"), Encoding.UTF8));
            byte[] proof = Convert.FromBase64String(Text(identity, "CoreProof"));
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false }) { rsa.FromXmlString(BrandTrust.Find("dorberel").PublicKeyXml); if (!rsa.VerifyData(proof, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(Text(identity, "CoreSignature")))) throw new InvalidDataException("主程序签名无效，请修复安装。"); }
            // Identity and file data are read from the signed proof, not from the manifest's
            // unsigned top-level fields.
            Dictionary<string, object> descriptor = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(proof));
            if (Text(descriptor, "AppId") != AppId || Text(descriptor, "PackageKind") != "shared-core-v1" || Text(descriptor, "EntryPoint") != "QianchuanAuto.exe") throw new InvalidDataException("主程序身份不匹配。");
            Dictionary<string, Dictionary<string, object>> files = Files(descriptor); Dictionary<string, object> expected; if (!files.TryGetValue("QianchuanAuto.exe", out expected)) throw new InvalidDataException("缺少主程序签名记录。");
            // The size is compared as a decimal string. The hash is rendered as uppercase hex with
            // the dashes removed and compared ignoring case against the signed Sha256.
            using (FileStream stream = File.OpenRead(Path.Combine(directory, "QianchuanAuto.exe")))
            using (SHA256 hash = SHA256.Create()) if (stream.Length.ToString() != Text(expected, "Size") || !string.Equals(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""), Text(expected, "Sha256"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("主程序文件与发布签名不一致。");
        }
        /// <summary>
        /// Checks the package against the brand currently loaded by BrandRuntime.
        /// </summary>
        internal static void Validate(string path) { Validate(path, BrandRuntime.Current); }
        /// <summary>
        /// Validates an update package file. The signed descriptor must verify, name the supported
        /// core kind and schema, fall within the brand's core version range, agree with the
        /// package's own fields, and list exactly the same files with the same sizes and hashes.
        /// </summary>
        internal static void Validate(string path, BrandDescriptor brand) {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 32 };
            Dictionary<string, object> package = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
            byte[] proof = Convert.FromBase64String(Text(package, "CoreProof"));
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false }) {
                rsa.FromXmlString(BrandTrust.Find("dorberel").PublicKeyXml);
                if (!rsa.VerifyData(proof, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(Text(package, "CoreSignature")))) throw new InvalidDataException("公共程序包签名无效。");
            }
            Dictionary<string, object> descriptor = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(proof));
            if (Text(descriptor, "AppId") != AppId || Text(descriptor, "PackageKind") != "shared-core-v1" || Text(descriptor, "SchemaVersion") != "1" || Text(descriptor, "EntryPoint") != "QianchuanAuto.exe") throw new InvalidDataException("更新包不是受支持的公共程序包。");
            Version coreVersion; if (!Version.TryParse(Text(descriptor, "Version"), out coreVersion)) throw new InvalidDataException("公共更新版本无效。");
            // Passing a null brand skips the version range check. Both bounds are inclusive.
            if (brand != null && (coreVersion < brand.MinimumCoreVersion || coreVersion > brand.MaximumCoreVersion)) throw new InvalidDataException("当前品牌资源不支持此程序版本，请先更新品牌资源。");
            // The unsigned top-level fields must equal the signed ones, so a package cannot
            // advertise different values than it was signed with.
            foreach (string key in new string[] { "SchemaVersion", "AppId", "Version", "EntryPoint", "PackageKind" }) if (Text(descriptor, key) != Text(package, key)) throw new InvalidDataException("更新描述与公共签名不一致。");
            Dictionary<string, Dictionary<string, object>> expected = Files(descriptor), actual = Files(package);
            // Equal counts plus every signed entry found in the package, with unique
            // case-insensitive keys on both sides, make the two file lists match one to one.
            if (expected.Count != actual.Count) throw new InvalidDataException("公共更新文件数量与签名不一致。");
            // A signed file under a brand path, under "data/", or starting with "LOCAL_ONLY_"
            // rejects the whole package.
            foreach (var expectedFile in expected) { Dictionary<string, object> actualFile; if (!actual.TryGetValue(expectedFile.Key, out actualFile) || Text(expectedFile.Value, "Size") != Text(actualFile, "Size") || !string.Equals(Text(expectedFile.Value, "Sha256"), Text(actualFile, "Sha256"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("公共更新文件与签名不一致。"); if (IsBrandOwnedPath(expectedFile.Key) || expectedFile.Key.StartsWith("data/", StringComparison.OrdinalIgnoreCase) || expectedFile.Key.StartsWith("LOCAL_ONLY_", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("公共更新包不允许覆盖品牌或用户数据。"); }
            // Both the main executable and the updater must be listed in the signed file set.
            if (!expected.ContainsKey("QianchuanAuto.exe") || !expected.ContainsKey("TaltaLix.exe")) throw new InvalidDataException("公共更新包缺少主程序或更新器。");
        }
        /// <summary>
        /// Builds a case-insensitive map from path to file entry. Unlike
        /// InstalledReleaseInventory.Read, it does not convert backslashes, so SafePath rejects
        /// them. The count limits of 1 to 20000 are checked after the map is built.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> Files(Dictionary<string, object> descriptor) { object value; if (!descriptor.TryGetValue("Files", out value) || !(value is IEnumerable)) throw new InvalidDataException("公共文件清单缺失。"); Dictionary<string, Dictionary<string, object>> files = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase); foreach (object item in (IEnumerable)value) { Dictionary<string, object> file = item as Dictionary<string, object>; string name = SafePath(Text(file, "Path")); long size; if (files.ContainsKey(name) || !long.TryParse(Text(file, "Size"), out size) || size < 0 || !Regex.IsMatch(Text(file, "Sha256"), "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("公共文件清单路径无效或重复。"); files.Add(name, file); } if (files.Count == 0 || files.Count > 20000) throw new InvalidDataException("公共文件清单数量无效。"); return files; }
    }
}
