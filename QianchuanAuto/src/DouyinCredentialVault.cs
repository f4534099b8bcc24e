/*
 * Stores one account and password per persistent session id as a JSON file. The pair is encrypted
 * with Windows DPAPI under the current user, with entropy derived from a brand-wide constant plus
 * the session id. Save validates and normalizes its input, protects the payload and wraps it in a
 * readable envelope holding the session id, shop id and UTC timestamp, then writes the file
 * atomically. TryLoad reverses these steps and rejects any file whose schema, session id or shop
 * binding does not match. File names are the SHA-256 hex of the session id, and HasCredential and
 * UpdateShopBinding are built on TryLoad.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
namespace QianchuanAuto
{
    internal sealed class DouyinCredentialVault
    {
        private const int MaximumAccountLength = 256;
        private const int MaximumPasswordLength = 512;
        /// <summary>
        /// A session id must be 4–120 letters, digits, underscores or hyphens. Anything else
        /// normalizes to empty and is treated as absent.
        /// </summary>
        private static readonly Regex PersistentSessionIdPattern = new Regex("^[A-Za-z0-9_-]{4,120}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
        /// <summary>
        /// A shop id must be 3–32 digits. Other values normalize to empty, which means unbound.
        /// </summary>
        private static readonly Regex ShopIdPattern = new Regex("^\\d{3,32}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
        /// <summary>
        /// This is the constant prefix of every session's DPAPI entropy. Changing it makes every
        /// existing file undecryptable.
        /// </summary>
        private static readonly byte[] BaseEntropy = Encoding.UTF8.GetBytes(BrandRuntime.Identity("Dorberel.QianchuanAuto.DouyinCredentialVault.v1"));
        private readonly string storageDirectory;
        private readonly JavaScriptSerializer serializer;

        /// <summary>
        /// The directory path is made absolute here, but the directory is created only on the first
        /// Save.
        /// </summary>
        internal DouyinCredentialVault(string storageDirectory)
        {
            if (string.IsNullOrWhiteSpace(storageDirectory)) throw new ArgumentException("Credential storage directory is required.", "storageDirectory");
            this.storageDirectory = Path.GetFullPath(storageDirectory);
            // The 64 KB JSON limit and the depth limit of 16 cap what a stored file can make the
            // deserializer process.
            serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024, RecursionLimit = 16 };
        }

        /// <summary>
        /// An empty expected shop skips the shop comparison, so this returns true for any readable,
        /// decryptable and valid credential.
        /// </summary>
        internal bool HasCredential(string persistentSessionId)
        {
            DouyinStoredCredential credential;
            return TryLoad(persistentSessionId, string.Empty, out credential);
        }

        /// <summary>
        /// A missing, malformed, mismatched or undecryptable file returns false instead of
        /// throwing, and credential is null whenever false is returned.
        /// </summary>
        internal bool TryLoad(string persistentSessionId, string expectedShopId, out DouyinStoredCredential credential)
        {
            credential = null;
            persistentSessionId = NormalizePersistentSessionId(persistentSessionId);
            expectedShopId = NormalizeShopId(expectedShopId);
            if (string.IsNullOrWhiteSpace(persistentSessionId)) return false;
            string path = CredentialPath(persistentSessionId);
            if (!File.Exists(path)) return false;
            try
            {
                StoredEnvelope envelope = serializer.Deserialize<StoredEnvelope>(File.ReadAllText(path, Encoding.UTF8));
                // The envelope's own session id must equal the requested one after normalization,
                // so a file copied onto another session's hashed name is rejected.
                if (envelope == null || envelope.SchemaVersion != 1 || !string.Equals(NormalizePersistentSessionId(envelope.PersistentSessionId), persistentSessionId, StringComparison.Ordinal)) return false;
                string envelopeShopId = NormalizeShopId(envelope.ShopId);
                // A shop mismatch rejects only when both sides are non-empty. An unbound file
                // loads for any shop, and an empty expected shop accepts any binding. For example,
                // stored 123456789 against expected 987654321 fails, while stored empty against
                // expected 123456789 loads.
                if (!string.IsNullOrWhiteSpace(expectedShopId) && !string.IsNullOrWhiteSpace(envelopeShopId) && !string.Equals(expectedShopId, envelopeShopId, StringComparison.Ordinal)) return false;
                byte[] protectedBytes = Convert.FromBase64String(envelope.ProtectedPayload ?? string.Empty);
                // Decryption needs the same Windows user and the same session-derived entropy used
                // by Save. Otherwise it throws, and the catch returns false.
                byte[] plaintext = ProtectedData.Unprotect(protectedBytes, EntropyForSession(persistentSessionId), DataProtectionScope.CurrentUser);
                ProtectedCredentialPayload payload = serializer.Deserialize<ProtectedCredentialPayload>(Encoding.UTF8.GetString(plaintext));
                if (payload == null || !IsValidCredential(payload.Account, payload.Password)) return false;
                DateTime updatedAtUtc;
                // An unparsable timestamp is ignored and leaves UpdatedAtUtc at DateTime.MinValue.
                DateTime.TryParse(envelope.UpdatedAtUtc ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out updatedAtUtc);
                credential = new DouyinStoredCredential { Account = payload.Account, Password = payload.Password, ShopId = envelopeShopId, UpdatedAtUtc = updatedAtUtc };
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns false without writing when the session id is invalid or the credential breaks
        /// the length rules. An invalid shop id is stored as empty rather than refused. IO and
        /// DPAPI errors are not caught here and reach the caller.
        /// </summary>
        internal bool Save(string persistentSessionId, string shopId, string account, string password)
        {
            persistentSessionId = NormalizePersistentSessionId(persistentSessionId);
            shopId = NormalizeShopId(shopId);
            // The account is trimmed, but the password is kept exactly as given, so leading and
            // trailing spaces survive.
            account = (account ?? string.Empty).Trim();
            password = password ?? string.Empty;
            if (string.IsNullOrWhiteSpace(persistentSessionId) || !IsValidCredential(account, password)) return false;
            Directory.CreateDirectory(storageDirectory);
            string plaintextJson = serializer.Serialize(new ProtectedCredentialPayload { Account = account, Password = password });
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintextJson), EntropyForSession(persistentSessionId), DataProtectionScope.CurrentUser);
            var envelope = new StoredEnvelope
            {
                SchemaVersion = 1,
                PersistentSessionId = persistentSessionId,
                ShopId = shopId,
                ProtectedPayload = Convert.ToBase64String(protectedBytes),
                UpdatedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            // Any existing file for this session is overwritten, including its shop binding.
            WriteJsonAtomically(CredentialPath(persistentSessionId), envelope);
            return true;
        }

        /// <summary>
        /// Rebinds only when the new shop id is valid and the stored binding is empty or already
        /// equal to it. A different existing binding returns false. On success the credential is
        /// saved again with a fresh timestamp.
        /// </summary>
        internal bool UpdateShopBinding(string persistentSessionId, string shopId)
        {
            DouyinStoredCredential credential;
            if (!TryLoad(persistentSessionId, string.Empty, out credential)) return false;
            shopId = NormalizeShopId(shopId);
            if (string.IsNullOrWhiteSpace(shopId)) return false;
            if (!string.IsNullOrWhiteSpace(credential.ShopId) && !string.Equals(credential.ShopId, shopId, StringComparison.Ordinal)) return false;
            return Save(persistentSessionId, shopId, credential.Account, credential.Password);
        }

        internal void Delete(string persistentSessionId)
        {
            persistentSessionId = NormalizePersistentSessionId(persistentSessionId);
            if (string.IsNullOrWhiteSpace(persistentSessionId)) return;
            try
            {
                string path = CredentialPath(persistentSessionId);
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "DouyinCredentialVault.cs:180 DouyinCredentialVault.Delete"); }
        }

        private static bool IsValidCredential(string account, string password)
        {
            // The account must be non-blank and at most 256 characters. The password must be
            // non-empty (whitespace allowed) and at most 512 characters.
            return !string.IsNullOrWhiteSpace(account) && account.Length <= MaximumAccountLength && !string.IsNullOrEmpty(password) && password.Length <= MaximumPasswordLength;
        }

        private static string NormalizePersistentSessionId(string value)
        {
            value = (value ?? string.Empty).Trim();
            return PersistentSessionIdPattern.IsMatch(value) ? value : string.Empty;
        }

        private static string NormalizeShopId(string value)
        {
            value = (value ?? string.Empty).Trim();
            return ShopIdPattern.IsMatch(value) ? value : string.Empty;
        }

        private string CredentialPath(string persistentSessionId)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(persistentSessionId));
                // The lowercase hex of the 32-byte hash gives a 64-character file name, so the raw
                // session id never appears in the path.
                string name = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
                return Path.Combine(storageDirectory, name + ".json");
            }
        }

        /// <summary>
        /// The entropy is SHA-256 over the base bytes followed by "|" and the UTF-8 session id, so
        /// each session's ciphertext decrypts only with its own id.
        /// </summary>
        private static byte[] EntropyForSession(string persistentSessionId)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] sessionBytes = Encoding.UTF8.GetBytes("|" + persistentSessionId);
                byte[] material = new byte[BaseEntropy.Length + sessionBytes.Length];
                Buffer.BlockCopy(BaseEntropy, 0, material, 0, BaseEntropy.Length);
                Buffer.BlockCopy(sessionBytes, 0, material, BaseEntropy.Length, sessionBytes.Length);
                return sha.ComputeHash(material);
            }
        }

        private void WriteJsonAtomically(string path, StoredEnvelope envelope)
        {
            // The temporary file sits beside the target with a unique suffix. File.Replace swaps
            // it in when a target exists and File.Move is used when none does, so readers see
            // either the old envelope or the new one, never a partial write.
            string temporaryPath = path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(temporaryPath, serializer.Serialize(envelope), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporaryPath, path, null, true);
                else File.Move(temporaryPath, path);
            }
            finally
            {
                // Removes the temporary file if the swap did not consume it. A failure of this
                // cleanup is only logged.
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "DouyinCredentialVault.cs:242 DouyinCredentialVault.WriteJsonAtomically"); }
            }
        }

        /// <summary>
        /// Covers saving, a load round trip, shop mismatch, another session's id, the absence of
        /// both plaintext values from the file, rebinding to the same shop, and deletion. It throws
        /// at the first failure, and the temp folder is removed in every case.
        /// </summary>
        internal static string RunSelfTests()
        {
            string root = Path.Combine(Path.GetTempPath(), "dorberel-douyin-credential-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                var vault = new DouyinCredentialVault(root);
                Assert(vault.Save("account_0123456789abcdef0123456789abcdef", "123456789", "13800138000", "SafePass123!"), "save");
                Assert(vault.HasCredential("account_0123456789abcdef0123456789abcdef"), "has credential");
                DouyinStoredCredential loaded;
                Assert(vault.TryLoad("account_0123456789abcdef0123456789abcdef", "123456789", out loaded), "load");
                Assert(loaded.Account == "13800138000" && loaded.Password == "SafePass123!", "round trip");
                Assert(!vault.TryLoad("account_0123456789abcdef0123456789abcdef", "987654321", out loaded), "shop mismatch rejection");
                Assert(!vault.TryLoad("account_fedcba9876543210fedcba9876543210", string.Empty, out loaded), "session isolation");
                // Exactly one file has been saved at this point, so index 0 is its envelope.
                string envelopeText = File.ReadAllText(Directory.GetFiles(root, "*.json")[0], Encoding.UTF8);
                Assert(envelopeText.IndexOf("13800138000", StringComparison.Ordinal) < 0, "account is encrypted");
                Assert(envelopeText.IndexOf("SafePass123!", StringComparison.Ordinal) < 0, "password is encrypted");
                Assert(vault.UpdateShopBinding("account_0123456789abcdef0123456789abcdef", "123456789"), "binding refresh");
                vault.Delete("account_0123456789abcdef0123456789abcdef");
                Assert(!vault.HasCredential("account_0123456789abcdef0123456789abcdef"), "delete");
                return "PASS douyin-credential-vault: DPAPI round-trip, shop binding, session isolation, plaintext rejection and delete";
            }
            finally
            {
                try { Directory.Delete(root, true); }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "DouyinCredentialVault.cs:276 DouyinCredentialVault.RunSelfTests"); }
            }
        }

        private static void Assert(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException("Douyin credential vault self-test failed: " + name);
        }

        /// <summary>
        /// Serialized to disk as is. Only ProtectedPayload is encrypted, so the session id, shop id
        /// and timestamp are readable in the file.
        /// </summary>
        private sealed class StoredEnvelope
        {
            public int SchemaVersion;
            public string PersistentSessionId;
            public string ShopId;
            public string ProtectedPayload;
            public string UpdatedAtUtc;
        }

        private sealed class ProtectedCredentialPayload
        {
            public string Account;
            public string Password;
        }
    }

    /// <summary>
    /// The decrypted result handed to callers. It holds the password as a plain string in memory.
    /// </summary>
    internal sealed class DouyinStoredCredential
    {
        internal string Account = string.Empty;
        internal string Password = string.Empty;
        internal string ShopId = string.Empty;
        internal DateTime UpdatedAtUtc;
    }
}
