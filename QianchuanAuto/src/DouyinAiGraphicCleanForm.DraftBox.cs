/*
 * Manages saved AI graphic drafts and whole-form rescaling for this form. Each draft is a
 * `project.json` under `DraftProjectsRoot()`. Drafts are read with a fallback to a `.bak` copy and
 * written through a `.tmp` file that is swapped in place. The draft box dialog lists drafts newest
 * first and hands the chosen path to `RestoreDraftProject` after it closes. `ApplyUnifiedScale`
 * clamps a new scale, disposes the entire control tree and rebuilds it through `BuildUi`, carrying
 * over the stage, publish tab and link text. `SetExternalRestoreTransition` holds back scale
 * changes while an outside restore is running and applies the latest one afterwards on the UI
 * thread. The `S`/`SP`/`SF`/`ScaledFont` helpers read `unifiedScale` at call time, so every
 * builder must run after that field is set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Windows.Forms;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web;
using System.Threading;
using System.Globalization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using WinFormsPoint = System.Drawing.Point;
using WinFormsPadding = System.Windows.Forms.Padding;
using WinFormsTimer = System.Windows.Forms.Timer;
using QianchuanDiagnostics;

namespace QianchuanAuto {
    internal sealed partial class DouyinAiGraphicCleanForm : Form {
        /// <summary>
        /// Shows a modal list of drafts. Restoring happens only after `ShowDialog` returns, driven
        /// by the OK result and the path left in `Tag`. Deleting closes the dialog without setting
        /// OK, so nothing is restored.
        /// </summary>
        void OpenAiGraphicDraftBox() {
            // Loaded once before the dialog is built; the list is a snapshot and is not reloaded
            // while the dialog is open.
            List<AiGraphicDraftListItem> projects = LoadDraftListItems();
            using (Form dialog = new Form()) {
                dialog.Text = "AI 图文草稿箱";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ClientSize = new Size(S(680), S(430));
                dialog.BackColor = AppTheme.Panel;

                TableLayoutPanel layout = new TableLayoutPanel {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = SP(18, 16, 18, 16),
                    BackColor = AppTheme.Panel
                };
                // Header row 50, list fills the rest, button row 56, all in design pixels scaled
                // by `S`.
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(50)));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(56)));
                layout.Controls.Add(NewLabel("草稿箱  ·  自动保存、异常恢复与生成断点", 13F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);

                // `IntegralHeight = false` lets the list fill its row exactly instead of shrinking
                // to a whole number of items.
                ListBox list = new ListBox { Dock = DockStyle.Fill, Font = ScaledFont(9.5F, FontStyle.Regular), BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false };
                foreach (AiGraphicDraftListItem item in projects) list.Items.Add(item);
                // The items arrive sorted newest first, so the newest draft is preselected.
                if (list.Items.Count > 0) list.SelectedIndex = 0;
                layout.Controls.Add(list, 0, 1);

                FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = SP(0, 10, 0, 0) };
                RoundedButton close = NewButton("关闭", false); close.Size = new Size(S(96), S(38));
                close.Click += (sender, args) => dialog.Close();
                RoundedButton restore = NewButton("恢复所选草稿", true); restore.Size = new Size(S(150), S(38));
                // Restore and delete are disabled on an empty list. Their handlers still check
                // that the selection is a draft item before acting.
                restore.Enabled = list.Items.Count > 0;
                restore.Click += (sender, args) => {
                    if (list.SelectedItem is AiGraphicDraftListItem selected) {
                        // The path travels back through `Tag` because the restore runs outside
                        // this handler, once the modal loop has ended.
                        dialog.Tag = selected.ProjectPath;
                        dialog.DialogResult = DialogResult.OK;
                        dialog.Close();
                    }
                };
                RoundedButton deleteDraft = NewButton("删除", false); deleteDraft.Size = new Size(S(90), S(38));
                deleteDraft.Enabled = list.Items.Count > 0;
                deleteDraft.Click += (sender, args) => {
                    if (!(list.SelectedItem is AiGraphicDraftListItem selected)) return;
                    if (MessageBox.Show("删除这条草稿后不可恢复，确定继续吗？", "删除草稿", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    try {
                        // Removes the project file, then recursively deletes the whole directory
                        // that held it, which also takes any `.bak` or `.tmp` siblings with it.
                        if (File.Exists(selected.ProjectPath)) File.Delete(selected.ProjectPath);
                        string directory = Path.GetDirectoryName(selected.ProjectPath);
                        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory)) Directory.Delete(directory, true);
                    } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs DouyinAiGraphicCleanForm.OpenAiGraphicDraftBox", null); }
                    dialog.Close();
                };
                // With right-to-left flow the first control added sits at the far right, so the
                // order reads delete, restore, close from left to right.
                actions.Controls.Add(close); actions.Controls.Add(restore); actions.Controls.Add(deleteDraft);
                layout.Controls.Add(actions, 0, 2);
                dialog.Controls.Add(layout);
                // Requires both the OK result and a string `Tag`. Closing the window any other way
                // restores nothing.
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Tag is string) RestoreDraftProject((string)dialog.Tag, false);
            }
        }
        /// <summary>
        /// Searches every subfolder for files named exactly `project.json` and silently drops those
        /// that fail to load. Results are sorted by `UpdatedAt`, newest first. Drafts with an
        /// unparseable date map to `DateTime.MinValue` and end up last. A missing root yields an
        /// empty list, not an error.
        /// </summary>
        List<AiGraphicDraftListItem> LoadDraftListItems() {
            List<AiGraphicDraftListItem> result = new List<AiGraphicDraftListItem>();
            string root = DraftProjectsRoot();
            if (!Directory.Exists(root)) return result;
            foreach (string file in Directory.GetFiles(root, "project.json", SearchOption.AllDirectories)) {
                AiGraphicDraftProject project = LoadDraftProject(file);
                if (project != null) result.Add(new AiGraphicDraftListItem { ProjectPath = file, Project = project });
            }
            return result.OrderByDescending(item => ParseDraftDate(item.Project.UpdatedAt)).ToList();
        }
        /// <summary>
        /// Returns the newest draft flagged `NeedsRecovery`. When there is none it returns an empty
        /// string rather than null, so callers can test it with `IsNullOrEmpty`.
        /// </summary>
        string FindNewestRecoveryDraftPath() {
            return LoadDraftListItems()
                .Where(item => item.Project != null && item.Project.NeedsRecovery)
                .OrderByDescending(item => ParseDraftDate(item.Project.UpdatedAt))
                .Select(item => item.ProjectPath)
                .FirstOrDefault() ?? string.Empty;
        }
        /// <summary>
        /// Tries the main file first, then `path + ".bak"`. A candidate is accepted only if it
        /// deserializes to a non-null object with `SchemaVersion &gt; 0`. A missing file, invalid
        /// JSON (logged) or a zero schema falls through to the backup. For example, a truncated
        /// `project.json` throws while parsing, is logged, and the `.bak` written by the previous
        /// save is used instead.
        /// </summary>
        static AiGraphicDraftProject LoadDraftProject(string path) {
            if (string.IsNullOrWhiteSpace(path)) return null;
            foreach (string candidate in new[] { path, path + ".bak" }) {
                try {
                    if (!File.Exists(candidate)) continue;
                    AiGraphicDraftProject project = DraftJsonSerializer().Deserialize<AiGraphicDraftProject>(File.ReadAllText(candidate, Encoding.UTF8));
                    // Text such as `{}` deserializes with `SchemaVersion` left at 0 and is
                    // rejected, so a blank object counts as unreadable.
                    if (project != null && project.SchemaVersion > 0) return project;
                } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:76571 DouyinAiGraphicCleanForm.LoadDraftProject", null); }
            }
            return null;
        }
        /// <summary>
        /// Turns any write failure into `false`; the exception itself is discarded.
        /// </summary>
        static bool TryWriteDraftProject(string path, AiGraphicDraftProject project) {
            try { WriteDraftJsonAtomic(path, project); return true; } catch { return false; }
        }
        /// <summary>
        /// The full JSON is written to `path.tmp` first, so a failure mid-write leaves the existing
        /// `project.json` untouched. Written UTF-8 has no BOM; the reader's `Encoding.UTF8` accepts
        /// either form.
        /// </summary>
        static void WriteDraftJsonAtomic(string path, AiGraphicDraftProject project) {
            // Creates the draft folder on first save; the call does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, DraftJsonSerializer().Serialize(project), new UTF8Encoding(false));
            if (File.Exists(path)) {
                // `File.Replace` moves the temp file into place and keeps the previous content as
                // `.bak`, the copy `LoadDraftProject` falls back to. If it throws, the current
                // file is copied to `.bak` as a best effort and the temp file is then moved in by
                // `ReplaceFileAtomic`.
                try { File.Replace(temporary, path, path + ".bak"); }
                catch { try { File.Copy(path, path + ".bak", true); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:76606 DouyinAiGraphicCleanForm.WriteDraftJsonAtomic", null); } ReplaceFileAtomic(temporary, path); }
            } else ReplaceFileAtomic(temporary, path);
        }
        /// <summary>
        /// An existing target is overwritten by copying, then the temp file is deleted; if that
        /// delete throws, the target already holds the new content. A missing target is simply
        /// renamed into place.
        /// </summary>
        static void ReplaceFileAtomic(string temporary, string target) {
            if (File.Exists(target)) {
                File.Copy(temporary, target, true);
                File.Delete(temporary);
            } else File.Move(temporary, target);
        }
        /// <summary>
        /// A new serializer per call. `MaxJsonLength` is raised to `int.MaxValue` to lift the
        /// default size cap for large drafts, and nesting depth is capped at 100.
        /// </summary>
        static JavaScriptSerializer DraftJsonSerializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 }; }
        /// <summary>
        /// Invariant culture with `RoundtripKind` keeps the `DateTimeKind` that round-trip strings
        /// encode. Null, empty or unparseable values give `MinValue`, which sorts oldest.
        /// </summary>
        static DateTime ParseDraftDate(string value) { DateTime result; return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result) ? result : DateTime.MinValue; }
        /// <summary>
        /// Every list field gets a fresh empty list and text fields are empty strings rather than
        /// null, so later code can append or compare without null checks. The state starts clean
        /// (`IsDirty = false`) with the placeholder structure pages.
        /// </summary>
        static ContentPlanState CreateDefaultContentPlanState() {
            return new ContentPlanState { GoalType = "商品种草", SelectedDirection = string.Empty, UserIdea = string.Empty, SelectedScenes = new List<string>(), CustomScene = string.Empty, RecommendedStyle = "真实自然", PageCount = 6, ImageRatio = "1:1 方图", PrimaryCategory = string.Empty, SecondaryCategory = string.Empty, ClassificationConfidence = 0d, CategoryUserConfirmed = false, CategorySource = string.Empty, PlatformCategoryId = string.Empty, PlatformCategoryName = string.Empty, CategoryUserCorrected = false, AppliedFallbackRule = false, ConfirmedFacts = new List<string>(), MissingRequiredFields = new List<string>(), RiskTags = new List<string>(), AllowedImageTemplates = new List<string>(), AllowedVideoTemplates = new List<string>(), DisabledTemplates = new List<string>(), IsDirty = false, StructurePages = CreateNeutralStructurePages() };
        }
        /// <summary>
        /// Five placeholder pages in a fixed role order, each with an empty scene and image prompt.
        /// A new list is built per call, so callers may modify it freely.
        /// </summary>
        static List<StructurePage> CreateNeutralStructurePages() {
            return new List<StructurePage> {
                new StructurePage { Role = "封面", Title = "选择真实商品后生成封面", Copy = "等待商品分析", Scene = string.Empty, LayoutType = "大图封面", ImagePrompt = string.Empty },
                new StructurePage { Role = "痛点", Title = "等待识别用户需求", Copy = "不会虚构商品信息", Scene = string.Empty, LayoutType = "痛点引入", ImagePrompt = string.Empty },
                new StructurePage { Role = "核心卖点", Title = "等待提炼真实卖点", Copy = "仅使用已确认信息", Scene = string.Empty, LayoutType = "卖点说明", ImagePrompt = string.Empty },
                new StructurePage { Role = "场景证明", Title = "等待匹配真实场景", Copy = "基于商品类目推荐", Scene = string.Empty, LayoutType = "场景展示", ImagePrompt = string.Empty },
                new StructurePage { Role = "购买引导", Title = "等待生成购买引导", Copy = "完成方案后生成", Scene = string.Empty, LayoutType = "行动引导", ImagePrompt = string.Empty }
            };
        }
        /// <summary>
        /// Clamps to [0.78, 2.40]; for example 3.0 becomes 2.40 and 0.5 becomes 0.78. During an
        /// external restore the value is only stored for `SetExternalRestoreTransition` to pick up
        /// later.
        /// </summary>
        internal void ApplyUnifiedScale(float scale) {
            float normalized = Math.Max(0.78F, Math.Min(2.40F, scale));
            if (externalRestoreTransitioning) {
                pendingExternalUnifiedScale = normalized;
                return;
            }
            // Changes under 0.012 are ignored to avoid a full rebuild for rounding jitter.
            // `applyingUnifiedScale` blocks re-entry while the rebuild itself triggers layout or
            // resize work.
            if (Math.Abs(normalized - unifiedScale) < 0.012F || applyingUnifiedScale) return;
            unifiedScale = normalized;
            // The scale is stored before this check, so a value set before the UI exists is used
            // by the first `BuildUi`.
            if (rootLayout == null || IsDisposed) return;
            applyingUnifiedScale = true;
            // Captured before teardown because the controls holding these values are about to be
            // disposed.
            int stage = currentStage;
            int publishTab = currentPublishTab;
            string link = productLinkBox == null ? string.Empty : productLinkBox.Text;
            SuspendLayout();
            try {
                // The collection is copied before `Clear`, then each old control is disposed,
                // releasing the handles of the entire previous tree.
                List<Control> oldControls = this.Controls.Cast<Control>().ToList();
                this.Controls.Clear();
                foreach (Control control in oldControls) control.Dispose();
                // Caches and references pointing at disposed controls are reset, so `BuildUi` and
                // `ShowStage` create fresh controls at the new scale instead of reusing dead ones.
                stageButtons.Clear();
                publishTabButtons.Clear();
                stagePageCache.Clear();
                adjacentStageWarmupQueued = false;
                ClearEditorViewReferences();
                rootLayout = null;
                stageNavigationShell = null;
                bottomLayout = null;
                contentHost = null;
                BuildUi();
                // The tab is restored before `ShowStage` so the rebuilt stage opens on the
                // previously active publish tab.
                currentPublishTab = publishTab;
                ShowStage(stage);
                if (productLinkBox != null && !string.IsNullOrWhiteSpace(link)) productLinkBox.Text = link;
            } finally {
                // Runs even if the rebuild throws; otherwise the flag would stay set and every
                // later scale change would be ignored.
                ResumeLayout(true);
                applyingUnifiedScale = false;
            }
        }
        /// <summary>
        /// `true` starts a transition: pending scales are cleared and `ApplyUnifiedScale` only
        /// records them. `false` ends it, using the clamped `stableScale` or, if that is NaN, the
        /// last recorded value. For example, `stableScale` 1.5 against a current 1.505 differs by
        /// 0.005 and is skipped.
        /// </summary>
        internal void SetExternalRestoreTransition(bool transitioning, float stableScale) {
            externalRestoreTransitioning = transitioning;
            if (transitioning) {
                pendingExternalUnifiedScale = float.NaN;
                return;
            }
            float normalized = float.IsNaN(stableScale)
                ? pendingExternalUnifiedScale
                : Math.Max(0.78F, Math.Min(2.40F, stableScale));
            pendingExternalUnifiedScale = float.NaN;
            if (float.IsNaN(normalized)
                || Math.Abs(normalized - unifiedScale) < 0.012F
                || externalScaleCheckQueued
                || IsDisposed
                || !IsHandleCreated) return;
            // At most one deferred apply is queued. `BeginInvoke` needs a window handle, hence the
            // `IsHandleCreated` check above.
            externalScaleCheckQueued = true;
            try {
                BeginInvoke(new Action(() => {
                    externalScaleCheckQueued = false;
                    if (IsDisposed) return;
                    // A new transition may have begun before the queued call ran. In that case the
                    // value is stored again instead of being applied.
                    if (externalRestoreTransitioning) {
                        pendingExternalUnifiedScale = normalized;
                        return;
                    }
                    ApplyUnifiedScale(normalized);
                }));
            } catch {
                // If queueing fails the flag is cleared so a later call can queue again.
                externalScaleCheckQueued = false;
            }
        }
        int S(float designPixels) { return UnifiedUiLayout.Px(designPixels, unifiedScale); }
        /// <summary>
        /// Unlike `S`, this rounds halves away from zero and keeps negative values. For example, 10
        /// design pixels at scale 1.25 gives 12.5, which becomes 13.
        /// </summary>
        int SignedS(float designPixels) { return (int)Math.Round(designPixels * unifiedScale, MidpointRounding.AwayFromZero); }
        float SF(float designPixels) { return UnifiedUiLayout.PxF(designPixels, unifiedScale); }
        WinFormsPadding SP(float left, float top, float right, float bottom) { return UnifiedUiLayout.Padding(left, top, right, bottom, unifiedScale); }
        /// <summary>
        /// Measured against 1.515 as the 1.0 font baseline. Scale 1.2 gives about 0.79; 0.78 gives
        /// about 0.51, clamped to 0.72; 2.40 gives about 1.58.
        /// </summary>
        float FontLayoutScale { get { return Math.Max(0.72F, Math.Min(1.65F, unifiedScale / 1.515F)); } }
        Font ScaledFont(float size, FontStyle style = FontStyle.Regular) { return AppTheme.Font(size * FontLayoutScale, style); }
        /// <summary>
        /// A fixed 10-point font unaffected by `unifiedScale`. A new `Font` is returned on every
        /// call and the caller owns its disposal.
        /// </summary>
        static Font CreateAiGraphicProductInputFont() { return new Font("Microsoft YaHei UI", 10F, FontStyle.Regular, GraphicsUnit.Point); }

        /// <summary>
        /// `disposingDraftForm` is set first, and the autosave timer is stopped before the final
        /// `SaveCurrentDraft`, so no timer tick can run alongside the last save. Pending AI and
        /// upload work is cancelled only after the save.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                disposingDraftForm = true;
                if (draftAutoSaveTimer != null) { draftAutoSaveTimer.Stop(); draftAutoSaveTimer.Dispose(); draftAutoSaveTimer = null; }
                SaveCurrentDraft(false, false);
                CancelAndDispose(ref aiProfileCancellation);
                CancelAndDispose(ref aiPlanCancellation);
                CancelAndDispose(ref aiGenerationCancellation);
                CancelAndDispose(ref atlasUploadCancellation);
                ClearAiGraphicDelivery();
                DisposeGeneratedPreviewImages();
            }
            if (disposing && contentPlanIdeaClickFilter != null) {
                // Removed so the application stops routing messages to a filter belonging to a
                // disposed form.
                Application.RemoveMessageFilter(contentPlanIdeaClickFilter);
                contentPlanIdeaClickFilter = null;
            }
            if (disposing && sampleProductImage != null) sampleProductImage.Dispose();
            if (disposing && productPortraitImage != null) productPortraitImage.Dispose();
            // The `ReferenceEquals` checks skip images that share an instance with another field
            // that is disposed here, so one `Image` is not disposed twice.
            if (disposing && recentThumbnailImage != null && !ReferenceEquals(recentThumbnailImage, productPortraitImage)) recentThumbnailImage.Dispose();
            if (disposing && recognitionProductImage != null
                && !ReferenceEquals(recognitionProductImage, productPortraitImage)
                && !ReferenceEquals(recognitionProductImage, recentThumbnailImage)
                && !ReferenceEquals(recognitionProductImage, sampleProductImage)) recognitionProductImage.Dispose();
            if (disposing && planProductImage != null) planProductImage.Dispose();
            if (disposing) DisposeSharedProductUiImages();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Four rows: header 87, stage navigation 86, `contentHost` filling the rest, bottom bar
        /// 92, all in design pixels scaled by `S`. This rebuild path must also reassign every field
        /// `ApplyUnifiedScale` nulls.
        /// </summary>
        void BuildUi() {
            rootLayout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Bg, ColumnCount = 1, RowCount = 4, Padding = System.Windows.Forms.Padding.Empty, Margin = System.Windows.Forms.Padding.Empty };
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(87)));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(86)));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, S(92)));
            this.Controls.Add(rootLayout);
            rootLayout.Controls.Add(BuildHeader(), 0, 0);
            rootLayout.Controls.Add(BuildStageNavigation(), 0, 1);
            contentHost = new BufferedPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Bg, Margin = System.Windows.Forms.Padding.Empty };
            rootLayout.Controls.Add(contentHost, 0, 2);
            Control bar = BuildBottomBar();
            rootLayout.Controls.Add(bar, 0, 3);
        }

        /// <summary>
        /// The bottom line is added first and the row is brought to front. Docking handles
        /// back-most controls first, so the line takes the bottom 2 pixels and the filled row
        /// occupies only the space above it.
        /// </summary>
        Control BuildHeader() {
            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Margin = System.Windows.Forms.Padding.Empty, Padding = System.Windows.Forms.Padding.Empty };
            Panel bottomLine = new Panel { Dock = DockStyle.Bottom, Height = 2, BackColor = AppTheme.Line };
            panel.Controls.Add(bottomLine);
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = AppTheme.Panel, Margin = System.Windows.Forms.Padding.Empty, Padding = SP(36, 0, 28, 0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The title column fills; the tutorial and draft buttons get fixed 132 and 149
            // design-pixel columns.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(132))); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(149)));
            TableLayoutPanel textColumn = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = AppTheme.Panel, Margin = System.Windows.Forms.Padding.Empty };
            textColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 57F)); textColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 43F));
            headerTitleLabel = NewLabel("AI图文创作", 20.4F, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft);
            headerSubtitleLabel = NewLabel("选择真实商品，确定内容方向，一站式生成图文", 9.6F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft);
            textColumn.Controls.Add(headerTitleLabel, 0, 0); textColumn.Controls.Add(headerSubtitleLabel, 0, 1);
            row.Controls.Add(textColumn, 0, 0);
            // Anchoring left and right without top or bottom stretches the button across its cell
            // and centres it vertically at the fixed height.
            RoundedButton tutorial = NewButton("使用教程", false); tutorial.Anchor = AnchorStyles.Left | AnchorStyles.Right; tutorial.Height = S(46); tutorial.Margin = SP(5, 0, 9, 0);
            tutorial.BorderColor = AppTheme.Line; tutorial.BackColor = AppTheme.Panel; tutorial.HoverBackColor = Color.FromArgb(246, 249, 255);
            tutorial.Font = ScaledFont(9.3F, FontStyle.Regular); tutorial.IconText = "▷"; tutorial.IconSize = S(18); tutorial.IconBackColor = AppTheme.Panel; tutorial.IconForeColor = AppTheme.Text;
            tutorial.Click += (sender, args) => InlineWorkspaceFeedback.Notice(this, "1. 在内容方案左侧选择真实商品，或粘贴商品链接解析。\r\n2. 选择发布目标和AI推荐方向，确认图文结构。\r\n3. 一键生成图片，完成编辑后导出发布。", "AI图文使用教程", MessageBoxButtons.OK, MessageBoxIcon.Information);
            row.Controls.Add(tutorial, 1, 0);
            RoundedButton draft = NewButton("打开草稿箱", false); draft.Anchor = AnchorStyles.Left | AnchorStyles.Right; draft.Height = S(46); draft.Margin = SP(5, 0, 0, 0); draft.ForeColor = AppTheme.Primary;
            draft.BorderColor = Color.FromArgb(176, 204, 250); draft.HoverBackColor = Color.FromArgb(246, 250, 255);
            draft.IconText = "▣"; draft.IconSize = S(17); draft.IconBackColor = AppTheme.Panel; draft.IconForeColor = AppTheme.Text;
            draft.Click += (sender, args) => OpenAiGraphicDraftBox();
            row.Controls.Add(draft, 2, 0);
            panel.Controls.Add(row); row.BringToFront();
            return panel;
        }

        /// <summary>
        /// The shell's rows are 0%, 100% and 0%, so only the middle row holding the track takes
        /// space. The track has four equal 25% columns, one per stage.
        /// </summary>
        Control BuildStageNavigation() {
            TableLayoutPanel shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = AppTheme.Bg, Margin = System.Windows.Forms.Padding.Empty };
            stageNavigationShell = shell;
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 0F));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 0F));
            Panel area = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, Margin = System.Windows.Forms.Padding.Empty, Padding = System.Windows.Forms.Padding.Empty };
            TableLayoutPanel track = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = AppTheme.Panel, Margin = System.Windows.Forms.Padding.Empty, Padding = SP(42, 0, 0, 0) };
            for (int i = 0; i < 4; i++) track.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            for (int i = 0; i < 4; i++) {
                // The loop variable is copied because all handlers would otherwise share `i` and
                // each see 4 after the loop ends.
                int index = i;
                // Numbers are formatted "01" to "04". `StageTitles` and `StageSubtitles` must each
                // hold at least four entries.
                WorkflowStageSegment step = new WorkflowStageSegment { Dock = DockStyle.Fill, Margin = System.Windows.Forms.Padding.Empty, StageNumber = (i + 1).ToString("00"), StageTitle = StageTitles[i], StageSubtitle = StageSubtitles[i], LinearMode = true, IsFirst = i == 0, IsLast = i == 3, Cursor = Cursors.Hand };
                step.Click += delegate { TryShowStage(index); };
                stageButtons.Add(step); track.Controls.Add(step, i, 0);
            }
            area.Controls.Add(track);
            shell.Controls.Add(area, 0, 1);
            return shell;
        }
    }
}
