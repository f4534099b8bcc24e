using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
	{
#if false // another object model; callers use RefreshAtlasUploadPlanForShopAsync (QianchuanAutoDesktop.AiGraphicWizard.cs)
		internal async Task<bool> WebRefreshUploadPlansAsync()
		{
			try
			{
				// With no product, or a product without a shop name, the shop name is taken from
				// the active shop provider on the UI thread. A placeholder product record is
				// created if needed so the name can be carried forward.
				if ((selectedSharedProduct == null ||
					string.IsNullOrWhiteSpace(selectedSharedProduct.ShopName)) &&
					currentShopNameProvider != null)
				{
					string activeShopName = await InvokeOnUiAsync(currentShopNameProvider);
					if (!string.IsNullOrWhiteSpace(activeShopName))
					{
						if (selectedSharedProduct == null)
						{
							selectedSharedProduct = new SharedProductRecord();
						}
						selectedSharedProduct.ShopName =
							activeShopName.Trim();
					}
				}
				string shopName = selectedSharedProduct == null ?
					string.Empty :
					(selectedSharedProduct.ShopName ?? string.Empty).Trim();
				// With no refresh provider, false is returned. The shop name is still resolved
				// first, so a placeholder product may already have been created.
				if (atlasRefreshPlansProvider == null)
				{
					return false;
				}
				bool ready = await atlasRefreshPlansProvider(shopName).ConfigureAwait(false);
				// The provider is awaited with ConfigureAwait(false), so the view refresh is
				// posted back with BeginInvoke rather than run on the current thread.
				BeginInvoke(new Action(delegate
				{
					UpdateAiWorkflowViewState();
					RefreshAiGraphicReleaseItem();
				}));
				return ready;
			}
			catch (Exception ex)
			{
				QianchuanDiagnostics.IgnoredExceptionLog.Write(
					ex,
					"QianchuanAuto.cs:17934 DouyinAiGraphicCleanForm.WebRefreshUploadPlansAsync");
				return false;
			}
		}
#endif

		internal Task WebStartAtlasUploadAsync()
		{
			// The upload target state is refreshed before the music and plan checks, so they run
			// against current values. These checks throw, so the web layer can surface the
			// message.
			WebUploadTargetState();
			if (!WebMusicReady)
			{
				throw new InvalidOperationException("请先选择有效的背景音乐，或选择不配乐。");
			}
			AiGraphicAtlasUploadSelection webSelection =
				ResolveWebUploadSelection(webUploadPlanName, webUploadPlanId);
			if (webSelection == null)
			{
				throw new InvalidOperationException("请选择上传店铺的有效千川计划。");
			}
			// The previous upload status is cleared before a new upload starts, so a stale result
			// is not shown for this run.
			webAtlasUploadStatus = string.Empty;
			return StartAiGraphicAtlasUploadAsync(webSelection);
		}

#if false // duplicate; built copy in .AtlasUpload.cs
		private async Task StartAiGraphicAtlasUploadAsync(
			AiGraphicAtlasUploadSelection webSelection = null)
		{
			ValidateAtlasUploadDependencies();
			// Only one atlas upload runs at a time; a second request while the stored task is
			// unfinished just shows a status message and returns, without throwing.
			if (atlasUploadTask != null &&
				!atlasUploadTask.IsCompleted)
			{
				ShowAiWorkflowStatus("已有图文素材上传正在进行。");
				return;
			}
			ShopProductAssetPackage package = selectedSharedProduct == null ?
				null :
				selectedSharedProduct.AssetPackage;
			if (selectedSharedProduct == null ||
				string.IsNullOrWhiteSpace(selectedSharedProduct.ShopName) ||
				package == null ||
				string.IsNullOrWhiteSpace(package.PackageDirectory))
			{
				throw new InvalidOperationException("当前商品未绑定有效店铺和素材包。");
			}
			string dedicatedProductDirectory = BuildSelfContainedAiGraphicProductDirectory(
				ResolveCurrentAiGraphicProductsDirectory(),
				selectedSharedProduct);
			// The draft is remembered and the editor synced from the web selection before any
			// validation, so the preview check and page list below reflect the latest edits.
			RememberCurrentAiGraphicDraft();
			await WebSyncEditableAiGraphicEditorFromSelectionAsync();
			string previewErrors = GetAiGraphicEditorPreviewBlockingError(
				EditorState,
				pinnedProductImage == null);
			if (!string.IsNullOrWhiteSpace(previewErrors))
			{
				throw new InvalidOperationException(previewErrors);
			}
			List<DouyinAiGraphicCleanForm.EditorPageState> pages =
				BuildEffectiveAiGraphicPublishPageStates();
			// The page list must match the content plan's image count exactly and contain no null
			// page; otherwise the upload is refused before any dialog appears.
			if (pages == null ||
				pages.Count != contentPlanState.ImageCount ||
				pages.Any(delegate(DouyinAiGraphicCleanForm.EditorPageState value)
		{
			return value == null;
		}))
			{
				throw new InvalidOperationException("发布编辑器页数与内容计划不一致。");
			}
			Image sourceImage = ResolveAiGraphicProductImage();
			if (sourceImage == null)
			{
				throw new InvalidOperationException("请选择商品主图或摆拍图后再上传图文素材图集。");
			}
			// If the pinned image is not a usable product image, a representative main image is
			// built and saved under a timestamped "主图_" PNG. The editor state is cloned, and its
			// product bounds are cleared so the new image is laid out fresh; then the draft is
			// saved.
			if (!IsAiGraphicProductImage(pinnedProductImage))
			{
				Image representative =
					BuildAiGraphicRepresentativeImageForEditor(
						selectedSharedProduct,
						ResolveCurrentAiGraphicProductsDirectory(),
						Path.Combine(
							ResolveCurrentAiGraphicProductsDirectory(),
							BrandRuntime.StorageProduct,
							"AI图文发布包",
							SafeAiGraphicFileName(selectedSharedProduct.Name),
							"自定义编辑页",
							"主图_" +
								DateTime.Now.ToString(
									"yyyyMMdd_HHmmss",
									CultureInfo.InvariantCulture) +
								".png"));
				if (!IsAiGraphicProductImage(representative))
				{
					throw new InvalidOperationException(
						"当前商品缺少可直接发布的水下AI产品主图或摆拍图。请重新选择主图后再生成图文。");
				}
				EditorState = CloneState(EditorState);
				EditorState.ProductBounds = RectangleF.Empty;
				sourceImage = pinnedProductImage = representative;
				EditorState.ProductImage = pinnedProductImage;
				SaveCurrentAiGraphicDraft();
			}
			AiGraphicAtlasUploadSelection selection;
			// A selection passed in from the web view skips the native dialog. With no selection,
			// a cancelled dialog ends the upload quietly.
			if (webSelection != null)
			{
				selection = webSelection;
			}
			else
			{
				selection = ShowAiGraphicAtlasUploadDialog();
				if (selection == null)
				{
					return;
				}
			}
			// The cancellation source is stored before the upload starts so another caller can
			// cancel it; the task is stored before awaiting so the busy check above sees it.
			CancellationTokenSource cancellation =
				new CancellationTokenSource();
			atlasUploadCancellation = cancellation;
			Task uploadTask = UploadAiGraphicAtlasAsync(
				selectedSharedProduct,
				package,
				sourceImage,
				pages,
				selection,
				cancellation.Token);
			atlasUploadTask = uploadTask;
			// ConfigureAwait(true) resumes on the UI thread, because callers continue to touch
			// form state.
			await uploadTask.ConfigureAwait(true);
		}
#endif

		private AiGraphicAtlasUploadSelection ShowAiGraphicAtlasUploadDialog()
		{
			string shopName =
				(selectedSharedProduct.ShopName ?? string.Empty).Trim();
			if (string.IsNullOrWhiteSpace(shopName) &&
				currentShopNameProvider != null)
			{
				shopName =
					(currentShopNameProvider() ?? string.Empty).Trim();
			}
			// A failing plan provider is logged and treated as an empty list, which leads to the
			// "no plans" notice below. Plan names are trimmed, and duplicates are removed without
			// regard to case.
			List<string> plans = new List<string>();
			try
			{
				plans =
					(atlasPlanProvider(shopName) ??
						Enumerable.Empty<string>()).Where(
							delegate(string value)
					{
						return !string.IsNullOrWhiteSpace(value);
					}).Select(
							delegate(string value)
					{
						return value.Trim();
					}).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			}
			catch (Exception ex)
			{
				QianchuanDiagnostics.IgnoredExceptionLog.Write(
					ex,
					"QianchuanAuto.cs:86824 DouyinAiGraphicCleanForm.ShowAiGraphicAtlasUploadDialog");
			}
			if (string.IsNullOrWhiteSpace(shopName) ||
				plans.Count == 0)
			{
				InlineWorkspaceFeedback.Notice(
					this,
					"所选商品的店铺没有可用千川计划；请先登录该店铺并同步计划。",
					"无法自动上传",
					MessageBoxButtons.OK,
					MessageBoxIcon.Warning);
				return null;
			}
			using (Form dialog = new Form())
			{
				dialog.Text = "选择千川计划与音乐";
				dialog.StartPosition = FormStartPosition.CenterParent;
				dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
				dialog.MaximizeBox = false;
				dialog.MinimizeBox = false;
				dialog.ShowInTaskbar = false;
				dialog.ClientSize = new Size(S(620f), S(330f));
				dialog.BackColor = AppTheme.Bg;
				dialog.Font = ScaledFont(9.5f);
				TableLayoutPanel root =
					new TableLayoutPanel
				{
					Dock = DockStyle.Fill,
					ColumnCount = 2,
					RowCount = 6,
					Padding = SP(24f, 20f, 24f, 18f),
					BackColor = AppTheme.Bg
				};
				root.ColumnStyles.Add(
					new ColumnStyle(SizeType.Absolute, S(118f)));
				root.ColumnStyles.Add(
					new ColumnStyle(SizeType.Percent, 100f));
				root.RowStyles.Add(
					new RowStyle(SizeType.Absolute, S(42f)));
				root.RowStyles.Add(
					new RowStyle(SizeType.Absolute, S(56f)));
				root.RowStyles.Add(
					new RowStyle(SizeType.Absolute, S(56f)));
				root.RowStyles.Add(
					new RowStyle(SizeType.Absolute, S(56f)));
				root.RowStyles.Add(
					new RowStyle(SizeType.Percent, 100f));
				root.RowStyles.Add(
					new RowStyle(SizeType.Absolute, S(52f)));
				root.Controls.Add(
					NewLabel(
						"目标店铺",
						9.5f,
						FontStyle.Bold,
						AppTheme.Text,
						ContentAlignment.MiddleLeft),
					0,
					0);
				root.Controls.Add(
					NewLabel(
						shopName,
						9.5f,
						FontStyle.Regular,
						AppTheme.Text,
						ContentAlignment.MiddleLeft),
					1,
					0);
				root.Controls.Add(
					NewLabel(
						"已有计划",
						9.5f,
						FontStyle.Bold,
						AppTheme.Text,
						ContentAlignment.MiddleLeft),
					0,
					1);
				ComboBox planBox =
					new ComboBox
				{
					Dock = DockStyle.Fill,
					DropDownStyle = ComboBoxStyle.DropDownList,
					Font = ScaledFont(9.5f),
					Margin = SP(0f, 8f, 0f, 8f)
				};
				planBox.Items.AddRange(
					plans.Cast<object>().ToArray());
				// The list is known to be non-empty here, so the first plan is preselected and
				// SelectedItem is never null on OK.
				planBox.SelectedIndex = 0;
				root.Controls.Add(planBox, 1, 1);
				root.Controls.Add(
					NewLabel(
						"本地音乐",
						9.5f,
						FontStyle.Bold,
						AppTheme.Text,
						ContentAlignment.MiddleLeft),
					0,
					2);
				TableLayoutPanel musicRow =
					new TableLayoutPanel
				{
					Dock = DockStyle.Fill,
					ColumnCount = 2,
					RowCount = 1,
					BackColor = AppTheme.Bg,
					Margin = Padding.Empty
				};
				musicRow.ColumnStyles.Add(
					new ColumnStyle(SizeType.Percent, 100f));
				musicRow.ColumnStyles.Add(
					new ColumnStyle(SizeType.Absolute, S(112f)));
				TextBox musicPath =
					new TextBox
				{
					Dock = DockStyle.Fill,
					ReadOnly = true,
					Margin = SP(0f, 8f, 8f, 8f),
					BackColor = Color.White
				};
				RoundedButton browse =
					NewButton("选择音乐", false);
				browse.Margin = SP(0f, 8f, 0f, 8f);
				browse.Click += delegate(object sender, EventArgs e)
				{
					using (OpenFileDialog dlg =
						new OpenFileDialog
					{
						Title = "选择图文背景音乐",
						Filter =
							"音频文件|*.mp3;*.m4a;*.mpeg|MP3|*.mp3|M4A|*.m4a|所有文件|*.*",
						Multiselect = false
					})
					{
						if (dlg.ShowDialog(dialog) ==
							DialogResult.OK)
						{
							musicPath.Text = dlg.FileName;
						}
					}
				};
				musicRow.Controls.Add(musicPath, 0, 0);
				musicRow.Controls.Add(browse, 1, 0);
				root.Controls.Add(musicRow, 1, 2);
				root.Controls.Add(
					NewLabel(
						"可选；不选择时创建无音乐图文。已下载的原音乐不会自动绕过授权限制。",
						8.5f,
						FontStyle.Regular,
						AppTheme.Muted,
						ContentAlignment.MiddleLeft),
					1,
					3);
				FlowLayoutPanel actions =
					new FlowLayoutPanel
				{
					Dock = DockStyle.Fill,
					FlowDirection = FlowDirection.RightToLeft,
					WrapContents = false,
					BackColor = AppTheme.Bg,
					Margin = Padding.Empty
				};
				RoundedButton confirm =
					NewButton("确认并上传", true);
				confirm.Width = S(142f);
				confirm.DialogResult = DialogResult.OK;
				RoundedButton cancel =
					NewButton("取消", false);
				cancel.Width = S(96f);
				cancel.DialogResult = DialogResult.Cancel;
				actions.Controls.Add(confirm);
				actions.Controls.Add(cancel);
				root.Controls.Add(actions, 0, 5);
				root.SetColumnSpan(actions, 2);
				dialog.AcceptButton = confirm;
				dialog.CancelButton = cancel;
				dialog.Controls.Add(root);
				if (dialog.ShowDialog(this) != DialogResult.OK)
				{
					return null;
				}
				string planName =
					Convert.ToString(
						planBox.SelectedItem,
						CultureInfo.InvariantCulture) ??
					string.Empty;
				string planId =
					atlasPlanIdProvider(shopName, planName) ??
					string.Empty;
				string advertiserId =
					atlasAdvertiserProvider(shopName) ??
					string.Empty;
				string sessionSlot =
					atlasSessionProvider(shopName) ??
					string.Empty;
				// The upload is blocked unless a plan ID resolves, the advertiser ID is 6 to 32
				// digits, and a session slot exists. All three come from providers keyed by the
				// shop name.
				if (string.IsNullOrWhiteSpace(planId) ||
					!Regex.IsMatch(advertiserId, "^\\d{6,32}$") ||
					string.IsNullOrWhiteSpace(sessionSlot))
				{
					InlineWorkspaceFeedback.Notice(
						this,
						"店铺、广告主、登录会话或计划ID无法唯一锁定；已阻止上传。",
						"无法自动上传",
						MessageBoxButtons.OK,
						MessageBoxIcon.Warning);
					return null;
				}
				return new AiGraphicAtlasUploadSelection
				{
					ShopName = shopName,
					PlanName = planName,
					PlanId = planId,
					AdvertiserId = advertiserId,
					SessionSlot = sessionSlot,
					MusicFile = musicPath.Text.Trim()
				};
			}
		}

#if false // duplicate; built copy in .AtlasUpload.cs
		private async Task<AiGraphicAtlasPackage> PrepareAiGraphicAtlasPackageAsync(
			string title,
			string description,
			CancellationToken cancellationToken)
		{
			List<DouyinAiGraphicCleanForm.EditorPageState> pages =
				BuildEffectiveAiGraphicPublishPageStates();
			Image sourceImage = ResolveAiGraphicProductImage();
			// This dereferences selectedSharedProduct.AssetPackage without a null check, so
			// callers must have confirmed a product with an asset package is selected.
			if (sourceImage == null || string.IsNullOrWhiteSpace(selectedSharedProduct.AssetPackage.PackageDirectory))
			{
				throw new InvalidOperationException("当前商品没有可生成图文的本地素材包。");
			}
			string workingRoot = BuildSelfContainedAiGraphicProductDirectory(
				ResolveCurrentAiGraphicProductsDirectory(),
				selectedSharedProduct);
			// The product is snapshotted and the compositions are built on the calling thread
			// before Task.Run, so the background render does not read selectedSharedProduct while
			// the UI may change it.
			SharedProductRecord productSnapshot =
				CloneSharedProductRecord(selectedSharedProduct);
			DouyinAiGraphicCleanForm.AiGraphicPosterComposition[] compositions =
				pages.Select(delegate(DouyinAiGraphicCleanForm.EditorPageState page)
			{
				return CreateAiGraphicPosterComposition(
					productSnapshot,
					sourceImage,
					WithPublishTextContent(page, title, description));
			}).ToArray();
			return await Task.Run(delegate
			{
				// The output size comes from the first composition alone; every page is rendered
				// at that size.
				Size outputSize = GetStandardPublishImageSize(
					compositions[0].Geometry.OutputSize);
				string currentProductDirectory =
					Path.Combine(
						workingRoot,
						BrandRuntime.StorageProduct,
						"AI图文发布包",
						SafeAiGraphicFileName(productSnapshot.Name));
				// Pages render into the product's publish-package folder only when it already
				// exists; otherwise they render into the working root. The folder is not created
				// here.
				string pageOutputDirectory = Directory.Exists(currentProductDirectory) ? currentProductDirectory : workingRoot;
				string atlasImagesDirectory = Path.Combine(workingRoot, "AI图文素材_待上传");
				Directory.CreateDirectory(atlasImagesDirectory);
				string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
				// The run counter is shared across calls, so two packages prepared in the same
				// second still get distinct names: "20240101_120000_plan-07_02.jpg" is run 7, page
				// 2. It is formatted "00", so past 99 it just grows wider.
				int run = Interlocked.Increment(ref atlasSequence);
				List<string> retained = new List<string>();
				try
				{
					List<string> files = new List<string>();
					// Only the first three editor pages are rendered, however many pages the plan
					// has; a five-page plan still yields three JPEGs, numbered 01 to 03.
					for (int index = 0; index < Math.Min(pages.Count, 3); index += 1)
					{
						cancellationToken.ThrowIfCancellationRequested();
						using (GraphicAiImageRenderResult rendered = RenderAiGraphicFrame(
							sourceImage,
							pages[index],
							pageOutputDirectory,
							outputSize,
							index + 1,
							false,
							null,
							(DouyinAiGraphicCleanForm.EditorPageState state) => BuildAiGraphicPosterLayout(
								compositions[index],
								state,
								outputSize)))
						{
							Image rendererImage = rendered.Image;
							// The render is redrawn onto a white 24-bit bitmap before saving,
							// because JPEG has no alpha channel; transparent areas would otherwise
							// not come out white.
							using (Image normalized = new Bitmap(rendererImage.Width, rendererImage.Height, PixelFormat.Format24bppRgb))
							using (Graphics graphics = Graphics.FromImage(normalized))
							{
								graphics.Clear(Color.White);
								graphics.DrawImage(
									rendererImage,
									new Rectangle(0, 0, rendererImage.Width, rendererImage.Height));
								cancellationToken.ThrowIfCancellationRequested();
								string path = Path.Combine(
									atlasImagesDirectory,
									timestamp +
										"_plan-" +
										run.ToString("00", CultureInfo.InvariantCulture) +
										"_" +
										(index + 1).ToString("00", CultureInfo.InvariantCulture) +
										".jpg");
								SaveJpeg(normalized, path, 92L);
								retained.Add(path);
								files.Add(path);
							}
						}
					}
					if (files.Count == 0)
					{
						throw new InvalidOperationException("AI图文编辑器没有可用页面。");
					}
					return new AiGraphicAtlasPackage
					{
						RootDirectory = workingRoot,
						ImagesDirectory = atlasImagesDirectory,
						ContentFile = string.Empty,
						Title = title,
						Description = description,
						Tags = string.Empty,
						Files = files
					};
				}
				catch
				{
					// Any failure, including cancellation, deletes the JPEGs this run already
					// wrote, so a partial set never stays in the upload folder; delete errors are
					// swallowed so the original exception is what gets rethrown.
					foreach (string path in retained)
					{
						try { File.Delete(path); }
						catch { }
					}
					throw;
				}
			}, cancellationToken);
		}
#endif

		private static void WriteAiGraphicAtlasResult(
			string directory,
			GraphicQianchuanUploadRequest request,
			GraphicQianchuanUploadResult result)
		{
			// Writing the result is skipped silently if any input is missing. Null request and
			// result fields are written as empty strings, so the JSON always has every key.
			if (string.IsNullOrWhiteSpace(directory) || request == null || result == null)
			{
				return;
			}
			Directory.CreateDirectory(directory);
			Dictionary<string, object> data = new Dictionary<string, object>
			{
				{ "taskId", request.TaskId ?? string.Empty },
				{ "shopName", request.ShopName ?? string.Empty },
				{ "planName", request.PlanName ?? string.Empty },
				{ "planId", request.PlanId ?? string.Empty },
				{ "productId", request.ProductId ?? string.Empty },
				{ "materialId", result.MaterialId ?? string.Empty },
				{ "musicUri", result.MusicUri ?? string.Empty },
				{ "platformConfirmed", result.PlatformConfirmed },
				{
					"completedAt",
					DateTime.Now.ToString("o", CultureInfo.InvariantCulture)
				}
			};
			File.WriteAllText(
				Path.Combine(directory, "atlas-upload-result.json"),
				new JavaScriptSerializer
				{
					MaxJsonLength = int.MaxValue
				}.Serialize(data),
				new UTF8Encoding(false));
		}

#if false // export package: another object model (GraphicEditor, AiJobPublishBundle, PublishPageState ... exist nowhere)
		private async Task ExportAiGraphicPublishPackageAsync()
		{
			await WebSyncEditableAiGraphicEditorFromSelectionAsync();
			AiGraphicPublishCopyLayout publishCopy = WebAiGraphicPublishCopyLayout;
			if (publishCopy == null)
			{
				publishCopy = BuildAiGraphicPublishCopyLayout(
					selectedSharedProduct,
					ResolveCurrentAiGraphicSellingPoint());
				WebAiGraphicPublishCopyLayout = publishCopy;
			}
			string title = (publishCopy == null ?
				string.Empty :
				publishCopy.Title ?? string.Empty).Trim();
			string body = (publishCopy == null ?
				string.Empty :
				publishCopy.Body ?? string.Empty).Trim();
			if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(body))
			{
				InlineWorkspaceFeedback.Notice(
					this,
					"当前商品缺少AI生成的标题或内容，不能创建发布包。",
					"无法导出发布包",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
				return;
			}
			IReadOnlyList<DouyinAiGraphicCleanForm.EditorPageState> currentPages =
				BuildEffectiveAiGraphicPublishPageStates();
			List<DouyinAiGraphicCleanForm.EditorPageState> pages =
				currentPages == null ?
				new List<DouyinAiGraphicCleanForm.EditorPageState>() :
				currentPages.ToList();
			// Export requires exactly the planned page count, with no null pages; otherwise the
			// user gets a retry notice and nothing is written.
			if (pages.Count != contentPlanState.ImageCount ||
				pages.Any(delegate(DouyinAiGraphicCleanForm.EditorPageState value)
		{
			return value == null;
		}))
			{
				InlineWorkspaceFeedback.Notice(
					this,
					"当前发布编辑器没有完整的页面内容，稍后重试。",
					"无法导出发布包",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
				return;
			}
			Size outputSize = GetAiGraphicPublishCanvasSize(contentPlanState.ImageRatio);
			Image[] layerProducts = GetAiGraphicPublishLayerImages();
			PublishPageState[] pageStates =
				GetPublishPageStates(contentPlanState.ImageCount);
			// A rendered preview replaces a page's layer image only when syncing that page's
			// publish text succeeded and the render returned an image. Otherwise the existing
			// layer image is kept for the check below.
			for (int pageIndex = 0; pageIndex < pages.Count; pageIndex += 1)
			{
				DouyinAiGraphicCleanForm.EditorPageState pagePreviewState =
					pages[pageIndex];
				if (pagePreviewState != null &&
					TrySynchronizePublishTextConfiguration(
						pagePreviewState,
						title,
						body))
				{
					Image renderedProduct = RenderAiGraphicPublishPreviewImage(
						pagePreviewState,
						outputSize);
					if (renderedProduct != null)
					{
						layerProducts[pageIndex] = renderedProduct;
					}
				}
			}
			if (layerProducts.Any(
				delegate(Image image) { return !IsAiGraphicProductImage(image); }) ||
				pages.Count != contentPlanState.ImageCount)
			{
				InlineWorkspaceFeedback.Notice(
					this,
					"当前商品或发布编辑器页面不完整，稍后重试。",
					"无法导出发布包",
					MessageBoxButtons.OK,
					MessageBoxIcon.Information);
				return;
			}
			List<DouyinAiGraphicCleanForm.EditorPageState> states =
				BuildFinalAiGraphicPublishExportStates(outputSize);
			states.ForEach(
				delegate(DouyinAiGraphicCleanForm.EditorPageState state)
			{
				if (state != null)
				{
					GraphicEditor.Render(
						state,
						ResolveCurrentAiGraphicOutputDirectory(),
						outputSize);
				}
			});
			string publishDirectory = BuildSelfContainedAiGraphicProductDirectory(
				ResolveCurrentAiGraphicProductsDirectory(),
				selectedSharedProduct);
			TimeSpan affiliateDuration;
			if (!TryGetAffiliateAiJobRenderDuration(
				out affiliateDuration))
			{
				// When no affiliate render duration is available, five seconds is used.
				affiliateDuration = TimeSpan.FromSeconds(5);
			}
			AiJobPublishBundle bundle =
				await CreateAiGraphicPublishBundleAsync(
					states,
					layerProducts,
					outputSize,
					affiliateDuration,
					CancellationToken.None);
			lastPublishOutputDirectory = bundle.Directory;
			lastPublishPackage = CreateAiGraphicPagesPackage(pages);
			// The item counts as published when PublishedAt is true or a feedback ID exists.
			// Otherwise it becomes "已导出", but a status already set to "已发布" is never downgraded.
			bool durablePublished =
				bool.Equals(
					WebAiGraphicPublishState == null ?
					null :
					WebAiGraphicPublishState.PublishedAt,
					true) ||
				!string.IsNullOrWhiteSpace(
					WebAiGraphicPublishState == null ?
					string.Empty :
					WebAiGraphicPublishState.FeedbackId);
			if (durablePublished)
			{
				PublishContentStates[0] = "已发布";
			}
			else if (
				!string.Equals(
					PublishContentStates[0],
					"已发布",
					StringComparison.Ordinal))
			{
				PublishContentStates[0] = "已导出";
			}
			string fileSafeName = SafePublishFileName(title);
			pageStatusLabel.Text =
				"已创建AI图文发布包：" + fileSafeName +
				"。请在输出目录中创建本次图文的独立上传目录并检查确认。";
		}
#endif

		private static string SafePublishFileName(string value)
		{
			value = string.IsNullOrWhiteSpace(value) ? "未命名" : value.Trim();
			foreach (char invalid in Path.GetInvalidFileNameChars())
			{
				value = value.Replace(invalid, '_');
			}
			value = Regex.Replace(value, "\\s+", "_");
			// Invalid filename characters and runs of whitespace become underscores, and the
			// result is cut to 36 characters; a blank title becomes "未命名".
			return value.Length <= 36 ? value : value.Substring(0, 36);
		}

		private static void SaveExportLayerImage(Image image, string path)
		{
			if (image == null)
			{
				return;
			}
			// The image is copied into a new Bitmap before saving, so the PNG is written from that
			// copy rather than from the source image itself.
			using (Bitmap bitmap = new Bitmap(image))
			{
				bitmap.Save(path, ImageFormat.Png);
			}
		}

		private static object BuildExportLayerConfig(
			DouyinAiGraphicCleanForm.EditorPageState state,
			Size outputSize,
			int index,
			bool independentLayers)
		{
			// A null state exports default layer values instead of failing.
			state = state ?? new DouyinAiGraphicCleanForm.EditorPageState();
			return new
			{
				schemaVersion = 1,
				pageNumber = index + 1,
				independentLayers = independentLayers,
				canvas = new { width = outputSize.Width, height = outputSize.Height },
				stackOrder = new[] { "background", "product", "decoration", "title", "subtitle" },
				background = new { file = "background.png", visible = state.BackgroundVisible, locked = state.BackgroundLocked },
				product = new { file = "product.png", visible = state.ProductVisible, locked = state.ProductLocked, bounds = ExportBounds(state.ProductBounds) },
				decoration = new { file = "decoration.png", visible = state.DecorationVisible, locked = state.DecorationLocked, bounds = ExportBounds(state.DecorationBounds) },
				title = new { text = state.TitleText ?? string.Empty, visible = state.TitleVisible, locked = state.TitleLocked, bounds = ExportBounds(state.TitleBounds), fontFamily = state.FontFamilyName ?? "Microsoft YaHei UI", fontSize = state.TitleFontSize, bold = state.BoldTitle, color = state.TextColor.ToArgb(), alignment = state.TextAlignment.ToString() },
				subtitle = new { text = state.SubtitleText ?? string.Empty, visible = state.SubtitleVisible, locked = state.SubtitleLocked, bounds = ExportBounds(state.SubtitleBounds), fontFamily = state.FontFamilyName ?? "Microsoft YaHei UI", fontSize = state.TitleFontSize * 0.46f, color = state.TextColor.ToArgb(), alignment = state.TextAlignment.ToString() }
			};
		}

		private static object ExportBounds(RectangleF bounds)
		{
			return new { x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height };
		}

		private static string BuildPublishProductInformation(SharedProductRecord product)
		{
			if (product == null) return "未关联商品。";
			StringBuilder builder = new StringBuilder();
			builder.AppendLine("商品名称：" + (product.Name ?? string.Empty));
			builder.AppendLine("商品ID：" + (product.Id ?? string.Empty));
			builder.AppendLine("商品链接：" + (product.SourceUrl ?? string.Empty));
			builder.AppendLine("商品类目：" + (product.Category ?? string.Empty));
			builder.AppendLine("商品价格：" + (product.Price ?? string.Empty));
			builder.AppendLine("商品状态：" + (product.Status ?? string.Empty));
			builder.AppendLine("店铺名称：" + (product.ShopName ?? string.Empty));
			builder.AppendLine("店铺标识：" + (product.ShopKey ?? string.Empty));
			builder.AppendLine("登录会话：" + (product.SessionSlot ?? string.Empty));
			return builder.ToString();
		}

		private string BuildPublishInstructionText(string packageDirectory, Size outputSize, int imageCount, string title, string body, string tags, bool allPagesIndependent)
		{
			StringBuilder text = new StringBuilder();
			text.AppendLine("抖音AI图文发布说明");
			text.AppendLine("====================");
			text.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			text.AppendLine("商品：" + (selectedSharedProduct == null ? "未关联" : selectedSharedProduct.Name));
			text.AppendLine("店铺：" + (selectedSharedProduct == null ? "未关联" : selectedSharedProduct.ShopName));
			text.AppendLine("图片数量：" + imageCount + "张");
			text.AppendLine("图片尺寸：" + outputSize.Width + " × " + outputSize.Height);
			text.AppendLine("图片比例：" + contentPlanState.ImageRatio);
			text.AppendLine("输出目录：" + packageDirectory);
			text.AppendLine(allPagesIndependent ? "图层结构：当前旧页面使用独立背景、透明商品PNG、装饰元素、文字层和图层配置JSON。" : "图层结构：layers/每页目录包含商品与场景一体生成的完整商业底图、可编辑文字坐标和图层配置JSON。");
			text.AppendLine();
			text.AppendLine("发布步骤：");
			text.AppendLine("1. 打开 images 文件夹。");
			text.AppendLine("2. 按 01、02、03…… 的顺序上传图片，不要改变编号顺序。");
			text.AppendLine("3. 复制 01_标题文案.txt 中的标题。");
			text.AppendLine("4. 复制 02_正文和话题.txt 中的正文及话题。");
			text.AppendLine("5. 对照 03_商品及店铺信息.txt 关联正确商品和店铺。");
			text.AppendLine("6. 人工检查内容后，在平台手动确认最终发布。");
			text.AppendLine();
			text.AppendLine("标题预览：" + (title ?? string.Empty));
			text.AppendLine("正文预览：" + TrimGraphicText(body, 100));
			text.AppendLine("话题预览：" + (tags ?? string.Empty));
			text.AppendLine();
			text.AppendLine("安全检查：已检查文字裁剪、图层遮挡和安全区域。");
			return text.ToString();
		}

		private void OpenAiGraphicOutputDirectory()
		{
			// Without a previous export, this falls back to the publish folder beside
			// productDataRoot's parent, or under productDataRoot itself when it has no parent. The
			// folder is created first so Explorer never opens a missing path.
			string outputDirectory = string.IsNullOrWhiteSpace(lastPublishOutputDirectory) ? Path.Combine(Directory.GetParent(productDataRoot) == null ? productDataRoot : Directory.GetParent(productDataRoot).FullName, BrandRuntime.StorageProduct, "AI图文发布包") : lastPublishOutputDirectory;
			Directory.CreateDirectory(outputDirectory);
			Process.Start(new ProcessStartInfo("explorer.exe", "\"" + outputDirectory + "\"") { UseShellExecute = true });
			ShowAiWorkflowStatus("已打开输出目录：" + outputDirectory);
		}

		private Control BuildPublishContentListCard()
		{
			CardPanel card = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0f, 0f, 4f, 0f), Padding = SP(8f, 5f, 8f, 8f), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(1f), Radius = S(7f), Shadow = false };
			BufferedTableLayoutPanel frame = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Panel, Margin = Padding.Empty };
			frame.RowStyles.Add(new RowStyle(SizeType.Absolute, S(46f)));
			frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
			frame.RowStyles.Add(new RowStyle(SizeType.Absolute, S(54f)));
			frame.Controls.Add(NewLabel("待发布内容", 10f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
			publishContentListTable = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = Padding.Empty };
			// Five rows of 20% each fill the list card; the list only ever shows a window of five
			// items.
			for (int rows = 0; rows < 5; rows++)
			{
				publishContentListTable.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
			}
			RebuildPublishContentListWindow();
			frame.Controls.Add(publishContentListTable, 0, 1);
			RoundedButton addButton = NewButton("＋  添加发布内容", false);
			addButton.Margin = SP(0f, 8f, 0f, 4f);
			addButton.Font = ScaledFont(8.2f, FontStyle.Bold);
			addButton.ForeColor = AppTheme.Primary;
			addButton.BackColor = Color.White;
			addButton.BorderColor = AppTheme.Primary;
			addButton.HoverBackColor = Color.FromArgb(246, 250, 255);
			addButton.Click += delegate(object sender, EventArgs e)
			{
				this.pageStatusLabel.Text = "已准备添加新的发布内容。";
			};
			frame.Controls.Add(addButton, 0, 2);
			card.Controls.Add(frame);
			return card;
		}

		private Control CreatePublishContentListRow(int index, string title, string state, bool selected)
		{
			CardPanel row = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0f, 3f, 0f, 3f), Padding = SP(6f, 5f, 6f, 5f), BackColor = selected ? Color.FromArgb(247, 251, 255) : AppTheme.Panel, BorderColor = selected ? AppTheme.Primary : AppTheme.Line, BorderWidth = SF(selected ? 1.5f : 1f), Radius = S(6f), Shadow = false, Cursor = Cursors.Hand };
			BufferedTableLayoutPanel grid = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty };
			grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(76f)));
			grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(72f)));
			PictureBox thumb = new PictureBox { Dock = DockStyle.Fill, Margin = SP(0f, 0f, 8f, 0f), BackColor = Color.FromArgb(252, 244, 247), SizeMode = PictureBoxSizeMode.Zoom, Image = GetEditorImage(index) ?? planProductImage ?? productPortraitImage ?? sampleProductImage };
			grid.Controls.Add(thumb, 0, 0);
			BufferedTableLayoutPanel text = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent, Margin = Padding.Empty };
			text.RowStyles.Add(new RowStyle(SizeType.Percent, 48f));
			text.RowStyles.Add(new RowStyle(SizeType.Percent, 52f));
			Label numberLabel = NewLabel((index + 1).ToString("00"), 8.8f, FontStyle.Bold, selected ? AppTheme.Primary : AppTheme.Text, ContentAlignment.BottomLeft);
			text.Controls.Add(numberLabel, 0, 0);
			Label topicLabel = NewLabel(title, 8.1f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft);
			text.Controls.Add(topicLabel, 0, 1);
			grid.Controls.Add(text, 1, 0);
			grid.Controls.Add(CreatePublishStatusBadge(state), 2, 0);
			row.Controls.Add(grid);
			publishContentRowCards.Add(row);
			publishContentNumberLabels.Add(numberLabel);
			publishContentRowIndices.Add(index);
			// The index is captured per row, so clicking anywhere on the row selects that row's
			// item.
			EventHandler selectContent = delegate(object sender, EventArgs e)
			{
				SelectPublishContent(index);
			};
			AttachPublishContentClick(row, selectContent);
			return row;
		}

		private Control CreatePublishStatusBadge(string state)
		{
			Color textColor;
			Color fillColor;
			Color borderColor;
			// Exported and published states have their own badge colours; any other state string
			// gets the default pending style.
			if (string.Equals(state, "已导出", StringComparison.Ordinal))
			{
				textColor = Color.FromArgb(24, 153, 91);
				fillColor = Color.FromArgb(239, 251, 245);
				borderColor = Color.FromArgb(171, 226, 201);
			}
			else if (string.Equals(state, "已发布", StringComparison.Ordinal))
			{
				textColor = Color.FromArgb(61, 124, 244);
				fillColor = Color.FromArgb(244, 248, 255);
				borderColor = Color.FromArgb(174, 205, 250);
			}
			else
			{
				textColor = Color.FromArgb(61, 124, 244);
				fillColor = Color.FromArgb(246, 250, 255);
				borderColor = Color.FromArgb(192, 216, 251);
			}
			BufferedTableLayoutPanel frame = new BufferedTableLayoutPanel();
			frame.Dock = DockStyle.Fill;
			frame.ColumnCount = 3;
			frame.RowCount = 3;
			frame.BackColor = Color.Transparent;
			frame.Margin = Padding.Empty;
			frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
			frame.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(58f)));
			frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
			frame.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
			frame.RowStyles.Add(new RowStyle(SizeType.Absolute, S(30f)));
			frame.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
			PublishStatusBadge label = new PublishStatusBadge();
			label.Text = state;
			label.Dock = DockStyle.Fill;
			label.Margin = Padding.Empty;
			label.Font = AppTheme.Font(7.4f, FontStyle.Bold);
			label.ForeColor = textColor;
			label.FillColor = fillColor;
			label.BorderColor = borderColor;
			label.Radius = S(5f);
			frame.Controls.Add(label, 1, 1);
			return frame;
		}

		private void RebuildPublishContentListWindow()
		{
			if (publishContentListTable == null)
			{
				return;
			}
			publishContentListTable.SuspendLayout();
			try
			{
				// The tracking lists are cleared together with the controls, because each new row
				// adds itself to them. Rows start at publishContentWindowStart and stop early at
				// the end of the item list.
				publishContentListTable.Controls.Clear();
				publishContentRowCards.Clear();
				publishContentNumberLabels.Clear();
				publishContentRowIndices.Clear();
				for (int slot = 0; slot < 5; slot++)
				{
					int index = publishContentWindowStart + slot;
					if (index >= PublishContentNames.Length)
					{
						break;
					}
					publishContentListTable.Controls.Add(
						CreatePublishContentListRow(
							index,
							GetPublishContentName(index),
							PublishContentStates[index],
							index == selectedPublishContentIndex),
						0,
						slot);
				}
			}
			finally
			{
				publishContentListTable.ResumeLayout(true);
			}
		}
	}
}
