/*
 * Checks a plan material-binding request against the plan detail the platform returned: each
 * requested product must appear in the plan, and the single awemeUid value bound to it is
 * resolved. ProductAweme scans the detail's product list and returns that digit string, returns an
 * empty string when none is bound, or throws a non-retryable exception. ValidateProductIds and
 * Prepare both require that either every product has a value or none does. Prepare then renames
 * the request's camelCase keys to PascalCase and writes in the resolved values, but only when
 * values exist; otherwise it returns the body untouched.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto {
    internal static class OneCutPlanMaterialBinding {
        /// <summary>
        /// Returns null for a null dictionary or a missing key, so nested lookups can chain through
        /// absent levels without their own checks.
        /// </summary>
        private static object Get(Dictionary<string, object> value, string key) {
            return value != null && value.TryGetValue(key, out object result) ? result : null;
        }

        /// <summary>
        /// Null becomes an empty string so callers can test Length; invariant culture keeps numbers
        /// stable, e.g. a long 12345 gives "12345".
        /// </summary>
        private static string Text(object value) {
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The second key is used only when the first is missing or holds null, e.g. product_id
        /// when productId is absent.
        /// </summary>
        private static object Either(Dictionary<string, object> value, string first, string second) {
            return Get(value, first) ?? Get(value, second);
        }

        /// <summary>
        /// Throws PLAN_DETAIL_REQUIRED when the detail, its data or data.adDetailInfo is missing or
        /// not a dictionary.
        /// </summary>
        private static Dictionary<string, object> Ad(Dictionary<string, object> detail) {
            var data = Get(detail, "data") as Dictionary<string, object>;
            var ad = Get(data, "adDetailInfo") as Dictionary<string, object>;
            if (ad == null) throw new OneCutPlatformNonRetryableException("PLAN_DETAIL_REQUIRED", "目标计划详情不完整，无法确认商品与抖音号，请刷新计划后重试。");
            return ad;
        }

        private static string ProductAweme(Dictionary<string, object> detail, string productId) {
            var ad = Ad(detail);
            // Accepts "true" in any case or "1"; a boolean true converts to "True" and also
            // matches.
            var multi = string.Equals(Text(Get(ad, "isMultiAwemeUid")), "true", StringComparison.OrdinalIgnoreCase)
                || Text(Get(ad, "isMultiAwemeUid")) == "1";
            var products = Get(ad, "createMultiProductsCreative") as IEnumerable;
            string aweme = null;
            var found = false;
            if (products != null)
                foreach (var item in products) {
                    var product = item as Dictionary<string, object>;
                    // Matching is ordinal; an entry that is not a dictionary yields empty text and
                    // so matches only an empty productId.
                    if (!string.Equals(Text(Either(product, "productId", "product_id")), productId, StringComparison.Ordinal)) continue;
                    var value = Either(product, "awemeUid", "AwemeUID");
                    var text = Text(value).Trim();
                    // A non-empty value is rejected if it arrived as a double, float or decimal,
                    // is all zeros, or has any non-digit character: "123" passes, "00" and "12a"
                    // throw.
                    if (text.Length != 0 && (value is double || value is float || value is decimal || text.Trim('0').Length == 0 || !Regex.IsMatch(text, "^[0-9]+$")))
                        throw new OneCutPlatformNonRetryableException("PLAN_AWEME_ID_INVALID", "商品 " + productId + " 的抖音号标识无效，请刷新计划后重试。");
                    // An empty value is allowed only when the plan is not multi-aweme.
                    if (multi && text.Length == 0)
                        throw new OneCutPlatformNonRetryableException("PLAN_AWEME_REQUIRED", "目标计划的商品 " + productId + " 未返回已绑定的抖音号，请刷新计划或在千川后台检查商品的抖音号后重试。");
                    // A product listed more than once must carry the same value each time; "5"
                    // followed by "" throws.
                    if (found && !string.Equals(aweme, text, StringComparison.Ordinal))
                        throw new OneCutPlatformNonRetryableException("PLAN_AWEME_AMBIGUOUS", "目标计划的商品 " + productId + " 对应多个抖音号，无法确定本次视频的目标抖音号，请在千川后台确认后重试。");
                    aweme = text;
                    found = true;
                }
            // When the product matched but had no value, the empty string is returned.
            if (!found) throw new OneCutPlatformNonRetryableException("PLAN_PRODUCT_REQUIRED", "目标计划中未找到商品 " + productId + "，请刷新计划后重试。");
            return aweme;
        }

        /// <summary>
        /// Enforces the all-or-none rule: with three products, zero or three values pass, two
        /// throw. An empty list passes and the input list is returned as is.
        /// </summary>
        internal static IList<string> ValidateProductIds(IList<string> productIds, Dictionary<string, object> detail) {
            var withAweme = 0;
            foreach (var productId in productIds) if (ProductAweme(detail, productId).Length != 0) withAweme++;
            if (withAweme != 0 && withAweme != productIds.Count) throw new OneCutPlatformNonRetryableException("PLAN_AWEME_REQUIRED", "部分商品未返回对应的抖音号，已停止本次绑定，请刷新计划后重试。");
            return productIds;
        }

        private static Dictionary<string, object> Rename(Dictionary<string, object> source, string[] oldKeys, string[] newKeys) {
            if (source == null) throw new InvalidOperationException("计划素材请求结构不完整。");
            // Copies the source so the caller's dictionary is never changed; only old keys present
            // are moved, and having both an old and a new key throws.
            var target = new Dictionary<string, object>(source, StringComparer.Ordinal);
            for (var index = 0; index < oldKeys.Length; index++) {
                if (!target.TryGetValue(oldKeys[index], out var value)) continue;
                if (target.ContainsKey(newKeys[index])) throw new InvalidOperationException("计划素材请求存在重复字段。");
                target.Remove(oldKeys[index]);
                target[newKeys[index]] = value;
            }
            return target;
        }

        internal static Dictionary<string, object> Prepare(Dictionary<string, object> body, Dictionary<string, object> detail) {
            var products = Either(body, "createMultiProductsCreative", "CreateMultiProductsCreative") as IEnumerable;
            if (products == null) throw new InvalidOperationException("计划素材请求缺少商品。");
            var normalized = new List<object>();
            var withAweme = 0;
            foreach (var item in products) {
                var product = item as Dictionary<string, object>;
                var productId = Text(Either(product, "productId", "ProductId"));
                var requested = ProductAweme(detail, productId);
                var existing = Text(Either(product, "awemeUid", "AwemeUID"));
                // A value already in the request must equal the plan's exactly; an empty one is
                // filled in below.
                if (existing.Length != 0 && existing != requested)
                    throw new OneCutPlatformNonRetryableException("PLAN_AWEME_CHANGED", "商品 " + productId + " 的抖音号与计划详情不一致，请刷新后重试。");
                if (requested.Length != 0) withAweme++;
                var renamedProduct = Rename(product, new[] { "productId", "awemeUid", "createCreativeInfo" }, new[] { "ProductId", "AwemeUID", "CreateCreativeInfo" });
                if (requested.Length != 0) renamedProduct["AwemeUID"] = requested;
                // Rename throws when CreateCreativeInfo or ProceduralCreative is missing or not a
                // dictionary, so every product needs both even if the body ends up returned
                // unchanged.
                var creative = Get(renamedProduct, "CreateCreativeInfo") as Dictionary<string, object>;
                var renamedCreative = Rename(creative, new[] { "proceduralCreative" }, new[] { "ProceduralCreative" });
                renamedCreative["ProceduralCreative"] = Rename(Get(renamedCreative, "ProceduralCreative") as Dictionary<string, object>,
                    new[] { "videoMaterial", "titleMaterial", "imageMaterial" }, new[] { "VideoMaterial", "TitleMaterial", "ImageMaterial" });
                renamedProduct["CreateCreativeInfo"] = renamedCreative;
                normalized.Add(renamedProduct);
            }
            if (normalized.Count == 0) throw new InvalidOperationException("计划素材请求缺少商品。");
            // With no values anywhere, the normalized copies are discarded and the original body
            // goes out.
            if (withAweme == 0) return body;
            if (withAweme != normalized.Count) throw new OneCutPlatformNonRetryableException("PLAN_AWEME_REQUIRED", "部分商品未返回对应的抖音号，已停止本次绑定，请刷新计划后重试。");
            // Top-level keys are renamed, then the product array is replaced with the normalized
            // copies.
            var request = Rename(body, new[] { "aggregateAID", "createMultiProductsCreative" }, new[] { "AggregateAID", "CreateMultiProductsCreative" });
            request["CreateMultiProductsCreative"] = normalized.ToArray();
            return request;
        }
    }
}
