using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
	internal sealed partial class DouyinAiGraphicCleanForm : Form
	{
#if false // duplicate; built copy in .ProductInput.cs
	internal async Task<bool> WebSelectProductAsync(string identity)
		{
			IList<SharedProductRecord> products = SharedProductLibrary.Load();
			SharedProductRecord product = products.FirstOrDefault(item => string.Equals(item.Identity, identity, StringComparison.OrdinalIgnoreCase));
			// Task.Yield makes the rest of the method run as a continuation, so the caller gets
			// control back before the selection changes.
			await Task.Yield();
			if (product == null)
			{
				return false;
			}
			UpdateSelectedSharedProduct(product, false);
			// Success is checked against the selected product after the update, because
			// UpdateSelectedSharedProduct is not assumed to always keep the given record.
			return selectedSharedProduct != null && string.Equals(selectedSharedProduct.Identity, product.Identity, StringComparison.OrdinalIgnoreCase);
		}
#endif
#if false // another object model; callers use WebSelectProductAsync (.ProductInput.cs)
		internal async Task<bool> WebSelectProductInputAsync(string input)
		{
			IList<SharedProductRecord> products = SharedProductLibrary.Load();
			SharedProductRecord product = SharedProductLibrary.FindByIdentityOrUrl(products, input);
			await Task.Yield();
			return await WebSelectProductRecordAsync(product);
		}
#endif
		private Task<bool> WebSelectProductRecordAsync(SharedProductRecord product)
		{
			if (product == null)
			{
				return Task.FromResult(false);
			}
			UpdateSelectedSharedProduct(product, false);
			return Task.FromResult(selectedSharedProduct != null && string.Equals(ProductIdentity(selectedSharedProduct), ProductIdentity(product), StringComparison.OrdinalIgnoreCase));
		}

#if false // another object model; callers use ReadbackRefreshGraphicCatalogAsync (.WorkflowAdvance.cs)
	internal async Task<bool> WebSyncProductsAsync()
		{
			string account = QianchuanPublisherWebForm.CurrentQianchuanAccountKeyForViewer();
			// The account sync runs off the UI thread. A null result from SyncNow makes the list
			// null, which is still published as the message data.
			List<object> products = await Task.Run(() => SharedProductHtmlCaptureQueue.SyncNow(account)?.Select(x => (object)new
			{
				identity = x.Identity,
				productId = x.ProductId,
				name = x.Name,
				url = x.ProductUrl,
				sourceUrl = x.SourceUrl,
				keyword = x.Keyword,
				account = x.OwnerAccountKey,
				ownerAccountKey = x.OwnerAccountKey,
				captureStatus = x.CaptureStatus,
				capturedAt = x.CapturedAt,
				lastError = x.LastCaptureError,
				images = ImageUrlParser.Parse(x.ImageUrlsRaw),
				sellingPoints = ImageUrlParser.ParsePoints((x.AdOptimizedSellingPoints ?? string.Empty) + "\n" + (x.SellingPoints ?? string.Empty)),
				isCurrentAccount = string.Equals((x.OwnerAccountKey ?? string.Empty).Trim(), (account ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase),
				hasHtmlRecord = SharedProductHtmlCaptureQueue.HasCaptureRecord(x.ProductId),
				targetUserSignature = string.IsNullOrWhiteSpace(x.OwnerAccountKey) ? string.Empty : QianchuanDownloadPipeline.BuildUserAccountSignature(x.OwnerAccountKey),
				aliyunOssBucket = x.AliyunOssBucket,
				aliyunOssObjectKey = x.AliyunOssObjectKey,
				aliyunOssPublicUrl = x.AliyunOssPublicUrl,
				aliyunOssUploadedAt = x.AliyunOssUploadedAt,
				aliyunOssUploadError = x.AliyunOssUploadError
			}).ToList<object>());
			WebBridgeMessage message = new WebBridgeMessage
			{
				action = "syncProducts",
				success = true,
				data = products,
				status = WebBridgeQueue.State
			};
			WebBridgeQueue.PublishMessage(JsonSerializer.Serialize(message));
			return true;
		}
#endif

	internal void WebApplyPlanSettings(string goal, string direction)
		{
			if (selectedSharedProduct == null)
			{
				return;
			}
			contentPlanState.GoalType = NormalizeAiGraphicGoalType(goal);
			contentPlanState.IsDirty = true;
			ApplyAiGraphicPlanDirection(direction, true, true);
		}

	internal async Task<bool> WebApplyRecommendationAsync(bool force = false)
		{
			if (selectedSharedProduct == null)
			{
				return false;
			}
			await EnsureAiGraphicProductAnalysisAndApplyRecommendationAsync(force);
			return true;
		}

	internal async Task<bool> WebAdvanceToGenerationAsync()
		{
			if (selectedSharedProduct == null)
			{
				return false;
			}
			// The web-requested stage is set to generation before the await, so the stage is
			// already recorded while the plan runs.
			webRequestedStage = 1;
			contentPlanState.IsDirty = true;
			bool accepted = await AdvanceAiGraphicFromOneClickAsync();
			// Success needs an accepted advance and a plan with at least one brief; only then are
			// the structure pages rebuilt and a draft save queued.
			if (!accepted || aiGraphicCreativePlan == null || aiGraphicCreativePlan.Briefs.Count <= 0)
			{
				return false;
			}
			contentPlanState.StructurePages = BuildIntegratedStructurePages(contentPlanState.SelectedDirection);
			RefreshStructurePagePrompts();
			RefreshIntegratedContentPlanUi();
			QueueDraftAutoSave();
			return true;
		}

	internal string WebPlanFailureReason
		{
			get { return aiPlanFailureReason; }
		}

	internal string WebAdvanceFailureMessage
		{
			get
			{
				if (!string.IsNullOrWhiteSpace(aiPlanFailureReason))
				{
					return aiPlanFailureReason;
				}
				return aiPlanInProgress || aiStageAdvanceInProgress ? "文案策划正在进行，请稍候。" : "内容方案准备已中断，请点击下一步重试。";
			}
		}

	internal string WebPlanProgressText
		{
			get
			{
				if (!aiPlanInProgress)
				{
					return string.Empty;
				}
				return "商品分析已完成，正在编排文案与图文结构（已等待 " + Math.Max(1, (int)aiPlanElapsed.Elapsed.TotalSeconds) + " 秒）…";
			}
		}

	internal void WebOpenWebStage(int stage)
		{
			// Clamps the requested stage into 0..3; any stage past 0 falls back to 0 when no
			// product is selected, and the failure reason is set so the web side can show why.
			int safeStage = Math.Max(0, Math.Min(3, stage));
			if (safeStage > 0 && selectedSharedProduct == null)
			{
				safeStage = 0;
				aiPlanFailureReason = "请先选择真实商品，再进入下一步。";
			}
			bool previousWebShell = WebContentPlanShellEnabled;
			// In the lightweight entry only the stage indexes are reset for stage 0; no WinForms
			// page is built, so the web shell stays the only view.
			if (lightweightGraphicEntry && safeStage == 0)
			{
				currentStage = webRequestedStage = 0;
				return;
			}
			// The web-shell flag is switched off while ShowStage runs and always restored in
			// finally, even if page building throws, so the flag never stays off.
			WebContentPlanShellEnabled = false;
			try
			{
				if (currentStage != safeStage || contentHost == null || contentHost.Controls.Count == 0)
				{
					// Resetting currentStage to -1 makes ShowStage treat the target as a new
					// stage, so it rebuilds even when the index matches but the host is empty.
					currentStage = -1;
					ShowStage(safeStage);
				}
				webRequestedStage = safeStage;
			}
			finally
			{
				WebContentPlanShellEnabled = previousWebShell;
			}
		}

	internal bool WebSetGenerationCount(int count)
		{
			// Page count must stay in 3..12 and cannot change while planning or generation is
			// running or pending. An unchanged count returns true without marking the plan dirty.
			if (aiGenerationInProgress || aiGenerationStartPending || aiPlanInProgress || count < 3 || count > 12)
			{
				return false;
			}
			if (generationPageCount == count)
			{
				return true;
			}
			generationPageCount = count;
			contentPlanState.PageCount = count;
			contentPlanState.IsDirty = true;
			// A new page count invalidates the creative plan and rebuilds the structure pages, so
			// the old briefs are never paired with the new count.
			InvalidateAiGraphicCreativePlanForSettings();
			contentPlanState.StructurePages = BuildIntegratedStructurePages(contentPlanState.SelectedDirection);
			RefreshStructurePagePrompts();
			if (currentStage == 1)
			{
				RefreshGenerationStageInPlace(true);
			}
			else
			{
				RefreshIntegratedContentPlanUi();
			}
			QueueDraftAutoSave();
			return true;
		}

	internal bool WebSetGenerationRatio(string ratio)
		{
			string[] allowedRatios = { "3:4 竖图", "9:16 竖图", "1:1 方图", "4:3 横图" };
			// Only exact, ordinal matches to the four listed labels are accepted; any other text,
			// including a bare "3:4", is rejected.
			string normalizedRatio = allowedRatios.FirstOrDefault(value => string.Equals(value, ratio, StringComparison.Ordinal));
			if (aiGenerationInProgress || string.IsNullOrWhiteSpace(normalizedRatio))
			{
				return false;
			}
			if (string.Equals(contentPlanState.ImageRatio, normalizedRatio, StringComparison.Ordinal))
			{
				return true;
			}
			contentPlanState.ImageRatio = normalizedRatio;
			contentPlanState.IsDirty = true;
			InvalidateAiGraphicCreativePlanForSettings();
			RefreshGenerationStageInPlace(false);
			QueueDraftAutoSave();
			if (selectedSharedProduct != null)
			{
				// A ratio change starts a plan refresh only when a product is selected; without
				// one, the invalidated plan is left for later.
				GenerateAiRecommendationPlanAsync();
			}
			return true;
		}

	internal async Task<bool> WebRearrangeGenerationAsync()
		{
			if (selectedSharedProduct == null || aiGenerationInProgress)
			{
				return false;
			}
#if false // no chat log in this form's content plan
			AppendContentPlanChatMessage("user", "AI重新编排：请根据当前商品、张数和图片比例重排内容方案、版式与卖点分配。");
#endif
			contentPlanState.IsDirty = true;
			bool accepted = await AdvanceAiGraphicFromContentRecommendationAsync();
			if (!accepted || aiGraphicCreativePlan == null || aiGraphicCreativePlan.Briefs.Count <= 0)
			{
				return false;
			}
			contentPlanState.StructurePages = BuildIntegratedStructurePages(contentPlanState.SelectedDirection);
			RefreshStructurePagePrompts();
			RefreshIntegratedContentPlanUi();
			QueueDraftAutoSave();
			return true;
		}

	internal bool WebUpdateGenerationTaskText(int index, string title, string subtitle)
		{
			if (aiGenerationInProgress || index < 0 || index >= generationPageCount)
			{
				return false;
			}
			// The limits are 30 characters for the title and 60 for the subtitle. A title that is
			// blank after trimming rejects the whole edit and changes nothing.
			title = TrimGraphicText(title, 30);
			subtitle = TrimGraphicText(subtitle, 60);
			if (string.IsNullOrWhiteSpace(title))
			{
				return false;
			}
			// The same text is written into up to three stores (creative brief, structure page,
			// generated layer page); each is updated only when it holds that index, since their
			// lengths can differ from generationPageCount.
			if (aiGraphicCreativePlan != null && aiGraphicCreativePlan.Briefs != null && index < aiGraphicCreativePlan.Briefs.Count)
			{
				QianchuanCreativeBrief brief = aiGraphicCreativePlan.Briefs[index];
				brief.Headline = title;
				brief.Subcopy = subtitle;
				if (brief.Raw == null)
				{
					brief.Raw = new Dictionary<string, object>();
				}
				// The Raw dictionary is kept in step with the typed fields so anything that reads
				// the raw brief sees the edited copy.
				brief.Raw["headline"] = title;
				brief.Raw["subcopy"] = subtitle;
			}
			if (contentPlanState.StructurePages != null && index < contentPlanState.StructurePages.Count)
			{
				contentPlanState.StructurePages[index].Title = title;
				contentPlanState.StructurePages[index].Copy = subtitle;
			}
			QianchuanLayerPage layerPage = GetGeneratedLayerPage(index);
			if (layerPage != null)
			{
				layerPage.TitleText = title;
				layerPage.SubtitleText = subtitle;
			}
			// The cached editor state for this page is dropped so the edited text is rebuilt from
			// the updated sources.
			editorPageStates.Remove(index);
			contentPlanState.IsDirty = true;
			QueueDraftAutoSave();
			return true;
		}

	internal bool WebRewriteGenerationTaskText(int index)
		{
			if (selectedSharedProduct == null || index < 0 || index >= generationPageCount || aiGenerationInProgress)
			{
				return false;
			}
			List<string[]> definitions = GetGenerationTaskDefinitions(generationPageCount);
			string roleName = index < definitions.Count && definitions[index].Length > 0 ? definitions[index][0] : "商品亮点";
			List<string> points = VerifiedAiGraphicSellingPoints().Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
			// Selling points rotate by page index. Example: 3 points and index 4 gives point 1.
			// With no verified points the product name is used instead.
			string point = points.Count > 0 ? points[index % points.Count] : selectedSharedProduct.Name;
			string productName = TrimGraphicText(selectedSharedProduct.Name, 12);
			// Only the first page puts the product name before the point; product names are first
			// cut to 12 characters so they leave room in the 28-character title.
			string title = index == 0 ? TrimGraphicText(productName + "，" + point, 28) : TrimGraphicText(point, 28);
			string subtitle = TrimGraphicText(roleName + "｜" + productName + "的真实商品信息", 48);
			// The rewrite goes through the normal edit path, so the same length limits,
			// empty-title rejection and sync across plan, structure and layer page apply.
			return WebUpdateGenerationTaskText(index, title, subtitle);
		}

	internal async Task<int> WebRunGenerationActionAsync()
		{
			if (selectedSharedProduct == null)
			{
				return 8;
			}
			await AdvanceAiGraphicToGenerationAsync();
			// Returns 8 when no product is selected, 0 while generation is running or waiting to
			// start, and 3 otherwise.
			return aiGenerationInProgress || aiGenerationStartPending ? 0 : 3;
		}

	internal void WebCancelGeneration()
		{
			CancelAiGraphicGeneration();
		}

	internal bool WebSaveDraft()
		{
			return selectedSharedProduct != null && SaveCurrentDraft(true, true);
		}

	internal void WebOpenDraftBox()
		{
			OpenAiGraphicDraftBox();
		}

	internal void WebOpenLegacyContentPlan()
		{
			bool previousWebShell = WebContentPlanShellEnabled;
			WebContentPlanShellEnabled = false;
			try
			{
				if (currentStage != 0 || !stagePageCache.ContainsKey(0))
				{
					currentStage = -1;
					ShowStage(0);
				}
			}
			finally
			{
				WebContentPlanShellEnabled = previousWebShell;
			}
		}

		private void RefreshCurrentAccountProductContext(bool clearSelection)
		{
			if (IsDisposed || Disposing)
			{
				return;
			}
			// Calls from other threads are posted back to the UI thread. They are dropped when no
			// handle exists yet, because BeginInvoke would fail then.
			if (InvokeRequired)
			{
				if (!IsHandleCreated)
				{
					return;
				}
				try
				{
					BeginInvoke(new Action(() => RefreshCurrentAccountProductContext(clearSelection)));
				}
				catch (Exception ex)
				{
					QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:80047 DouyinAiGraphicCleanForm.RefreshCurrentAccountProductContext", null);
				}
				return;
			}
			if (clearSelection)
			{
				ClearSelectedSharedProduct();
			}
			// The cached product page is removed so the next visit rebuilds it for the current
			// account; if stage 0 is showing, it is rebuilt at once.
			RemoveCachedStagePage(0);
			if (currentStage == 0)
			{
				currentStage = -1;
				ShowStage(0);
			}
		}

		private static string TrimGraphicText(string value, int maxLength)
		{
			value = (value ?? string.Empty).Trim();
			// Cuts to maxLength - 1 characters plus an ellipsis, so the result is exactly
			// maxLength long. Example: maxLength 30 with a 40-character value keeps 29 characters
			// plus "…". Math.Max keeps at least one character when maxLength is 1 or less; null
			// becomes an empty string.
			return value.Length <= maxLength ? value : value.Substring(0, Math.Max(1, maxLength - 1)) + "…";
		}
		private Image LoadSharedProductImage(SharedProductRecord product)
		{
			// Uses the first listed image that exists on disk; null when none exist or the file
			// cannot be loaded.
			string path = product == null || product.Images == null ? string.Empty : product.Images.FirstOrDefault(File.Exists);
			if (string.IsNullOrWhiteSpace(path))
			{
				return null;
			}
			try
			{
				using (Image original = Image.FromFile(path))
				{
					// Copied into a new Bitmap so the file handle is released when the original is
					// disposed; the copy is tracked so DisposeSharedProductUiImages can free it.
					Bitmap clone = new Bitmap(original);
					sharedProductUiImages.Add(clone);
					return clone;
				}
			}
			catch
			{
				return null;
			}
		}

		private void DisposeSharedProductUiImages()
		{
			foreach (Image image in sharedProductUiImages)
			{
				try
				{
					// Each image is disposed on its own; a failing Dispose is logged and does not
					// stop the rest, and the list is always cleared afterwards.
					image.Dispose();
				}
				catch (Exception ex)
				{
					QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:80090 DouyinAiGraphicCleanForm.DisposeSharedProductUiImages", null);
				}
			}
			sharedProductUiImages.Clear();
		}

#if false // uncalled variant of the goal section; the built one is in .IntegratedProductLibrary.cs (RoundedButton goal cards)
		private Control BuildCombinedContentPlanStage()
		{
			TableLayoutPanel root = CreateFiveStepPage(74, 2, 24);
			TableLayoutPanel form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = SP(16, 8, 16, 12) };
			form.RowStyles.Add(new RowStyle(SizeType.Absolute, S(70)));
			form.RowStyles.Add(new RowStyle(SizeType.Absolute, S(167)));
			form.RowStyles.Add(new RowStyle(SizeType.Absolute, S(180)));
			form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			form.Controls.Add(CreateFiveStepHeading("确定这套图文怎么做", "选择内容目标，可用AI推荐或输入你的想法，再自动整理成图文结构"), 0, 0);
			form.Controls.Add(BuildCombinedGoalSection(), 0, 1);
			form.Controls.Add(BuildCombinedIdeaSection(), 0, 2);
			form.Controls.Add(BuildCombinedStructureSection(), 0, 3);
			root.Controls.Add(WrapTargetCard(form), 0, 0);
			root.Controls.Add(BuildCombinedPlanSummary(), 2, 0);
			return root;
		}

		private Control BuildCombinedGoalSection()
		{
			TableLayoutPanel section = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
			section.RowStyles.Add(new RowStyle(SizeType.Absolute, S(30)));
			section.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			section.Controls.Add(NewLabel("A. 内容目标（单选）", 9.4F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
			TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
			for (int i = 0; i < 4; i++)
			{
				grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
			}
			// When no classification rule exists, the first goal card is highlighted as
			// recommended; with a rule but no goals, none is.
			string recommendedGoal = aiGraphicClassification != null && aiGraphicClassification.Rule != null ? (aiGraphicClassification.Rule.Goals ?? new List<string>()).FirstOrDefault() : "高颜值种草";
			grid.Controls.Add(CreateCombinedGoalCard(0, "高颜值种草", "吸引注意，展示产品亮点", string.Equals(recommendedGoal, "高颜值种草", StringComparison.Ordinal)), 0, 0);
			grid.Controls.Add(CreateCombinedGoalCard(1, "促进下单", "突出卖点和购买理由", string.Equals(recommendedGoal, "促进下单", StringComparison.Ordinal)), 1, 0);
			grid.Controls.Add(CreateCombinedGoalCard(2, "场景共鸣", "用真实场景打动用户", string.Equals(recommendedGoal, "场景共鸣", StringComparison.Ordinal)), 2, 0);
			grid.Controls.Add(CreateCombinedGoalCard(3, "送礼推荐", "突出包装和礼物价值", string.Equals(recommendedGoal, "送礼推荐", StringComparison.Ordinal)), 3, 0);
			section.Controls.Add(grid, 0, 1);
			return section;
		}

		private Control CreateCombinedGoalCard(int iconKind, string title, string subtitle, bool recommended)
		{
			bool selected = string.Equals(contentPlanState.GoalType, title, StringComparison.Ordinal);
			ContentGoalCardControl card = new ContentGoalCardControl
			{
				Dock = DockStyle.Fill,
				Margin = SP(11, 0, 11, 4),
				BackColor = AppTheme.Panel,
				Selected = selected,
				Recommended = recommended,
				IconKind = iconKind,
				TitleText = title,
				SubtitleText = subtitle,
				UiScale = unifiedScale,
				Cursor = Cursors.Hand
			};
			card.Click += (sender, e) =>
			{
				// Clicking the goal that is already chosen does nothing, so no dirty flag or
				// autosave is triggered.
				if (string.Equals(contentPlanState.GoalType, title, StringComparison.Ordinal))
				{
					return;
				}
				contentPlanState.GoalType = title;
				contentPlanState.IsDirty = true;
				UpdateCombinedGoalSelection(card, title);
				QueueDraftAutoSave();
			};
			return card;
		}

		private void UpdateCombinedGoalSelection(ContentGoalCardControl selectedCard, string title)
		{
			Control grid = selectedCard.Parent;
			if (grid != null)
			{
				foreach (ContentGoalCardControl card in grid.Controls.OfType<ContentGoalCardControl>())
				{
					bool selected = ReferenceEquals(card, selectedCard);
					if (card.Selected != selected)
					{
						card.Selected = selected;
						card.Invalidate();
					}
				}
			}
			if (contentPlanGoalSummaryValueLabel != null && !contentPlanGoalSummaryValueLabel.IsDisposed)
			{
				contentPlanGoalSummaryValueLabel.Text = title;
			}
		}
#endif

		private void UpdateCombinedGoalSelection(RoundedButton selectedButton, string title)
		{
			// Goal buttons sit inside host controls, so the grid is the grandparent and each host
			// is searched for its button.
			Control grid = selectedButton.Parent == null ? null : selectedButton.Parent.Parent;
			if (grid != null)
			{
				foreach (Control host in grid.Controls)
				{
					RoundedButton button = host.Controls.OfType<RoundedButton>().FirstOrDefault();
					if (button != null)
					{
						button.AccessibleDescription = object.ReferenceEquals(button, selectedButton) ? "已选择" : string.Empty;
						button.ContentGoalGlyphSelected = object.ReferenceEquals(button, selectedButton);
						button.Invalidate();
					}
				}
			}
			if (contentPlanGoalSummaryValueLabel != null && !contentPlanGoalSummaryValueLabel.IsDisposed)
			{
				contentPlanGoalSummaryValueLabel.Text = title;
			}
		}

#if false // uncalled variant (another layout/object model)
		private Control BuildCombinedIdeaSection()
		{
			TableLayoutPanel section = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = AppTheme.Panel, Margin = Padding.Empty };
			section.RowStyles.Add(new RowStyle(SizeType.Absolute, S(44)));
			section.RowStyles.Add(new RowStyle(SizeType.Absolute, S(54)));
			section.RowStyles.Add(new RowStyle(SizeType.Absolute, S(35)));
			section.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

			TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
			header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(132)));
			header.Controls.Add(NewLabel("B. 我的想法（选填）", 9.4F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
			RoundedButton aiButton = NewButton("AI智能推荐", false);
			aiButton.Dock = DockStyle.None;
			aiButton.Anchor = AnchorStyles.Right;
			aiButton.Size = new Size(S(121), S(34));
			aiButton.Margin = SP(5, 0, 0, 0);
			aiButton.BackColor = Color.White;
			aiButton.ForeColor = AppTheme.Primary;
			aiButton.BorderColor = AppTheme.Primary;
			aiButton.HoverBackColor = Color.FromArgb(244, 248, 255);
			aiButton.DownBackColor = Color.FromArgb(232, 241, 255);
			aiButton.Font = ScaledFont(9.2F, FontStyle.Bold);
			aiButton.Click += (sender, e) => FillContentPlanIdeaWithAiRecommendation();
			header.Controls.Add(aiButton, 1, 0);
			section.Controls.Add(header, 0, 0);

			contentPlanIdeaShowingPlaceholder = string.IsNullOrWhiteSpace(contentPlanState.UserIdea) || string.Equals(contentPlanState.UserIdea, ContentPlanIdeaPlaceholder, StringComparison.Ordinal);
			CardPanel box = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 0, 0, 3), Padding = SP(9, 5, 9, 4), BackColor = AppTheme.Panel, BorderColor = Color.FromArgb(198, 210, 229), BorderWidth = SF(1F), Radius = S(6), Shadow = false };
			contentPlanIdeaBox = new TextBox
			{
				Dock = DockStyle.Fill,
				Multiline = true,
				BorderStyle = BorderStyle.None,
				BackColor = AppTheme.Panel,
				ForeColor = contentPlanIdeaShowingPlaceholder ? AppTheme.Muted : AppTheme.Text,
				Font = ScaledFont(9.7F, FontStyle.Regular),
				Text = contentPlanIdeaShowingPlaceholder ? ContentPlanIdeaPlaceholder : contentPlanState.UserIdea,
				Margin = Padding.Empty,
				ScrollBars = ScrollBars.None
			};
			// This flag stops TextChanged from treating the box's own placeholder clear or swap as
			// user typing.
			bool changingPlaceholder = false;
			EventHandler focusPlaceholder = (sender, e) =>
			{
				if (!contentPlanIdeaShowingPlaceholder) return;
				changingPlaceholder = true;
				contentPlanIdeaShowingPlaceholder = false;
				contentPlanIdeaBox.Clear();
				contentPlanIdeaBox.ForeColor = AppTheme.Text;
				changingPlaceholder = false;
			};
			EventHandler restorePlaceholder = (sender, e) => RestoreContentPlanIdeaPlaceholder();
			contentPlanIdeaBox.Click += focusPlaceholder;
			contentPlanIdeaBox.Enter += focusPlaceholder;
			contentPlanIdeaBox.Leave += restorePlaceholder;
			contentPlanIdeaBox.TextChanged += (sender, e) =>
			{
				if (changingPlaceholder) return;
				if (contentPlanIdeaShowingPlaceholder)
				{
					string current = contentPlanIdeaBox.Text ?? string.Empty;
					if (string.Equals(current, ContentPlanIdeaPlaceholder, StringComparison.Ordinal))
					{
						return;
					}
					changingPlaceholder = true;
					// When the user types while the placeholder is showing, the placeholder text
					// is removed, leaving only what was typed, and the caret is moved to the end.
					string userText = current.Replace(ContentPlanIdeaPlaceholder, string.Empty);
					contentPlanIdeaShowingPlaceholder = false;
					contentPlanIdeaBox.Text = userText;
					contentPlanIdeaBox.ForeColor = AppTheme.Text;
					contentPlanIdeaBox.SelectionStart = contentPlanIdeaBox.TextLength;
					contentPlanIdeaBox.SelectionLength = 0;
					changingPlaceholder = false;
				}
				contentPlanState.UserIdea = contentPlanIdeaBox.Text;
				contentPlanState.IsDirty = true;
				QueueDraftAutoSave();
			};
			box.Controls.Add(contentPlanIdeaBox);
			section.Controls.Add(box, 0, 1);

			TableLayoutPanel sceneTitleRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
			sceneTitleRow.Controls.Add(NewLabel("需要的场景（可多选，最多3个）", 8.4F, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
			section.Controls.Add(sceneTitleRow, 0, 2);

			FlowLayoutPanel scenes = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = false, BackColor = AppTheme.Panel, Margin = Padding.Empty, Padding = Padding.Empty };
			contentPlanSceneContainer = scenes;
			List<string> recommendedScenes = aiGraphicClassification != null && aiGraphicClassification.Rule != null
				? (aiGraphicClassification.Rule.Scenes ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().Take(3).ToList()
				: new List<string> { "办公室", "通勤", "下午茶" };
			scenes.Controls.Add(CreateCombinedSceneChip("AI推荐", false, S(82), () =>
			{
				// The AI chip replaces the selection with a copy of the recommended scenes, at
				// most three, so later toggles do not change the recommendation list.
				contentPlanState.SelectedScenes = recommendedScenes.ToList();
				contentPlanState.IsDirty = true;
				UpdateCombinedSceneSelection();
				QueueDraftAutoSave();
			}));
			// Recommended scenes come first, then the defaults; blanks and duplicates are removed
			// and at most five chips are shown.
			List<string> sampleScenes = recommendedScenes
				.Concat(new[] { "办公室", "通勤", "下午茶", "居家", "户外" })
				.Where(value => !string.IsNullOrWhiteSpace(value))
				.Distinct()
				.Take(5)
				.ToList();
			foreach (string sceneName in sampleScenes)
			{
				string name = sceneName;
				// Chip width is 52 plus 14 per character, kept within 76..116 before scaling.
				// Example: a 3-character name gives 94.
				int width = S(Math.Max(76, Math.Min(116, 52 + (name.Length * 14))));
				scenes.Controls.Add(CreateCombinedSceneChip(name, contentPlanState.SelectedScenes.Contains(name), width, () => ToggleCombinedScene(name)));
			}
			scenes.Controls.Add(CreateCombinedSceneChip("＋ 自定义", !string.IsNullOrWhiteSpace(contentPlanState.CustomScene), S(112), EditCombinedCustomScene));
			section.Controls.Add(scenes, 0, 3);
			return section;
		}
#endif
	}
}
