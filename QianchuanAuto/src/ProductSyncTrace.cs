/*
 * Appends one tab-separated timing line per product sync stage to product_sync_perf.log under the
 * given folder, written as UTF-8 without BOM.
 */
using System;
using System.IO;
using System.Text;

namespace QianchuanAuto
{
    internal static class ProductSyncTrace
    {
        private static readonly object sync = new object();

        internal static void Write(string root, string shop, string stage, long elapsed, string detail)
        {
            try
            {
                // A process-wide lock keeps lines from concurrent writers from interleaving.
                lock (sync)
                {
                    Directory.CreateDirectory(root);
                    File.AppendAllText(Path.Combine(root, "product_sync_perf.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
                        + (string.IsNullOrEmpty(shop) ? "" : "\tshop=" + SafeShopAlias(shop)) + "\tstage=" + stage
                        + "\telapsedMs=" + elapsed + "\t" + detail + Environment.NewLine,
                        new UTF8Encoding(false));
                }
            }
            catch (Exception ex)
            {
                // A failure to write is passed to the ignored-exception log instead of propagating
                // to the sync.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    ex, "ProductSyncPipeline.cs:136 ProductSyncTrace.Write", null);
            }
        }

        private static string SafeShopAlias(string shop)
        {
            // Only aliases shaped like shop followed by digits are written as-is; any other value
            // is logged as redacted.
            return System.Text.RegularExpressions.Regex.IsMatch(shop ?? "", "^shop\\d+$") ? shop : "redacted";
        }
    }
}
