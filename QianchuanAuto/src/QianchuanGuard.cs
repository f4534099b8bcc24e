/*
 * Decides which product image sources can be trusted as already downloaded. A source counts as
 * verified only when the slot's current file matches the cached record's file for that slot and
 * the cached source URL also matches. NeedsDownload reports whether any source slot lacks a
 * matching verified URL or a usable local file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QianchuanAuto
{
    internal sealed class ProductImageHydrationResult
    {
        public string ProductId, ShopKey, PlatformShopId, Fingerprint;
        public List<string> SourceUrls;
        public List<string> PathsBySlot;
    }

    internal static class ProductImageHydrationPolicy
    {
        internal static List<string> VerifiedSources(SharedProductRecord cached,
            IList<string> sources, string fingerprint, IDictionary<int, string> slots)
        {
            // The result lines up index by index with sources; empty strings mark unverified
            // slots, and a null record leaves all of them empty.
            var verified = Enumerable.Repeat(string.Empty, sources.Count).ToList();
            if (cached == null) return verified;
            var cachedSources = cached.CachedImageSourceUrls ?? new List<string>();
            // A record with no stored source URLs is accepted by fingerprint alone for every slot
            // whose file matches.
            var legacyCache = (cached.ImageSourceUrls == null || cached.ImageSourceUrls.Count == 0)
                && string.Equals(cached.ImageSourceFingerprint, fingerprint, StringComparison.Ordinal);
            for (var i = 0; i < sources.Count; i++)
            {
                string path;
                // Slots are 1-based, so index 0 is slot 1. The path must equal, ignoring case, the
                // cached image whose path names that slot.
                if (!slots.TryGetValue(i + 1, out path) || !string.Equals(path,
                    (cached.Images ?? new List<string>()).FirstOrDefault(value =>
                        DouyinProductImageCompleteness.ImageSlotFromPath(value, -1) == i + 1),
                    StringComparison.OrdinalIgnoreCase)) continue;
                if ((i < cachedSources.Count && string.Equals(cachedSources[i], sources[i], StringComparison.Ordinal))
                    || legacyCache) verified[i] = sources[i];
            }
            return verified;
        }

        internal static bool NeedsDownload(SharedProductRecord product)
        {
            var sources = product.ImageSourceUrls ?? new List<string>();
            var verified = product.CachedImageSourceUrls ?? new List<string>();
            for (var i = 0; i < sources.Count; i++)
            {
                var path = (product.Images ?? new List<string>()).FirstOrDefault(value =>
                    DouyinProductImageCompleteness.ImageSlotFromPath(value, -1) == i + 1);
                // Returns true at the first slot whose verified URL is missing or different or
                // whose file is unusable. Having no sources gives false.
                if (i >= verified.Count || !string.Equals(sources[i], verified[i], StringComparison.Ordinal)
                    || !DouyinProductImageCompleteness.IsUsableLocalImage(path)) return true;
            }
            return false;
        }
    }
}
