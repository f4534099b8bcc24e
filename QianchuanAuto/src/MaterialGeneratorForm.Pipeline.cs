using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm
    {
#if false // third upload path; MaterialGeneratorForm.Component.cs is built
        /// <summary>由主窗体在素材图像换页成功后调用，用本机独立流程上传到巨量。</summary>
        public bool TryStartMaterialImageUploadFromHost(string requestedPlanName)
        {
            // Waits until the whole async upload finishes while still processing window messages,
            // so continuations posted to the UI thread can run; the returned flag is the same as
            // the async variant's.
            Task<bool> uploadTask = TryStartMaterialImageUploadFromHostAsync(requestedPlanName);
            while (!uploadTask.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(1);
            }
            return uploadTask.GetAwaiter().GetResult();
        }
#endif

#if false // third upload path; MaterialGeneratorForm.Component.cs is built
        /// <summary>从主窗体上传图片素材；主窗体不再复用素材库网页上传流程。</summary>
        public async Task<bool> TryStartMaterialImageUploadFromHostAsync(string requestedPlanName)
        {
            // Null and empty product lists are both refused before any request is built, so
            // nothing later sees an empty batch.
            if (products == null || products.Count == 0)
            {
                SetStatus("没有可用于上传的素材。");
                return false;
            }
            QianchuanImageUploadRequest initialRequest;
            List<GeneratedAssetItem> plannedBatch;
            // The first build only snapshots the batch the host asked for; it is compared with the
            // rebuilt batch once the runtime folders are loaded.
            if (!TryBuildMaterialUploadRequest(requestedPlanName, out initialRequest, out plannedBatch))
            {
                return false;
            }
            // The current selection is captured before the await so it can be put back if the
            // batch built afterwards no longer matches.
            GeneratedAssetItem[] plannedSelection = SelectedGeneratedAssets().ToArray();
            await EnsureRuntimeFoldersLoadedAsync();
            QianchuanImageUploadRequest request;
            List<GeneratedAssetItem> batch;
            if (!TryBuildMaterialUploadRequest(requestedPlanName, out request, out batch))
            {
                return false;
            }
            // Loading folders can change what gets selected; uploading a different set than the
            // host planned is refused, and the user is asked to restart the page switch.
            if (!GeneratedAssetSetsEqual(plannedBatch, batch))
            {
                RestoreMaterialSelection(plannedSelection);
                SetStatus("素材选择已发生变化，请重新发起带自动参数的素材图像换页。");
                return false;
            }
            return await StartQianchuanImageUploadAsync(request, batch);
        }
#endif

#if false // third upload path; MaterialGeneratorForm.Component.cs is built
        /// <summary>使用主窗体任务自己的七牛 Token 上传素材图片，不依赖左侧素材库网页状态。</summary>
        public async Task<QianchuanImageUploadResult> UploadMaterialImageForHostTaskAsync(Image image, string fileName, string platformType, long accountId, string objectName, string directoryId, CancellationToken cancellationToken)
        {
            if (image == null)
            {
                throw new InvalidOperationException("素材上传内存图片为空。");
            }
            // Wraps the in-memory image as a one-item batch, so the shared archive pipeline can
            // upload it without a file on disk.
            GeneratedAssetItem tempAsset = new GeneratedAssetItem { FinalImage = image, FilePath = fileName ?? string.Empty, KindName = "素材图像换页" };
            List<GeneratedAssetItem> batch = new List<GeneratedAssetItem>();
            batch.Add(tempAsset);
            QianchuanImageUploadRequest request = new QianchuanImageUploadRequest();
            request.SelectedAssetFilePaths = new List<string>();
            // A blank platform type falls back to PLATFORM_QIANCHUAN; any other value is trimmed.
            request.QianchuanPlatformType = string.IsNullOrWhiteSpace(platformType) ? "PLATFORM_QIANCHUAN" : platformType.Trim();
            request.ParentId = (total, imageId) => directoryId;
            // The advertiser proof is answered locally with the caller's account and directory,
            // with no page or context refresh.
            request.RequestProofAdvertiser = (candidateAccountId, stage, progress) => Task.FromResult(new QianchuanAdvertiserProofResult {
                AccountId = candidateAccountId,
                Path = directoryId,
                StageName = stage,
                UsedContextRefresh = false
            });
            request.GetAccountId = () => accountId;
            request.GetPlatformType = () => request.QianchuanPlatformType;
            // The dedicated upload token is preferred; the general token is used only when that
            // one is blank.
            request.TokenProvider = async (id, type, scene, detail, theSelected, cancel) => new QianchuanUploadToken { Token = string.IsNullOrWhiteSpace(qianchuanUploadToken) ? qianchuanToken : qianchuanUploadToken, ObjectName = objectName ?? string.Empty, AccountId = id, PlatformType = type };
            request.ExpectedTokenMetadataProvider = () => new QianchuanUploadExpectedTokenMetadata(accountId, request.QianchuanPlatformType, directoryId, directoryId);
            request.ParameterMetadataProvider = () => new QianchuanUploadParameterMetadata(accountId, request.QianchuanPlatformType, directoryId, directoryId, true, QianchuanFolderBindingKind.WebProvided, "material-host-image", QianchuanFolderBindingTrustLevel.TrustedSignal);
            request.KindNameProvider = asset => CurrentUploadAccountKindName();
            request.PathProvider = (total, imageId, asset) => directoryId;
            request.SourceModeProvider = asset => QianchuanAssetArrivalSourceMode.MemoryBitmap;
            request.SourceKindProvider = asset => "elementLibrary";
            request.AssetRefProvider = asset => "host-image";
            request.VerificationModeProvider = asset => QianchuanAssetVerificationMode.ElementLibraryProof;
            request.RequireExifOrientationReset = false;
            // The page probe reports Wait once the caller cancels and Ready otherwise, so no web
            // page is needed.
            request.QianchuanPageProbe = () => Task.FromResult(cancellationToken.IsCancellationRequested ? QianchuanPageProbeResult.Wait("主窗体素材换页已取消") : QianchuanPageProbeResult.Ready(true));
            request.TargetedProbeQuietObservations = QianchuanTargetedProbePolicy.DefaultQuietObservations;
            ApplyQianchuanUploadChallengeHandler(request);
            QianchuanImageUploadResult result = await QianchuanArchivePipeline.UploadArchivedSelectionAsync(request, maxEntries => new CancellationTokenSource(), batch, cancellationToken);
            // Success needs no failures, this asset's material id among the verified ids, and at
            // least one proof; any other result throws rather than returning a partial result.
            if (result == null || result.FailedCount > 0 || !result.VerifiedMaterialIds.Contains(tempAsset.QianchuanMaterialId, StringComparer.Ordinal) || result.ProofsByHandle.Count == 0)
            {
                throw new InvalidOperationException(result == null ? "素材上传结果为空。" : result.FailedCount > 0 ? result.StatusMessage : "当前批次没有 reusableResource 证明。");
            }
            return result;
        }
#endif

#if false // third upload path; MaterialGeneratorForm.Component.cs is built
        /// <summary>仅用于素材图像换页；普通素材库右键上传仍走原有 context/file-path 流程。</summary>
        private async Task<bool> StartQianchuanImageUploadAsync(QianchuanImageUploadRequest request, List<GeneratedAssetItem> batch)
        {
            // Only one image upload may run at a time; a second request is refused while the flag
            // is set.
            if (materialImageUploadInProgress)
            {
                SetStatus("千川图片素材上传正在进行。");
                return false;
            }
            // Unlike the host-task path, this path probes the attached upload workspace page.
            request.QianchuanPageProbe = EnsureMaterialUploadWorkspaceAttachedAsync;
            request.TargetedProbeQuietObservations = QianchuanTargetedProbePolicy.DefaultQuietObservations;
            materialImageUploadInProgress = true;
            materialImageUploadCancellation = new CancellationTokenSource();
            qianchuanUploadWorkspaceLog = string.Empty;
            ApplyQianchuanUploadChallengeHandler(request);
            RefreshGalleryActionButtons();
            UpdateMaterialGallerySelectionText();
            try
            {
                List<GeneratedAssetItem> queue = new List<GeneratedAssetItem>();
                foreach (GeneratedAssetItem asset in batch) queue.Add(asset);
                // Uploads a copy of the batch so the pipeline's queue is separate from the
                // caller's list.
                QianchuanImageUploadResult result = await QianchuanArchivePipeline.UploadArchivedSelectionAsync(
                    request,
                    maxEntries => new CancellationTokenSource(),
                    queue,
                    materialImageUploadCancellation.Token);
                RefreshGalleryActionButtons();
                UpdateMaterialGallerySelectionText();
                RefreshMaterialGalleryMetadata();
                RefreshQianchuanImageUploadWorkspaceState();
                // Progress is shown as 100 only when nothing failed; a failed batch resets it to 0
                // and then throws.
                SetStatus(result.StatusMessage, result.FailedCount == 0 ? 100 : 0);
                if (result.FailedCount > 0)
                {
                    throw new InvalidOperationException(result.StatusMessage);
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                SetStatus("千川图片素材上传已取消。", 0);
                return false;
            }
            finally
            {
                // Runs on success, failure and cancel, so the flag and the token source are always
                // cleared and the buttons re-enabled.
                materialImageUploadInProgress = false;
                if (materialImageUploadCancellation != null) materialImageUploadCancellation.Dispose();
                materialImageUploadCancellation = null;
                RefreshGalleryActionButtons();
                UpdateMaterialGallerySelectionText();
            }
        }
#endif

#if false // third upload path; MaterialGeneratorForm.Component.cs is built
        /// <summary>生成单个素材的上传进度回调；仅当该素材仍是本轮上传的当前项时刷新界面。</summary>
        private Action<QianchuanUploadProgress> CreateMaterialImageUploadProgressHandler(GeneratedAssetItem capturedAsset, int capturedIndex, CancellationTokenSource capturedUploadCancellation, Func<GeneratedAssetItem> activeUploadAsset, ICollection<GeneratedAssetItem> selected)
        {
            return update =>
            {
                if (update == null || IsDisposed)
                {
                    return;
                }
                // The checks run inside apply, on the UI thread, because the upload state may
                // change between posting and running.
                Action apply = () =>
                {
                    // Drops stale updates: a form that is closed, a finished run, a newer run's
                    // token source, another current item, or an item already marked succeeded or
                    // failed.
                    if (IsDisposed || !materialImageUploadInProgress || !ReferenceEquals(materialImageUploadCancellation, capturedUploadCancellation) || !ReferenceEquals(activeUploadAsset(), capturedAsset) || capturedAsset.QianchuanUploadSucceeded || capturedAsset.QianchuanUploadFailed)
                    {
                        return;
                    }
                    capturedAsset.QianchuanUploadStage = update.Stage ?? string.Empty;
                    capturedAsset.QianchuanUploadMessage = update.Message ?? string.Empty;
                    capturedAsset.QianchuanUploadPercent = update.Percent;
                    // The log keeps only the newest line, for example "14:03:27  正在上传".
                    qianchuanUploadWorkspaceLog = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + (update.Message ?? "正在上传");
                    if (galleryProgressLabel != null)
                    {
                        // The index is shown 1-based, for example the third of 5 at 40 percent
                        // reads "上传 3/5 · 40%".
                        galleryProgressLabel.Text = "上传 " + (capturedIndex + 1).ToString(CultureInfo.InvariantCulture) + "/" + selected.Count.ToString(CultureInfo.InvariantCulture) + " · " + update.Percent.ToString(CultureInfo.InvariantCulture) + "%";
                    }
                    SetStatus(update.Message, update.Percent);
                    RefreshQianchuanImageUploadWorkspaceState();
                    if (materialUploadWebHost != null && !materialUploadWebHost.IsDisposed)
                    {
                        materialUploadWebHost.RefreshWebState();
                    }
                };
                // Callbacks may come from worker threads; BeginInvoke posts the update without
                // waiting for the UI thread.
                if (InvokeRequired)
                {
                    BeginInvoke(apply);
                    return;
                }
                apply();
            };
        }
#endif
    }
}
