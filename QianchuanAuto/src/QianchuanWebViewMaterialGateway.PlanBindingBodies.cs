/*
 * Builds and checks the dictionary-shaped request and response bodies used to bind one uploaded
 * video, and optionally a title, to the products of a platform plan. Video info responses are
 * checked by MissingVideoMetadata before BuildVideoOnlyPlanBindingBody turns them into a
 * per-product binding body. BuildInitialTitleAndVideoBody adds to that body a title prepared by
 * PrepareInitialPlanTitle. Plan detail responses are read through ReadPlanProductRows, so the row
 * path lives in one place. CanProveEmptyPlanMaterials combines a detail response with the counts
 * response fetched from BuildPlanMaterialCountsPath, and ContainsIncompletePage rejects any data
 * that reports further pages. All members are static and share no state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class QianchuanWebViewMaterialGateway : IOneCutMaterialPreparationGateway, IOneCutPlatformMaterialGateway, IDisposable, IOneCutPlatformMaterialCheckpointSource, IOneCutPlanTitleSourceConsumer, IOneCutQuickSessionGateway, IOneCutUploadReadinessGateway
    {
        /// <summary>
        /// Produces a JSON diagnostic of the video object's shape: its sorted key names, the
        /// runtime type of imageMode, the numeric width, height and imageMode, and the
        /// missing-field list. URL values are never included. Any exception, such as unparsable
        /// JSON, yields the fixed marker string instead of propagating.
        /// </summary>
        internal static string VideoMetadataShape(string body)
        {
            try
            {
                var root = CreateSerializer().DeserializeObject(body) as Dictionary<string, object>;
                var data = Value(root, "data") as Dictionary<string, object>;
                var video = Value(data, "video") as Dictionary<string, object>;
                var imageMode = Value(video, "imageMode");
                var result = new Dictionary<string, object> {
                    { "videoObject", video != null },
                    { "videoKeys", video == null ? new string[0] : video.Keys.OrderBy(k => k).Take(32).ToArray() },
                    { "imageModePresent", video != null && video.ContainsKey("imageMode") },
                    { "imageModeKind", imageMode == null ? "null" : imageMode.GetType().Name },
                    { "imageModeNumeric", IntegerValue(imageMode) },
                    { "width", IntegerValue(Value(video, "width")) },
                    { "height", IntegerValue(Value(video, "height")) },
                    { "missing", MissingVideoMetadata(video) }
                };
                return CreateSerializer().Serialize(result);
            }
            catch { return "video-info-response-unreadable"; }
        }
        /// <summary>
        /// Checks the same six fields that BuildVideoOnlyPlanBindingBody requires, in a fixed
        /// order, and returns one label per failed check. An empty result means the metadata would
        /// pass that method's guard, and the two lists must be kept in sync. Only the first entry
        /// of each urlList is considered.
        /// </summary>
        internal static string[] MissingVideoMetadata(Dictionary<string, object> video)
        {
            var missing = new List<string>();
            var cover = Value(video, "imageUrl") as Dictionary<string, object>;
            var play = Value(video, "videoUrl") as Dictionary<string, object>;
            if (string.IsNullOrWhiteSpace(TextValue(Value(cover, "uri")))) missing.Add("封面标识");
            if (string.IsNullOrWhiteSpace(FirstArrayText(cover, "urlList"))) missing.Add("封面链接");
            if (string.IsNullOrWhiteSpace(FirstArrayText(play, "urlList"))) missing.Add("播放链接");
            if (IntegerValue(Value(video, "width")) <= 0) missing.Add("视频宽度");
            if (IntegerValue(Value(video, "height")) <= 0) missing.Add("视频高度");
            if (IntegerValue(Value(video, "imageMode")) <= 0) missing.Add("视频类型");
            return missing.ToArray();
        }
        /// <summary>
        /// Joins the missing-field labels into a non-retryable error whose message states that the
        /// uploaded video is kept.
        /// </summary>
        private static OneCutPlatformNonRetryableException VideoMetadataFailure(Dictionary<string, object> video)
        {
            return new OneCutPlatformNonRetryableException("VIDEO_METADATA_INCOMPLETE", "视频信息不完整：缺少" + string.Join("、", MissingVideoMetadata(video)) + "；视频已保留。");
        }
        /// <summary>
        /// Returns an object with aggregateAID set to the plan and one createMultiProductsCreative
        /// entry per product ID, each carrying the same single video material. All validation
        /// throws before any body is built, so no request can go out with partial metadata.
        /// productIds are not deduplicated, and an empty sequence yields an empty product array.
        /// </summary>
        internal static Dictionary<string, object> BuildVideoOnlyPlanBindingBody(string planId, IEnumerable<string> productIds, string videoId, Dictionary<string, object> video)
        {
            var play = Value(video, "videoUrl") as Dictionary<string, object>;
            var cover = Value(video, "imageUrl") as Dictionary<string, object>;
            var coverUri = TextValue(Value(cover, "uri"));
            var coverUrl = FirstArrayText(cover, "urlList");
            var playUrl = FirstArrayText(play, "urlList");
            int width = IntegerValue(Value(video, "width")), height = IntegerValue(Value(video, "height")), imageMode = IntegerValue(Value(video, "imageMode"));
            // Same conditions as MissingVideoMetadata, plus the video ID.
            if (string.IsNullOrWhiteSpace(videoId) || string.IsNullOrWhiteSpace(coverUri) || string.IsNullOrWhiteSpace(coverUrl) || string.IsNullOrWhiteSpace(playUrl) || width <= 0 || height <= 0 || imageMode <= 0)
            {
                // The video ID is checked first, so a missing ID is reported under its own code
                // even when metadata is also incomplete.
                if (string.IsNullOrWhiteSpace(videoId)) throw new OneCutPlatformNonRetryableException("VIDEO_ID_MISSING", "加入计划失败：缺少平台视频 ID；本次没有发送添加计划请求。");
                throw VideoMetadataFailure(video);
            }
            // The product ID is written twice: on the outer entry and again inside the video
            // material record.
            var products = productIds.Select(productId => (object)new Dictionary<string, object> {
                { "productId", productId },
                { "createCreativeInfo", new Dictionary<string, object> {
                    { "proceduralCreative", new Dictionary<string, object> {
                        { "videoMaterial", new object[] { new Dictionary<string, object> {
                            { "coverImage", new Dictionary<string, object> { { "webUri", coverUri }, { "webUrl", coverUrl }, { "width", width }, { "height", height } } },
                            { "videoId", videoId }, { "imageMode", imageMode }, { "productId", productId },
                            { "teaParams", new Dictionary<string, object> { { "uri", playUrl } } }
                        } } }
                    } }
                } }
            }).ToArray();
            return new Dictionary<string, object> { { "aggregateAID", planId }, { "createMultiProductsCreative", products } };
        }
        /// <summary>
        /// Treats null as empty and trims before checking. A blank title throws
        /// InvalidOperationException rather than the platform's non-retryable exception. A
        /// non-blank title is handed to the title policy to build the material array.
        /// </summary>
        internal static object[] BuildPlanTitleMaterial(string preparedTitle)
        {
            var title = preparedTitle ?? string.Empty;
            title = title.Trim();
            if (string.IsNullOrWhiteSpace(title))
            {
                throw new InvalidOperationException("千川计划绑定缺少已经预检的原视频标题。");
            }
            return OneCutQianchuanTitlePolicy.BuildTitleMaterial(title);
        }
        /// <summary>
        /// Returns false when the task has no recorded accepted-product collection, instead of
        /// failing on null.
        /// </summary>
        private static bool HasAcceptedProduct(OneCutBackgroundMaterialTask task, string productId)
        {
            return task.PlanBindingAcceptedProductIds != null && task.PlanBindingAcceptedProductIds.Contains(productId);
        }
        /// <summary>
        /// Only the plan ID is URL-escaped. The materialTypes list is pre-encoded with %2C commas
        /// and holds the same eight types that CanProveEmptyPlanMaterials checks.
        /// </summary>
        internal static string BuildPlanMaterialCountsPath(string planId)
        {
            return "/ad/api/pmc/v1/uni-promotion/material/get-ad-material-counts?adId=" + Uri.EscapeDataString(planId) + "&marGoal=1&materialTypes=1%2C3%2C11%2C13%2C18%2C14%2C16%2C17";
        }
        /// <summary>
        /// Returns true only when every check passes, so any unrecognized, partial or conflicting
        /// shape counts as "not proven empty". Both responses need status_code "0", and the
        /// detail's plan id must equal planId. Product IDs are deduplicated ordinally.
        /// </summary>
        internal static bool CanProveEmptyPlanMaterials(Dictionary<string, object> detail, Dictionary<string, object> counts, string planId, IEnumerable<string> productIds, bool requireNoTitles)
        {
            // Count zero is only a positive fact on Qianchuan's own complete object relationships.
            var products = productIds.Distinct(StringComparer.Ordinal).ToArray();
            var data = Value(detail, "data") as Dictionary<string, object>;
            var plan = Value(data, "adDetailInfo") as Dictionary<string, object>;
            var countData = Value(counts, "data") as Dictionary<string, object>;
            var map = Value(countData, "productMaterialCountsMap") as Dictionary<string, object>;
            var standardTypes = new[] { "1", "3", "11", "13", "14", "16", "17", "18" };
            // An empty product list returns false, so emptiness can never be proven vacuously.
            if (products.Length == 0 || plan == null || FirstText(plan, "id") != planId || TextValue(Value(detail, "status_code")) != "0" || TextValue(Value(counts, "status_code")) != "0" || map == null || ContainsIncompletePage(detail) || ContainsIncompletePage(counts)) return false;
            // A recognizable videoMaterial on either the plan or a product row is row evidence, so an unrelated count-map shape cannot prove emptiness.
            var procedural = Value(plan, "proceduralCreative") as Dictionary<string, object>;
            if (AsArray(Value(procedural, "videoMaterial")).Length > 0) return false;
            var userCounts = Value(countData, "productUserMaterialCountsMap") as Dictionary<string, object>;
            foreach (var productId in products)
            {
                // Exactly one row must exist per product. Zero rows or duplicate rows both fail
                // the proof.
                var rows = ReadPlanProductRows(detail).Select(x => x as Dictionary<string, object>).Where(x => FirstText(x, "productId", "product_id") == productId).ToArray();
                if (rows.Length != 1) return false;
                var row = rows[0];
                var rowCreative = Value(Value(row, "createCreativeInfo") as Dictionary<string, object>, "proceduralCreative") as Dictionary<string, object>;
                var count = Value(map, productId) as Dictionary<string, object>;
                if (rowCreative == null || count == null) return false;
                object rowVideos;
                // An absent videoMaterial key is tolerated. A present one must be an empty array,
                // so a null or object value fails, for example "videoMaterial": null.
                if (rowCreative.TryGetValue("videoMaterial", out rowVideos) && (!(rowVideos is object[] || rowVideos is System.Collections.ArrayList) || AsArray(rowVideos).Length != 0)) return false;
                foreach (var type in standardTypes)
                {
                    long value;
                    // Every standard type key must be present and must parse as a non-negative
                    // long.
                    if (!count.ContainsKey(type) || !long.TryParse(TextValue(count[type]), out value) || value < 0) return false;
                    // Types 13 and 14 may hold any count, and type 1 may too when titles are not
                    // required. All others must be zero. Example: with requireNoTitles false,
                    // {"1":"3", others "0"} passes. With requireNoTitles true, the same map fails.
                    if (type == "13" || type == "14") continue;
                    if (type == "1" && !requireNoTitles) continue;
                    if (value != 0) return false;
                }
                // A type key outside the standard set fails the proof, because its meaning cannot
                // be checked.
                foreach (var type in count.Keys) if (!standardTypes.Contains(type)) return false;
                // The per-user map is optional, and missing type keys are allowed there. Every
                // entry that is present must be a dictionary whose items follow the same type and
                // value rules.
                var user = Value(userCounts, productId) as Dictionary<string, object>;
                if (user != null)
                {
                    foreach (var value in user.Values)
                    {
                        var values = value as Dictionary<string, object>;
                        if (values == null) return false;
                        foreach (var item in values)
                        {
                            long proof;
                            if (long.TryParse(TextValue(item.Value), out proof) && proof >= 0 && standardTypes.Contains(item.Key) && (item.Key == "13" || item.Key == "14" || (item.Key == "1" && !requireNoTitles) || proof == 0)) continue;
                            return false;
                        }
                    }
                }
                // When titles must be absent, the product needs no reusable title and its
                // titleMaterial must be an actual array, not missing or null.
                if (requireNoTitles && (HasExistingPlanTitle(detail, productId) || !(Value(rowCreative, "titleMaterial") is object[] || Value(rowCreative, "titleMaterial") is System.Collections.ArrayList))) return false;
            }
            return true;
        }
        /// <summary>
        /// Collects distinct, non-blank product IDs in row order, accepting either productId or
        /// product_id. The list and the full detail are then passed to the binding validator, whose
        /// result is returned.
        /// </summary>
        private static IList<string> ReadProductIds(Dictionary<string, object> detail)
        {
            var value = new List<string>();
            var data = Value(detail, "data") as Dictionary<string, object>;
            var plan = Value(data, "adDetailInfo") as Dictionary<string, object>;
            foreach (var item in AsArray(Value(plan, "createMultiProductsCreative")))
            {
                var row = item as Dictionary<string, object>;
                var productId = FirstText(row, "productId", "product_id");
                if (!string.IsNullOrWhiteSpace(productId) && !value.Contains(productId)) value.Add(productId);
            }
            return OneCutPlanMaterialBinding.ValidateProductIds(value, detail);
        }
        /// <summary>
        /// Returns false for paginated detail or an empty ID list. Otherwise each ID needs at least
        /// one row whose videoMaterial is an array; an empty array is accepted. Unlike
        /// CanProveEmptyPlanMaterials, duplicate rows are allowed here.
        /// </summary>
        internal static bool HasCompletePlanVideoLists(Dictionary<string, object> detail, IEnumerable<string> productIds)
        {
            if (ContainsIncompletePage(detail)) return false;
            var ids = productIds.ToList();
            return ids.Count > 0 && ids.All(id => ReadPlanProductRows(detail).Any(raw =>
            {
                var row = raw as Dictionary<string, object>;
                if (!string.Equals(FirstText(row, "productId", "product_id"), id, StringComparison.Ordinal)) return false;
                var info = Value(row, "createCreativeInfo") as Dictionary<string, object>;
                var creative = Value(info, "proceduralCreative") as Dictionary<string, object>;
                var videos = Value(creative, "videoMaterial");
                return videos is object[] || videos is System.Collections.ArrayList;
            }));
        }
        /// <summary>
        /// Walks dictionaries and collections recursively. Key names are compared after removing
        /// underscores and lowercasing, so has_more, hasMore and HASMORE all match. A flag counts
        /// as set for "1" or "true" in any case, which covers a boolean true that converts to
        /// "True".
        /// </summary>
        private static bool ContainsIncompletePage(object value)
        {
            var table = value as Dictionary<string, object>;
            if (table != null)
            {
                foreach (var item in table)
                {
                    var key = item.Key.Replace("_", "").ToLowerInvariant();
                    if ((key == "hasmore" || key == "hasnext" || key == "truncated") && (Convert.ToString(item.Value) == "1" || string.Equals(Convert.ToString(item.Value), "true", StringComparison.OrdinalIgnoreCase))) return true;
                    // A cursor marks more data unless it is empty or "0". For example, next_cursor
                    // "abc" flags the response, but nextCursor 0 does not.
                    if (key == "nextcursor" && !string.IsNullOrEmpty(Convert.ToString(item.Value)) && Convert.ToString(item.Value) != "0") return true;
                    if (ContainsIncompletePage(item.Value)) return true;
                }
                object videos;
                object total;
                int expected;
                // When a dictionary holds videoMaterial plus videoMaterialTotal, or otherwise
                // total, the total must parse and equal the array length. For example, total 5
                // with 3 videos counts as incomplete.
                if (table.TryGetValue("videoMaterial", out videos) && (table.TryGetValue("videoMaterialTotal", out total) || table.TryGetValue("total", out total)) && (!int.TryParse(Convert.ToString(total), out expected) || expected != AsArray(videos).Length)) return true;
            }
            else
            {
                var values = value as System.Collections.IEnumerable;
                // Strings are enumerable as characters, so they are skipped rather than walked.
                if (values != null && !(value is string)) foreach (var item in values) if (ContainsIncompletePage(item)) return true;
            }
            return false;
        }
        /// <summary>
        /// Reads data.adDetailInfo.createMultiProductsCreative. Every row-based check in this
        /// partial class goes through here.
        /// </summary>
        private static object[] ReadPlanProductRows(Dictionary<string, object> detail)
        {
            var data = Value(detail, "data") as Dictionary<string, object>;
            var plan = Value(data, "adDetailInfo") as Dictionary<string, object>;
            return AsArray(Value(plan, "createMultiProductsCreative"));
        }
        /// <summary>
        /// Blank inputs return false. The video must appear under the product's row with the same
        /// videoId. A blank legoMid is accepted; otherwise it must equal ownerMaterialId ordinally.
        /// </summary>
        internal static bool IsVideoBoundToProduct(Dictionary<string, object> detail, string productId, string videoId, string ownerMaterialId)
        {
            if (string.IsNullOrWhiteSpace(productId) || string.IsNullOrWhiteSpace(videoId) || string.IsNullOrWhiteSpace(ownerMaterialId)) return false;
            var video = FindPlanVideo(detail, productId, videoId);
            if (video == null) return false;
            var legoMid = FirstText(video, "legoMid");
            // Accept legacy incomplete echoes only while still requiring the platform video ID.
            return string.IsNullOrWhiteSpace(legoMid) || string.Equals(legoMid, ownerMaterialId, StringComparison.Ordinal);
        }
        /// <summary>
        /// Scans rows in order and returns the first video record whose product and videoId both
        /// match. Duplicate rows for the same product are all searched.
        /// </summary>
        private static Dictionary<string, object> FindPlanVideo(Dictionary<string, object> detail, string productId, string videoId)
        {
            foreach (var item in ReadPlanProductRows(detail))
            {
                var row = item as Dictionary<string, object>;
                // Echo a match only when product and platform video agree.
                if (!string.Equals(FirstText(row, "productId", "product_id"), productId, StringComparison.Ordinal)) continue;
                var info = Value(row, "createCreativeInfo") as Dictionary<string, object>;
                var creative = Value(info, "proceduralCreative") as Dictionary<string, object>;
                foreach (var video in AsArray(Value(creative, "videoMaterial")))
                {
                    var record = video as Dictionary<string, object>;
                    if (string.Equals(FirstText(record, "videoId"), videoId, StringComparison.Ordinal)) return record;
                }
            }
            return null;
        }
        /// <summary>
        /// Gathers the distinct, non-blank legoMid values of this video across the given products.
        /// Example: A has "m1" and B has a blank value, so the result is "m1". If A has "m1" and B
        /// has "m2", the method throws. With none found, it returns the fallback, or empty when the
        /// fallback is null.
        /// </summary>
        internal static string ReadPlanLibraryMaterialId(Dictionary<string, object> detail, IEnumerable<string> productIds, string videoId, string fallbackOwnerId)
        {
            var mids = productIds.Select(productId => FindPlanVideo(detail, productId, videoId)).Where(record => record != null).Select(record => FirstText(record, "legoMid")).Where(mid => !string.IsNullOrWhiteSpace(mid)).Distinct(StringComparer.Ordinal).ToList();
            if (mids.Count > 1) throw new OneCutPlatformNonRetryableException("PLAN_OWNER_MAPPING_CONFLICT", "该视频已在计划中，但各商品的素材库 ID 映射不同；已阻止重复追加，请核对计划素材映射后重试。");
            return mids.Count == 1 ? mids[0] : fallbackOwnerId ?? string.Empty;
        }
        /// <summary>
        /// Throws on the first product that lacks a reusable title and names that product. An empty
        /// product list passes.
        /// </summary>
        internal static void RequireExistingPlanTitles(Dictionary<string, object> detail, IEnumerable<string> productIds)
        {
            foreach (var productId in productIds)
            {
                if (!HasExistingPlanTitle(detail, productId))
                {
                    throw new OneCutPlatformNonRetryableException("PLAN_TITLE_REQUIRED", "目标计划的商品 " + productId + " 尚无可复用的普通标题，请先在千川计划中添加标题后重试；软件只添加视频。");
                }
            }
        }
        /// <summary>
        /// True when any row for the product has a titleMaterial entry with a non-blank title and
        /// materialSceneType equal to 0.
        /// </summary>
        internal static bool HasExistingPlanTitle(Dictionary<string, object> detail, string productId)
        {
            return ReadPlanProductRows(detail)
                .Select(raw => raw as Dictionary<string, object>)
                .Where(row => string.Equals(FirstText(row, "productId", "product_id"), productId, StringComparison.Ordinal))
                .Any(row =>
                {
                    var info = Value(row, "createCreativeInfo") as Dictionary<string, object>;
                    var creative = Value(info, "proceduralCreative") as Dictionary<string, object>;
                    return AsArray(Value(creative, "titleMaterial")).Any(raw =>
                    {
                        var title = raw as Dictionary<string, object>;
                        return !string.IsNullOrWhiteSpace(FirstText(title, "title")) && IntegerValue(Value(title, "materialSceneType")) == 0;
                    });
                });
        }
        /// <summary>
        /// Trims the source, then runs it through the title policy. In "manual" mode any change the
        /// policy makes is rejected, so the trimmed input must already be exactly valid. In
        /// "original" mode a changed title is accepted with a warning. Other modes only fail when
        /// the policy rejects the title, and the warning stays empty.
        /// </summary>
        internal static string PrepareInitialPlanTitle(string mode, string source, out string warning)
        {
            warning = string.Empty;
            var original = (source ?? string.Empty).Trim();
            string prepared;
            bool changed;
            string reason;
            if (!OneCutQianchuanTitlePolicy.TryPrepare(original, out prepared, out changed, out reason))
            {
                throw new OneCutPlatformNonRetryableException(
                    "PLAN_INITIAL_TITLE_INVALID",
                    mode == "manual"
                        ? OneCutQianchuanTitlePolicy.DescribeManualTitleFailure(original, prepared)
                        : "计划初始标题不符合千川要求：" + reason);
            }

            if (mode == "manual"
                && !string.Equals(original, prepared, StringComparison.Ordinal))
            {
                throw new OneCutPlatformNonRetryableException(
                    "PLAN_MANUAL_TITLE_INVALID",
                    OneCutQianchuanTitlePolicy.DescribeManualTitleFailure(original, prepared));
            }

            if (mode == "original" && changed)
            {
                warning = "计划初始标题使用了按千川规则整理后的本批首条视频原标题。";
            }
            return prepared;
        }
        /// <summary>
        /// Builds the single-product video body first, so video and ID errors throw before the
        /// title is checked. It then attaches titleMaterial to that product's proceduralCreative.
        /// The casts rely on the structure just built by BuildVideoOnlyPlanBindingBody.
        /// </summary>
        internal static Dictionary<string, object> BuildInitialTitleAndVideoBody(string planId, string productId, string title, string videoId, Dictionary<string, object> video)
        {
            var body = BuildVideoOnlyPlanBindingBody(planId, new[] { productId }, videoId, video);
            var products = ((object[])body["createMultiProductsCreative"]);
            var product = products[0] as Dictionary<string, object>;
            var info = (Dictionary<string, object>)product["createCreativeInfo"];
            var creative = (Dictionary<string, object>)info["proceduralCreative"];
            creative["titleMaterial"] = BuildPlanTitleMaterial(title);
            return body;
        }
    }
}
