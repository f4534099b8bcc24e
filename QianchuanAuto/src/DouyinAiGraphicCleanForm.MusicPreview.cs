/*
 * Resolves a previewable music selection for the given shop and product. An empty id in local mode
 * returns the ready uploaded file. Any other id is looked up among the catalog choices, and the
 * catalog page is re-queried when the entry is missing, lacks a preview URL, or its cached page is
 * stale. A copy is returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        private enum EditorLayerKind
        {
            Title,
            Subtitle,
            Product,
            Decoration,
            Background
        }
        internal async Task<AiGraphicMusicSelection> WebPrepareMusicPreservingAsync(string id, string shop, string productKey)
        {
            if (!MusicContextMatches(shop, productKey)) throw new InvalidOperationException("当前不能试听，请重新选择音乐。");
            // An empty id with a local upload skips the catalog entirely; the error text comes
            // from validating the file path.
            if (string.IsNullOrEmpty(id) && webUploadMusic.Mode == "local")
            {
                if (!WebMusicReady) throw new InvalidOperationException(AiGraphicMusicProtocol.ValidateLocalFile(webUploadMusic.FilePath));
                return webUploadMusic.Copy(false);
            }
            // An empty id falls back to the current upload's id.
            string musicId = string.IsNullOrEmpty(id) ? webUploadMusic.Id : id;
            AiGraphicMusicSelection fromCatalog;
            bool knownInCatalog = webMusicChoices.TryGetValue(MusicChoiceKey(musicId ?? ""), out fromCatalog);
            AiGraphicMusicSelection choice = knownInCatalog ? fromCatalog : webUploadMusic;
            // Page values below 1 become 1, so page 0 and page 1 share one cache entry.
            string cacheKey = shop + "|" + MusicAccountId + "|" + choice.Source + "|" + Math.Max(1, choice.Page);
            Tuple<DateTime, AiGraphicMusicCatalog> cached;
            bool cacheFresh = webMusicCatalogCache.TryGetValue(cacheKey, out cached) && DateTime.UtcNow - cached.Item1 < TimeSpan.FromMinutes(3);
            if (!knownInCatalog || string.IsNullOrWhiteSpace(fromCatalog.PreviewUrl) || !cacheFresh)
            {
                // An unknown id is refetched only when it is the ready, selected library track.
                if (!knownInCatalog && (webUploadMusic.Mode != "library" || webUploadMusic.Id != musicId || !WebMusicReady))
                    throw new InvalidOperationException("请重新打开音乐库选择音乐。");
                await QueryWebMusicCatalogAsync(choice.Source ?? "platform", Math.Max(1, choice.Page), true, shop, productKey);
                // After the query the entry may still be absent, leaving fromCatalog null so the
                // next check throws.
                webMusicChoices.TryGetValue(MusicChoiceKey(musicId), out fromCatalog);
            }
            if (fromCatalog == null || string.IsNullOrEmpty(AiGraphicMusicProtocol.PreviewUrl(fromCatalog.PreviewUrl)))
                throw new InvalidOperationException("这首音乐暂时无法试听，请刷新音乐库后重试。");
            return fromCatalog.Copy(false);
        }
    }
}
