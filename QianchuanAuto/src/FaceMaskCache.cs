/*
 * Hands out one session folder per cache root for face-mask cache files and clears out leftover
 * ones. Session canonicalises the root, refuses reparse-point ancestors, sweeps each session-*
 * folder through TryRemove, then returns the folder recorded for that root or creates one holding
 * a .owner marker and an exclusively opened .lease file. Those lease streams stay open in pins, so
 * a later sweep cannot lock a live session's lease and skips it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Web;
using System.Runtime.ExceptionServices;
namespace QianchuanAuto
{
    internal static class FaceMaskCache
    {
        /// <summary>
        /// 4 GiB: 4 × 1024 × 1024 × 1024 = 4,294,967,296 bytes.
        /// </summary>
        internal const long LimitBytes = 4L * 1024L * 1024L * 1024L;
        private const string Marker = "face-mask-session-v1";
        private static readonly Dictionary<string, string> sessions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<FileStream> pins = new List<FileStream>();
        private static bool Plain(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0; }
        /// <summary>
        /// Checks the path and each existing ancestor up to the volume root; missing levels are
        /// skipped, and any reparse point throws IOException.
        /// </summary>
        private static void CheckParents(string path) { for (var d = new DirectoryInfo(Path.GetFullPath(path)); d != null; d = d.Parent) if (d.Exists && !Plain(d.FullName)) throw new IOException("遮挡缓存不能使用目录链接，请更换缓存目录"); }
        internal static string Session(string root)
        {
            lock (sessions)
            {
                root = Path.GetFullPath(root); CheckParents(root); Directory.CreateDirectory(root);
                // The sweep runs on every call, before the cache lookup; this process's live
                // folder survives because its lease is held open.
                foreach (var stale in Directory.GetDirectories(root, "session-*")) TryRemove(stale);
                string cached;
                if (sessions.TryGetValue(root, out cached)) return cached;
                var folder = Path.Combine(root, "session-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
                // CreateNew with FileShare.None keeps this lease locked for as long as the stream
                // stays in pins.
                var pin = new FileStream(Path.Combine(folder, ".lease"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                try { File.WriteAllText(Path.Combine(folder, ".owner"), Marker); pins.Add(pin); sessions.Add(root, folder); }
                catch { pin.Dispose(); throw; }
                return folder;
            }
        }
        internal static bool TryRemove(string folder)
        {
            try
            {
                CheckParents(folder); if (!Regex.IsMatch(Path.GetFileName(folder), "^session-[0-9a-f]{32}$")) return false;
                var owner = Path.Combine(folder, ".owner"); var lease = Path.Combine(folder, ".lease");
                // Folders with subdirectories, or with missing, linked or mismatched marker files,
                // are left untouched.
                if (!File.Exists(owner) || !File.Exists(lease) || !Plain(owner) || !Plain(lease) || File.ReadAllText(owner) != Marker || Directory.GetDirectories(folder).Length != 0) return false;
                var files = Directory.GetFiles(folder);
                // Example of an accepted name: 64 hex digits followed by .mp4.partial.mp4.new; any
                // other name blocks removal.
                foreach (var f in files) { var n = Path.GetFileName(f); if (!Plain(f) || (n != ".owner" && n != ".lease" && !Regex.IsMatch(n, "^[0-9a-f]{64}\\.(faces\\.json(\\.jsonl)?|mp4(\\.partial\\.mp4|\\.ffmpeg\\.log)?|result\\.json)(\\.new)?$"))) return false; }
                // Nothing is deleted unless this exclusive open of the lease succeeds, and it
                // throws IOException while another stream holds the lease.
                using (var locked = new FileStream(lease, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { foreach (var f in files) if (f != owner && f != lease) File.Delete(f); }
                File.Delete(owner); File.Delete(lease); Directory.Delete(folder, false); return true;
            }
            catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
    }
}
