/*
 * Builds and sizes the product image area and the selling-point area of the material generator
 * form, switching layout by the string in each panel's Tag. In the "inline-reference-strip" mode,
 * up to five existing local images become chips that pick the primary AI reference. The "template"
 * mode shows a large preview plus four thumbnails that can be promoted to the first slot, and any
 * other Tag gets five selectable cards. The primary reference comes from a user override, then
 * from image roles in the product profile JSON, then from the first existing file, and is stored
 * back on currentProduct. Each render rebuilds child controls, then calls ResizeMainImageCards and
 * UpdateTemplateSummary so sizes and summary match the new controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Rebuilds every child of mainImagePanel from currentProduct.Images, choosing one of three
        /// layouts from the panel's Tag. It does nothing until both the panel and a product exist.
        /// </summary>
        private void RenderMainImages()
        {
            if (mainImagePanel == null || currentProduct == null)
            {
                return;
            }
            // Old children go first so repeated renders never stack cards. The inline strip branch
            // relies on this clearing too, since it only adds.
            ClearChildControlsWithImages(mainImagePanel);
            if (object.Equals(mainImagePanel.Tag, "inline-reference-strip"))
            {
                RenderInlineReferenceImages();
                return;
            }
            bool template = object.Equals(mainImagePanel.Tag, "template");
            if (template)
            {
                // In template mode Images[0] is drawn as the large preview, so the thumbnail loop
                // below covers only the next four images (indices 1 to 4).
                RenderTemplateMainPreview(currentProduct.Images.Count > 0 ? currentProduct.Images[0] : string.Empty);
            }
            // Template mode shows four thumbnails because slot 1 is the preview, and the legacy
            // layout shows five cards for indices 0 to 4.
            int count = template ? 4 : 5;
            for (int i = 0; i < count; i++)
            {
                int imageIndex = template ? i + 1 : i;
                // Slots beyond the image count are still created, as empty placeholders, so the
                // row always holds the same number of cards.
                bool available = imageIndex < currentProduct.Images.Count;
                string imagePath = available ? currentProduct.Images[imageIndex] : string.Empty;
                Color emptyBackground = available ? AppTheme.PanelAlt : Color.FromArgb(251, 253, 255);
                if (template)
                {
                    // Copied into its own local so each card's click binding keeps its own index.
                    int thumbImageIndex = imageIndex;
                    CardPanel thumbCard = new CardPanel
                    {
                        Width = TemplateX(58),
                        Height = TemplateY(92),
                        BackColor = Color.FromArgb(251, 253, 255),
                        BorderColor = AppTheme.Line,
                        Radius = 8,
                        Shadow = false,
                        Padding = new Padding(0),
                        Margin = new Padding(0, 0, 8, 8),
                        Cursor = available ? Cursors.Hand : Cursors.Default
                    };
                    Panel box = new Panel
                    {
                        Dock = DockStyle.Fill,
                        BackColor = Color.FromArgb(67, 199, 181),
                        Cursor = thumbCard.Cursor
                    };
                    // An image is shown only when the path also exists on disk. A listed but
                    // missing file falls back to the placeholder label, yet its card stays
                    // clickable and its hidden checkbox stays checked.
                    if (available && System.IO.File.Exists(imagePath))
                    {
                        PictureBox image = new PictureBox
                        {
                            Dock = DockStyle.Fill,
                            SizeMode = PictureBoxSizeMode.Zoom,
                            BackColor = AppTheme.Panel,
                            Cursor = thumbCard.Cursor
                        };
                        // A placeholder bitmap is shown right away and the queued load is expected
                        // to replace it, with 140 as the requested thumbnail size for this small
                        // slot.
                        image.Image = CreatePlaceholderBitmap(currentProduct.Name);
                        box.Controls.Add(image);
                        QueueMaterialThumbnailLoad(image, imagePath, currentProduct.Name, 140);
                    }
                    else
                    {
                        box.Controls.Add(new Label { Text = "待补全", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, BackColor = box.BackColor, Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600), Cursor = thumbCard.Cursor });
                    }
                    Label badge = new Label
                    {
                        Text = (i + 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Width = TemplateX(28),
                        Height = TemplateY(24),
                        Left = TemplateX(6),
                        Top = TemplateY(6),
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.White,
                        BackColor = Color.FromArgb(67, 199, 181),
                        Font = MaterialFont(TemplateFontSize(8.4f), FontStyle.Bold),
                        Cursor = thumbCard.Cursor
                    };
                    box.Controls.Add(badge);
                    badge.BringToFront();
                    // This checkbox is never shown. It carries the selected state and, only for an
                    // existing slot, the image path in its Tag, and a change refreshes the
                    // template summary.
                    CheckBox thumbCheck = new CheckBox
                    {
                        Visible = false,
                        Checked = available,
                        Enabled = available,
                        Tag = available ? imagePath : null
                    };
                    thumbCheck.CheckedChanged += delegate
                    {
                        UpdateTemplateSummary();
                    };
                    thumbCard.Controls.Add((Control)box);
                    thumbCard.Controls.Add(thumbCheck);
                    // Only filled slots can be promoted. The binding runs after box and checkbox
                    // are added because the recursive binder only reaches children present at call
                    // time.
                    if (available)
                    {
                        BindTemplateMainImageThumbClick(thumbCard, thumbImageIndex);
                    }
                    mainImagePanel.Controls.Add(thumbCard);
                    continue;
                }

                // Legacy card: the first card has no left margin and the fifth no right margin, so
                // the row starts and ends flush with the panel. ResizeMainImageCards later
                // replaces these sizes and margins.
                CardPanel card = new CardPanel
                {
                    Width = 214,
                    Height = 226,
                    Margin = new Padding(i == 0 ? 0 : 7, 0, i == 4 ? 0 : 7, 0),
                    BackColor = emptyBackground,
                    BorderColor = AppTheme.Line,
                    Padding = new Padding(0),
                    Radius = 10
                };
                Panel imageBox = new Panel
                {
                    BackColor = AppTheme.Panel,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                if (available)
                {
                    CoverImageBox image = new CoverImageBox
                    {
                        Dock = DockStyle.Fill,
                        BackColor = AppTheme.Panel
                    };
                    image.Image = CreatePlaceholderBitmap(currentProduct.Name);
                    imageBox.Controls.Add(image);
                    // When initial image loading is deferred, the placeholder stays until
                    // something outside this method queues the real load. 360 is the larger
                    // thumbnail size used for these cards.
                    if (!materialInitialImagesDeferred)
                    {
                        QueueMaterialThumbnailLoad(image, imagePath, currentProduct.Name, 360);
                    }
                }
                else
                {
                    imageBox.Controls.Add(new Label
                    {
                        Text = "待补全主图",
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.FromArgb(151, 163, 184),
                        BackColor = AppTheme.Panel,
                        Font = MaterialFont(9.5f, FontStyle.Bold)
                    });
                }
                // The caption is kept but hidden, and LayoutMainImageCard gives it zero height.
                Label caption = new Label
                {
                    Text = "主图 " + (i + 1) + "  ·  1:1",
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = available ? AppTheme.Muted : Color.FromArgb(151, 163, 184),
                    BackColor = emptyBackground,
                    Font = MaterialFont(9f, FontStyle.Regular),
                    Visible = false
                };
                Label badgeLegacy = new Label
                {
                    Width = 48,
                    Height = 24,
                    Text = "第" + (i + 1) + "张",
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = available ? Color.FromArgb(70, 54, 62, 86) : Color.FromArgb(236, 242, 251),
                    ForeColor = available ? Color.White : AppTheme.Muted,
                    Font = MaterialFont(9, FontStyle.Bold)
                };
                // The visible selector for a legacy card. Its Tag holds the path only when an
                // image exists, which the selection frame handler below tests with "is string".
                CheckBox check = new CheckBox
                {
                    Width = 22,
                    Height = 22,
                    Text = "",
                    Checked = available,
                    Enabled = available,
                    Tag = available ? imagePath : null,
                    BackColor = emptyBackground,
                    ForeColor = AppTheme.Text
                };
                check.CheckedChanged += delegate
                {
                    UpdateTemplateSummary();
                };
                // Any later resize of the card, including the width and height set by
                // ResizeMainImageCards, moves the image box, badge and checkbox again.
                card.Resize += delegate
                {
                    LayoutMainImageCard(card, imageBox, caption, badgeLegacy, check);
                };
                card.Controls.Add(imageBox);
                card.Controls.Add(caption);
                card.Controls.Add(badgeLegacy);
                card.Controls.Add(check);
                // The initial frame matches the checkbox's initial Checked value, which is the
                // same as whether the slot has an image.
                ApplyMainImageSelectionFrame(card, available);
                check.CheckedChanged += delegate
                {
                    // Keep the active result artboard clean: the image checkbox stays the
                    // functional selector, while the card border is the only visible cue.
                    ApplyMainImageSelectionFrame(card, check.Checked && check.Tag is string);
                };
                // Also laid out once directly, because a Resize event may not fire if the size set
                // by ResizeMainImageCards equals the initial size.
                LayoutMainImageCard(card, imageBox, caption, badgeLegacy, check);
                mainImagePanel.Controls.Add(card);
            }
            ResizeMainImageCards();
            UpdateTemplateSummary();
        }

        /// <summary>
        /// Shows selection by border width only: two pixels when selected, one otherwise. The
        /// border colour is always the neutral token and only the background changes with it. A
        /// null card is ignored.
        /// </summary>
        private void ApplyMainImageSelectionFrame(CardPanel card, bool selected)
        {
            if (card == null)
            {
                return;
            }
            card.BorderColor = AppOutlineTokens.Neutral;
            card.BorderWidth = selected ? 2f : 1f;
            card.Radius = 7;
            card.BackColor = selected ? AppTheme.PanelAlt : Color.FromArgb(251, 253, 255);
            card.Invalidate();
        }

        /// <summary>
        /// Fills the strip with one chip per usable product image. The original list index is kept
        /// with each path, so a chip still refers to the right entry when earlier paths are blank
        /// or missing.
        /// </summary>
        private void RenderInlineReferenceImages()
        {
            if (mainImagePanel == null || currentProduct == null)
            {
                return;
            }
            // Only non-blank paths that exist on disk are kept, in list order, with at most five.
            // For example, with paths [missing, a, b], the entries become (a,1) and (b,2).
            List<KeyValuePair<string, int>> availableImages = currentProduct.Images
                .Select((string path, int index) => new KeyValuePair<string, int>(path, index))
                .Where(item => !string.IsNullOrWhiteSpace(item.Key) && System.IO.File.Exists(item.Key))
                .Take(5)
                .ToList();
            // Resolved once before the loop. This call may also write the resolved index back onto
            // the product.
            int selectedReferenceIndex = ResolvePrimaryReferenceIndex(currentProduct);
            if (referenceImageCountLabel != null)
            {
                referenceImageCountLabel.Text = "商品参考图 " + availableImages.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "张";
            }
            // The inner picture inset never drops below one pixel, even if template scaling rounds
            // it to zero.
            int imagePreviewInsetX = Math.Max(1, TemplateX(2));
            int imagePreviewInsetY = Math.Max(1, TemplateY(2));

            foreach (KeyValuePair<string, int> entry in availableImages)
            {
                int imageIndex = entry.Value;
                bool selected = imageIndex == selectedReferenceIndex;
                // The chip's Tag holds the original image index as an int.
                // SelectInlinePrimaryReference finds chips by that Tag to restyle them without a
                // rebuild.
                CardPanel thumb = new CardPanel
                {
                    Width = TemplateX(92),
                    Height = TemplateY(86),
                    Margin = new Padding(0, 0, TemplateX(8), 0),
                    Padding = new Padding(MaterialInteractiveOutlineInset()),
                    BackColor = Color.White,
                    BorderColor = selected ? AppOutlineTokens.Active : AppOutlineTokens.Neutral,
                    BorderWidth = selected ? 2f : 1f,
                    Radius = 7,
                    Shadow = false,
                    Cursor = Cursors.Hand,
                    Tag = imageIndex
                };

                RoundedClipTableLayoutPanel clipHost = new RoundedClipTableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0),
                    Padding = new Padding(MaterialInteractiveOutlineInset()),
                    ColumnCount = 1,
                    RowCount = 1,
                    BackColor = Color.FromArgb(247, 250, 255),
                    ClipRadius = Math.Max(1, 7 - MaterialInteractiveOutlineInset()),
                    Cursor = Cursors.Hand,
                    Tag = "reference-image-clip"
                };
                clipHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                clipHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                SafeContainImageBox image = new SafeContainImageBox
                {
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0),
                    Padding = new Padding(imagePreviewInsetX, imagePreviewInsetY, imagePreviewInsetX, imagePreviewInsetY),
                    BackColor = clipHost.BackColor,
                    Cursor = Cursors.Hand,
                    Image = CreatePlaceholderBitmap(currentProduct.Name),
                    AccessibleName = "完整显示商品参考图"
                };
                // Use a compact thumbnail, but keep the whole source image visible inside the
                // chip instead of cover-cropping it.
                QueueMaterialThumbnailLoad(image, entry.Key, currentProduct.Name, 220);
                clipHost.Controls.Add(image, 0, 0);
                thumb.Controls.Add(clipHost);

                // Every chip gets a badge, but only the primary one shows it. The Tag string is
                // how SelectInlinePrimaryReference finds the badge to toggle its visibility.
                Label badge = new Label
                {
                    Text = "AI主参考",
                    AutoSize = false,
                    Height = TemplateY(22),
                    Width = Math.Max(58, TemplateX(76)),
                    Left = TemplateX(5),
                    Top = TemplateY(5),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = AppTheme.Primary,
                    ForeColor = Color.White,
                    Font = MaterialWeightedFont(MaterialMetaTypeSize(), 600),
                    Cursor = Cursors.Hand,
                    Visible = selected,
                    Tag = "primary-reference-badge"
                };
                thumb.Controls.Add(badge);
                badge.BringToFront();

                // Captures this chip's imageIndex. The status text turns it into a one-based
                // number for the user, so index 2 is shown as picture 3.
                Action select = () =>
                {
                    SelectInlinePrimaryReference(imageIndex, "已将第 " + (imageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " 张商品图设为主参考，其余图片仍作为补充参考。");
                };
                // Bind the inner visual controls too, so clicking anywhere on the chip selects it.
                thumb.Click += delegate { select(); };
                clipHost.Click += delegate { select(); };
                image.Click += delegate { select(); };
                badge.Click += delegate { select(); };
                mainImagePanel.Controls.Add(thumb);
            }
            ResizeMainImageCards();
            UpdateTemplateSummary();
        }

        /// <summary>
        /// Makes the given image the user-chosen primary reference, after checking that the index
        /// is within Images and the file exists on disk. Otherwise it returns and changes nothing.
        /// </summary>
        private void SelectInlinePrimaryReference(int imageIndex, string statusText)
        {
            if (currentProduct == null || currentProduct.Images == null || imageIndex < 0 || imageIndex >= currentProduct.Images.Count)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(currentProduct.Images[imageIndex]) || !System.IO.File.Exists(currentProduct.Images[imageIndex]))
            {
                return;
            }
            // The material plan is invalidated only when the primary actually changes, so clicking
            // the current primary chip keeps the plan.
            int previousPrimaryIndex = ResolvePrimaryReferenceIndex(currentProduct);
            if (previousPrimaryIndex != imageIndex)
            {
                InvalidateMaterialPlanForReferenceChange(currentProduct);
            }
            currentProduct.PrimaryReferenceImageIndex = imageIndex;
            // The override flag makes ResolvePrimaryReferenceIndex use this choice first, ahead of
            // roles from the profile JSON, for as long as the file exists.
            currentProduct.PrimaryReferenceIsUserOverride = true;
            SaveMaterialAiCache();
            // Selecting an inline reference chip only updates the selected-state visuals of the
            // existing strip instead of rebuilding it.
            if (mainImagePanel == null || mainImagePanel.IsDisposed || !object.Equals(mainImagePanel.Tag, "inline-reference-strip"))
            {
                // Any mode other than a live inline strip gets a full re-render so the new primary
                // shows up there.
                RenderMainImages();
            }
            else
            {
                mainImagePanel.SuspendLayout();
                try
                {
                    // Only CardPanel chips with an int Tag are restyled. The new primary gets the
                    // active two-pixel border and its badge, and every other chip goes back to
                    // neutral one-pixel with its badge hidden.
                    foreach (Control item in mainImagePanel.Controls)
                    {
                        CardPanel card = item as CardPanel;
                        if (card != null && card.Tag is int)
                        {
                            bool selected = (int)card.Tag == imageIndex;
                            card.BorderColor = selected ? AppOutlineTokens.Active : AppOutlineTokens.Neutral;
                            card.BorderWidth = selected ? 2f : 1f;
                            card.Radius = 7;
                            foreach (Control child in card.Controls)
                            {
                                if (object.Equals(child.Tag, "primary-reference-badge"))
                                {
                                    child.Visible = selected;
                                }
                            }
                            card.Invalidate();
                        }
                    }
                }
                finally
                {
                    // ResumeLayout(false) resumes without forcing a layout pass, since only
                    // borders and badge visibility changed, not any size.
                    mainImagePanel.ResumeLayout(false);
                }
            }
            UpdateTemplateSummary();
            // A blank statusText lets a caller select silently.
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                SetStatus(statusText);
            }
        }

        /// <summary>
        /// Returns the zero-based primary reference index, or -1 when there are no images or none
        /// exists on disk. Apart from the override path, it also stores the result in
        /// product.PrimaryReferenceImageIndex without setting the override flag.
        /// </summary>
        private int ResolvePrimaryReferenceIndex(MaterialProduct product)
        {
            if (product == null || product.Images == null || product.Images.Count == 0)
            {
                return -1;
            }
            // A user override wins only while it still points at an existing file. If that file
            // was deleted, resolution falls through to the profile roles.
            if (product.PrimaryReferenceIsUserOverride && product.PrimaryReferenceImageIndex >= 0 && product.PrimaryReferenceImageIndex < product.Images.Count && System.IO.File.Exists(product.Images[product.PrimaryReferenceImageIndex]))
            {
                return product.PrimaryReferenceImageIndex;
            }
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // A null profile becomes "{}", which has no "image_roles", so that step is skipped
                // without an exception.
                Dictionary<string, object> profileData = serializer.DeserializeObject(product.ProductProfileJson ?? "{}") as Dictionary<string, object>;
                object[] roles = profileData != null && profileData.TryGetValue("image_roles", out object rolesValue) ? rolesValue as object[] : null;
                if (roles != null)
                {
                    foreach (object roleItem in roles)
                    {
                        Dictionary<string, object> item = roleItem as Dictionary<string, object>;
                        if (item == null)
                        {
                            continue;
                        }
                        string role = CreativeBriefValue(item, "role");
                        // A role counts as primary if it contains any one of these four markers,
                        // compared case-insensitively. The first matching role whose image also
                        // exists wins, in array order.
                        bool primary = role.IndexOf("主体", StringComparison.OrdinalIgnoreCase) >= 0
                            || role.IndexOf("主图", StringComparison.OrdinalIgnoreCase) >= 0
                            || role.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0
                            || role.IndexOf("hero", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!primary || !item.TryGetValue("image_index", out object imageIndexValue) || imageIndexValue == null)
                        {
                            continue;
                        }
                        // image_index may come back as a number or a string, so it is turned into
                        // invariant text and parsed, and entries that fail to parse are skipped.
                        if (!int.TryParse(Convert.ToString(imageIndexValue, System.Globalization.CultureInfo.InvariantCulture), out int parsed))
                        {
                            continue;
                        }
                        // Profile indices are one-based. For example, "image_index": 2 becomes 1,
                        // which is accepted only if Images has at least two entries and Images[1]
                        // exists on disk.
                        int zeroBased = parsed - 1;
                        if (zeroBased >= 0 && zeroBased < product.Images.Count && System.IO.File.Exists(product.Images[zeroBased]))
                        {
                            product.PrimaryReferenceImageIndex = zeroBased;
                            return zeroBased;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed profile is logged and ignored, and resolution goes on to the
                // fallback below.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:107347 MaterialGeneratorForm.ResolvePrimaryReferenceIndex", null);
            }
            // Last resort: the first non-blank existing path. FindIndex returns -1 when there is
            // none, and that -1 is also stored on the product.
            int ordinalFallback = product.Images.FindIndex(path => !string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path));
            product.PrimaryReferenceImageIndex = ordinalFallback;
            return ordinalFallback;
        }

        /// <summary>
        /// Returns the role text of the first image_roles entry whose one-based image_index matches
        /// the zero-based imageIndex. It returns an empty string for no profile, no roles, no match
        /// or a parse failure.
        /// </summary>
        private static string GetReferenceImageRole(MaterialProduct product, int imageIndex)
        {
            if (product == null || string.IsNullOrWhiteSpace(product.ProductProfileJson))
            {
                return string.Empty;
            }
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> profileData = serializer.DeserializeObject(product.ProductProfileJson) as Dictionary<string, object>;
                object[] roles = profileData != null && profileData.TryGetValue("image_roles", out object rolesValue) ? rolesValue as object[] : null;
                if (roles == null)
                {
                    return string.Empty;
                }
                foreach (object roleItem in roles)
                {
                    Dictionary<string, object> item = roleItem as Dictionary<string, object>;
                    if (item == null || !item.TryGetValue("image_index", out object imageIndexValue))
                    {
                        continue;
                    }
                    // For example, imageIndex 0 matches an entry with "image_index": 1.
                    if (int.TryParse(Convert.ToString(imageIndexValue, System.Globalization.CultureInfo.InvariantCulture), out int oneBased) && oneBased - 1 == imageIndex)
                    {
                        return CreativeBriefValue(item, "role");
                    }
                }
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:107374 MaterialGeneratorForm.GetReferenceImageRole", null);
            }
            return string.Empty;
        }

        /// <summary>
        /// Moves the primary reference to the next usable image in strip order, wrapping around,
        /// and applies it as a user override with a status message.
        /// </summary>
        private void CyclePrimaryReferenceImage()
        {
            if (currentProduct == null || currentProduct.Images == null)
            {
                return;
            }
            // The same filter and five-image limit as RenderInlineReferenceImages, so cycling only
            // lands on images that have a chip.
            List<int> available = currentProduct.Images
                .Select((string path, int index) => new KeyValuePair<string, int>(path, index))
                .Where(item => !string.IsNullOrWhiteSpace(item.Key) && System.IO.File.Exists(item.Key))
                .Take(5)
                .Select(item => item.Value)
                .ToList();
            // With no usable image, it sets an inline error and redraws the AI assistant instead
            // of changing the selection.
            if (available.Count == 0)
            {
                materialInlineError = "当前商品没有可用的本地参考图。";
                RenderAiAssistant();
                return;
            }
            int current = ResolvePrimaryReferenceIndex(currentProduct);
            int currentPosition = available.IndexOf(current);
            // Adding Count keeps the sum positive when current is not in the list (IndexOf gives
            // -1), and then the first entry is chosen. For example, with available [0,2,3] and
            // current 2, the next is 3. With current 3, the position wraps to 0.
            int next = available[(currentPosition + 1 + available.Count) % available.Count];
            SelectInlinePrimaryReference(next, "已更换主参考图。");
        }

        /// <summary>
        /// Gives at most three images, in the order SelectProductAnalysisImages returns them. With
        /// no current product the list is empty.
        /// </summary>
        private List<string> GetGenerationReferenceImages()
        {
            if (currentProduct != null)
            {
                return SelectProductAnalysisImages(currentProduct)
                    .Take(3)
                    .ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Binds the click to the control and, recursively, to every descendant present now, so a
        /// click on the picture, label or badge also promotes the image. Controls added later are
        /// not bound.
        /// </summary>
        private void BindTemplateMainImageThumbClick(Control control, int imageIndex)
        {
            if (control == null)
            {
                return;
            }
            control.Click += delegate
            {
                MoveMainImageToPrimary(imageIndex);
            };
            foreach (Control child in control.Controls)
            {
                BindTemplateMainImageThumbClick(child, imageIndex);
            }
        }

        /// <summary>
        /// Moves the clicked image to the front of Images, so the template preview (always
        /// Images[0]) shows it. The other images keep their order. For example, [A,B,C,D] with
        /// index 2 becomes [C,A,B,D].
        /// </summary>
        private void MoveMainImageToPrimary(int imageIndex)
        {
            if (currentProduct == null || currentProduct.Images == null)
            {
                return;
            }
            // Index 0 is already the preview, and out-of-range indices are ignored. Both return
            // before the plan is invalidated.
            if (imageIndex <= 0 || imageIndex >= currentProduct.Images.Count)
            {
                return;
            }
            InvalidateMaterialPlanForReferenceChange(currentProduct);
            string selected = currentProduct.Images[imageIndex];
            currentProduct.Images.RemoveAt(imageIndex);
            currentProduct.Images.Insert(0, selected);
            // The primary image selection and any checked images are reset because the list order
            // changed. The status text asks the user to select the main image again before
            // generating.
            templatePrimaryMainImageSelected = false;
            selectedImages.Clear();
            RenderMainImages();
            UpdateTemplateSummary();
            SetStatus("已切换当前主图，请点击主图任意位置选中后再生成。");
        }

        /// <summary>
        /// Sizes the cards already in mainImagePanel for the current mode and panel size. It is
        /// called after each render and does nothing on an empty panel.
        /// </summary>
        private void ResizeMainImageCards()
        {
            if (mainImagePanel == null || mainImagePanel.Controls.Count == 0)
            {
                return;
            }
            if (object.Equals(mainImagePanel.Tag, "inline-reference-strip"))
            {
                // Between one and five slots share the width. The margin goes between chips only,
                // so three chips have two gaps.
                int visibleSlots = Math.Max(1, Math.Min(5, mainImagePanel.Controls.Count));
                int itemMargin = TemplateX(8);
                // Before the panel has a width, the parent's client width is used instead, and 0
                // if there is no parent.
                int availableWidth = mainImagePanel.ClientSize.Width > 0 ? mainImagePanel.ClientSize.Width : (mainImagePanel.Parent == null ? 0 : mainImagePanel.Parent.ClientSize.Width);
                int usableWidth = Math.Max(visibleSlots * TemplateX(52), availableWidth - mainImagePanel.Padding.Horizontal - itemMargin * (visibleSlots - 1));
                int cardWidth = Math.Max(TemplateX(52), usableWidth / visibleSlots);
                // Pixels left over from integer division go one each to the first chips. For
                // example, 484 usable pixels over 3 slots gives 161 each with 1 left, so the first
                // chip is 162 wide.
                int widthRemainder = Math.Max(0, usableWidth - cardWidth * visibleSlots);
                int cardHeight = Math.Max(TemplateY(52), mainImagePanel.ClientSize.Height - mainImagePanel.Padding.Vertical);
                int thumbnailHeight = Math.Max(TemplateY(52), Math.Min(TemplateY(104), cardHeight));
                if (templateReferenceRowStyle != null)
                {
                    // The strip's row height is written only when it differs by more than a pixel,
                    // so that minor rounding does not set the row height again.
                    int stripRowHeight = UseCompactTemplateTopCards() ? TemplateY(126) : TemplateY(154);
                    if (Math.Abs(templateReferenceRowStyle.Height - stripRowHeight) > 1)
                    {
                        templateReferenceRowStyle.Height = stripRowHeight;
                    }
                }
                for (int i = 0; i < mainImagePanel.Controls.Count; i++)
                {
                    Control item = mainImagePanel.Controls[i];
                    item.Width = cardWidth + (i < widthRemainder ? 1 : 0);
                    item.Height = thumbnailHeight;
                    item.Margin = new Padding(0, 0, i < visibleSlots - 1 ? itemMargin : 0, 0);
                }
                return;
            }
            if (object.Equals(mainImagePanel.Tag, "template"))
            {
                // Template thumbnails split the width four ways after a TemplateX(32) allowance
                // for gaps, with at least 44 px. Height follows that width unless the panel is
                // shorter, with a floor of 76.
                int safeCardSize = Math.Max(44, (mainImagePanel.ClientSize.Width - mainImagePanel.Padding.Horizontal - TemplateX(32)) / 4);
                int rowCardHeight = Math.Max(76, Math.Min(mainImagePanel.ClientSize.Height - mainImagePanel.Padding.Vertical - 2, safeCardSize));
                foreach (Control item in mainImagePanel.Controls)
                {
                    if (item.Width != safeCardSize)
                    {
                        item.Width = safeCardSize;
                    }
                    if (item.Height != rowCardHeight)
                    {
                        item.Height = rowCardHeight;
                    }
                }
                return;
            }
            int gap = 14;
            int reservedWidth = 56;
            int available = Math.Max(0, mainImagePanel.ClientSize.Width - mainImagePanel.Padding.Horizontal - reservedWidth);
            // Legacy cards split the width, less 56 reserved pixels, five ways, or use 214 when
            // there is no width yet. For example, a client width of 1200 with no padding gives
            // 1144 / 5 = 228, which is within the clamp.
            int legacyCardWidth = available > 0 ? available / 5 : 214;
            // The clamp uses at least 210 as the lower bound and at least 320 as the upper bound,
            // whatever the settings say.
            legacyCardWidth = Math.Max(Math.Max(uiSettings.MainImageMinWidth, 210), Math.Min(Math.Max(uiSettings.MainImageMaxWidth, 320), legacyCardWidth));
            // Cards are at least 226 tall, or fill the panel height less padding and 2 px.
            int cardHeightLegacy = Math.Max(226, mainImagePanel.ClientSize.Height - mainImagePanel.Padding.Vertical - 2);
            for (int i = 0; i < mainImagePanel.Controls.Count; i++)
            {
                Control item = mainImagePanel.Controls[i];
                // Every card gets a 14-pixel gap on the right except the last. Properties are
                // written only when they differ from the current value.
                Padding margin = new Padding(0, 0, i == mainImagePanel.Controls.Count - 1 ? 0 : gap, 0);
                if (item.Width != legacyCardWidth)
                {
                    item.Width = legacyCardWidth;
                }
                if (item.Height != cardHeightLegacy)
                {
                    item.Height = cardHeightLegacy;
                }
                if (item.Margin != margin)
                {
                    item.Margin = margin;
                }
            }
        }

        /// <summary>
        /// Places a legacy card's parts inside its client area. The image box fills it with a
        /// 1-pixel top-left inset and 6 and 7 pixels spare on the right and bottom. The badge sits
        /// 8 px in from the image's top-left and the checkbox 8 px in from its top-right.
        /// </summary>
        private void LayoutMainImageCard(Control item, Control imageBox, Control caption, Control badge, Control check)
        {
            if (item == null || imageBox == null || caption == null || badge == null || check == null)
            {
                return;
            }
            // Both are zero, so the hidden caption has no height and sits right under the image
            // box.
            int thumbnailHeight = 0; // no caption text
            int captionHeight = 0;
            imageBox.Left = 1;
            imageBox.Top = 1;
            imageBox.Width = Math.Max(1, item.ClientSize.Width - 7);
            imageBox.Height = Math.Max(1, item.ClientSize.Height - 8);
            caption.Left = 4;
            caption.Top = imageBox.Bottom + captionHeight;
            caption.Width = Math.Max(20, item.ClientSize.Width - 8);
            caption.Height = thumbnailHeight;
            badge.Left = imageBox.Left + 8;
            badge.Top = imageBox.Top + 8;
            check.Left = imageBox.Right - check.Width - 8;
            check.Top = imageBox.Top + 8;
        }
        /// <summary>
        /// Fills sellingPointPanel according to its Tag. "ai-assistant" hands over to
        /// RenderAiAssistant without clearing here, "template" builds creative-brief cards, and any
        /// other Tag gets selling-point chips plus the template buttons.
        /// </summary>
        private void RenderSellingPoints()
        {
            if (sellingPointPanel == null || currentProduct == null)
            {
                return;
            }
            if (object.Equals(sellingPointPanel.Tag, "ai-assistant"))
            {
                RenderAiAssistant();
                UpdateTemplateSummary();
                return;
            }
            sellingPointPanel.Controls.Clear();
            if (object.Equals(sellingPointPanel.Tag, "template"))
            {
                RenderCreativeBriefCards();
                ResizeTemplateSellingPointCards();
                UpdateTemplateSummary();
                return;
            }
            foreach (string sellingPoint in currentProduct.SellingPoints)
            {
                sellingPointPanel.Controls.Add(CreateSellingPointChip(sellingPoint));
            }
            // The smart recommend button is only re-laid out here, not added to this panel.
            if (smartRecommendButton != null)
            {
                ApplySmartRecommendChipLayout(smartRecommendButton);
            }
            // The stored template buttons are re-sized for their text, restyled and added again
            // after the clear above. Null entries are skipped.
            foreach (Button button in materialTemplateButtons)
            {
                if (button == null)
                {
                    continue;
                }
                UpdateMaterialChipLayout(button, MinimumMaterialChipWidth(button.Text));
                StyleMaterialChip(button);
                sellingPointPanel.Controls.Add(button);
            }
            RenderSelectedSellingPointSummaryChips();
            // Only does anything in template mode. It runs in both branches so a later switch to
            // template mode needs no extra call.
            ResizeTemplateSellingPointCards();
            UpdateTemplateSummary();
        }

        /// <summary>
        /// In template mode, stretches each creative-brief card and each button to the panel width
        /// less padding and 8 px, with at least 176. Controls of any other kind are left as they
        /// are.
        /// </summary>
        private void ResizeTemplateSellingPointCards()
        {
            if (sellingPointPanel == null || !object.Equals(sellingPointPanel.Tag, "template"))
            {
                return;
            }
            int availableWidth = Math.Max(176, sellingPointPanel.ClientSize.Width - sellingPointPanel.Padding.Horizontal - 8);
            foreach (Control item in sellingPointPanel.Controls)
            {
                MaterialChipState state = item.Tag as MaterialChipState;
                bool creativeCard = state != null && string.Equals(state.Kind, "creative-brief", StringComparison.OrdinalIgnoreCase);
                Button button = item as Button;
                if (creativeCard || button != null)
                {
                    // Creative-brief cards use TemplateY(76) limited to 62 to 96, and buttons use
                    // TemplateY(78) limited to 62 to 104. Each gets a TemplateY(10) bottom gap and
                    // horizontal padding only.
                    int cardHeight = creativeCard ? Math.Max(62, Math.Min(96, TemplateY(76))) : Math.Max(62, Math.Min(104, TemplateY(78)));
                    Padding cardMargin = new Padding(0, 0, 0, TemplateY(10));
                    Padding cardPadding = new Padding(TemplateX(12), 0, TemplateX(12), 0);
                    if (item.Width != availableWidth)
                    {
                        item.Width = availableWidth;
                    }
                    if (item.Height != cardHeight)
                    {
                        item.Height = cardHeight;
                    }
                    if (item.Margin != cardMargin)
                    {
                        item.Margin = cardMargin;
                    }
                    if (item.Padding != cardPadding)
                    {
                        item.Padding = cardPadding;
                    }
                }
            }
        }

        /// <summary>
        /// Counts the top-level elements of a JSON array. It returns 0 for blank text, JSON that is
        /// not an array, or text that fails to parse. For example, "[{},{}]" gives 2 and "{}" gives
        /// 0.
        /// </summary>
        private static int CreativeBriefCount(string planJson)
        {
            if (string.IsNullOrWhiteSpace(planJson))
            {
                return 0;
            }
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                object[] plans = serializer.DeserializeObject(planJson) as object[];
                return plans == null ? 0 : plans.Length;
            }
            catch
            {
                return 0;
            }
        }

    }
}
