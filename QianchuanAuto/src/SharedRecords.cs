/*
 * Plain data records for shops and products shared between sync components. The image-completion
 * and incremental-sync policies read product ids, the shop, shop-key and session fields, image
 * lists, fingerprints and timestamps from them. The only behaviour is a constructor that creates
 * every product list.
 */
using System;
using System.Collections.Generic;

namespace QianchuanAuto
{
    /// <summary>
    /// Shop-level snapshot with no behaviour. DateTime fields stay at default(DateTime) until
    /// assigned.
    /// </summary>
    internal sealed class SharedShopRecord
    {
        public string PlatformShopId { get; set; }
        public string ShopKey { get; set; }
        public string SessionSlot { get; set; }
        public string ShopName { get; set; }
        public DateTime LastSyncAt { get; set; }
        public DateTime LastProductSyncAt { get; set; }
        public string ProductSyncStatus { get; set; }
        public int ProductCount { get; set; }
    }

    internal sealed class SharedProductRecord
    {
        public string QianchuanCatalogScope { get; set; }
        public bool AutoPlanDouyinFallback { get; set; }
        public bool QianchuanCanDeliver { get; set; }
        public bool QianchuanStockKnown { get; set; }
        public int Index { get; set; }
        /// <summary>
        /// PlatformShopId, ShopKey and SessionSlot rank cached image sources in that order of
        /// preference when images are completed. Id is matched ignoring letter case.
        /// </summary>
        public string PlatformShopId { get; set; }
        public string ShopKey { get; set; }
        public string SessionSlot { get; set; }
        public string ShopName { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Price { get; set; }
        public string Category { get; set; }
        public string PlatformCategoryId { get; set; }
        public string PlatformCategoryName { get; set; }
        public string Status { get; set; }
        public int Sales { get; set; }
        public int Stock { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime LastProductSyncAt { get; set; }
        public string ProductSyncStatus { get; set; }
        public string SourceUrl { get; set; }
        public string SyncFingerprint { get; set; }
        /// <summary>
        /// ChooseImageCache compares this field exactly, as ordinal text, against a freshly
        /// computed fingerprint.
        /// </summary>
        public string ImageSourceFingerprint { get; set; }
        public List<string> ImageSourceUrls { get; set; }
        public List<string> CachedImageSourceUrls { get; set; }
        /// <summary>
        /// Holds local file paths in slot order. CompleteFromCatalogHistory replaces the whole list
        /// rather than editing it.
        /// </summary>
        public List<string> Images { get; set; }
        public List<string> DetailImages { get; set; }
        public List<string> Skus { get; set; }
        public List<string> SellingPoints { get; set; }

        /// <summary>
        /// Every list starts empty and non-null. The setters are public, though, so a caller can
        /// still assign null, and the image code guards Images with a fallback for that case.
        /// </summary>
        public SharedProductRecord()
        {
            ImageSourceUrls = new List<string>();
            CachedImageSourceUrls = new List<string>();
            Images = new List<string>();
            DetailImages = new List<string>();
            Skus = new List<string>();
            SellingPoints = new List<string>();
        }
    }
}
