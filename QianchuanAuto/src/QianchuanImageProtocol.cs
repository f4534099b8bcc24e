/*
 * Checks and builds the wire data of the image upload flow. The upload answer is read into an
 * artifact that holds the platform's material id and image URI, and those values go into the JSON
 * bodies of the owner binding and the plan write. Each answer is then matched against both the
 * body that was sent and the artifact. Product-card titles are measured and cut by their own
 * counting rule before a plan write carries one. All parsing goes through JavaScriptSerializer
 * dictionaries, read by helpers that turn any missing or mistyped value into an empty string or an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    /// <summary>
    /// The mode-155 image the platform keeps after an official image upload.
    /// </summary>
    internal sealed class QianchuanImageUploadArtifact
    {
        public string MaterialId { get; set; }
        public string ImageMode { get; set; }
        /// <summary>
        /// The plan write sends this URI as imageWebUri, and both readbacks compare against it.
        /// </summary>
        public string ImageWebUri { get; set; }
        /// <summary>
        /// Filled from imageWebUrl or, when that is empty, from signUrl.mainUrl.
        /// </summary>
        public string SignedUrl { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Size { get; set; }
    }

    /// <summary>
    /// Temporary VOD upload keys. ServerTimeOffset is server time minus local receive time.
    /// </summary>
    internal sealed class QianchuanVodCredentials
    {
        public string AccessKeyId { get; set; }
        public string SecretAccessKey { get; set; }
        public string SessionToken { get; set; }
        public DateTime ExpiresUtc { get; set; }
        public TimeSpan ServerTimeOffset { get; set; }

        /// <summary>Usable while all keys are present and more than two minutes remain, on the server's clock.</summary>
        public bool IsUsable(DateTime nowUtc)
        {
            // The offset moves the local clock onto the server's before comparing. For example,
            // expiry 12:10, local now 12:05 and an offset of +4 minutes give 12:09 server time, so
            // one minute is left and the keys are not usable. Any blank key also fails.
            return !string.IsNullOrWhiteSpace(AccessKeyId) && !string.IsNullOrWhiteSpace(SecretAccessKey)
                && !string.IsNullOrWhiteSpace(SessionToken)
                && ExpiresUtc - (nowUtc + ServerTimeOffset) > TimeSpan.FromMinutes(2);
        }
    }

    /// <summary>
    /// Which visible upload buttons may be clicked: only the exact labels of the media kind, and
    /// only inside an area whose text names that kind's upload.
    /// </summary>
    internal static class QianchuanUploadTriggerPolicy
    {
        public static string[] Labels(QianchuanUploadMediaKind kind)
        {
            // The first label belongs to the kind and is the one HasUploadContext looks for. The
            // last two are shared by image and video, so on their own they do not tell the kinds
            // apart.
            return kind == QianchuanUploadMediaKind.Image
                ? new[] { "上传图片", "本地上传", "点击上传" }
                : new[] { "上传视频", "本地上传", "点击上传" };
        }

        public static bool IsSafeExactLabel(QianchuanUploadMediaKind kind, string value)
        {
            // Null counts as empty and surrounding whitespace is trimmed. Otherwise the match is
            // exact and case-sensitive, so a label with extra words fails.
            return Labels(kind).Contains((value ?? string.Empty).Trim(), StringComparer.Ordinal);
        }

        public static bool HasUploadContext(QianchuanUploadMediaKind kind, string value)
        {
            string text = value ?? string.Empty;
            // Only the kind's own first label counts as context. An area that mentions only the
            // shared labels does not qualify.
            return text.IndexOf(Labels(kind)[0], StringComparison.Ordinal) >= 0;
        }
    }

    /// <summary>The multipart form of the direct image upload, field by field in order.</summary>
    internal static class QianchuanImageDirectUploadProtocol
    {
        /// <summary>
        /// Order matters: these are the names the upload script appends to its FormData, in the
        /// same sequence.
        /// </summary>
        private static readonly string[] Fields = { "fileName", "imageMode", "Filedata", "aavid" };

        public static bool HasExactMultipartShape(IEnumerable<string> names)
        {
            // Returns false for null input, a missing or extra field, or the right fields in
            // another order.
            return names != null && names.SequenceEqual(Fields, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Product-card titles: 8 to 30 counted units, where a full-width character counts 1 and two
    /// ASCII characters count 1 (rounded up). A longer product name is cut, never reworded.
    /// </summary>
    internal static class QianchuanProductCardTitlePolicy
    {
        public const int MinimumLength = 8;
        public const int MaximumLength = 30;

        public static int TitleLength(string value)
        {
            int full = 0, half = 0;
            foreach (char c in value ?? string.Empty)
            {
                // Skipping the low surrogate makes a surrogate pair count once, through its high
                // surrogate. That surrogate is at or above 0x80, so the pair counts as full-width.
                if (char.IsLowSurrogate(c)) continue;
                if (c < 0x80) half++; else full++;
            }
            // Half-width characters are paired and rounded up. Three ASCII letters plus two
            // Chinese characters give 2 + (3 + 1) / 2 = 4.
            return full + (half + 1) / 2;
        }

        public static bool TryPrepare(string productName, out string title, out bool adjusted, out string message)
        {
            string source = (productName ?? string.Empty).Trim();
            // Adjusted starts true when trimming changed the text. Null input is treated as empty
            // and is not marked adjusted.
            adjusted = !string.Equals(source, productName ?? string.Empty, StringComparison.Ordinal);
            message = string.Empty;
            title = string.Empty;
            // The minimum is checked on the trimmed name, before any cut. On failure the title
            // stays empty and only message explains why.
            if (TitleLength(source) < MinimumLength)
            {
                message = "商品名称不足" + MinimumLength.ToString(CultureInfo.InvariantCulture) + "字，不能作为商品卡标题。";
                return false;
            }
            // Grows the prefix by one character, or one surrogate pair, and stops at the first
            // step that would exceed 30 units, so a pair is never split. With 61 ASCII characters,
            // the 60-character prefix counts 30 and the next would count 31, so end stops at 60.
            // With 35 full-width characters it stops at 30.
            int end = 0;
            while (end < source.Length)
            {
                // A high surrogate at the very end has no partner, so it advances by one.
                int next = end + (char.IsHighSurrogate(source[end]) && end + 1 < source.Length ? 2 : 1);
                if (TitleLength(source.Substring(0, next)) > MaximumLength) break;
                end = next;
            }
            // A cut marks the title as adjusted even when trimming changed nothing.
            if (end < source.Length) adjusted = true;
            title = source.Substring(0, end);
            return true;
        }
    }

    /// <summary>Request bodies of the image owner binding and the plan write.</summary>
    internal static class QianchuanImageProtocolRequestFactory
    {
        public static string BuildOwnerBinding(string fileName, QianchuanImageUploadArtifact artifact)
        {
            // A missing artifact or material id yields an empty body instead of an exception.
            if (artifact == null || string.IsNullOrWhiteSpace(artifact.MaterialId)) return string.Empty;
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "materialIds", new object[] { artifact.MaterialId } },
                { "materialName", fileName ?? string.Empty }
            });
        }

        public static string BuildPlanBinding(string adId, string productId, QianchuanImageUploadArtifact artifact, string cardTitle = null)
        {
            // Missing inputs, or a title outside 8 to 30 units by the same counting as TryPrepare,
            // yield an empty body. This way the body never carries an out-of-range title.
            if (artifact == null || string.IsNullOrWhiteSpace(adId) || string.IsNullOrWhiteSpace(productId)) return string.Empty;
            if (cardTitle != null)
            {
                int length = QianchuanProductCardTitlePolicy.TitleLength(cardTitle);
                if (length < QianchuanProductCardTitlePolicy.MinimumLength || length > QianchuanProductCardTitlePolicy.MaximumLength)
                    return string.Empty;
            }
            // The image is named only by its URI, with imageMode as the number 155. The material
            // id is left out, and ValidatePlanBinding rejects a body that contains it.
            var body = new Dictionary<string, object>
            {
                { "adId", adId },
                { "productId", productId },
                { "imageMaterial", new Dictionary<string, object> { { "imageMode", 155 }, { "imageWebUri", artifact.ImageWebUri ?? string.Empty } } }
            };
            // The title goes into a one-element titleMaterial array as a non-dynamic, scene-type-1
            // entry with an empty word list. ValidatePlanBinding reads back the title, isDynamic
            // and materialSceneType of that first entry.
            if (cardTitle != null)
                body["titleMaterial"] = new object[] { new Dictionary<string, object>
                {
                    { "title", cardTitle }, { "isDynamic", false }, { "usedWordList", new object[0] }, { "materialSceneType", 1 }
                } };
            return new JavaScriptSerializer().Serialize(body);
        }
    }

    /// <summary>
    /// Reads the platform's answers to the image upload steps. Every check compares the answer
    /// with what was sent, so an answer for another material, plan or advertiser fails.
    /// </summary>
    internal static class QianchuanImageProtocolParser
    {
        public static bool TryReadSuccess(string json, out Dictionary<string, object> root, out string error)
        {
            root = Parse(json);
            if (root == null)
            {
                error = "千川接口响应不是有效 JSON。";
                return false;
            }
            // Text turns both a numeric 0 and the string "0" into "0". A missing status_code gives
            // an empty string and fails.
            if (Text(root, "status_code") != "0")
            {
                error = "千川接口返回失败：" + Text(root, "message");
                return false;
            }
            error = string.Empty;
            return true;
        }

        public static bool TryParseUploadResponse(string json, out QianchuanImageUploadArtifact artifact, out string message)
        {
            artifact = null;
            Dictionary<string, object> root;
            if (!TryReadSuccess(json, out root, out message)) return false;
            // Only the first image whose usedImageMode reads 155 is used; images in other modes
            // are ignored.
            var image = Items(Map(root, "data"), "images").FirstOrDefault(item => Text(item, "usedImageMode") == "155");
            if (image == null)
            {
                message = "图片上传响应缺少 usedImageMode=155 的图片。";
                return false;
            }
            int width, height;
            long size;
            // A missing or unparseable size leaves 0 instead of failing. Only the id and the two
            // URLs are required below.
            int.TryParse(Text(image, "width"), NumberStyles.Integer, CultureInfo.InvariantCulture, out width);
            int.TryParse(Text(image, "height"), NumberStyles.Integer, CultureInfo.InvariantCulture, out height);
            long.TryParse(Text(image, "size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
            string signed = Text(image, "imageWebUrl");
            if (signed.Length == 0) signed = Text(Map(image, "signUrl"), "mainUrl");
            artifact = new QianchuanImageUploadArtifact
            {
                MaterialId = Text(image, "materialId"),
                ImageMode = "155",
                ImageWebUri = Text(image, "imageWebUri"),
                SignedUrl = signed,
                Width = width,
                Height = height,
                Size = size
            };
            // The material id must be 6 to 32 digits, the same range the uploader applies to
            // advertiser, plan and product ids. On failure the half-built artifact is dropped.
            if (!System.Text.RegularExpressions.Regex.IsMatch(artifact.MaterialId, @"^\d{6,32}$") || artifact.ImageWebUri.Length == 0 || signed.Length == 0)
            {
                artifact = null;
                message = "图片上传响应缺少素材编号或图片地址。";
                return false;
            }
            return true;
        }

        public static bool ValidateOwnerBinding(string requestBody, string responseJson, string advertiserId, string fileName,
            QianchuanImageUploadArtifact artifact, out string message)
        {
            Dictionary<string, object> root;
            Dictionary<string, object> request = Parse(requestBody);
            // The sent body is parsed again and must name this file and list this material id. An
            // answer is therefore tied to a request built from this artifact.
            if (artifact == null || request == null || Text(request, "materialName") != (fileName ?? string.Empty)
                || !Items(request, "materialIds", true).Any(id => id == artifact.MaterialId))
            {
                message = "图片归属请求与本次素材不一致。";
                return false;
            }
            if (!TryReadSuccess(responseJson, out root, out message)) return false;
            var result = Items(Map(root, "data"), "results").FirstOrDefault(item => Text(item, "materialId") == artifact.MaterialId);
            var owners = result == null ? new List<Dictionary<string, object>>() : Items(result, "updateOwnerResults");
            // The answer needs a result for this material with status 0 and at least one owner
            // entry. Every owner entry must have status 0, and one of them must equal the
            // advertiser.
            if (result == null || Text(result, "statusCode") != "0" || owners.Count == 0
                || owners.Any(owner => Text(owner, "statusCode") != "0")
                || !owners.Any(owner => Text(owner, "ownerId") == advertiserId))
            {
                message = "千川未确认图片归属到当前广告账户。";
                return false;
            }
            return true;
        }

        public static bool ValidatePlanBinding(string requestBody, string responseJson, string adId, string productId,
            QianchuanImageUploadArtifact artifact, out string message)
        {
            return ValidatePlanBinding(requestBody, responseJson, adId, productId, artifact, null, out message);
        }

        public static bool ValidatePlanBinding(string requestBody, string responseJson, string adId, string productId,
            QianchuanImageUploadArtifact artifact, string cardTitle, out string message)
        {
            Dictionary<string, object> root;
            Dictionary<string, object> request = Parse(requestBody);
            // imageMode must read "155" because the number parsed from the body converts to that
            // text. Any materialId, in any letter case, anywhere in the raw body fails the match.
            bool matches = artifact != null && request != null && Text(request, "adId") == adId && Text(request, "productId") == productId
                && Text(Map(request, "imageMaterial"), "imageWebUri") == artifact.ImageWebUri
                && Text(Map(request, "imageMaterial"), "imageMode") == "155"
                && requestBody.IndexOf("materialId", StringComparison.OrdinalIgnoreCase) < 0;
            if (matches && cardTitle != null)
            {
                var title = Items(request, "titleMaterial").FirstOrDefault();
                // JavaScriptSerializer turns JSON false into a bool, which Text renders as
                // "False"; that is why the comparison uses that text. Only the first titleMaterial
                // entry is checked.
                matches = title != null && Text(title, "title") == cardTitle && Text(title, "isDynamic") == "False"
                    && Text(title, "materialSceneType") == "1";
            }
            if (!matches)
            {
                message = "计划写入请求与本次计划、商品或图片不一致。";
                return false;
            }
            // The platform's answer is read only after the request matched, so a success answer to
            // a mismatched body still fails.
            return TryReadSuccess(responseJson, out root, out message);
        }

        public static bool RequiresProductCardTitle(string responseJson)
        {
            Dictionary<string, object> root = Parse(responseJson);
            // True only for a failed answer whose message mentions the product card title. A
            // success or unparseable answer gives false.
            return root != null && Text(root, "status_code") != "0" && Text(root, "message").IndexOf("商品卡标题", StringComparison.Ordinal) >= 0;
        }

        public static bool ValidateRequiredReadback(string requestBody, string responseJson, string adId,
            QianchuanImageUploadArtifact artifact, out string message)
        {
            Dictionary<string, object> root;
            // The request must target this plan, and the answer must succeed, before any list
            // entry is read. Each check sets message when it fails.
            if (!ReadbackRequestMatches(requestBody, adId, artifact, out message) || !TryReadSuccess(responseJson, out root, out message)) return false;
            foreach (var item in Items(Map(root, "data"), "list"))
            {
                if (Text(item, "materialId") != artifact.MaterialId) continue;
                // The play info is a JSON string inside value, so it is parsed a second time. Its
                // keys are capitalized, unlike the rest of the answer.
                var playInfo = Parse(Text(Map(item, "roi2MaterialImagePlayInfo"), "value"));
                if (playInfo != null && Text(playInfo, "ImageMode") == "155" && Text(playInfo, "ImageWebUri") == artifact.ImageWebUri)
                    return true;
            }
            message = "计划必选素材回读中没有本次图片。";
            return false;
        }

        public static bool ValidateOptionalReadback(string requestBody, string responseJson, string adId, string productId,
            QianchuanImageUploadArtifact artifact, out string message)
        {
            Dictionary<string, object> root;
            if (!ReadbackRequestMatches(requestBody, adId, artifact, out message) || !TryReadSuccess(responseJson, out root, out message)) return false;
            // The optional list is a map keyed by material id, so one lookup finds the entry. A
            // gap at any level yields null and fails.
            var item = Map(Map(Map(root, "data"), "materialInfoMap"), artifact.MaterialId);
            if (item == null || Text(item, "aggregateAID") != adId || Text(item, "productId") != productId)
            {
                message = "计划可选素材回读中没有本次商品的图片。";
                return false;
            }
            return true;
        }

        private static bool ReadbackRequestMatches(string requestBody, string adId, QianchuanImageUploadArtifact artifact, out string message)
        {
            message = string.Empty;
            // A null artifact fails, and so does an unparseable body, because Text of a null map
            // is empty.
            if (artifact != null && Text(Parse(requestBody), "aggregateAID") == adId) return true;
            message = "素材回读请求与本次计划不一致。";
            return false;
        }

        private static Dictionary<string, object> Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // The length limit is lifted so that large lists still parse. Valid JSON that is not
            // an object, such as an array, yields null through the cast. Malformed text is caught
            // as one of the two exception types.
            try { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json) as Dictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        private static Dictionary<string, object> Map(Dictionary<string, object> source, string key)
        {
            object value;
            // A missing key, or a value that is not an object, gives null. The other helpers
            // accept null, so lookups can be chained.
            return source != null && source.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        private static List<Dictionary<string, object>> Items(Dictionary<string, object> source, string key)
        {
            object value;
            object[] items = source != null && source.TryGetValue(key, out value) ? value as object[] : null;
            // A missing key or a non-array value gives an empty list, and elements that are not
            // objects are dropped.
            return (items ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
        }

        private static IEnumerable<string> Items(Dictionary<string, object> source, string key, bool scalars)
        {
            object value;
            object[] items = source != null && source.TryGetValue(key, out value) ? value as object[] : null;
            // Each element becomes its invariant-culture string, so ids sent as numbers are
            // compared as text.
            return (items ?? new object[0]).Select(item => Convert.ToString(item, CultureInfo.InvariantCulture));
        }

        private static string Text(Dictionary<string, object> source, string key)
        {
            object value;
            // Nested arrays and objects read as empty instead of as a type name. Other values
            // convert with the invariant culture, so booleans give "True" or "False".
            if (source == null || !source.TryGetValue(key, out value) || value == null || value is object[] || value is Dictionary<string, object>)
                return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
