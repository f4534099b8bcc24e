/*
 * Keeps one JSON repository per data folder holding shop products, login sessions, advertiser
 * bindings and a shop index derived from them, and serves every read and write of it under the
 * shared SyncRoot lock. When no repository file exists yet, the first read builds one from legacy
 * account, packet and product-catalog files. Later reads normalize and deduplicate every list,
 * then rebuild the shop index from products and sessions. Writes go through SaveDocument, which
 * either writes the whole file through a temporary file and an atomic swap, or hands a
 * session-only change to the account-state side file. Most load and replace methods catch failures
 * and return an empty list, null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    internal static partial class UnifiedShopRepository
    {
        /// <summary>
        /// Documents with a schema version from 1 up to this value are accepted on read, and every
        /// save stamps this value back into the document.
        /// </summary>
        internal const int CurrentSchemaVersion = 2;
        /// <summary>
        /// This name does not change with CurrentSchemaVersion. The account-state, temporary and
        /// recovery files all take their names by appending a suffix to this path.
        /// </summary>
        internal const string RepositoryFileName = "shop_repository_v1.json";

        /// <summary>
        /// Guards repository files, the metadata cache and the account-state registry. Monitor
        /// locks are re-entrant, so the nested lock in ReadDocument does not block a caller that
        /// already holds this one.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// These are the session properties that SameSessionContent compares. UpdatedAt is left
        /// out, so a record that differs only in its timestamp counts as unchanged and causes no
        /// write.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo[] SessionContentProperties = typeof(UnifiedShopSessionRecord).GetProperties().Where(property => property.Name != "UpdatedAt").ToArray();
        /// <summary>
        /// These are the binding properties that SameBindingContent compares. UpdatedAt is again
        /// left out.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo[] BindingContentProperties = typeof(UnifiedAdvertiserBindingRecord).GetProperties().Where(property => property.Name != "UpdatedAt").ToArray();

        /// <summary>
        /// A narrow view of the repository file used for the cloud snapshot, binding only the
        /// schema version and the session list.
        /// </summary>
        private sealed class CloudShopSnapshotDocument
        {
            public int SchemaVersion { get; set; }
            public List<UnifiedShopSessionRecord> Sessions { get; set; }
        }

        internal static string RepositoryPath(string dataRoot)
        {
            // A null data root yields the bare file name, which then resolves against the
            // process's current directory.
            return Path.Combine(dataRoot ?? string.Empty, RepositoryFileName);
        }

        /// <summary>
        /// Returns a dictionary with a "shops" array of active sessions that carry a verified shop
        /// identity. It returns null when the file is missing or cannot be parsed, when an invalid
        /// account-state file is present, or when the schema is outside 1..CurrentSchemaVersion.
        /// </summary>
        internal static Dictionary<string, object> CreateCloudShopSnapshot(string dataRoot)
        {
            lock (SyncRoot)
            {
                string path = RepositoryPath(dataRoot);
                if (!File.Exists(path)) return null;
                CloudShopSnapshotDocument document;
                try
                {
                    document = Json().Deserialize<CloudShopSnapshotDocument>(File.ReadAllText(path, Encoding.UTF8));
                    var state = ReadAccountState(path);
                    // A current account-state file supplies the sessions in place of those in the
                    // main file. A stale one returns null, so the main file's sessions stay. An
                    // invalid one throws into the catch below, which makes the method return null.
                    if (state != null && document != null) document.Sessions = state.Sessions;
                }
                catch { return null; }
                if (document == null || document.Sessions == null || document.SchemaVersion < 1 || document.SchemaVersion > CurrentSchemaVersion) return null;
                // The dictionary is keyed by shop id in ordinal order, so the output comes out
                // sorted by id. When several sessions share a shop id, the last one in session
                // order wins.
                var unique = new SortedDictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                foreach (UnifiedShopSessionRecord session in document.Sessions)
                {
                    if (session == null || !session.IsActive) continue;
                    string shopId = (session.ShopId ?? string.Empty).Trim();
                    string name = (session.ShopName ?? string.Empty).Trim();
                    // Shop ids must be 3 to 32 digits and the trimmed name must not be empty. For
                    // example, id "12" or a name made only of spaces drops the session.
                    if (!Regex.IsMatch(shopId, @"^\d{3,32}$") || name.Length == 0) continue;
                    // A session qualifies if either its identity was marked trusted or its last
                    // identity API call succeeded.
                    if (!session.HasTrustedShopIdentity && !session.ShopIdentityApiSuccess) continue;
                    unique[shopId] = new Dictionary<string, object>
                    {
                        { "platform", "DOUDIAN" },
                        { "shopId", shopId },
                        { "shopName", name.Length > 200 ? name.Substring(0, 200) : name }
                    };
                }
                // Names over 200 characters were cut to 200 above.
                return new Dictionary<string, object> { { "shops", unique.Values.ToArray() } };
            }
        }

        /// <summary>
        /// Returns the repository's products. It creates the repository from legacyProducts when no
        /// file exists, or refills an empty product list from them. The normalized legacy list is
        /// built before the lock is taken and is returned unchanged if reading or saving fails.
        /// </summary>
        internal static List<SharedProductRecord> LoadProductsOrMigrate(string dataRoot, IEnumerable<SharedProductRecord> legacyProducts)
        {
            List<SharedProductRecord> safeFallback = NormalizeProducts(legacyProducts);
            lock (SyncRoot)
            {
                try
                {
                    // This call may write the file, either as a first-time creation or as an
                    // empty-product recovery.
                    var document = ReadOrCreateDocument(dataRoot, safeFallback);
                    return NormalizeProducts(document.Products);
                }
                catch { return safeFallback; }
            }
        }

        /// <summary>
        /// Returns the stored products without creating or migrating anything. It returns null when
        /// the file is missing, unreadable or holds no products. No outer lock is taken here, and
        /// an invalid account-state file surfaces as an InvalidDataException from ReadDocument.
        /// </summary>
        internal static List<SharedProductRecord> LoadExistingProductsForAutoPlan(string dataRoot)
        {
            var document = ReadDocument(RepositoryPath(dataRoot));
            if (document == null || document.Products == null || document.Products.Count == 0) return null;
            return NormalizeProducts(document.Products);
        }

        /// <summary>
        /// Served from the cached metadata snapshot and cloned, so callers can change the returned
        /// records without touching the cache. Any failure yields an empty list.
        /// </summary>
        internal static List<UnifiedShopIdentityRecord> LoadShops(string dataRoot)
        {
            lock (SyncRoot)
            {
                try { return ReadMetadata(dataRoot).Shops.Select(CloneShop).ToList(); }
                catch { return new List<UnifiedShopIdentityRecord>(); }
            }
        }

        /// <summary>
        /// Same pattern as LoadShops: the sessions come from the cached snapshot and are cloned per
        /// record.
        /// </summary>
        internal static List<UnifiedShopSessionRecord> LoadSessions(string dataRoot)
        {
            lock (SyncRoot)
            {
                try { return ReadMetadata(dataRoot).Sessions.Select(CloneSession).ToList(); }
                catch { return new List<UnifiedShopSessionRecord>(); }
            }
        }

        /// <summary>
        /// Same pattern as LoadShops: the advertiser bindings come from the cached snapshot and are
        /// cloned per record.
        /// </summary>
        internal static List<UnifiedAdvertiserBindingRecord> LoadAdvertisers(string dataRoot)
        {
            lock (SyncRoot)
            {
                try { return ReadMetadata(dataRoot).Advertisers.Select(CloneAdvertiser).ToList(); }
                catch { return new List<UnifiedAdvertiserBindingRecord>(); }
            }
        }

        /// <summary>
        /// Replaces the whole product list and always rewrites the full repository file.
        /// Serialization happens before the lock is taken, and the resulting string is written
        /// verbatim through PreservedProductsJson.
        /// </summary>
        internal static bool ReplaceProducts(string dataRoot, IEnumerable<SharedProductRecord> products)
        {
            var normalized = NormalizeProducts(products);
            string serializedProducts;
            try { serializedProducts = Json().Serialize(normalized); }
            catch { return false; }
            lock (SyncRoot)
            {
                try
                {
                    // With an existing file, the metadata path supplies sessions and advertisers
                    // plus the stamp that SaveDocument checks before swapping. Without a file, the
                    // repository is first created with normalized as its legacy product source.
                    var document = File.Exists(RepositoryPath(dataRoot))
                        ? ReadDocumentForMetadataUpdate(dataRoot)
                        : ReadOrCreateDocument(dataRoot, normalized);
                    document.Products = normalized;
                    document.PreservedProductsJson = serializedProducts;
                    // This forces a full write even for a document from the metadata path, because
                    // products are stored only in the main file.
                    document.MetadataOnlyUpdate = false;
                    // Because PreservedProductsJson is now set, RebuildShopIndex uses Products as
                    // given instead of normalizing them again.
                    RebuildShopIndex(document);
                    SaveDocument(dataRoot, document);
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Replaces every session while keeping products and bindings. With a current cache entry
        /// this is a metadata-only update, which SaveDocument routes to the account-state file.
        /// </summary>
        internal static bool ReplaceSessions(string dataRoot, IEnumerable<UnifiedShopSessionRecord> sessions)
        {
            LoadLegacyProductsForMigration(dataRoot);
            lock (SyncRoot)
            {
                try
                {
                    var document = ReadDocumentForMetadataUpdate(dataRoot);
                    document.Sessions = NormalizeSessions(sessions);
                    RebuildShopIndex(document);
                    SaveDocument(dataRoot, document);
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Adds or replaces one session, and optionally one binding, matched by persistent id or
        /// slot. A null session or a blank slot returns false.
        /// </summary>
        internal static bool UpsertSession(string dataRoot, UnifiedShopSessionRecord session, UnifiedAdvertiserBindingRecord advertiser)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.SessionSlot)) return false;
            LoadLegacyProductsForMigration(dataRoot);
            lock (SyncRoot)
            {
                try
                {
                    // Normalizing first makes the comparison see the same defaults, trimming and
                    // inferred login state that storage would produce.
                    var normalizedSession = NormalizeSession(session);
                    var metadata = ReadMetadata(dataRoot);
                    var existingSession = metadata.Sessions.FirstOrDefault(old => SameSession(old, normalizedSession));
                    var existingBinding = advertiser == null ? null : metadata.Advertisers.FirstOrDefault(old => SameAdvertiser(old, advertiser));
                    // If nothing changed, it returns true without writing. For example, when
                    // advertiser is null only session equality counts. When an advertiser is given
                    // but no stored binding matches it, SameBindingContent(null, x) is false, so
                    // the write goes ahead.
                    if (SameSessionContent(existingSession, normalizedSession) && (advertiser == null || SameBindingContent(existingBinding, NormalizeAdvertiser(advertiser)))) return true;
                    var document = ReadDocumentForMetadataUpdate(dataRoot);
                    // Removing before adding keeps one record per identity or slot.
                    // NormalizeSessions then deduplicates and sorts by slot.
                    document.Sessions.RemoveAll(existing => SameSession(existing, normalizedSession));
                    document.Sessions.Add(normalizedSession);
                    document.Sessions = NormalizeSessions(document.Sessions);
                    if (advertiser != null)
                    {
                        var normalizedAdvertiser = NormalizeAdvertiser(advertiser);
                        document.Advertisers.RemoveAll(existing => SameAdvertiser(existing, normalizedAdvertiser));
                        document.Advertisers.Add(normalizedAdvertiser);
                    }
                    // This runs even when no advertiser was passed, so bindings taken from the
                    // snapshot get the same cleanup as new ones.
                    document.Advertisers = NormalizeAdvertisers(document.Advertisers);
                    RebuildShopIndex(document);
                    SaveDocument(dataRoot, document);
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Deletes sessions and bindings whose persistent id or slot equals the given values,
        /// compared trimmed and case-insensitive. A blank criterion matches nothing. With
        /// removeShopContent, products are also removed by platform shop id, shop key or slot. The
        /// document comes from ReadOrCreateDocument instead of the metadata path.
        /// </summary>
        internal static bool RemoveAccountData(string dataRoot, string persistentSessionId, string sessionSlot, string platformShopId, string shopKey, bool removeShopContent)
        {
            persistentSessionId = (persistentSessionId ?? string.Empty).Trim();
            sessionSlot = (sessionSlot ?? string.Empty).Trim();
            platformShopId = (platformShopId ?? string.Empty).Trim();
            shopKey = (shopKey ?? string.Empty).Trim();
            var legacy = LoadLegacyProductsForMigration(dataRoot);
            lock (SyncRoot)
            {
                try
                {
                    var document = ReadOrCreateDocument(dataRoot, legacy);
                    // Example: persistentSessionId "" with sessionSlot "Shop2" removes every
                    // session whose trimmed slot is "shop2" in any case, whatever its id.
                    document.Sessions.RemoveAll(item => item != null && ((!string.IsNullOrWhiteSpace(persistentSessionId) && string.Equals((item.PersistentSessionId ?? string.Empty).Trim(), persistentSessionId, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrWhiteSpace(sessionSlot) && string.Equals((item.SessionSlot ?? string.Empty).Trim(), sessionSlot, StringComparison.OrdinalIgnoreCase))));
                    document.Advertisers.RemoveAll(item => item != null && ((!string.IsNullOrWhiteSpace(persistentSessionId) && string.Equals((item.PersistentSessionId ?? string.Empty).Trim(), persistentSessionId, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrWhiteSpace(sessionSlot) && string.Equals((item.SessionSlot ?? string.Empty).Trim(), sessionSlot, StringComparison.OrdinalIgnoreCase))));
                    if (removeShopContent) document.Products.RemoveAll(item => item != null && ((!string.IsNullOrWhiteSpace(platformShopId) && string.Equals((item.PlatformShopId ?? string.Empty).Trim(), platformShopId, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrWhiteSpace(shopKey) && string.Equals((item.ShopKey ?? string.Empty).Trim(), shopKey, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrWhiteSpace(sessionSlot) && string.Equals((item.SessionSlot ?? string.Empty).Trim(), sessionSlot, StringComparison.OrdinalIgnoreCase))));
                    RebuildShopIndex(document);
                    SaveDocument(dataRoot, document);
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Returns null when the repository file already exists, so legacy sources are consulted
        /// only when the repository is first created. If loading the legacy catalog throws, it
        /// returns an empty list.
        /// </summary>
        private static List<SharedProductRecord> LoadLegacyProductsForMigration(string dataRoot)
        {
            try
            {
                return File.Exists(RepositoryPath(dataRoot)) ? null : SharedProductCatalog.LoadLegacySnapshotForUnifiedRepository(dataRoot);
            }
            catch { return new List<SharedProductRecord>(); }
        }

        /// <summary>
        /// Returns a normalized document and writes to disk in two cases. An existing file with no
        /// products is refilled from legacyProducts and tagged in MigrationSource. A missing or
        /// unreadable file is rebuilt from the legacy files. An unreadable file has already been
        /// copied aside by ReadDocument before this overwrites it.
        /// </summary>
        private static UnifiedShopRepositoryDocument ReadOrCreateDocument(string dataRoot, IEnumerable<SharedProductRecord> legacyProducts)
        {
            Directory.CreateDirectory(dataRoot);
            string path = RepositoryPath(dataRoot);
            var document = ReadDocument(path);
            if (document != null)
            {
                document = NormalizeDocument(document);
                var recoveredProducts = NormalizeProducts(legacyProducts);
                // Only an empty product list is refilled. A repository holding even one product
                // keeps its own list and ignores legacyProducts.
                if (document.Products.Count == 0 && recoveredProducts.Count > 0)
                {
                    document.Products = recoveredProducts;
                    // The tag is joined with a plus sign, so each further recovery appends another
                    // copy to MigrationSource.
                    document.MigrationSource = string.IsNullOrWhiteSpace(document.MigrationSource)
                        ? "empty_products_recovered_from_shared_product_catalog"
                        : document.MigrationSource + "+empty_products_recovered_from_shared_product_catalog";
                    RebuildShopIndex(document);
                    SaveDocument(dataRoot, document);
                }
                return document;
            }

            document = new UnifiedShopRepositoryDocument
            {
                SchemaVersion = CurrentSchemaVersion,
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now,
                MigrationSource = "account_sessions_v1+packet_state+shared_product_catalog",
                Products = NormalizeProducts(legacyProducts)
            };
            // Sessions must be migrated before RebuildShopIndex, so that identified sessions
            // contribute their own shop keys.
            MigrateLegacySessionsAndBindings(dataRoot, document);
            RebuildShopIndex(document);
            SaveDocument(dataRoot, document);
            return document;
        }

        /// <summary>
        /// Deserializes the main file and overlays a matching account-state file. It returns null
        /// for a missing file. It also returns null for an unparseable file or a schema outside
        /// 1..CurrentSchemaVersion, after first copying that file aside. Errors from the overlay
        /// are not caught here.
        /// </summary>
        private static UnifiedShopRepositoryDocument ReadDocument(string path)
        {
            if (!File.Exists(path)) return null;
            UnifiedShopRepositoryDocument document;
            try
            {
                string raw;
                // Only the raw read is locked here, so deserializing a large file runs outside the
                // lock unless the caller already holds it.
                lock (SyncRoot) raw = File.ReadAllText(path, Encoding.UTF8);
                document = Json().Deserialize<UnifiedShopRepositoryDocument>(raw);
                if (document == null || document.SchemaVersion <= 0 || document.SchemaVersion > CurrentSchemaVersion) throw new InvalidDataException("统一店铺资料库版本无效");
            }
            catch
            {
                try
                {
                    // The copy is named with a timestamp to the second and never overwrites an
                    // existing copy. Two failures within the same second therefore keep only the
                    // first copy.
                    string recover = path + ".recovery-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    if (!File.Exists(recover)) File.Copy(path, recover, false);
                }
                catch (Exception ignored) { IgnoredExceptionLog.Write(ignored); }
                return null;
            }
            // Shops, sessions and advertisers saved by a metadata-only update live only in the
            // side file. Without this overlay they would be read back in their older form.
            ApplyAccountState(path, document);
            return document;
        }

        /// <summary>
        /// Fills null collections and re-normalizes every list, so later code can use them without
        /// null checks. The schema version in memory is raised to current.
        /// </summary>
        private static UnifiedShopRepositoryDocument NormalizeDocument(UnifiedShopRepositoryDocument document)
        {
            document.SchemaVersion = CurrentSchemaVersion;
            if (document.CreatedAt == default(DateTime)) document.CreatedAt = DateTime.Now;
            document.MigrationSource = document.MigrationSource ?? string.Empty;
            document.Products = NormalizeProducts(document.Products);
            document.Sessions = NormalizeSessions(document.Sessions);
            document.Advertisers = NormalizeAdvertisers(document.Advertisers);
            if (document.Shops == null) document.Shops = new List<UnifiedShopIdentityRecord>();
            RebuildShopIndex(document);
            return document;
        }

        /// <summary>
        /// Builds sessions and bindings from three sources in a fixed order. First comes the
        /// account_sessions_v1.json list. Then the doudian sync files add shop identity per slot.
        /// Last, the qianchuan packet files add login state and one binding each. Each source and
        /// each packet file has its own try, so a bad one is logged and skipped. The order matters
        /// because a binding copies ShopId and PersistentSessionId from its session as the earlier
        /// steps left it.
        /// </summary>
        private static void MigrateLegacySessionsAndBindings(string dataRoot, UnifiedShopRepositoryDocument document)
        {
            var sessions = new List<UnifiedShopSessionRecord>();
            var bindings = new List<UnifiedAdvertiserBindingRecord>();
            string accountPath = Path.Combine(dataRoot, "account_sessions_v1.json");
            try
            {
                if (File.Exists(accountPath))
                {
                    var root = Json().DeserializeObject(File.ReadAllText(accountPath, Encoding.UTF8)) as Dictionary<string, object>;
                    object rawSessions;
                    if (root != null && root.TryGetValue("sessions", out rawSessions))
                    {
                        foreach (object raw in rawSessions as object[] ?? new object[0])
                        {
                            if (!(raw is Dictionary<string, object> item)) continue;
                            string slot = DictString(item, "slot").Trim();
                            // Entries without a slot are dropped, because the slot is how the
                            // later files find their session.
                            if (string.IsNullOrWhiteSpace(slot)) continue;
                            sessions.Add(new UnifiedShopSessionRecord
                            {
                                PersistentSessionId = DictString(item, "persistent_session_id").Trim(),
                                SessionSlot = slot,
                                WebViewProfileKey = DictString(item, "webview_profile_key").Trim(),
                                DisplayName = DictString(item, "display_name").Trim(),
                                LoginMode = DictString(item, "login_mode").Trim(),
                                IsActive = DictBoolean(item, "active"),
                                ShopId = DictString(item, "official_shop_id").Trim(),
                                ShopName = DictString(item, "official_shop_name").Trim(),
                                OfficialOAuthInstallationId = DictString(item, "official_oauth_installation_id").Trim(),
                                OfficialOAuthDeviceTokenProtected = DictString(item, "official_oauth_device_token_protected").Trim(),
                                OfficialOAuthLastVerifiedAt = DictDateTime(item, "official_oauth_last_verified_at"),
                                OfficialAdvertiserId = DictString(item, "official_advertiser_id").Trim(),
                                OfficialAdvertiserName = DictString(item, "official_advertiser_name").Trim(),
                                CreatedAt = DictDateTime(item, "created_at"),
                                RetiredAt = DictDateTime(item, "retired_at"),
                                UpdatedAt = DateTime.Now
                            });
                        }
                    }
                }
            }
            catch (Exception ignored) { IgnoredExceptionLog.Write(ignored); }

            foreach (string path in SafeFiles(dataRoot, "doudian_account_sync_shop*.json"))
            {
                try
                {
                    var root = Json().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                    if (root == null) continue;
                    // The slot comes from the file's session_slot field, or else from the file
                    // name. For example, doudian_account_sync_shop3.json gives "shop3".
                    string slot = FirstNonEmpty(DictString(root, "session_slot"), SlotFromPacketFile(path, "doudian_account_sync_"));
                    if (string.IsNullOrWhiteSpace(slot)) continue;
                    // A slot not listed in account_sessions_v1.json gets an inactive placeholder
                    // session.
                    var session = FindOrCreateSession(sessions, slot);
                    // A non-blank value from this file overrides the account file's value, and a
                    // blank one keeps it.
                    session.ShopId = FirstNonEmpty(DictString(root, "shop_id"), session.ShopId);
                    session.ShopName = FirstNonEmpty(DictString(root, "shop_name"), session.ShopName);
                    // The identity counts as trusted only when the merged id is 3 to 32 digits and
                    // a name is present.
                    session.HasTrustedShopIdentity = Regex.IsMatch(session.ShopId ?? string.Empty, @"^\d{3,32}$") && !string.IsNullOrWhiteSpace(session.ShopName);
                    session.ShopIdentityApiSuccess = DictBoolean(root, "last_identity_attempt_success");
                    session.LastIdentityVerifiedAt = DictDateTime(root, "identity_sync_time");
                    session.UpdatedAt = DateTime.Now;
                }
                catch (Exception ignored) { IgnoredExceptionLog.Write(ignored); }
            }

            foreach (string path in SafeFiles(dataRoot, "qianchuan_packet_sync_shop*.json"))
            {
                try
                {
                    var root = Json().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                    if (root == null) continue;
                    string slot = FirstNonEmpty(DictString(root, "session_slot"), SlotFromPacketFile(path, "qianchuan_packet_sync_"));
                    if (string.IsNullOrWhiteSpace(slot)) continue;
                    var session = FindOrCreateSession(sessions, slot);
                    // These login fields come from the packet file alone and replace anything set
                    // earlier.
                    session.LoginExpiredDetected = DictBoolean(root, "login_expired_detected");
                    session.LoginState = DictString(root, "login_state_reason");
                    session.LastConfirmedLoginState = DictString(root, "last_confirmed_login_state");
                    session.LastConfirmedLoginStateAt = DictDateTime(root, "last_confirmed_login_state_at");
                    session.LastConfirmedLoginReason = DictString(root, "last_confirmed_login_reason");
                    session.UpdatedAt = DateTime.Now;
                    // Each packet file adds one binding. Bindings with the same identity are
                    // collapsed by NormalizeAdvertisers, which keeps the one with the latest
                    // UpdatedAt.
                    bindings.Add(new UnifiedAdvertiserBindingRecord
                    {
                        ShopId = session.ShopId ?? string.Empty,
                        PersistentSessionId = session.PersistentSessionId ?? string.Empty,
                        SessionSlot = slot,
                        AdvertiserIdProtected = FirstNonEmpty(DictString(root, "stored_advertiser_id_protected"), DictString(root, "advertiser_id_protected")),
                        AdvertiserName = DictString(root, "bound_advertiser_name"),
                        BindingConfirmed = DictBoolean(root, "binding_confirmed"),
                        BindingSource = DictString(root, "binding_source"),
                        BindingConfirmedAt = DictDateTime(root, "binding_confirmed_at"),
                        UpdatedAt = DateTime.Now
                    });
                }
                catch (Exception ignored) { IgnoredExceptionLog.Write(ignored); }
            }
            // Normalizing gives every session a persistent id and a login state before the index
            // is rebuilt and the document saved.
            document.Sessions = NormalizeSessions(sessions);
            document.Advertisers = NormalizeAdvertisers(bindings);
        }

        /// <summary>
        /// Finds a session by slot, ignoring case, or appends an inactive placeholder whose profile
        /// key and display name default to the slot. The list is changed in place so that later
        /// files find the new entry.
        /// </summary>
        private static UnifiedShopSessionRecord FindOrCreateSession(List<UnifiedShopSessionRecord> sessions, string slot)
        {
            var existing = sessions.FirstOrDefault(item => string.Equals(item.SessionSlot, slot, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            var created = new UnifiedShopSessionRecord
            {
                PersistentSessionId = Guid.NewGuid().ToString("N"),
                SessionSlot = slot,
                WebViewProfileKey = slot,
                DisplayName = slot,
                LoginMode = "packet_legacy",
                IsActive = false,
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now
            };
            sessions.Add(created);
            return created;
        }

        /// <summary>
        /// Recomputes the shop list. Each key comes from a product, or from a session with a shop
        /// identity. Per key, the best session and the best product supply id, name and preferred
        /// slot, with the previous shop record and fixed text as fallbacks. A shop whose key no
        /// longer appears in products or identified sessions is dropped. Normalized products,
        /// sessions and advertisers are written back into the document.
        /// </summary>
        private static void RebuildShopIndex(UnifiedShopRepositoryDocument document)
        {
            // When older records share a key, the one with the newest UpdatedAt wins. These
            // records only fill blanks and never add a shop on their own.
            var existingShops = (document.Shops ?? new List<UnifiedShopIdentityRecord>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.ShopKey)).GroupBy(item => item.ShopKey, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.UpdatedAt).First(), StringComparer.OrdinalIgnoreCase);
            // When PreservedProductsJson is set, Products is the light index from the metadata
            // snapshot and is used as given.
            var products = document.PreservedProductsJson == null ? NormalizeProducts(document.Products) : document.Products;
            var sessions = NormalizeSessions(document.Sessions);
            var productLookup = products.ToLookup(ProductShopKey, StringComparer.OrdinalIgnoreCase);
            var sessionLookup = sessions.ToLookup(SessionShopKey, StringComparer.OrdinalIgnoreCase);
            var allKeys = new HashSet<string>(productLookup.Select(group => group.Key), StringComparer.OrdinalIgnoreCase);
            // A session without a numeric id, or a slot-and-name pair, adds no key of its own. It
            // still joins the group of a key that a product produced.
            foreach (var session in sessions) if (HasShopIdentity(session)) allKeys.Add(SessionShopKey(session));
            var shops = new List<UnifiedShopIdentityRecord>();
            foreach (string key in allKeys.Where(value => !string.IsNullOrWhiteSpace(value)))
            {
                existingShops.TryGetValue(key, out UnifiedShopIdentityRecord previous);
                var sessionGroup = sessionLookup[key].ToList();
                var productGroup = productLookup[key].ToList();
                // The best session is chosen as active first, then the latest identity check, then
                // the latest update. The best product is chosen as the latest product sync, then
                // the latest update.
                var session = sessionGroup.OrderByDescending(item => item.IsActive).ThenByDescending(item => item.LastIdentityVerifiedAt).ThenByDescending(item => item.UpdatedAt).FirstOrDefault();
                var product = productGroup.OrderByDescending(item => item.LastProductSyncAt).ThenByDescending(item => item.UpdatedAt).FirstOrDefault();
                string shopId = FirstNonEmpty(session?.ShopId, product?.PlatformShopId, previous?.ShopId);
                // Precedence runs session, then product, then previous record. The fixed name is
                // used only when all three are blank.
                string shopName = FirstNonEmpty(session?.ShopName, product?.ShopName, previous?.ShopName, "已保存店铺");
                // DefaultIfEmpty makes Max return the default DateTime for a shop with no sessions
                // or no products, instead of throwing. ProductCount counts distinct non-blank ids,
                // ignoring case. When no status is found, the status becomes "使用历史缓存" if products
                // exist and "未同步" if none do.
                shops.Add(new UnifiedShopIdentityRecord
                {
                    ShopId = shopId,
                    ShopKey = key,
                    ShopName = shopName,
                    PreferredSessionSlot = FirstNonEmpty(session?.SessionSlot, product?.SessionSlot, previous?.PreferredSessionSlot),
                    IsActive = sessionGroup.Any(item => item.IsActive),
                    LastIdentityVerifiedAt = sessionGroup.Select(item => item.LastIdentityVerifiedAt).DefaultIfEmpty().Max(),
                    LastProductSyncAt = productGroup.Select(item => item.LastProductSyncAt).DefaultIfEmpty().Max(),
                    ProductSyncStatus = FirstNonEmpty(product?.ProductSyncStatus, previous?.ProductSyncStatus, productGroup.Count > 0 ? "使用历史缓存" : "未同步"),
                    ProductCount = productGroup.Select(item => item.Id ?? string.Empty).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    UpdatedAt = DateTime.Now
                });
            }
            document.Products = products;
            document.Sessions = sessions;
            document.Advertisers = NormalizeAdvertisers(document.Advertisers);
            // Active shops come first, then shops sorted by name in the current culture, ignoring
            // case.
            document.Shops = shops.OrderByDescending(item => item.IsActive).ThenBy(item => item.ShopName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Drops products without an id or name, then clones and cleans the rest. It keeps one
        /// product per shop key and id, preferring the latest LastProductSyncAt, then UpdatedAt,
        /// then the one with more images. The newline separator keeps key pairs such as (ab, c) and
        /// (a, bc) apart. The result is ordered newest UpdatedAt first.
        /// </summary>
        private static List<SharedProductRecord> NormalizeProducts(IEnumerable<SharedProductRecord> products)
        {
            return (products ?? Enumerable.Empty<SharedProductRecord>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.Name)).Select(CloneAndNormalizeProduct).GroupBy(item => ProductShopKey(item) + "\n" + item.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.OrderByDescending(item => item.LastProductSyncAt).ThenByDescending(item => item.UpdatedAt).ThenByDescending(item => item.Images.Count).First()).OrderByDescending(item => item.UpdatedAt).ToList();
        }

        /// <summary>
        /// Returns a new record and leaves the caller's product unchanged. A shop id that is not 3
        /// to 32 digits becomes empty. The shop key is rebuilt from the cleaned id, slot and name,
        /// ignoring any stored ShopKey.
        /// </summary>
        private static SharedProductRecord CloneAndNormalizeProduct(SharedProductRecord source)
        {
            string shopId = Regex.IsMatch((source.PlatformShopId ?? string.Empty).Trim(), @"^\d{3,32}$") ? source.PlatformShopId.Trim() : string.Empty;
            string shopKey = SharedProductCatalog.BuildShopKey(shopId, source.SessionSlot, source.ShopName);
            // Image, detail-image and SKU lists lose blanks and case-insensitive duplicates but
            // are not trimmed. Selling points are trimmed and then deduplicated case-sensitively.
            return new SharedProductRecord
            {
                Index = source.Index,
                PlatformShopId = shopId,
                ShopKey = shopKey,
                SessionSlot = (source.SessionSlot ?? string.Empty).Trim(),
                ShopName = (source.ShopName ?? string.Empty).Trim(),
                Id = (source.Id ?? string.Empty).Trim(),
                Name = (source.Name ?? string.Empty).Trim(),
                Price = source.Price ?? string.Empty,
                Category = source.Category ?? string.Empty,
                PlatformCategoryId = source.PlatformCategoryId ?? string.Empty,
                PlatformCategoryName = source.PlatformCategoryName ?? string.Empty,
                Status = source.Status ?? string.Empty,
                Sales = source.Sales,
                Stock = source.Stock,
                UpdatedAt = source.UpdatedAt,
                LastProductSyncAt = source.LastProductSyncAt,
                ProductSyncStatus = FirstNonEmpty(source.ProductSyncStatus, "使用历史缓存"),
                SourceUrl = source.SourceUrl ?? string.Empty,
                SyncFingerprint = source.SyncFingerprint ?? string.Empty,
                ImageSourceFingerprint = source.ImageSourceFingerprint ?? string.Empty,
                ImageSourceUrls = new List<string>(source.ImageSourceUrls ?? new List<string>()),
                CachedImageSourceUrls = new List<string>(source.CachedImageSourceUrls ?? new List<string>()),
                Images = (source.Images ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                DetailImages = (source.DetailImages ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Skus = (source.Skus ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                SellingPoints = (source.SellingPoints ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct().ToList()
            };
        }

        /// <summary>
        /// Keeps sessions that have a slot, normalizes them and keeps the latest UpdatedAt per
        /// identity, sorted by slot. NormalizeSession fills every persistent id first, so grouping
        /// is effectively by persistent id. Two sessions that share a slot but not an id both
        /// survive.
        /// </summary>
        private static List<UnifiedShopSessionRecord> NormalizeSessions(IEnumerable<UnifiedShopSessionRecord> sessions)
        {
            return (sessions ?? Enumerable.Empty<UnifiedShopSessionRecord>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.SessionSlot)).Select(NormalizeSession).GroupBy(SessionIdentity, StringComparer.OrdinalIgnoreCase).Select(group => group.OrderByDescending(item => item.UpdatedAt).First()).OrderBy(item => item.SessionSlot, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns a cleaned clone. A missing persistent id gets a new GUID, a blank profile key or
        /// display name falls back to the slot, and an invalid shop id is cleared.
        /// </summary>
        private static UnifiedShopSessionRecord NormalizeSession(UnifiedShopSessionRecord source)
        {
            var session = CloneSession(source);
            session.PersistentSessionId = FirstNonEmpty(session.PersistentSessionId, Guid.NewGuid().ToString("N"));
            session.SessionSlot = (session.SessionSlot ?? string.Empty).Trim();
            session.WebViewProfileKey = FirstNonEmpty(session.WebViewProfileKey, session.SessionSlot);
            session.DisplayName = FirstNonEmpty(session.DisplayName, session.SessionSlot);
            session.LoginMode = FirstNonEmpty(session.LoginMode, "packet_legacy");
            session.ShopId = Regex.IsMatch((session.ShopId ?? string.Empty).Trim(), @"^\d{3,32}$")
                ? session.ShopId.Trim()
                : string.Empty;
            session.ShopName = (session.ShopName ?? string.Empty).Trim();
            // Trust is sticky: once set it stays set. It is also granted whenever a valid id and a
            // name are both present.
            session.HasTrustedShopIdentity = session.HasTrustedShopIdentity || (!string.IsNullOrWhiteSpace(session.ShopId) && !string.IsNullOrWhiteSpace(session.ShopName));
            ConfirmedLoginState state;
            bool inferred = false;
            // An unparseable or Unknown stored state is inferred. The expired flag gives Expired,
            // a trusted identity gives ManagementOpen, and anything else gives OnlyPlatformLogin.
            if (!Enum.TryParse(session.LastConfirmedLoginState ?? string.Empty, true, out state) || state == ConfirmedLoginState.Unknown)
            {
                inferred = true;
                state = session.LoginExpiredDetected
                    ? ConfirmedLoginState.Expired
                    : session.HasTrustedShopIdentity
                        ? ConfirmedLoginState.ManagementOpen
                        : ConfirmedLoginState.OnlyPlatformLogin;
                session.LastConfirmedLoginState = state.ToString();
            }
            // The expired flag is then derived from the state. A stored ManagementOpen clears a
            // stale true flag, and SecurityVerificationRequired sets it.
            session.LoginExpiredDetected = state == ConfirmedLoginState.Expired || state == ConfirmedLoginState.SecurityVerificationRequired;
            // Only a state that was actually stored gets a missing timestamp filled in, from the
            // identity check time, else UpdatedAt, else now. An inferred state keeps whatever
            // timestamp it had.
            if (!inferred && session.LastConfirmedLoginStateAt == default(DateTime)) session.LastConfirmedLoginStateAt = session.LastIdentityVerifiedAt != default(DateTime) ? session.LastIdentityVerifiedAt : session.UpdatedAt != default(DateTime) ? session.UpdatedAt : DateTime.Now;
            session.LastConfirmedLoginReason = FirstNonEmpty(session.LastConfirmedLoginReason, session.LoginState);
            if (session.CreatedAt == default(DateTime)) session.CreatedAt = DateTime.Now;
            if (session.UpdatedAt == default(DateTime)) session.UpdatedAt = DateTime.Now;
            return session;
        }

        /// <summary>
        /// Keeps bindings tied to a slot or a persistent id and normalizes them. It keeps one per
        /// identity with the latest UpdatedAt. Groups keep their first-seen order and are not
        /// sorted.
        /// </summary>
        private static List<UnifiedAdvertiserBindingRecord> NormalizeAdvertisers(IEnumerable<UnifiedAdvertiserBindingRecord> advertisers)
        {
            return (advertisers ?? Enumerable.Empty<UnifiedAdvertiserBindingRecord>())
                .Where(item => item != null && (!string.IsNullOrWhiteSpace(item.SessionSlot) || !string.IsNullOrWhiteSpace(item.PersistentSessionId)))
                .Select(NormalizeAdvertiser)
                .GroupBy(AdvertiserIdentity, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(item => item.UpdatedAt).First())
                .ToList();
        }

        /// <summary>
        /// Unlike NormalizeSession, no persistent id is generated here, so a binding without one is
        /// identified by its slot.
        /// </summary>
        private static UnifiedAdvertiserBindingRecord NormalizeAdvertiser(UnifiedAdvertiserBindingRecord source)
        {
            var advertiser = CloneAdvertiser(source);
            advertiser.ShopId = Regex.IsMatch((advertiser.ShopId ?? string.Empty).Trim(), @"^\d{3,32}$")
                ? advertiser.ShopId.Trim()
                : string.Empty;
            advertiser.PersistentSessionId = (advertiser.PersistentSessionId ?? string.Empty).Trim();
            advertiser.SessionSlot = (advertiser.SessionSlot ?? string.Empty).Trim();
            advertiser.AdvertiserIdProtected = (advertiser.AdvertiserIdProtected ?? string.Empty).Trim();
            advertiser.AdvertiserName = (advertiser.AdvertiserName ?? string.Empty).Trim();
            advertiser.BindingSource = (advertiser.BindingSource ?? string.Empty).Trim();
            if (advertiser.UpdatedAt == default(DateTime)) advertiser.UpdatedAt = DateTime.Now;
            return advertiser;
        }

        /// <summary>
        /// Uses the same key builder as SessionShopKey, so products and sessions of one shop can
        /// share a key in RebuildShopIndex.
        /// </summary>
        private static string ProductShopKey(SharedProductRecord product)
        {
            return product == null ? string.Empty : SharedProductCatalog.BuildShopKey(product.PlatformShopId, product.SessionSlot, product.ShopName);
        }

        private static string SessionShopKey(UnifiedShopSessionRecord session)
        {
            return session == null ? string.Empty : SharedProductCatalog.BuildShopKey(session.ShopId, session.SessionSlot, session.ShopName);
        }

        /// <summary>
        /// A session has a shop identity when it has a valid numeric shop id, or both a slot and a
        /// shop name.
        /// </summary>
        private static bool HasShopIdentity(UnifiedShopSessionRecord session)
        {
            return session != null && (Regex.IsMatch((session.ShopId ?? string.Empty).Trim(), @"^\d{3,32}$") || (!string.IsNullOrWhiteSpace(session.SessionSlot) && !string.IsNullOrWhiteSpace(session.ShopName)));
        }

        /// <summary>
        /// Uses the persistent id first and falls back to the slot only when the id is blank.
        /// </summary>
        private static string SessionIdentity(UnifiedShopSessionRecord session)
        {
            if (session == null) return string.Empty;
            return FirstNonEmpty((session.PersistentSessionId ?? string.Empty).Trim(), (session.SessionSlot ?? string.Empty).Trim());
        }

        private static string AdvertiserIdentity(UnifiedAdvertiserBindingRecord advertiser)
        {
            if (advertiser == null) return string.Empty;
            return FirstNonEmpty((advertiser.PersistentSessionId ?? string.Empty).Trim(), (advertiser.SessionSlot ?? string.Empty).Trim());
        }

        /// <summary>
        /// Sessions match by identity or by slot, ignoring case. A record with a new persistent id
        /// therefore still replaces an older record in the same slot.
        /// </summary>
        private static bool SameSession(UnifiedShopSessionRecord left, UnifiedShopSessionRecord right)
        {
            return string.Equals(SessionIdentity(left), SessionIdentity(right), StringComparison.OrdinalIgnoreCase)
                || string.Equals(left == null ? string.Empty : left.SessionSlot, right == null ? string.Empty : right.SessionSlot, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Like SameSession, but the slot fallback needs a non-blank slot on the left. Two bindings
        /// that differ only in persistent id and have empty slots do not match.
        /// </summary>
        private static bool SameAdvertiser(UnifiedAdvertiserBindingRecord left, UnifiedAdvertiserBindingRecord right)
        {
            return string.Equals(AdvertiserIdentity(left), AdvertiserIdentity(right), StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(left == null ? null : left.SessionSlot) && string.Equals(left.SessionSlot, right == null ? string.Empty : right.SessionSlot, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each clone turns null strings into empty strings. This also lets the content comparisons
        /// treat null and empty as equal.
        /// </summary>
        private static UnifiedShopIdentityRecord CloneShop(UnifiedShopIdentityRecord source)
        {
            return new UnifiedShopIdentityRecord { ShopId = source.ShopId ?? string.Empty, ShopKey = source.ShopKey ?? string.Empty, ShopName = source.ShopName ?? string.Empty, PreferredSessionSlot = source.PreferredSessionSlot ?? string.Empty, IsActive = source.IsActive, LastIdentityVerifiedAt = source.LastIdentityVerifiedAt, LastProductSyncAt = source.LastProductSyncAt, ProductSyncStatus = source.ProductSyncStatus ?? string.Empty, ProductCount = source.ProductCount, UpdatedAt = source.UpdatedAt };
        }

        private static UnifiedShopSessionRecord CloneSession(UnifiedShopSessionRecord source)
        {
            return new UnifiedShopSessionRecord { PersistentSessionId = source.PersistentSessionId ?? string.Empty, SessionSlot = source.SessionSlot ?? string.Empty, WebViewProfileKey = source.WebViewProfileKey ?? string.Empty, DisplayName = source.DisplayName ?? string.Empty, LoginMode = source.LoginMode ?? string.Empty, IsActive = source.IsActive, ShopId = source.ShopId ?? string.Empty, ShopName = source.ShopName ?? string.Empty, HasTrustedShopIdentity = source.HasTrustedShopIdentity, ShopIdentityApiSuccess = source.ShopIdentityApiSuccess, LastIdentityVerifiedAt = source.LastIdentityVerifiedAt, LastIdentityVerificationSource = source.LastIdentityVerificationSource ?? string.Empty, LoginExpiredDetected = source.LoginExpiredDetected, LoginState = source.LoginState ?? string.Empty, LastConfirmedLoginState = source.LastConfirmedLoginState ?? string.Empty, LastConfirmedLoginStateAt = source.LastConfirmedLoginStateAt, LastConfirmedLoginReason = source.LastConfirmedLoginReason ?? string.Empty, OfficialOAuthInstallationId = source.OfficialOAuthInstallationId ?? string.Empty, OfficialOAuthDeviceTokenProtected = source.OfficialOAuthDeviceTokenProtected ?? string.Empty, OfficialOAuthLastVerifiedAt = source.OfficialOAuthLastVerifiedAt, OfficialAdvertiserId = source.OfficialAdvertiserId ?? string.Empty, OfficialAdvertiserName = source.OfficialAdvertiserName ?? string.Empty, CreatedAt = source.CreatedAt, RetiredAt = source.RetiredAt, UpdatedAt = source.UpdatedAt };
        }

        private static UnifiedAdvertiserBindingRecord CloneAdvertiser(UnifiedAdvertiserBindingRecord source)
        {
            return new UnifiedAdvertiserBindingRecord { ShopId = source.ShopId ?? string.Empty, PersistentSessionId = source.PersistentSessionId ?? string.Empty, SessionSlot = source.SessionSlot ?? string.Empty, AdvertiserIdProtected = source.AdvertiserIdProtected ?? string.Empty, AdvertiserName = source.AdvertiserName ?? string.Empty, BindingConfirmed = source.BindingConfirmed, BindingSource = source.BindingSource ?? string.Empty, BindingConfirmedAt = source.BindingConfirmedAt, UpdatedAt = source.UpdatedAt };
        }

        /// <summary>
        /// Lists top-level matches only. A missing folder or an enumeration error yields no files.
        /// </summary>
        private static string[] SafeFiles(string dataRoot, string pattern)
        {
            try { return Directory.Exists(dataRoot) ? Directory.GetFiles(dataRoot, pattern, SearchOption.TopDirectoryOnly) : new string[0]; }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Returns the file name without extension after prefix, or an empty string when the name
        /// does not start with prefix.
        /// </summary>
        private static string SlotFromPacketFile(string path, string prefix)
        {
            string name = Path.GetFileNameWithoutExtension(path) ?? string.Empty;
            if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return string.Empty;
            return name.Substring(prefix.Length);
        }

        /// <summary>
        /// Values are converted with the invariant culture. A missing key or a null value gives an
        /// empty string.
        /// </summary>
        private static string DictString(Dictionary<string, object> root, string key)
        {
            object value;
            if (root == null || !root.TryGetValue(key, out value) || value == null) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Accepts true or false in any case, plus "1". Anything else, including a missing key, is
        /// false.
        /// </summary>
        private static bool DictBoolean(Dictionary<string, object> root, string key)
        {
            string raw = DictString(root, key).Trim();
            bool parsed;
            if (bool.TryParse(raw, out parsed)) return parsed;
            return string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing or unparseable value gives default(DateTime), which the rest of the code
        /// treats as not set.
        /// </summary>
        private static DateTime DictDateTime(Dictionary<string, object> root, string key)
        {
            string raw = DictString(root, key).Trim();
            DateTime value;
            return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) ? value : default(DateTime);
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, untrimmed, or an empty string if
        /// there is none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return (values ?? new string[0]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// Writes the document under the caller's lock. A metadata-only document goes to the
        /// account-state file. Any other document is written whole to a uniquely named temp file
        /// and swapped in. The cache entry is dropped first, so a failed save never leaves stale
        /// metadata cached.
        /// </summary>
        private static void SaveDocument(string dataRoot, UnifiedShopRepositoryDocument document)
        {
            document.SchemaVersion = CurrentSchemaVersion;
            if (document.CreatedAt == default(DateTime)) document.CreatedAt = DateTime.Now;
            document.UpdatedAt = DateTime.Now;
            string path = RepositoryPath(dataRoot);
            MetadataCache.Remove(Path.GetFullPath(path));
            var elapsed = Stopwatch.StartNew();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                if (document.MetadataOnlyUpdate)
                {
                    SaveAccountState(dataRoot, document);
                    return;
                }
                // Preserved JSON is written verbatim. A metadata-path document whose Products
                // holds only the light index still saves the full product data this way.
                string productsJson = document.PreservedProductsJson ?? Json().Serialize(document.Products);
                WriteRepositoryDocument(temp, document, productsJson);
                // The temp file's stamp is taken before the swap, so RefreshMetadataAfterSave can
                // tell whether the file now at the path is the one just written.
                string writtenStamp = MetadataFileStamp(temp);
                // Taking this branch requires PreservedProductsStamp to be set. If the main file
                // or its side file changed since that stamp was taken, the swap is refused and the
                // existing file stays.
                if (document.PreservedProductsStamp != null && RepositoryStateStamp(path) != document.PreservedProductsStamp)
                    throw new IOException("店铺资料库已由其他操作更新，请重试保存账号状态。");
                // File.Replace swaps the new file in without keeping a backup. On the first save,
                // the temp file is simply moved into place.
                if (File.Exists(path)) File.Replace(temp, path, null, true); else File.Move(temp, path);
                // The side file's contents are now part of the main file. If deleting it fails,
                // its BaseStamp no longer matches the replaced main file, so ReadAccountState
                // ignores it.
                try { if (File.Exists(StatePath(path))) File.Delete(StatePath(path)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                RefreshMetadataAfterSave(dataRoot, document, writtenStamp, productsJson);
            }
            finally
            {
                TraceRepositoryIo(dataRoot, "write", elapsed.ElapsedMilliseconds);
                // After a successful swap the temp file is normally gone already. This cleans it
                // up after a failure.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception ignored) { IgnoredExceptionLog.Write(ignored); }
            }
        }

        /// <summary>
        /// Creates a new serializer on each call with no practical length cap and a recursion limit
        /// of 200, so large product lists are not rejected for size.
        /// </summary>
        private static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };
        }
    }
}
