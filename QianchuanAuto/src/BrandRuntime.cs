/*
 * Loads the signed, encrypted brand bundle from the installation directory once per process and
 * serves its name, service addresses, storage identity and images to the rest of the program.
 * LoadBundle verifies the envelope signature against a trusted key entry, checks the version
 * range, and decrypts and validates the descriptor. LoadBundledUpdate may swap in a newer bundle
 * with the same identity. The descriptor and its root directory are shared static state guarded by
 * Sync. They are set by whichever of Initialize, InitializeForUpdate, InitializeMigration or the
 * first read of Current runs first, and the other accessors read through Current.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    static class BrandRuntime
    {
        internal const bool Enabled = true;
        internal const string BundleRelativePath = "brand/brand.bundle.json";
        internal const string AssetProtectionContext = "SharedDesktop.BrandAssets.v1.20260927";
        /// <summary>
        /// Guards current and root together, so the descriptor and its directory are always set as
        /// a pair.
        /// </summary>
        private static readonly object Sync = new object();
        private static BrandDescriptor current;
        /// <summary>
        /// Normalized installation directory of current; later initialization calls compare against
        /// it.
        /// </summary>
        private static string root;

        internal static BrandDescriptor Current
        {
            get
            {
                // The lock is reentrant, so Initialize taking Sync again on this thread does not
                // block. If loading throws, current stays null and the next read tries again.
                lock (Sync)
                {
                    if (current == null) Initialize(AppDomain.CurrentDomain.BaseDirectory);
                    return current;
                }
            }
        }

        internal static void Initialize(string installationDirectory)
        {
            // Normalizing here lets C:\App and C:\App\ compare equal below.
            string path = Path.GetFullPath(installationDirectory).TrimEnd('\\', '/');
            lock (Sync)
            {
                if (current != null)
                {
                    // A repeat call for the same directory, compared ignoring case, does nothing;
                    // any other directory is refused.
                    if (!string.Equals(root, path, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("程序运行期间不能切换品牌安装目录。");
                    return;
                }
                string bundlePath = Path.Combine(path, BundleRelativePath.Replace('/', Path.DirectorySeparatorChar));
                // The update is checked before anything is stored, so a failing bundle leaves the
                // runtime uninitialized.
                BrandDescriptor installed = LoadBundledUpdate(path, LoadBundle(bundlePath));
                root = path;
                current = installed;
            }
        }

        /// <summary>
        /// Like Initialize, but uses the installed bundle only, without looking for a bundled
        /// update.
        /// </summary>
        internal static void InitializeForUpdate(string installationDirectory)
        {
            string path = Path.GetFullPath(installationDirectory).TrimEnd('\\', '/');
            lock (Sync)
            {
                if (current != null)
                {
                    if (!string.Equals(root, path, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("程序运行期间不能切换品牌安装目录。");
                    return;
                }
                string bundlePath = Path.Combine(path, BundleRelativePath.Replace('/', Path.DirectorySeparatorChar));
                BrandDescriptor installed = LoadBundle(bundlePath);
                root = path;
                current = installed;
            }
        }

        internal static BrandDescriptor LoadBundle(string path)
        {
            // Size is checked from file metadata before the text is read, so an oversized file is
            // not read into memory.
            if (!File.Exists(path)) throw new InvalidDataException("品牌资源缺失，请使用本品牌安装器修复安装。");
            if (new FileInfo(path).Length > 25 * 1024 * 1024) throw new InvalidDataException("品牌资源包超出大小限制。");
            var serializer = new JavaScriptSerializer { MaxJsonLength = 25 * 1024 * 1024, RecursionLimit = 24 };
            BrandEnvelope envelope = serializer.Deserialize<BrandEnvelope>(File.ReadAllText(path, Encoding.UTF8));
            if (envelope == null || envelope.SchemaVersion != 1) throw new InvalidDataException("品牌资源格式不受支持。");
            // The envelope names its signer by KeyId. The trust entry supplies the public key and
            // the identity values the descriptor must match later.
            BrandTrustEntry policy = BrandTrust.Find(envelope.KeyId);
            if (policy == null) throw new InvalidDataException("品牌资源签发者不受信任。");
            // Missing fields decode to empty arrays and then fail the signature check. Malformed
            // Base64 raises FormatException rather than InvalidDataException.
            byte[] payload = Convert.FromBase64String(envelope.Payload ?? "");
            byte[] signature = Convert.FromBase64String(envelope.Signature ?? "");
            using (var verifier = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being saved in the machine key store.
                verifier.PersistKeyInCsp = false;
                verifier.FromXmlString(policy.PublicKeyXml);
                // The signature covers the raw payload bytes, so nothing inside the payload is
                // parsed before it is verified.
                if (!verifier.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("品牌资源签名无效，请使用本品牌安装器修复安装。");
            }
            BrandSealedPayload sealed_ = serializer.Deserialize<BrandSealedPayload>(Encoding.UTF8.GetString(payload));
            // The sealed BrandId must be the brand the signing key is registered for, so one
            // brand's key cannot vouch for another brand's bundle.
            if (sealed_ == null || sealed_.Kind != "brand-bundle-v1" || sealed_.BrandId != policy.BrandId)
                throw new InvalidDataException("品牌身份与签名不一致。");
            Version min, max, imageVersion;
            // All three versions must parse and the range must not be inverted. For example, a
            // minimum of 2.0 with a maximum of 1.5 is rejected.
            if (!Version.TryParse(sealed_.Version, out imageVersion) || !Version.TryParse(sealed_.MinimumCoreVersion, out min) || !Version.TryParse(sealed_.MaximumCoreVersion, out max) || min > max)
                throw new InvalidDataException("品牌兼容版本范围无效。");
            Version currentVersion = typeof(BrandRuntime).Assembly.GetName().Version;
            if (currentVersion < min || currentVersion > max) throw new InvalidDataException("品牌资源与当前程序版本不兼容，请修复安装。");
            byte[] decrypted;
            using (var aes = Aes.Create())
            using (SHA256 derivation = SHA256.Create())
            {
                // The key is the 32-byte SHA-256 hash of the context string, so the cipher runs as
                // AES-256; the IV is taken from the payload.
                aes.Key = derivation.ComputeHash(Encoding.UTF8.GetBytes(AssetProtectionContext));
                aes.IV = Convert.FromBase64String(sealed_.Iv ?? "");
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] ciphertext = Convert.FromBase64String(sealed_.Ciphertext ?? "");
                    // A wrong key or IV, or damaged ciphertext, usually ends in a padding error
                    // thrown as CryptographicException.
                    decrypted = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
                }
            }
            BrandDescriptor descriptor = serializer.Deserialize<BrandDescriptor>(Encoding.UTF8.GetString(decrypted));
            // The plaintext buffer is zeroed once it is parsed; the strings built from it remain.
            Array.Clear(decrypted, 0, decrypted.Length);
            // Every service and storage field must equal the trust entry exactly, so the signed
            // content cannot point the program at other endpoints or other account storage.
            if (descriptor == null || descriptor.BrandId != policy.BrandId || descriptor.AppId != policy.AppId ||
                descriptor.ApiBase != policy.ApiBase || descriptor.UpdateEndpoint != policy.UpdateEndpoint ||
                descriptor.StorageVendor != policy.StorageVendor || descriptor.StorageProduct != policy.StorageProduct ||
                descriptor.LegacyIdentity != policy.LegacyIdentity)
                throw new InvalidDataException("品牌服务或账号存储配置与已登记身份不一致。");
            // Colors must be # followed by six hex digits: #1A7BFF passes, while #17F and 1A7BFF
            // fail.
            if (string.IsNullOrWhiteSpace(descriptor.Name) || descriptor.Name.Length > 32 || string.IsNullOrWhiteSpace(descriptor.EnglishName) || descriptor.EnglishName.Length > 64 ||
                !Regex.IsMatch(descriptor.PrimaryColor ?? "", @"^#[0-9a-fA-F]{6}$") || !Regex.IsMatch(descriptor.SecondaryColor ?? "", @"^#[0-9a-fA-F]{6}$"))
                throw new InvalidDataException("品牌名称或主题配置无效。");
            // These internal fields are not filled by the serializer, so they are copied here from
            // the verified payload and the trust entry.
            descriptor.ResourceVersion = sealed_.Version;
            descriptor.MinimumCoreVersion = min;
            descriptor.MaximumCoreVersion = max;
            descriptor.Policy = policy;
            // Decodes the three images the interface needs now, so a missing or oversized image
            // fails the load instead of a later drawing call.
            foreach (string name in new[] { "logo-mark", "logo-sidebar", "app-icon" }) descriptor.Asset(name);
            return descriptor;
        }

        /// <summary>
        /// Looks for assets/shared-brand-updates/&lt;BrandId&gt;.json; if it is absent, the
        /// installed descriptor is returned unchanged.
        /// </summary>
        internal static BrandDescriptor LoadBundledUpdate(string directory, BrandDescriptor installed)
        {
            string updatePath = Path.Combine(directory, "assets", "shared-brand-updates", installed.BrandId + ".json");
            if (!File.Exists(updatePath)) return installed;
            // The update goes through every LoadBundle check first, and then must match the
            // installed identity, including the administrator fields.
            BrandDescriptor update = LoadBundle(updatePath);
            Version runtime = typeof(BrandRuntime).Assembly.GetName().Version; Version resourceVersion;
            if (update.BrandId != installed.BrandId || update.AppId != installed.AppId || update.ApiBase != installed.ApiBase ||
                update.UpdateEndpoint != installed.UpdateEndpoint || update.StorageVendor != installed.StorageVendor ||
                update.StorageProduct != installed.StorageProduct || update.LegacyIdentity != installed.LegacyIdentity ||
                update.AdministratorAccount != installed.AdministratorAccount || update.AdministratorId != installed.AdministratorId ||
                update.AdministratorBrandId != installed.AdministratorBrandId ||
                !Version.TryParse(update.ResourceVersion, out resourceVersion) ||
                new Version(resourceVersion.Major, resourceVersion.Minor, Math.Max(0, resourceVersion.Build), Math.Max(0, resourceVersion.Revision)) != runtime ||
                new Version(update.MinimumCoreVersion.Major, update.MinimumCoreVersion.Minor, Math.Max(0, update.MinimumCoreVersion.Build), Math.Max(0, update.MinimumCoreVersion.Revision)) != runtime)
                throw new InvalidDataException("品牌资源更新与当前版本或安装身份不一致，请修复安装。");
            return update;
        }

        /// <summary>
        /// Stores a descriptor supplied by the caller without loading or checking any bundle, and
        /// refuses to run once the runtime holds a descriptor.
        /// </summary>
        internal static void InitializeMigration(string installationDirectory, BrandDescriptor descriptor)
        {
            lock (Sync)
            {
                if (current != null) throw new InvalidOperationException("品牌环境已经初始化。");
                root = Path.GetFullPath(installationDirectory).TrimEnd('\\', '/');
                current = descriptor;
            }
        }

        // Legacy brand identifiers in the imported application source are compatibility fallbacks; visible text and service identity are runtime resources.
        internal static string Text(string text) { return text == null ? text : text.Replace("创爆", Current.Name).Replace("DORBEREL", Current.EnglishName); }
        // Customer-facing texts named by key; an unknown key is shown as it is.
        internal static string CustomerText(string key) { return key == "EmailAccount.Skipped" ? Text("已跳过补充信息，可直接使用创爆。") : key; }
        internal static string ApiUrl(string legacyUrl)
        {
            // While the email development runtime is enabled, every address goes through it and
            // the mapping below is skipped.
            if (EmailDevelopmentRuntime.Enabled) return EmailDevelopmentRuntime.Api(legacyUrl);
            if (legacyUrl == null) return legacyUrl;
            // Only the legacy base addresses of the brand service and paths under them are
            // remapped. For example, ".../v1/login" becomes ApiBase + "/v1/login"; anything else throws.
            foreach (string legacyBase in LegacyServiceBases)
            {
                if (legacyUrl == legacyBase) return Current.ApiBase;
                // The trailing slash in the prefix test keeps a host such as api.vendor.example2
                // from matching api.vendor.example.
                if (legacyUrl.StartsWith(legacyBase + "/", StringComparison.Ordinal)) return Current.ApiBase + legacyUrl.Substring(legacyBase.Length);
            }
            throw new InvalidOperationException("品牌服务地址不在允许的范围内。");
        }
        // The pages name the one brand service under the addresses of their original modules.
        private static readonly string[] LegacyServiceBases = { "https://api.brand-service.example", "https://api.dorberelvip.example", "https://api.videostudio.example", "https://api.vendor.example" };
        internal static string Identity(string legacy) { return legacy.Replace("Dorberel.QianchuanAuto", Current.LegacyIdentity); }
        /// <summary>
        /// In development mode the storage names come from the development runtime's cloud or local
        /// endpoint, and Current is not read.
        /// </summary>
        internal static string StorageVendor { get { return EmailDevelopmentRuntime.Enabled ? (EmailDevelopmentRuntime.Cloud ? "DorberelEmailCloud" : "DorberelEmailDevelopment") : Current.StorageVendor; } }
        internal static string StorageProduct { get { return EmailDevelopmentRuntime.Enabled ? (EmailDevelopmentRuntime.Cloud ? EmailDevelopmentRuntime.CloudEndpoint.StorageKey : EmailDevelopmentRuntime.Endpoint.StorageKey) : Current.StorageProduct; } }
        internal static string AppId { get { return Current.AppId; } }
        internal static string UpdateEndpoint { get { return Current.UpdateEndpoint; } }
        internal static bool IsVelribex { get { return Current.BrandId == "velribex"; } }
        /// <summary>
        /// The copied Bitmap owns its pixels, so the stream and the decoded image can be disposed
        /// here; an Image from FromStream needs its stream kept open.
        /// </summary>
        internal static Image LoadImage(string name)
        {
            using (var stream = new MemoryStream(Current.Asset(name), false))
            using (Image image = Image.FromStream(stream)) return new Bitmap(image);
        }
        /// <summary>
        /// The caller receives a clone and owns it; the icon built on the stream is disposed here.
        /// </summary>
        internal static Icon LoadIcon()
        {
            using (var stream = new MemoryStream(Current.Asset("app-icon"), false))
            using (var icon = new Icon(stream)) return (Icon)icon.Clone();
        }
    }

    /// <summary>
    /// Outer file shape: a schema number, the signer's KeyId, and the Base64 payload with its
    /// signature.
    /// </summary>
    internal sealed class BrandEnvelope { public int SchemaVersion; public string KeyId, Payload, Signature; }
    /// <summary>
    /// Signed inner content: brand identity, the core version range, and the AES ciphertext of the
    /// descriptor JSON with its IV.
    /// </summary>
    internal sealed class BrandSealedPayload
    {
        public string Kind, BrandId, Version, MinimumCoreVersion, MaximumCoreVersion, Iv, Ciphertext;
    }
    internal sealed class BrandDescriptor
    {
        /// <summary>
        /// Fixed descriptor carrying only BrandId and Name; every other field is null.
        /// </summary>
        internal static readonly BrandDescriptor Legacy = new BrandDescriptor {
            BrandId = "dorberel", Name = "创爆"
        };
        public string BrandId, AppId, Name, EnglishName, ApiBase, UpdateEndpoint, StorageVendor, StorageProduct;
        public string LegacyIdentity, PrimaryColor, SecondaryColor, AdministratorAccount, AdministratorId, AdministratorBrandId, LoginLayout;
        public Dictionary<string, string> Assets;
        public Dictionary<string, string> AssetRoutes;
        public Dictionary<string, BrandAssetFile> LegacyAssetFiles;
        /// <summary>
        /// Filled by LoadBundle from the verified payload and the trust entry rather than from the
        /// JSON.
        /// </summary>
        internal string ResourceVersion;
        internal Version MinimumCoreVersion, MaximumCoreVersion;
        internal BrandTrustEntry Policy;
        /// <summary>
        /// Decoded images by name. The same array is handed to every caller, and LoadImage and
        /// LoadIcon open it read-only.
        /// </summary>
        private readonly Dictionary<string, byte[]> decodedAssets = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        /// <summary>
        /// Decodes one Base64 asset on first request and caches it under the lock, so concurrent
        /// callers decode it once. Empty images and images above 8 MiB are rejected and not cached,
        /// so every later request for them fails again.
        /// </summary>
        internal byte[] Asset(string name)
        {
            lock (decodedAssets)
            {
                byte[] cached;
                if (decodedAssets.TryGetValue(name, out cached)) return cached;
                string encoded;
                if (Assets == null || !Assets.TryGetValue(name, out encoded)) throw new InvalidDataException("品牌资源不完整：" + name);
                byte[] image = Convert.FromBase64String(encoded);
                if (image.Length == 0 || image.Length > 8 * 1024 * 1024) throw new InvalidDataException("品牌图片大小无效。");
                decodedAssets.Add(name, image); return image;
            }
        }
    }
    internal sealed class BrandAssetFile { public long Size; public string Sha256; }
    /// <summary>
    /// Registered identity for one signing key. LoadBundle requires the decrypted descriptor to
    /// match it field for field, apart from PublicKeyXml, which is used to verify the signature.
    /// </summary>
    internal sealed class BrandTrustEntry
    {
        internal string BrandId, AppId, ApiBase, UpdateEndpoint, StorageVendor, StorageProduct, LegacyIdentity, PublicKeyXml;
    }
}
