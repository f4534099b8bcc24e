/*
 * Stores per-user development or cloud session data, a per-user deferred-binding marker, an
 * installation id and a synthetic device record under a local application-data folder keyed by
 * storage key and instance name. Session and installation-id contents are encrypted with Windows
 * DPAPI for the current user, using entropy built from a mode prefix and the storage key, so a
 * file decrypts only for the same user, mode and key. Before files are read or written, the
 * directory chain and the target file are checked for reparse points, and any that are found raise
 * an error. Encrypted files are written to a uniquely named temp file, which is then moved or
 * swapped into place, and plaintext buffers are cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace QianchuanAuto.DevelopmentIdentity
{
    internal sealed class DevelopmentSessionStore : IDevelopmentSessionStore
    {
        /// <summary>
        /// The directory and file are fixed at construction from validated inputs. The entropy ties
        /// DPAPI blobs to both the mode and the storage key, so a cloud store cannot decrypt a
        /// development store's files for the same key.
        /// </summary>
        private readonly string directory; private readonly string file; private readonly byte[] entropy;
        /// <summary>
        /// This constructor always builds the development variant; the cloud variant is reachable
        /// only through ForCloud.
        /// </summary>
        internal DevelopmentSessionStore(DevelopmentEndpoint endpoint, string instance = "component") : this(endpoint.StorageKey, instance, false) { }

        internal static DevelopmentSessionStore ForCloud(string storageKey, string instance)
        {
            return new DevelopmentSessionStore(storageKey, instance, true);
        }

        private DevelopmentSessionStore(string storageKey, string instance, bool cloud)
        {
            // Both values become path segments, so they are restricted. The instance must be 1–64
            // lowercase letters, digits or hyphens, and the key must be exactly 64 lowercase hex
            // characters. Null is treated as empty and fails, and neither value can contain
            // separators or dots.
            if (!Regex.IsMatch(instance ?? "", @"\A[a-z0-9-]{1,64}\z")
                || !Regex.IsMatch(storageKey ?? "", @"\A[a-f0-9]{64}\z"))
                throw new DevelopmentIdentityException("TEST_STORAGE_INVALID");
            // The result is LocalApplicationData, then the mode folder, then the key, then the
            // instance, so each key and instance pair gets its own folder.
            directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                cloud ? "DorberelEmailCloud" : "DorberelEmailDevelopment", storageKey, instance);
            file = Path.Combine(directory, cloud ? "cloud-session.dpapi" : "test-session.dpapi");
            entropy = Encoding.UTF8.GetBytes((cloud ? "email-cloud-v1:" : "email-development-v1:") + storageKey);
        }

        internal string DirectoryPath { get { return directory; } }

        /// <summary>
        /// Maps a user id to a marker file named by the lowercase hex SHA-256 of its UTF-8 bytes.
        /// This gives binding-later-&lt;64 hex&gt;.txt whatever characters the id contains. Blank
        /// ids are rejected before hashing.
        /// </summary>
        private string DeferredPath(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId)) throw new DevelopmentIdentityException("TEST_SESSION_INVALID");
            CheckParents();
            using (var sha = SHA256.Create())
            {
                var name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(userId))).Replace("-", "").ToLowerInvariant();
                var path = Path.Combine(directory, "binding-later-" + name + ".txt");
                // An existing marker that is a reparse point is refused. A missing marker is
                // allowed so that DeferBinding can create it.
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new DevelopmentIdentityException("TEST_STORAGE_REDIRECTED");
                return path;
            }
        }
        public bool IsBindingDeferred(string userId)
        {
            var path = DeferredPath(userId);
            // The marker counts only when it is exactly one byte holding the character 1; an empty
            // or altered file reads as not deferred.
            return File.Exists(path) && new FileInfo(path).Length == 1 && File.ReadAllText(path) == "1";
        }

        public void DeferBinding(string userId)
        {
            var path = DeferredPath(userId);
            // Parents are checked again after CreateDirectory, because creating the folder changes
            // what exists along the chain.
            Directory.CreateDirectory(directory); CheckParents();
            // CreateNew throws if the file appeared after the Exists check, and that IOException
            // propagates. Flush(true) pushes the byte through to disk.
            if (!File.Exists(path)) using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.WriteByte((byte)'1'); stream.Flush(true); }
        }

        private void CheckParents()
        {
            // Walks from the store directory up to the root. Only existing folders are tested, so
            // a store folder that has not been created yet is not an error.
            for (var item = new DirectoryInfo(directory); item != null; item = item.Parent)
                if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new DevelopmentIdentityException("TEST_STORAGE_REDIRECTED");
            if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                throw new DevelopmentIdentityException("TEST_STORAGE_REDIRECTED");
        }

        /// <summary>
        /// Creation is serialized across processes by a session-local named mutex derived from the
        /// SHA-256 of the uppercased full path, so processes starting together settle on one id. An
        /// abandoned mutex counts as acquired. Any failure other than a
        /// DevelopmentIdentityException becomes CLOUD_INSTALLATION_STORAGE_UNAVAILABLE.
        /// </summary>
        internal string GetOrCreateInstallationId()
        {
            var path = Path.Combine(directory, "installation-id.dpapi");
            try
            {
                string name;
                using (var sha = SHA256.Create())
                    name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))).Replace("-", "");
                using (var mutex = new System.Threading.Mutex(false, "Local\\Dorberel.EmailInstallation." + name))
                {
                    var acquired = false;
                    // Waits at most 5000 ms; a timeout raises the unavailable error instead of
                    // creating a second id.
                    try { acquired = mutex.WaitOne(5000); }
                    catch (System.Threading.AbandonedMutexException) { acquired = true; }
                    if (!acquired) throw new DevelopmentIdentityException("CLOUD_INSTALLATION_STORAGE_UNAVAILABLE");
                    try
                    {
                        CheckInstallationPath(path);
                        // An existing file is read and validated but never overwritten, even when
                        // validation fails.
                        if (File.Exists(path)) return ReadInstallationId(path);
                        Directory.CreateDirectory(directory); CheckInstallationPath(path);
                        // The GUID in N format is 32 lowercase hex digits, which is exactly what
                        // ReadInstallationId accepts.
                        var value = Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N"));
                        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                        try
                        {
                            var encrypted = ProtectedData.Protect(value, entropy, DataProtectionScope.CurrentUser);
                            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            { stream.Write(encrypted, 0, encrypted.Length); stream.Flush(true); }
                            CheckInstallationPath(path);
                            // If the move fails but the target now exists, the existing file wins;
                            // otherwise the error is rethrown. Reading back returns whatever ended
                            // up on disk.
                            try { File.Move(temp, path); }
                            catch (IOException) { if (!File.Exists(path)) throw; }
                            return ReadInstallationId(path);
                        }
                        finally { Array.Clear(value, 0, value.Length); if (File.Exists(temp)) File.Delete(temp); }
                    }
                    finally { if (acquired) mutex.ReleaseMutex(); }
                }
            }
            catch (DevelopmentIdentityException) { throw; }
            catch { throw new DevelopmentIdentityException("CLOUD_INSTALLATION_STORAGE_UNAVAILABLE"); }
        }
        /// <summary>
        /// Performs the same ancestor walk as CheckParents but uses the installation error code.
        /// The target is refused if it is a directory or an existing reparse-point file.
        /// </summary>
        private void CheckInstallationPath(string path)
        {
            for (var item = new DirectoryInfo(directory); item != null; item = item.Parent)
                if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new DevelopmentIdentityException("CLOUD_INSTALLATION_STORAGE_UNAVAILABLE");
            if (Directory.Exists(path) || File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new DevelopmentIdentityException("CLOUD_INSTALLATION_STORAGE_UNAVAILABLE");
        }
        private string ReadInstallationId(string path)
        {
            CheckInstallationPath(path);
            // The size is bounded to 1–4096 bytes before ReadAllBytes, so an empty or oversized
            // file is rejected without being loaded.
            var length = new FileInfo(path).Length;
            if (length < 1L || length > 4096L) throw new DevelopmentIdentityException("CLOUD_INSTALLATION_ID_INVALID");
            var encrypted = File.ReadAllBytes(path);
            byte[] raw = null;
            try
            {
                // A decryption failure, such as a file written by another user or with another
                // store's entropy, becomes CLOUD_INSTALLATION_ID_INVALID.
                try { raw = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser); }
                catch (CryptographicException) { throw new DevelopmentIdentityException("CLOUD_INSTALLATION_ID_INVALID"); }
                var value = Encoding.UTF8.GetString(raw);
                if (!Regex.IsMatch(value, @"\A[0-9a-f]{32}\z")) throw new DevelopmentIdentityException("CLOUD_INSTALLATION_ID_INVALID");
                return value;
            }
            finally { if (raw != null) Array.Clear(raw, 0, raw.Length); }
        }

        /// <summary>
        /// Creates a small JSON record of made-up device identifiers once and reuses it afterwards.
        /// The record holds a random systemUuid and a boardSerial prefixed with SYNTHETIC-.
        /// Existing files larger than 1024 bytes, or that are reparse points, are rejected before
        /// parsing.
        /// </summary>
        internal Dictionary<string, object> LoadTestHardware()
        {
            CheckParents(); Directory.CreateDirectory(directory); CheckParents();
            var path = Path.Combine(directory, "synthetic-device.json");
            if (File.Exists(path) && ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 1024))
                throw new DevelopmentIdentityException("TEST_STORAGE_INVALID");
            if (!File.Exists(path))
            {
                var value = new Dictionary<string, object>
                {
                    { "systemUuid", Guid.NewGuid().ToString() },{ "boardSerial", "SYNTHETIC-" + Guid.NewGuid().ToString() }
                };
                using (var writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None), Encoding.UTF8))
                    writer.Write(new JavaScriptSerializer().Serialize(value));
            }
            // A freshly written file is read back and validated like an existing one. The patterns
            // accept 36 characters of lowercase hex and hyphens, matching the 8-4-4-4-12 form of
            // Guid.ToString(). The whole dictionary is returned, including any extra keys.
            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
            object u, b;
            if (data == null || !data.TryGetValue("systemUuid", out u) || !data.TryGetValue("boardSerial", out b)
                || !Regex.IsMatch(u as string ?? "", @"\A[0-9a-f-]{36}\z") || !Regex.IsMatch(b as string ?? "", @"\ASYNTHETIC-[0-9a-f-]{36}\z"))
                throw new DevelopmentIdentityException("TEST_STORAGE_INVALID");
            return data;
        }

        /// <summary>
        /// Returns null when no session file exists. Files over 65536 bytes are refused before
        /// reading. Any read, decrypt or deserialize failure becomes TEST_SESSION_INVALID, and the
        /// decrypted bytes are cleared after use.
        /// </summary>
        public DevelopmentSession Load()
        {
            CheckParents();
            if (!File.Exists(file)) return null;
            if (new FileInfo(file).Length > 65536) throw new DevelopmentIdentityException("TEST_SESSION_INVALID");
            byte[] raw = null;
            try
            {
                var encrypted = File.ReadAllBytes(file);
                raw = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
                return new JavaScriptSerializer().Deserialize<DevelopmentSession>(Encoding.UTF8.GetString(raw));
            }
            catch { throw new DevelopmentIdentityException("TEST_SESSION_INVALID"); }
            finally { if (raw != null) Array.Clear(raw, 0, raw.Length); }
        }
        /// <summary>
        /// The session file is only ever replaced by a fully written and flushed temp file.
        /// File.Replace is used when a session already exists, and File.Move when none does. The
        /// plaintext buffer is cleared and any leftover temp file is deleted whether or not the
        /// write succeeds.
        /// </summary>
        public void Save(DevelopmentSession session)
        {
            CheckParents(); Directory.CreateDirectory(directory); CheckParents();
            // The temp file lives in the same directory as the target, so Replace and Move stay on
            // one volume. Its random name keeps concurrent saves from colliding with CreateNew.
            var temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            var raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(session));
            try
            {
                var encrypted = ProtectedData.Protect(raw, entropy, DataProtectionScope.CurrentUser);
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(encrypted, 0, encrypted.Length); stream.Flush(true); }
                if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            }
            finally { Array.Clear(raw, 0, raw.Length); if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
