/*
 * Appends one timestamped, single-line entry per call to the update log, and a static lock keeps
 * concurrent writers from interleaving.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
namespace QianchuanAuto
{
    internal static class DorberelUpdateLog
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// The path comes from the acceptance override when that is non-null, otherwise from a
        /// per-user LocalApplicationData folder named after the brand's storage vendor and product.
        /// It is fixed once, when the class initialises.
        /// </summary>
        private static readonly string LogPath = ElleLix.LocalUpdateAcceptance.LogPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandRuntime.StorageVendor, BrandRuntime.StorageProduct, "Updates", "update.log");
        internal static void Write(string value)
        {
            try
            {
                lock (Sync)
                {
                    string directory = Path.GetDirectoryName(LogPath);
                    if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                    // Carriage returns and newlines become spaces so each entry stays on one line.
                    // A tab separates the local-time stamp from the text, and null is written as
                    // empty text.
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "\t" + (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ") + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch (Exception ex)
            {
                // Any failure is caught and passed to the ignored-exception log with a callback
                // that records the operation and the exception type through this same method.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "DorberelAutoUpdate.cs:2169 DorberelUpdateLog.Write", delegate(string operation, Exception error) { Write(operation + " " + error.GetType().FullName); });
            }
        }
    }
}
