/*
 * Caches one metadata snapshot per repository file, keyed by full path and validated by a stamp
 * built from Win32 file information. A snapshot holds shops, sessions, advertisers, a light
 * product index and the products JSON. Reads reuse the snapshot while the combined
 * main-and-side-file stamp is unchanged. Metadata updates start from it and save through the side
 * file, and full saves refresh it. Content comparisons let session and binding updates skip the
 * write when only timestamps changed, decrypting DPAPI-protected fields before comparing them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    internal static partial class UnifiedShopRepository
    {
        /// <summary>
        /// Read and written by callers that hold SyncRoot. CacheMetadata bounds the number of
        /// entries and the total products JSON.
        /// </summary>
        private static readonly Dictionary<string, MetadataSnapshot> MetadataCache = new Dictionary<string, MetadataSnapshot>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stamp is the combined stamp at which the snapshot was taken. ProductIndex holds only the
        /// fields RebuildShopIndex reads, and ProductsJson holds the full product data to write
        /// back unchanged.
        /// </summary>
        private sealed class MetadataSnapshot
        {
            internal string Stamp;
            internal List<UnifiedShopIdentityRecord> Shops;
            internal List<UnifiedShopSessionRecord> Sessions;
            internal List<UnifiedAdvertiserBindingRecord> Advertisers;
            internal DateTime CreatedAt, UpdatedAt;
            internal string MigrationSource, ProductsJson;
            internal List<SharedProductRecord> ProductIndex;
        }

        /// <summary>
        /// Laid out sequentially to match the Win32 BY_HANDLE_FILE_INFORMATION structure, with each
        /// FILETIME split into low and high words.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileIdentity
        {
            public uint Attributes, CreatedLow, CreatedHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileIdentity information);

        /// <summary>
        /// Loads the metadata into the cache ahead of use, creating or migrating the repository
        /// first if none exists.
        /// </summary>
        internal static void PrepareMetadata(string dataRoot)
        {
            lock (SyncRoot) ReadMetadata(dataRoot);
        }

        /// <summary>
        /// Returns the cached snapshot when the current stamp equals the cached one; otherwise it
        /// reads the full document, which may create or migrate the repository. The snapshot is
        /// cached only when the stamp was the same before and after the read. A file that changed
        /// mid-read, or did not exist at the start, is therefore read again next time.
        /// </summary>
        private static MetadataSnapshot ReadMetadata(string dataRoot)
        {
            string path = Path.GetFullPath(RepositoryPath(dataRoot));
            string first = RepositoryStateStamp(path);
            if (first != null && MetadataCache.TryGetValue(path, out MetadataSnapshot cached) && cached.Stamp == first) return cached;
            MetadataCache.Remove(path);
            var elapsed = Stopwatch.StartNew();
            var document = ReadOrCreateDocument(dataRoot, LoadLegacyProductsForMigration(dataRoot));
            string second = RepositoryStateStamp(path);
            var snapshot = SnapshotMetadata(document, second);
            if (first != null && first == second) CacheMetadata(path, snapshot);
            TraceRepositoryIo(dataRoot, "metadata_read", elapsed.ElapsedMilliseconds);
            return snapshot;
        }

        /// <summary>
        /// Deep-clones the lists, so later changes to the document do not affect the snapshot. For
        /// a metadata-only document, ProductsJson is only the value passed in. Otherwise it is the
        /// passed JSON, then the preserved JSON, then a fresh serialization, in that order.
        /// </summary>
        private static MetadataSnapshot SnapshotMetadata(UnifiedShopRepositoryDocument document, string stamp, string productsJson = null)
        {
            return new MetadataSnapshot
            {
                Stamp = stamp,
                Shops = document.Shops.Select(CloneShop).ToList(),
                Sessions = document.Sessions.Select(CloneSession).ToList(),
                Advertisers = document.Advertisers.Select(CloneAdvertiser).ToList(),
                CreatedAt = document.CreatedAt,
                UpdatedAt = document.UpdatedAt,
                MigrationSource = document.MigrationSource,
                ProductsJson = document.MetadataOnlyUpdate ? productsJson : productsJson ?? document.PreservedProductsJson ?? Json().Serialize(document.Products),
                ProductIndex = document.Products.Select(CloneProductIndex).ToList()
            };
        }

        /// <summary>
        /// Copies only the id, name, shop fields and sync fields. These are what RebuildShopIndex
        /// needs for keys, choosing the best product, status and ProductCount.
        /// </summary>
        private static SharedProductRecord CloneProductIndex(SharedProductRecord product)
        {
            return new SharedProductRecord
            {
                Id = product.Id, Name = product.Name, PlatformShopId = product.PlatformShopId,
                ShopKey = product.ShopKey, SessionSlot = product.SessionSlot, ShopName = product.ShopName,
                LastProductSyncAt = product.LastProductSyncAt, UpdatedAt = product.UpdatedAt,
                ProductSyncStatus = product.ProductSyncStatus
            };
        }

        /// <summary>
        /// Builds a light, metadata-only document from a current snapshot, carrying the products
        /// JSON and the stamp at which it was valid. If there is no stamp or index, or the files
        /// changed since the snapshot, it falls back to a full read.
        /// </summary>
        private static UnifiedShopRepositoryDocument ReadDocumentForMetadataUpdate(string dataRoot)
        {
            var snapshot = ReadMetadata(dataRoot);
            if (snapshot.Stamp == null || snapshot.ProductIndex == null || RepositoryStateStamp(RepositoryPath(dataRoot)) != snapshot.Stamp)
                return ReadOrCreateDocument(dataRoot, LoadLegacyProductsForMigration(dataRoot));
            return new UnifiedShopRepositoryDocument
            {
                MetadataOnlyUpdate = true,
                SchemaVersion = CurrentSchemaVersion,
                CreatedAt = snapshot.CreatedAt,
                UpdatedAt = snapshot.UpdatedAt,
                MigrationSource = snapshot.MigrationSource,
                Shops = snapshot.Shops.Select(CloneShop).ToList(),
                Sessions = snapshot.Sessions.Select(CloneSession).ToList(),
                Advertisers = snapshot.Advertisers.Select(CloneAdvertiser).ToList(),
                Products = snapshot.ProductIndex.Select(CloneProductIndex).ToList(),
                PreservedProductsJson = snapshot.ProductsJson,
                PreservedProductsStamp = snapshot.Stamp
            };
        }

        /// <summary>
        /// Serializes the header fields, drops the closing brace of that JSON object and appends
        /// the products JSON as a Products member. The product list is thus written from its
        /// existing string without re-serializing. The output is UTF-8 without a byte order mark.
        /// </summary>
        private static void WriteRepositoryDocument(string path, UnifiedShopRepositoryDocument document, string productsJson)
        {
            var header = new { document.SchemaVersion, document.CreatedAt, document.UpdatedAt, document.MigrationSource, document.Shops, document.Sessions, document.Advertisers };
            string json = Json().Serialize(header);
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                writer.Write(json.Substring(0, json.Length - 1));
                writer.Write(",\"Products\":");
                writer.Write(productsJson);
                writer.Write('}');
            }
        }

        /// <summary>
        /// Bounds the cache by size and count. If the other entries' products JSON plus this one
        /// exceeds 16,777,216 characters, the cache is emptied. An entry whose own JSON exceeds
        /// that limit keeps no JSON, and adding a fifth path also empties the cache. Example: A
        /// holds 10M characters and B arrives with 8M. The 18M total exceeds the limit, so A is
        /// dropped and only B is cached.
        /// </summary>
        private static void CacheMetadata(string path, MetadataSnapshot snapshot)
        {
            if (snapshot.Stamp == null) return;
            long currentLength = MetadataCache.Where(pair => !string.Equals(pair.Key, path, StringComparison.OrdinalIgnoreCase)).Sum(pair => (long)(pair.Value.ProductsJson ?? string.Empty).Length);
            if (currentLength + (snapshot.ProductsJson ?? string.Empty).Length > 16L * 1024 * 1024) MetadataCache.Clear();
            if ((snapshot.ProductsJson ?? string.Empty).Length > 16 * 1024 * 1024) snapshot.ProductsJson = null;
            if (MetadataCache.Count >= 4 && !MetadataCache.ContainsKey(path)) MetadataCache.Clear();
            MetadataCache[path] = snapshot;
        }

        /// <summary>
        /// Caches the saved document only if the file now at the path has the stamp taken from the
        /// temp file. Otherwise the entry stays empty and the next read reloads from disk.
        /// </summary>
        private static void RefreshMetadataAfterSave(string dataRoot, UnifiedShopRepositoryDocument document, string writtenStamp, string productsJson)
        {
            string path = Path.GetFullPath(RepositoryPath(dataRoot));
            MetadataCache.Remove(path);
            string current = MetadataFileStamp(path);
            if (writtenStamp != null && current == writtenStamp)
                CacheMetadata(path, SnapshotMetadata(document, RepositoryStateStamp(path), productsJson));
        }

        /// <summary>
        /// Compares every property except UpdatedAt on null-to-empty clones, and a null on either
        /// side counts as different. The device token is compared after decryption, because DPAPI
        /// output for the same plaintext differs between calls.
        /// </summary>
        private static bool SameSessionContent(UnifiedShopSessionRecord left, UnifiedShopSessionRecord right)
        {
            if (left == null || right == null) return false;
            var a = CloneSession(left);
            var b = CloneSession(right);
            return SessionContentProperties.All(property => property.Name == "OfficialOAuthDeviceTokenProtected"
                ? SameProtectedContent(a.OfficialOAuthDeviceTokenProtected, b.OfficialOAuthDeviceTokenProtected, "QianchuanAuto.OfficialOAuthDeviceToken.v1")
                : object.Equals(property.GetValue(a, null), property.GetValue(b, null)));
        }

        /// <summary>
        /// Two nulls count as equal and one null as different. The protected advertiser id is
        /// compared by its decrypted value.
        /// </summary>
        private static bool SameBindingContent(UnifiedAdvertiserBindingRecord left, UnifiedAdvertiserBindingRecord right)
        {
            if (left == null || right == null) return left == null && right == null;
            var a = CloneAdvertiser(left);
            var b = CloneAdvertiser(right);
            return BindingContentProperties.All(property => property.Name == "AdvertiserIdProtected"
                ? SameProtectedContent(a.AdvertiserIdProtected, b.AdvertiserIdProtected, "QianchuanAuto.QianchuanAdvertiserId.v1")
                : object.Equals(property.GetValue(a, null), property.GetValue(b, null)));
        }

        /// <summary>
        /// Identical strings match without decryption. Otherwise both are decoded from Base64,
        /// unprotected for the current user with the purpose string as entropy, and the plaintexts
        /// compared. A decoding or decryption failure counts as different, which leads to a write.
        /// The plaintext buffers are cleared in finally.
        /// </summary>
        private static bool SameProtectedContent(string left, string right, string purpose)
        {
            if (string.Equals(left, right, StringComparison.Ordinal)) return true;
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) return false;
            byte[] a = null, b = null;
            try
            {
                byte[] entropy = Encoding.UTF8.GetBytes(purpose);
                a = ProtectedData.Unprotect(Convert.FromBase64String(left), entropy, DataProtectionScope.CurrentUser);
                b = ProtectedData.Unprotect(Convert.FromBase64String(right), entropy, DataProtectionScope.CurrentUser);
                return a.SequenceEqual(b);
            }
            catch (CryptographicException) { return false; }
            catch (FormatException) { return false; }
            finally
            {
                if (a != null) Array.Clear(a, 0, a.Length);
                if (b != null) Array.Clear(b, 0, b.Length);
            }
        }

        /// <summary>
        /// Replaces the whole session list and merges bindings: incoming bindings replace matching
        /// stored ones, and unmatched stored bindings remain. The write is skipped when the session
        /// counts match and every incoming session and binding equals its stored match. The count
        /// check catches removed sessions, so three stored and two incoming always writes.
        /// </summary>
        internal static bool ReplaceSessionsAndBindings(string dataRoot, IEnumerable<UnifiedShopSessionRecord> sessions, IEnumerable<UnifiedAdvertiserBindingRecord> advertisers)
        {
            lock (SyncRoot)
            {
                try
                {
                    var normalizedSessions = NormalizeSessions(sessions);
                    var normalizedAdvertisers = NormalizeAdvertisers(advertisers);
                    var metadata = ReadMetadata(dataRoot);
                    bool same = normalizedSessions.Count == metadata.Sessions.Count
                        && normalizedSessions.All(incoming => SameSessionContent(metadata.Sessions.FirstOrDefault(old => SameSession(old, incoming)), incoming))
                        && normalizedAdvertisers.All(incoming => SameBindingContent(metadata.Advertisers.FirstOrDefault(old => SameAdvertiser(old, incoming)), incoming));
                    if (same) return true;
                    var document = ReadDocumentForMetadataUpdate(dataRoot);
                    document.Sessions = normalizedSessions;
                    foreach (var binding in normalizedAdvertisers)
                    {
                        document.Advertisers.RemoveAll(old => SameAdvertiser(old, binding));
                        document.Advertisers.Add(binding);
                    }
                    document.Advertisers = NormalizeAdvertisers(document.Advertisers);
                    RebuildShopIndex(document);
                    SaveDocument(dataRoot, document);
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Logs only repository I/O that took at least 100 ms, to runtime_perf.log in the data
        /// folder. Logging failures are swallowed.
        /// </summary>
        private static void TraceRepositoryIo(string dataRoot, string stage, long milliseconds)
        {
            if (milliseconds < 100) return;
            try
            {
                BufferedDiagnosticFileLogger.Append(
                    Path.Combine(dataRoot, "runtime_perf.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\tRepositoryIO\tstage=" + stage + ", durationMs=" + milliseconds + ", thread=" + System.Threading.Thread.CurrentThread.ManagedThreadId + Environment.NewLine,
                    4L * 1024 * 1024);
            }
            catch (Exception ignored) { IgnoredExceptionLog.Write(ignored); }
        }

        /// <summary>
        /// Identifies a file by volume serial, 64-bit file index, last write time and size, so
        /// rewriting or replacing the file normally changes the result. Returns null when the file
        /// is missing, cannot be opened, or the call fails. The share mode allows the stamp to be
        /// read while others write to or delete the file.
        /// </summary>
        internal static string MetadataFileStamp(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    FileIdentity information;
                    if (!GetFileInformationByHandle(stream.SafeFileHandle, out information)) return null;
                    return information.Volume + ":" + information.IndexHigh + ":" + information.IndexLow + ":" + information.WriteHigh + ":" + information.WriteLow + ":" + information.SizeHigh + ":" + information.SizeLow;
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
    }
}
