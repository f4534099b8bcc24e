/*
 * Stores one DPAPI-encrypted snapshot per key for the current user, guarded by an exclusive lock
 * file and tied to the generation in an .epoch file. Save writes only while the caller's
 * generation is still current. Take decrypts and validates the snapshot and counts restores in a
 * .restore record. Forget starts a new generation and deletes the snapshot.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QianchuanAuto {
    // Current-user, process-independent snapshots for a live approval epoch.
    internal sealed class SelectionSessionStore {
        internal const int MaximumBytes = 1048576;
        internal const int MaximumRestoreAttempts = 3;
        private readonly string path;
        private readonly byte[] entropy;
        internal SelectionSessionStore(string root, string key) {
            // The key hash is both the DPAPI entropy and, as uppercase hex, the file name, so each
            // key has its own files and a blob fails to decrypt under another key's entropy.
            using (SHA256 sha = SHA256.Create()) entropy = sha.ComputeHash(Encoding.UTF8.GetBytes("selection-session-v1/" + key));
            path = Path.Combine(root, "selection-center", "sessions-v1", BitConverter.ToString(entropy).Replace("-", "") + ".bin");
        }
        private FileStream Lock() {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // FileShare.None makes the lock exclusive; a concurrent opener in this or another
            // process gets an IOException rather than waiting.
            return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        private string Generation() { return File.Exists(path + ".epoch") ? File.ReadAllText(path + ".epoch", Encoding.UTF8) : ""; }
        internal string ReadGeneration() { using (Lock()) return Generation(); }
        internal bool Save(byte[] payload, string generation, DateTime now) {
            if (payload == null || payload.Length > MaximumBytes / 2) throw new InvalidDataException("Selection session exceeds size limit.");
            using (FileStream locked = Lock()) {
                if (generation != Generation()) return false;
                byte[] plain;
                using (MemoryStream ms = new MemoryStream()) {
                    using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true)) {
                        // Layout: version 1, generation, expiry ticks seven days ahead in UTC,
                        // payload length, payload; payloads above MaximumBytes / 2 = 524288 bytes
                        // are refused earlier.
                        w.Write(1); w.Write(generation); w.Write(now.ToUniversalTime().AddDays(7).Ticks); w.Write(payload.Length); w.Write(payload);
                    }
                    plain = ms.ToArray();
                }
                try {
                    byte[] cipher = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
                    AtomicWrite(path, cipher);
                    string digest; using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(cipher)).Replace("-", "");
                    // A new record with count 0, keyed to this ciphertext's hash, resets the
                    // restore limit for the new snapshot.
                    AtomicWrite(path + ".restore", Encoding.UTF8.GetBytes(digest + "|0"));
                } finally { Array.Clear(plain, 0, plain.Length); }
                return true;
            }
        }
        internal byte[] Take(DateTime now) {
            using (FileStream locked = Lock()) {
                if (!File.Exists(path)) return null;
                if (new FileInfo(path).Length > MaximumBytes) return null;
                byte[] cipher = File.ReadAllBytes(path), plain;
                // A blob that DPAPI can't decrypt for this user and entropy throws out of Take
                // instead of returning null.
                plain = ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.CurrentUser);
                try {
                    using (MemoryStream mem = new MemoryStream(plain)) using (BinaryReader r = new BinaryReader(mem, Encoding.UTF8)) {
                        if (r.ReadInt32() != 1 || r.ReadString() != Generation()) return null;
                        long expires = r.ReadInt64(); DateTime restore = now.ToUniversalTime();
                        // Only expiries still in the future and at most seven days plus five
                        // minutes ahead are accepted.
                        if (expires <= restore.Ticks || expires > restore.AddDays(7).AddMinutes(5).Ticks) return null;
                        int length = r.ReadInt32(); if (length < 0 || length > MaximumBytes / 2 || length != mem.Length - mem.Position) return null;
                        string digest; using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(cipher)).Replace("-", "");
                        string restorePath = path + ".restore"; int attempts = 0;
                        if (File.Exists(restorePath)) {
                            if (new FileInfo(restorePath).Length > 256) return null;
                            string[] record = File.ReadAllText(restorePath, Encoding.UTF8).Split('|');
                            int stored;
                            if (record.Length != 2 || !int.TryParse(record[1], out stored) || stored < 0) return null;
                            // A record for a different hash, from an older snapshot, leaves the
                            // count at zero.
                            if (record[0] == digest) attempts = stored;
                        }
                        if (attempts >= MaximumRestoreAttempts) return null;
                        // The count is written before the payload is returned, so each call uses
                        // up one restore. After Save writes hash|0, three Takes leave hash|3 and
                        // the fourth returns null. The snapshot file itself stays in place.
                        AtomicWrite(restorePath, Encoding.UTF8.GetBytes(digest + "|" + (attempts + 1)));
                        return r.ReadBytes(length);
                    }
                } finally { Array.Clear(plain, 0, plain.Length); }
            }
        }
        internal void Forget(string operationId = null) {
            using (FileStream locked = Lock()) {
                string replacement = operationId ?? Guid.NewGuid().ToString("N");
                // Passing the same operationId again leaves the epoch unchanged; null always
                // installs a random GUID, so snapshots from the old generation stop loading.
                if (Generation() != replacement) AtomicWrite(path + ".epoch", Encoding.UTF8.GetBytes(replacement));
                if (File.Exists(path)) File.Delete(path);
            }
        }
        internal static void AtomicWrite(string destination, byte[] bytes) {
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                }
                // The data is flushed to disk with Flush(true) before the temporary file takes the
                // destination's place; if any step throws, the finally deletes the leftover
                // temporary file.
                if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
