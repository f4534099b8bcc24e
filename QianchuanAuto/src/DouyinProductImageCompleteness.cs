/*
 * Rebuilds a product's main-image list, up to five numbered slots, from local image files found in
 * catalog records that share its product id. Candidate files are filtered by existence, name, size
 * and decoded dimensions. Each file gets a slot from its name or its list position. Records are
 * ranked by how closely their shop, shop key or session matches, and the best-ranked record claims
 * each slot first. CompleteFromCatalogHistory drives the process for each visible record: the
 * record's own files overlay the gathered cache, and the result replaces its Images list in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace QianchuanAuto
{
    internal static class DouyinProductImageCompleteness
    {
        /// <summary>
        /// Slots are numbered 1 to MaximumMainImageCount. Only the first five entries of any image
        /// list are considered.
        /// </summary>
        internal const int MaximumMainImageCount = 5;

        internal static bool IsUsableLocalImage(string path)
        {
            // A file name containing "placeholder" in any letter case is rejected before the file
            // is opened.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            if (Path.GetFileName(path).IndexOf("placeholder", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            try
            {
                var info = new FileInfo(path);
                // Files under 512 bytes, images smaller than 32 pixels in either dimension, and
                // anything that throws while opening or decoding all return false. Every call
                // decodes the file again.
                if (info.Length < 512) return false;
                using (var image = Image.FromFile(path)) return image.Width >= 32 && image.Height >= 32;
            }
            catch { return false; }
        }

        internal static int ImageSlotFromPath(string path, int fallbackSlot)
        {
            string name = Path.GetFileNameWithoutExtension(path ?? string.Empty) ?? string.Empty;
            // The match is unanchored and case-insensitive: "image" or "main", an optional "_" or
            // "-", skipped leading zeros, then digits. "main_03" gives slot 3. "image_000" parses
            // as 0, which is out of range, so the fallback applies.
            var match = Regex.Match(name, @"(?:image|main)[_-]?0*(?<slot>\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            int parsed;
            if (match.Success && int.TryParse(
                match.Groups["slot"].Value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out parsed) &&
                parsed >= 1 && parsed <= MaximumMainImageCount) return parsed;
            // A parsed slot outside 1 to 5, a failed parse, or no match all fall back to the
            // position-based slot. That fallback is itself -1 when out of range.
            return fallbackSlot >= 1 && fallbackSlot <= MaximumMainImageCount ? fallbackSlot : -1;
        }

        internal static Dictionary<int, string> BuildFallbackSlots(
            IEnumerable<SharedProductRecord> records,
            string productId,
            string preferredPlatformShopId,
            string preferredShopKey,
            string preferredSessionSlot)
        {
            var result = new Dictionary<int, string>();
            if (records == null || string.IsNullOrWhiteSpace(productId)) return result;
            // Ids match case-insensitively. Records are ordered by affinity (0 is best), then by
            // the number of usable images, then by the most recent LastProductSyncAt, then by
            // UpdatedAt.
            var matches = records
                .Where(record => record != null && string.Equals(record.Id, productId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(record => ImageRecordAffinity(
                    record,
                    preferredPlatformShopId,
                    preferredShopKey,
                    preferredSessionSlot))
                .ThenByDescending(record => (record.Images ?? new List<string>()).Count(IsUsableLocalImage))
                .ThenByDescending(record => record.LastProductSyncAt)
                .ThenByDescending(record => record.UpdatedAt)
                .ToList();
            foreach (SharedProductRecord record in matches)
            {
                List<string> images = record.Images ?? new List<string>();
                for (int index = 0; index < images.Count && index < MaximumMainImageCount; index++)
                {
                    string path = images[index];
                    if (!IsUsableLocalImage(path)) continue;
                    int slot = ImageSlotFromPath(path, index + 1);
                    // Only the first usable file found for a slot is kept, so higher-ranked
                    // records win. For example, if record A ranks first with "main_2" and record B
                    // has "main_1" at position 0, the result is {2: A's file, 1: B's file}.
                    if (slot >= 1 && !result.ContainsKey(slot)) result[slot] = path;
                }
            }
            return result;
        }

        /// <summary>
        /// Cached files are placed first, then usable fresh entries overwrite their slots (list
        /// index i is slot i+1).
        /// </summary>
        internal static List<string> MergeFreshAndCachedSlots(
            IList<string> freshImagesBySlot,
            IDictionary<int, string> cachedSlots,
            int reportedImageCount)
        {
            var collected = new Dictionary<int, string>();
            if (cachedSlots != null)
                foreach (var pair in cachedSlots)
                    if (pair.Key >= 1 && pair.Key <= MaximumMainImageCount && IsUsableLocalImage(pair.Value))
                        collected[pair.Key] = pair.Value;
            if (freshImagesBySlot != null)
                for (int index = 0; index < freshImagesBySlot.Count && index < MaximumMainImageCount; index++)
                    if (IsUsableLocalImage(freshImagesBySlot[index])) collected[index + 1] = freshImagesBySlot[index];
            // The target never drops below the highest filled slot, so every collected path is
            // emitted. Slots are walked in order and gaps are skipped, which compacts the output.
            // For example, cached {1, 3} plus fresh ["", x] collects slots 1, 2 and 3 and returns
            // three paths.
            int reportedCap = collected.Count == 0 ? 0 : collected.Keys.Max();
            int target = Math.Min(
                MaximumMainImageCount,
                Math.Max(Math.Max(0, reportedImageCount), reportedCap));
            var paths = new List<string>();
            for (int slot = 1; slot <= target; slot++)
                if (collected.TryGetValue(slot, out string path) && IsUsableLocalImage(path)) paths.Add(path);
            return paths;
        }

        internal static void CompleteFromCatalogHistory(
            IEnumerable<SharedProductRecord> visibleRecords,
            IEnumerable<SharedProductRecord> allRecords)
        {
            // If either sequence is null, the method does nothing. allRecords is materialized once
            // because BuildFallbackSlots enumerates it again for every visible record.
            if (visibleRecords == null || allRecords == null) return;
            var allList = allRecords.Where(record => record != null).ToList();
            foreach (SharedProductRecord record in visibleRecords.Where(candidate => candidate != null))
            {
                var cached = BuildFallbackSlots(
                    allList,
                    record.Id,
                    record.PlatformShopId,
                    record.ShopKey,
                    record.SessionSlot);
                // Records with no usable cached image anywhere keep their current Images
                // untouched.
                if (cached.Count == 0) continue;
                // Unfilled positions stay as empty strings, which fail the usability check, so
                // they never overwrite a cached slot.
                var fresh = new List<string>(Enumerable.Repeat(string.Empty, MaximumMainImageCount));
                var exact = BuildFallbackSlots(
                    new[] { record },
                    record.Id,
                    record.PlatformShopId,
                    record.ShopKey,
                    record.SessionSlot);
                // Writing the record's own files into the fresh array lets them win their slots
                // over files from other records.
                foreach (var pair in exact) if (pair.Key >= 1 && pair.Key <= MaximumMainImageCount) fresh[pair.Key - 1] = pair.Value;
                List<string> merged = MergeFreshAndCachedSlots(fresh, cached, cached.Keys.Max());
                // The list is replaced only when at least one usable path results, so a record is
                // never left with an empty list by this pass.
                if (merged.Count > 0) record.Images = merged;
            }
        }

        /// <summary>
        /// Lower means a closer match. A blank preference never matches, and a null record ranks
        /// last at 4.
        /// </summary>
        private static int ImageRecordAffinity(
            SharedProductRecord record,
            string preferredPlatformShopId,
            string preferredShopKey,
            string preferredSessionSlot)
        {
            if (record == null) return 4;
            if (!string.IsNullOrWhiteSpace(preferredPlatformShopId)
                && string.Equals(record.PlatformShopId, preferredPlatformShopId, StringComparison.OrdinalIgnoreCase))
                return 0;
            if (!string.IsNullOrWhiteSpace(preferredShopKey)
                && string.Equals(record.ShopKey, preferredShopKey, StringComparison.OrdinalIgnoreCase))
                return 1;
            if (!string.IsNullOrWhiteSpace(preferredSessionSlot)
                && string.Equals(record.SessionSlot, preferredSessionSlot, StringComparison.OrdinalIgnoreCase))
                return 2;
            return 3;
        }
    }
}
