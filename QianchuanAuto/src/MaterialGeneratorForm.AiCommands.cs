/*
 * Carries out commands that arrive by name with a loosely typed payload dictionary, changing
 * product, shop, template and generation settings on the form, or starting planning, generation
 * and upload steps. HandleMaterialAiCommandAsync first hands history commands to
 * MaterialHistoryActions, then refuses most commands while an analysis, plan or image-generation
 * task is running, and then picks one branch by name. Unless a branch returns early, it then
 * refreshes the template summary and the workflow view. Unknown names only get that refresh. The
 * two async void wrappers log exceptions from their awaited work instead of letting them escape.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Callers should expect InvalidOperationException for a missing login hook, a changed
        /// shop, a busy task or no current product; the message is meant for the user. Shop
        /// commands compare names case-sensitively, and the rest ignore case.
        /// </summary>
        private async Task HandleMaterialAiCommandAsync(string command, Dictionary<string, object> payload)
        {
            // The history commands are checked before the command is trimmed and before a null
            // payload is replaced, so they see the raw arguments and skip the busy check.
            if (MaterialHistoryActions.IsRecordsCommand(command))
            {
                await MaterialHistoryActions.HandleRecordsCommandAsync(this, command, payload);
                return;
            }
            if (MaterialHistoryActions.IsOpenGeneratedCommand(command))
            {
                await MaterialHistoryActions.OpenGeneratedCommandAsync(this, payload);
                return;
            }
            command = (command ?? string.Empty).Trim();
            payload = payload ?? new Dictionary<string, object>();
            var materialTaskRunning = materialAnalysisInProgress || materialPlanInProgress || materialImageGenerationInProgress;
            // Only viewing records, opening the download pack and ticking generated images are
            // allowed during a running task, because none of them changes the inputs that task is
            // using.
            if (materialTaskRunning
                && !string.Equals(command, "showRecords", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(command, "downloadPack", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(command, "selectGenerated", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("当前素材任务仍在执行，请稍候。");
            }
            if (string.Equals(command, "loginShop", StringComparison.Ordinal)
                || string.Equals(command, "reloginShop", StringComparison.Ordinal))
            {
                if (AiProductLogin == null) throw new InvalidOperationException("店铺登录入口尚未就绪。");
                // The relogin flag is true only for reloginShop, so both commands share one login
                // path.
                await AiProductLogin.Invoke(
                    QianchuanImageUploadHistoryPayloadText(payload, "shopKey"),
                    string.Equals(command, "reloginShop", StringComparison.Ordinal));
            }
            else if (string.Equals(command, "syncShop", StringComparison.Ordinal))
            {
                // The shop key in the payload must equal the current selection, so a sync
                // requested for a shop that has since been switched away from is refused. A
                // missing sync hook is skipped without error.
                if (QianchuanImageUploadHistoryPayloadText(payload, "shopKey") !=
                    AiProductSelectedShopKey) throw new InvalidOperationException("店铺选择已变化，请重新同步。");
                if (AiProductSyncSelected != null) await AiProductSyncSelected.Invoke();
            }
            else if (string.Equals(command, "setProductShop", StringComparison.Ordinal))
            {
                // Switching shops during a sync is refused so the selection cannot change under a
                // running sync.
                if (materialProductSyncInProgress) throw new InvalidOperationException("正在同步所选店铺，请完成后再切换。");
                AiProductSelectedShopKey = QianchuanImageUploadHistoryPayloadText(payload, "value");
                // The selection counter goes up on every shop switch, even if the same key is sent
                // again.
                AiProductSelectionGeneration++;
                ResetProductPageAndRefresh();
                SelectFirstProduct();
            }
            else if (string.Equals(command, "setStatus", StringComparison.OrdinalIgnoreCase))
            {
                var status = QianchuanImageUploadHistoryPayloadText(payload, "value");
                // Any status other than these two is ignored without error.
                if (string.Equals(status, "selling", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "warehouse", StringComparison.OrdinalIgnoreCase))
                {
                    SwitchProductStatus(status, false);
                }
            }
            else if (string.Equals(command, "setShop", StringComparison.OrdinalIgnoreCase))
            {
                var shop = QianchuanImageUploadHistoryPayloadText(payload, "value");
                if (templateShopFilterBox != null)
                {
                    // An unknown shop name leaves the filter box as it was, but the list is still
                    // reset and the first product selected.
                    var index = templateShopFilterBox.FindStringExact(shop);
                    if (index >= 0) templateShopFilterBox.SelectedIndex = index;
                }
                ResetProductPageAndRefresh();
                SelectFirstProduct();
            }
            else if (string.Equals(command, "setSearch", StringComparison.OrdinalIgnoreCase))
            {
                var search = QianchuanImageUploadHistoryPayloadText(payload, "value");
                if (searchBox != null)
                {
                    // The placeholder is cleared before the text is set and restored for blank
                    // input, so the placeholder text never ends up in the search box.
                    ClearSearchPlaceholder();
                    searchBox.Text = search;
                    if (string.IsNullOrWhiteSpace(search)) SetSearchPlaceholder();
                }
                ResetProductPageAndRefresh();
            }
            else if (string.Equals(command, "setPage", StringComparison.OrdinalIgnoreCase))
            {
                // The page is 1-based and clamped, with six products per page. With 13 filtered
                // products, pageCount is ceil(13/6) = 3, so page 5 gives index min(2, 4) = 2. Page
                // 0 or a missing page gives index 0. An empty list still gives one page.
                var page = Math.Max(1, QianchuanImageUploadPayloadInt(payload, "page", 1));
                var pageCount = Math.Max(1, (int)Math.Ceiling(FilterMaterialProducts().Count / 6d));
                productPageIndex = Math.Max(0, Math.Min(pageCount - 1, page - 1));
                RefreshProductGrid(true);
            }
            else if (string.Equals(command, "selectProduct", StringComparison.OrdinalIgnoreCase))
            {
                var id = QianchuanImageUploadHistoryPayloadText(payload, "id");
                var shopKey = QianchuanImageUploadHistoryPayloadText(payload, "shopKey");
                // The shop key is part of the match only when a shop state provider exists. The
                // product is selected only if exactly one product matches, so duplicate ids or no
                // match change nothing.
                var matches = FilterMaterialProducts()
                    .Where(p => p.Id == id && (AiProductShopStateProvider == null || p.ShopKey == shopKey))
                    .ToList();
                if (matches.Count == 1) SelectProduct(matches[0]);
            }
            else if (string.Equals(command, "setPrimaryImage", StringComparison.OrdinalIgnoreCase))
            {
                // The default of -1 makes a missing index fail the range check, so nothing
                // changes.
                var index = QianchuanImageUploadPayloadInt(payload, "index", -1);
                if (currentProduct != null && currentProduct.Images != null && index >= 0 && index < currentProduct.Images.Count)
                {
                    var previous = ResolvePrimaryReferenceIndex(currentProduct);
                    // The plan is invalidated only when the primary image actually changes, so
                    // choosing the same image again keeps the existing plan.
                    if (previous != index) InvalidateMaterialPlanForReferenceChange(currentProduct);
                    currentProduct.PrimaryReferenceImageIndex = index;
                    currentProduct.PrimaryReferenceIsUserOverride = true;
                    templatePrimaryMainImageSelected = true;
                    // The chosen image replaces the whole selection and becomes the only selected
                    // reference.
                    selectedImages.Clear();
                    selectedImages.Add(currentProduct.Images[index]);
                    SaveMaterialAiCache();
                    RenderMainImages();
                    RenderAiAssistant();
                    RefreshCreativePlanButtonState();
                    UpdateTemplateSummary();
                    // The message shows the image number 1-based, so index 0 is shown as 1.
                    SetStatus("已将第 " + (index + 1).ToString(CultureInfo.InvariantCulture)
                        + " 张商品图设为主参考图；点击右侧“AI策划并推荐风格”即可继续。", 0);
                }
            }
            else if (string.Equals(command, "setImageCount", StringComparison.OrdinalIgnoreCase))
            {
                var value = QianchuanImageUploadPayloadInt(payload, "value", 6);
                // The count must be one of the allowed options and differ from the current value.
                // Only then does the plan get invalidated, so repeating the current count keeps
                // the plan.
                if (imageCountBox != null && MaterialImageCountOptions.Contains(value) && (int)imageCountBox.Value != value)
                {
                    imageCountBox.Value = value;
                    InvalidateCreativePlanForCountChange();
                }
            }
            else if (string.Equals(command, "setAspect", StringComparison.OrdinalIgnoreCase))
            {
                var value = QianchuanImageUploadHistoryPayloadText(payload, "value");
                // Only these four aspect values are accepted, and any other value is ignored.
                if (new[] { "9:16 竖图", DefaultMaterialAspectRatio, "3:4 竖图", "4:5 信息流" }.Contains(value))
                {
                    selectedAspectRatio = value;
                    ResizeTemplateGalleryCards();
                    RefreshCreativePlanButtonState();
                }
            }
            else if (string.Equals(command, "setQuality", StringComparison.OrdinalIgnoreCase))
            {
                var value = QianchuanImageUploadHistoryPayloadText(payload, "value");
                // An unknown quality is ignored, but the plan button state is refreshed in either
                // case.
                if (new[] { "1K", DefaultMaterialImageQuality, "4K" }.Contains(value)) selectedImageQuality = value;
                RefreshCreativePlanButtonState();
            }
            else if (string.Equals(command, "setTemplate", StringComparison.OrdinalIgnoreCase))
            {
                var value = QianchuanImageUploadHistoryPayloadText(payload, "value");
                // A blank or unchanged template is ignored. A real change clears the current
                // product's stored plan and signature, so a new plan is needed.
                if (!string.IsNullOrWhiteSpace(value)
                    && !string.Equals(value, selectedGenerationTemplate, StringComparison.Ordinal))
                {
                    selectedGenerationTemplate = value;
                    if (currentProduct != null)
                    {
                        currentProduct.CreativePlanJson = string.Empty;
                        currentProduct.CreativePlanSignature = string.Empty;
                    }
                    RefreshCreativePlanButtonState();
                }
            }
            else if (string.Equals(command, "setInstruction", StringComparison.OrdinalIgnoreCase))
            {
                var value = QianchuanImageUploadHistoryPayloadText(payload, "value");
                if (instructionBox != null)
                {
                    ClearInstructionPlaceholder();
                    // The instruction is cut to its first 300 characters; for example, 350
                    // characters become 300.
                    instructionBox.Text = value.Length <= 300
                        ? value
                        : value.Substring(0, 300);
                    if (string.IsNullOrWhiteSpace(value)) SetInstructionPlaceholder();
                    UpdateInstructionCharacterCount();
                }
                RefreshCreativePlanButtonState();
            }
            else if (string.Equals(command, "showAssistantPrompt", StringComparison.OrdinalIgnoreCase))
            {
                if (currentProduct != null && !string.IsNullOrWhiteSpace(currentProduct.CreativePlanJson))
                    ShowCreativePlanDialog(currentProduct.CreativePlanJson, false);
            }
            else if (string.Equals(command, "applyAssistantAndGenerate", StringComparison.OrdinalIgnoreCase))
            {
                if (currentProduct == null) throw new InvalidOperationException("请先选择一个商品。");
                // Only payload selling points replace the product's selling points, and at most
                // six are used. If the payload sends none, the existing points stay and are still
                // used in the instruction.
                var sellingPoints = MaterialAssistantPayloadTextList(payload, "sellingPoints")
                    .Take(6).ToList();
                if (sellingPoints.Count > 0)
                {
                    currentProduct.SellingPoints.Clear();
                    currentProduct.SellingPoints.AddRange(sellingPoints);
                }
                var scenario = QianchuanImageUploadHistoryPayloadText(payload, "scenario");
                var visualStyle = QianchuanImageUploadHistoryPayloadText(payload, "visualStyle");
                var composition = QianchuanImageUploadHistoryPayloadText(payload, "composition");
                var customIdea = QianchuanImageUploadHistoryPayloadText(payload, "customIdea");
                var lines = new List<string>();
                if (currentProduct.SellingPoints.Count > 0)
                    lines.Add("优先表现卖点：" + string.Join(
                        "、", currentProduct.SellingPoints.Take(6).ToArray()));
                if (!string.IsNullOrWhiteSpace(scenario)) lines.Add("应用场景：" + scenario);
                if (!string.IsNullOrWhiteSpace(visualStyle)) lines.Add("画面风格：" + visualStyle);
                if (!string.IsNullOrWhiteSpace(composition)) lines.Add("构图方式：" + composition);
                if (!string.IsNullOrWhiteSpace(customIdea)) lines.Add("用户补充想法：" + customIdea);
                // The non-empty parts are joined with a full-width semicolon, and the result is
                // cut to 300 characters to match the limit used for typed instructions.
                var instruction = string.Join("；", lines.ToArray());
                if (instruction.Length > 300) instruction = instruction.Substring(0, 300);
                if (instructionBox != null)
                {
                    ClearInstructionPlaceholder();
                    instructionBox.Text = instruction;
                    if (string.IsNullOrWhiteSpace(instruction)) SetInstructionPlaceholder();
                    UpdateInstructionCharacterCount();
                }
                // The signature is cleared and the visual confirmation withdrawn, so the plan run
                // below cannot reuse a plan made for the old instruction. The cache is saved
                // before that run.
                currentProduct.CreativePlanSignature = string.Empty;
                InvalidateVisualSystemConfirmation(currentProduct);
                SaveMaterialAiCache();
                RefreshCreativePlanButtonState();
                var planReady = await TriggerCreativePlanAsync(true);
                // If planning fails, the command returns before confirming or generating, and the
                // summary refresh at the end is skipped.
                if (!planReady) return;
                ConfirmCurrentVisualSystem();
                GenerateMaterialImages();
            }
            else if (string.Equals(command, "advanced", StringComparison.OrdinalIgnoreCase))
            {
                ShowGenerationAdvancedSettingsDialog();
            }
            else if (string.Equals(command, "analyze", StringComparison.OrdinalIgnoreCase))
            {
                TriggerProductAnalysis(combinedAnalysisButton);
            }
            else if (string.Equals(command, "creativePlan", StringComparison.OrdinalIgnoreCase))
            {
                // The argument is whether a plan is already ready.
                await TriggerCreativePlanAsync(IsCreativePlanReady());
            }
            else if (string.Equals(command, "confirmVisual", StringComparison.OrdinalIgnoreCase))
            {
                // Confirmation goes ahead directly only when a plan exists and a style or
                // generated visual system is present. Otherwise a plan run is tried first, and a
                // failed run returns without confirming or refreshing.
                var ready = IsCreativePlanReady() && HasChosenStyleOrGeneratedVisualSystem(currentProduct);
                if (!ready) ready = await TriggerCreativePlanAsync(false);
                if (!ready) return;
                ConfirmCurrentVisualSystem();
            }
            else if (string.Equals(command, "generate", StringComparison.OrdinalIgnoreCase))
            {
                GenerateMaterialImages();
            }
            else if (string.Equals(command, "showRecords", StringComparison.OrdinalIgnoreCase))
            {
                await ShowGenerationRecordsPanelAsync();
            }
            else if (string.Equals(command, "downloadPack", StringComparison.OrdinalIgnoreCase))
            {
                OpenDownloadPack();
            }
            else if (string.Equals(command, "openUploadWorkspace", StringComparison.OrdinalIgnoreCase)
                || string.Equals(command, "uploadQianchuan", StringComparison.OrdinalIgnoreCase))
            {
                OpenGeneratedUploadWorkspace();
            }
            else if (string.Equals(command, "selectGenerated", StringComparison.OrdinalIgnoreCase))
            {
                // A missing slot defaults to 0, and the first asset with that slot is used. A
                // missing selected flag means select it. The upload button state is refreshed even
                // when no asset matches.
                var slot = QianchuanImageUploadPayloadInt(payload, "slot", 0);
                var item = generatedAssets.FirstOrDefault(a => a != null && a.Slot == slot);
                if (item != null) SetGeneratedAssetSelectedForQianchuan(
                    item, QianchuanImageUploadPayloadBool(payload, "selected", true));
                UpdateQianchuanImageUploadButtonState();
            }
            else if (string.Equals(command, "retrySlot", StringComparison.OrdinalIgnoreCase))
            {
                // A missing slot defaults to 0, as in selectGenerated.
                await RetrySingleGenerationSlot(QianchuanImageUploadPayloadInt(payload, "slot", 0));
            }
            else if (string.Equals(command, "saveConfiguration", StringComparison.OrdinalIgnoreCase))
            {
                // Only a status message is shown here; nothing is written.
                SetStatus("已保留当前生成配置。", 0);
            }
            // Every branch that does not return early ends here, so the summary and workflow view
            // reflect the command's changes.
            UpdateTemplateSummary();
            RefreshMaterialWorkflow();
        }

        /// <summary>
        /// Being async void, this wrapper must catch exceptions itself, or they would be raised on
        /// the UI context with no caller to handle them. It logs them under the event-boundary tag.
        /// </summary>
        private async void ShowGenerationRecordsPanelSafe()
        {
            try { await ShowGenerationRecordsPanelAsync(); }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
        }

        /// <summary>
        /// This wrapper works the same way for the upload of the selected generated images:
        /// failures are logged and not rethrown.
        /// </summary>
        private async void UploadSelectedGeneratedImagesToQianchuanSafe()
        {
            try { await UploadGeneratedAssetsToQianchuanCoreAsync(null); }
            catch (Exception ex) { BrowserStability.Log("event-boundary", ex); }
        }
    }
}
