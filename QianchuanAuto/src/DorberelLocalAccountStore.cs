/*
 * Keeps one primary login record, optional per-phone records and an optional remembered password
 * as small JSON files under one storage directory. Passwords are stored as PBKDF2 hashes with a
 * random salt. Remembered passwords and the administrator grant are wrapped with Windows DPAPI in
 * CurrentUser scope, each with its own entropy value. Register and administrator provisioning go
 * through CreateAccount, which writes the record and then reads it back through Verify; phone
 * recovery and administrator synchronization rewrite the hash and, for administrators, rebuild the
 * grant, because the grant covers the hash fields. Verify reads the per-phone file when one exists
 * for the account, otherwise the primary file, and refuses administrator records whose grant fails
 * to unprotect and match.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// Every member reads the files fresh on each call, so nothing is cached between calls beyond
    /// the resolved paths and the serializer.
    /// </summary>
    internal sealed class DorberelLocalAccountStore
    {
        /// <summary>
        /// PBKDF2 iteration count for every newly written hash; readers accept any stored count of
        /// at least 100000, so changing this affects only records written afterwards.
        /// </summary>
        private const int PasswordIterations = 150000;
        /// <summary>
        /// New salts are 24 random bytes, while readers accept any stored salt of at least 16
        /// bytes.
        /// </summary>
        private const int SaltBytes = 24;
        /// <summary>
        /// Length of the derived key; a stored hash of any other length is refused by Verify and
        /// AuthorizeExistingAdministrator.
        /// </summary>
        private const int HashBytes = 32;
        /// <summary>
        /// Only this exact, case-sensitive role string gets administrator treatment; any other role
        /// value is read as an ordinary user.
        /// </summary>
        private const string AdministratorRole = "Administrator";
        /// <summary>
        /// Accounts are 3 to 64 characters of letters, digits, @, dot, underscore, plus or hyphen
        /// in any script; for example "13800138000" and "admin-01" pass, while "ab" and "a b c"
        /// fail.
        /// </summary>
        private static readonly Regex AccountPattern = new Regex("^[\\p{L}\\p{N}@._+\\-]{3,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// DPAPI optional entropy for the remembered-password blob; Unprotect succeeds only with
        /// the same entropy Protect used, so this value must stay fixed or existing remembered
        /// passwords stop loading.
        /// </summary>
        private static readonly byte[] RememberEntropy = Encoding.UTF8.GetBytes(BrandRuntime.Identity("Dorberel.QianchuanAuto.RememberPassword.v1"));
        /// <summary>
        /// Separate DPAPI entropy for administrator grants; changing it makes every stored grant
        /// fail IsAdministratorGrantValid until AuthorizeExistingAdministrator rebuilds it.
        /// </summary>
        private static readonly byte[] AdministratorGrantEntropy = Encoding.UTF8.GetBytes(BrandRuntime.Identity("Dorberel.QianchuanAuto.AdministratorGrant.v1"));
        private readonly string storageDirectory;
        /// <summary>
        /// Primary record: holds the single registered or provisioned account and is the only file
        /// that may carry the administrator role.
        /// </summary>
        private readonly string accountPath;
        /// <summary>
        /// Remembered-credential file; it is absent whenever the last save or login had remember
        /// turned off.
        /// </summary>
        private readonly string rememberedPath;
        private readonly JavaScriptSerializer serializer;

        /// <summary>
        /// Default storage lives under the current Windows user's LocalApplicationData, so each
        /// profile gets its own records, in line with the CurrentUser DPAPI scope used for the
        /// protected values.
        /// </summary>
        internal DorberelLocalAccountStore()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandRuntime.StorageVendor, BrandRuntime.StorageProduct, "Login"))
        {
        }

        internal DorberelLocalAccountStore(string storageDirectory)
        {
            // Resolved to an absolute path once, so later file operations do not depend on the
            // process working directory.
            this.storageDirectory = Path.GetFullPath(storageDirectory);
            accountPath = Path.Combine(this.storageDirectory, "account-v1.json");
            rememberedPath = Path.Combine(this.storageDirectory, "remembered-v1.json");
            // Input over 64 KiB or nested deeper than 16 levels makes Deserialize throw, and every
            // reader below treats that as unreadable data.
            serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024, RecursionLimit = 16 };
        }

        /// <summary>
        /// Looks only at the primary file; per-phone records under phone-accounts do not count, so
        /// a store holding only recovered phone credentials can still report false.
        /// </summary>
        internal bool HasAccount
        {
            get { return File.Exists(accountPath); }
        }

        /// <summary>
        /// Accepts any phone the normalizer turns into a non-blank mainland number; it does not
        /// check that the phone belongs to a local record, so recovery works on a computer with no
        /// record yet.
        /// </summary>
        internal DorberelAccountOperationResult ValidateRecoveryPhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(DorberelPhoneIdentity.ToMainlandNumber(phone))) return DorberelAccountOperationResult.Fail("请输入正确的 11 位手机号码");
            return DorberelAccountOperationResult.Ok(string.Empty);
        }

        /// <summary>
        /// The file name comes only from the normalized number, so input such as "../../invalid"
        /// that fails normalization yields an empty path instead of a path outside the folder;
        /// callers must treat the empty string as meaning no phone file.
        /// </summary>
        private string PhoneCredentialPath(string phone)
        {
            var national = DorberelPhoneIdentity.ToMainlandNumber(phone);
            return string.IsNullOrWhiteSpace(national) ? string.Empty : Path.Combine(storageDirectory, "phone-accounts", national + ".json");
        }

        /// <summary>
        /// Sets a new local password for a phone only after a successful cloud result for the same
        /// phone, picks which file to write by the steps below, and always clears any remembered
        /// password.
        /// </summary>
        internal DorberelAccountOperationResult ResetPasswordAfterPhoneVerification(string phone, string password, DorberelCloudLoginResult verification)
        {
            // Checked first so that a null, failed or mismatched verification is refused before
            // any file is touched; "13800138000" matches a proof of "+8613800138000" but not one
            // of "+8613900139000".
            if (verification == null || !verification.Success || !DorberelPhoneIdentity.Matches(phone, verification.AuthenticatedPhone)) return DorberelAccountOperationResult.Fail("请先完成注册手机号的短信验证");
            var phoneValidation = ValidateRecoveryPhone(phone);
            if (!phoneValidation.Success) return phoneValidation;
            // Same 6–128 character range as ValidateCredential, without the account pattern check,
            // because the normalized phone is the account.
            if (string.IsNullOrEmpty(password) || password.Length < 6 || password.Length > 128) return DorberelAccountOperationResult.Fail("新密码需要 6～128 位");
            byte[] salt = null;
            byte[] protectedMaterial = null;
            try
            {
                // From here on the phone is in national form, so the stored Account and the file
                // name agree whichever prefix the caller typed.
                phone = DorberelPhoneIdentity.ToMainlandNumber(phone);
                // Never let mobile recovery replace a local administrator credential or role.
                if (IsExistingAdministrator(phone)) return DorberelAccountOperationResult.Fail("管理员账号请使用管理员密码重置功能");
                // The default target is the per-phone file; the branches below switch to the
                // primary file in only two cases.
                var targetPath = PhoneCredentialPath(phone);
                AccountData data = null;
                // Case one: no phone file yet, but a primary record exists. Example: a primary
                // record "13800138000" with role User is rewritten in place, so Verify, which
                // reads the primary file when no phone file exists, sees the new hash.
                if (!File.Exists(targetPath) && File.Exists(accountPath))
                {
                    // Reuse the primary file only for a validated ordinary credential; never overwrite an administrator credential.
                    try { data = serializer.Deserialize<AccountData>(File.ReadAllText(accountPath, Encoding.UTF8)); }
                    catch (Exception readLegacyError) { QianchuanDiagnostics.IgnoredExceptionLog.Write(readLegacyError, "DorberelLoginForm.cs:3543 DorberelLocalAccountStore.ResetPasswordAfterPhoneVerification", null); }
                    // Schema, role and phone identity must all match; a record for another
                    // account, or one with any non-User role, leaves the primary file untouched,
                    // and the per-phone file is written instead.
                    if (data != null && data.SchemaVersion == 1 && string.Equals(data.Role, "User", StringComparison.Ordinal) && DorberelPhoneIdentity.Matches(data.Account, phone))
                    {
                        targetPath = accountPath;
                    }
                    else
                    {
                        // Drops the loaded record so that a fresh one is built for the per-phone
                        // file instead of copying another account's fields.
                        data = null;
                    }
                }
                else if (!File.Exists(accountPath) && !File.Exists(targetPath))
                {
                    targetPath = accountPath;
                }
                // When no reusable record was loaded, including when the phone file already
                // exists, the whole record is replaced by a new User record with a new creation
                // time.
                data = data ?? new AccountData { SchemaVersion = 1, Account = phone, Role = "User", CreatedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) };
                salt = new byte[SaltBytes];
                // A fresh salt on every reset means the same password does not produce the same
                // stored hash twice.
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
                protectedMaterial = DerivePassword(password, salt, PasswordIterations);
                data.Salt = Convert.ToBase64String(salt);
                data.PasswordHash = Convert.ToBase64String(protectedMaterial);
                data.Iterations = PasswordIterations;
                // Creates the phone-accounts subfolder or the storage directory, whichever holds
                // the target, before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                WriteJson(targetPath, data);
                // Passing remember false deletes the remembered file, so a remembered old password
                // cannot be used after the reset.
                SaveRememberedCredential(data.Account, string.Empty, false);
                return DorberelAccountOperationResult.Ok(string.Empty);
            }
            catch { return DorberelAccountOperationResult.Fail("本机密码保存失败，请重新验证后重试"); }
            finally
            {
                // Salt and derived key are zeroed on every path out of the try, including early
                // returns and failures.
                if (salt != null) Array.Clear(salt, 0, salt.Length);
                if (protectedMaterial != null) Array.Clear(protectedMaterial, 0, protectedMaterial.Length);
            }
        }

        /// <summary>
        /// Ordinary self-registration; it fails once a primary record exists in this storage
        /// directory.
        /// </summary>
        internal DorberelAccountOperationResult Register(string account, string password, bool remember)
        {
            return CreateAccount(account, password, remember, "User", "注册成功");
        }

        /// <summary>
        /// Never remembers the administrator password, and CreateAccount gives the resulting record
        /// a DPAPI grant.
        /// </summary>
        internal DorberelAccountOperationResult ProvisionAdministrator(string account, string password)
        {
            return CreateAccount(account, password, false, AdministratorRole, "管理员账号创建成功");
        }

        /// <summary>
        /// Rebuilds the DPAPI grant for an existing administrator record without touching the
        /// password hash, for example after the grant field was emptied or could not be
        /// unprotected.
        /// </summary>
        internal DorberelAccountOperationResult AuthorizeExistingAdministrator(string expectedAccount)
        {
            expectedAccount = NormalizeAccount(expectedAccount);
            // The account must have the allowed shape before any file is read.
            if (!AccountPattern.IsMatch(expectedAccount)) return DorberelAccountOperationResult.Fail("管理员账号格式无效");
            if (!File.Exists(accountPath)) return DorberelAccountOperationResult.Fail("本机管理员账号不存在");
            AccountData data;
            try { data = serializer.Deserialize<AccountData>(File.ReadAllText(accountPath, Encoding.UTF8)); }
            catch { return DorberelAccountOperationResult.Fail("本机管理员账号数据损坏"); }
            // The account match ignores case and the role match is exact; any other account, or a
            // User record, is refused here.
            if (data == null || data.SchemaVersion != 1 || !string.Equals(data.Account, expectedAccount, StringComparison.OrdinalIgnoreCase) || !string.Equals(data.Role, AdministratorRole, StringComparison.Ordinal)) return DorberelAccountOperationResult.Fail("指定账号不是已预置的本机管理员");
            byte[] salt;
            byte[] material;
            try
            {
                salt = Convert.FromBase64String(data.Salt ?? string.Empty);
                material = Convert.FromBase64String(data.PasswordHash ?? string.Empty);
                // The decoded values are checked only against the limits Verify uses, so a record
                // Verify would refuse never gets a fresh grant.
                if (salt.Length < 16 || material.Length != HashBytes || data.Iterations < 100000) return DorberelAccountOperationResult.Fail("本机管理员账号数据不符合安全要求");
                // The new grant covers the current salt, hash, iteration count and creation time,
                // so it stays valid only while those fields stay as written.
                data.ProtectedAdministratorGrant = CreateAdministratorGrant(data);
                WriteJson(accountPath, data);
                // Validation runs on the in-memory record after the write; a DPAPI, Base64 or file
                // error in either step ends in the catch below.
                return IsAdministratorGrantValid(data) ? DorberelAccountOperationResult.Ok(string.Empty, AdministratorRole) : DorberelAccountOperationResult.Fail("管理员授权凭据建立后验证失败");
            }
            catch { return DorberelAccountOperationResult.Fail("无法建立当前 Windows 用户绑定的管理员授权凭据"); }
        }

        /// <summary>
        /// Returns the trimmed account from the primary file; a missing, unreadable or malformed
        /// record, or an account failing the pattern, gives false with account left empty.
        /// </summary>
        internal bool TryReadRegisteredAccount(out string account)
        {
            account = string.Empty;
            if (!File.Exists(accountPath)) return false;
            try
            {
                var data = serializer.Deserialize<AccountData>(File.ReadAllText(accountPath, Encoding.UTF8));
                var candidate = data == null ? string.Empty : (data.Account ?? string.Empty).Trim();
                if (!AccountPattern.IsMatch(candidate)) return false;
                account = candidate;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the primary record is schema 1, names this account ignoring case and has
        /// the exact administrator role; any read or parse failure reads as false.
        /// ResetPasswordAfterPhoneVerification relies on this to keep phone recovery away from
        /// administrator records.
        /// </summary>
        internal bool IsExistingAdministrator(string expectedAccount)
        {
            expectedAccount = NormalizeAccount(expectedAccount);
            // Do not synchronize unless the candidate already owns a well-formed administrator account.
            if (!AccountPattern.IsMatch(expectedAccount) || !File.Exists(accountPath)) return false;
            try
            {
                var data = serializer.Deserialize<AccountData>(File.ReadAllText(accountPath, Encoding.UTF8));
                return data != null && data.SchemaVersion == 1 && string.Equals(data.Account, expectedAccount, StringComparison.OrdinalIgnoreCase) && string.Equals(data.Role, AdministratorRole, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Replaces an administrator's stored hash with one for a new password, rebuilds the grant
        /// to match, then saves or clears the remembered password.
        /// </summary>
        internal DorberelAccountOperationResult SynchronizeAdministratorPassword(string account, string password, bool remember)
        {
            account = NormalizeAccount(account);
            var shapeResult = ValidateCredential(account, password);
            if (!shapeResult.Success) return shapeResult;
            if (!File.Exists(accountPath)) return DorberelAccountOperationResult.Fail("本机管理员账号不存在");
            AccountData data;
            try { data = serializer.Deserialize<AccountData>(File.ReadAllText(accountPath, Encoding.UTF8)); }
            catch { return DorberelAccountOperationResult.Fail("本机管理员账号数据损坏"); }
            // Same identity rule as AuthorizeExistingAdministrator, so an ordinary record cannot
            // be promoted through this method.
            if (data == null || data.SchemaVersion != 1 || !string.Equals(data.Account, account, StringComparison.OrdinalIgnoreCase) || !string.Equals(data.Role, AdministratorRole, StringComparison.Ordinal))
            {
                return DorberelAccountOperationResult.Fail("指定账号不是已预置的本机管理员");
            }

            byte[] salt = null;
            byte[] derived = null;
            try
            {
                salt = new byte[SaltBytes];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
                derived = DerivePassword(password, salt, PasswordIterations);
                data.Salt = Convert.ToBase64String(salt);
                data.PasswordHash = Convert.ToBase64String(derived);
                data.Iterations = PasswordIterations;
                // The grant must be rebuilt after the new salt and hash are set, because its
                // payload includes both; a grant made before that point would not match.
                data.ProtectedAdministratorGrant = CreateAdministratorGrant(data);
                // Checked before writing, so if DPAPI cannot round-trip the grant, the file keeps
                // the old password and grant.
                if (!IsAdministratorGrantValid(data))
                {
                    return DorberelAccountOperationResult.Fail("本机管理员授权凭据更新后验证失败");
                }
                WriteJson(accountPath, data);
                // The password is remembered only after the record is saved, so a remembered
                // password matches what is on disk.
                SaveRememberedCredential(data.Account, password, remember);
                return DorberelAccountOperationResult.Ok(string.Empty, AdministratorRole);
            }
            catch
            {
                return DorberelAccountOperationResult.Fail("管理员本机密码同步失败，请联系软件管理员处理");
            }
            finally
            {
                if (salt != null) Array.Clear(salt, 0, salt.Length);
                if (derived != null) Array.Clear(derived, 0, derived.Length);
            }
        }

        /// <summary>
        /// Shared by Register and ProvisionAdministrator: validates the input, refuses when a
        /// primary record already exists, writes a new record, then confirms it with a full Verify
        /// before reporting success.
        /// </summary>
        private DorberelAccountOperationResult CreateAccount(string account, string password, bool remember, string role, string successMessage)
        {
            account = NormalizeAccount(account);
            var shapeResult = ValidateCredential(account, password);
            if (!shapeResult.Success) return shapeResult;
            // Single-account guard: one primary record per storage directory, whatever its role.
            if (File.Exists(accountPath)) return DorberelAccountOperationResult.Fail(BrandRuntime.Text("本机已经注册过创爆账号，请直接登录"));

            // Created here because WriteJson expects the folder to exist.
            Directory.CreateDirectory(storageDirectory);
            var salt = new byte[SaltBytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            var derived = DerivePassword(password, salt, PasswordIterations);
            var data = new AccountData
            {
                SchemaVersion = 1,
                Account = account,
                Role = role,
                Salt = Convert.ToBase64String(salt),
                PasswordHash = Convert.ToBase64String(derived),
                Iterations = PasswordIterations,
                CreatedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            // Only administrator records carry a grant; User records leave the field null.
            if (string.Equals(role, AdministratorRole, StringComparison.Ordinal))
            {
                data.ProtectedAdministratorGrant = CreateAdministratorGrant(data);
            }
            WriteJson(accountPath, data);
            // Verify below saves or clears the remembered file again with the same values, so the
            // outcome is the same either way.
            SaveRememberedCredential(account, password, remember);
            // Reading the record back through Verify shows that the hash, the limits and, for
            // administrators, the grant all check out; the returned role comes from that read, not
            // from the role argument.
            var verification = Verify(account, password, remember);
            if (!verification.Success) return DorberelAccountOperationResult.Fail("账号创建后的安全验证失败");
            return DorberelAccountOperationResult.Ok(successMessage, verification.Role);
        }

        /// <summary>
        /// Checks an account and password against the stored hash and returns the role; on success
        /// it also saves or clears the remembered password according to remember.
        /// </summary>
        internal DorberelAccountOperationResult Verify(string account, string password, bool remember)
        {
            account = NormalizeAccount(account);
            var shapeResult = ValidateCredential(account, password);
            if (!shapeResult.Success) return shapeResult;

            // For a non-phone account the path is empty and the primary file is read; a phone's
            // own file is used only when it exists. Example: "13900139000" with a phone file reads
            // phone-accounts/13900139000.json, otherwise the primary record.
            var phonePath = PhoneCredentialPath(account);
            var usesPhonePath = !string.IsNullOrWhiteSpace(phonePath) && File.Exists(phonePath);
            var readPath = usesPhonePath ? phonePath : accountPath;
            // If no file exists for this account, the user must first set a password through phone
            // verification or recovery.
            if (!File.Exists(readPath)) return DorberelAccountOperationResult.Fail("请先验证手机号或通过找回密码设置登录密码");

            AccountData data;
            try { data = serializer.Deserialize<AccountData>(File.ReadAllText(readPath, Encoding.UTF8)); }
            catch { return DorberelAccountOperationResult.Fail("本机账号数据损坏，请联系软件管理员处理"); }
            if (data == null || data.SchemaVersion != 1 || string.IsNullOrWhiteSpace(data.Account)) return DorberelAccountOperationResult.Fail("本机账号数据无效，请联系软件管理员处理");
            // Per-phone files may only hold ordinary users, so any other role there is refused
            // instead of being downgraded.
            if (usesPhonePath && !string.Equals(data.Role, "User", StringComparison.Ordinal)) return DorberelAccountOperationResult.Fail("手机号登录凭据无效，请重新找回密码");
            // The account comparison ignores case, like the case-insensitive checks in the
            // administrator methods.
            if (!string.Equals(data.Account, account, StringComparison.OrdinalIgnoreCase)) return DorberelAccountOperationResult.Fail("账号或密码错误");
            byte[] salt;
            byte[] expected;
            try
            {
                salt = Convert.FromBase64String(data.Salt ?? string.Empty);
                expected = Convert.FromBase64String(data.PasswordHash ?? string.Empty);
            }
            catch
            {
                return DorberelAccountOperationResult.Fail("本机账号数据无效，请联系软件管理员处理");
            }
            // These limits keep short or truncated records out: a salt of at least 16 bytes,
            // exactly 32 hash bytes and at least 100000 iterations.
            if (salt.Length < 16 || expected.Length != HashBytes || data.Iterations < 100000) return DorberelAccountOperationResult.Fail("本机账号数据不符合安全要求，请联系软件管理员处理");
            // Uses the iteration count stored with the record, so records written with another
            // count of at least 100000 still verify.
            var actual = DerivePassword(password, salt, data.Iterations);
            // A wrong password and a non-matching account give the same message.
            if (!ConstantTimeEquals(actual, expected)) return DorberelAccountOperationResult.Fail("账号或密码错误");
            // Any role string other than the exact administrator role is treated as User.
            var role = string.Equals(data.Role, AdministratorRole, StringComparison.Ordinal) ? AdministratorRole : "User";
            // A correct password is not enough for an administrator: the DPAPI grant must also
            // unprotect under the current Windows user and match the record as it is now.
            if (string.Equals(role, AdministratorRole, StringComparison.Ordinal) && !IsAdministratorGrantValid(data))
            {
                return DorberelAccountOperationResult.Fail("管理员授权凭据缺失或无效，请联系软件管理员处理");
            }

            // Uses the stored account spelling, not the typed one, so the remembered account keeps
            // the registered case.
            SaveRememberedCredential(data.Account, password, remember);
            return DorberelAccountOperationResult.Ok(string.Empty, role);
        }

        /// <summary>
        /// Returns an empty credential when the file is missing, is not schema 1, has no account,
        /// fails Base64 or DPAPI decoding (as under another Windows user), or decodes to an empty
        /// password.
        /// </summary>
        internal DorberelRememberedCredential LoadRememberedCredential()
        {
            if (!File.Exists(rememberedPath)) return new DorberelRememberedCredential();
            try
            {
                var data = serializer.Deserialize<RememberedData>(File.ReadAllText(rememberedPath, Encoding.UTF8));
                if (data == null || data.SchemaVersion != 1 || string.IsNullOrWhiteSpace(data.Account)) return new DorberelRememberedCredential();
                var protectedData = Convert.FromBase64String(data.ProtectedPassword ?? string.Empty);
                var plainData = ProtectedData.Unprotect(protectedData, RememberEntropy, DataProtectionScope.CurrentUser);
                var password = Encoding.UTF8.GetString(plainData);
                if (string.IsNullOrEmpty(password)) return new DorberelRememberedCredential();
                return new DorberelRememberedCredential { Account = data.Account, Password = password };
            }
            catch 
            {
                return new DorberelRememberedCredential();
            }
        }

        /// <summary>
        /// Deletion errors are logged and swallowed, so callers that clear before doing other work
        /// do not fail here.
        /// </summary>
        internal void ClearRememberedCredential()
        {
            try
            {
                if (File.Exists(rememberedPath)) File.Delete(rememberedPath);
            }
            catch (Exception rememberError) { QianchuanDiagnostics.IgnoredExceptionLog.Write(rememberError, "DorberelLoginForm.cs:3798 DorberelLocalAccountStore.ClearRememberedCredential", null); }
        }


        /// <summary>
        /// Guards SaveRememberedCredential for administrator accounts: it throws unless the account
        /// is recognized as an administrator and the cloud session proof succeeded, carries both
        /// tokens and expires in the future.
        /// </summary>
        internal void RememberVerifiedBrandAdministrator(string account, string password, bool remember, DorberelAdministratorSessionResult proof)
        {
            if (!BrandAdministratorProtocol.IsAdministratorAccount(account) || proof == null || !proof.Success || string.IsNullOrEmpty(proof.SessionToken) || string.IsNullOrEmpty(proof.CsrfToken) || proof.ExpiresAtUtc <= DateTime.UtcNow)
                throw new InvalidOperationException("请先完成管理员云端授权。");
            SaveRememberedCredential(account, password, remember);
        }
        /// <summary>
        /// Writes the remembered file only when remember is true; false deletes it, which is how
        /// resets and logins without remember clear a stale password.
        /// </summary>
        internal void SaveRememberedCredential(string account, string password, bool remember)
        {
            if (!remember)
            {
                ClearRememberedCredential();
                return;
            }
            // Created here because WriteJson expects the folder to exist.
            Directory.CreateDirectory(storageDirectory);
            // Only the same Windows user, with the same entropy, can unprotect this blob, so
            // LoadRememberedCredential returns empty under another profile.
            var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), RememberEntropy, DataProtectionScope.CurrentUser);
            WriteJson(rememberedPath, new RememberedData
            {
                SchemaVersion = 1,
                Account = account,
                ProtectedPassword = Convert.ToBase64String(protectedData)
            });
        }

        /// <summary>
        /// The checks run in this order, so the caller gets the first matching message: blank
        /// account, bad account shape, empty password, then length.
        /// </summary>
        internal static DorberelAccountOperationResult ValidateCredential(string account, string password)
        {
            if (string.IsNullOrWhiteSpace(account)) return DorberelAccountOperationResult.Fail(BrandRuntime.Text("请输入手机号或创爆账号"));
            if (!AccountPattern.IsMatch(account)) return DorberelAccountOperationResult.Fail("账号需为 3–64 位中文、字母、数字或 @ . _ + -");
            if (string.IsNullOrEmpty(password)) return DorberelAccountOperationResult.Fail("请输入登录密码");
            // Length counts UTF-16 characters: "12345" fails at 5, "123456" passes at 6, and 129
            // characters fail.
            if (password.Length < 6 || password.Length > 128 || Encoding.UTF8.GetByteCount(password) > 512) return DorberelAccountOperationResult.Fail("密码长度需为 6–128 位");
            return DorberelAccountOperationResult.Ok(string.Empty);
        }

        /// <summary>
        /// Trims only and keeps the case; the comparisons elsewhere decide whether case matters.
        /// </summary>
        private static string NormalizeAccount(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Rfc2898DeriveBytes with this constructor is PBKDF2 with HMAC-SHA1; the algorithm and
        /// output length must stay as they are, or every stored hash stops verifying.
        /// </summary>
        private static byte[] DerivePassword(string password, byte[] salt, int iterations)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations))
            {
                return pbkdf2.GetBytes(HashBytes);
            }
        }

        /// <summary>
        /// Protects the payload with DPAPI in CurrentUser scope and returns it Base64-encoded; both
        /// byte buffers are zeroed after encoding.
        /// </summary>
        private static string CreateAdministratorGrant(AccountData data)
        {
            var payload = AdministratorGrantPayload(data);
            var protectedPayload = ProtectedData.Protect(payload, AdministratorGrantEntropy, DataProtectionScope.CurrentUser);
            try { return Convert.ToBase64String(protectedPayload); }
            finally { Array.Clear(payload, 0, payload.Length); Array.Clear(protectedPayload, 0, protectedPayload.Length); }
        }

        /// <summary>
        /// Returns false rather than throwing on any blank field, bad Base64, DPAPI failure or
        /// mismatch.
        /// </summary>
        private static bool IsAdministratorGrantValid(AccountData data)
        {
            if (data == null || !string.Equals(data.Role, AdministratorRole, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(data.ProtectedAdministratorGrant))
            {
                return false;
            }
            byte[] provided = null;
            byte[] expected = null;
            try
            {
                var protectedPayload = Convert.FromBase64String(data.ProtectedAdministratorGrant);
                provided = ProtectedData.Unprotect(protectedPayload, AdministratorGrantEntropy, DataProtectionScope.CurrentUser);
                // Recomputed from the record as it is now, so changing the account, role, salt,
                // hash, iteration count or creation time after the grant was made breaks the
                // match.
                expected = AdministratorGrantPayload(data);
                return ConstantTimeEquals(provided, expected);
            }
            catch { return false; }
            finally
            {
                if (provided != null) Array.Clear(provided, 0, provided.Length);
                if (expected != null) Array.Clear(expected, 0, expected.Length);
            }
        }

        private static byte[] AdministratorGrantPayload(AccountData data)
        {
            // The grant deliberately binds the authenticated account to the current password-derived material.
            var material = string.Join("\n", new[]
            {
                "administrator-grant-v1",
                NormalizeAccount(data == null ? string.Empty : data.Account).ToLowerInvariant(),
                data == null ? string.Empty : data.Role ?? string.Empty,
                data == null ? string.Empty : data.Salt ?? string.Empty,
                data == null ? string.Empty : data.PasswordHash ?? string.Empty,
                data == null ? string.Empty : data.Iterations.ToString(CultureInfo.InvariantCulture),
                data == null ? string.Empty : data.CreatedAtUtc ?? string.Empty
            });
            // The fields are joined with "\n" in a fixed order after a version tag, and the
            // account is lowercased, so "Admin-01" and "admin-01" give the same payload, in line
            // with the case-insensitive account check; a null record gives the tag followed by six
            // empty fields.
            return Encoding.UTF8.GetBytes(material);
        }

        /// <summary>
        /// Compares without stopping at the first difference; a length mismatch is folded into the
        /// result, so lengths 32 and 31 give false, and null on either side gives false.
        /// </summary>
        private static bool ConstantTimeEquals(byte[] left, byte[] right)
        {
            if (left == null || right == null) return false;
            int difference = left.Length ^ right.Length;
            var maximum = Math.Min(left.Length, right.Length);
            for (var index = 0; index < maximum; index++) difference |= left[index] ^ right[index];
            return difference == 0;

        }

        /// <summary>
        /// Overwrites the whole file with UTF-8 JSON without a byte-order mark; the folder must
        /// already exist.
        /// </summary>
        private void WriteJson(string path, object value)
        {
            File.WriteAllText(path, serializer.Serialize(value), new UTF8Encoding(false));
        }
        /// <summary>
        /// Runs end-to-end checks in a fresh GUID-named temp directory and returns a PASS summary;
        /// the first failing check throws InvalidOperationException through Assert, and the
        /// directory is removed either way.
        /// </summary>
        internal static string RunSelfTests()
        {
            var root = Path.Combine(Path.GetTempPath(), "dorberel-login-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                // A fixed UTC instant keeps the code-session timing checks deterministic: a resend
                // 30 seconds later is refused, and a code checked 5 minutes later has expired.
                var now = new DateTime(2026, 8, 24, 0, 0, 0, DateTimeKind.Utc);
                var codeSession = new DorberelVerificationCodeSession();
                // The number 12800138000 must be refused before any code is issued.
                Assert(!codeSession.Request("12800138000", now).Success, "invalid mobile rejection");
                var first = codeSession.Request("13800138000", now);
                Assert(first.Success && Regex.IsMatch(first.Code ?? string.Empty, "^\\d{6}$"), "verification code issue");
                Assert(!codeSession.Request("13800138000", now.AddSeconds(30)).Success, "verification resend cooldown");
                // Picks a six-digit code that always differs from the issued one: if the issued
                // code is "100000", "100001" is used instead.
                var wrong = string.Equals(first.Code, "100000", StringComparison.Ordinal) ? "100001" : "100000";
                Assert(!codeSession.Verify("13800138000", wrong, now.AddMinutes(1)).Success, "wrong verification code rejection");
                Assert(codeSession.Verify("13800138000", first.Code, now.AddMinutes(1)).Success, "correct verification code");
                // After Consume the same code must no longer verify, so a code works at most once.
                codeSession.Consume();
                Assert(!codeSession.Verify("13800138000", first.Code, now.AddMinutes(1)).Success, "consumed verification code rejection");
                var expiring = codeSession.Request("13900139000", now);
                Assert(expiring.Success, "expiring verification code issue");
                Assert(!codeSession.Verify("13900139000", expiring.Code, now.AddMinutes(5)).Success, "expired verification code rejection");

                // Normalization checks: the national, +86 and 0086 forms of one number compare
                // equal, and a different number does not.
                Assert(string.Equals(DorberelPhoneIdentity.ToMainlandNumber("+8613800138000"), "13800138000", StringComparison.Ordinal), "E.164 mainland phone normalization");
                Assert(DorberelPhoneIdentity.Matches("13800138000", "+8613800138000"), "national and E.164 phone identity equivalence");
                Assert(DorberelPhoneIdentity.Matches("008613800138000", "86 13800138000"), "international prefix phone identity equivalence");
                Assert(!DorberelPhoneIdentity.Matches("13800138000", "+8613900139000"), "different phone identity rejection");
                // The login form must skip cloud reauthentication when the cloud phone matches in
                // another format, require it for another phone or an expired session, and not
                // force it on a network failure.
                var proof = new LicenseActivationResult { Success = true, MembershipActive = true, AuthenticatedPhone = "+8613800138000" };
                Assert(!DorberelLoginForm.RequiresCloudLoginVerification("13800138000", proof), "equivalent E.164 cloud identity does not require reauthentication");
                var mismatchedProof = new LicenseActivationResult { Success = true, MembershipActive = true, AuthenticatedPhone = "+8613900139000" };
                Assert(DorberelLoginForm.RequiresCloudLoginVerification("13800138000", mismatchedProof), "different cloud identity requires reauthentication");
                Assert(DorberelLoginForm.RequiresCloudLoginVerification("13800138000", LicenseActivationResult.Fail("登录状态已失效", true, string.Empty)), "expired cloud session requires reauthentication");
                Assert(!DorberelLoginForm.RequiresCloudLoginVerification("13800138000", LicenseActivationResult.Fail("暂时无法连接服务器", false, string.Empty)), "network failure does not force reauthentication");
                Assert(DorberelRuntimeAuthorization.Grant(proof), "E.164 runtime authorization grant");
                // The paid-download checks leave runtime authorization cleared when they return.
                VerifyPaidDownloadEntitlement();
                DorberelShopAccess.RunSelfTests();
                // Trial proof whose expiry is 5 seconds after the server time, used to check that
                // the grant lifetime follows the server expiry.
                var trial = new LicenseActivationResult
                {
                    Success = true,
                    MembershipActive = true,
                    HasRegistrationTrial = true,
                    AuthenticatedPhone = "+8613800138000",
                    PlanCode = "REGISTER_TRIAL_24H",
                    ServerTime = "2026-09-07T00:00:00Z",
                    ExpiresAt = "2026-09-07T00:00:05Z"
                };
                // A nearer grant/runtime expiry fails closed instead of extending a trial.
                Assert(DorberelRuntimeAuthorization.RemainingGrantLifetime(trial, DateTime.UtcNow).TotalSeconds == 5, "trial grant stops at server expiry rather than extending by fifteen minutes");
                // Equal server time and expiry leave no lifetime, so Grant must refuse.
                trial.ExpiresAt = trial.ServerTime;
                Assert(!DorberelRuntimeAuthorization.Grant(trial), "expired trial cannot receive runtime authorization");
                // With the trial expired and membership inactive, the login form must still open a
                // signed-in session, but without licensed access.
                trial.MembershipActive = false;
                string trialSessionError;
                Assert(DorberelLoginForm.TryEstablishRuntimeSession("13800138000", trial, out trialSessionError), "expired registration trial enters the locked main window");
                Assert(DorberelRuntimeAuthorization.IsAuthenticated && !DorberelRuntimeAuthorization.IsValid, "expired registration trial keeps identity without licensed access");
                Assert(DorberelRuntimeAuthorization.Grant(proof), "restore active paid membership after trial checks");
                Assert(DorberelRuntimeAuthorization.MatchesIdentity("13800138000"), "runtime authorization matches national phone format");
                // Free-login checks: a session without membership is authenticated but not
                // licensed, a mismatched phone clears it, and a later Grant upgrades it.
                DorberelRuntimeAuthorization.Clear();
                var freeProof = new LicenseActivationResult { Success = true, MembershipActive = false, AuthenticatedPhone = "+8613800138000" };
                string freeSessionError;
                Assert(DorberelLoginForm.TryEstablishRuntimeSession("13800138000", freeProof, out freeSessionError), "free login establishes application session");
                Assert(string.IsNullOrWhiteSpace(freeSessionError), "free login does not report an authorization failure");
                Assert(DorberelRuntimeAuthorization.IsAuthenticated, "free user retains authenticated application session");
                Assert(!DorberelRuntimeAuthorization.IsValid, "free user does not receive licensed feature authorization");
                Assert(DorberelRuntimeAuthorization.MatchesIdentity("13800138000"), "free runtime identity remains eligible for activation");
                Assert(!DorberelLoginForm.TryEstablishRuntimeSession("13900139000", freeProof, out freeSessionError), "free login still rejects a mismatched cloud identity");
                Assert(!DorberelRuntimeAuthorization.IsAuthenticated, "mismatched free identity clears the application session");
                Assert(DorberelLoginForm.TryEstablishRuntimeSession("13800138000", freeProof, out freeSessionError), "free login can be re-established after identity correction");
                Assert(DorberelRuntimeAuthorization.Grant(proof), "free runtime identity upgrades to licensed authorization");
                Assert(DorberelRuntimeAuthorization.IsValid, "activated user receives licensed feature authorization");
                // Revoking membership must keep the sign-in while removing licensed access.
                DorberelRuntimeAuthorization.RevokeMembership();
                Assert(DorberelRuntimeAuthorization.IsAuthenticated, "membership revocation preserves signed-in application session");
                Assert(!DorberelRuntimeAuthorization.IsValid, "membership revocation removes licensed feature authorization");
                DorberelRuntimeAuthorization.Clear();
                // store covers the single primary-account flow, and freshStore, in a subfolder,
                // covers sign-ins completed through the new-device login type.
                var store = new DorberelLocalAccountStore(root);
                var freshStore = new DorberelLocalAccountStore(Path.Combine(root, "new-device"));
                {
                    // The new-device login must refuse a null, rejected or mismatched cloud result
                    // while leaving HasAccount false, then succeed for the matching phone and
                    // allow a local Verify afterwards.
                    var pendingLogin = new DorberelNewDeviceLogin("13800138000", "SafePass123!", remember: true);
                    Assert(!pendingLogin.Complete(freshStore, null).Success && !freshStore.HasAccount, "new device cannot persist or log in before cloud authentication");
                    Assert(!pendingLogin.Complete(freshStore, DorberelCloudLoginResult.Fail("DEVICE_LIMIT_REACHED")).Success && !freshStore.HasAccount, "server device-limit rejection cannot establish a local account");
                    Assert(!pendingLogin.Complete(freshStore, new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = "13900139000" }).Success && !freshStore.HasAccount, "new device rejects another cloud phone identity");
                    Assert(pendingLogin.Complete(freshStore, new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = "+8613800138000" }).Success, "existing cloud account can sign in on a fresh computer without registering again");
                    Assert(freshStore.Verify("13800138000", "SafePass123!", true).Success, "subsequent login uses the new device verifier");
                    Assert(!freshStore.Verify("13800138000", "WrongPass123!", false).Success, "new device does not accept an incorrect local password");
                    // Completing the same login a second time, even against another store, must
                    // fail.
                    Assert(!pendingLogin.Complete(new DorberelLocalAccountStore(Path.Combine(root, "replay-device")), new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = "13800138000" }).Success, "new device login intent is single use");
                    var cancelledLogin = new DorberelNewDeviceLogin("13800138000", "SafePass123!", remember: false);
                    // A disposed login must refuse a late successful response and leave its store
                    // without a record.
                    cancelledLogin.Dispose();
                    var cancelledStore = new DorberelLocalAccountStore(Path.Combine(root, "cancelled-device"));
                    Assert(!cancelledLogin.Complete(cancelledStore, new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = "13800138000" }).Success && !cancelledStore.HasAccount, "cancelled verification cannot establish an account from a late response");

                    var secondLogin = new DorberelNewDeviceLogin("13900139000", "SafePass123!", remember: false);
                    // A second phone on the same store must sign in without disturbing the first
                    // phone's password.
                    Assert(secondLogin.Complete(freshStore, new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = "13900139000" }).Success && freshStore.Verify("13800138000", "SafePass123!", false).Success && freshStore.Verify("13900139000", "SafePass123!", false).Success, "verified second account signs in while preserving the first account");

                    var syncLogin = new DorberelNewDeviceLogin("13800138000", "SyncedPass123!", remember: true);
                    // A later login for a phone that already has a password may replace it only
                    // with a matching cloud proof, and only that phone's password changes.
                    Assert(!syncLogin.Complete(freshStore, DorberelCloudLoginResult.Fail("DEVICE_LIMIT_REACHED")).Success && freshStore.Verify("13800138000", "SafePass123!", false).Success, "device admission failure cannot replace an existing local password");
                    Assert(!syncLogin.Complete(freshStore, new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = "13900139000" }).Success && freshStore.Verify("13800138000", "SafePass123!", false).Success, "another phone proof cannot replace an existing local password");
                    Assert(syncLogin.Complete(freshStore, new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = "+8613800138000" }).Success && freshStore.Verify("13800138000", "SyncedPass123!", false).Success && !freshStore.Verify("13800138000", "SafePass123!", false).Success && freshStore.Verify("13900139000", "SafePass123!", false).Success, "server-verified login synchronizes only the matching phone password");
                }
                // Primary-account flow: register, read back, mask, verify, remember and clear,
                // then the single-account guard and the phone recovery rules.
                Assert(store.Register("13800138000", "SafePass123!", true).Success, "register");
                Assert(store.HasAccount, "account persistence");
                string registeredAccount;
                Assert(store.TryReadRegisteredAccount(out registeredAccount) && string.Equals(registeredAccount, "13800138000", StringComparison.Ordinal), "registered account identity");
                Assert(string.Equals(SignedInSoftwareAccountProvider.MaskIdentifier(registeredAccount), "138****8000", StringComparison.Ordinal), "masked mobile identity");
                Assert(string.Equals(SignedInSoftwareAccountProvider.MaskIdentifier("dorberel"), "do****el", StringComparison.Ordinal), "masked legacy account identity");
                var firstVerify = store.Verify("13800138000", "SafePass123!", true);
                Assert(firstVerify.Success, "correct password");
                Assert(!firstVerify.IsAdministrator, "ordinary account is not administrator");
                Assert(!store.Verify("13800138000", "WrongPass123!", true).Success, "wrong password rejection");
                var remembered = store.LoadRememberedCredential();
                Assert(remembered.HasValue, "remembered credential exists");
                Assert(string.Equals(remembered.Account, "13800138000", StringComparison.Ordinal), "remembered account");
                Assert(string.Equals(remembered.Password, "SafePass123!", StringComparison.Ordinal), "DPAPI password round trip");
                // Verifying with remember false must remove the remembered password saved by
                // earlier calls.
                Assert(store.Verify("13800138000", "SafePass123!", false).Success, "clear remember login");
                Assert(!store.LoadRememberedCredential().HasValue, "remembered credential cleared");
                Assert(!store.Register("another", "SafePass123!", false).Success, "single local account guard");
                // Recovery must refuse a null proof and a proof for another phone, accept recovery
                // checks for any valid phone, and refuse a short new password.
                Assert(!store.ResetPasswordAfterPhoneVerification("13800138000", "NewSafe123!", null).Success, "reset requires server verification");
                Assert(!store.ResetPasswordAfterPhoneVerification("13800138000", "NewSafe123!", new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = "13900139000" }).Success, "reset rejects another verified phone");
                Assert(store.ValidateRecoveryPhone("13900139000").Success, "recovery is not restricted to the current computer account");
                Assert(!store.ValidateRecoveryPhone("../../invalid").Success, "recovery rejects an invalid phone");
                var verifiedPhone = new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = "+8613800138000" };
                Assert(!store.ResetPasswordAfterPhoneVerification("13800138000", "123", verifiedPhone).Success, "reset rejects short password");
                // The primary record is a User for this phone and no phone file exists yet, so the
                // reset rewrites the primary file and the old password stops working.
                Assert(store.ResetPasswordAfterPhoneVerification("13800138000", "NewSafe123!", verifiedPhone).Success, "reset after verified phone");
                Assert(!store.Verify("13800138000", "SafePass123!", false).Success, "old password rejected after reset");
                Assert(store.Verify("13800138000", "NewSafe123!", false).Success, "new password accepted after reset");
                Assert(!store.LoadRememberedCredential().HasValue, "reset clears remembered password");

                // A store with an administrator must still allow phone recovery, which lands in a
                // per-phone User file and never gives the administrator role.
                var administratorStore = new DorberelLocalAccountStore(Path.Combine(root, "administrator"));
                Assert(administratorStore.ProvisionAdministrator("dorberel-admin", "AdminSafe123!").Success, "administrator provisioning");
                Assert(administratorStore.ResetPasswordAfterPhoneVerification("13800138000", "NewSafe123!", verifiedPhone).Success, "phone recovery remains available on a computer with an administrator account");
                Assert(administratorStore.Verify("13800138000", "NewSafe123!", false).Success && !administratorStore.Verify("13800138000", "NewSafe123!", false).IsAdministrator, "recovered phone receives only a normal user credential");
                var administratorVerify = administratorStore.Verify("dorberel-admin", "AdminSafe123!", false);
                Assert(administratorVerify.Success, "administrator login");
                Assert(administratorVerify.IsAdministrator, "administrator role returned after password verification");

                // Recovery on a store with no records: the first phone becomes the primary record,
                // the second gets a per-phone file, and a repeat recovery replaces only that
                // phone's password.
                var fresh = new DorberelLocalAccountStore(Path.Combine(root, "fresh-recovery"));
                Assert(fresh.ValidateRecoveryPhone("13800138000").Success, "recovery works without a local account");
                Assert(fresh.ResetPasswordAfterPhoneVerification("13800138000", "Recovered123!", verifiedPhone).Success && fresh.Verify("13800138000", "Recovered123!", false).Success, "verified recovery creates a usable credential on a new computer");
                var secondPhone = new DorberelCloudLoginResult { Success = true, AuthenticatedPhone = "+8613900139000" };
                Assert(fresh.ResetPasswordAfterPhoneVerification("13900139000", "Second123!", secondPhone).Success, "recovery supports another registered phone on the same computer");
                Assert(fresh.Verify("13800138000", "Recovered123!", false).Success && fresh.Verify("13900139000", "Second123!", false).Success, "recovering one phone preserves the other phone password");
                Assert(fresh.ResetPasswordAfterPhoneVerification("13900139000", "Third123!", secondPhone).Success && !fresh.Verify("13900139000", "Second123!", false).Success && fresh.Verify("13900139000", "Third123!", false).Success, "repeat recovery replaces the previous recovered password");
                // Changing the role in the per-phone file by hand must make Verify refuse the
                // login rather than return administrator.
                var recoveredPhonePath = fresh.PhoneCredentialPath("13900139000");
                var forgedPhoneData = fresh.serializer.Deserialize<AccountData>(File.ReadAllText(recoveredPhonePath, Encoding.UTF8));
                forgedPhoneData.Role = AdministratorRole;
                fresh.WriteJson(recoveredPhonePath, forgedPhoneData);
                Assert(!fresh.Verify("13900139000", "Third123!", false).Success, "a phone recovery file cannot supply an administrator role");
                // Synchronizing the administrator password must retire the old password and leave
                // a grant that still validates.
                Assert(administratorStore.IsExistingAdministrator("dorberel-admin"), "administrator identity is recognized for sync");
                Assert(administratorStore.SynchronizeAdministratorPassword("dorberel-admin", "AdminSynced123!", false).Success, "administrator local password synchronization");
                Assert(!administratorStore.Verify("dorberel-admin", "AdminSafe123!", false).Success, "administrator old password rejected after synchronization");
                administratorVerify = administratorStore.Verify("dorberel-admin", "AdminSynced123!", false);
                Assert(administratorVerify.Success && administratorVerify.IsAdministrator, "administrator synchronized password verifies with refreshed grant");
                // Basic plaintext role inspection only confirms administrator metadata exists.
                var administratorData = administratorStore.serializer.Deserialize<AccountData>(File.ReadAllText(administratorStore.accountPath, Encoding.UTF8));
                // Reads the raw record to confirm that the role and a non-empty grant were saved;
                // the same object is reused below to blank the grant.
                Assert(administratorData != null && string.Equals(administratorData.Role, AdministratorRole, StringComparison.Ordinal), "administrator role metadata");
                Assert(!string.IsNullOrWhiteSpace(administratorData.ProtectedAdministratorGrant), "administrator grant persisted");
                // A local administrator grant without a cloud session must name the account but
                // give neither administrator rights nor valid authorization, and must stay apart
                // from phone identities.
                Assert(DorberelRuntimeAuthorization.GrantAdministrator("dorberel-admin"), "administrator runtime grant");
                // Without a cloud administrator session the local grant names the account only.
                Assert(!DorberelRuntimeAuthorization.IsAdministrator, "administrator runtime identity needs a cloud session");
                Assert(!DorberelRuntimeAuthorization.IsValid, "administrator runtime authorization needs a cloud session");
                string administratorRuntimeAccount;
                Assert(DorberelRuntimeAuthorization.TryGetAdministratorAccount(out administratorRuntimeAccount) && string.Equals(administratorRuntimeAccount, "dorberel-admin", StringComparison.Ordinal), "administrator runtime account retrieval");
                Assert(!DorberelRuntimeAuthorization.MatchesIdentity("13800138000"), "administrator is isolated from cloud phone identity");
                DorberelRuntimeAuthorization.Clear();
                Assert(!DorberelRuntimeAuthorization.IsValid, "administrator runtime clear");
                // With a cloud session that expires in 5 minutes, the runtime must hand back the
                // same session and CSRF tokens, and Clear must drop them.
                var cloudAdministratorSession = new DorberelAdministratorSessionResult { Success = true, SessionToken = "test-session-token", CsrfToken = "test-csrf-token", ExpiresAtUtc = DateTime.UtcNow.AddMinutes(5) };
                Assert(DorberelRuntimeAuthorization.GrantAdministrator("dorberel-admin", cloudAdministratorSession), "administrator cloud session grant");
                string cloudSession;
                string cloudCsrf;
                Assert(DorberelRuntimeAuthorization.TryGetAdministratorSession(out cloudSession, out cloudCsrf)
                    && string.Equals(cloudSession, "test-session-token", StringComparison.Ordinal)
                    && string.Equals(cloudCsrf, "test-csrf-token", StringComparison.Ordinal), "administrator cloud session retrieval");
                DorberelRuntimeAuthorization.Clear();
                Assert(!DorberelRuntimeAuthorization.TryGetAdministratorSession(out cloudSession, out cloudCsrf), "administrator cloud session clear");
                // Verify a valid administrator cannot log in if its Windows-protected grant is absent.
                var originalProtectedGrant = administratorData.ProtectedAdministratorGrant;
                // Blanking the grant in the file must make an otherwise correct administrator
                // login fail, and AuthorizeExistingAdministrator must then restore it.
                administratorData.ProtectedAdministratorGrant = string.Empty;
                administratorStore.WriteJson(administratorStore.accountPath, administratorData);
                Assert(!administratorStore.Verify("dorberel-admin", "AdminSynced123!", false).Success, "administrator without protected grant rejected");
                var repairedAdministrator = administratorStore.AuthorizeExistingAdministrator("dorberel-admin");
                Assert(repairedAdministrator.Success && repairedAdministrator.IsAdministrator, "existing administrator grant repair");
                Assert(administratorStore.Verify("dorberel-admin", "AdminSynced123!", false).IsAdministrator, "repaired administrator login");
                Assert(!string.IsNullOrWhiteSpace(originalProtectedGrant), "original administrator grant captured");
                // Returned only when every check above has passed.
                return "PASS dorberel-login: 150 paid video/image download authorizations with historical trial metadata, trial quota enforcement, trial-to-paid upgrade, expiry/revocation/cancellation and account-switch isolation; E.164/national phone normalization, cloud reauthentication decisions, free signed-in session isolation, activation upgrade, membership downgrade, mobile-code issue, resend cooldown, expiry/consumption, PBKDF2 verification, wrong-password rejection, DPAPI remember-password, clear behavior, DPAPI-bound administrator role isolation, administrator grant repair and administrator runtime authorization all passed.";
            }
            finally
            {
                try
                {
                    // A trailing separator is added before the prefix test, so a temp root of
                    // C:\Temp\ does not match a sibling such as C:\Temp2\; only folders inside the
                    // temp directory are deleted.
                    var tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    var target = Path.GetFullPath(root);
                    if (target.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)) Directory.Delete(target, true);
                }
                catch (Exception cleanupError) { QianchuanDiagnostics.IgnoredExceptionLog.Write(cleanupError, "DorberelLoginForm.cs:4198 DorberelLocalAccountStore.RunSelfTests", null); }
            }
        }

        /// <summary>
        /// Checks paid and trial download authorization against a fake server request that counts
        /// its calls, approving the first 50 and refusing every later one with a trial-quota error.
        /// </summary>
        private static void VerifyPaidDownloadEntitlement()
        {
            var proof = new LicenseActivationResult { Success = true, MembershipActive = true, HasRegistrationTrial = true, AuthenticatedPhone = "+8613800138000", PlanCode = "FLAGSHIP_MONTH", ServerTime = DateTime.UtcNow.ToString("o"), ExpiresAt = DateTime.UtcNow.AddDays(30).ToString("o") };
            proof.FeatureCodes.Add("ONE_CUT_RESOLVE");
            proof.FeatureCodes.Add("REPORT_EXPORT");
            var requests = 0;
            // requests counts each call the download authorizer makes to the server; calls 1 to 50
            // return an empty JSON object, and call 51 onward returns a 403 quota failure.
            Func<Task<DorberelAuthorizedJsonResult>> requestJson = delegate
            {
                requests++;
                return Task.FromResult(requests <= 50 ? DorberelAuthorizedJsonResult.Ok("{}") : DorberelAuthorizedJsonResult.Fail("trial quota exhausted", false, false, 403, "TRIAL_DOWNLOAD_LIMIT_REACHED"));
            };
            try
            {
                Assert(DorberelRuntimeAuthorization.Grant(proof), "flagship grant with historical trial");
                // Even indexes use ONE_CUT_RESOLVE and odd ones REPORT_EXPORT, so each granted
                // feature is used 75 times; the assertion expects no server calls for a paid plan.
                for (var index = 0; index < 150; index++)
                    LicenseActivationClient.AuthorizeDownloadWithEntitlementAsync(index % 2 == 0 ? "ONE_CUT_RESOLVE" : "REPORT_EXPORT", requestJson, CancellationToken.None).GetAwaiter().GetResult();
                Assert(requests == 0, "150 paid video and image downloads do not consume a historical trial quota");

                // Defensive verifier: the authenticated low-level request remains denied for an ungranted feature.
                var rejected = false;
                // A feature not listed in FeatureCodes must throw InvalidOperationException and
                // still make no server call.
                try { LicenseActivationClient.AuthorizeDownloadWithEntitlementAsync("NOT_GRANTED", requestJson, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (InvalidOperationException) { rejected = true; }
                Assert(rejected && requests == 0, "paid plan still requires the requested feature");
                using (var cancel = new CancellationTokenSource())
                {
                    // An already-cancelled token must surface OperationCanceledException.
                    cancel.Cancel();
                    var cancelled = false;
                    try { LicenseActivationClient.AuthorizeDownloadWithEntitlementAsync("ONE_CUT_RESOLVE", requestJson, cancel.Token).GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { cancelled = true; }
                    Assert(cancelled, "paid download respects cancellation");
                }
                // After revocation the paid path must throw instead of using the earlier grant.
                DorberelRuntimeAuthorization.RevokeMembership();
                rejected = false;
                try { LicenseActivationClient.AuthorizeDownloadWithEntitlementAsync("ONE_CUT_RESOLVE", requestJson, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (InvalidOperationException) { rejected = true; }
                Assert(rejected && requests == 0, "revoked paid membership cannot use a cached download grant");

                // Making expiry equal to server time expires the plan; afterwards the trial plan
                // on a different phone must carry no paid entitlement and must not match the old
                // phone.
                proof.ExpiresAt = proof.ServerTime;
                Assert(!DorberelRuntimeAuthorization.Grant(proof) && !DorberelRuntimeAuthorization.HasPaidDownloadEntitlement("ONE_CUT_RESOLVE"), "expired flagship is not authorized");
                proof.ExpiresAt = DateTime.UtcNow.AddDays(1).ToString("o");
                proof.PlanCode = "REGISTER_TRIAL_24H";
                proof.AuthenticatedPhone = "+8613900139000";
                Assert(DorberelRuntimeAuthorization.Grant(proof) && !DorberelRuntimeAuthorization.HasPaidDownloadEntitlement("ONE_CUT_RESOLVE") && !DorberelRuntimeAuthorization.MatchesIdentity("13800138000"), "account switch cannot retain flagship entitlement");

                // Trial downloads go through the server: these 50 use calls 1 to 50, and the 51st
                // gets the quota failure and must throw, leaving requests at 51.
                for (var index = 0; index < 50; index++)
                    LicenseActivationClient.AuthorizeDownloadWithEntitlementAsync("ONE_CUT_RESOLVE", requestJson, CancellationToken.None).GetAwaiter().GetResult();
                rejected = false;
                try { LicenseActivationClient.AuthorizeDownloadWithEntitlementAsync("ONE_CUT_RESOLVE", requestJson, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (InvalidOperationException) { rejected = true; }
                Assert(rejected && requests == 51, "trial download 51 still requires and respects server quota approval");
                // Switching back to the paid plan must let a download through with no further
                // server call, so requests stays at 51.
                proof.PlanCode = "FLAGSHIP_MONTH";
                Assert(DorberelRuntimeAuthorization.Grant(proof), "trial upgrades to paid entitlement immediately");
                LicenseActivationClient.AuthorizeDownloadWithEntitlementAsync("ONE_CUT_RESOLVE", requestJson, CancellationToken.None).GetAwaiter().GetResult();
                Assert(requests == 51, "upgrading an exhausted trial restores paid downloads");
                // An empty plan code must not count as a paid plan.
                proof.PlanCode = string.Empty;
                DorberelRuntimeAuthorization.Grant(proof);
                Assert(!DorberelRuntimeAuthorization.HasPaidDownloadEntitlement("ONE_CUT_RESOLVE"), "missing plan code is not paid proof");
            }
            finally { DorberelRuntimeAuthorization.Clear(); }
        }

        /// <summary>
        /// Throws with the check name, so the error names the failing test.
        /// </summary>
        private static void Assert(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException("FAIL dorberel-login: " + name);
        }

        /// <summary>
        /// JSON shape of both the primary record and the per-phone records; the field names are the
        /// JSON keys, so renaming one breaks reading existing files.
        /// </summary>
        private sealed class AccountData
        {
            /// <summary>
            /// Readers accept only 1 and treat any other value as invalid.
            /// </summary>
            public int SchemaVersion;
            public string Account;
            public string Role;
            /// <summary>
            /// Base64 DPAPI blob, written only for administrator records.
            /// </summary>
            public string ProtectedAdministratorGrant;
            /// <summary>
            /// Salt and PasswordHash hold Base64 text, and Iterations is the PBKDF2 count used for
            /// this record's hash.
            /// </summary>
            public string Salt;
            public string PasswordHash;
            public int Iterations;
            /// <summary>
            /// Written in round-trip "o" format with the invariant culture and included in the
            /// administrator grant, so it must not change on an administrator record unless the
            /// grant is rebuilt.
            /// </summary>
            public string CreatedAtUtc;
        }

        /// <summary>
        /// JSON shape of the remembered-credential file; the password is stored only as a Base64
        /// DPAPI blob.
        /// </summary>
        private sealed class RememberedData
        {
            public int SchemaVersion;
            public string Account;
            public string ProtectedPassword;
        }
    }
}
