/*
 * Builds the nested dictionary payloads that the serializer turns into ad-plan creation requests,
 * and reads the platform's JSON replies for the bound user, name checks, text checks, creation
 * results, plan inventory pages and eligible product pages. The builders check IDs, budget, mode
 * and ROI before emitting anything. Every parser goes through ParseDictionary and
 * IsBusinessSuccess, then reads fields with the Value, TextValue, IntegerValue and BooleanValue
 * helpers, which return null, empty or a fallback instead of throwing. Inventory and eligibility
 * pages are merged one page at a time into containers the caller owns. CheckGroupAvailability,
 * GroupMatchesPlan and MatchCreationResult then consult those containers. RunSelfTests drives
 * these paths with fixed sample data and chains the self-tests of other components.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal static class AutoPlanPacketContract
    {
        /// <summary>
        /// One shared serializer for every parse. MaxJsonLength is raised to Int32.MaxValue so that
        /// large list pages are not rejected by the default length limit. RecursionLimit caps
        /// nesting depth at 100.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer
        {
            MaxJsonLength = Int32.MaxValue,
            RecursionLimit = 100
        };

        /// <summary>
        /// Accepts only strings made entirely of 6 to 32 digits. .NET's \d also matches non-ASCII
        /// decimal digits. For example, "12345" fails and "123456" passes. Null is treated as
        /// empty, so it fails.
        /// </summary>
        internal static bool IsStableId(string value)
        {
            return Regex.IsMatch(value ?? String.Empty, @"^\d{6,32}$");
        }

        internal static bool IsSessionUnavailableError(string value)
        {
            // A null or whitespace-only message is never classified as a session failure.
            value = (value ?? String.Empty).Trim();
            if (value.Length == 0) return false;
            // Classifies by substring rather than exact match, so a longer message such as
            // "千川账户WebView会话不存在。" still counts. A plain business error such as a duplicate plan
            // name does not count. The self-tests check both cases.
            return value.IndexOf("WebView", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("OFFICIAL_REQUEST_RUNTIME_MISSING", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("OFFICIAL_REQUEST_CLIENT_MISSING", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("OFFICIAL_REQUEST_NOT_READY", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("TRANSPORT_NOT_OFFICIAL", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("官方请求客户端未被使用", StringComparison.Ordinal) >= 0;
        }

        internal static Dictionary<string, object> BuildSingleProductPayload(string advertiserId, string boundUserId,
            string creativeSource, string productId, string planName, decimal dailyBudgetYuan, bool autoPauseAfterCreation)
        {
            // Defaults to the "放量投放" mode with an ROI of 0. That is valid because ROI is only
            // checked and emitted for the full-domain modes.
            return BuildSingleProductPayload(advertiserId, boundUserId, creativeSource, productId, planName,
                dailyBudgetYuan, "放量投放", 0m, autoPauseAfterCreation);
        }

        internal static Dictionary<string, object> BuildSingleProductPayload(string advertiserId, string boundUserId,
            string creativeSource, string productId, string planName, decimal dailyBudgetYuan, string deliveryMode,
            decimal roiTarget, bool autoPauseAfterCreation)
        {
            // All three IDs must pass IsStableId before anything is built, so a malformed ID
            // throws and never reaches a payload.
            if (!IsStableId(advertiserId)) throw new InvalidOperationException("千川广告账户ID无效。");
            if (!IsStableId(boundUserId)) throw new InvalidOperationException("千川默认绑定抖音号无效。");
            if (!IsStableId(productId)) throw new InvalidOperationException("商品ID无效。");
            planName = (planName ?? String.Empty).Trim();
            // The length limit counts UTF-16 code units after trimming. An empty name, or one of
            // 201 or more units, throws.
            if (planName.Length == 0 || planName.Length > 200) throw new InvalidOperationException("计划名称为空或超过200个字符。");
            deliveryMode = (deliveryMode ?? String.Empty).Trim();
            // "乘方投放" turns on both multi and fullDomain, so it gets every full-domain rule plus
            // the extra changes near the end. "全域投放" gets only the full-domain rules. "放量投放" gets
            // neither. Any other text, including empty, throws on the next check.
            bool multi = String.Equals(deliveryMode, "乘方投放", StringComparison.Ordinal);
            bool fullDomain = String.Equals(deliveryMode, "全域投放", StringComparison.Ordinal) || multi;
            bool constantVolume = String.Equals(deliveryMode, "放量投放", StringComparison.Ordinal);
            if (!fullDomain && !constantVolume) throw new InvalidOperationException("请选择控成本、放量或乘方投放。");
            // For example, 299 in "全域投放" throws, while 30 in "放量投放" is accepted. The upper bound
            // of 1,000,000 is the same for every mode.
            decimal minimumBudget = fullDomain ? 300m : 30m;
            if (dailyBudgetYuan < minimumBudget || dailyBudgetYuan > 1000000m)
                throw new InvalidOperationException(deliveryMode + "的单计划日预算必须在 ¥" + minimumBudget.ToString("0", CultureInfo.InvariantCulture) + " 至 ¥1,000,000 之间。");
            // ROI must survive rounding to two places unchanged. For example, 1.35 passes, while
            // 1.355 and 0 throw. This rule applies only when fullDomain is set.
            if (fullDomain && (roiTarget < 0.01m || roiTarget > 100m || Decimal.Round(roiTarget, 2) != roiTarget))
                throw new InvalidOperationException(deliveryMode + "的ROI目标必须在 0.01 至 100 之间，最多两位小数。");
            // Converts yuan to the request's integer budget unit by multiplying by 100000 and
            // rounding half away from zero. For example, 30 becomes 3000000, 300 becomes 30000000,
            // and 30.000005 becomes 3000001. The self-tests expect exactly these strings.
            long budget = Decimal.ToInt64(Decimal.Round(dailyBudgetYuan * 100000m, 0, MidpointRounding.AwayFromZero));

            // This is the creative setting that carries the real bound user ID and the trimmed
            // creative source. It stays unchanged even in multi mode, because only the separate
            // setting inside deliveryCmd is rewritten there.
            Dictionary<string, object> creativeSetting = new Dictionary<string, object>
            {
                { "iesCoreUserId", boundUserId },
                { "creativeSource", (creativeSource ?? String.Empty).Trim() },
                { "hideInAweme", true }
            };
            // This is the per-product creative entry. BuildProductsPayload builds one of these per
            // product by calling this method again and extracting this object.
            Dictionary<string, object> createMultiProductsCreative = new Dictionary<string, object>
            {
                { "productId", productId },
                { "isUserEdit", false },
                { "createCreativeInfo", new Dictionary<string, object>
                    {
                        { "creativeType", 2 },
                        { "creativeSetting", creativeSetting },
                        { "proceduralCreative", new Dictionary<string, object>
                            {
                                { "blockVideoMaterial", new object[0] },
                                { "blockImageMaterials", new object[0] }
                            }
                        }
                    }
                }
            };

            Dictionary<string, object> deliveryExtra = new Dictionary<string, object>();
            // smartBidType is 0 for the full-domain modes and 7 for "放量投放". MergePlanInventoryPage
            // maps 7 back to "放量投放" and the other requested type to "全域投放". The budget is sent as
            // an invariant-culture string.
            Dictionary<string, object> deliveryStrategyCmd = new Dictionary<string, object>
            {
                { "budgetMode", 0 },
                { "deepExternalAction", 576 },
                { "smartBidType", fullDomain ? 0 : 7 },
                { "overallROICostItems", new object[0] },
                { "budget", budget.ToString(CultureInfo.InvariantCulture) },
                { "scheduleType", 1 },
                { "QCPXMode", 2 }
            };
            // The key is added only for the full-domain modes, so a "放量投放" payload has no
            // ecpRoi2Goal at all, which the self-test checks. The earlier check guarantees that
            // this rounding leaves the value unchanged.
            if (fullDomain) deliveryStrategyCmd["ecpRoi2Goal"] = Decimal.Round(roiTarget, 2);
            // This createCreativeInfo and its creativeSetting are separate dictionary instances
            // from the ones inside createMultiProductsCreative. Changing one does not affect the
            // other.
            Dictionary<string, object> deliveryCmd = new Dictionary<string, object>
            {
                { "createCreativeInfo", new Dictionary<string, object>
                    {
                        { "creativeSetting", new Dictionary<string, object>
                            {
                                { "iesCoreUserId", boundUserId }
                            }
                        },
                        { "enableSelfSelectMaterial", false }
                    }
                },
                { "deliveryExtra", deliveryExtra },
                { "deliveryStrategyCmd", deliveryStrategyCmd },
                { "promotionObjectCmd", new Dictionary<string, object>
                    {
                        { "iesCoreUserId", boundUserId },
                        { "productIDs", new object[] { productId } },
                        { "productChannels", new Dictionary<string, object>() },
                        { "productTagList", new Dictionary<string, object>() }
                    }
                },
                { "createMultiProductsCreative", new object[] { createMultiProductsCreative } }
            };

            // enableFollowMaterial starts as fullDomain. Multi mode and multi-product groups later
            // force it to false.
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "aavid", advertiserId },
                { "marGoal", 1 },
                { "campaignScene", 0 },
                { "campaignType", 1 },
                { "orderChannel", 1 },
                { "extra", new Dictionary<string, object>
                    {
                        { "boundUserID", new object[] { boundUserId } }
                    }
                },
                { "autoManageCmd", new Dictionary<string, object>
                    {
                        { "enableAutoManage", true },
                        { "autoManageStrategyCmd", 0 },
                        { "enableFollowMaterial", fullDomain },
                        { "enableAutoPause", autoPauseAfterCreation },
                        { "adlabMode", 1 },
                        { "enableSmartSelectMaterial", true },
                        { "enableAigcCreative", false },
                        { "enableStarCreative", false }
                    }
                },
                { "deliveryCmds", new object[] { deliveryCmd } },
                { "UTMParams", new Dictionary<string, object>
                    {
                        { "Campaign", String.Empty },
                        { "Medium", String.Empty },
                        { "Source", String.Empty },
                        { "Term", String.Empty },
                        { "Content", String.Empty },
                        { "Id", String.Empty }
                    }
                },
                { "orderName", planName }
            };
            // Multi-mode adjustments are applied after construction by casting back to the nested
            // dictionaries. This works because the payload holds these same dictionary instances,
            // not copies. promotionObjectCmd and deliveryCmd's creativeSetting get iesCoreUserId
            // "1", while awemeUID on the creative entry keeps the real bound user ID.
            if (multi)
            {
                deliveryStrategyCmd["overallROICostItems"] = new object[] { 3, 4 };
                createMultiProductsCreative["awemeUID"] = boundUserId;
                ((Dictionary<string, object>)deliveryCmd["promotionObjectCmd"])["iesCoreUserId"] = "1";
                Dictionary<string, object> createCreative = (Dictionary<string, object>)deliveryCmd["createCreativeInfo"];
                // This adds creativeType to deliveryCmd's createCreativeInfo, which did not have
                // one before.
                createCreative["creativeType"] = 2;
                Dictionary<string, object> setting = (Dictionary<string, object>)createCreative["creativeSetting"];
                setting["iesCoreUserId"] = "1";
                setting["enableComment"] = true;
                setting["hideInAweme"] = true;
                Dictionary<string, object> autoManage = (Dictionary<string, object>)payload["autoManageCmd"];
                autoManage["adlabScene"] = 1;
                autoManage["isMultiAwemeUID"] = true;
                autoManage["noAwemeUID"] = false;
                autoManage["enableFollowMaterial"] = false;
                ((Dictionary<string, object>)deliveryCmd["promotionObjectCmd"])["autoAwemeMaterial"] = false;
            }
            return payload;
        }

        /// <summary>
        /// Validates the whole group first, then builds a complete single-product payload from the
        /// first ID. A one-product group is returned as is. Otherwise productIDs is replaced with
        /// every ID, and the creative list is rebuilt with one entry per product. Each entry is
        /// built by a full BuildSingleProductPayload call, so every product also goes through the
        /// ID, budget and ROI checks.
        /// </summary>
        internal static Dictionary<string, object> BuildProductsPayload(string advertiserId, string boundUserId, string creativeSource,
            IList<string> productIds, string planName, decimal budget, string mode, decimal roi, bool autoPause)
        {
            // Group rules run before any payload is built. A multi-product group is therefore
            // rejected for any mode other than "全域投放" without building anything.
            string invalidReason = ValidateProductGroup(productIds, mode);
            if (!String.IsNullOrEmpty(invalidReason)) throw new InvalidOperationException(invalidReason);
            Dictionary<string, object> payload = BuildSingleProductPayload(advertiserId, boundUserId, creativeSource,
                productIds[0], planName, budget, mode, roi, autoPause);
            if (productIds.Count == 1) return payload;
            // The 50-unit name limit applies only to groups of two or more. A name over 200 has
            // already thrown inside the first build, and a name of 51 to 200 throws here.
            if ((planName ?? String.Empty).Trim().Length > 50)
                throw new InvalidOperationException("合建计划名称不能超过50个字符。");
            // These casts rely on the shape BuildSingleProductPayload produces: deliveryCmds is an
            // object[] holding exactly one dictionary.
            Dictionary<string, object> delivery = (Dictionary<string, object>)((object[])payload["deliveryCmds"])[0];
            ((Dictionary<string, object>)delivery["promotionObjectCmd"])["productIDs"] = productIds.ToArray();
            delivery["createMultiProductsCreative"] = productIds.Select(id =>
            {
                Dictionary<string, object> singlePayload = BuildSingleProductPayload(advertiserId, boundUserId, creativeSource,
                    id, planName, budget, mode, roi, autoPause);
                Dictionary<string, object> singleDelivery = (Dictionary<string, object>)((object[])singlePayload["deliveryCmds"])[0];
                return ((object[])singleDelivery["createMultiProductsCreative"])[0];
            }).ToArray();
            ((Dictionary<string, object>)payload["autoManageCmd"])["enableFollowMaterial"] = false;
            return payload;
        }

        /// <summary>
        /// Returns an error message for the caller to show, or an empty string when the group is
        /// acceptable. Checks run in order: count from 1 to 30, then ID format and ordinal
        /// duplicates, then mode. The mode is compared as given, without the trimming the builder
        /// applies.
        /// </summary>
        internal static string ValidateProductGroup(IList<string> productIds, string mode)
        {
            if (productIds == null || productIds.Count < 1 || productIds.Count > 30) return "一个计划需要1–30款商品。";
            if (productIds.Any(id => !IsStableId(id)) || productIds.Distinct().Count() != productIds.Count)
                return "商品ID无效或重复，整组未发送。";
            if (productIds.Count > 1 && mode != "全域投放") return "多商品合建目前仅支持全域控成本。";
            return String.Empty;
        }

        internal static string CheckGroupAvailability(IList<string> productIds, AutoPlanPacketInventory inventory,
            AutoPlanPacketEligibility eligibility, bool allowExisting = false)
        {
            // Stops at the first product that fails and reports only that one. An empty list
            // returns empty.
            foreach (string productId in productIds)
            {
                AutoPlanPacketExistingPlan existing;
                // A product that already has a plan blocks the group unless allowExisting is set.
                // The eligibility check below applies either way.
                if (!allowExisting && inventory.ByProductId.TryGetValue(productId, out existing))
                    return "商品 " + productId + " 已存在" + existing.DeliveryType + "计划：" + existing.PlanName + "；本组未发送。";
                if (!eligibility.ProductIds.Contains(productId))
                    return "商品 " + productId + " 已不在官方可投列表中；本组未发送，请刷新计划状态并核对商品。";
            }
            return String.Empty;
        }

        internal static bool GroupMatchesPlan(AutoPlanPacketInventory inventory, IList<string> productIds, string planId)
        {
            // Looks up composite keys made of plan ID, a newline and product ID. The result is
            // true only when every product in the group is recorded under that plan. Extra
            // products under the same plan do not make it false. A null inventory or an empty list
            // gives false.
            return inventory != null && productIds != null && productIds.Count > 0
                && productIds.All(productId => inventory.ByPlanId.ContainsKey(planId + "\n" + productId));
        }

        internal static AutoPlanPacketExistingPlan MatchCreationResult(AutoPlanPacketInventory inventory,
            IList<string> productIds, string planName, string planId, string deliveryMode)
        {
            // Refuses to match against an inventory that is not marked verified or that carries an
            // error. Also refuses an empty, malformed or duplicated product list, returning null
            // rather than guessing.
            if (inventory == null || !inventory.Verified || !String.IsNullOrEmpty(inventory.Error)
                || productIds == null || productIds.Count == 0 || productIds.Any(id => !IsStableId(id))
                || productIds.Distinct().Count() != productIds.Count)
                return null;
            bool knownId = IsStableId(planId);
            // Without a stable plan ID, both name and delivery mode are required, because the name
            // is the only key left for finding candidates.
            if (!knownId && (String.IsNullOrWhiteSpace(planName) || String.IsNullOrWhiteSpace(deliveryMode)))
                return null;
            // Treats "全域投放" and "控成本投放" as the same mode, so a request and a stored row using
            // either spelling compare equal.
            Func<string, string> mode = value => value == "全域投放" ? "控成本投放" : value;
            // Finds candidate plan IDs by exact ID when the ID is known, otherwise by exact name.
            // Duplicates and non-stable IDs are dropped.
            var candidateIds = inventory.ByPlanId.Values
                .Where(item => item != null && (knownId ? item.PlanId == planId : item.PlanName == planName))
                .Select(item => item.PlanId)
                .Distinct(StringComparer.Ordinal)
                .Where(IsStableId)
                .ToList();
            var exact = new List<AutoPlanPacketExistingPlan>();
            foreach (string candidate in candidateIds)
            {
                // Gathers every stored row for the candidate plan. The plan's product set must
                // equal the requested set exactly, so a plan with one extra or one missing product
                // is skipped.
                List<AutoPlanPacketExistingPlan> items = inventory.ByPlanId.Values
                    .Where(item => item != null && item.PlanId == candidate).ToList();
                var candidateProductIds = new HashSet<string>(items.Select(item => item.ProductId), StringComparer.Ordinal);
                if (!candidateProductIds.SetEquals(productIds)) continue;
                // Every row of the candidate must agree on name (when matching by name) and on
                // normalized mode (when a mode is given). A single disagreeing row rejects the
                // candidate.
                if (items.Any(item => (!knownId && item.PlanName != planName)
                    || (!String.IsNullOrWhiteSpace(deliveryMode) && mode(item.DeliveryType) != mode(deliveryMode))))
                    continue;
                // productIds[0] is always present here because the sets were just proven equal.
                exact.Add(items.First(item => item.ProductId == productIds[0]));
            }
            // Succeeds only on exactly one match. Two plans with the same name and the same
            // products return null, as does no match.
            return exact.Count == 1 ? exact[0] : null;
        }

        /// <summary>
        /// Fills identity only when data.userId is a stable ID and nickName is non-blank. The
        /// nickname becomes CreativeSource, which BuildSingleProductPayload later sends as
        /// creativeSource.
        /// </summary>
        internal static bool TryParseDefaultAwemeUser(string json, out AutoPlanPacketIdentity identity, out string error)
        {
            identity = null;
            error = String.Empty;
            Dictionary<string, object> root = ParseDictionary(json);
            if (!IsBusinessSuccess(root, out error)) return false;
            Dictionary<string, object> data = DictionaryValue(root, "data");
            string userId = TextValue(Value(data, "userId"));
            string userName = TextValue(Value(data, "nickName")).Trim();
            if (!IsStableId(userId) || String.IsNullOrWhiteSpace(userName))
            {
                error = "官方页面未返回可用的默认绑定抖音号。";
                return false;
            }
            identity = new AutoPlanPacketIdentity
            {
                BoundUserId = userId,
                CreativeSource = userName,
                SupportMall = BooleanValue(Value(DictionaryValue(data, "productUniPromInfo"), "isAllowMall")
                    ?? Value(DictionaryValue(data, "productUniPromInfo"), "IsAllowMall"))
            };
            return true;
        }

        /// <summary>
        /// Key presence is required rather than defaulting: a missing isExisted fails the parse
        /// instead of being read as "not existing".
        /// </summary>
        internal static bool TryParseNameCheck(string json, out bool exists, out string error)
        {
            exists = false;
            error = String.Empty;
            Dictionary<string, object> root = ParseDictionary(json);
            if (!IsBusinessSuccess(root, out error)) return false;
            Dictionary<string, object> data = DictionaryValue(root, "data");
            object value;
            if (data == null || !data.TryGetValue("isExisted", out value))
            {
                error = "计划名称查重响应缺少 isExisted。";
                return false;
            }
            // Accepts true, "true" or any nonzero integer as existing.
            exists = BooleanValue(value);
            return true;
        }

        internal static bool TryParseTextCheck(string json, out string error)
        {
            error = String.Empty;
            Dictionary<string, object> root = ParseDictionary(json);
            if (!IsBusinessSuccess(root, out error)) return false;
            Dictionary<string, object> data = DictionaryValue(root, "data");
            // Only a status_value of "passed", in any case, counts as success. A missing value
            // gives an empty string and fails with the top-level message or the default text.
            string status = TextValue(Value(data, "status_value"));
            if (!String.Equals(status, "passed", StringComparison.OrdinalIgnoreCase))
            {
                error = FirstNonEmpty(TextValue(Value(root, "message")), "计划名称未通过官方文本校验。");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Every failure sets ResultUnknown when the plan may have been created anyway. Success is
        /// set only when the business status is OK and both IDs are stable.
        /// </summary>
        internal static AutoPlanPacketCreateResult ParseCreateResult(AutoPlanPacketResponse response)
        {
            var result = new AutoPlanPacketCreateResult { ErrorCode = String.Empty, Message = String.Empty,
                OrderId = String.Empty, AdId = String.Empty };
            if (response == null || response.HttpStatus < 200 || response.HttpStatus >= 300)
            {
                // The outcome is unknown when there is no response at all, or when the request was
                // not known to be undispatched and the status is 0, 408 or 500 and above. For
                // example, 404 gives CREATE_HTTP_FAILED, 502 gives CREATE_TRANSPORT_UNKNOWN, and
                // RequestDispatched false gives CREATE_NOT_SENT with ResultUnknown left false.
                result.ResultUnknown = response == null || (response.RequestDispatched != false && (response.HttpStatus == 0
                    || response.HttpStatus == 408 || response.HttpStatus >= 500));
                result.ErrorCode = response != null && response.RequestDispatched == false ? "CREATE_NOT_SENT"
                    : (result.ResultUnknown ? "CREATE_TRANSPORT_UNKNOWN" : "CREATE_HTTP_FAILED");
                result.Message = FirstNonEmpty(response == null ? String.Empty : response.Error, "创建接口未返回成功的HTTP状态。");
                return result;
            }
            // The self-test sends a 200 with an empty Body and expects this branch, with
            // ResultUnknown true and Success false.
            if (!response.HasBody)
            {
                result.ResultUnknown = true;
                result.ErrorCode = "CREATE_EMPTY_RESPONSE";
                result.Message = "创建接口HTTP成功但响应正文为空，必须查询计划列表复核，禁止直接重试。";
                return result;
            }
            Dictionary<string, object> root = ParseDictionary(response.Body);
            // status_code presence is required here because IsBusinessSuccess accepts a root
            // without it. A body with no status_code is therefore treated as undecidable rather
            // than as success.
            if (root == null || Value(root, "status_code") == null)
            {
                result.ResultUnknown = true;
                result.ErrorCode = "CREATE_INVALID_RESPONSE";
                result.Message = "创建响应无法判定，必须先只读核验，禁止再次提交。";
                return result;
            }
            string businessError;
            if (!IsBusinessSuccess(root, out businessError))
            {
                // A business rejection is treated as definite, so ResultUnknown stays false.
                result.ErrorCode = "CREATE_BUSINESS_FAILED";
                result.Message = FirstNonEmpty(businessError, "平台拒绝创建计划。");
                return result;
            }
            Dictionary<string, object> data = DictionaryValue(root, "data");
            result.OrderId = TextValue(Value(data, "orderId"));
            result.AdId = TextValue(Value(data, "adId"));
            // A success status without two stable IDs cannot be tied to a plan, so the outcome is
            // marked unknown.
            if (!IsStableId(result.OrderId) || !IsStableId(result.AdId))
            {
                result.ResultUnknown = true;
                result.ErrorCode = "CREATE_IDS_MISSING";
                result.Message = "创建接口业务状态成功但未返回稳定计划ID，必须查询列表复核。";
                return result;
            }
            result.Success = true;
            result.Message = "创建成功";
            return result;
        }

        internal static bool MergePlanInventoryPage(string json, int requestedSmartBidType,
            AutoPlanPacketInventory inventory, out int totalPage, out string error)
        {
            // Shortcut for page 1.
            return MergePlanInventoryPageForRequest(json, requestedSmartBidType, inventory, out totalPage, out error, 1);
        }

        /// <summary>
        /// Validates one plan-list page and merges its rows into inventory. Records are handed to
        /// inventory.Remember as they are checked, so a failure on a later record returns false
        /// after earlier rows of the same page have already been merged. totalPage comes from
        /// pagination validation and stays 1 on earlier failures.
        /// </summary>
        internal static bool MergePlanInventoryPageForRequest(string json, int requestedSmartBidType,
            AutoPlanPacketInventory inventory, out int totalPage, out string error, int requestedPage)
        {
            totalPage = 1;
            error = String.Empty;
            if (inventory == null)
            {
                error = "计划库存容器不存在。";
                return false;
            }
            Dictionary<string, object> root = ParseDictionary(json);
            if (!IsBusinessSuccess(root, out error)) return false;
            // Required explicitly because IsBusinessSuccess alone lets a missing status_code
            // through.
            if (Value(root, "status_code") == null)
            {
                error = "计划列表尚未完整核实。";
                return false;
            }
            Dictionary<string, object> data = DictionaryValue(root, "data");
            if (data == null)
            {
                error = "计划列表响应缺少 data。";
                return false;
            }
            // A missing adInfos is an error, not an empty list. Only an explicit empty array
            // counts as "no plans".
            object[] plans = Value(data, "adInfos") as object[];
            if (plans == null)
            {
                error = "计划列表响应缺少 adInfos，不能作为空计划列表。";
                return false;
            }
            Dictionary<string, object> goodsMap = DictionaryValue(data, "adGoodsMap");
            // adGoodsMap may be missing only when the page has no plans. The self-test's empty
            // page has no adGoodsMap and is accepted.
            if (plans.Length > 0 && goodsMap == null)
            {
                error = "计划列表响应缺少 adGoodsMap，已阻止按不完整数据创建。";
                return false;
            }
            Dictionary<string, object> pagination = DictionaryValue(data, "pagination");
            // The requested page number, the record count and the fixed arguments go to
            // AutoPlanPagination.Validate, which also produces totalPage.
            if (!AutoPlanPagination.Validate(pagination, requestedPage, 10, plans.Length, true, out totalPage))
            {
                error = "计划列表尚未完整核实。";
                return false;
            }

            // Duplicate plan IDs are detected only within this page. The set is new on every call.
            var seenPlanIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (object planValue in plans)
            {
                Dictionary<string, object> plan = planValue as Dictionary<string, object>;
                if (plan == null)
                {
                    error = "计划列表存在无效计划记录。";
                    return false;
                }
                string planId = TextValue(Value(plan, "id"));
                string planName = TextValue(Value(plan, "name")).Trim();
                string deliveryStatus = TextValue(Value(plan, "adDeliveryName")).Trim();
                int smartBidType = IntegerValue(Value(plan, "smartBidType"), -1);
                // A record with adlabScene 1 rejects the whole page. This is the same flag
                // BuildSingleProductPayload sets for "乘方投放" plans.
                if (IntegerValue(Value(plan, "adlabScene"), 0) == 1)
                {
                    error = "普通计划库存混入乘方计划，未认证为完整库存。";
                    return false;
                }
                // smartBidType must equal the type requested for this listing. A missing or
                // non-integer value reads as -1 and fails.
                if (!IsStableId(planId) || !seenPlanIds.Add(planId)
                    || String.IsNullOrWhiteSpace(planName) || smartBidType != requestedSmartBidType)
                {
                    error = "计划 ID 或投放类型未通过校验。";
                    return false;
                }
                object raw;
                object[] productObjects = goodsMap != null && goodsMap.TryGetValue(planId, out raw)
                    ? ArrayValue(raw) : new object[0];
                // Every plan must have at least one linked product. Otherwise the inventory could
                // not prove which products are still free.
                if (productObjects.Length == 0)
                {
                    error = "计划列表缺少商品 ID 关联，暂不能确认未创建的商品。";
                    return false;
                }
                foreach (object productObject in productObjects)
                {
                    Dictionary<string, object> product = productObject as Dictionary<string, object>;
                    string productId = TextValue(Value(product, "id"));
                    object productIdValue = Value(product, "id");
                    // A null or non-object product entry reads as an empty ID and fails. Numeric
                    // IDs that deserialized as double, float or decimal are also rejected, so only
                    // string or integer IDs are accepted.
                    if (!IsStableId(productId) || productIdValue is double || productIdValue is float || productIdValue is decimal)
                    {
                        error = "计划列表的商品 ID 无效，需重新核实关联。";
                        return false;
                    }
                    // DeliveryType is derived from the validated smartBidType: 7 maps to "放量投放",
                    // and the other accepted type maps to "全域投放".
                    inventory.Remember(new AutoPlanPacketExistingPlan
                    {
                        PlanId = planId,
                        PlanName = planName,
                        DeliveryType = smartBidType == 7 ? "放量投放" : "全域投放",
                        DeliveryStatus = deliveryStatus,
                        ProductId = productId
                    });
                }
            }
            return true;
        }

        internal static bool MergeEligibleProductPage(string json, AutoPlanPacketEligibility eligibility,
            out int totalPage, out string error, AutoPlanAccountContext account = null)
        {
            // Shortcut for page 1.
            return MergeEligibleProductPageForRequest(json, eligibility, out totalPage, out error, account, 1);
        }

        /// <summary>
        /// Parses one eligible-product page into a fresh per-page dictionary through the catalog
        /// parser, then merges it into eligibility. Any exception from the catalog parser becomes
        /// the returned error.
        /// </summary>
        internal static bool MergeEligibleProductPageForRequest(string json,
            AutoPlanPacketEligibility eligibility, out int totalPage, out string error,
            AutoPlanAccountContext account, int requestedPage)
        {
            totalPage = 1;
            error = String.Empty;
            if (eligibility == null)
            {
                error = "商品候选容器不存在。";
                return false;
            }
            var pageProducts = new Dictionary<string, SharedProductRecord>(StringComparer.Ordinal);
            try
            {
                totalPage = AutoPlanQianchuanCatalog.MergePageForRequest(
                    json, account ?? new AutoPlanAccountContext(), pageProducts, requestedPage);
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
            // If any product on this page is already in the container, the page is treated as
            // repeated or shifted and nothing from it is merged. This check runs before any write,
            // so a rejected page leaves the container untouched. Re-merging the same page into the
            // same container always fails.
            if (pageProducts.Keys.Any(eligibility.Products.ContainsKey))
            {
                error = "官方可投商品分页变化或未前进，请重新同步。";
                return false;
            }
            foreach (SharedProductRecord product in pageProducts.Values)
            {
                eligibility.Products[product.Id] = product;
                // A product is deliverable when the catalog marks it so and its stock is either
                // unknown or above zero. A later page that marks it undeliverable removes an
                // earlier entry from ProductIds, though it stays in Products.
                if (product.QianchuanCanDeliver && (!product.QianchuanStockKnown || product.Stock > 0))
                    eligibility.ProductIds.Add(product.Id);
                else eligibility.ProductIds.Remove(product.Id);
            }
            return true;
        }

        /// <summary>
        /// Runs the contract checks against fixed sample data and throws an
        /// InvalidOperationException tagged with the failing area at the first mismatch. If every
        /// check passes, returns one PASS string joined with the results of the chained self-tests.
        /// </summary>
        internal static string RunSelfTests()
        {
            Dictionary<string, object> payload = BuildSingleProductPayload(
                "1234567890123456", "2234567890123456", "测试店铺", "3839936666051674138", "自动计划测试_001", 30m, true);
            object[] deliveries = ArrayValue(Value(payload, "deliveryCmds"));
            if (deliveries.Length != 1) throw new InvalidOperationException("single delivery contract failed");
            var delivery = deliveries[0] as Dictionary<string, object>;
            var deliveryPromotion = DictionaryValue(delivery, "promotionObjectCmd");
            object[] productIds = ArrayValue(Value(deliveryPromotion, "productIDs"));
            object[] creatives = ArrayValue(Value(delivery, "createMultiProductsCreative"));
            var strategy = DictionaryValue(delivery, "deliveryStrategyCmd");
            var autoManage = DictionaryValue(payload, "autoManageCmd");
            // A budget of 30 must serialize as "3000000", because 30 × 100000 = 3000000.
            // smartBidType must be 7, and no ROI key may be present.
            if (productIds.Length != 1 || creatives.Length != 1
                || TextValue(productIds[0]) != "3839936666051674138"
                || TextValue(Value(strategy, "budget")) != "3000000"
                || IntegerValue(Value(strategy, "smartBidType"), -1) != 7
                || IntegerValue(Value(strategy, "QCPXMode"), -1) != 2
                || Value(strategy, "ecpRoi2Goal") != null
                || BooleanValue(Value(autoManage, "enableFollowMaterial"))
                || !BooleanValue(Value(autoManage, "enableAutoPause")))
            {
                throw new InvalidOperationException("single-product payload mismatch");
            }

            Dictionary<string, object> defaultPauseDisabled = BuildSingleProductPayload("1234567890123456",
                "2234567890123456", "测试店铺", "3839936666051674138", "自动计划测试_002", 30m, false);
            if (BooleanValue(Value(DictionaryValue(defaultPauseDisabled, "autoManageCmd"), "enableAutoPause")))
                throw new InvalidOperationException("auto-pause opt-out payload mismatch");

            Dictionary<string, object> full = BuildSingleProductPayload("1234567890123456", "2234567890123456",
                "测试店铺", "3839936666051674138", "全域自动计划测试_001", 300m, "全域投放", 1.35m, true);
            object[] fullDeliveries = ArrayValue(Value(full, "deliveryCmds"));
            var fullDelivery = fullDeliveries.Length == 1 ? fullDeliveries[0] as Dictionary<string, object> : null;
            var fullStrategy = DictionaryValue(fullDelivery, "deliveryStrategyCmd");
            var fullAuto = DictionaryValue(full, "autoManageCmd");
            var fullExtra = DictionaryValue(fullDelivery, "deliveryExtra");
            decimal fullRoi;
            // A budget of 300 becomes "30000000". The ROI is read back through TextValue and
            // invariant parsing, so 1.35 must round-trip exactly. deliveryExtra must stay an empty
            // dictionary.
            if (fullDelivery == null || TextValue(Value(fullStrategy, "budget")) != "30000000"
                || IntegerValue(Value(fullStrategy, "smartBidType"), -1) != 0
                || IntegerValue(Value(fullStrategy, "deepExternalAction"), -1) != 576
                || IntegerValue(Value(fullStrategy, "QCPXMode"), -1) != 2
                || !Decimal.TryParse(TextValue(Value(fullStrategy, "ecpRoi2Goal")), NumberStyles.Number, CultureInfo.InvariantCulture, out fullRoi)
                || fullRoi != 1.35m || !BooleanValue(Value(fullAuto, "enableFollowMaterial"))
                || fullExtra == null || fullExtra.Count != 0)
                throw new InvalidOperationException("full-domain payload mismatch");
            // 299 is one yuan below the full-domain minimum of 300, so the build must throw.
            bool fullDomainBudgetGuard = false;
            try { BuildSingleProductPayload("1234567890123456", "2234567890123456", "测试店铺", "3839936666051674138",
                "全域自动计划测试_002", 299m, "全域投放", 1.20m, true); }
            catch (InvalidOperationException) { fullDomainBudgetGuard = true; }
            if (!fullDomainBudgetGuard) throw new InvalidOperationException("full-domain minimum budget guard failed");
            // An ROI of 0 is below the 0.01 floor, so the build must throw.
            bool roiGuard = false;
            try { BuildSingleProductPayload("1234567890123456", "2234567890123456", "测试店铺", "3839936666051674138",
                "全域自动计划测试_003", 300m, "全域投放", 0m, true); }
            catch (InvalidOperationException) { roiGuard = true; }
            if (!roiGuard) throw new InvalidOperationException("full-domain ROI guard failed");

            AutoPlanPacketIdentity identity;
            string parseError;
            if (!TryParseDefaultAwemeUser("{\"status_code\":0,\"data\":{\"userId\":\"2234567890123456\",\"nickName\":\"测试店铺\"}}",
                out identity, out parseError) || identity.BoundUserId != "2234567890123456")
                throw new InvalidOperationException("default aweme user parse failed: " + parseError);
            var inventory = new AutoPlanPacketInventory();
            int totalPage;
            // One paused plan with smartBidType 7, linked through adGoodsMap to one product. It
            // must land in ByProductId with its delivery status intact.
            string plans = "{\"status_code\":0,\"data\":{\"adInfos\":[{\"id\":\"3333333333333333\",\"name\":\"现有计划\",\"smartBidType\":7,\"adDeliveryName\":\"已暂停\"}],\"adGoodsMap\":{\"3333333333333333\":[{\"id\":\"3839936666051674138\"}]},\"pagination\":{\"totalPage\":1}}}";
            if (!MergePlanInventoryPage(plans, 7, inventory, out totalPage, out parseError)
                || !inventory.ByProductId.ContainsKey("3839936666051674138")
                || inventory.ByProductId["3839936666051674138"].DeliveryStatus != "已暂停")
                throw new InvalidOperationException("adGoodsMap inventory parse failed: " + parseError);
            var fullInventory = new AutoPlanPacketInventory();
            // The same page with smartBidType switched to 0, listed as type 0, must be recorded as
            // "全域投放".
            if (!MergePlanInventoryPage(plans.Replace("\"smartBidType\":7", "\"smartBidType\":0"), 0,
                fullInventory, out totalPage, out parseError)
                || !fullInventory.ByProductId.ContainsKey("3839936666051674138")
                || fullInventory.ByProductId["3839936666051674138"].DeliveryType != "全域投放")
                throw new InvalidOperationException("full-domain plan inventory parse failed: " + parseError);
            var emptyInventory = new AutoPlanPacketInventory();
            // An empty adInfos array without adGoodsMap must be accepted, with totalPage 1 and no
            // products.
            if (!MergePlanInventoryPage("{\"status_code\":0,\"data\":{\"adInfos\":[],\"pagination\":{\"totalPage\":1}}}",
                7, emptyInventory, out totalPage, out parseError) || totalPage != 1 || emptyInventory.ByProductId.Count != 0)
                throw new InvalidOperationException("empty official inventory page was not accepted: " + parseError);

            var eligibility = new AutoPlanPacketEligibility();
            // The second product is expected to be excluded from ProductIds. That outcome depends
            // on how the catalog parser reads these fields.
            string products = "{\"status_code\":0,\"data\":{\"productListInfos\":[{\"productInfo\":{\"id\":\"3839935250994168256\",\"isCreateRoi2Limit\":false}},{\"productInfo\":{\"id\":\"3839937121444036617\",\"isCreateRoi2Limit\":true}}],\"pagination\":{\"totalPage\":1}}}";
            if (!MergeEligibleProductPage(products, eligibility, out totalPage, out parseError)
                || !eligibility.ProductIds.Contains("3839935250994168256")
                || eligibility.ProductIds.Contains("3839937121444036617"))
                throw new InvalidOperationException("eligible product parse failed: " + parseError);

            bool exists;
            if (!TryParseNameCheck("{\"status_code\":0,\"data\":{\"isExisted\":false}}", out exists, out parseError) || exists)
                throw new InvalidOperationException("name check parse failed: " + parseError);
            AutoPlanPacketCreateResult createResult = ParseCreateResult(new AutoPlanPacketResponse
            {
                HttpStatus = 200, Transport = "official", Body = "{\"status_code\":0,\"data\":{\"orderId\":\"4444444444444444\",\"adId\":\"5555555555555555\"}}"
            });
            if (!createResult.Success || createResult.ResultUnknown)
                throw new InvalidOperationException("create response parse failed");
            AutoPlanPacketCreateResult unknownResult = ParseCreateResult(new AutoPlanPacketResponse
            {
                HttpStatus = 200, Transport = "official", Body = String.Empty
            });
            if (!unknownResult.ResultUnknown || unknownResult.Success)
                throw new InvalidOperationException("empty response was not fail-closed");
            if (!IsSessionUnavailableError("千川账户WebView会话不存在。")
                || !IsSessionUnavailableError("OFFICIAL_REQUEST_RUNTIME_MISSING")
                || IsSessionUnavailableError("计划名称已经存在"))
                throw new InvalidOperationException("session failure classification failed");
            // Two leases are taken on one session. Disposing the first lease twice must not
            // release the second lease, and the session must become inactive only after the second
            // lease is disposed too.
            var leaseSession = new AccountSession();
            IDisposable firstLease = leaseSession.AcquireAutoPlanPacketBrowserLease();
            IDisposable secondLease = leaseSession.AcquireAutoPlanPacketBrowserLease();
            if (!leaseSession.AutoPlanPacketBrowserLeaseActive) throw new InvalidOperationException("browser lease did not activate");
            firstLease.Dispose(); firstLease.Dispose();
            if (!leaseSession.AutoPlanPacketBrowserLeaseActive) throw new InvalidOperationException("double-dispose consumed another browser lease");
            secondLease.Dispose();
            if (leaseSession.AutoPlanPacketBrowserLeaseActive) throw new InvalidOperationException("browser lease did not release");
            // The chained self-tests run in this order. The first one that throws stops the run,
            // and its exception propagates.
            string commandRouting = AutoPlanWebSurface.RunCommandRoutingSelfTests();
            string pausePolling = MainForm.RunAutoPlanPausePollingSelfTests();
            string pauseOperation = AutoPlanPauseOperation.RunSelfTests();
            string publishRowStatus = AutoPlanWorkspaceControl.RunPublishRowStatusSelfTests();
            string deletedReconciliation = AutoPlanWorkspaceControl.RunDeletedPlanReconciliationSelfTests();
            string loginDecision = AutoPlanWorkspaceControl.RunLoginDecisionConsistencySelfTests();
            return "PASS auto-plan-packet single-product/full-domain-contract/default-aweme/name-check/adGoodsMap/empty-inventory/eligible-products/create/empty-response-fail-closed/session-classification/browser-lease/" + commandRouting + "/" + publishRowStatus + "/" + deletedReconciliation + "/" + loginDecision + "/" + pausePolling + "/" + pauseOperation + "/official-only";
        }

        internal static Dictionary<string, object> ParseDictionary(string json)
        {
            // Returns null for null or invalid JSON, and also when the root is valid JSON but not
            // an object, such as an array or a bare value. Callers treat null as an invalid
            // response.
            try { return Serializer.DeserializeObject(json ?? String.Empty) as Dictionary<string, object>; }
            catch { return null; }
        }

        internal static Dictionary<string, object> DictionaryValue(Dictionary<string, object> dictionary, string key)
        {
            // Returns null when the key is missing or holds something other than an object, so
            // lookups can be chained without null checks.
            return Value(dictionary, key) as Dictionary<string, object>;
        }

        internal static object Value(Dictionary<string, object> dictionary, string key)
        {
            // Returns null for a null dictionary, a blank key, a missing key, or a key that holds
            // JSON null. Callers cannot tell these cases apart.
            if (dictionary == null || String.IsNullOrWhiteSpace(key)) return null;
            object value;
            return dictionary.TryGetValue(key, out value) ? value : null;
        }

        internal static object[] ArrayValue(object value)
        {
            // Strings and any value other than object[] or ArrayList come back as an empty array,
            // never null. Callers can iterate the result without checks.
            if (value == null || value is String) return new object[0];
            object[] array = value as object[];
            if (array != null) return array;
            ArrayList list = value as ArrayList;
            if (list != null) return list.Cast<object>().ToArray();
            return new object[0];
        }

        internal static string TextValue(object value)
        {
            // Invariant culture keeps numbers locale-independent; for example, 1.35m becomes
            // "1.35" on any machine. Null becomes an empty string.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? String.Empty;
        }

        internal static int IntegerValue(object value, int fallback)
        {
            int parsed;
            // NumberStyles.Any allows signs, thousands separators and a decimal point with zero
            // fraction. For example, "7" and "7.0" give 7, while "7.5", "3000000000", "true" and
            // null give the fallback.
            return Int32.TryParse(TextValue(value), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        internal static bool BooleanValue(object value)
        {
            bool parsed;
            // Accepts "true" or "false" in any case. Anything else falls back to an integer test,
            // so 1 gives true, while "0", "yes" and null give false.
            if (Boolean.TryParse(TextValue(value), out parsed)) return parsed;
            return IntegerValue(value, 0) != 0;
        }

        internal static bool IsBusinessSuccess(Dictionary<string, object> root, out string error)
        {
            error = String.Empty;
            // A null root, whether from bad JSON or a non-object body, is a failure with its own
            // message.
            if (root == null)
            {
                error = "平台响应不是有效JSON。";
                return false;
            }
            object statusValue;
            // A root without status_code passes. A present status_code must read as integer 0, and
            // non-numeric values read as -1 and fail. The error text prefers message, then msg,
            // then the default.
            if (root.TryGetValue("status_code", out statusValue) && IntegerValue(statusValue, -1) != 0)
            {
                error = FirstNonEmpty(TextValue(Value(root, "message")), TextValue(Value(root, "msg")), "平台返回非零业务状态。");
                return false;
            }
            return true;
        }

        internal static string FirstNonEmpty(params string[] values)
        {
            // Returns the first value that is not null or whitespace, or empty when there is none.
            // A null array is treated as empty.
            return (values ?? new string[0]).FirstOrDefault(value => !String.IsNullOrWhiteSpace(value)) ?? String.Empty;
        }
    }
}
