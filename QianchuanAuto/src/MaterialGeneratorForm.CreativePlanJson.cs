/*
 * Turns a product's classification, style recommendation and selling points into JSON creative
 * plans for an image batch, and writes the instruction and style-lock text sent with them. There
 * are two ways to get plans. BuildFastCreativePlanJson builds them locally by cycling through
 * templates. DecorateMaterialCreativePlanJson checks plans returned by the AI model and stamps the
 * same template, role and constraint fields onto them. ResolveUnifiedBatchTemplateIds is the one
 * source of allowed template ids for the whole file. Its result depends on the shared form fields
 * selectedGenerationTemplate and selectedAspectRatio, so every builder sees the same set at call
 * time. The static helpers at the end read string and list values out of loosely typed JSON
 * dictionaries and return empty values instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Timers;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Builds the local plan array without calling the model. It returns an empty string when
        /// there is no product or no style recommendation. Otherwise it returns a JSON array with
        /// requestedCount entries, and every entry shares the same must_keep and must_avoid lists.
        /// </summary>
        private string BuildFastCreativePlanJson(MaterialProduct product, int requestedCount)
        {
            if (product == null) return string.Empty;
            // Clamps the slot count to 1..18. For example, 0 becomes 1 and 25 becomes 18.
            requestedCount = Math.Max(1, Math.Min(18, requestedCount));
            AiGraphicClassificationResult unifiedClassification = EnsureUnifiedMaterialClassification(product);
            // Stored category and subtype keys take precedence. Detection runs only when a key is
            // blank, and the subtype detection receives the resolved category.
            string category = string.IsNullOrWhiteSpace(product.CategoryKey) ? DetectFastCategory(product, null) : product.CategoryKey;
            string subtype = string.IsNullOrWhiteSpace(product.SubtypeKey) ? DetectFastSubtype(product, null, category) : product.SubtypeKey;
            var templates = FastTemplatesForCategory(category, subtype);
            // Prefers the recommendation whose StyleId matches the selected style, ignoring case.
            // If none matches, it falls back to the first recommendation in the list.
            var recommendation = product.StyleRecommendations.FirstOrDefault(item => string.Equals(item.StyleId, product.SelectedStyleId, StringComparison.OrdinalIgnoreCase))
                ?? product.StyleRecommendations.FirstOrDefault();
            if (recommendation == null) return string.Empty;

            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            // Starts both constraint lists from the product profile. The classification rule's
            // identity constraints are then added to must-keep, and its negative and compliance
            // rules to the avoid list.
            var mustKeep = ProfileStringList(product.ProductProfileJson, "must_keep");
            var uncertain = ProfileStringList(product.ProductProfileJson, "uncertain_claims");
            if (unifiedClassification != null && unifiedClassification.Rule != null)
            {
                mustKeep.AddRange(unifiedClassification.Rule.IdentityConstraints ?? new List<string>());
                uncertain.AddRange(unifiedClassification.Rule.NegativeConstraints ?? new List<string>());
                uncertain.AddRange(unifiedClassification.Rule.ComplianceRules ?? new List<string>());
            }
            if (unifiedClassification != null && unifiedClassification.MissingRequiredFields.Count > 0)
            {
                // Names every unconfirmed required field in one avoid entry, so the image step is
                // told not to invent or imply those values.
                uncertain.Add("不得生成、填写或暗示未确认字段：" + string.Join("、", unifiedClassification.MissingRequiredFields.ToArray()));
            }
            uncertain.AddRange(recommendation.MustAvoid ?? new List<string>());
            uncertain.Add("不得添加参考图中不存在的品牌标识或改变商品主体");
            // Removes blanks and exact duplicates once, before the loop, because the same arrays
            // are copied into every plan.
            mustKeep = mustKeep.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToList();
            uncertain = uncertain.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToList();
            // Keeps blank selling points out, so that the rotation below never promotes an empty
            // string.
            var provided = product.SellingPoints.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
            string variationLevel = NormalizeStyleVariationLevel(product.StyleVariationLevel);
            string variationInstruction = StyleVariationInstruction(variationLevel);

            var plans = new List<Dictionary<string, object>>();
            for (int i = 0; i < requestedCount; i++)
            {
                // Templates and selling points rotate independently by slot index. With 4
                // templates and 3 selling points, slot index 4 uses template 0 and selling point
                // 1.
                var template = templates[i % templates.Count];
                // When no selling points are supplied, the template objective is promoted instead.
                string promotedFeature = provided.Count == 0 ? template.Objective : provided[i % provided.Count];
                // A multi-line selling point becomes headline and subcopy. For "A\nB\nC", line A
                // goes to TrimText with a limit of 12, line B with a limit of 34, and C is not
                // used. Missing lines fall back to the template's own headline or subcopy.
                string[] copyParts = promotedFeature.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                string headline = copyParts.Length > 0 ? TrimText(copyParts[0], 12) : template.Headline;
                string subcopy = copyParts.Length > 1 ? TrimText(copyParts[1], 34) : template.Subcopy;
                // The role is inferred from the slot position and the template's concept. That
                // role then selects the render template id for this slot under the current
                // generation template and aspect ratio.
                string role = MaterialUnifiedTemplatePolicy.InferRoleHint(i, requestedCount, template.ConceptName, template.Objective);
                string renderPlanTemplateId = MaterialUnifiedTemplatePolicy.ResolveTemplateIdForSlot(unifiedClassification, selectedGenerationTemplate, i, role, selectedAspectRatio);
                AiGraphicTemplateRule renderPlanTemplate = AiGraphicRuleCatalog.FindImageTemplate(renderPlanTemplateId);
                plans.Add(new Dictionary<string, object>
                {
                    { "index", i + 1 },
                    { "campaign_role", CampaignRoleLabel(role) },
                    { "concept_name", template.ConceptName },
                    { "objective", template.Objective },
                    { "primary_selling_point", promotedFeature },
                    { "scene", template.Scene + "；背景遵循：" + recommendation.Background },
                    { "composition", template.Composition },
                    { "camera", template.Camera + "；整批镜头语言：" + recommendation.CameraLanguage },
                    { "lighting", recommendation.Lighting },
                    { "palette", recommendation.Palette },
                    { "headline", headline },
                    { "subcopy", subcopy },
                    { "cta", string.Equals(role, "行动引导", StringComparison.OrdinalIgnoreCase) ? "查看详情" : string.Empty },
                    { "text_zone", template.TextZone },
                    { "product_area_ratio", CampaignProductAreaRatio(role) },
                    { "text_rendering", "direct" },
                    { "differentiation", template.Differentiation + "；" + variationInstruction },
                    { "variation_level", variationLevel },
                    { "variation_instruction", variationInstruction },
                    { "people_policy", recommendation.PeoplePolicy },
                    { "must_keep", mustKeep.ToArray() },
                    { "must_avoid", uncertain.ToArray() },
                    { "planning_source", "local_fast_template" },
                    { "template_version", FastTemplateVersion },
                    { "ai_graphic_template_policy_version", "ai-graphic-conversion-system-v4" },
                    { "ai_graphic_template_id", renderPlanTemplateId },
                    { "ai_graphic_template_name", renderPlanTemplate == null ? string.Empty : renderPlanTemplate.Name },
                    { "ai_graphic_template_prompt", renderPlanTemplate == null ? string.Empty : renderPlanTemplate.Prompt },
                    { "ai_graphic_role", role },
                    { "unified_category", unifiedClassification == null ? "通用商品 / 未知商品" : unifiedClassification.DisplayCategory },
                    { "category_key", category },
                    { "subtype_key", subtype }
                });
            }
            // Serializes the list as an array, so the output is always a JSON array of plan
            // objects.
            return serializer.Serialize(plans.ToArray());
        }

        /// <summary>
        /// Validates and normalizes a plan array returned by the AI model. Input that is not
        /// parseable, not an array or empty is returned unchanged. Any slot that breaks a rule
        /// throws InvalidOperationException with the 1-based slot number, which rejects the whole
        /// batch rather than dropping that slot.
        /// </summary>
        private string DecorateMaterialCreativePlanJson(MaterialProduct product, string creativePlanJson)
        {
            if (product == null || string.IsNullOrWhiteSpace(creativePlanJson)) return creativePlanJson ?? string.Empty;
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            object deserialized;
            // Malformed JSON is passed back as is rather than raising an error here.
            try { deserialized = serializer.DeserializeObject(creativePlanJson); }
            catch { return creativePlanJson; }
            object[] items = deserialized as object[];
            if (items == null || items.Length == 0) return creativePlanJson;
            AiGraphicClassificationResult unifiedClassification = EnsureUnifiedMaterialClassification(product);
            // Both lists are fresh copies, so they can be extended below without changing the
            // shared rule object.
            var identityConstraints = unifiedClassification == null || unifiedClassification.Rule == null ? new List<string>() : (unifiedClassification.Rule.IdentityConstraints ?? new List<string>()).ToList();
            var negativeConstraints = unifiedClassification == null || unifiedClassification.Rule == null ? new List<string>() : (unifiedClassification.Rule.NegativeConstraints ?? new List<string>()).Concat(unifiedClassification.Rule.ComplianceRules ?? new List<string>()).ToList();
            if (unifiedClassification != null && unifiedClassification.MissingRequiredFields.Count > 0)
            {
                negativeConstraints.Add("不得生成、填写或暗示未确认字段：" + string.Join("、", unifiedClassification.MissingRequiredFields.ToArray()));
            }
            // Computed once per batch. Each slot's template id is checked against this list.
            var allowedTemplateIds = ResolveUnifiedBatchTemplateIds(product);
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i] as Dictionary<string, object>;
                if (item == null) continue;
                string title = BriefString(item, "concept_name");
                string purpose = BriefString(item, "objective");
                // The role is re-inferred from the slot position, title and objective rather than
                // taken from the model. The same inference is used in BuildFastCreativePlanJson.
                string role = MaterialUnifiedTemplatePolicy.InferRoleHint(i, items.Length, title, purpose);
                // Template id lookup order is ai_graphic_template_id, then template_id. Only if
                // both are blank is an id resolved for the slot locally.
                string templateId = BriefString(item, "ai_graphic_template_id");
                if (string.IsNullOrWhiteSpace(templateId)) templateId = BriefString(item, "template_id");
                if (string.IsNullOrWhiteSpace(templateId)) templateId = MaterialUnifiedTemplatePolicy.ResolveTemplateIdForSlot(unifiedClassification, selectedGenerationTemplate, i, role, selectedAspectRatio);
                // A locally resolved id still has to be in the allowed list, so a change to the
                // category or aspect ratio can also reject a slot.
                if (!allowedTemplateIds.Any(id => string.Equals(id, templateId, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("AI大模型返回了当前品类或画幅不允许的模板：" + templateId + "。");
                }
                AiGraphicTemplateRule templateRule = AiGraphicRuleCatalog.FindImageTemplate(templateId);
                string prompt = BriefString(item, "final_prompt");
                if (string.IsNullOrWhiteSpace(prompt))
                {
                    throw new InvalidOperationException("AI大模型第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 套方案缺少 final_prompt。");
                }
                // Leading whitespace is ignored, but the fixed identity-anchor prefix must start
                // the prompt exactly, with an ordinal comparison.
                if (!prompt.TrimStart().StartsWith("商品身份锚点：", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("AI大模型第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 套 final_prompt 必须以“商品身份锚点：”开头。");
                }
                // Rejects prompts that the helper flags as still holding template variables,
                // because the prompt is submitted without further filling.
                if (ContainsUnfilledMaterialPromptVariable(prompt))
                {
                    throw new InvalidOperationException("AI大模型第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 套 final_prompt 仍含未填模板变量。");
                }
                // The allowed length is 260 to 3000 characters inclusive. For example, a
                // 259-character prompt fails and a 260-character one passes.
                if (prompt.Length < 260 || prompt.Length > 3000)
                {
                    throw new InvalidOperationException("AI大模型第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 套 final_prompt 长度不符合完整提示词要求。");
                }
                // At least one reference image index is required for every slot, whatever its
                // template.
                var referenceIndices = BriefIntegerList(item, "reference_image_indices");
                if (referenceIndices.Count == 0)
                {
                    throw new InvalidOperationException("AI大模型第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 套方案缺少 reference_image_indices。");
                }
                // The error message marks these three templates as comparison or multi-view. They
                // need at least two reference images.
                if (string.Equals(templateId, "I-02", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(templateId, "I-08", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(templateId, "I-18", StringComparison.OrdinalIgnoreCase))
                {
                    if (referenceIndices.Count < 2)
                    {
                        throw new InvalidOperationException("AI大模型第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 套对比或多视角方案缺少真实参考图支持。");
                    }
                }
                var exactCopy = ObjectStringList(item, "exact_copy");
                // These four templates are exempt from the exact_copy requirement. Every other
                // template needs at least one exact copy entry.
                bool noVisibleText = string.Equals(templateId, "I-01", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(templateId, "I-07", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(templateId, "I-09", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(templateId, "I-15", StringComparison.OrdinalIgnoreCase);
                if (!noVisibleText && exactCopy.Count == 0)
                {
                    throw new InvalidOperationException("AI大模型第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 套方案缺少 exact_copy 准确文案。");
                }
                // I-11 is the selling-point infographic in the error message, so it needs at least
                // two copy entries.
                if (string.Equals(templateId, "I-11", StringComparison.OrdinalIgnoreCase) && exactCopy.Count < 2)
                {
                    throw new InvalidOperationException("AI大模型第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 套卖点信息图没有逐项提供准确文案。");
                }
                // Every copy string must appear verbatim in the prompt, with case-sensitive
                // ordinal matching. An empty copy string always matches.
                foreach (string copyText in exactCopy)
                {
                    if (prompt.IndexOf(copyText, StringComparison.Ordinal) < 0)
                    {
                        throw new InvalidOperationException("AI大模型第 " + (i + 1).ToString(CultureInfo.InvariantCulture) + " 套 final_prompt 没有逐字包含准确文案：“" + copyText + "”。");
                    }
                }
                // Writes back the normalized fields. template_id and ai_graphic_template_id are
                // both set to the checked id, and slot_index follows array position, not any value
                // the model sent.
                item["ai_graphic_template_policy_version"] = "ai-graphic-conversion-system-v4";
                item["ai_graphic_template_id"] = templateId;
                item["template_id"] = templateId;
                item["ai_graphic_template_name"] = templateRule == null ? string.Empty : templateRule.Name;
                item["ai_graphic_template_prompt"] = templateRule == null ? string.Empty : templateRule.Prompt;
                item["final_prompt"] = prompt;
                item["slot_index"] = i + 1;
                // role, title and purpose are filled only when blank, copying from campaign_role,
                // concept_name and objective. Values the model supplied are kept.
                if (string.IsNullOrWhiteSpace(BriefString(item, "role"))) item["role"] = BriefString(item, "campaign_role");
                if (string.IsNullOrWhiteSpace(BriefString(item, "title"))) item["title"] = BriefString(item, "concept_name");
                if (string.IsNullOrWhiteSpace(BriefString(item, "purpose"))) item["purpose"] = BriefString(item, "objective");
                item["ai_graphic_role"] = role;
                item["unified_category"] = unifiedClassification == null ? "通用商品 / 未知商品" : unifiedClassification.DisplayCategory;
                // Merges the model's own lists with the category constraints, so the category
                // rules cannot be left out by the model.
                item["must_keep"] = MergeBriefStringList(item, "must_keep", identityConstraints).ToArray();
                item["must_avoid"] = MergeBriefStringList(item, "must_avoid", negativeConstraints).ToArray();
            }
            // Serializes the same item dictionaries after they were changed in place.
            return serializer.Serialize(items);
        }

        /// <summary>
        /// Asks the policy for template ids that fit the classification, generation template and
        /// aspect ratio. An empty result is replaced with I-03, so callers always get at least one
        /// id.
        /// </summary>
        private List<string> ResolveUnifiedBatchTemplateIds(MaterialProduct product)
        {
            AiGraphicClassificationResult classification = EnsureUnifiedMaterialClassification(product);
            List<string> ids = MaterialUnifiedTemplatePolicy.ResolveTemplateIds(classification, selectedGenerationTemplate, selectedAspectRatio);
            if (ids.Count == 0) ids.Add("I-03");
            return ids;
        }

        /// <summary>
        /// Lists each allowed, enabled template with its variables, aspect ratios, text policy and
        /// full prompt for the model instruction. Ids missing from the catalog or disabled are
        /// skipped, so the text can be empty.
        /// </summary>
        private string BuildUnifiedImageTemplateCatalogText(MaterialProduct product)
        {
            var ids = ResolveUnifiedBatchTemplateIds(product);
            var parts = new List<string>();
            foreach (string id in ids)
            {
                AiGraphicTemplateRule rule = AiGraphicRuleCatalog.FindImageTemplate(id);
                // Missing variable or ratio lists and a null text policy are shown with default
                // wording instead of empty text.
                if (rule == null || !rule.Enabled) continue;
                string variables = rule.RequiredVariables == null || rule.RequiredVariables.Count == 0 ? "无固定变量" : string.Join("、", rule.RequiredVariables.ToArray());
                string ratios = rule.AllowedAspectRatios == null || rule.AllowedAspectRatios.Count == 0 ? "跟随原图或当前画幅" : string.Join("、", rule.AllowedAspectRatios.ToArray());
                parts.Add("【" + rule.Id + "｜" + rule.Name + "】\n所需变量：" + variables + "；允许画幅：" + ratios + "；文字策略：" + (rule.TextPolicy ?? "none") + "。\n完整模板：" + (rule.Prompt ?? string.Empty));
            }
            return string.Join("\n\n", parts.ToArray());
        }

        /// <summary>
        /// Builds the full model instruction as newline-separated lines. The rule lines state the
        /// contract that DecorateMaterialCreativePlanJson enforces: the fields each slot must
        /// return, the prompt prefix, exact_copy appearing verbatim, and reference images for
        /// comparison templates.
        /// </summary>
        private string BuildUnifiedMaterialInstruction(MaterialProduct product)
        {
            var classification = EnsureUnifiedMaterialClassification(product);
            var rule = classification == null ? null : classification.Rule;
            var batchTemplateIds = ResolveUnifiedBatchTemplateIds(product);
            var lines = new List<string>
            {
                CurrentInstructionText(),
                "本次千川素材面向电商卖家，默认优先生成卖点强化图和转化图。整批统一的是主辅色、字体层级、图形语言、品牌气质、光线冷暖家族与文案语气，不强制所有图片使用同一模板、同一背景、同一机位或同一种视觉媒介。",
                "允许按广告角色从候选模板中分别选择英雄主视觉、卖点强化、结构证明、真实场景、细节特写和行动引导布局；禁止六张都变成普通生活场景照，也禁止逐张随机换视觉系统。每个槽位只选择一个模板，填满变量并输出唯一完整 final_prompt，不得返回模板摘要，不得保留方括号或花括号变量。",
                "软件不会在生图前追加商品 identity_prompt、整批 style_lock 或第二套本地创意提示词。final_prompt 必须以“商品身份锚点：”开头，自包含当前参考图锚点、广告角色、证明方式、商品占比、构图、镜头、画幅、背景、光线、配色、准确文案、商品一致性和禁止项，建议500-900字；它将由后端原样提交给 gpt-image-2。图片一次生成完整画面，不规划空白背景、本地抠图、本地图层或后期文字合成。",
                classification == null ? "商品分类：通用商品 / 未知商品；使用通用安全规则。" : "商品分类：" + classification.DisplayCategory + "；识别来源：" + classification.SourceDisplayText + "。",
                "当前可按广告角色选择的图片模板：" + string.Join("、", batchTemplateIds.ToArray()) + "。默认六图顺序：转化英雄主图、核心卖点强化图、结构或细节证明图、真实使用或上脚展示图、多形态或利益点对比图、行动引导收口图；纯场景或UGC最多占三分之一。",
                "每套方案必须返回slot_index、role、template_id、title、purpose、reference_image_indices、exact_copy和final_prompt。exact_copy逐项列出全部允许显示的准确文字，并且每项必须逐字进入final_prompt；I-11信息图必须写清每个卖点模块的准确短句。转化英雄主图商品建议占画面55%-70%，卖点与证明图45%-65%，真实场景图30%-50%，商品始终是第一视觉焦点。",
                "reference_image_indices必须按原顺序完整列出本批全部2至3张商品参考图；软件会把它们与AI大模型原始final_prompt一并提交给gpt-image-2。final_prompt可说明本槽位重点依据的主参考图，但不得丢弃其余身份参考图。I-02、I-08、I-18或双穿、正反面、多状态对比缺少对应真实参考图时必须换方案，禁止编造。",
                classification == null || classification.MissingRequiredFields.Count == 0 ? string.Empty : "以下字段尚未确认，不得出现在图片、文案、提示词或画面暗示中：" + string.Join("、", classification.MissingRequiredFields.ToArray()) + "。",
                classification == null || (!classification.AppliedFallbackRule && classification.Confidence >= 0.85) ? string.Empty : "分类或属性信息不足，只能使用通用安全模板和保守表达，不得补写类目专属参数。",
                rule == null ? string.Empty : "商品身份一致性：" + string.Join("；", (rule.IdentityConstraints ?? new List<string>()).ToArray()) + "。",
                rule == null ? string.Empty : "类目禁止项：" + string.Join("；", (rule.NegativeConstraints ?? new List<string>()).ToArray()) + "。",
                rule == null ? string.Empty : "广告合规：" + string.Join("；", (rule.ComplianceRules ?? new List<string>()).ToArray()) + "。",
                "只允许使用已确认的商品事实；容量、尺寸、材质、成分、功率、功效、价格、赠品、认证和对比数据缺失时必须省略，禁止猜测或虚构。",
                "画面文案允许压缩和重排已确认卖点，但不得扩大事实强度或把结构特征升级成结果保证。例如“防溅、带仓收纳”只能写“带仓收纳、减少飞溅”，不得扩写为“不脏手、零飞溅”；“软底、透气孔”不得扩写为“软弹减震、全天不闷脚”；禁止新增“必备、完全、绝对、永不、零残留”等绝对化承诺。",
                "以下为当前可按广告角色选用的完整模板：\n" + BuildUnifiedImageTemplateCatalogText(product)
            };
            // Conditional lines that evaluate to an empty string are dropped here. For example,
            // with no missing fields, confidence 0.9 and no fallback, neither warning line
            // appears. At confidence 0.8 the conservative-template warning is included.
            return string.Join("\n", lines.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray());
        }

        /// <summary>
        /// Produces the style-lock JSON by taking the stored style lock and adding the template
        /// policy, identity constraints and a merged avoid list.
        /// </summary>
        private string BuildUnifiedMaterialStyleLockJson(MaterialProduct product)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            // Smart planning mode returns an empty object before anything is read or merged.
            if (IsSmartPlanningMode(product)) return "{}";
            Dictionary<string, object> values = null;
            try
            {
                // Uses the product's own style lock, or the form-level selectedStyleLockJson when
                // no product is given. A blank source parses as an empty object.
                string source = product == null ? selectedStyleLockJson : product.StyleLockJson;
                values = serializer.DeserializeObject(string.IsNullOrWhiteSpace(source) ? "{}" : source) as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                // A parse failure is logged and does not stop the build. values stays null and is
                // replaced by an empty dictionary below.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:94528 MaterialGeneratorForm.BuildUnifiedMaterialStyleLockJson", null);
            }
            // This also covers valid JSON that is not an object, such as an array, because the
            // cast above yields null.
            values = values ?? new Dictionary<string, object>();
            var classification = EnsureUnifiedMaterialClassification(product);
            var rule = classification == null ? null : classification.Rule;
            var batchTemplateIds = ResolveUnifiedBatchTemplateIds(product);
            // Replaces any existing policy entry, so its contents always match the current
            // classification and selection.
            values["ai_graphic_template_policy"] = new Dictionary<string, object>
            {
                { "version", "ai-graphic-conversion-system-v4" },
                { "material_mode", selectedGenerationTemplate ?? "AI智能混排" },
                { "allowed_image_templates", batchTemplateIds.ToArray() },
                { "disabled_templates", classification == null ? new string[0] : classification.DisabledTemplates.ToArray() },
                { "category", classification == null ? "通用商品 / 未知商品" : classification.DisplayCategory },
                { "category_source", classification == null ? "Fallback" : classification.CategorySource },
                { "missing_required_fields", classification == null ? new string[0] : classification.MissingRequiredFields.ToArray() },
                { "fallback_applied", classification == null || classification.AppliedFallbackRule }
            };
            values["identity_constraints"] = rule == null ? new string[0] : (rule.IdentityConstraints ?? new List<string>()).ToArray();
            // Existing must_avoid entries from the stored lock are kept, and the category rules
            // and the two fixed bans are appended after them.
            var avoid = ObjectStringList(values, "must_avoid");
            if (rule != null) avoid.AddRange(rule.NegativeConstraints ?? new List<string>());
            if (rule != null) avoid.AddRange(rule.ComplianceRules ?? new List<string>());
            if (classification != null && classification.MissingRequiredFields.Count > 0)
            {
                avoid.Add("不得生成、填写或暗示未确认字段：" + string.Join("、", classification.MissingRequiredFields.ToArray()));
            }
            avoid.Add("不得改变商品外观、结构、颜色、图案、Logo位置和配件数量");
            avoid.Add("不得虚构容量、尺寸、材质、成分、功率、功效、价格、赠品、认证或对比数据");
            // Removes blanks and duplicates from the avoid list. Order is kept, so stored entries
            // come first.
            values["must_avoid"] = avoid.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToArray();
            return serializer.Serialize(values);
        }

        /// <summary>
        /// Builds a display label from the allowed template ids and the current generation
        /// template. A null template is shown as the default mode name.
        /// </summary>
        private string BuildUnifiedGenerationTemplateLabel(MaterialProduct product)
        {
            var ids = ResolveUnifiedBatchTemplateIds(product);
            return "抖音AI图文模板库：" + string.Join("、", ids.ToArray()) + "；千川统一视觉转化模式：" + (selectedGenerationTemplate ?? "AI智能混排");
        }

        /// <summary>
        /// Reads a value as text. A null dictionary, a missing key or a null value gives an empty
        /// string. Numbers are formatted with the invariant culture, so 3.5 becomes "3.5" whatever
        /// the system locale.
        /// </summary>
        private static string BriefString(Dictionary<string, object> brief, string key)
        {
            object value;
            if (brief == null || !brief.TryGetValue(key, out value) || value == null) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the parsed visual-system object, or null for blank input, invalid JSON or a JSON
        /// value that is not an object. Callers treat null as "no data".
        /// </summary>
        private static Dictionary<string, object> ParseVisualSystem(string visualSystemJson)
        {
            if (string.IsNullOrWhiteSpace(visualSystemJson)) return null;
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                return serializer.DeserializeObject(visualSystemJson) as Dictionary<string, object>;
            }
            catch { return null; }
        }

        /// <summary>
        /// Gives an empty string when the JSON cannot be parsed or the key is missing, because
        /// BriefString accepts a null dictionary.
        /// </summary>
        private static string VisualSystemText(string visualSystemJson, string key)
        {
            return BriefString(ParseVisualSystem(visualSystemJson), key);
        }

        /// <summary>
        /// Joins the list under the key with "、". Unparseable JSON gives an empty string.
        /// </summary>
        private static string VisualSystemListText(string visualSystemJson, string key)
        {
            var visualSystem = ParseVisualSystem(visualSystemJson);
            if (visualSystem != null) return string.Join("、", ObjectStringList(visualSystem, key).ToArray());
            return string.Empty;
        }

        /// <summary>
        /// Accepts either a wrapped profile or a bare profile object. For {"product_profile":{...}}
        /// it returns the inner object. If product_profile is missing or is not an object, the root
        /// object is returned.
        /// </summary>
        private static Dictionary<string, object> ParseProductProfile(string productProfileJson)
        {
            if (string.IsNullOrWhiteSpace(productProfileJson)) return null;
            try
            {
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                var root = serializer.DeserializeObject(productProfileJson) as Dictionary<string, object>;
                object profileValue;
                var profile = root != null && root.TryGetValue("product_profile", out profileValue) ? profileValue as Dictionary<string, object> : null;
                return profile ?? root;
            }
            catch { return null; }
        }

        /// <summary>
        /// Parses the profile again on each call and returns a single value as text, empty when it
        /// is missing.
        /// </summary>
        private static string ProductProfileText(string productProfileJson, string key)
        {
            return BriefString(ParseProductProfile(productProfileJson), key);
        }

        /// <summary>
        /// Joins a profile list with "、". An unparseable or blank profile gives an empty string.
        /// </summary>
        private static string ProductProfileListText(string productProfileJson, string key)
        {
            var profile = ParseProductProfile(productProfileJson);
            if (profile != null) return string.Join("、", ObjectStringList(profile, key).ToArray());
            return string.Empty;
        }
    }
}
