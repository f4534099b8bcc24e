/*
 * Uploads a finished AI graphic atlas into an existing Qianchuan plan, and separately writes a
 * local publish package of rendered pages, layer files and text. StartAiGraphicAtlasUploadAsync
 * runs the upload flow. It checks the inputs, picks a target plan from a dialog or a web
 * selection, checks that target again, asks for confirmation, and then calls
 * PrepareAiGraphicAtlasPackageAsync. That call renders every page to PNG files in a folder named
 * after a content hash, and the request is then passed to the atlasUploadHandler delegate with
 * progress reporting. While an upload runs, atlasUploadInProgress and atlasUploadCancellation hold
 * the upload state, and the finally block always resets them. AiGraphicPublishPackageWriter does
 * not take part in the upload; a caller fills its fields and then calls Write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// The same entry point also works as a cancel button. Every check before the state is set
        /// can return early without touching the upload flags or the buttons.
        /// </summary>
        private async Task StartAiGraphicAtlasUploadAsync(DouyinAiGraphicCleanForm.AiGraphicAtlasUploadSelection webSelection)
        {
            // A second call during an upload only signals cancellation and returns at once; the
            // running call handles cleanup in its own finally block.
            if (atlasUploadInProgress)
            {
                if (atlasUploadCancellation != null)
                {
                    atlasUploadCancellation.Cancel();
                }

                ShowAiWorkflowStatus("正在取消图文自动上传…");
                return;
            }

            // Automatic upload needs all five delegates; if any one is missing, only a notice is
            // shown.
            if (atlasUploadHandler == null || atlasPlanProvider == null || atlasPlanIdProvider == null || atlasAdvertiserProvider == null || atlasSessionProvider == null)
            {
                InlineWorkspaceFeedback.Notice(this, "当前运行版本没有接入千川图文自动上传处理器。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            if (selectedSharedProduct == null || string.IsNullOrWhiteSpace(selectedSharedProduct.Id))
            {
                InlineWorkspaceFeedback.Notice(this, "请先选择真实商品。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // Upload is blocked until the count of completed generations reaches the number of
            // pages.
            if (aiGenerationCompletedCount < generationPageCount)
            {
                InlineWorkspaceFeedback.Notice(this, "请先完成全部图片生成。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // The validator returns one message per problem, and at most the first 8 appear in the
            // notice.
            List<string> problems = NormalizeAndValidateEditorPages();
            if (problems.Count > 0)
            {
                InlineWorkspaceFeedback.Notice(this, "仍有页面未通过安全检查：\r\n\r\n" + string.Join("\r\n", problems.Take(8).ToArray()), "无法自动上传", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // A non-blank preview label wins over the stored publish content for the selected
            // index, and both sources are trimmed.
            string title = publishPreviewTitleLabel != null && !string.IsNullOrWhiteSpace(publishPreviewTitleLabel.Text) ? publishPreviewTitleLabel.Text.Trim() : GetPublishContentTitle(selectedPublishContentIndex).Trim();
            string body = publishPreviewBodyLabel != null && !string.IsNullOrWhiteSpace(publishPreviewBodyLabel.Text) ? publishPreviewBodyLabel.Text.Trim() : GetPublishContentBody(selectedPublishContentIndex).Trim();
            string tags = publishPreviewTagsLabel != null && !string.IsNullOrWhiteSpace(publishPreviewTagsLabel.Text) ? publishPreviewTagsLabel.Text.Trim() : GetPublishContentTags(selectedPublishContentIndex).Trim();
            // Tags go on a new line after the body and are left out when blank. For example, body
            // "abc" with tags "#x" gives "abc", Environment.NewLine, then "#x".
            string content = body + (string.IsNullOrWhiteSpace(tags) ? string.Empty : Environment.NewLine + tags);
            // The title is counted in text elements, so a surrogate-pair emoji counts as one; 4
            // elements are rejected, while 5 and 50 are accepted.
            if (new StringInfo(title).LengthInTextElements < 5 || new StringInfo(title).LengthInTextElements > 50)
            {
                InlineWorkspaceFeedback.Notice(this, "千川图文标题必须为 5–50 个文字；请先调整标题。", "无法自动上传", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Unlike the title, the content is measured in UTF-16 code units, and the newline
            // before the tags counts toward the 1000 limit.
            if (content.Length == 0 || content.Length > 1000)
            {
                InlineWorkspaceFeedback.Notice(this, "千川图文正文和话题合计必须为 1–1000 个字符。", "无法自动上传", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // The product's own shop name comes first; the provider is asked only when it is
            // blank.
            string shopName = (selectedSharedProduct.ShopName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(shopName) && currentShopNameProvider != null)
            {
                shopName = (currentShopNameProvider() ?? string.Empty).Trim();
            }

            // A live plan refresh runs only on the dialog path. If it fails or throws, the status
            // reports it and the flow goes on with cached plans.
            if (webSelection == null && atlasPlanRefresh != null && !string.IsNullOrWhiteSpace(shopName))
            {
                ShowAiWorkflowStatus("正在从千川同步“" + shopName + "”的最新计划…");
                try
                {
                    bool refreshed = await atlasPlanRefresh(shopName);
                    ShowAiWorkflowStatus(refreshed ? "千川计划已更新，请选择上传目标。" : "千川计划实时刷新未完成，将显示上次成功缓存。");
                }
                catch (Exception ex)
                {
                    ShowAiWorkflowStatus("千川计划实时刷新未完成，将显示上次成功缓存：" + ex.Message);
                }
            }

            // The dialog can return null when the user backs out, and that ends the method below.
            DouyinAiGraphicCleanForm.AiGraphicAtlasUploadSelection selection = webSelection ?? ShowAiGraphicAtlasUploadDialog();
            if (webSelection != null)
            {
                // A web selection is looked up again by plan name and id. This exception is thrown
                // outside the try blocks, so it reaches the caller instead of the failure notice.
                DouyinAiGraphicCleanForm.AiGraphicAtlasUploadSelection current = ResolveWebUploadSelection(webSelection.PlanName, webSelection.PlanId);
                if (current == null || current.ShopName != webSelection.ShopName || current.AdvertiserId != webSelection.AdvertiserId || current.SessionSlot != webSelection.SessionSlot)
                {
                    throw new InvalidOperationException("店铺或计划已发生变化，请重新选择目标计划。");
                }
            }

            if (selection == null)
            {
                return;
            }

            // Music is prepared only for a web selection that has a music URI, and its preview URL
            // is copied into the selection.
            if (webSelection != null && !string.IsNullOrWhiteSpace(selection.MusicUri))
            {
                AiGraphicMusicSelection music = await WebPrepareMusicPreservingAsync(selection.MusicUri, selection.ShopName, ProductIdentity(selectedSharedProduct));
                selection.MusicUrl = music.PreviewUrl;
            }

            // The default button is the second one (No). The music line shows the music name for a
            // URI, otherwise the music file's name, otherwise "不配乐".
            DialogResult confirmation = await InlineWorkspaceFeedback.ConfirmAsync(this, "请确认本次写入目标：\r\n\r\n店铺：" + selection.ShopName + "\r\n计划：" + selection.PlanName + "\r\n商品：" + selectedSharedProduct.Name + "（" + selectedSharedProduct.Id + "）\r\n图片：" + generationPageCount + " 张\r\n音乐：" + (!string.IsNullOrWhiteSpace(selection.MusicUri) ? selection.MusicName : string.IsNullOrWhiteSpace(selection.MusicFile) ? "不配乐" : Path.GetFileName(selection.MusicFile)) + "\r\n\r\n软件只会把素材加入这个已有计划，不会启动投放。是否继续？", "确认千川图文自动上传", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2, null);
            if (confirmation != DialogResult.Yes)
            {
                return;
            }

            // The target is resolved a second time because the shop session or the plan may have
            // changed while the confirmation was waiting.
            if (webSelection != null)
            {
                DouyinAiGraphicCleanForm.AiGraphicAtlasUploadSelection confirmed = ResolveWebUploadSelection(selection.PlanName, selection.PlanId);
                if (confirmed == null || confirmed.ShopName != selection.ShopName || confirmed.AdvertiserId != selection.AdvertiserId || confirmed.SessionSlot != selection.SessionSlot)
                {
                    throw new InvalidOperationException("店铺登录状态或计划已改变，请重新确认上传目标。");
                }
            }

            // The upload state is set only from here on. nextButton stays enabled, now labelled as
            // a cancel action, so a click comes back into this method and cancels.
            atlasUploadInProgress = true;
            atlasUploadCancellation = new CancellationTokenSource();
            if (nextButton != null)
            {
                nextButton.Enabled = true;
                nextButton.Text = "取消自动上传";
            }

            if (publishExportButton != null)
            {
                publishExportButton.Enabled = false;
            }

            // The inner catches report failures to the user, and the outer finally restores the
            // state and the buttons in every case.
            try
            {
                try
                {
                    CancellationToken cancellationToken = atlasUploadCancellation.Token;
                    ShowAiWorkflowStatus("正在渲染最终图片并生成稳定上传任务…");
                    DouyinAiGraphicCleanForm.AiGraphicAtlasPackage package = await PrepareAiGraphicAtlasPackageAsync(title, content, cancellationToken);
                    GraphicQianchuanUploadRequest request = new GraphicQianchuanUploadRequest();
                    request.TaskId = package.TaskId;
                    request.ShopName = selection.ShopName;
                    request.PlanName = selection.PlanName;
                    request.PlanId = selection.PlanId;
                    request.AdvertiserId = selection.AdvertiserId;
                    request.SessionSlot = selection.SessionSlot;
                    request.ProductId = selectedSharedProduct.Id;
                    request.ProductName = selectedSharedProduct.Name;
                    request.Title = title;
                    request.Content = content;
                    request.ImageFiles = package.ImageFiles;
                    request.MusicFile = selection.MusicFile;
                    request.MusicUri = selection.MusicUri;
                    request.MusicUrl = selection.MusicUrl;
                    // A Progress created on the UI thread posts each ShowUploadProgress call back
                    // to that thread's synchronization context.
                    Progress<GraphicUploadProgress> progress = new Progress<GraphicUploadProgress>(ShowUploadProgress);
                    GraphicQianchuanUploadResult result = await atlasUploadHandler(request, progress, cancellationToken);
                    // Success needs both Success and PlatformConfirmed. Anything less turns into
                    // an exception with the handler's message, or with a default message when that
                    // one is empty.
                    if (result == null || !result.Success || !result.PlatformConfirmed)
                    {
                        throw new InvalidOperationException(result == null ? "上传处理器没有返回结果。" : DouyinAiGraphicCleanForm.FirstNonEmptyGraphic(result.Message, "千川计划尚未确认图文素材写入。"));
                    }

                    // The result is recorded in the task folder, and only after that is every
                    // publish content entry marked as uploaded.
                    DouyinAiGraphicCleanForm.WriteAiGraphicAtlasResult(package.DirectoryPath, request, result);
                    for (int index = 0; index < DouyinAiGraphicCleanForm.PublishContentStates.Length; index++)
                    {
                        DouyinAiGraphicCleanForm.PublishContentStates[index] = "已上传";
                    }

                    RebuildPublishContentListWindow();
                    ShowAiWorkflowStatus("图文素材已加入计划并通过反查校验，素材ID：" + result.MaterialId);
                    InlineWorkspaceFeedback.Notice(this, "自动上传完成。\r\n\r\n计划：" + selection.PlanName + "\r\n图文素材ID：" + result.MaterialId + (string.IsNullOrWhiteSpace(result.MusicUri) ? string.Empty : "\r\n音乐Vid：" + result.MusicUri) + "\r\n\r\n软件没有启动投放。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation may arrive after the platform request was already sent, so the
                    // message tells the user to check the material library before retrying.
                    ShowAiWorkflowStatus("图文自动上传已取消；若取消发生在平台请求之后，请先到千川素材库核实再重试。");
                }
                catch (Exception ex)
                {
                    ShowAiWorkflowStatus("图文自动上传未完成：" + ex.Message);
                    InlineWorkspaceFeedback.Notice(this, "图文自动上传未完成：\r\n" + ex.Message + "\r\n\r\n如果提示结果不确定，请先在千川计划和素材库核实，避免重复上传。", "抖音AI图文", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            finally
            {
                atlasUploadInProgress = false;
                // The token source is released no matter how the upload ended.
                DouyinAiGraphicCleanForm.CancelAndDispose(ref atlasUploadCancellation);
                // IsDisposed is checked because the form's controls may be disposed while the
                // upload was being awaited.
                if (publishExportButton != null && !publishExportButton.IsDisposed)
                {
                    publishExportButton.Enabled = true;
                }

                if (nextButton != null && !nextButton.IsDisposed)
                {
                    nextButton.Enabled = true;
                    nextButton.Text = "选择计划并自动上传  〉";
                }
            }
        }

        /// <summary>
        /// Gives the same task id and folder for the same product, title, description and rendered
        /// pixels, so a retry reuses the earlier folder instead of making a new one.
        /// </summary>
        private async Task<DouyinAiGraphicCleanForm.AiGraphicAtlasPackage> PrepareAiGraphicAtlasPackageAsync(string title, string description, CancellationToken cancellationToken)
        {
            SaveCurrentEditorPageState();
            Size outputSize = GetAiGraphicOutputSize();
            // The page states are captured on the UI thread before rendering moves to the thread
            // pool.
            List<DouyinAiGraphicCleanForm.EditorPageState> states = Enumerable.Range(0, generationPageCount).Select(EditorPageStateAt).ToList();
            List<byte[]> renderedPages = await Task.Run(() =>
            {
                List<byte[]> list = new List<byte[]>();
                foreach (DouyinAiGraphicCleanForm.EditorPageState state in states)
                {
                    // Cancellation is checked before each page is rendered, so a cancel stops the
                    // work between pages.
                    cancellationToken.ThrowIfCancellationRequested();
                    using (Bitmap bitmap = DouyinAiGraphicCleanForm.EditorPosterCanvas.RenderStateToBitmap(state, outputSize))
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        bitmap.Save(memoryStream, ImageFormat.Png);
                        list.Add(memoryStream.ToArray());
                    }
                }

                return list;
            }, cancellationToken);

            // The fingerprint text has the form id|title|description|hash1|hash2|…. Each page hash
            // is uppercase hex with the dashes removed, which makes 64 characters.
            StringBuilder fingerprint = new StringBuilder();
            fingerprint.Append(selectedSharedProduct.Id).Append('|').Append(title).Append('|').Append(description).Append('|');
            using (SHA256 hashAlgorithm = SHA256.Create())
            {
                foreach (byte[] item in renderedPages)
                {
                    fingerprint.Append(BitConverter.ToString(hashAlgorithm.ComputeHash(item)).Replace("-", string.Empty)).Append('|');
                }
            }

            string fingerprintHash;
            using (SHA256 hashAlgorithm2 = SHA256.Create())
            {
                // The final SHA-256 is lowercase hex. Its first 24 characters follow "ai-atlas-",
                // so every task id is 33 characters long.
                fingerprintHash = BitConverter.ToString(hashAlgorithm2.ComputeHash(Encoding.UTF8.GetBytes(fingerprint.ToString()))).Replace("-", string.Empty).ToLowerInvariant();
            }

            string taskId = "ai-atlas-" + fingerprintHash.Substring(0, 24);
            // The task folder sits under the parent of productDataRoot, or under productDataRoot
            // itself when it has no parent.
            string parent = Directory.GetParent(productDataRoot) == null ? productDataRoot : Directory.GetParent(productDataRoot).FullName;
            string taskDirectory = Path.Combine(parent, BrandRuntime.StorageProduct, "AI图文上传任务", taskId);
            string imageDirectory = Path.Combine(taskDirectory, "images");
            Directory.CreateDirectory(imageDirectory);
            List<string> imageFiles = new List<string>();
            for (int i = 0; i < renderedPages.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Files are named 01.png, 02.png and so on, using the invariant culture.
                string imagePath = Path.Combine(imageDirectory, (i + 1).ToString("00", CultureInfo.InvariantCulture) + ".png");
                // An existing file is rewritten only when its SHA-256 differs from the newly
                // rendered bytes, so a repeated run leaves identical images as they are.
                bool needsWrite = !File.Exists(imagePath);
                if (!needsWrite)
                {
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        byte[] renderedHash = sha256.ComputeHash(renderedPages[i]);
                        using (FileStream inputStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            needsWrite = !renderedHash.SequenceEqual(sha256.ComputeHash(inputStream));
                        }
                    }
                }

                if (needsWrite)
                {
                    File.WriteAllBytes(imagePath, renderedPages[i]);
                }

                imageFiles.Add(imagePath);
            }

            DouyinAiGraphicCleanForm.AiGraphicAtlasPackage package = new DouyinAiGraphicCleanForm.AiGraphicAtlasPackage();
            package.TaskId = taskId;
            package.DirectoryPath = taskDirectory;
            package.ImageFiles = imageFiles;
            return package;
        }

        /// <summary>
        /// The caller sets every public field and then calls Write. Write renders each page in
        /// pageStates, saves its layers and config, then writes four numbered text files, and
        /// returns packageDirectory.
        /// </summary>
        private sealed class AiGraphicPublishPackageWriter
        {
            public Size outputSize;
            public List<DouyinAiGraphicCleanForm.EditorPageState> pageStates;
            public List<string[]> definitions;
            public SharedProductRecord product;
            public string title;
            public string body;
            public string tags;
            public bool allPagesIndependent;
            public string packageDirectory;
            public DouyinAiGraphicCleanForm owner;

            public string Write()
            {
                Directory.CreateDirectory(packageDirectory);
                string imageDirectory = Path.Combine(packageDirectory, "images");
                Directory.CreateDirectory(imageDirectory);
                for (int i = 0; i < pageStates.Count; i++)
                {
                    // The page name comes from the first element of the matching definition; pages
                    // beyond the definitions list get the default name.
                    string pageName = i < definitions.Count ? definitions[i][0] : "图文页";
                    // For example, the third page with name X after SafePublishFileName becomes
                    // "03_X.png".
                    string fileName = (i + 1).ToString("00") + "_" + DouyinAiGraphicCleanForm.SafePublishFileName(pageName) + ".png";
                    using (Bitmap bitmap = DouyinAiGraphicCleanForm.EditorPosterCanvas.RenderStateToBitmap(pageStates[i], outputSize))
                    {
                        bitmap.Save(Path.Combine(imageDirectory, fileName), ImageFormat.Png);
                    }

                    // Each page gets its own layer folder, such as layers/01, holding the
                    // background, product and decoration images and a layers.json file.
                    string layerDirectory = Path.Combine(packageDirectory, "layers", (i + 1).ToString("00", CultureInfo.InvariantCulture));
                    Directory.CreateDirectory(layerDirectory);
                    DouyinAiGraphicCleanForm.SaveExportLayerImage(pageStates[i].BackgroundImage, Path.Combine(layerDirectory, "background.png"));
                    DouyinAiGraphicCleanForm.SaveExportLayerImage(pageStates[i].ProductImage, Path.Combine(layerDirectory, "product.png"));
                    DouyinAiGraphicCleanForm.SaveExportLayerImage(pageStates[i].DecorationImage, Path.Combine(layerDirectory, "decoration.png"));
                    // The layer config records whether the owner has independent layer assets for
                    // this page, and it is saved as UTF-8 without a byte-order mark.
                    File.WriteAllText(Path.Combine(layerDirectory, "layers.json"), DouyinAiGraphicCleanForm.DraftJsonSerializer().Serialize(DouyinAiGraphicCleanForm.BuildExportLayerConfig(pageStates[i], outputSize, i, owner.HasIndependentLayerAssets(i))), new UTF8Encoding(false));
                }

                // A null title, body or tags value is written as empty text; the body and the tags
                // are separated by one blank line.
                File.WriteAllText(Path.Combine(packageDirectory, "01_标题文案.txt"), title ?? string.Empty, new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(packageDirectory, "02_正文和话题.txt"), (body ?? string.Empty).Trim() + Environment.NewLine + Environment.NewLine + (tags ?? string.Empty).Trim(), new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(packageDirectory, "03_商品及店铺信息.txt"), DouyinAiGraphicCleanForm.BuildPublishProductInformation(product), new UTF8Encoding(false));
                // The instruction text is built by the owning form from the package path, the
                // size, the page count, the text fields and the independence flag.
                File.WriteAllText(Path.Combine(packageDirectory, "04_发布说明.txt"), owner.BuildPublishInstructionText(packageDirectory, outputSize, pageStates.Count, title, body, tags, allPagesIndependent), new UTF8Encoding(false));
                return packageDirectory;
            }
        }
    }
}
