/*
 * Builds the controls for the editor's side panels and the layout of the publish stage, and
 * exposes web-facing members for choosing the shop and plan for an atlas upload. The side panels
 * are layer rows with visibility and lock toggles, fixed-text font, typography and colour fields,
 * and a version-history list. The upload members share the fields webUploadProductIdentity,
 * webUploadShopName, webUploadPlanName and webUploadPlanId, and check them against
 * selectedSharedProduct. WebUploadTargetState clears a stale shop or plan before reporting, and
 * the two select methods refuse changes while an upload is running. Accepted selections queue a
 * draft autosave.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto {
    internal sealed partial class DouyinAiGraphicCleanForm : Form {

        /// <summary>
        /// Splits the text on spaces: the first token becomes the icon and the rest becomes the
        /// label. For example, "T 标题" gives icon "T" and label "标题". A single token "X" gives icon
        /// "X" and label "X", because the whole text is used. Empty text gives icon "T" and an
        /// empty label. Placeholder rows show muted colours and fixed text, keep both toggles
        /// disabled and inactive, and never change the canvas selection.
        /// </summary>
        private Control CreateEditorLayerRow(string text, EditorLayerKind kind, EditorPosterCanvas canvas, bool selected, bool placeholder) {
            string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string icon = parts.Length > 0 ? parts[0] : "T";
            string label = parts.Length > 1 ? string.Join(" ", parts.Skip(1).ToArray()) : text;
            // The selected row gets a light tint, a primary-coloured border and a thicker stroke.
            // The table below reuses the same surface colour so the row paints as one piece.
            Color surface = selected ? Color.FromArgb(245, 249, 255) : AppTheme.Panel;
            CardPanel row = new CardPanel {
                Dock = DockStyle.Fill,
                Margin = SP(0, 2, 0, 2),
                Padding = SP(5, 0, 4, 0),
                BackColor = surface,
                BorderColor = selected ? AppTheme.Primary : AppTheme.Line,
                BorderWidth = SF(selected ? 1.3f : 0.8f),
                Radius = S(4),
                Shadow = false,
                Cursor = placeholder ? Cursors.Default : Cursors.Hand
            };
            BufferedTableLayoutPanel table = new BufferedTableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = surface,
                Margin = Padding.Empty
            };
            // There are four columns: a fixed icon column, a label column that takes the remaining
            // width, and two fixed columns for the visibility and lock toggles.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(38)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(34)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(34)));
            Label iconLabel = NewLabel(icon, 10, FontStyle.Regular, placeholder ? AppTheme.Muted : AppTheme.Primary, ContentAlignment.MiddleCenter);
            Label textLabel = NewLabel(placeholder ? "装饰元素（预留）" : label, 8, selected ? FontStyle.Bold : FontStyle.Regular, placeholder ? AppTheme.Muted : AppTheme.Text, ContentAlignment.MiddleLeft);
            table.Controls.Add(iconLabel, 0, 0);
            table.Controls.Add(textLabel, 1, 0);
            // The constructor flag separates the visibility toggle (true) from the lock toggle
            // (false). Active is read from the canvas here, before any ActiveChanged handler is
            // attached, so setting the initial state records no undo step and does not write back
            // to the canvas.
            EditorLayerActionIcon visibility = new EditorLayerActionIcon(true) {
                Dock = DockStyle.Fill,
                Margin = SP(4, 6, 4, 6),
                Active = !placeholder && canvas.IsLayerVisible(kind)
            };
            EditorLayerActionIcon layerLock = new EditorLayerActionIcon(false) {
                Dock = DockStyle.Fill,
                Margin = SP(4, 6, 4, 6),
                Active = !placeholder && canvas.IsLayerLocked(kind)
            };
            // Disabling the toggles on placeholder rows stops the user from flipping them, which
            // keeps the handlers below from calling the canvas for a layer that has no content.
            visibility.Enabled = !placeholder;
            layerLock.Enabled = !placeholder;
            visibility.ActiveChanged += delegate {
                // The undo snapshot is taken before the canvas changes, so undoing restores the
                // visibility as it was before this click.
                RecordEditorUndoState();
                canvas.SetLayerVisible(kind, visibility.Active);
            };
            layerLock.ActiveChanged += delegate {
                // Same order as for visibility: the snapshot comes first, then the lock state is
                // applied from the toggle's new Active value.
                RecordEditorUndoState();
                canvas.SetLayerLocked(kind, layerLock.Active);
            };
            table.Controls.Add(visibility, 2, 0);
            table.Controls.Add(layerLock, 3, 0);
            row.Controls.Add(table);
            // WinForms does not pass a click on a child control up to its parent. That is why the
            // same handler is attached to the card, the table and both labels. The toggle icons
            // are left out on purpose, so clicking them does not change which layer is selected.
            if (!placeholder) {
                EventHandler select = delegate {
                    canvas.SelectedLayer = kind;
                    // Invalidate makes the canvas repaint so that the selection highlight moves to
                    // the newly chosen layer.
                    canvas.Invalidate();
                };
                row.Click += select;
                table.Click += select;
                iconLabel.Click += select;
                textLabel.Click += select;
            }
            return row;
        }
        /// <summary>
        /// Builds a bordered, read-only text box: a single left-aligned label inside a rounded card
        /// with the same margins as the layer rows.
        /// </summary>
        private Control CreateEditorField(string text) {
            CardPanel field = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 2, 0, 2), Padding = SP(6, 0, 6, 0), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(1), Radius = S(4), Shadow = false };
            field.Controls.Add(NewLabel(text, 7.8f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft));
            return field;
        }
        /// <summary>
        /// Builds a bordered field that shows a fixed font name next to a dropdown glyph. It has a
        /// label column that stretches and a fixed narrow column for the glyph.
        /// </summary>
        private Control CreateEditorFontField() {
            CardPanel field = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 2, 0, 2), Padding = SP(6, 0, 4, 0), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(1), Radius = S(4), Shadow = false };
            BufferedTableLayoutPanel table = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(24)));
            table.Controls.Add(NewLabel("思源黑体 CN", 7.8f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            table.Controls.Add(NewLabel("⌄", 8, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter), 1, 0);
            field.Controls.Add(table);
            return field;
        }
        /// <summary>
        /// Builds a row with a size value in the stretching first column and four fixed columns of
        /// glyphs. Only the glyph at column index 3 gets the primary colour and a tinted
        /// background, which marks it as the current choice.
        /// </summary>
        private Control CreateEditorTypographyField() {
            CardPanel field = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 2, 0, 2), Padding = SP(4, 0, 4, 0), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(1), Radius = S(4), Shadow = false };
            BufferedTableLayoutPanel table = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int column = 0; column < 4; column++) {
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(30)));
            }
            table.Controls.Add(NewLabel("72", 7.8f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            table.Controls.Add(NewLabel("B", 8.2f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleCenter), 1, 0);
            table.Controls.Add(NewLabel("≡", 8, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter), 2, 0);
            Label active = NewLabel("≡", 8, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleCenter);
            active.BackColor = Color.FromArgb(239, 246, 255);
            table.Controls.Add(active, 3, 0);
            table.Controls.Add(NewLabel("≡", 8, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter), 4, 0);
            field.Controls.Add(table);
            return field;
        }
        /// <summary>
        /// Builds the colour and alignment row as a bare table with no card around it, so it uses
        /// the PanelAlt background of whatever holds it. It has seven columns: a caption, a swatch,
        /// the hex text, an alignment caption and three alignment glyphs.
        /// </summary>
        private Control CreateEditorColorAlignmentRow() {
            BufferedTableLayoutPanel table = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 1, BackColor = AppTheme.PanelAlt, Margin = Padding.Empty };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(35)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(18)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(34)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(25)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(25)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(25)));
            table.Controls.Add(NewLabel("颜色", 7.6f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
            // The swatch's RGB (26, 26, 26) is the same colour as the "#1A1A1A" text next to it,
            // because 0x1A is 26.
            Panel swatch = new Panel { Dock = DockStyle.Fill, Margin = SP(2, 8, 2, 8), BackColor = Color.FromArgb(26, 26, 26) };
            table.Controls.Add(swatch, 1, 0);
            table.Controls.Add(NewLabel("#1A1A1A", 7.2f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleLeft), 2, 0);
            table.Controls.Add(NewLabel("对齐", 7.4f, FontStyle.Regular, AppTheme.Text, ContentAlignment.MiddleCenter), 3, 0);
            table.Controls.Add(NewLabel("≡", 7.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter), 4, 0);
            // As in the typography field, the middle alignment glyph is the highlighted one.
            Label active = NewLabel("≡", 7.8f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleCenter);
            active.BackColor = Color.FromArgb(239, 246, 255);
            table.Controls.Add(active, 5, 0);
            table.Controls.Add(NewLabel("≡", 7.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleCenter), 6, 0);
            return table;
        }
        /// <summary>
        /// Row 0 is an empty spacer and rows 0 and 3 share the leftover height in a 48/52 split.
        /// This places the fixed-height hint card and the heading just above the middle of the
        /// panel, with the version list filling the rest.
        /// </summary>
        private Control BuildEditorVersionPanel() {
            BufferedTableLayoutPanel table = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 48));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(70)));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, S(40)));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 52));
            table.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel }, 0, 0);
            CardPanel hint = new CardPanel { Dock = DockStyle.Fill, Margin = SP(3, 4, 0, 4), Padding = SP(9, 7, 9, 7), BackColor = Color.FromArgb(247, 250, 255), BorderColor = Color.FromArgb(174, 205, 255), BorderWidth = SF(1), Radius = S(6), Shadow = false };
            hint.Controls.Add(NewLabel("ⓘ  原图已保留。\r\n　 保存后将创建新版本，可随时恢复。", 7.8f, FontStyle.Regular, AppTheme.Primary, ContentAlignment.MiddleLeft));
            table.Controls.Add(hint, 0, 1);
            table.Controls.Add(NewLabel("版本记录", 9, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 2);
            BufferedTableLayoutPanel records = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = SP(3, 4, 0, 0) };
            records.RowStyles.Add(new RowStyle(SizeType.Absolute, S(72)));
            records.RowStyles.Add(new RowStyle(SizeType.Absolute, S(72)));
            records.Controls.Add(CreateEditorVersionRow("原始版本", "生成于 2025-05-20 10:30", "原图", false), 0, 0);
            // This row passes selected = true, so CreateEditorVersionRow keeps its title label in
            // editorCurrentVersionTitleLabel. The title includes the current editorVersion number.
            records.Controls.Add(CreateEditorVersionRow("当前编辑  v" + editorVersion, "编辑于 2025-05-20 11:15", "当前", true), 0, 1);
            table.Controls.Add(records, 0, 3);
            return table;
        }
        /// <summary>
        /// Builds one version entry: a title and a time stacked on the left, and a tag on the right
        /// spanning both rows. Selected entries use a bold primary title, white tag text and a
        /// tinted card.
        /// </summary>
        private Control CreateEditorVersionRow(string title, string time, string tag, bool selected) {
            CardPanel row = new CardPanel { Dock = DockStyle.Fill, Margin = SP(0, 2, 0, 2), Padding = SP(8, 4, 5, 4), BackColor = selected ? Color.FromArgb(246, 250, 255) : AppTheme.Panel, BorderColor = selected ? AppTheme.Primary : AppTheme.Line, BorderWidth = SF(1), Radius = S(5), Shadow = false };
            BufferedTableLayoutPanel table = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = row.BackColor, Margin = Padding.Empty };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(45)));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            Label titleLabel = NewLabel("●  " + title, 7.8f, selected ? FontStyle.Bold : FontStyle.Regular, selected ? AppTheme.Primary : AppTheme.Text, ContentAlignment.BottomLeft);
            // Keeps a reference to the selected entry's title label so other code can update its
            // text later. If several selected rows were built, only the last one would be kept.
            if (selected) {
                editorCurrentVersionTitleLabel = titleLabel;
            }
            table.Controls.Add(titleLabel, 0, 0);
            table.Controls.Add(NewLabel(time, 6.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
            table.Controls.Add(NewLabel(tag, 6.8f, FontStyle.Bold, selected ? Color.White : AppTheme.Muted, ContentAlignment.MiddleCenter), 1, 0);
            // GetControlFromPosition(1, 0) returns the tag label that was just added. Spanning it
            // over both rows centres it vertically against the title and time lines.
            table.SetRowSpan(table.GetControlFromPosition(1, 0), 2);
            row.Controls.Add(table);
            return row;
        }
        /// <summary>
        /// Resets the selection index, the window start, the row lists and every preview control
        /// reference before building. The three card builders below fill these in again. Without
        /// this reset, entries and references from an earlier build of the stage would remain.
        /// </summary>
        private Control BuildFiveStepPublishStage() {
            selectedPublishContentIndex = 0;
            publishContentWindowStart = 0;
            publishContentRowCards.Clear();
            publishContentNumberLabels.Clear();
            publishContentRowIndices.Clear();
            publishContentListTable = null;
            publishPreviewTitleLabel = null;
            publishPreviewBodyLabel = null;
            publishPreviewTagsLabel = null;
            publishRelatedProductPicture = null;
            publishRelatedProductLabel = null;
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, BackColor = AppTheme.Bg, Margin = Padding.Empty, Padding = SP(9, 0, 9, 8) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            CardPanel panel = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = SP(15, 8, 15, 8), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, BorderWidth = SF(1), Radius = S(7), Shadow = false };
            BufferedTableLayoutPanel content = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // A fixed-height row holds the heading, and the second row takes all the remaining
            // height for the three cards.
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, S(82)));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            content.Controls.Add(CreateFiveStepHeading("确认内容并自动上传", "确认标题、正文和图片顺序，选择已有千川计划后自动创建图文素材并加入计划。"), 0, 0);
            BufferedTableLayoutPanel main = new BufferedTableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
            // The column percentages add up to 100 (23 + 1 + 43 + 1 + 32). The two 1% columns are
            // left empty as gaps between the list, the preview and the preparation card.
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 1));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 1));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            main.Controls.Add(BuildPublishContentListCard(), 0, 0);
            main.Controls.Add(BuildPublishContentPreviewCard(), 2, 0);
            main.Controls.Add(BuildPublishPreparationCard(), 4, 0);
            content.Controls.Add(main, 0, 1);
            panel.Controls.Add(content);
            root.Controls.Add(panel, 0, 0);
            return root;
        }
        internal bool WebAtlasUploadInProgress { get { return atlasUploadInProgress; } }
        internal string WebAtlasUploadStatus { get { return webAtlasUploadStatus; } }
        /// <summary>
        /// Does nothing when no cancellation source exists. Otherwise it requests cancellation on
        /// the current atlasUploadCancellation.
        /// </summary>
        internal void WebCancelAtlasUpload() { if (atlasUploadCancellation != null) { atlasUploadCancellation.Cancel(); } }
        internal Func<IEnumerable<string>> WebUploadShopNamesProvider { get; set; }
        /// <summary>
        /// Returns an empty string when no product is selected. Otherwise it returns the product's
        /// trimmed ShopName, or the currentShopNameProvider value when the product's shop name is
        /// blank.
        /// </summary>
        private string WebProductShopName {
            get {
                if (selectedSharedProduct == null) { return string.Empty; }
                return string.IsNullOrWhiteSpace(selectedSharedProduct.ShopName) ? SafeProviderValue(currentShopNameProvider) : selectedSharedProduct.ShopName.Trim();
            }
        }
        /// <summary>
        /// Combines the provider's shop names with the product's own shop, drops blanks, trims each
        /// name and removes duplicates without regard to case, keeping the first spelling. For
        /// example, provider names [" A ", "a", ""] plus product shop "B" give ["A", "B"]. If the
        /// provider throws, the exception is logged and the product's shop is still returned.
        /// </summary>
        internal List<string> WebUploadShops() {
            List<string> shops = new List<string>();
            try { if (WebUploadShopNamesProvider != null) { shops.AddRange(WebUploadShopNamesProvider() ?? new string[0]); } }
            catch (Exception ignoredException) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ignoredException, "QianchuanAuto.cs:86474 DouyinAiGraphicCleanForm.WebUploadShops", null); }
            shops.Add(WebProductShopName);
            return shops.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// The stored shop counts only while it was chosen for the product that is selected now.
        /// After the product changes, or if nothing is stored, the product's own shop is used
        /// instead.
        /// </summary>
        internal string WebUploadShopName {
            get {
                if (selectedSharedProduct == null) { return string.Empty; }
                if (webUploadProductIdentity != ProductIdentity(selectedSharedProduct) || string.IsNullOrWhiteSpace(webUploadShopName)) {
                    return WebProductShopName;
                }
                return webUploadShopName;
            }
        }
        /// <summary>
        /// Returns an empty list when the effective shop is blank, is not among WebUploadShops, or
        /// either plan provider is missing. Plan names are trimmed and deduplicated without regard
        /// to case, and each one is mapped to an id. Names with a blank id, or with an id already
        /// taken by an earlier name, are skipped.
        /// </summary>
        internal List<Dictionary<string, object>> WebUploadPlans() {
            List<Dictionary<string, object>> plans = new List<Dictionary<string, object>>();
            string shop = WebUploadShopName;
            if (string.IsNullOrWhiteSpace(shop) || !WebUploadShops().Contains(shop) || atlasPlanProvider == null || atlasPlanIdProvider == null) { return plans; }
            try {
                foreach (string name in (atlasPlanProvider(shop) ?? new string[0]).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)) {
                    string id = (atlasPlanIdProvider(shop, name) ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(id) || plans.Any(plan => (string)plan["id"] == id)) { continue; }
                    plans.Add(new Dictionary<string, object>{{"id", id},{"name", name}});
                }
            } catch { plans.Clear(); }
            return plans;
        }
        /// <summary>
        /// Returns a full upload selection, or null if anything is missing. Null is returned when
        /// the product has no Id, when the name or id is blank, when any required provider is
        /// absent, or when the name/id pair is not exactly one of the current plans.
        /// </summary>
        private AiGraphicAtlasUploadSelection ResolveWebUploadSelection(string name, string id) {
            string shop = WebUploadShopName;
            if (selectedSharedProduct == null || string.IsNullOrWhiteSpace(selectedSharedProduct.Id) || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(id) || atlasUploadHandler == null || atlasAdvertiserProvider == null || atlasSessionProvider == null) { return null; }
            if (!WebUploadPlans().Any(plan => (string)plan["id"] == id && (string)plan["name"] == name)) { return null; }
            try {
                string advertiserId = (atlasAdvertiserProvider(shop) ?? string.Empty).Trim();
                string sessionSlot = (atlasSessionProvider(shop) ?? string.Empty).Trim();
                // The advertiser id must be 6 to 32 digits and nothing else, and the session slot
                // must not be blank. Otherwise no selection is produced.
                if (!System.Text.RegularExpressions.Regex.IsMatch(advertiserId, @"^\d{6,32}$") || string.IsNullOrWhiteSpace(sessionSlot)) { return null; }
                // Music depends on the mode. "local" passes only the file path. "library" passes
                // the id and preview URL, but only when WebMusicReady is true. The music name is
                // kept in every mode except "none".
                return new AiGraphicAtlasUploadSelection { ShopName = shop, PlanName = name, PlanId = id, AdvertiserId = advertiserId, SessionSlot = sessionSlot, MusicFile = webUploadMusic.Mode == "local" ? webUploadMusic.FilePath : string.Empty, MusicUri = webUploadMusic.Mode == "library" && WebMusicReady ? webUploadMusic.Id : string.Empty, MusicUrl = webUploadMusic.Mode == "library" && WebMusicReady ? webUploadMusic.PreviewUrl : string.Empty, MusicName = webUploadMusic.Mode == "none" ? string.Empty : webUploadMusic.Name };
            } catch { return null; }
        }
        /// <summary>
        /// Acts as a read but also cleans up the state. If the product changed, or the stored shop
        /// is no longer offered, it clears the shop, the music and the plan. It then clears the
        /// plan if that name/id pair is not among the plans now on offer. targetReady is true only
        /// when ResolveWebUploadSelection would succeed for the stored plan.
        /// </summary>
        internal Dictionary<string, object> WebUploadTargetState() {
            string productKey = selectedSharedProduct == null ? string.Empty : ProductIdentity(selectedSharedProduct);
            var shops = WebUploadShops();
            if (webUploadProductIdentity != productKey || !shops.Contains(WebUploadShopName)) { webUploadProductIdentity = productKey; webUploadShopName = string.Empty; ResetWebMusicForShop(); webUploadPlanName = webUploadPlanId = string.Empty; }
            var plans = WebUploadPlans();
            if (!plans.Any(plan => (string)plan["id"] == webUploadPlanId && (string)plan["name"] == webUploadPlanName)) { webUploadPlanName = webUploadPlanId = string.Empty; }
            return new Dictionary<string, object> {{"shop", WebUploadShopName},{"productKey", productKey},{"plans", plans},{"shops", shops},{"planName", webUploadPlanName},{"planId", webUploadPlanId},{"targetReady", ResolveWebUploadSelection(webUploadPlanName, webUploadPlanId) != null}};
        }
        /// <summary>
        /// Rejects the change while an upload is running, or when productKey no longer matches the
        /// selected product, so a caller working from an outdated product cannot change the shop.
        /// Choosing the shop that is already in effect returns true without clearing the music or
        /// the plan.
        /// </summary>
        internal bool WebSelectUploadShop(string shop, string productKey) {
            if (atlasUploadInProgress || selectedSharedProduct == null || productKey != ProductIdentity(selectedSharedProduct)) { return false; }
            string cleanShop = (shop ?? string.Empty).Trim();
            if (cleanShop.Length == 0 || !WebUploadShops().Contains(cleanShop)) { return false; }
            if (cleanShop == WebUploadShopName) { return true; }
            // Switching shops clears the music choice, the plan and the last upload status,
            // because plans and music belong to a particular shop.
            webUploadProductIdentity = productKey; webUploadShopName = cleanShop; ResetWebMusicForShop(); webUploadPlanName = webUploadPlanId = webAtlasUploadStatus = string.Empty;
            QueueDraftAutoSave(); return true;
        }
        /// <summary>
        /// The shop must equal the current effective shop and the product key must still match. An
        /// empty id clears the plan and is accepted without a lookup, and the stored name is then
        /// set to empty. A non-empty id must match one of the current plans as an exact name/id
        /// pair.
        /// </summary>
        internal bool WebSelectUploadPlan(string shop, string productKey, string name, string id) {
            if (atlasUploadInProgress || selectedSharedProduct == null || shop != WebUploadShopName || productKey != ProductIdentity(selectedSharedProduct)) { return false; }
            if (!string.IsNullOrEmpty(id) && !WebUploadPlans().Any(plan => (string)plan["id"] == id && (string)plan["name"] == name)) { return false; }
            webAtlasUploadStatus = string.Empty; webUploadProductIdentity = productKey; webUploadPlanName = string.IsNullOrEmpty(id) ? string.Empty : name; webUploadPlanId = id ?? string.Empty;
            QueueDraftAutoSave(); return true;
        }
    }
}
