/*
 * Keeps session-only changes in a side file next to the main repository, so they can be saved
 * without rewriting the product data. The side file records the main file's stamp as BaseStamp and
 * is applied on read only while that stamp still matches. A full save merges the side file into
 * the main file and deletes it. On application exit, every data folder that used a side file is
 * checkpointed into its main file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    internal static partial class UnifiedShopRepository
    {
        /// <summary>
        /// The shape of the side file. The schema version must be exactly 1 and all three lists
        /// must be present, or reading the file throws.
        /// </summary>
        private sealed class AccountStateDocument
        {
            public int SchemaVersion { get; set; }
            public string BaseStamp { get; set; }
            public DateTime UpdatedAt { get; set; }
            public List<UnifiedShopIdentityRecord> Shops { get; set; }
            public List<UnifiedShopSessionRecord> Sessions { get; set; }
            public List<UnifiedAdvertiserBindingRecord> Advertisers { get; set; }
        }

        private static readonly HashSet<string> StateRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool StateExitRegistered;

        private static string StatePath(string repositoryPath) => repositoryPath + ".account-state-v1.json";

        /// <summary>
        /// Joins the main file's stamp with the side file's stamp, or with "missing" when there is
        /// no side file. A change to either file therefore changes the result. Returns null when
        /// the main file cannot be stamped.
        /// </summary>
        private static string RepositoryStateStamp(string path)
        {
            string repository = MetadataFileStamp(path);
            return repository == null ? null : repository + "|" + (MetadataFileStamp(StatePath(path)) ?? "missing");
        }

        private static AccountStateDocument ReadAccountState(string path)
        {
            string statePath = StatePath(path);
            if (!File.Exists(statePath)) return null;
            var document = Json().Deserialize<AccountStateDocument>(File.ReadAllText(statePath, Encoding.UTF8));
            if (document == null || document.SchemaVersion != 1 || string.IsNullOrEmpty(document.BaseStamp)
                || document.Shops == null || document.Sessions == null || document.Advertisers == null)
                throw new InvalidDataException("账号状态保存记录无效，已保留原文件，请联系支持。");
            // A side file written against a different version of the main file is stale and is
            // ignored.
            if (document.BaseStamp != MetadataFileStamp(path)) return null;
            TrackAccountState(Path.GetDirectoryName(path));
            return document;
        }

        private static void ApplyAccountState(string path, UnifiedShopRepositoryDocument document)
        {
            var state = ReadAccountState(path);
            if (state == null) return;
            document.Shops = state.Shops;
            document.Sessions = state.Sessions;
            document.Advertisers = state.Advertisers;
            document.UpdatedAt = state.UpdatedAt;
        }

        /// <summary>
        /// Writes the side file through an exclusively created temp file that is flushed to disk.
        /// It swaps the temp file in only if neither file changed since the snapshot stamp. The
        /// cache is then refreshed with the new combined stamp and the preserved products JSON.
        /// </summary>
        private static void SaveAccountState(string dataRoot, UnifiedShopRepositoryDocument document)
        {
            string path = RepositoryPath(dataRoot);
            string statePath = StatePath(path);
            string temp = statePath + ".tmp." + Guid.NewGuid().ToString("N");
            var state = new AccountStateDocument
            {
                SchemaVersion = 1, BaseStamp = MetadataFileStamp(path), UpdatedAt = document.UpdatedAt,
                Shops = document.Shops, Sessions = document.Sessions, Advertisers = document.Advertisers
            };
            if (state.BaseStamp == null) throw new IOException("店铺资料库不可读取，账号状态未保存。");
            byte[] bytes = Encoding.UTF8.GetBytes(Json().Serialize(state));
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (RepositoryStateStamp(path) != document.PreservedProductsStamp) throw new IOException("店铺资料库已由其他操作更新，请重试保存账号状态。");
                if (File.Exists(statePath)) File.Replace(temp, statePath, null, true); else File.Move(temp, statePath);
                var metadata = SnapshotMetadata(document, RepositoryStateStamp(path), document.PreservedProductsJson);
                CacheMetadata(Path.GetFullPath(path), metadata);
                TrackAccountState(dataRoot);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Registers the folder and hooks ApplicationExit once. The handler checkpoints every
        /// registered folder under SyncRoot and logs failures instead of throwing.
        /// </summary>
        private static void TrackAccountState(string dataRoot)
        {
            StateRoots.Add(Path.GetFullPath(dataRoot));
            if (StateExitRegistered) return;
            StateExitRegistered = true;
            Application.ApplicationExit += delegate
            {
                lock (SyncRoot)
                {
                    foreach (string root in StateRoots)
                    {
                        try { CheckpointAccountState(root); }
                        catch (Exception ignored) { IgnoredExceptionLog.Write(ignored, "UnifiedShopRepository.AccountStateCheckpoint"); }
                    }
                }
            };
        }

        /// <summary>
        /// Merges a current side file into the main file by reading the overlaid document and
        /// saving it in full, which deletes the side file. A missing or stale side file means there
        /// is nothing to merge. An unreadable main file throws and leaves both files in place.
        /// </summary>
        internal static void CheckpointAccountState(string dataRoot)
        {
            lock (SyncRoot)
            {
                string path = RepositoryPath(dataRoot);
                if (!File.Exists(StatePath(path))) return;
                if (ReadAccountState(path) == null) return;
                var document = ReadDocument(path);
                if (document == null) throw new InvalidDataException("资料库无法合并，原记录已保留。");
                SaveDocument(dataRoot, document);
            }
        }
    }
}
