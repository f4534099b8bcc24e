/*
 * Loads the brand descriptor that customizes the application. A JSON envelope is matched to a
 * compiled-in trust entry, its RSA signature over the payload is checked, and the encrypted
 * descriptor inside is decrypted with AES; the result must repeat the trust entry's service and
 * storage identity. Initialize loads the installed bundle and may swap in a bundled update of the
 * same brand and version. The result is held in one process-wide descriptor under a lock, together
 * with its directory, and a different directory is refused afterwards. Helpers read that
 * descriptor to rewrite placeholder text, service URLs and identities, and to decode images.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Loads and verifies the signed brand bundle of the installation.
    /// </summary>
    internal static class BrandRuntime
    {
        internal const bool Enabled = true;
        /// <summary>
        /// Written with forward slashes and converted to the platform separator where it is
        /// combined with the installation directory.
        /// </summary>
        internal const string BundleRelativePath = "brand/brand.bundle.json";

        /// <summary>
        /// Hashed with SHA-256 to form the AES key in LoadBundle; changing this text changes the
        /// key, and every existing bundle would then fail to decrypt.
        /// </summary>
        internal const string AssetProtectionContext = "SharedDesktop.BrandAssets.v1.20260927";
        /// <summary>
        /// Guards both current and root, so the descriptor and its directory are always set
        /// together.
        /// </summary>
        private static readonly object Sync = new object();
        private static BrandDescriptor current;
        private static string root;

        /// <summary>
        /// Lazily initializes from the application base directory on first read. If that load
        /// throws, current stays null and the next read tries again.
        /// </summary>
        internal static BrandDescriptor Current
        {
            get
            {
                lock (Sync)
                {
                    if (current == null) Initialize(AppDomain.CurrentDomain.BaseDirectory);
                    return current;
                }
            }
        }

        /// <summary>
        /// Trailing separators are trimmed and directories are compared case-insensitively, so
        /// "C:\App\" and "C:\App" count as the same installation. A repeated call for that
        /// directory does nothing, while a different directory throws. root and current are
        /// assigned only after both loads succeed, so a failed load leaves the runtime
        /// uninitialized.
        /// </summary>
        internal static void Initialize(string installationDirectory)
        {
            string full = Path.GetFullPath(installationDirectory).TrimEnd('\\', '/');
            lock (Sync)
            {
                if (current != null)
                {
                    if (!string.Equals(root, full, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("程序运行期间不能切换品牌安装目录。");
                    return;
                }
                string path = Path.Combine(full, BundleRelativePath.Replace('/', Path.DirectorySeparatorChar));
                BrandDescriptor installed = LoadBundle(path);
                // May replace the installed descriptor with a shared update file for the same
                // brand; see LoadBundledUpdate.
                BrandDescriptor loaded = LoadBundledUpdate(full, installed);
                root = full;
                current = loaded;
            }
        }

        /// <summary>
        /// Same as Initialize but uses the installed bundle alone and never looks for a shared
        /// brand update.
        /// </summary>
        internal static void InitializeForUpdate(string installationDirectory)
        {
            string full = Path.GetFullPath(installationDirectory).TrimEnd('\\', '/');
            lock (Sync)
            {
                if (current != null)
                {
                    if (!string.Equals(root, full, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("程序运行期间不能切换品牌安装目录。");
                    return;
                }

                string path = Path.Combine(full, BundleRelativePath.Replace('/', Path.DirectorySeparatorChar));
                BrandDescriptor loaded = LoadBundle(path);
                root = full;
                current = loaded;
            }
        }

        /// <summary>
        /// Validation runs in a fixed order: file size, envelope schema, trusted key, signature,
        /// signed brand and version range, decryption, then descriptor contents. The signature is
        /// checked before the payload is parsed or decrypted, so nothing is read from unsigned
        /// bytes. Each failure throws InvalidDataException.
        /// </summary>
        internal static BrandDescriptor LoadBundle(string path)
        {
            if (!File.Exists(path)) throw new InvalidDataException("品牌资源缺失，请使用本品牌安装器修复安装。");
            // The file limit is 24 MiB; the serializer gets the same length limit and a nesting
            // limit of 24.
            if (new FileInfo(path).Length > 24 * 1024 * 1024) throw new InvalidDataException("品牌资源包超出大小限制。");
            JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = 24 * 1024 * 1024, RecursionLimit = 24 };
            BrandEnvelope envelope = s.Deserialize<BrandEnvelope>(File.ReadAllText(path, Encoding.UTF8));
            if (envelope == null || envelope.SchemaVersion != 1) throw new InvalidDataException("品牌资源格式不受支持。");
            // KeyId selects one compiled-in trust entry; an unknown id gives null and the bundle
            // is rejected.
            BrandTrustEntry trust = BrandTrust.Find(envelope.KeyId);
            if (trust == null) throw new InvalidDataException("品牌资源签发者不受信任。");
            byte[] payloadBytes = Convert.FromBase64String(envelope.Payload ?? "");
            byte[] signature = Convert.FromBase64String(envelope.Signature ?? "");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being stored in a persistent key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(trust.PublicKeyXml);
                // PKCS#1 v1.5 signature check over the SHA-256 hash of the raw payload bytes, as
                // they were decoded from Base64.
                if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("品牌资源签名无效，请使用本品牌安装器修复安装。");
            }
            BrandSealedPayload sealedPayload = s.Deserialize<BrandSealedPayload>(Encoding.UTF8.GetString(payloadBytes));
            // The signed payload must name the same brand as the key that signed it, so a bundle
            // signed under one brand's key cannot claim another brand.
            if (sealedPayload == null || sealedPayload.Kind != "brand-bundle-v1" || sealedPayload.BrandId != trust.BrandId)
                throw new InvalidDataException("品牌身份与签名不一致。");
            Version releaseMinimum;
            Version releaseMaximum;
            Version releaseVersion;
            if (!Version.TryParse(sealedPayload.Version, out releaseVersion) ||
                !Version.TryParse(sealedPayload.MinimumCoreVersion, out releaseMinimum) ||
                !Version.TryParse(sealedPayload.MaximumCoreVersion, out releaseMaximum) || releaseMinimum > releaseMaximum)
                throw new InvalidDataException("品牌兼容版本范围无效。");
            Version appVersion = typeof(BrandRuntime).Assembly.GetName().Version;
            if (appVersion < releaseMinimum || appVersion > releaseMaximum)
                throw new InvalidDataException("品牌资源与当前程序版本不兼容，请修复安装。");

            byte[] plain;
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                // The 32-byte hash gives an AES-256 key. The IV comes from the signed payload and
                // must decode to 16 bytes, or the setter throws.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(AssetProtectionContext));
                aes.IV = Convert.FromBase64String(sealedPayload.Iv ?? "");
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] cipher = Convert.FromBase64String(sealedPayload.Ciphertext ?? "");
                // A wrong key, IV or tampered ciphertext normally surfaces here as a padding
                // CryptographicException rather than as InvalidDataException.
                using (ICryptoTransform d = aes.CreateDecryptor())
                    plain = d.TransformFinalBlock(cipher, 0, cipher.Length);
            }
            BrandDescriptor d1 = s.Deserialize<BrandDescriptor>(Encoding.UTF8.GetString(plain));
            // Wipes the decrypted byte buffer once it has been parsed; the strings created from it
            // are not affected.
            Array.Clear(plain, 0, plain.Length);
            // Service address, update endpoint, storage names and legacy identity must equal the
            // trust entry exactly, using an ordinal case-sensitive comparison, so the encrypted
            // content cannot redirect the brand.
            if (d1 == null || d1.BrandId != trust.BrandId || d1.AppId != trust.AppId ||
                d1.ApiBase != trust.ApiBase || d1.UpdateEndpoint != trust.UpdateEndpoint ||
                d1.StorageVendor != trust.StorageVendor || d1.StorageProduct != trust.StorageProduct ||
                d1.LegacyIdentity != trust.LegacyIdentity)
                throw new InvalidDataException("品牌服务或账号存储配置与已登记身份不一致。");
            // Name must be 1 to 32 characters and not blank, EnglishName at most 64 characters,
            // and both colors must be in #RRGGBB form, for example "#1A2B3C".
            if (string.IsNullOrWhiteSpace(d1.Name) || d1.Name.Length > 32 || string.IsNullOrWhiteSpace(d1.EnglishName) || d1.EnglishName.Length > 64 ||
                !Regex.IsMatch(d1.PrimaryColor ?? "", "^#[0-9a-fA-F]{6}$") || !Regex.IsMatch(d1.SecondaryColor ?? "", "^#[0-9a-fA-F]{6}$"))
                throw new InvalidDataException("品牌名称或主题配置无效。");
            // Version data comes from the signed wrapper, not from the decrypted descriptor, and
            // the trust entry is attached as Policy.
            d1.ResourceVersion = sealedPayload.Version;
            d1.MinimumCoreVersion = releaseMinimum;
            d1.MaximumCoreVersion = releaseMaximum;
            d1.Policy = trust;
            // Decodes the three required images now, so a missing or oversized asset fails the
            // load instead of the first draw; the decoded bytes stay cached.
            foreach (string name in new[] { "logo-mark", "logo-sidebar", "app-icon" }) d1.Asset(name);
            return d1;
        }

        /// <summary>
        /// Installs a caller-supplied descriptor without loading or validating any bundle. Unlike
        /// Initialize, any earlier initialization, even for the same directory, makes it throw.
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

        /// <summary>
        /// Looks for assets/shared-brand-updates/&lt;BrandId&gt;.json and keeps the installed
        /// descriptor when the file is absent. An update passes the full LoadBundle check. It must
        /// then match the installed brand on identity, storage and administrator fields, and both
        /// its resource version and minimum core version must equal the running version.
        /// </summary>
        internal static BrandDescriptor LoadBundledUpdate(string directory, BrandDescriptor installed)
        {
            string path = Path.Combine(directory, "assets", "shared-brand-updates", installed.BrandId + ".json");
            if (!File.Exists(path)) return installed;
            BrandDescriptor update = LoadBundle(path);
            Version appVersion = typeof(BrandRuntime).Assembly.GetName().Version;
            Version updateVersion;
            Version normalizedApp = new Version(
                appVersion.Major, appVersion.Minor, Math.Max(0, appVersion.Build), Math.Max(0, appVersion.Revision));
            Version normalizedMinimum = new Version(
                update.MinimumCoreVersion.Major, update.MinimumCoreVersion.Minor,
                Math.Max(0, update.MinimumCoreVersion.Build), Math.Max(0, update.MinimumCoreVersion.Revision));
            if (update.BrandId != installed.BrandId || update.AppId != installed.AppId ||
                update.ApiBase != installed.ApiBase || update.UpdateEndpoint != installed.UpdateEndpoint ||
                update.StorageVendor != installed.StorageVendor || update.StorageProduct != installed.StorageProduct ||
                update.LegacyIdentity != installed.LegacyIdentity ||
                update.AdministratorAccount != installed.AdministratorAccount ||
                update.AdministratorId != installed.AdministratorId ||
                update.AdministratorBrandId != installed.AdministratorBrandId ||
                !Version.TryParse(update.ResourceVersion, out updateVersion) ||
                new Version(updateVersion.Major, updateVersion.Minor, Math.Max(0, updateVersion.Build), Math.Max(0, updateVersion.Revision)) != normalizedApp ||
                normalizedMinimum != normalizedApp)
                throw new InvalidDataException("品牌资源更新与当前版本或安装身份不一致，请修复安装。");
            return update;
        }

        internal static string Text(string text)
        {
            // Replaces the two placeholder tokens with the brand's names using ordinal,
            // case-sensitive matching. Reading Current may trigger initialization.
            return text == null ? null : text.Replace("mirimex", Current.Name).Replace("DORBEREL", Current.EnglishName);
        }

        /// <summary>
        /// Rebases URLs from the legacy service onto the brand's ApiBase. The exact legacy base
        /// maps to ApiBase, and a URL under it keeps its path: base plus "/v1/x" becomes ApiBase +
        /// "/v1/x". Because the prefix check includes the trailing slash, a host name that merely
        /// begins with the same text is refused.
        /// </summary>
        internal static string ApiUrl(string legacyUrl)
        {
            if (legacyUrl == null) return null;
            if (legacyUrl == "https://api.brand-service.example") return Current.ApiBase;
            if (!legacyUrl.StartsWith("https://api.brand-service.example/", StringComparison.Ordinal))
                throw new InvalidOperationException("品牌服务地址不在允许的范围内。");
            return Current.ApiBase + legacyUrl.Substring("https://api.brand-service.example".Length);
        }

        internal static string Identity(string legacy)
        {
            // Swaps the legacy identity token for the brand's LegacyIdentity wherever it appears,
            // for example inside a longer key or path.
            return legacy.Replace("Dorberel.QianchuanAuto", Current.LegacyIdentity);
        }

        internal static string StorageVendor { get { return Current.StorageVendor; } }
        internal static string StorageProduct { get { return Current.StorageProduct; } }
        internal static string AppId { get { return Current.AppId; } }
        internal static string UpdateEndpoint { get { return Current.UpdateEndpoint; } }

        internal static bool IsVelribex
        {
            get { return Current.BrandId == "velribex"; }
        }

        internal static System.Drawing.Image LoadImage(string name)
        {
            // The decoded bytes are copied into a new Bitmap because an image loaded from a stream
            // depends on that stream; the copy stays usable after the stream is disposed.
            using (MemoryStream ms = new MemoryStream(Current.Asset(name), false))
            using (Image loaded = Image.FromStream(ms))
                return new Bitmap(loaded);
        }

        internal static System.Drawing.Icon LoadIcon()
        {
            // Cloning gives the caller an icon that stays valid after the stream and the loaded
            // icon are disposed.
            using (MemoryStream ms = new MemoryStream(Current.Asset("app-icon"), false))
            using (Icon loaded = new Icon(ms))
                return (Icon)loaded.Clone();
        }
    }

    /// <summary>
    /// Outer JSON wrapper. Payload is Base64 of the signed JSON, and Signature is Base64 of its RSA
    /// signature.
    /// </summary>
    internal sealed class BrandEnvelope
    {
        public int SchemaVersion;
        public string KeyId;
        public string Payload;
        public string Signature;
    }

    /// <summary>
    /// Signed inner JSON. Iv and Ciphertext are Base64, and the ciphertext decrypts to a
    /// BrandDescriptor.
    /// </summary>
    internal sealed class BrandSealedPayload
    {
        public string Kind, BrandId, Version, MinimumCoreVersion, MaximumCoreVersion, Iv, Ciphertext;
    }

    /// <summary>
    /// Decrypted brand settings. The internal fields are filled by LoadBundle from the signed
    /// wrapper and the trust entry.
    /// </summary>
    internal sealed class BrandDescriptor
    {
        public string BrandId, AppId, Name, EnglishName, ApiBase, UpdateEndpoint,
            StorageVendor, StorageProduct, LegacyIdentity, PrimaryColor, SecondaryColor,
            AdministratorAccount, AdministratorId, AdministratorBrandId, LoginLayout;
        public Dictionary<string, string> Assets;
        public Dictionary<string, string> AssetRoutes;
        public Dictionary<string, BrandAssetFile> LegacyAssetFiles;
        internal string ResourceVersion;
        internal Version MinimumCoreVersion;
        internal Version MaximumCoreVersion;
        internal BrandTrustEntry Policy;
        /// <summary>
        /// Per-instance cache of decoded assets, keyed by ordinal name and locked on itself.
        /// </summary>
        private readonly Dictionary<string, byte[]> decodedAssets = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        internal static readonly BrandDescriptor Legacy = new BrandDescriptor { BrandId = "dorberel", Name = "mirimex" };
        /// <summary>
        /// Decodes an asset from Base64 once and caches it. Each decoded asset must be between 1
        /// byte and 8 MiB. Callers receive the cached array itself, not a copy.
        /// </summary>
        internal byte[] Asset(string name)
        {
            lock (decodedAssets)
            {
                byte[] cached;
                if (decodedAssets.TryGetValue(name, out cached)) return cached;
                string value;
                if (Assets == null || !Assets.TryGetValue(name, out value))
                    throw new InvalidDataException("品牌资源不完整：" + name);
                byte[] decoded = Convert.FromBase64String(value);
                if (decoded.Length == 0 || decoded.Length > 8 * 1024 * 1024)
                    throw new InvalidDataException("品牌图片大小无效。");
                decodedAssets.Add(name, decoded);
                return decoded;
            }
        }
    }

    internal sealed class BrandAssetFile
    {
        public long Size;
        public string Sha256;
    }

    /// <summary>
    /// Identity pinned for one brand. LoadBundle requires the decrypted descriptor to repeat these
    /// fields and verifies the signature with PublicKeyXml.
    /// </summary>
    internal sealed class BrandTrustEntry
    {
        internal string BrandId, AppId, ApiBase, UpdateEndpoint, StorageVendor, StorageProduct, LegacyIdentity, PublicKeyXml;
    }

    internal static class BrandTrust
    {
        /// <summary>
        /// Compiled-in table keyed by the envelope's KeyId. Each call returns a new entry, and an
        /// unknown id returns null.
        /// </summary>
        internal static BrandTrustEntry Find(string id)
        {
            switch (id)
            {
                case "dorberel":
                    return new BrandTrustEntry { BrandId = "dorberel", AppId = "qianchuan-auto", ApiBase = "https://api.brand-service.example", UpdateEndpoint = "https://api.brand-service.example/v1/software-updates/latest", StorageVendor = "Dorberel", StorageProduct = "QianchuanAuto", LegacyIdentity = "Dorberel.QianchuanAuto", PublicKeyXml = "<RSAKeyValue><Modulus>0a4aSGCvuFKp5LK09SYW8FejOaNlfL6LazDs1WzsCoU2Sf7XiEmogxpiBkHsoFwUMZTMUK1hGtdD/PHZOgnTUvM+9Q+rPwsom4qz7Te8RJySqHzgT/+9NB3gS7v+RbVmwNUoySxR7VQh7zwYMI9Tw7nEzVxXY4SbWdO0H3s8R2YJTVkA61c6va6BfXwbVt2JInhiN1wyGl8VHVA/pjwvz00/p5VLQO9/OZngS5KC/5OjGwTIvc9M4ofNZNRX+4EE3q9S/J/q3e1ACstxCSPOavKlEI7Uesj9pvcD8gkLBotfgw74OF4baKwZpEiC5FUDTAa4D/6mvAAEZSKQyGEApHnr6DjBNA0ufGgjX0BS8YVxirpacMT+EHGCmeKTQ34VLKZUKwtyN6hgFqVkdto9H6FsMOfRaUHOHbkE2ycIprc1N9D4BOVnYq731OE/nhMzkz3iwW468A1ZEfXV/ulhwlWMYsWK5B72q0HhR9gjXQM/TWVhWRDYbRqsRQlwVO8T</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" };
                case "oem-renvibex":
                    return new BrandTrustEntry { BrandId = "oem-renvibex", AppId = "oem-renvibex", ApiBase = "https://api.brand-service.example/oem/oem-renvibex", UpdateEndpoint = "https://api.brand-service.example/oem/oem-renvibex/v1/software-updates/latest", StorageVendor = "Renvibex", StorageProduct = "Renvibex", LegacyIdentity = "OEM.Renvibex", PublicKeyXml = "<RSAKeyValue><Modulus>wlZTg55cXELSivs1RrrcFkdZSWKE48fxrwQdp1UrouYQMJAmDPcEWRTWb0T6yOEeoNI69dqf1T34/ut3A1d1pWEIrHrjacGHannzsA2cARdMUh7mCLFK9/GaLX1RhB8bMcnD3KSXsZOB+YXgmquiZHeKB2FNC8Wk7ejvWxIB/7/hM+bq8DCzQt71m8dsKMw9SrUGZ/hemM2ZwZirCV85YphiOglWBjsVKGmkOwqFrXwhbR3NpPN7OxSTXNYu2ZLiAIUAbAU1iTLKDGBuCVmMHs/4hSHz/FBziapEy/FkBnQCXZQ3IC6QmTwjtVgeagMQWiBc6Cj7Ht/zpdWu+BU/2iMXvZha6pttMXXQuY56kJ3YR0K2sV5J8G5RnuG9Fik729wtjTKDBmakRvUEJwkbd8OlHnIdBU6cWk83AMcfqHz/zAa58aoTIR/NhG288xFM2mKnB6o1UfgltzefQX+Ss0wwRJQ9/EbZGWbyGmLm06JnoUSdY8GpCmPcYjL2+v1t</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" };
                case "pelvefen":
                    return new BrandTrustEntry { BrandId = "pelvefen", AppId = "pelvefen", ApiBase = "https://api.brand-service.example/oem/pelvefen", UpdateEndpoint = "https://api.brand-service.example/oem/pelvefen/v1/software-updates/latest", StorageVendor = "Pelvefen", StorageProduct = "Pelvefen", LegacyIdentity = "OEM.Pelvefen", PublicKeyXml = "<RSAKeyValue><Modulus>4quGHvKTHUmFIMDx49JQqc2UR7RM0yY1RirAJbuyEMHhHMP3/QDfbJmQLuif7fsxnqYXW4GkcVo8P33fwCbYkANVhzsfwUvMA4FF5Z7+wAbu08d70tudvbf7WZkVIFfK5AMdb6OoTs7+CVXSLroohK2q3RLZJhR835qg6MnfiCSYxWQ/03+sYkBqU01KugVgbwu7Jw0aL8Ej1rdWyjSOTSgbcQB0nDl9XMPs5c/+zWIIwYWp0Xiij1EW1+pspPS/lW1EZkFKmlqNzssGF0fRtDehHchaRMTPvoA/F+0vPqR0dPrkg959Exp2IyVuWm42WI9+zQTMe2bsHb7fz18UVd3mKmMhiQps2P5ZziW77QRzwqGhZhLPszSpocQPdMdi5/C0a2qCJH0ASL7MFdSzyRg5zMW3nsuwCUtdFgq6bC9DZ8pBdUbX7pYFBESkFES4X9Xkal8GGr4wjBSZQg/4TE8a95oLzKLfTZq1EVQCtgOGOfeydaowbS/yDfb8hieN</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" };
                case "velribex":
                    return new BrandTrustEntry { BrandId = "velribex", AppId = "velribex", ApiBase = "https://api.brand-service.example/oem/velribex", UpdateEndpoint = "https://api.brand-service.example/oem/velribex/v1/software-updates/latest", StorageVendor = "Velribex", StorageProduct = "Velribex", LegacyIdentity = "OEM.Velribex", PublicKeyXml = "<RSAKeyValue><Modulus>jE8LX73cQPVADQULQ91BUOWP+xRmIUYf6tA+i87bidJ5StyHPysbVZqT95QFiS98N+NG8r+4FADDeksK//ySz3dWgdOwQEn9EbqYRzBYr5YJj0NNbVgaHtCJFSurzjjW9g4erqHpeymnDDey2ycf1GoxvUnhKao1H/his+pcdLoLWv0Q2oCH/g5fmn9wQr3fyesjTwtGNobHobB74LQvU0xhJLAfzlWlTBY3tE7lVSwFM3SFX7xVqKempMkIQxHDNIveKJdIXLQy6DSTdpmdPoHMkMvziSUjaaipqon7B3g8AKLLwxmtVzuOI81covbkPmEmRvgfCYKJ90EFvrP+SjduYJNcYPRg5F9dfZGcPp0aAVFB/TW0RftwgUaeNQmviQ4/mTog+DymHxarWSNeDd/yzt4mcFQvKt8EnWeij4Xe/zdkEBCRs6e3rS95863/nw+b28UT6U3ORiymqvPSVcBxXIRh01dH5u8ywQ5h56XdNITKs7ENyezg3E8LlJ6J</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>" };
            }
            return null;
        }
    }
}
