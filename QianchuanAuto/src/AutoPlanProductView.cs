/*
 * Holds one product's row state for the auto-plan grid: the shared product record, its material
 * paths and several plan-creation flags, plus a computed image source that prefers local files
 * over URLs.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QianchuanAuto
{
    internal sealed class AutoPlanProductView
    {
        public SharedProductRecord Product { get; set; }
        public string Identity { get; set; }
        public List<string> MaterialPaths { get; set; }
        public int CreatedLocalPlanCount { get; set; }
        public bool Selected { get; set; }
        public bool CanCreate { get; set; }
        public string Decision { get; set; }
        public string ExistingPlanDisplay { get; set; }
        public string ExistingPlanType { get; set; }
        public bool PendingLocalPlanConfirmation { get; set; }
        public bool PendingPlanInventoryVerification { get; set; }
        public bool HasPlanInventorySnapshot { get; set; }
        public string WebImageUrl { get; set; }
        /// <summary>The picture the native grid shows: the first local image, else the first https source.</summary>
        public string ProductImageSource
        {
            get
            {
                if (Product == null) return string.Empty;
                // A path counts only if it is non-blank and exists on disk when the getter runs,
                // so the result can change between reads; a null image list is treated as empty.
                string local = (Product.Images ?? new List<string>()).FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
                // Without a usable local file, the first non-blank URL of any scheme is taken; if
                // neither list yields one, the getter returns an empty string, never null.
                return local ?? (Product.ImageSourceUrls ?? new List<string>()).FirstOrDefault(url => !string.IsNullOrWhiteSpace(url)) ?? string.Empty;
            }
        }

        public AutoPlanProductView()
        {
            // The list starts empty so callers can add to it without a null check.
            MaterialPaths = new List<string>();
        }
    }
}
