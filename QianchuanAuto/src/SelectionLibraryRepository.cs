using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace QianchuanAuto {
    /// <summary>
    /// 自选商品库的唯一文件仓储：
    /// 1. 数据只保存在主程序目录；
    /// 2. 每个字段由主程序的 UTF-8 JSON 序列化逻辑写入；
    /// 3. 读取失败时保留原文件不覆盖；
    /// 4. 每次保存都会保留上一版文件。
    /// </summary>
    internal sealed class SelectionLibraryRepository {
        /// <summary>
        /// Upper bound on stored entries; Upsert discards the oldest by SavedAtUtc beyond this.
        /// </summary>
        private const int MaxStoredItems = 20000;

        private readonly string dataFilePath;
        private readonly string backupFilePath;
        private readonly JavaScriptSerializer serializer;

        internal SelectionLibraryRepository(string mainDataRoot) {
            if (string.IsNullOrWhiteSpace(mainDataRoot)) {
                throw new ArgumentException("Main data directory is required.", "mainDataRoot");
            }

            string rootDirectory = Path.Combine(mainDataRoot, "selection-center", "library");
            dataFilePath = Path.Combine(rootDirectory, "self-selected-products.json");
            backupFilePath = Path.Combine(rootDirectory, "self-selected-products.previous.json");
            serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        internal string DataFilePath {
            get { return dataFilePath; }
        }

        /// <summary>
        /// Items with a blank title are hidden here but stay in the file until the next Upsert
        /// drops them.
        /// </summary>
        internal List<SelectionLibraryItem> LoadAll() {
            SelectionLibraryDocument document = Load();
            return document.Items
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Title))
                .OrderByDescending(item => item.SavedAtUtc)
                .ToList();
        }

        internal SelectionLibrarySaveResult Upsert(IEnumerable<SelectionLibraryItem> incoming) {
            List<SelectionLibraryItem> incomingItems = (incoming ?? Enumerable.Empty<SelectionLibraryItem>())
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Title))
                .ToList();
            // An empty or all-blank-title input is an error rather than a no-op, so the file is
            // never rewritten with nothing changed.
            if (incomingItems.Count == 0) {
                throw new InvalidOperationException("没有可保存的选品数据。");
            }

            SelectionLibraryDocument document = Load();
            // Keys compare case-insensitively here and in Delete, so ids or links that differ only
            // in letter case count as one entry.
            Dictionary<string, SelectionLibraryItem> byKey = new Dictionary<string, SelectionLibraryItem>(StringComparer.OrdinalIgnoreCase);
            // When the file already holds duplicate keys, the last one wins in the lookup, and
            // only that copy takes later merges.
            foreach (SelectionLibraryItem item in document.Items.Where(item => item != null)) {
                string key = BuildKey(item);
                if (!string.IsNullOrWhiteSpace(key)) {
                    byKey[key] = item;
                }
            }

            int added = 0;
            int updated = 0;
            foreach (SelectionLibraryItem item in incomingItems) {
                item.Platform = Clean(item.Platform);
                item.Id = Clean(item.Id);
                item.Title = Clean(item.Title);
                item.Kind = Clean(item.Kind);
                item.Author = Clean(item.Author);
                item.Product = Clean(item.Product);
                item.Href = Clean(item.Href);
                item.Image = Clean(item.Image);
                item.MediaUrl = Clean(item.MediaUrl);
                item.Price = Clean(item.Price);
                item.Description = Clean(item.Description);
                item.Tracking = Clean(item.Tracking);
                // Every incoming item gets the current time, so a re-picked item moves to the top
                // of the newest-first order and survives the cap.
                item.SavedAtUtc = DateTime.UtcNow;
                if (item.Metrics == null) {
                    item.Metrics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                string key = BuildKey(item);
                SelectionLibraryItem existing;
                // Duplicates inside a single call also merge here, because new items are added to
                // the lookup as they are inserted.
                if (byKey.TryGetValue(key, out existing)) {
                    Merge(existing, item);
                    updated++;
                } else {
                    document.Items.Add(item);
                    byKey[key] = item;
                    added++;
                }
            }

            document.SchemaVersion = 1;
            document.UpdatedAtUtc = DateTime.UtcNow;
            // Only the newest MaxStoredItems entries are kept; older ones are dropped silently,
            // and Added still counts items that the cap may have removed.
            document.Items = document.Items
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Title))
                .OrderByDescending(item => item.SavedAtUtc)
                .Take(MaxStoredItems)
                .ToList();
            WriteAtomically(document);

            return new SelectionLibrarySaveResult {
                Added = added,
                Updated = updated,
                Total = document.Items.Count,
                DataFilePath = dataFilePath,
                BackupFilePath = File.Exists(backupFilePath) ? backupFilePath : string.Empty
            };
        }

        internal SelectionLibraryDeleteResult Delete(IEnumerable<SelectionLibraryItem> selectedItems) {
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SelectionLibraryItem item in (selectedItems ?? Enumerable.Empty<SelectionLibraryItem>()).Where(item => item != null)) {
                string key = BuildKey(item);
                if (!string.IsNullOrWhiteSpace(key)) {
                    keys.Add(key);
                }
            }

            // Loading before the empty check still raises on an unreadable file, even when nothing
            // would be deleted.
            SelectionLibraryDocument document = Load();
            if (keys.Count == 0) {
                return new SelectionLibraryDeleteResult {
                    Removed = 0,
                    Total = document.Items.Count,
                    DataFilePath = dataFilePath
                };
            }

            int beforeCount = document.Items.Count;
            document.Items = document.Items
                .Where(item => item != null && !keys.Contains(BuildKey(item)))
                .ToList();
            // The file is rewritten only when something was actually removed; deleting unknown
            // keys leaves the file and its backup untouched.
            int removed = beforeCount - document.Items.Count;
            if (removed > 0) {
                document.UpdatedAtUtc = DateTime.UtcNow;
                WriteAtomically(document);
            }

            return new SelectionLibraryDeleteResult {
                Removed = removed,
                Total = document.Items.Count,
                DataFilePath = dataFilePath
            };
        }

        private SelectionLibraryDocument Load() {
            if (!File.Exists(dataFilePath)) {
                return new SelectionLibraryDocument();
            }

            try {
                string json = File.ReadAllText(dataFilePath, Encoding.UTF8);
                // The serializer has no length limit here, so files near MaxStoredItems entries
                // still deserialize.
                SelectionLibraryDocument parsed = serializer.Deserialize<SelectionLibraryDocument>(json);
                if (parsed == null) {
                    throw new InvalidDataException("自选商品库内容为空。");
                }
                // Only version 1 is accepted; any other version is reported as unreadable, so
                // newer files are not overwritten.
                if (parsed.SchemaVersion != 1) {
                    throw new InvalidDataException("不支持的自选商品库版本。");
                }
                if (parsed.Items == null) {
                    parsed.Items = new List<SelectionLibraryItem>();
                }
                return parsed;
            } catch (Exception ex) {
                // Every read failure, including a bad schema version, becomes this exception, so
                // Upsert and Delete stop before writing and the unreadable file is left untouched.
                throw new InvalidDataException("现有自选商品库无法读取，程序未覆盖原文件。请检查：" + dataFilePath, ex);
            }
        }

        private void WriteAtomically(SelectionLibraryDocument document) {
            string directory = Path.GetDirectoryName(dataFilePath);
            Directory.CreateDirectory(directory);
            // A unique temp name in the same directory keeps concurrent writers from sharing one
            // temp file, and lets the later move or replace stay on the same volume.
            string temporaryPath = dataFilePath + ".tmp-" + Guid.NewGuid().ToString("N");
            try {
                string json = serializer.Serialize(document);
                File.WriteAllText(temporaryPath, json, new UTF8Encoding(true));

                // On a first save there is no file to replace or back up, so the temp file is
                // simply moved into place and no backup is produced.
                if (!File.Exists(dataFilePath)) {
                    File.Move(temporaryPath, dataFilePath);
                    return;
                }

                try {
                    // File.Replace swaps the temp file into place and moves the old file to the
                    // backup path in one step; the temp file no longer exists afterwards, so the
                    // finally block has nothing to delete.
                    File.Replace(temporaryPath, dataFilePath, backupFilePath, true);
                } catch (PlatformNotSupportedException) {
                    File.Copy(dataFilePath, backupFilePath, true);
                    File.Copy(temporaryPath, dataFilePath, true);
                    File.Delete(temporaryPath);
                }
            } finally {
                if (File.Exists(temporaryPath)) {
                    try { File.Delete(temporaryPath); } catch (Exception ex) {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "SelectionLibraryRepository.cs:199 SelectionLibraryRepository.WriteAtomically");
            }
                }
            }
        }

        /// <summary>
        /// Blank incoming fields keep the stored value, so a partial pick never clears known data;
        /// metrics merge key by key and are never removed.
        /// </summary>
        private static void Merge(SelectionLibraryItem target, SelectionLibraryItem incoming) {
            target.Platform = Prefer(incoming.Platform, target.Platform);
            target.Id = Prefer(incoming.Id, target.Id);
            target.Kind = Prefer(incoming.Kind, target.Kind);
            target.Title = Prefer(incoming.Title, target.Title);
            target.Author = Prefer(incoming.Author, target.Author);
            target.Product = Prefer(incoming.Product, target.Product);
            target.Href = Prefer(incoming.Href, target.Href);
            target.Image = Prefer(incoming.Image, target.Image);
            target.MediaUrl = Prefer(incoming.MediaUrl, target.MediaUrl);
            target.Price = Prefer(incoming.Price, target.Price);
            target.Description = Prefer(incoming.Description, target.Description);
            target.Tracking = Prefer(incoming.Tracking, target.Tracking);
            target.SavedAtUtc = incoming.SavedAtUtc;
            if (target.Metrics == null) {
                target.Metrics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            foreach (KeyValuePair<string, string> pair in (incoming.Metrics ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))) {
                if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value)) {
                    target.Metrics[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// Identity order is id, then link, then title, each prefixed by the platform; for example,
        /// platform "a" with id "7" gives "a|id|7". The same item saved once without an id and
        /// later with one gets two different keys and is stored twice.
        /// </summary>
        private static string BuildKey(SelectionLibraryItem item) {
            // A blank platform maps to "unknown", so items without a platform share one key space.
            string platform = string.IsNullOrWhiteSpace(item.Platform) ? "unknown" : item.Platform.Trim();
            if (!string.IsNullOrWhiteSpace(item.Id)) {
                return platform + "|id|" + item.Id.Trim();
            }
            if (!string.IsNullOrWhiteSpace(item.Href)) {
                return platform + "|url|" + item.Href.Trim();
            }
            return platform + "|title|" + (item.Title ?? string.Empty).Trim();
        }

        private static string Prefer(string primary, string fallback) {
            // A fallback that is null becomes empty, so merged fields are never null.
            return string.IsNullOrWhiteSpace(primary) ? (fallback ?? string.Empty) : primary.Trim();
        }

        private static string Clean(string value) {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }

    /// <summary>
    /// 主程序保存到 UTF-8 JSON 文件中的完整商品库结构。
    /// 商品标题、作者、达人ID、商品链接、短视频链接等字段都是独立属性。
    /// </summary>
    internal sealed class SelectionLibraryDocument {
        public int SchemaVersion { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public List<SelectionLibraryItem> Items { get; set; }

        public SelectionLibraryDocument() {
            SchemaVersion = 1;
            Items = new List<SelectionLibraryItem>();
        }
    }

    internal sealed class SelectionLibraryItem {
        public string Platform { get; set; }
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Title { get; set; }
        public string Author { get; set; }
        public string Product { get; set; }
        public string Href { get; set; }
        public string Image { get; set; }
        public string MediaUrl { get; set; }
        public string Price { get; set; }
        public string Description { get; set; }
        public string Tracking { get; set; }
        public DateTime SavedAtUtc { get; set; }
        public Dictionary<string, string> Metrics { get; set; }

        [System.Web.Script.Serialization.ScriptIgnore]
        public string DisplayKind {
            get {
                if (string.Equals(Kind, "video", StringComparison.OrdinalIgnoreCase)) {
                    return "视频";
                }
                if (string.Equals(Kind, "talent", StringComparison.OrdinalIgnoreCase)) {
                    return "达人";
                }
                if (string.Equals(Kind, "live", StringComparison.OrdinalIgnoreCase)) {
                    return "直播";
                }
                // Any unrecognized or blank Kind is shown as a product.
                return "商品";
            }
        }

        [System.Web.Script.Serialization.ScriptIgnore]
        public string CommissionDisplay {
            get {
                string value;
                return Metrics != null && Metrics.TryGetValue("佣金率", out value) ? value : string.Empty;
            }
        }

        [System.Web.Script.Serialization.ScriptIgnore]
        public string SavedAtDisplay {
            get {
                // An unset time (the default value) shows as empty instead of a year-one date.
                return SavedAtUtc == default(DateTime)
                    ? string.Empty
                    : SavedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        [System.Web.Script.Serialization.ScriptIgnore]
        public string TrackingDisplay {
            get {
                return string.IsNullOrWhiteSpace(Tracking) ? "自选" : Tracking;
            }
        }

        public SelectionLibraryItem() {
            Metrics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    internal sealed class SelectionLibrarySaveResult {
        public int Added { get; set; }
        public int Updated { get; set; }
        public int Total { get; set; }
        public string DataFilePath { get; set; }
        public string BackupFilePath { get; set; }
    }

    internal sealed class SelectionLibraryDeleteResult {
        public int Removed { get; set; }
        public int Total { get; set; }
        public string DataFilePath { get; set; }
    }
}
