/*
 * Picks up to five de-duplicated product image URLs out of a loosely typed product dictionary, and
 * defines plain record types for a shop repository document and for AI graphic rule configuration
 * and classification. ExtractReferenceImageUrls reads sources in a fixed priority order and passes
 * each value to AddValue or AddNamedImageValues, which clean URLs with NormalizeUrl and drop
 * repeats by ImageIdentity. All helpers share one result list and one identity set, and each
 * returns as soon as the result reaches the cap. The record types only hold data; two of them
 * build their lists in the constructor so callers can append at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;

namespace QianchuanAuto
{
    internal static class DouyinProductImageUrlExtractor
    {
        /// <summary>
        /// Root-level keys read in this order. Each value may be a string, a list or a nested
        /// dictionary, so the order sets which gallery images come first.
        /// </summary>
        private static readonly string[] DirectMainImageKeys = new string[]
        {
            "pics", "main_pics", "main_pics_11", "main_pics_34",
            "product_pics", "image_list", "images"
        };

        /// <summary>
        /// Keys treated as holding an image inside nested dictionaries, tried in this order;
        /// AddNamedImageValues also skips them in its generic walk so they are not visited twice.
        /// </summary>
        private static readonly string[] SingleImageKeys = new string[]
        {
            "url", "urls", "img", "image", "image_url", "pic", "pic_url",
            "cover", "cover_url", "sku_image", "sku_image_url"
        };

        /// <summary>
        /// Returns cleaned http(s) URLs in the order they are found, with no two sharing an image
        /// identity; a null product gives an empty list, and every source after the gallery is
        /// reached only while the cap is unmet.
        /// </summary>
        internal static List<string> ExtractReferenceImageUrls(Dictionary<string, object> product, int maximumCount = 5)
        {
            var result = new List<string>();
            // Identities are compared ignoring case, so two URLs whose identities differ only in
            // case count as one image.
            var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The cap is clamped to 1..5, so 0 becomes 1 and 10 becomes 5.
            maximumCount = Math.Max(1, Math.Min(5, maximumCount));
            if (product == null) return result;

            // Keep the product's master gallery order.
            foreach (string key in DirectMainImageKeys)
            {
                AddValue(Value(product, key), result, identities, maximumCount, true);
                if (result.Count >= maximumCount) return result;
            }

            // "img" is also a SingleImageKeys entry, but at the root it is read here on its own,
            // after all the gallery keys.
            AddValue(Value(product, "img"), result, identities, maximumCount, true);
            if (result.Count >= maximumCount) return result;

            // Draft materials add only entries whose key names suggest an image; see
            // AddDraftProductMaterials.
            AddDraftProductMaterials(Value(product, "draft_material"), result, identities, maximumCount);
            if (result.Count >= maximumCount) return result;

            AddProductMaterialMap(Value(product, "product_material_map"), result, identities, maximumCount);
            if (result.Count >= maximumCount) return result;

            // SKU covers and detail images are useful supplementary identity
            // evidence, but they never replace the authoritative master images.
            AddNamedImageValues(Value(product, "skus"), result, identities, maximumCount);
            AddNamedImageValues(Value(product, "sku_list"), result, identities, maximumCount);
            AddNamedImageValues(Value(product, "specs"), result, identities, maximumCount);
            return result;
        }

        /// <summary>
        /// Builds the key used for de-duplication, so resized or re-hosted copies of one image
        /// collapse into one entry; an input that NormalizeUrl rejects gives an empty identity,
        /// which AddValue never adds.
        /// </summary>
        internal static string ImageIdentity(string rawUrl)
        {
            string url = NormalizeUrl(rawUrl);
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            // A content hash after an image extension, such as "a.png_m_00ff00ff00ff00ff/", gives
            // the identity "content:00ff00ff00ff00ff", so the same content on different paths
            // matches.
            Match revision = Regex.Match(
                url, @"(?:jpeg|jpg|png|webp|heic)_m_(?<hash>[0-9a-f]{16,64})(?:_|/|$)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (revision.Success)
                return "content:" + revision.Groups["hash"].Value.ToLowerInvariant();
            try
            {
                var uri = new Uri(url);
                string path = (uri.AbsolutePath ?? string.Empty).ToLowerInvariant();
                // Drops the "~tplv..." suffix of the last path segment and the host and query, so
                // "/obj/abc~tplv-resize.jpeg" on any host becomes "/obj/abc".
                path = Regex.Replace(path, @"~tplv[^/]*$", string.Empty, RegexOptions.IgnoreCase);
                return string.IsNullOrWhiteSpace(path) ? url.ToLowerInvariant() : path;
            }
            catch
            {
                string fallback = url.Split('?')[0];
                fallback = Regex.Replace(fallback, @"~tplv.*$", string.Empty, RegexOptions.IgnoreCase);
                return fallback.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Walks the draft material dictionary in its enumeration order and takes only entries
        /// whose key contains "white", "main", "pic" or "image" in any case; for example
        /// "white_bg_pic" is used and "video" is not.
        /// </summary>
        private static void AddDraftProductMaterials(object value, List<string> result, HashSet<string> identities, int maximumCount)
        {
            var root = AsDictionary(value);
            if (root == null) return;
            foreach (var pair in root)
            {
                string key = pair.Key ?? string.Empty;
                if (key.IndexOf("white", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    key.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    key.IndexOf("pic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    key.IndexOf("image", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AddNamedImageValues(pair.Value, result, identities, maximumCount);
                    if (result.Count >= maximumCount) return;
                }
            }
        }

        /// <summary>
        /// Each map value that is a dictionary is a candidate; its "urls", "url" and "resource_ids"
        /// are added in that order.
        /// </summary>
        private static void AddProductMaterialMap(object value, List<string> result, HashSet<string> identities, int maximumCount)
        {
            var map = AsDictionary(value);
            if (map == null) return;
            foreach (object candidateObject in map.Values)
            {
                var candidate = AsDictionary(candidateObject);
                if (candidate == null) continue;
                // Convert.ToString turns a numeric 1 and the string "1" into the same text, so
                // both pass; a missing or blank media_type also passes, and any other value skips
                // the candidate.
                string type = Convert.ToString(Value(candidate, "media_type"), CultureInfo.InvariantCulture) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(type) && type != "1") continue;
                AddValue(Value(candidate, "urls"), result, identities, maximumCount, true);
                AddValue(Value(candidate, "url"), result, identities, maximumCount, true);
                // Resource ids are kept only if NormalizeUrl accepts them as absolute http(s)
                // URLs.
                AddValue(Value(candidate, "resource_ids"), result, identities, maximumCount, true);
                if (result.Count >= maximumCount) return;
            }
        }

        /// <summary>
        /// Searches a nested structure for images: in a dictionary it first tries SingleImageKeys
        /// in order, then recurses into every other key; in a list it recurses into each item.
        /// </summary>
        private static void AddNamedImageValues(object value, List<string> result, HashSet<string> identities, int maximumCount)
        {
            // This helper never adds a string it is given directly, so plain text fields such as
            // names in a SKU are ignored; only strings found under SingleImageKeys are added,
            // through AddValue.
            if (value == null || result.Count >= maximumCount) return;
            var dict = AsDictionary(value);
            if (dict != null)
            {
                foreach (string key in SingleImageKeys)
                {
                    AddValue(Value(dict, key), result, identities, maximumCount, true);
                    if (result.Count >= maximumCount) return;
                }
                foreach (var pair in dict)
                {
                    // Keys already tried in the loop above are skipped here.
                    if (SingleImageKeys.Any(key => string.Equals(key, pair.Key, StringComparison.OrdinalIgnoreCase))) continue;
                    AddNamedImageValues(pair.Value, result, identities, maximumCount);
                    if (result.Count >= maximumCount) return;
                }
                return;
            }

            var list = value as System.Collections.IEnumerable;
            // A string is also IEnumerable of char, so it is excluded here; otherwise it would be
            // walked one character at a time.
            if (list == null || value is string) return;
            foreach (object item in list)
            {
                AddNamedImageValues(item, result, identities, maximumCount);
                if (result.Count >= maximumCount) return;
            }
        }

        /// <summary>
        /// Adds a string after cleaning it, and only when both the URL and its identity are
        /// non-blank and the identity is new. Dictionaries are searched only under SingleImageKeys,
        /// with their other keys ignored, and list items are handled one by one. With recurse
        /// false, anything other than a string is ignored.
        /// </summary>
        private static void AddValue(
            object value,
            List<string> result,
            HashSet<string> identities,
            int maximumCount,
            bool recurse)
        {
            // Stops at once when the cap is reached, which is why callers can make several calls
            // in a row and check the count only afterward.
            if (value == null || result.Count >= maximumCount) return;
            var text = value as string;
            if (text != null)
            {
                string url = NormalizeUrl(text);
                string identity = ImageIdentity(url);
                if (!string.IsNullOrWhiteSpace(url) &&
                    !string.IsNullOrWhiteSpace(identity) &&
                    identities.Add(identity))
                    result.Add(url);
                return;
            }
            if (!recurse) return;

            var dict = AsDictionary(value);
            if (dict != null)
            {
                foreach (string key in SingleImageKeys)
                {
                    AddValue(Value(dict, key), result, identities, maximumCount, true);
                    if (result.Count >= maximumCount) break;
                }
                return;
            }

            var list = value as System.Collections.IEnumerable;
            if (list == null) return;
            foreach (object item in list)
            {
                AddValue(item, result, identities, maximumCount, true);
                if (result.Count >= maximumCount) break;
            }
        }

        /// <summary>
        /// A Dictionary&lt;string, object&gt; is returned as it is, with its own key comparer, so
        /// Value must also scan for case-insensitive matches. Any other IDictionary&lt;string,
        /// object&gt; is copied into a new dictionary that ignores key case. Anything else gives
        /// null.
        /// </summary>
        private static Dictionary<string, object> AsDictionary(object value)
        {
            var typed = value as Dictionary<string, object>;
            if (typed != null) return typed;
            var generic = value as System.Collections.Generic.IDictionary<string, object>;
            if (generic != null)
                return generic.ToDictionary(
                    pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            return null;
        }

        /// <summary>
        /// Tries an exact lookup first, then a case-insensitive scan, so "Pics" finds "pics" even
        /// in a case-sensitive dictionary; the first match in enumeration order wins, and a null
        /// dictionary or blank key gives null.
        /// </summary>
        private static object Value(Dictionary<string, object> dict, string key)
        {
            if (dict == null || string.IsNullOrWhiteSpace(key)) return null;
            object value;
            if (dict.TryGetValue(key, out value)) return value;
            foreach (var pair in dict)
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                    return pair.Value;
            return null;
        }

        private static string NormalizeUrl(string rawUrl)
        {
            string url = (rawUrl ?? string.Empty).Trim().Replace("\\/", "/");
            if (url.StartsWith("//", StringComparison.Ordinal)) url = "https:" + url;
            Uri uri;
            // Anything that is not an absolute http or https URL becomes an empty string, which
            // callers treat as "no image".
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
                 !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)))
                return string.Empty;
            string lower = url.ToLowerInvariant();
            // URLs containing "placeholder", "default-avatar" or "sprite", or ending in ".svg",
            // are rejected in any case; accepted URLs are returned with their original case.
            if (lower.Contains("placeholder") || lower.Contains("default-avatar") ||
                lower.Contains("sprite") || lower.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            return url;
        }
    }

    /// <summary>
    /// Root of the shop repository, holding shop, session, advertiser-binding and product lists
    /// that the constructor creates empty; the three preserved/metadata members are internal
    /// fields, not public properties like the rest.
    /// </summary>
    internal sealed class UnifiedShopRepositoryDocument
    {
        public int SchemaVersion { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string MigrationSource { get; set; }
        internal string PreservedProductsJson;
        internal string PreservedProductsStamp;
        internal bool MetadataOnlyUpdate;
        public List<UnifiedShopIdentityRecord> Shops { get; set; }
        public List<UnifiedShopSessionRecord> Sessions { get; set; }
        public List<UnifiedAdvertiserBindingRecord> Advertisers { get; set; }
        public List<SharedProductRecord> Products { get; set; }

        public UnifiedShopRepositoryDocument()
        {
            // A new document starts at schema version 1.
            SchemaVersion = 1;
            Shops = new List<UnifiedShopIdentityRecord>();
            Sessions = new List<UnifiedShopSessionRecord>();
            Advertisers = new List<UnifiedAdvertiserBindingRecord>();
            Products = new List<SharedProductRecord>();
        }
    }

    internal sealed class UnifiedShopIdentityRecord
    {
        public string ShopId { get; set; }
        public string ShopKey { get; set; }
        public string ShopName { get; set; }
        public string PreferredSessionSlot { get; set; }
        public bool IsActive { get; set; }
        public DateTime LastIdentityVerifiedAt { get; set; }
        public DateTime LastProductSyncAt { get; set; }
        public string ProductSyncStatus { get; set; }
        public int ProductCount { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// One stored login session and its confirmed shop identity; no constructor sets values, so
    /// each unset DateTime stays DateTime.MinValue and each string stays null.
    /// </summary>
    internal sealed class UnifiedShopSessionRecord
    {
        public string PersistentSessionId { get; set; }
        public string SessionSlot { get; set; }
        public string WebViewProfileKey { get; set; }
        public string DisplayName { get; set; }
        public string LoginMode { get; set; }
        public bool IsActive { get; set; }
        public string ShopId { get; set; }
        public string ShopName { get; set; }
        public bool HasTrustedShopIdentity { get; set; }
        public bool ShopIdentityApiSuccess { get; set; }
        public DateTime LastIdentityVerifiedAt { get; set; }
        public string LastIdentityVerificationSource { get; set; }
        public bool LoginExpiredDetected { get; set; }
        public string LoginState { get; set; }
        public string LastConfirmedLoginState { get; set; }
        public DateTime LastConfirmedLoginStateAt { get; set; }
        public string LastConfirmedLoginReason { get; set; }
        public string OfficialOAuthInstallationId { get; set; }
        public string OfficialOAuthDeviceTokenProtected { get; set; }
        public DateTime OfficialOAuthLastVerifiedAt { get; set; }
        public string OfficialAdvertiserId { get; set; }
        public string OfficialAdvertiserName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime RetiredAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Links a shop and a session to an advertiser; BindingConfirmed defaults to false until it is
    /// set.
    /// </summary>
    internal sealed class UnifiedAdvertiserBindingRecord
    {
        public string ShopId { get; set; }
        public string PersistentSessionId { get; set; }
        public string SessionSlot { get; set; }
        public string AdvertiserIdProtected { get; set; }
        public string AdvertiserName { get; set; }
        public bool BindingConfirmed { get; set; }
        public string BindingSource { get; set; }
        public DateTime BindingConfirmedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// One image or video template rule; RequiredVariables and AllowedAspectRatios stay null unless
    /// assigned, since this type has no constructor.
    /// </summary>
    internal sealed class AiGraphicTemplateRule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Prompt { get; set; }
        public List<string> RequiredVariables { get; set; }
        public List<string> AllowedAspectRatios { get; set; }
        public string TextPolicy { get; set; }
        public bool RequiresMultiAngle { get; set; }
        public bool RequiresVerifiedFacts { get; set; }
        public bool TextOverlayPreferred { get; set; }
        public bool Enabled { get; set; }
    }

    internal sealed class AiGraphicMarketingModeRule
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<string> RequiredFacts { get; set; }
        public List<string> ImageTemplates { get; set; }
        public List<string> VideoTemplates { get; set; }
    }

    /// <summary>
    /// A category rule matched by its Keywords; like the other rule types, its lists are null until
    /// set.
    /// </summary>
    internal sealed class AiGraphicCategoryRule
    {
        public string Primary { get; set; }
        public string Secondary { get; set; }
        public List<string> Keywords { get; set; }
        public List<string> RequiredAttributes { get; set; }
        public List<string> OptionalAttributes { get; set; }
        public List<string> Goals { get; set; }
        public List<string> Scenes { get; set; }
        public List<string> Styles { get; set; }
        public List<string> ImageTemplates { get; set; }
        public List<string> VideoTemplates { get; set; }
        public List<string> IdentityConstraints { get; set; }
        public List<string> NegativeConstraints { get; set; }
        public List<string> ComplianceRules { get; set; }
        public bool Enabled { get; set; }
        public bool SupportsImage { get; set; }
        public bool SupportsVideo { get; set; }
        public bool AllowParameterGraphic { get; set; }
        public bool AllowBeforeAfter { get; set; }
        public bool RequiresUserConfirmation { get; set; }
    }

    /// <summary>
    /// Full rule set; Fallback holds the rule used when no category applies, and every list here
    /// may be null after plain construction.
    /// </summary>
    internal sealed class AiGraphicRuleConfiguration
    {
        public string Version { get; set; }
        public List<string> Goals { get; set; }
        public List<string> Styles { get; set; }
        public List<AiGraphicTemplateRule> ImageTemplates { get; set; }
        public List<AiGraphicTemplateRule> VideoTemplates { get; set; }
        public List<AiGraphicCategoryRule> Categories { get; set; }
        public List<AiGraphicMarketingModeRule> MarketingModes { get; set; }
        public AiGraphicCategoryRule Fallback { get; set; }
    }

    /// <summary>
    /// The four constants are the values CategorySource is compared against in SourceDisplayText.
    /// </summary>
    internal sealed class AiGraphicClassificationResult
    {
        public const string SourceUserOverride = "UserOverride";
        public const string SourcePlatform = "Platform";
        public const string SourceAi = "AI";
        public const string SourceFallback = "Fallback";

        public string PrimaryCategory { get; set; }
        public string SecondaryCategory { get; set; }
        public double Confidence { get; set; }
        public bool UserConfirmed { get; set; }
        public bool RequiresUserConfirmation { get; set; }
        public string CategorySource { get; set; }
        public string PlatformCategoryId { get; set; }
        public string PlatformCategoryName { get; set; }
        public bool CategoryUserCorrected { get; set; }
        public bool AppliedFallbackRule { get; set; }
        public AiGraphicCategoryRule Rule { get; set; }
        /// <summary>
        /// List properties have private setters and are created in the constructor, so they are
        /// never null and callers fill them in place.
        /// </summary>
        public List<string> MatchEvidence { get; private set; }
        public List<string> AlternativeCategories { get; private set; }
        public List<string> ConfirmedFacts { get; private set; }
        public List<string> MissingRequiredFields { get; private set; }
        public List<string> RiskTags { get; private set; }
        public List<string> AllowedImageTemplates { get; private set; }
        public List<string> AllowedVideoTemplates { get; private set; }
        public List<string> DisabledTemplates { get; private set; }

        public AiGraphicClassificationResult()
        {
            MatchEvidence = new List<string>();
            AlternativeCategories = new List<string>();
            ConfirmedFacts = new List<string>();
            MissingRequiredFields = new List<string>();
            RiskTags = new List<string>();
            AllowedImageTemplates = new List<string>();
            AllowedVideoTemplates = new List<string>();
            DisabledTemplates = new List<string>();
        }

        public string DisplayCategory
        {
            get
            {
                // Only null parts get a default label; an empty string is kept, so Primary "" and
                // Secondary "X" give " / X".
                return (PrimaryCategory ?? "通用商品") + " / " + (SecondaryCategory ?? "未知商品");
            }
        }

        public string SourceDisplayText
        {
            get
            {
                // A null source is treated as empty; SourceFallback, empty and any unknown or
                // differently cased value all fall to the default text.
                switch (CategorySource ?? string.Empty)
                {
                    case SourceUserOverride: return "用户已纠正";
                    case SourcePlatform: return "平台已识别";
                    case SourceAi: return "AI已识别";
                    default: return "通用规则";
                }
            }
        }
    }
}
