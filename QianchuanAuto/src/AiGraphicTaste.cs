/*
 * Describes a background-music choice for graphic drafts and reads one page of a music-library
 * JSON response into a catalog of those choices. Parse checks the response status and shape, keeps
 * only entries whose id passes ValidId, and drops repeated ids. It also cleans each preview link
 * through PreviewUrl, clamps durations, and reads the more-pages flag. ValidateLocalFile does the
 * matching checks for a chosen audio file on disk and returns an empty string when the file is
 * acceptable, otherwise a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    public sealed class AiGraphicMusicSelection
    {
        public string Mode { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// JavaScriptSerializer skips this property, so serialized selections carry no preview
        /// link.
        /// </summary>
        [ScriptIgnore] public string PreviewUrl { get; set; }
        public string Shop { get; set; }
        public string AdvertiserId { get; set; }
        public string Source { get; set; }
        public int Page { get; set; }
        public double Duration { get; set; }
        /// <summary>
        /// Parse sets "library" for catalog entries; a fresh selection starts as "none".
        /// </summary>
        public AiGraphicMusicSelection() { Mode = "none"; }
        /// <summary>
        /// Copies every property one by one; with forDraft true the preview link is blanked, so a
        /// draft copy never holds it.
        /// </summary>
        internal AiGraphicMusicSelection Copy(bool forDraft)
        {
            return new AiGraphicMusicSelection { Mode = Mode, Id = Id, Name = Name,
                FilePath = FilePath, Shop = Shop, AdvertiserId = AdvertiserId,
                Source = Source, Page = Page, Duration = Duration,
                PreviewUrl = forDraft ? string.Empty : PreviewUrl };
        }
    }

    internal sealed class AiGraphicMusicCatalog
    {
        public List<AiGraphicMusicSelection> Items { get; set; }
        public bool HasMore { get; set; }
        public int Page { get; set; }
        public AiGraphicMusicCatalog() { Items = new List<AiGraphicMusicSelection>(); }
    }

    internal static class AiGraphicMusicProtocol
    {
        internal static bool ValidId(string value)
        {
            // Null counts as empty and fails the five-character minimum. For example, "ab_12"
            // passes while "abcd" or any id with a dot fails; \A and \z anchor the whole string,
            // so a trailing newline is also rejected.
            return Regex.IsMatch(value ?? string.Empty, @"\A[A-Za-z0-9_-]{5,128}\z");
        }

        internal static string PreviewUrl(string value)
        {
            Uri uri;
            // Relative links, any scheme other than https, loopback hosts and links with user info
            // all give an empty string; otherwise the escaped absolute form is returned.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" ||
                uri.IsLoopback || !string.IsNullOrEmpty(uri.UserInfo)) return string.Empty;
            return uri.AbsoluteUri;
        }

        internal static string Text(Dictionary<string, object> d, string key)
        {
            object v;
            // A null dictionary, a missing key or a null value gives an empty string. Booleans
            // convert as "True" or "False", which is why hasMore is compared ignoring case.
            if (d == null || !d.TryGetValue(key, out v) || v == null) return string.Empty;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal static AiGraphicMusicCatalog Parse(string json, string source, int page,
            string shop, string advertiser)
        {
            // A root that is not a JSON object gives null, Text then returns empty, and the status
            // check below throws before root is dereferenced.
            var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>;
            if (Text(root, "status_code") != "0") throw new InvalidOperationException("音乐库暂时无法读取，请检查店铺登录状态后重试。");
            object value;
            var data = root.TryGetValue("data", out value) ? value as Dictionary<string, object> : null;
            // The entry list must sit at data.data as an array; anything else throws.
            if (data == null || !data.TryGetValue("data", out value) || !(value is object[])) throw new InvalidOperationException("音乐库返回内容不完整，请稍后重试。");
            var catalog = new AiGraphicMusicCatalog { Page = page };
            foreach (var raw in (object[])value)
            {
                var item = raw as Dictionary<string, object>;
                string id = Text(item, "audioId");
                // Entries that are not objects produce an empty id and are skipped; for a repeated
                // id, the first occurrence wins.
                if (!ValidId(id) || catalog.Items.Any(x => x.Id == id)) continue;
                // A failed parse leaves duration at 0; "NaN" or "Infinity" can parse and are
                // turned into 0 below, as are negative values.
                double duration; double.TryParse(Text(item, "duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out duration);
                // The "mine" source reads fileName and audioUrl; every other source reads title
                // and url.
                string name = Text(item, source == "mine" ? "fileName" : "title");
                catalog.Items.Add(new AiGraphicMusicSelection { Mode = "library", Id = id, Name = string.IsNullOrWhiteSpace(name) ? "未命名音乐" : name,
                    Source = source, Page = page, Duration = double.IsNaN(duration) || double.IsInfinity(duration) ? 0 : Math.Max(0, duration),
                    Shop = shop, AdvertiserId = advertiser,
                    PreviewUrl = PreviewUrl(Text(item, source == "mine" ? "audioUrl" : "url")) });
            }
            var pageInfo = data.TryGetValue("pageInfo", out value) ? value as Dictionary<string, object> : null;
            // With no pageInfo, HasMore stays false.
            catalog.HasMore = string.Equals(Text(pageInfo, "hasMore"), "true", StringComparison.OrdinalIgnoreCase);
            return catalog;
        }

        internal static string ValidateLocalFile(string path)
        {
            try
            {
                var info = new FileInfo(path ?? string.Empty);
                if (!info.Exists || info.Length <= 0) return "音频文件不存在或为空，请重新选择。";
                // The limit is 20 MiB, 20971520 bytes; a file of exactly that size passes.
                if (info.Length > 20L * 1024 * 1024) return "音频不能超过 20 MB。";
                var ext = info.Extension.ToLowerInvariant();
                if (!new[] { ".mp3", ".m4a", ".mpeg" }.Contains(ext)) return "请选择 MP3、M4A 或 MPEG 音频。";
                return string.Empty;
            }
            catch { return "音频文件无法读取，请重新选择。"; }
        }
    }
}
