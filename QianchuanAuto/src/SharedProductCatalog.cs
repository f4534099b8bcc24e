/*
 * Keeps a per-shop product catalog on disk. Each shop's products live in their own JSON file under
 * a catalog folder, a shop index JSON lists the shops, and a flat TSV aggregate of all products is
 * rewritten after changes. Reads go through LoadLegacySnapshotForUnifiedRepository: it first runs
 * a one-time migration of older catalog folders, and if no catalog exists it imports the TSV,
 * before the list is handed to UnifiedShopRepository. Writes (snapshot saves, shop removal, image
 * merges) update the shop file and index, rebuild the TSV from the catalog files, then push the
 * full product list to UnifiedShopRepository. Shop identity follows one priority: platform shop
 * id, then session slot, then shop name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;


namespace QianchuanAuto
{
    internal static class SharedProductCatalog
    {
        /// <summary>
        /// Entry points touch the catalog files only while holding this lock. Monitor locks are
        /// re-entrant, so nested calls made on the same thread, such as SaveShopSnapshot reaching
        /// UpdateShopIndex, do not deadlock.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Convenience overload with no platform id, so the key is built from the slot or, failing
        /// that, from the shop name.
        /// </summary>
        public static string BuildShopKey(string sessionSlot, string shopName)
        {
            return BuildShopKey(string.Empty, sessionSlot, shopName);
        }

        /// <summary>
        /// Builds a stable folder-safe key by priority. A platform id wins, then a session slot,
        /// then a hash of the name. Each input is trimmed and lowercased, and every character
        /// outside a-z, 0-9, '_' and '-' is stripped. An id made only of such characters therefore
        /// counts as empty and falls through. Example: platform " 12345 " gives "platform_12345".
        /// With no platform and slot "A 1", the result is "slot_a1".
        /// </summary>
        public static string BuildShopKey(string platformShopId, string sessionSlot, string shopName)
        {
            string safePlatform = Regex.Replace((platformShopId ?? string.Empty).Trim().ToLowerInvariant(), @"[^a-z0-9_-]+", string.Empty);
            if (!string.IsNullOrWhiteSpace(safePlatform))
            {
                return "platform_" + safePlatform;
            }
            string safeSlot = Regex.Replace((sessionSlot ?? string.Empty).Trim().ToLowerInvariant(), @"[^a-z0-9_-]+", string.Empty);
            if (!string.IsNullOrWhiteSpace(safeSlot))
            {
                return "slot_" + safeSlot;
            }
            // Fallback path: the name is hashed rather than sanitized, so names written only in
            // non-Latin characters still give distinct keys. A blank name is hashed as
            // "unknown-shop".
            string normalizedName = (shopName ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                normalizedName = "unknown-shop";
            }
            byte[] digest; using (SHA1 sha1 = SHA1.Create()) digest = sha1.ComputeHash(Encoding.UTF8.GetBytes(normalizedName));
            // Keeps the first 10 hex digits (40 bits) of the SHA-1 digest. BitConverter prints
            // uppercase with dashes, so the dashes are removed and the result lowercased.
            string shortHash = BitConverter.ToString(digest).Replace("-", string.Empty).Substring(0, 10).ToLowerInvariant();
            return "name_" + shortHash;
        }

        /// <summary>
        /// Runs migration and the TSV import first, via the legacy snapshot, then lets
        /// UnifiedShopRepository decide between its stored products and this snapshot.
        /// </summary>
        public static List<SharedProductRecord> LoadAll(string dataRoot)
        {
            List<SharedProductRecord> legacyRecords = LoadLegacySnapshotForUnifiedRepository(dataRoot);
            return UnifiedShopRepository.LoadProductsOrMigrate(dataRoot, legacyRecords);
        }

        /// <summary>
        /// Uses the repository's existing products when it returns a list. Only a null result falls
        /// back to the full LoadAll path, with its migration and import steps.
        /// </summary>
        internal static List<SharedProductRecord> LoadForAutoPlan(string dataRoot)
        {
            return UnifiedShopRepository.LoadExistingProductsForAutoPlan(dataRoot) ?? LoadAll(dataRoot);
        }

        /// <summary>
        /// Adds every products.json under the shops folder, read without the index and without
        /// deduplication, to the normal catalog. The result can therefore hold several copies of
        /// one product, including copies from shop folders no longer in the index.
        /// </summary>
        internal static List<SharedProductRecord> LoadImageRecoveryHistory(string dataRoot)
        {
            List<SharedProductRecord> result = LoadAll(dataRoot);
            lock (SyncRoot)
                result.AddRange(LoadCatalogFilesUnindexed(dataRoot));
            return result;
        }

        /// <summary>
        /// Matches on platform shop id alone when one is given, and falls back to the shop key only
        /// when the platform id is blank. Blank values for both give a count of 0. Comparison is
        /// trimmed and case-insensitive.
        /// </summary>
        public static int CountProductsForShop(string dataRoot, string platformShopId, string shopKey)
        {
            platformShopId = (platformShopId ?? string.Empty).Trim();
            shopKey = (shopKey ?? string.Empty).Trim();
            return LoadAll(dataRoot).Count(product =>
                product != null && ((!string.IsNullOrWhiteSpace(platformShopId) &&
                    string.Equals((product.PlatformShopId ?? string.Empty).Trim(), platformShopId, StringComparison.OrdinalIgnoreCase)) ||
                    (string.IsNullOrWhiteSpace(platformShopId) &&
                     !string.IsNullOrWhiteSpace(shopKey) && string.Equals((product.ShopKey ?? string.Empty).Trim(), shopKey, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Removes shops from the index and deletes their product folders, then rebuilds the TSV
        /// and the repository from what remains. Index entries match if any one of platform id,
        /// shop key or session slot matches a non-blank argument. Any exception returns false.
        /// Steps already written to disk at that point stay written.
        /// </summary>
        internal static bool RemoveShopData(string dataRoot, string platformShopId, string shopKey, string sessionSlot)
        {
            lock (SyncRoot)
            {
                platformShopId = (platformShopId ?? string.Empty).Trim();
                shopKey = (shopKey ?? string.Empty).Trim();
                sessionSlot = (sessionSlot ?? string.Empty).Trim();
                try
                {
                    // ReadShopIndexFile throws on an unreadable index. That stops the method here
                    // instead of rewriting the index as an empty list.
                    List<SharedShopRecord> indexed = ReadShopIndexFile(dataRoot);
                    List<SharedShopRecord> removed = indexed.Where(shop => shop != null &&
                        ((!string.IsNullOrWhiteSpace(platformShopId) && string.Equals((shop.PlatformShopId ?? string.Empty).Trim(), platformShopId, StringComparison.OrdinalIgnoreCase)) ||
                         (!string.IsNullOrWhiteSpace(shopKey) && string.Equals((shop.ShopKey ?? string.Empty).Trim(), shopKey, StringComparison.OrdinalIgnoreCase)) ||
                         (!string.IsNullOrWhiteSpace(sessionSlot) && string.Equals((shop.SessionSlot ?? string.Empty).Trim(), sessionSlot, StringComparison.OrdinalIgnoreCase)))).ToList();
                    // Collects the keys whose folders may be deleted: those of the matched entries
                    // plus the caller's shopKey. The caller's key is included even when no index
                    // entry carried it.
                    HashSet<string> removedShopKeys = new HashSet<string>(
                        removed.Select(shop => (shop.ShopKey ?? string.Empty).Trim()).Where(value => !string.IsNullOrWhiteSpace(value)),
                        StringComparer.OrdinalIgnoreCase);
                    if (!string.IsNullOrWhiteSpace(shopKey))
                        removedShopKeys.Add(shopKey);
                    indexed.RemoveAll(shop => removed.Contains(shop));
                    Directory.CreateDirectory(CatalogRoot(dataRoot));
                    // The index is written before the catalog is reloaded. LoadCatalogFiles then
                    // reads only the remaining shops, so removed products drop out of the TSV and
                    // out of the repository list.
                    WriteJsonAtomic(ShopIndexPath(dataRoot), indexed);
                    List<SharedProductRecord> products = LoadCatalogFiles(dataRoot);
                    WriteLegacyAggregate(dataRoot, products);
                    foreach (string removedKey in removedShopKeys)
                    {
                        // Another remaining index entry may still use the same key. Its folder is
                        // kept, so its products are not lost.
                        if (indexed.Any(shop => shop != null && string.Equals((shop.ShopKey ?? string.Empty).Trim(), removedKey, StringComparison.OrdinalIgnoreCase)))
                            continue;
                        string productPath = ShopProductsPath(dataRoot, removedKey);
                        string directory = Path.GetDirectoryName(productPath);
                        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                            Directory.Delete(directory, true);
                    }
                    return UnifiedShopRepository.ReplaceProducts(dataRoot, products);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Returns the catalog as the repository's fallback source. Under the lock it first
        /// migrates old catalog folders. It returns the catalog as soon as the index file exists or
        /// any catalog file has products. Only when neither holds does it import the TSV aggregate.
        /// </summary>
        internal static List<SharedProductRecord> LoadLegacySnapshotForUnifiedRepository(string dataRoot)
        {
            lock (SyncRoot)
            {
                MigrateCatalogV954IfNeeded(dataRoot);
                bool indexed = File.Exists(ShopIndexPath(dataRoot));
                // An existing index counts as authoritative even when empty. That keeps an emptied
                // catalog from being refilled from the TSV on the next load.
                List<SharedProductRecord> catalogProducts = LoadCatalogFiles(dataRoot); if (indexed || catalogProducts.Count > 0) return catalogProducts;
                List<SharedProductRecord> legacy = LoadLegacyProducts(dataRoot);
                if (legacy.Count == 0) return legacy;
            // Each TSV shop group is written as its own shop file and index entry, using the
            // identity fields of the group's first row. The aggregate is skipped here and written
            // once after the loop.
            foreach (IGrouping<string, SharedProductRecord> group in legacy.GroupBy(product => product.ShopKey, StringComparer.OrdinalIgnoreCase))
            {
                SharedProductRecord first = group.First();
                SaveShopSnapshotInternal(dataRoot, first.PlatformShopId, first.ShopKey, first.SessionSlot, first.ShopName, group.ToList(), false, "使用历史缓存");
            }
                WriteLegacyAggregate(dataRoot, legacy);
                return legacy;
            }
        }
        /// <summary>
        /// Short form: no platform id, with the default synced status.
        /// </summary>
        public static bool SaveShopSnapshot(string dataRoot, string shopKey, string sessionSlot, string shopName, IEnumerable<SharedProductRecord> products)
        {
            return SaveShopSnapshot(dataRoot, string.Empty, shopKey, sessionSlot, shopName, products, "已同步");
        }

        /// <summary>
        /// Replaces one shop's whole product list. Null entries and products lacking Id or Name are
        /// dropped first. The list is saved with a rebuilt TSV, and the full catalog is then pushed
        /// to the repository, whose result is returned.
        /// </summary>
        public static bool SaveShopSnapshot(string dataRoot, string platformShopId, string shopKey, string sessionSlot, string shopName, IEnumerable<SharedProductRecord> products, string productSyncStatus)
        {
            lock (SyncRoot)
            {
                List<SharedProductRecord> normalized = (products ?? Enumerable.Empty<SharedProductRecord>())
                    .Where(product => product != null && !string.IsNullOrWhiteSpace(product.Id) && !string.IsNullOrWhiteSpace(product.Name))
                    .ToList();
                // The shopKey argument is replaced by one recomputed from platform id, slot and
                // name. The stored key therefore always follows BuildShopKey's priority.
                shopKey = BuildShopKey(platformShopId, sessionSlot, shopName);
                SaveShopSnapshotInternal(dataRoot, platformShopId, shopKey, sessionSlot, shopName, normalized, true, productSyncStatus);
                return UnifiedShopRepository.ReplaceProducts(dataRoot, LoadCatalogFiles(dataRoot));
            }
        }

        public static List<SharedProductRecord> FindMatches(string dataRoot, string input, string preferredSessionSlot)
        {
            return FindMatches(dataRoot, input, preferredSessionSlot, string.Empty);
        }

        /// <summary>
        /// Pulls a product id out of free text and returns every catalog record with that id,
        /// case-insensitive. A non-blank preferredShopKey narrows the results by key, and the slot
        /// filter is used only when no key is given. Results run newest UpdatedAt first, with ties
        /// broken by shop name. Text with no id gives an empty list.
        /// </summary>
        public static List<SharedProductRecord> FindMatches(string dataRoot, string input, string preferredSessionSlot, string preferredShopKey)
        {
            string productId = ExtractProductId(input);
            if (string.IsNullOrWhiteSpace(productId))
            {
                return new List<SharedProductRecord>();
            }
            IEnumerable<SharedProductRecord> query = LoadAll(dataRoot).Where(product => string.Equals(product.Id, productId, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(preferredShopKey))
            {
                query = query.Where(product => string.Equals(product.ShopKey, preferredShopKey, StringComparison.OrdinalIgnoreCase));
            }
            else if (!string.IsNullOrWhiteSpace(preferredSessionSlot))
            {
                query = query.Where(product => string.Equals(product.SessionSlot, preferredSessionSlot, StringComparison.OrdinalIgnoreCase));
            }
            return query.OrderByDescending(product => product.UpdatedAt).ThenBy(product => product.ShopName).ToList();
        }

        /// <summary>
        /// Finds a product id of 8 to 25 digits in three stages. First, the trimmed input itself is
        /// accepted when it is all digits. Next comes a labelled parameter such as "goods_id:
        /// 123456789012" or "?id=123456789". Last comes the longest bare digit run in the text.
        /// Input with no such run returns an empty string.
        /// </summary>
        public static string ExtractProductId(string input)
        {
            input = (input ?? string.Empty).Trim();
            if (Regex.IsMatch(input, @"^\d{8,25}$"))
            {
                return input;
            }
            Match query = Regex.Match(input, @"(?:product[_-]?id|promotion[_-]?id|goods[_-]?id|item[_-]?id|[?&]id)\s*[=:\/]\s*(\d{8,25})", RegexOptions.IgnoreCase);
            if (query.Success)
            {
                return query.Groups[1].Value;
            }
            // OrderByDescending is stable, so among runs of equal length the first one in the text
            // wins. A digit run longer than 25 is matched only as its first 25 digits.
            List<string> candidates = Regex.Matches(input, @"\d{8,25}").Cast<Match>().Select(match => match.Value).OrderByDescending(value => value.Length).ToList();
            if (candidates.Count > 0)
            {
                return candidates[0];
            }
            return string.Empty;
        }

        /// <summary>
        /// Layout under dataRoot: product_catalog/shops.json is the index, and
        /// product_catalog/shops/&lt;key&gt;/products.json holds one shop's products. The key
        /// passes through SafePathPart, so it always becomes a single folder name.
        /// </summary>
        private static string CatalogRoot(string dataRoot) { return Path.Combine(dataRoot, "product_catalog"); }
        private static string ShopsRoot(string dataRoot) { return Path.Combine(CatalogRoot(dataRoot), "shops"); }
        private static string ShopProductsPath(string dataRoot, string shopKey) { return Path.Combine(ShopsRoot(dataRoot), SafePathPart(shopKey), "products.json"); }
        private static string ShopIndexPath(string dataRoot) { return Path.Combine(CatalogRoot(dataRoot), "shops.json"); }

        /// <summary>
        /// Reads the catalog through the index when it lists shops. When it does, index entries
        /// that resolve to the same identity are collapsed into the most recently synced one, and
        /// only that entry's file is read. A present but empty index yields nothing. Folders are
        /// scanned only when the index file is absent.
        /// </summary>
        private static List<SharedProductRecord> LoadCatalogFiles(string dataRoot)
        {
            List<SharedProductRecord> result = new List<SharedProductRecord>();
            List<SharedShopRecord> shops = ReadShopIndex(dataRoot);
            if (shops.Count > 0)
            {
                foreach (SharedShopRecord shop in shops.Where(item => item != null && !string.IsNullOrWhiteSpace(item.ShopKey)).GroupBy(ShopIdentityKey, StringComparer.OrdinalIgnoreCase).Select(group => group.OrderByDescending(item => item.LastProductSyncAt == DateTime.MinValue ? item.LastSyncAt : item.LastProductSyncAt).First()))
                    result.AddRange(LoadProductFile(ShopProductsPath(dataRoot, shop.ShopKey), shop));
            }
            else if (!File.Exists(ShopIndexPath(dataRoot)))
            {
                result.AddRange(LoadCatalogFilesUnindexed(dataRoot));
            }
            // Removes duplicate products by recomputed shop identity plus id. The newline keeps
            // key and id from running together. The copy kept is the one with a platform id, then
            // one with a slot, then the newest. The final list is sorted newest first.
            return result.GroupBy(product => ProductIdentityKey(product) + "\n" + (product.Id ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(product => !string.IsNullOrWhiteSpace(product.PlatformShopId))
                    .ThenByDescending(product => !string.IsNullOrWhiteSpace(product.SessionSlot))
                    .ThenByDescending(product => product.UpdatedAt).First())
                .OrderByDescending(product => product.UpdatedAt).ToList();
        }

        /// <summary>
        /// Unlike ReadShopIndexFile, any read or parse error comes back as an empty list. Callers
        /// that only read use this form.
        /// </summary>
        private static List<SharedShopRecord> ReadShopIndex(string dataRoot)
        {
            try
            {
                return ReadShopIndexFile(dataRoot);
            }
            catch { return new List<SharedShopRecord>(); }
        }

        /// <summary>Reads the shop index; an unreadable index throws instead of reading as empty.</summary>
        private static List<SharedShopRecord> ReadShopIndexFile(string dataRoot)
        {
            string path = ShopIndexPath(dataRoot);
            if (!File.Exists(path)) return new List<SharedShopRecord>();
            return JsonSerializer().Deserialize<List<SharedShopRecord>>(File.ReadAllText(path, Encoding.UTF8)) ?? new List<SharedShopRecord>();
        }

        /// <summary>
        /// Reads every products.json below the shops folder with no index defaults applied. A
        /// missing folder gives an empty list.
        /// </summary>
        private static List<SharedProductRecord> LoadCatalogFilesUnindexed(string dataRoot)
        {
            List<SharedProductRecord> result = new List<SharedProductRecord>();
            string shopsRoot = ShopsRoot(dataRoot);
            if (!Directory.Exists(shopsRoot)) return result;
            foreach (string file in Directory.GetFiles(shopsRoot, "products.json", SearchOption.AllDirectories))
                result.AddRange(LoadProductFile(file, null));
            return result;
        }

        /// <summary>
        /// Loads one shop file and normalizes each product. When an index entry is given, any field
        /// left blank on a product is filled from that entry. Products lacking Id or Name are
        /// dropped. Errors are logged and whatever was gathered so far is returned, which is empty
        /// when parsing fails.
        /// </summary>
        private static List<SharedProductRecord> LoadProductFile(string path, SharedShopRecord shop)
        {
            List<SharedProductRecord> result = new List<SharedProductRecord>();
            try
            {
                if (!File.Exists(path)) return result;
                List<SharedProductRecord> products = JsonSerializer().Deserialize<List<SharedProductRecord>>(File.ReadAllText(path, Encoding.UTF8)) ?? new List<SharedProductRecord>();
                foreach (SharedProductRecord product in products)
                {
                    NormalizeProduct(product);
                    if (shop != null)
                    {
                        product.PlatformShopId = FirstNonEmptyValue(product.PlatformShopId, shop.PlatformShopId);
                        product.ShopKey = FirstNonEmptyValue(product.ShopKey, shop.ShopKey);
                        product.SessionSlot = FirstNonEmptyValue(product.SessionSlot, shop.SessionSlot);
                        product.ShopName = FirstNonEmptyValue(product.ShopName, shop.ShopName);
                        // A product with no sync time takes the shop's product-sync time. When
                        // that is unset too, it takes the shop's general sync time.
                        if (product.LastProductSyncAt == DateTime.MinValue) product.LastProductSyncAt = shop.LastProductSyncAt == DateTime.MinValue ? shop.LastSyncAt : shop.LastProductSyncAt;
                        product.ProductSyncStatus = FirstNonEmptyValue(product.ProductSyncStatus, shop.ProductSyncStatus);
                    }
                    if (!string.IsNullOrWhiteSpace(product.Id) && !string.IsNullOrWhiteSpace(product.Name)) result.Add(product);
                }
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:8072 SharedProductCatalog.LoadProductFile", null); }
            return result;
        }

        /// <summary>
        /// Identity is recomputed from the identity fields rather than taken from the stored
        /// ShopKey. Entries stored under different keys but sharing a platform id or slot therefore
        /// group together.
        /// </summary>
        private static string ShopIdentityKey(SharedShopRecord shop)
        {
            if (shop == null) return string.Empty;
            return BuildShopKey(shop.PlatformShopId, shop.SessionSlot, shop.ShopName);
        }

        private static string ProductIdentityKey(SharedProductRecord product)
        {
            if (product == null) return string.Empty;
            return BuildShopKey(product.PlatformShopId, product.SessionSlot, product.ShopName);
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, else an empty string. The value
        /// is returned untrimmed.
        /// </summary>
        private static string FirstNonEmptyValue(params string[] values)
        {
            return (values ?? new string[0]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// One-time rebuild of catalog folders written by an older layout. The completion marker
        /// file makes it run at most once to success. If there are no catalog products it returns
        /// without writing the marker, so the scan repeats on later loads. Any exception is logged
        /// and the marker is not written, so the next load tries again.
        /// </summary>
        private static void MigrateCatalogV954IfNeeded(string dataRoot)
        {
            string completionPath = Path.Combine(CatalogRoot(dataRoot), "migration-v9.54.complete.json");
            if (File.Exists(completionPath)) return;
            List<SharedProductRecord> oldCatalog = LoadCatalogFilesUnindexed(dataRoot);
            if (oldCatalog.Count == 0) return;
            try
            {
                List<SharedShopRecord> legacyShops = ReadShopIndex(dataRoot);
                string backupPath = CreateCatalogMigrationBackup(dataRoot);
                Dictionary<string, string> platformBySlot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Tries to recover a platform shop id for each distinct slot from that slot's
                // account-sync file. Slots with no file or no match map to an empty string.
                foreach (string slot in oldCatalog.Select(item => (item.SessionSlot ?? string.Empty).Trim()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
                    platformBySlot[slot] = ReadPlatformShopIdForSlot(dataRoot, slot);

                Dictionary<string, List<SharedProductRecord>> grouped = new Dictionary<string, List<SharedProductRecord>>(StringComparer.OrdinalIgnoreCase);
                List<SharedProductRecord> noIdentity = new List<SharedProductRecord>();
                foreach (SharedProductRecord product in oldCatalog)
                {
                    NormalizeProduct(product);
                    if (string.IsNullOrWhiteSpace(product.PlatformShopId) && !string.IsNullOrWhiteSpace(product.SessionSlot) && platformBySlot.TryGetValue(product.SessionSlot, out string recoveredPlatform))
                        product.PlatformShopId = recoveredPlatform;
                    // Products with neither a platform id nor a slot can't be placed by identity
                    // yet. They are set aside to be attached after the identified groups are
                    // known.
                    if (string.IsNullOrWhiteSpace(product.PlatformShopId) && string.IsNullOrWhiteSpace(product.SessionSlot))
                    {
                        noIdentity.Add(product);
                        continue;
                    }
                    string identity = ProductIdentityKey(product);
                    if (!grouped.TryGetValue(identity, out List<SharedProductRecord> bucket)) grouped[identity] = bucket = new List<SharedProductRecord>();
                    bucket.Add(product);
                }

                Dictionary<string, HashSet<string>> idsByShopKey = grouped.ToDictionary(pair => pair.Key, pair => new HashSet<string>(pair.Value.Select(item => item.Id), StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
                foreach (SharedProductRecord product in noIdentity)
                {
                    // An orphan goes to the one group that already holds its id. Example: id 100
                    // found only under slot_a joins slot_a. If it is found in two groups, or in
                    // none, it falls to its own name-hash group.
                    List<string> candidates = idsByShopKey.Where(pair => pair.Value.Contains(product.Id)).Select(pair => pair.Key).ToList();
                    string target = candidates.Count == 1 ? candidates[0] : ProductIdentityKey(product);
                    if (!grouped.TryGetValue(target, out List<SharedProductRecord> bucket)) grouped[target] = bucket = new List<SharedProductRecord>();
                    bucket.Add(product);
                }

                List<SharedShopRecord> rebuiltShops = new List<SharedShopRecord>();
                List<SharedProductRecord> migratedProducts = new List<SharedProductRecord>();
                foreach (KeyValuePair<string, List<SharedProductRecord>> item in grouped)
                {
                    List<SharedProductRecord> records = item.Value;
                    string platformShopId = records.Select(record => record.PlatformShopId).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
                    string sessionSlot = records.Select(record => record.SessionSlot).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
                    HashSet<string> sourceKeys = new HashSet<string>(records.Select(record => record.ShopKey).Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
                    // The shop name comes first from the most recently synced old index entry
                    // whose key appears among the records' keys. Next comes the newest record that
                    // has both a slot and a name, then any named record, and last the default shop
                    // name.
                    SharedShopRecord sourceShop = legacyShops.Where(shop => shop != null && sourceKeys.Contains(shop.ShopKey ?? string.Empty)).OrderByDescending(shop => shop.LastProductSyncAt == DateTime.MinValue ? shop.LastSyncAt : shop.LastProductSyncAt).FirstOrDefault();
                    string shopName = sourceShop == null ? string.Empty : sourceShop.ShopName;
                    if (string.IsNullOrWhiteSpace(shopName)) shopName = records.Where(record => !string.IsNullOrWhiteSpace(record.SessionSlot) && !string.IsNullOrWhiteSpace(record.ShopName)).OrderByDescending(record => record.UpdatedAt).Select(record => record.ShopName).FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(shopName)) shopName = records.Select(record => record.ShopName).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "抖店已登录店铺";
                    string shopKey = BuildShopKey(platformShopId, sessionSlot, shopName);
                    // With no matching old index entry, or one whose sync times are both unset,
                    // the sync time is the moment of migration.
                    DateTime syncAt = sourceShop == null ? DateTime.Now : (sourceShop.LastProductSyncAt == DateTime.MinValue ? sourceShop.LastSyncAt : sourceShop.LastProductSyncAt);
                    if (syncAt == DateTime.MinValue) syncAt = DateTime.Now;
                    List<SharedProductRecord> merged = records.GroupBy(entry => entry.Id, StringComparer.OrdinalIgnoreCase)
                        .Select(group => MergeProductRecords(group.ToList(), platformShopId, shopKey, sessionSlot, shopName, syncAt))
                        .OrderByDescending(entry => entry.UpdatedAt).ToList();
                    // Duplicate ids within a group are merged into one record, and the list is
                    // renumbered 1..n, newest first. Because the key is recomputed, the new folder
                    // can differ from the one the records came from. Old folders are left in
                    // place.
                    for (int index = 0; index < merged.Count; index++) merged[index].Index = index + 1;
                    string destination = ShopProductsPath(dataRoot, shopKey);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    WriteJsonAtomic(destination, merged);
                    migratedProducts.AddRange(merged);
                    rebuiltShops.Add(new SharedShopRecord { PlatformShopId = platformShopId, ShopKey = shopKey, SessionSlot = sessionSlot, ShopName = shopName, LastSyncAt = syncAt, LastProductSyncAt = syncAt, ProductSyncStatus = "使用历史缓存", ProductCount = merged.Count });
                }

                // Groups that end up with the same identity keep only their most recently synced
                // index entry. The index is written newest first.
                rebuiltShops = rebuiltShops.GroupBy(ShopIdentityKey, StringComparer.OrdinalIgnoreCase).Select(group => group.OrderByDescending(item => item.LastProductSyncAt).First()).OrderByDescending(item => item.LastProductSyncAt).ToList();
                Directory.CreateDirectory(CatalogRoot(dataRoot));
                WriteJsonAtomic(ShopIndexPath(dataRoot), rebuiltShops);
                WriteLegacyAggregate(dataRoot, migratedProducts);
                // The marker records counts before and after deduplication, the number of shops,
                // and the backup folder, which is empty if the backup failed.
                WriteJsonAtomic(completionPath, new Dictionary<string, object>
                {
                    { "schema_version", 1 },
                    { "version", "V9.54" },
                    { "migrated_at", DateTime.Now.ToString("o", CultureInfo.InvariantCulture) },
                    { "before_count", oldCatalog.Count },
                    { "after_count", migratedProducts.Count },
                    { "shop_count", rebuiltShops.Count },
                    { "backup_path", backupPath }
                });
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:8212 SharedProductCatalog.MigrateCatalogV954IfNeeded", null); }
        }

        /// <summary>
        /// Folds records sharing one id into one. The record kept is the one with a platform id,
        /// then a slot, then the most images, then the newest. It is modified in place and stamped
        /// with the group's shop fields. Its image, detail image, SKU and selling point lists
        /// become the union across all records, with blanks removed.
        /// </summary>
        private static SharedProductRecord MergeProductRecords(List<SharedProductRecord> records, string platformShopId, string shopKey, string sessionSlot, string shopName, DateTime syncAt)
        {
            SharedProductRecord first = records.OrderByDescending(item => !string.IsNullOrWhiteSpace(item.PlatformShopId))
                .ThenByDescending(item => !string.IsNullOrWhiteSpace(item.SessionSlot))
                .ThenByDescending(item => (item.Images ?? new List<string>()).Count)
                .ThenByDescending(item => item.UpdatedAt).First();
            first.PlatformShopId = platformShopId;
            first.ShopKey = shopKey;
            first.SessionSlot = sessionSlot;
            first.ShopName = shopName;
            first.LastProductSyncAt = syncAt;
            first.ProductSyncStatus = "使用历史缓存";
            first.Images = records.SelectMany(item => item.Images ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            first.DetailImages = records.SelectMany(item => item.DetailImages ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            first.Skus = records.SelectMany(item => item.Skus ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Selling points are trimmed and deduplicated case-sensitively. The other lists ignore
            // case.
            first.SellingPoints = records.SelectMany(item => item.SellingPoints ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct().ToList();
            NormalizeProduct(first);
            return first;
        }

        /// <summary>
        /// Scans the slot's account-sync JSON text with a regex rather than parsing it. It takes
        /// the first "shop_id" holding 3 to 32 digits, quoted or not. A missing file or any error
        /// returns an empty string.
        /// </summary>
        private static string ReadPlatformShopIdForSlot(string dataRoot, string sessionSlot)
        {
            try
            {
                string file = Path.Combine(dataRoot, "doudian_account_sync_" + SafePathPart(sessionSlot) + ".json");
                if (!File.Exists(file)) return string.Empty;
                string json = File.ReadAllText(file, Encoding.UTF8);
                Match match = Regex.Match(json, "\\\"shop_id\\\"\\s*:\\s*\\\"?(?<id>\\d{3,32})", RegexOptions.IgnoreCase);
                return match.Success ? match.Groups["id"].Value : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Copies the TSV aggregate, the sync status file and every JSON file under the catalog,
        /// keeping relative paths, into a folder under backups named with the local time to the
        /// second. Returns the folder path, or an empty string on any failure. Migration continues
        /// either way.
        /// </summary>
        private static string CreateCatalogMigrationBackup(string dataRoot)
        {
            try
            {
                string backupRoot = Path.Combine(dataRoot, "backups", "product-catalog-v9.54-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(backupRoot);
                foreach (string name in new[] { "doudian_products.tsv", "doudian_sync_status.json" })
                {
                    string source = Path.Combine(dataRoot, name);
                    if (File.Exists(source)) File.Copy(source, Path.Combine(backupRoot, name), true);
                }
                string catalogRoot = CatalogRoot(dataRoot);
                if (Directory.Exists(catalogRoot))
                {
                    foreach (string file in Directory.GetFiles(catalogRoot, "*.json", SearchOption.AllDirectories))
                    {
                        string relative = file.Substring(catalogRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        string destination = Path.Combine(backupRoot, "product_catalog", relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.Copy(file, destination, true);
                    }
                }
                return backupRoot;
            }
            catch { return string.Empty; }
        }

        private static List<SharedProductRecord> LoadLegacyProducts(string dataRoot)
        {
            List<SharedProductRecord> result = new List<SharedProductRecord>();
            string file = Path.Combine(dataRoot, "doudian_products.tsv");
            if (!File.Exists(file))
            {
                return result;
            }
            try
            {
                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                for (int i = 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i]))
                    {
                        continue;
                    }
                    string[] parts = lines[i].Split('\t');
                    if (parts.Length < 10)
                    {
                        continue;
                    }
                    string shopName = string.IsNullOrWhiteSpace(parts[1]) ? "抖店已登录店铺" : parts[1].Trim();
                    SharedProductRecord product = new SharedProductRecord
                    {
                        Index = ParseInt(parts[0]),
                        ShopName = shopName,
                        Id = parts[2],
                        Name = parts[3],
                        Status = string.Equals(parts[4], "warehouse", StringComparison.OrdinalIgnoreCase) ? "warehouse" : "selling",
                        Sales = ParseInt(parts[5]),
                        Stock = ParseInt(parts[6]),
                        UpdatedAt = ParseDate(parts[7]),
                        SourceUrl = parts.Length > 10 ? parts[10] : string.Empty,
                        ShopKey = parts.Length > 11 && !string.IsNullOrWhiteSpace(parts[11]) ? parts[11] : BuildShopKey(string.Empty, shopName),
                        SessionSlot = parts.Length > 12 ? parts[12] : string.Empty,
                        PlatformShopId = parts.Length > 13 ? parts[13] : string.Empty,
                        ProductSyncStatus = parts.Length > 14 ? parts[14] : "使用历史缓存"
                    };
                    // Image and selling-point columns hold '|'-separated lists, matching the way
                    // WriteLegacyAggregate joins them.
                    product.Images.AddRange((parts[8] ?? string.Empty).Split('|').Where(value => !string.IsNullOrWhiteSpace(value)));
                    product.SellingPoints.AddRange((parts[9] ?? string.Empty).Split('|').Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));
                    NormalizeProduct(product);
                    if (!string.IsNullOrWhiteSpace(product.Id) && !string.IsNullOrWhiteSpace(product.Name))
                    {
                        result.Add(product);
                    }
                }
            }
            catch
            {
                result.Clear();
            }
            return result;
        }

        /// <summary>
        /// Writes one shop's file and index entry. The products are changed in place: they are
        /// renumbered from 1, stamped with the shop's identity and name, given this call's sync
        /// time and status, and a missing UpdatedAt is set to now. Callers that import several
        /// shops pass rebuildAggregate false and write the TSV once themselves.
        /// </summary>
        private static void SaveShopSnapshotInternal(string dataRoot, string platformShopId, string shopKey, string sessionSlot, string shopName, List<SharedProductRecord> products, bool rebuildAggregate, string productSyncStatus)
        {
            DateTime syncAt = DateTime.Now;
            for (int i = 0; i < products.Count; i++)
            {
                SharedProductRecord product = products[i];
                NormalizeProduct(product);
                product.Index = i + 1;
                product.PlatformShopId = platformShopId ?? string.Empty;
                product.ShopKey = shopKey;
                product.SessionSlot = sessionSlot ?? string.Empty;
                product.ShopName = string.IsNullOrWhiteSpace(shopName) ? "抖店已登录店铺" : shopName.Trim();
                if (product.UpdatedAt == DateTime.MinValue)
                {
                    product.UpdatedAt = syncAt;
                }
                product.LastProductSyncAt = syncAt;
                product.ProductSyncStatus = string.IsNullOrWhiteSpace(productSyncStatus) ? "已同步" : productSyncStatus.Trim();
            }
            string productPath = ShopProductsPath(dataRoot, shopKey);
            Directory.CreateDirectory(Path.GetDirectoryName(productPath));
            WriteJsonAtomic(productPath, products);
            UpdateShopIndex(dataRoot, new SharedShopRecord
            {
                PlatformShopId = platformShopId ?? string.Empty,
                ShopKey = shopKey,
                SessionSlot = sessionSlot ?? string.Empty,
                ShopName = string.IsNullOrWhiteSpace(shopName) ? "抖店已登录店铺" : shopName.Trim(),
                LastSyncAt = syncAt,
                LastProductSyncAt = syncAt,
                ProductSyncStatus = string.IsNullOrWhiteSpace(productSyncStatus) ? "已同步" : productSyncStatus.Trim(),
                ProductCount = products.Count
            });
            if (rebuildAggregate)
            {
                WriteLegacyAggregate(dataRoot, LoadCatalogFiles(dataRoot));
            }
        }

        /// <summary>
        /// Replaces every index entry with the same identity as the updated one, then sorts newest
        /// sync first. The strict reader is used so that a corrupt index throws rather than being
        /// overwritten with one entry.
        /// </summary>
        private static void UpdateShopIndex(string dataRoot, SharedShopRecord updated)
        {
            string path = ShopIndexPath(dataRoot);
            List<SharedShopRecord> shops = ReadShopIndexFile(dataRoot);
            shops.RemoveAll(shop => IsSameShopIdentity(shop, updated));
            shops.Add(updated);
            shops = shops.OrderByDescending(shop => shop.LastProductSyncAt == DateTime.MinValue ? shop.LastSyncAt : shop.LastProductSyncAt).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WriteJsonAtomic(path, shops);
        }

        /// <summary>
        /// Compares platform ids when both sides have one, otherwise slots when both have one,
        /// otherwise stored shop keys. Example: platform "1" against a blank platform with the same
        /// slot "a" counts as the same shop. Platforms "1" and "2" never match, even with equal
        /// slots.
        /// </summary>
        private static bool IsSameShopIdentity(SharedShopRecord left, SharedShopRecord right)
        {
            if (left == null || right == null)
            {
                return false;
            }
            string leftPlatform = (left.PlatformShopId ?? string.Empty).Trim();
            string rightPlatform = (right.PlatformShopId ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(leftPlatform) && !string.IsNullOrWhiteSpace(rightPlatform))
            {
                return string.Equals(leftPlatform, rightPlatform, StringComparison.OrdinalIgnoreCase);
            }
            string leftSlot = (left.SessionSlot ?? string.Empty).Trim();
            string rightSlot = (right.SessionSlot ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(leftSlot) && !string.IsNullOrWhiteSpace(rightSlot))
            {
                return string.Equals(leftSlot, rightSlot, StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(left.ShopKey, right.ShopKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rewrites the TSV from scratch with 15 columns, sorted by shop name and then newest
        /// first, with Index renumbered from 1. Detail images and SKUs are not written, so a reload
        /// from the TSV alone comes back without them. The file is written as UTF-8 without a byte
        /// order mark.
        /// </summary>
        private static void WriteLegacyAggregate(string dataRoot, IEnumerable<SharedProductRecord> products)
        {
            Directory.CreateDirectory(dataRoot);
            List<string> lines = new List<string>
            {
                "index\tshop\tid\tname\tstatus\tsales\tstock\tupdated_at\timages\tselling_points\tsource_url\tshop_key\tsession_slot\tplatform_shop_id\tproduct_sync_status"
            };
            int index = 0;
            foreach (SharedProductRecord product in products.OrderBy(product => product.ShopName).ThenByDescending(product => product.UpdatedAt))
            {
                index++;
                lines.Add(string.Join("\t", new[]
                {
                    index.ToString(CultureInfo.InvariantCulture), Tsv(product.ShopName), Tsv(product.Id), Tsv(product.Name), Tsv(product.Status),
                    product.Sales.ToString(CultureInfo.InvariantCulture), product.Stock.ToString(CultureInfo.InvariantCulture), product.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Tsv(string.Join("|", (product.Images ?? new List<string>()).ToArray())), Tsv(string.Join("|", (product.SellingPoints ?? new List<string>()).ToArray())),
                    Tsv(product.SourceUrl), Tsv(product.ShopKey), Tsv(product.SessionSlot), Tsv(product.PlatformShopId), Tsv(product.ProductSyncStatus)
                }));
            }
            File.WriteAllLines(Path.Combine(dataRoot, "doudian_products.tsv"), lines.ToArray(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Writes to a .tmp sibling first, so a failed serialize or write leaves the existing file
        /// as it was. When File.Replace fails, the temp file is copied over the target and then
        /// deleted. A target that doesn't exist yet is created by a move.
        /// </summary>
        private static void WriteJsonAtomic(string path, object value)
        {
            string tempPath = path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer().Serialize(value), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                try
                {
                    File.Replace(tempPath, path, null);
                }
                catch
                {
                    File.Copy(tempPath, path, true);
                    File.Delete(tempPath);
                }
            }
            else
            {
                File.Move(tempPath, path);
            }
        }

        /// <summary>
        /// Creates a new serializer on each call, with the maximum allowed JSON length so large
        /// catalogs are not rejected.
        /// </summary>
        private static JavaScriptSerializer JsonSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
        }

        /// <summary>
        /// Makes a record safe to use. Every list and string field is given a non-null value.
        /// Category and PlatformCategoryName fill each other when one is blank, for example
        /// Category "Shoes" with a blank platform name sets both to "Shoes". Status becomes
        /// "warehouse" or "selling". A blank sync status gets the history-cache text. Lists lose
        /// blanks and duplicates.
        /// </summary>
        private static void NormalizeProduct(SharedProductRecord product)
        {
            if (product == null)
            {
                return;
            }
            if (product.Images == null)
            {
                product.Images = new List<string>();
            }
            if (product.DetailImages == null)
            {
                product.DetailImages = new List<string>();
            }
            if (product.Skus == null)
            {
                product.Skus = new List<string>();
            }
            if (product.SellingPoints == null)
            {
                product.SellingPoints = new List<string>();
            }
            product.PlatformShopId = product.PlatformShopId ?? string.Empty;
            product.ShopKey = product.ShopKey ?? string.Empty;
            product.SessionSlot = product.SessionSlot ?? string.Empty;
            product.ShopName = product.ShopName ?? string.Empty;
            product.Id = product.Id ?? string.Empty;
            product.Name = product.Name ?? string.Empty;
            product.Price = product.Price ?? string.Empty;
            product.Category = product.Category ?? string.Empty;
            product.PlatformCategoryId = product.PlatformCategoryId ?? string.Empty;
            product.PlatformCategoryName = string.IsNullOrWhiteSpace(product.PlatformCategoryName) ? product.Category : product.PlatformCategoryName;
            if (string.IsNullOrWhiteSpace(product.Category)) product.Category = product.PlatformCategoryName;
            product.Status = string.Equals(product.Status, "warehouse", StringComparison.OrdinalIgnoreCase) ? "warehouse" : "selling";
            product.SourceUrl = product.SourceUrl ?? string.Empty;
            product.SyncFingerprint = product.SyncFingerprint ?? string.Empty;
            product.ImageSourceFingerprint = product.ImageSourceFingerprint ?? string.Empty;
            product.ProductSyncStatus = string.IsNullOrWhiteSpace(product.ProductSyncStatus) ? "使用历史缓存" : product.ProductSyncStatus.Trim();
            product.Images = product.Images.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            product.DetailImages = product.DetailImages.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            product.Skus = product.Skus.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            product.SellingPoints = product.SellingPoints.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct().ToList();
        }

        /// <summary>
        /// Replaces each run of characters other than ASCII letters, digits, '_' and '-' with one
        /// '_', keeping case. Example: "slot_A b" becomes "slot_A_b". A blank result becomes
        /// "unknown_shop".
        /// </summary>
        private static string SafePathPart(string value)
        {
            string normalized = Regex.Replace((value ?? string.Empty).Trim(), @"[^a-zA-Z0-9_-]+", "_");
            return string.IsNullOrWhiteSpace(normalized) ? "unknown_shop" : normalized;
        }

        /// <summary>
        /// Tabs and line breaks would shift columns or rows in the TSV, so each is turned into a
        /// space.
        /// </summary>
        private static string Tsv(string value) { return (value ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }
        private static int ParseInt(string value) { int result; return int.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0; }
        /// <summary>
        /// An unparsable date becomes DateTime.MinValue. SaveShopSnapshotInternal later treats that
        /// value as unset.
        /// </summary>
        private static DateTime ParseDate(string value) { DateTime result; return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : DateTime.MinValue; }

        /// <summary>
        /// Writes downloaded local image paths into one shop's file and returns how many products
        /// changed. A result applies only when the product's id, shop key, platform id, image
        /// fingerprint and source URL sequence all match exactly, with case-sensitive comparison.
        /// This way results computed from outdated sources are skipped. The file is read raw,
        /// without normalization.
        /// </summary>
        internal static int MergeHydratedImages(string root, string shopKey, IEnumerable<ProductImageHydrationResult> results)
        {
            lock (SyncRoot)
            {
                string path = ShopProductsPath(root, shopKey);
                if (!File.Exists(path)) return 0;
                List<SharedProductRecord> products = JsonSerializer().Deserialize<List<SharedProductRecord>>(File.ReadAllText(path, Encoding.UTF8));
                if (products == null) return 0;
                ILookup<string, SharedProductRecord> byId = products.Where(p => p != null).ToLookup(p => p.Id, StringComparer.Ordinal);
                int merged = 0;
                foreach (ProductImageHydrationResult result in results)
                {
                    SharedProductRecord product = byId[result.ProductId].FirstOrDefault(p =>
                        string.Equals(p.ShopKey, result.ShopKey, StringComparison.Ordinal) &&
                        string.Equals(p.PlatformShopId, result.PlatformShopId, StringComparison.Ordinal) &&
                        string.Equals(p.ImageSourceFingerprint, result.Fingerprint, StringComparison.Ordinal) &&
                        (p.ImageSourceUrls ?? new List<string>()).SequenceEqual(result.SourceUrls));
                    if (product == null) continue;
                    // Starts from the helper's current slot map, numbered from 1, so slots without
                    // a new image keep their existing fallback path.
                    Dictionary<int, string> slots = DouyinProductImageCompleteness.BuildFallbackSlots(new[] { product }, product.Id, product.PlatformShopId, product.ShopKey, product.SessionSlot);
                    List<string> sources = new List<string>(product.CachedImageSourceUrls ?? new List<string>());
                    while (sources.Count < result.SourceUrls.Count) sources.Add(string.Empty);
                    bool changed = false;
                    for (int i = 0; i < result.PathsBySlot.Count; i++)
                    {
                        string slotPath = result.PathsBySlot[i];
                        if (!DouyinProductImageCompleteness.IsUsableLocalImage(slotPath)) continue;
                        // Result index i fills slot i+1, because the result list is 0-based and
                        // the slots start at 1. Its source URL is recorded at the same position.
                        slots[i + 1] = slotPath; sources[i] = result.SourceUrls[i]; changed = true;
                    }
                    if (!changed) continue;
                    product.Images = slots.OrderBy(pair => pair.Key).Select(pair => pair.Value).ToList();
                    product.CachedImageSourceUrls = sources;
                    merged++;
                }
                // Nothing usable means no write at all. Once products change, the shop file, the
                // TSV and the repository are updated in that order.
                if (merged == 0) return 0;
                WriteJsonAtomic(path, products);
                List<SharedProductRecord> catalogProducts = LoadCatalogFiles(root);
                WriteLegacyAggregate(root, catalogProducts);
                // Throws when the repository update fails, even though the shop file and TSV are
                // already saved, so the caller learns the shared list is out of date.
                if (!UnifiedShopRepository.ReplaceProducts(root, catalogProducts)) throw new IOException("商品图片已保存，但共享商品库暂未更新");
                return merged;
            }
        }

        /// <summary>
        /// Same data source as the auto-plan path.
        /// </summary>
        internal static List<SharedProductRecord> LoadForWorkspace(string root) => LoadForAutoPlan(root);
    }

}
