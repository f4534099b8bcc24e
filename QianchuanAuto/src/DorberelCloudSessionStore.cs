/*
 * Keeps a cloud login session on disk as JSON: user id, phone, device id and a refresh token
 * encrypted with ProtectedData for the current Windows user. A separate text file holds the device
 * id, and archive copies of other accounts' sessions sit under a hash of each account identity.
 * Save, SaveServerVerifiedSession, TrySelectAccount and ClearIfAccount serialize through the named
 * mutex from AcquireSessionLock. Every file write goes to a temporary file that then replaces the
 * target. Writers compare byte snapshots of the files before and after each step, so a concurrent
 * change aborts with "LOCAL_RECORD_CHANGED" instead of being overwritten. PrepareVerifiedLogin
 * captures those snapshots into a VerifiedLoginState, and SaveVerifiedLogin rechecks them, writes
 * the new session and restores the old bytes if any later step fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// The parameterless constructor stores under the user's local application data and takes a
    /// machine-derived device id. Passing a directory isolates storage there and generates a random
    /// device id for it instead.
    /// </summary>
    internal sealed class DorberelCloudSessionStore
    {
        /// <summary>
        /// A device id is "windows-" followed by exactly 32 lowercase hex digits, which is the
        /// shape of Guid.ToString("N"). Every path that reads a device id checks it against this
        /// pattern.
        /// </summary>
        private static readonly Regex DeviceIdPattern = new Regex("^windows-[0-9a-f]{32}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The same entropy bytes are passed to every Protect and Unprotect call. Data protected
        /// with other entropy fails to decrypt, so TryLoadPath then reports the session as damaged.
        /// </summary>
        private static readonly byte[] SessionEntropy = Encoding.UTF8.GetBytes(BrandRuntime.Identity("Dorberel.QianchuanAuto.CloudSession.v1"));
        private readonly string storageDirectory;
        private readonly string deviceIdPath;
        /// <summary>
        /// True only when no isolated directory was given. It makes GetOrCreateDeviceId use the
        /// stable machine identity rather than a new random GUID.
        /// </summary>
        private readonly bool useMachineIdentity;
        private readonly string sessionPath;
        /// <summary>
        /// The limits bound what a session record may contain. They pair with the 65536-byte cap
        /// that ReadLoginSnapshot applies before anything is deserialized.
        /// </summary>
        private readonly JavaScriptSerializer serializer;
        internal DorberelCloudSessionStore() : this(null)
        {
        }

        internal DorberelCloudSessionStore(string isolatedDirectory)
        {
            // A null or blank argument means LocalApplicationData\vendor\product\Login. Any other
            // value is made absolute, so relative paths are resolved against the current directory
            // once, at construction.
            storageDirectory = string.IsNullOrWhiteSpace(isolatedDirectory) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandRuntime.StorageVendor, BrandRuntime.StorageProduct, "Login") : Path.GetFullPath(isolatedDirectory);
            useMachineIdentity = string.IsNullOrWhiteSpace(isolatedDirectory);
            deviceIdPath = Path.Combine(storageDirectory, "cloud-device-id-v1.txt");
            sessionPath = Path.Combine(storageDirectory, "cloud-session-v1.json");
            serializer = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 16 };
        }

        /// <summary>
        /// Returns the device id from a session record that fully loads, otherwise from the
        /// device-id file, otherwise a newly created one. If a record exists but is unusable it
        /// throws rather than minting a new id, so damaged data is kept for repair instead of being
        /// replaced.
        /// </summary>
        internal string GetOrCreateDeviceId()
        {
            SessionData sessionData = ReadSessionData();
            // ReadSessionData returns null for unparseable JSON, so an existing but unreadable
            // session file also lands here and stops the method.
            if (File.Exists(sessionPath) && (sessionData == null || !DeviceIdPattern.IsMatch(sessionData.DeviceId ?? string.Empty)))
                throw new InvalidDataException("原登录记录不完整，已保留原资料，未创建新设备");
            if (sessionData != null && DeviceIdPattern.IsMatch(sessionData.DeviceId ?? string.Empty))
            {
                DorberelCloudSession recoverableSession;
                string recoverMessage;
                // The device id is trusted only if the whole record loads, including token
                // decryption; a session that parses but cannot be decrypted is refused.
                if (TryLoad(out recoverableSession, out recoverMessage)) return recoverableSession.DeviceId;
                throw new InvalidDataException("本机登录状态无法读取，已保留原资料；请先修复登录状态，未创建新设备");
            }
            if (File.Exists(deviceIdPath))
            {
                string existingId = File.ReadAllText(deviceIdPath, Encoding.UTF8).Trim();
                if (DeviceIdPattern.IsMatch(existingId)) return existingId;
                throw new InvalidDataException("本机设备记录异常，已保留原文件，未创建新设备");
            }
            Directory.CreateDirectory(storageDirectory);
            // The default store derives the id from the machine, so it stays the same across
            // reinstalls. An isolated store gets a fresh random id in the same "windows-" plus 32
            // hex format.
            string generatedId = useMachineIdentity ? DorberelStableDeviceIdentity.Resolve() : "windows-" + Guid.NewGuid().ToString("N");
            try
            {
                // CreateNew fails if another process created the file after the File.Exists check
                // above. That race is handled below by reading back the other writer's id.
                using (FileStream stream = new FileStream(deviceIdPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(generatedId);
            }
            catch (IOException)
            {
                // An IOException with the file now present means another writer won the race; any
                // other IOException is rethrown.
                if (!File.Exists(deviceIdPath)) throw;
            }
            string id = File.ReadAllText(deviceIdPath, Encoding.UTF8).Trim();
            // The winning writer may not have finished writing yet, so an empty or partial file
            // fails the pattern and the caller is asked to retry.
            if (!DeviceIdPattern.IsMatch(id)) throw new InvalidDataException("设备记录正在写入或无效，请稍后重试");
            return id;
        }

        /// <summary>
        /// Reads a whole file into memory, or returns null when the file or its directory is
        /// missing. Length is checked up front and again while copying, because the file can grow
        /// during the read. For example, with limit 4096 a 5000-byte file is rejected before any
        /// copying.
        /// </summary>
        private static byte[] ReadLoginSnapshot(string path, int limit)
        {
            try
            {
                using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (source.Length > limit) throw new InvalidDataException("LOCAL_RECORD_TOO_LARGE");
                    using (MemoryStream destination = new MemoryStream())
                    {
                        byte[] buffer = new byte[4096];
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            if (destination.Length + read > limit) throw new InvalidDataException("LOCAL_RECORD_TOO_LARGE");
                            destination.Write(buffer, 0, read);
                        }
                        return destination.ToArray();
                    }
                }
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        /// <summary>
        /// Decodes with BOM detection enabled, so UTF-8 with or without a BOM, and BOM-marked
        /// UTF-16, all decode. A null snapshot, meaning no file, stays null.
        /// </summary>
        private static string SnapshotText(byte[] value)
        {
            if (value == null) return null;
            using (MemoryStream stream = new MemoryStream(value))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) return reader.ReadToEnd();
        }

        /// <summary>
        /// Two nulls compare equal, so "file absent before and still absent" counts as unchanged. A
        /// file appearing or disappearing, where only one side is null, counts as a change.
        /// </summary>
        private static bool SameSnapshot(byte[] a, byte[] b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Decides whether a device-id conflict can be accepted as a switch to another account. The
        /// current session must belong to a different phone and still load, and an account snapshot
        /// for the new phone must exist with SchemaVersion 1 and a matching Account. On success it
        /// records that snapshot in state so later checks catch any change to it.
        /// </summary>
        private bool PrepareAccountSwitch(SessionData data, string phone, VerifiedLoginState state)
        {
            if (data == null || data.SchemaVersion != 1 || string.IsNullOrWhiteSpace(data.UserId)
                || string.IsNullOrWhiteSpace(DorberelPhoneIdentity.ToAccountIdentity(data.Phone))
                || DorberelPhoneIdentity.Matches(phone, data.Phone)) return false;
            DorberelCloudSession ignored;
            string ignoredMessage;
            // TryLoad reads the session file again rather than trusting the data argument, so the
            // token must still decrypt.
            if (!TryLoad(out ignored, out ignoredMessage)) return false;
            string mainland = DorberelPhoneIdentity.ToMainlandNumber(phone);
            if (mainland.Length == 0) return false;
            // Looks first for a per-phone file under phone-accounts named by the mainland number,
            // then falls back to the single account-v1.json.
            string path = Path.Combine(storageDirectory, "phone-accounts", mainland + ".json");
            byte[] bytes = ReadLoginSnapshot(path, 65536);
            if (bytes == null)
            {
                path = Path.Combine(storageDirectory, "account-v1.json");
                bytes = ReadLoginSnapshot(path, 65536);
            }
            if (bytes == null) return false;
            try
            {
                Dictionary<string, object> archive = null;
                try { archive = serializer.Deserialize<Dictionary<string, object>>(SnapshotText(bytes)); }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                // ReadText turns a deserialized number 1 into "1" through the invariant culture,
                // so both numeric and string schema values pass.
                if (ReadText(archive, "SchemaVersion") != "1" || !DorberelPhoneIdentity.Matches(phone, ReadText(archive, "Account"))) return false;
                state.AccountPath = path;
                state.AccountBytes = bytes;
                // Ownership of the array passes to state here. Nulling the local keeps the finally
                // block from zeroing bytes that state still holds.
                bytes = null;
                return true;
            }
            finally { if (bytes != null) Array.Clear(bytes, 0, bytes.Length); }
        }

        /// <summary>
        /// Takes the snapshots that SaveVerifiedLogin later compares against, resolves which device
        /// id the new session will use, and decides whether the old session needs a recovery
        /// backup. The caller owns the returned state and must dispose it. On any exception the
        /// state is disposed here, which zeroes its byte arrays, and the exception is rethrown.
        /// </summary>
        internal VerifiedLoginState PrepareVerifiedLogin(string phone)
        {
            VerifiedLoginState state = new VerifiedLoginState { ExpectedAccount = phone };
            try
            {
                state.SessionBytes = ReadLoginSnapshot(sessionPath, 65536);
                state.DeviceBytes = ReadLoginSnapshot(deviceIdPath, 4096);
                string device = SnapshotText(state.DeviceBytes);
                if (device != null)
                {
                    device = device.Trim();
                    // A device file with content other than a valid id aborts rather than being
                    // overwritten or ignored.
                    if (!DeviceIdPattern.IsMatch(device)) throw new InvalidDataException("LOCAL_DEVICE_INVALID");
                }
                SessionData oldData = null;
                if (state.SessionBytes != null)
                {
                    // Unparseable JSON leaves oldData null while SessionBytes stays set. The
                    // device id then comes from the device file, and if there is none, the check
                    // below refuses to continue.
                    try { oldData = serializer.Deserialize<SessionData>(SnapshotText(state.SessionBytes)); }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    if (oldData != null && !DeviceIdPattern.IsMatch(oldData.DeviceId ?? string.Empty)) throw new InvalidDataException("LOCAL_SESSION_DEVICE_INVALID");
                }
                // A conflict means the session record and the device file name different device
                // ids.
                bool deviceConflict = oldData != null && device != null && oldData.DeviceId != device;
                DorberelCloudSession recoverableSession;
                string recoverableMessage;
                bool oldSessionRecoverable = deviceConflict && TryLoad(out recoverableSession, out recoverableMessage);
                // A conflict is tolerated only if the existing session still loads, or if
                // PrepareAccountSwitch finds a matching account snapshot for the new phone.
                if (deviceConflict && !oldSessionRecoverable && !PrepareAccountSwitch(oldData, phone, state)) throw new InvalidDataException("LOCAL_DEVICE_CONFLICT");
                // For example, if the session says A and the file says B: when the session loads,
                // A is kept. When it does not load but an account switch was prepared, the next
                // line picks B from the device file.
                state.DeviceId = oldData == null ? device : oldData.DeviceId;
                if (deviceConflict && !oldSessionRecoverable) state.DeviceId = device;
                if (state.DeviceId == null)
                {
                    // With some record present but no usable id, creating a new device could
                    // orphan that record, so it throws instead.
                    if (state.SessionBytes != null || state.DeviceBytes != null) throw new InvalidDataException("LOCAL_DEVICE_NOT_RECOVERABLE");
                    state.DeviceId = GetOrCreateDeviceId();
                    // The device file was just created, so it is snapshotted again; otherwise the
                    // null snapshot taken earlier would make the final comparison fail.
                    state.DeviceBytes = ReadLoginSnapshot(deviceIdPath, 4096);
                }
                DorberelCloudSession signedDisk;
                string signedMessage;
                // Recovery is set when an old session exists that either cannot be loaded or
                // belongs to another phone. SaveVerifiedLogin then backs up its exact bytes before
                // overwriting it.
                state.Recovery = state.SessionBytes != null && (!TryLoad(out signedDisk, out signedMessage) || !DorberelPhoneIdentity.Matches(phone, signedDisk.Phone));
                // Rereads all three files; a change by another process during preparation
                // invalidates the snapshots and aborts.
                if (!SameSnapshot(state.SessionBytes, ReadLoginSnapshot(sessionPath, 65536)) ||
                    !SameSnapshot(state.DeviceBytes, ReadLoginSnapshot(deviceIdPath, 4096)) ||
                    (state.AccountPath != null && !SameSnapshot(state.AccountBytes, ReadLoginSnapshot(state.AccountPath, 65536))))
                    throw new IOException("LOCAL_RECORD_CHANGED");
                return state;
            }
            catch { state.Dispose(); throw; }
        }

        /// <summary>
        /// Commits a server-verified login. It validates the payload, rechecks the snapshots,
        /// encrypts the token, optionally backs up the old session, archives the current account
        /// and writes the device file and then the session. It reads both back, and on any failure
        /// restores the previous bytes wherever the file still holds what this call wrote.
        /// </summary>
        internal void SaveVerifiedLogin(Dictionary<string, object> payload, VerifiedLoginState state, string verifiedPhone)
        {
            object userObject;
            Dictionary<string, object> user = payload != null && payload.TryGetValue("user", out userObject) ? userObject as Dictionary<string, object> : null;
            string phone = ReadText(user, "phone");
            string userId = ReadText(user, "id");
            string refreshToken = ReadText(payload, "refreshToken");
            // The payload's phone must match both the phone just verified and the account the
            // state was prepared for. ReadText returns an empty string for missing keys, so the
            // length test cannot throw.
            if (!DorberelPhoneIdentity.Matches(phone, verifiedPhone) || !DorberelPhoneIdentity.Matches(phone, state.ExpectedAccount) ||
                string.IsNullOrWhiteSpace(userId) || refreshToken.Length < 32 || !DeviceIdPattern.IsMatch(state.DeviceId ?? string.Empty))
                throw new InvalidDataException("VERIFIED_SESSION_INVALID");
            if (!SameSnapshot(state.SessionBytes, ReadLoginSnapshot(sessionPath, 65536)) ||
                !SameSnapshot(state.DeviceBytes, ReadLoginSnapshot(deviceIdPath, 4096)) ||
                (state.AccountPath != null && !SameSnapshot(state.AccountBytes, ReadLoginSnapshot(state.AccountPath, 65536))))
                throw new IOException("LOCAL_RECORD_CHANGED");
            byte[] plain = Encoding.UTF8.GetBytes(refreshToken);
            byte[] encrypted;
            // The plaintext token bytes are zeroed even if Protect throws.
            try { encrypted = ProtectedData.Protect(plain, SessionEntropy, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); }
            string json = serializer.Serialize(new SessionData
            {
                SchemaVersion = 1,
                UserId = userId,
                Phone = phone,
                DeviceId = state.DeviceId,
                ProtectedRefreshToken = Convert.ToBase64String(encrypted),
                RefreshTokenExpiresAt = ReadText(payload, "refreshTokenExpiresAt"),
                SavedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            });
            byte[] newSessionBytes = new UTF8Encoding(false).GetBytes(json);
            byte[] newDeviceBytes = new UTF8Encoding(false).GetBytes(state.DeviceId);
            // The device file is rewritten only if its bytes differ from the chosen id. This
            // happens when the file was missing, held another id after an account switch, or held
            // the same id plus a trailing newline that the earlier Trim ignored.
            bool replaceDevice = !SameSnapshot(newDeviceBytes, state.DeviceBytes);
            Directory.CreateDirectory(storageDirectory);
            // The backup is named by the SHA-256 of the old session bytes, so the same content
            // always maps to the same file. An existing backup with different bytes aborts the
            // save.
            if (state.Recovery && state.SessionBytes != null)
            {
                string hash;
                using (SHA256 hasher = SHA256.Create()) hash = BitConverter.ToString(hasher.ComputeHash(state.SessionBytes)).Replace("-", "").ToLowerInvariant();
                string recoveryPath = Path.Combine(storageDirectory, "cloud-session-recovery-" + hash + ".bak");
                byte[] existingRecovery = ReadLoginSnapshot(recoveryPath, 65536);
                if (existingRecovery == null)
                {
                    // CreateNew plus Flush(true) puts the backup on disk before the session it
                    // copies is replaced.
                    using (FileStream recovery = new FileStream(recoveryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        recovery.Write(state.SessionBytes, 0, state.SessionBytes.Length);
                        recovery.Flush(true);
                    }
                }
                else if (!SameSnapshot(existingRecovery, state.SessionBytes)) throw new IOException("RECOVERY_BACKUP_CONFLICT");
            }
            try
            {
                // Archiving reads and may copy the active session, so the session and device files
                // are compared against the snapshots again afterwards.
                ArchiveCurrentAccount(verifiedPhone);
                if (!SameSnapshot(state.SessionBytes, ReadLoginSnapshot(sessionPath, 65536))) throw new IOException("LOCAL_RECORD_CHANGED");
                if (!SameSnapshot(state.DeviceBytes, ReadLoginSnapshot(deviceIdPath, 4096))) throw new IOException("LOCAL_RECORD_CHANGED");
                // The old device file is copied to a content-named backup before the new id
                // overwrites it.
                if (replaceDevice)
                {
                    BackupDeviceBeforeSync(state.DeviceBytes);
                    WriteLoginBytesAtomically(deviceIdPath, newDeviceBytes);
                }
                WriteTextAtomically(sessionPath, json);
                DorberelCloudSession diskSession;
                string diskMessage;
                // The readback requires identical bytes and a full TryLoad with the same device id
                // and the verified phone. It also confirms the device file now holds the new id.
                if (!SameSnapshot(newSessionBytes, ReadLoginSnapshot(sessionPath, 65536)) || !TryLoad(out diskSession, out diskMessage) ||
                    diskSession.DeviceId != state.DeviceId || !DorberelPhoneIdentity.Matches(diskSession.Phone, verifiedPhone) ||
                    !SameSnapshot(newDeviceBytes, ReadLoginSnapshot(deviceIdPath, 4096))) throw new IOException("SESSION_READBACK_FAILED");
            }
            catch
            {
                // Rollback touches a file only if it still contains exactly what this call wrote.
                // A file that did not exist before is deleted rather than recreated.
                if (SameSnapshot(newSessionBytes, ReadLoginSnapshot(sessionPath, 65536)))
                {
                    if (state.SessionBytes == null) File.Delete(sessionPath);
                    else WriteLoginBytesAtomically(sessionPath, state.SessionBytes);
                }
                if (replaceDevice && SameSnapshot(newDeviceBytes, ReadLoginSnapshot(deviceIdPath, 4096)))
                {
                    if (state.DeviceBytes == null) File.Delete(deviceIdPath);
                    else WriteLoginBytesAtomically(deviceIdPath, state.DeviceBytes);
                }
                // The original exception is rethrown after rollback.
                throw;
            }
        }

        /// <summary>
        /// Keeps a content-addressed copy of the device file before it is replaced. A missing file
        /// needs no backup, and an identical existing backup is reused.
        /// </summary>
        private void BackupDeviceBeforeSync(byte[] bytes)
        {
            if (bytes == null) return;
            string hash;
            using (SHA256 hasher = SHA256.Create()) hash = BitConverter.ToString(hasher.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            string path = Path.Combine(storageDirectory, "cloud-device-sync-" + hash + ".bak");
            byte[] existing = ReadLoginSnapshot(path, 4096);
            if (existing != null) { if (!SameSnapshot(existing, bytes)) throw new IOException("DEVICE_BACKUP_CONFLICT"); return; }
            using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
        }

        /// <summary>
        /// Saves a session whose device id and account are supplied by the caller, with snapshots
        /// taken inside the lock rather than by PrepareVerifiedLogin. It skips device-conflict
        /// resolution. Disposing the state afterwards zeroes its snapshots.
        /// </summary>
        internal void SaveServerVerifiedSession(Dictionary<string, object> payload, string deviceId, string account)
        {
            using (AcquireSessionLock(CancellationToken.None))
            using (VerifiedLoginState state = new VerifiedLoginState
            {
                ExpectedAccount = account,
                DeviceId = deviceId,
                SessionBytes = ReadLoginSnapshot(sessionPath, 65536),
                DeviceBytes = ReadLoginSnapshot(deviceIdPath, 4096)
            })
            {
                DorberelCloudSession currentSession;
                string currentMessage;
                // Recovery is worked out as in PrepareVerifiedLogin: an existing session that
                // fails to load or belongs to another account is backed up before being replaced.
                state.Recovery = state.SessionBytes != null && (!TryLoad(out currentSession, out currentMessage) || !DorberelPhoneIdentity.Matches(account, currentSession.Phone));
                SaveVerifiedLogin(payload, state, account);
            }
        }

        internal void Save(Dictionary<string, object> payload, string deviceId, string fallbackPhone)
        {
            // The lock is held for the whole save, including archiving and any device-id creation.
            using (AcquireSessionLock(CancellationToken.None)) SaveLocked(payload, deviceId, fallbackPhone);
        }

        /// <summary>
        /// Returns without writing when the payload or a token of at least 32 characters is
        /// missing. Missing fields are filled in order: user id from the old session, phone from
        /// fallbackPhone and then the old session, and expiry from the old session. For example, a
        /// payload with only refreshToken keeps the old user id and expiry.
        /// </summary>
        private void SaveLocked(Dictionary<string, object> payload, string deviceId, string fallbackPhone)
        {
            if (payload == null) return;
            object value;
            if (!payload.TryGetValue("refreshToken", out value) || value == null) return;
            string refreshToken = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            if (refreshToken.Length < 32) return;

            object userObject;
            Dictionary<string, object> user = payload.TryGetValue("user", out userObject) ? userObject as Dictionary<string, object> : null;
            SessionData oldSession = ReadSessionData();
            string userId = ReadText(user, "id");
            if (string.IsNullOrWhiteSpace(userId) && oldSession != null) userId = oldSession.UserId;
            string phone = ReadText(user, "phone");
            if (string.IsNullOrWhiteSpace(phone)) phone = fallbackPhone;
            if (string.IsNullOrWhiteSpace(phone) && oldSession != null) phone = oldSession.Phone;
            if (string.IsNullOrWhiteSpace(deviceId) && oldSession != null) deviceId = oldSession.DeviceId;
            // An invalid or absent device id falls back to GetOrCreateDeviceId, which throws
            // rather than inventing an id when existing records are damaged.
            if (!DeviceIdPattern.IsMatch(deviceId ?? string.Empty)) deviceId = GetOrCreateDeviceId();
            string expiresAt = ReadText(payload, "refreshTokenExpiresAt");
            if (string.IsNullOrWhiteSpace(expiresAt) && oldSession != null) expiresAt = oldSession.RefreshTokenExpiresAt;

            byte[] plainToken = Encoding.UTF8.GetBytes(refreshToken);
            byte[] encryptedToken = ProtectedData.Protect(plainToken, SessionEntropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(storageDirectory);
            // The outgoing account's session is copied to its archive slot before the active file
            // is overwritten.
            ArchiveCurrentAccount(phone);
            WriteTextAtomically(sessionPath, serializer.Serialize(new SessionData
            {
                SchemaVersion = 1,
                UserId = userId,
                Phone = phone,
                DeviceId = deviceId,
                ProtectedRefreshToken = Convert.ToBase64String(encryptedToken),
                RefreshTokenExpiresAt = expiresAt,
                SavedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            }));
        }

        internal bool TryLoad(out DorberelCloudSession session, out string message)
        {
            return TryLoadPath(sessionPath, out session, out message);
        }

        /// <summary>
        /// Succeeds only if the token decrypts to at least 32 characters, the schema is 1, the user
        /// id and phone identity are present and the device id matches the pattern. A missing file
        /// gets its own message. Every other failure, including bad Base64, decryption failure and
        /// oversize files, collapses to one "damaged" message and a null session.
        /// </summary>
        private bool TryLoadPath(string path, out DorberelCloudSession session, out string message)
        {
            session = null;
            message = string.Empty;
            if (!File.Exists(path))
            {
                message = "当前账号尚未建立云端登录状态，请重新登录软件后再激活";
                return false;
            }
            try
            {
                byte[] sessionBytes = ReadLoginSnapshot(path, 65536);
                SessionData data = sessionBytes == null ? null : serializer.Deserialize<SessionData>(SnapshotText(sessionBytes));
                if (data == null || string.IsNullOrWhiteSpace(data.ProtectedRefreshToken)) throw new InvalidDataException();
                byte[] encrypted = Convert.FromBase64String(data.ProtectedRefreshToken);
                // Decryption fails for another Windows user or different entropy, and that failure
                // is handled by the catch below.
                byte[] plain = ProtectedData.Unprotect(encrypted, SessionEntropy, DataProtectionScope.CurrentUser);
                string refreshToken = Encoding.UTF8.GetString(plain);
                Array.Clear(plain, 0, plain.Length);
                if (refreshToken.Length < 32) throw new InvalidDataException();
                if (data.SchemaVersion != 1 || string.IsNullOrWhiteSpace(data.UserId) || string.IsNullOrWhiteSpace(DorberelPhoneIdentity.ToAccountIdentity(data.Phone)) ||
                    !DeviceIdPattern.IsMatch(data.DeviceId ?? string.Empty)) throw new InvalidDataException();
                string loadDeviceId = data.DeviceId;
                // The refresh operation id is decrypted as well, so a corrupt operation field
                // makes the whole session fail to load.
                session = new DorberelCloudSession { UserId = data.UserId ?? string.Empty, Phone = data.Phone ?? string.Empty,
                    DeviceId = loadDeviceId, RefreshToken = refreshToken, RefreshOperationId = UnprotectOperation(data.ProtectedRefreshOperation),
                    RefreshTokenExpiresAt = data.RefreshTokenExpiresAt ?? string.Empty };
                return true;
            }
            catch
            {
                message = "本机登录状态已损坏或已失效，请重新登录软件后再激活";
                return false;
            }
        }

        /// <summary>
        /// Maps an account to cloud-sessions/&lt;sha256&gt;.json, where the hash is 64 lowercase
        /// hex digits of the lowercased identity. An input with no identity throws instead of
        /// producing a shared path.
        /// </summary>
        private string AccountSessionPath(string account)
        {
            string identity = DorberelPhoneIdentity.ToAccountIdentity(account);
            if (string.IsNullOrWhiteSpace(identity)) throw new InvalidDataException("ACCOUNT_IDENTITY_INVALID");
            string hash;
            using (SHA256 hasher = SHA256.Create()) hash = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(identity.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
            return Path.Combine(storageDirectory, "cloud-sessions", hash + ".json");
        }

        /// <summary>
        /// Copies the active session into its own account's archive slot, but only when it loads
        /// and belongs to an account other than nextAccount. The active bytes are rechecked before
        /// and after the copy, and an archive that is already identical is not rewritten.
        /// </summary>
        private void ArchiveCurrentAccount(string nextAccount)
        {
            byte[] current = ReadLoginSnapshot(sessionPath, 65536);
            DorberelCloudSession session; string message;
            if (!TryLoad(out session, out message) || DorberelPhoneIdentity.Matches(session.Phone, nextAccount)) return;
            if (!SameSnapshot(current, ReadLoginSnapshot(sessionPath, 65536))) throw new IOException("LOCAL_RECORD_CHANGED");
            string path = AccountSessionPath(session.Phone);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!SameSnapshot(current, ReadLoginSnapshot(path, 65536))) WriteAccountBytes(path, current);
            if (!SameSnapshot(current, ReadLoginSnapshot(sessionPath, 65536))) throw new IOException("LOCAL_RECORD_CHANGED");
        }

        /// <summary>
        /// Makes an archived account active. It returns TryLoad's result if that account is already
        /// active and false if no archive exists. It throws if the active session or the archive
        /// cannot be read. Otherwise it archives the current session, copies the archive into
        /// place, verifies it and rolls back on failure.
        /// </summary>
        internal bool TrySelectAccount(string account)
        {
            using (AcquireSessionLock(CancellationToken.None))
            {
                SessionData current = ReadSessionData();
                DorberelCloudSession active;
                string message;
                // Matching relies on the parsed phone alone, so an active record for this account
                // that no longer decrypts returns false instead of being replaced.
                if (current != null && DorberelPhoneIdentity.Matches(current.Phone, account)) return TryLoad(out active, out message);
                // An unreadable active session is never overwritten by a switch, since archiving
                // it would not be possible.
                if (File.Exists(sessionPath) && !TryLoad(out active, out message)) throw new InvalidDataException("ACTIVE_SESSION_UNREADABLE");
                string path = AccountSessionPath(account);
                byte[] archived = ReadLoginSnapshot(path, 65536);
                if (archived == null) return false;
                DorberelCloudSession archivedSession;
                if (!TryLoadPath(path, out archivedSession, out message) || !DorberelPhoneIdentity.Matches(account, archivedSession.Phone)) throw new InvalidDataException("ACCOUNT_SESSION_UNREADABLE");
                byte[] oldActive = ReadLoginSnapshot(sessionPath, 65536);
                ArchiveCurrentAccount(account);
                // Archiving may have rewritten files, so both the chosen archive and the active
                // session must still match what was read.
                if (!SameSnapshot(archived, ReadLoginSnapshot(path, 65536)) || !SameSnapshot(oldActive, ReadLoginSnapshot(sessionPath, 65536))) throw new IOException("LOCAL_RECORD_CHANGED");
                try
                {
                    WriteAccountBytes(sessionPath, archived);
                    DorberelCloudSession restored;
                    if (!SameSnapshot(archived, ReadLoginSnapshot(sessionPath, 65536)) || !TryLoad(out restored, out message) || !DorberelPhoneIdentity.Matches(account, restored.Phone))
                        throw new IOException("SESSION_READBACK_FAILED");
                    return true;
                }
                catch
                {
                    // The previous active session is restored, or the file deleted if there was
                    // none, only while the active file still holds the archive's bytes.
                    if (SameSnapshot(archived, ReadLoginSnapshot(sessionPath, 65536)))
                    {
                        if (oldActive == null) File.Delete(sessionPath);
                        else WriteLoginBytesAtomically(sessionPath, oldActive);
                    }
                    throw;
                }
            }
        }

        private static void WriteAccountBytes(string path, byte[] bytes)
        {
            WriteLoginBytesAtomically(path, bytes);
        }

        /// <summary>
        /// The mutex name comes from the SHA-256 of the uppercased full session path, so stores
        /// pointing at the same file share one lock within the Windows logon session (the Local\
        /// namespace). Acquisition polls every 100 ms for up to 600 tries, about 60 seconds,
        /// checking cancellation before each try. Mutex ownership is per thread, so the returned
        /// lock must be disposed on the acquiring thread.
        /// </summary>
        internal IDisposable AcquireSessionLock(CancellationToken cancellationToken)
        {
            string key;
            using (SHA256 hasher = SHA256.Create()) key = BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(sessionPath).ToUpperInvariant()))).Replace("-", "");
            Mutex mutex = new Mutex(false, @"Local\Dorberel.SafeRefresh." + key);
            bool locked = false;
            try
            {
                for (int i = 0; !locked && i < 600; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try { locked = mutex.WaitOne(100); }
                    catch (AbandonedMutexException) { locked = true; }
                }
                if (!locked) throw new IOException("登录状态正在由另一个窗口更新，请稍后重试。");
                return new SessionLock(mutex);
            }
            catch { if (locked) mutex.ReleaseMutex(); mutex.Dispose(); throw; }
        }

        /// <summary>
        /// Replaces an existing archive for the account with a revoked marker and deletes the
        /// active session if it belongs to that account. The marker has no token, so
        /// TrySelectAccount then throws ACCOUNT_SESSION_UNREADABLE for it instead of restoring it.
        /// </summary>
        internal void ClearIfAccount(string expectedAccount)
        {
            using (AcquireSessionLock(CancellationToken.None))
            {
                SessionData current = ReadSessionData();
                string archive = AccountSessionPath(expectedAccount);
                if (File.Exists(archive)) WriteTextAtomically(archive, "{\"revoked\":true}");
                if (current != null && DorberelPhoneIdentity.Matches(current.Phone, expectedAccount)) File.Delete(sessionPath);
            }
        }

        /// <summary>
        /// Returns the stored operation id if the loaded session already carries one, so a retried
        /// refresh reuses the same id. Otherwise it creates 32 random bytes, stores them encrypted
        /// in the session record and returns them as Base64, which is 44 characters.
        /// </summary>
        internal string PrepareRefresh(DorberelCloudSession session)
        {
            if (!string.IsNullOrEmpty(session.RefreshOperationId)) return session.RefreshOperationId;
            // Reading and rewriting the record through SessionData keeps its other fields
            // unchanged.
            SessionData data = ReadSessionData();
            if (data == null) throw new IOException("Session unavailable");
            byte[] random = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            string operationId = Convert.ToBase64String(random);
            // Only the encrypted form is persisted, and the plaintext buffer is zeroed once it is
            // encoded.
            data.ProtectedRefreshOperation = Convert.ToBase64String(ProtectedData.Protect(random, SessionEntropy, DataProtectionScope.CurrentUser));
            Array.Clear(random, 0, random.Length);
            WriteTextAtomically(sessionPath, serializer.Serialize(data));
            return operationId;
        }

        /// <summary>
        /// An empty field means no operation is pending. A value that does not decrypt to exactly
        /// 32 bytes throws, which makes TryLoadPath reject the session.
        /// </summary>
        private static string UnprotectOperation(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted)) return string.Empty;
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), SessionEntropy, DataProtectionScope.CurrentUser);
            try { if (plain.Length != 32) throw new InvalidDataException(); return Convert.ToBase64String(plain); }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// Only checks that the token field is non-empty Base64 and that the phone yields an
        /// identity. It never decrypts, so it can report a phone for a session that TryLoad
        /// rejects.
        /// </summary>
        internal bool TryReadSignedInPhone(out string phone)
        {
            phone = string.Empty;
            try
            {
                SessionData data = ReadSessionData();
                if (data == null || string.IsNullOrWhiteSpace(data.ProtectedRefreshToken)) return false;
                byte[] encrypted = Convert.FromBase64String(data.ProtectedRefreshToken);
                if (encrypted.Length == 0) return false;
                string trimmedPhone = DorberelPhoneIdentity.ToAccountIdentity(data.Phone);
                if (string.IsNullOrWhiteSpace(trimmedPhone)) return false;
                phone = trimmedPhone;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for a missing or unparseable file and does no decryption or field
        /// validation.
        /// </summary>
        private SessionData ReadSessionData()
        {
            if (!File.Exists(sessionPath)) return null;
            try { return serializer.Deserialize<SessionData>(File.ReadAllText(sessionPath, Encoding.UTF8)); }
            catch { return null; }
        }

        /// <summary>
        /// Missing keys, a null dictionary and null values all give an empty string; numbers are
        /// formatted with the invariant culture.
        /// </summary>
        private static string ReadText(Dictionary<string, object> value, string key)
        {
            object result;
            if (value == null || !value.TryGetValue(key, out result) || result == null) return string.Empty;
            return Convert.ToString(result, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static void WriteTextAtomically(string path, string value)
        {
            WriteLoginBytesAtomically(path, new UTF8Encoding(false).GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// Writes to a uniquely named temporary file in the same directory, flushes it to disk,
        /// then swaps it in with File.Replace, or File.Move when the target is absent. Readers
        /// therefore see either the old or the new content. The finally block removes the temporary
        /// file if the swap failed.
        /// </summary>
        private static void WriteLoginBytesAtomically(string path, byte[] bytes)
        {
            string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
            }
            finally
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// Carries the snapshots and the chosen device id from PrepareVerifiedLogin to
        /// SaveVerifiedLogin. Dispose zeroes the byte arrays; the strings stay as they are.
        /// </summary>
        internal sealed class VerifiedLoginState : IDisposable
        {
            /// <summary>
            /// AccountPath is set only when PrepareAccountSwitch accepted a device conflict; it is
            /// null otherwise.
            /// </summary>
            internal string DeviceId, ExpectedAccount, AccountPath;
            internal byte[] AccountBytes, SessionBytes, DeviceBytes;
            /// <summary>
            /// When true, SaveVerifiedLogin writes a hash-named backup of SessionBytes before
            /// replacing the session.
            /// </summary>
            internal bool Recovery;
            public void Dispose()
            {
                if (SessionBytes != null) Array.Clear(SessionBytes, 0, SessionBytes.Length);
                if (DeviceBytes != null) Array.Clear(DeviceBytes, 0, DeviceBytes.Length);
                if (AccountBytes != null) Array.Clear(AccountBytes, 0, AccountBytes.Length);
            }
        }
        /// <summary>
        /// Releases and disposes the mutex on the first Dispose; later calls do nothing.
        /// </summary>
        private sealed class SessionLock : IDisposable
        {
            private Mutex mutex;
            internal SessionLock(Mutex value) { mutex = value; }
            public void Dispose()
            {
                if (mutex == null) return;
                mutex.ReleaseMutex();
                mutex.Dispose();
                mutex = null;
            }
        }
        /// <summary>
        /// The on-disk record, serialized by JavaScriptSerializer with these field names as JSON
        /// keys. TryLoadPath accepts only SchemaVersion 1.
        /// </summary>
        private sealed class SessionData
        {
            public int SchemaVersion;
            public string UserId;
            public string Phone;
            public string DeviceId;
            /// <summary>
            /// Base64 of the ProtectedData output for the refresh token, never the token itself.
            /// </summary>
            public string ProtectedRefreshToken;
            /// <summary>
            /// Optional Base64 of the encrypted 32-byte operation id written by PrepareRefresh.
            /// </summary>
            public string ProtectedRefreshOperation;
            public string RefreshTokenExpiresAt;
            public string SavedAtUtc;
        }
    }
}
