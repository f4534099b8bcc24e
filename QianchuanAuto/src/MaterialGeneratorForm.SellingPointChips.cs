using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        private void RenderCreativeBriefCards()
        {
            object[] cards = null;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // A missing product or a null plan is parsed as an empty array. Malformed JSON is
                // caught below and handled the same way, so the hint label is shown instead of an
                // exception.
                cards = serializer.DeserializeObject(currentProduct == null ? "[]" : currentProduct.CreativePlanJson ?? "[]") as object[];
            }
            catch
            {
                cards = null;
            }
            if (cards == null || cards.Length == 0)
            {
                // The hint text depends on whether a product profile already exists. With a
                // profile the user is asked to continue planning; without one the user is asked to
                // analyse first.
                sellingPointPanel.Controls.Add(new Label
                {
                    Text = string.IsNullOrWhiteSpace(currentProduct == null ? string.Empty : currentProduct.ProductProfileJson)
                        ? "点击“一键分析”，先识别商品，再生成逐图创意方案。"
                        : "商品档案已保留，点击“继续策划”生成逐图创意方案。",
                    Width = Math.Max(176, sellingPointPanel.ClientSize.Width - sellingPointPanel.Padding.Horizontal - 8),
                    Height = Math.Max(88, TemplateY(96)),
                    Margin = new Padding(0),
                    Padding = new Padding(TemplateX(12)),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.FromArgb(248, 251, 255),
                    ForeColor = AppTheme.Muted,
                    Font = MaterialWeightedFont(MaterialBodyTypeSize(), 600)
                });
                return;
            }
            for (int i = 0; i < cards.Length; i++)
            {
                // Non-object entries are skipped, but numbering still uses the array position, so
                // skipped entries leave gaps such as 01, 03.
                if (!(cards[i] is Dictionary<string, object> card)) continue;
                string conceptName = CreativeBriefValue(card, "concept_name");
                string primaryPoint = CreativeBriefValue(card, "primary_selling_point");
                string scene = CreativeBriefValue(card, "scene");
                CardPanel cardPanel = new CardPanel
                {
                    Width = Math.Max(176, sellingPointPanel.ClientSize.Width - sellingPointPanel.Padding.Horizontal - 8),
                    Height = Math.Max(62, Math.Min(96, TemplateY(76))),
                    Margin = new Padding(0, 0, 0, TemplateY(10)),
                    Padding = new Padding(TemplateX(12), TemplateY(6), TemplateX(12), TemplateY(6)),
                    BackColor = Color.FromArgb(248, 251, 255),
                    Radius = 6,
                    BorderColor = Color.FromArgb(202, 220, 247),
                    Shadow = false,
                    Tag = new MaterialChipState { Kind = "creative-brief", Selected = false, Value = conceptName }
                };
                TableLayoutPanel inner = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    RowCount = 2,
                    ColumnCount = 1,
                    BackColor = cardPanel.BackColor,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                // The split is 48/52 so the title sits just above the midline and the meta line
                // just below it.
                inner.RowStyles.Add(new RowStyle(SizeType.Percent, 48F));
                inner.RowStyles.Add(new RowStyle(SizeType.Percent, 52F));
                inner.Controls.Add(new Label
                {
                    Text = (i + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + " · " + TrimText(conceptName, 20),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.BottomLeft,
                    AutoEllipsis = true,
                    BackColor = cardPanel.BackColor,
                    ForeColor = AppTheme.Text,
                    Font = MaterialWeightedFont(MaterialBodyTypeSize(), 600)
                }, 0, 0);
                inner.Controls.Add(new Label
                {
                    Text = "主卖点：" + TrimText(primaryPoint, 22) + "  ·  场景：" + TrimText(scene, 18),
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.TopLeft,
                    AutoEllipsis = true,
                    BackColor = cardPanel.BackColor,
                    ForeColor = AppTheme.Muted,
                    Font = MaterialWeightedFont(MaterialMetaTypeSize(), 400)
                }, 0, 1);
                cardPanel.Controls.Add(inner);
                sellingPointPanel.Controls.Add(cardPanel);
            }
        }

        /// <summary>
        /// Rebuilds the summary from scratch on every call, so it must run after any selection
        /// change.
        /// </summary>
        private void RenderSelectedSellingPointSummaryChips()
        {
            if (selectedSellingPointPanel == null) return;
            selectedSellingPointPanel.Controls.Clear();
            List<string> selected = GetSelectedSellingPoints();
            // When nothing is selected, the summary falls back to the product's own points.
            // Template mode shows only the first point, matching its single-select rule; other
            // modes show all of them.
            if (selected.Count == 0 && currentProduct != null)
            {
                if (sellingPointPanel != null && Equals(sellingPointPanel.Tag, "template"))
                {
                    string firstPoint = null;
                    foreach (string point in currentProduct.SellingPoints)
                    {
                        firstPoint = point;
                        break;
                    }
                    if (!string.IsNullOrWhiteSpace(firstPoint)) selected.Add(firstPoint);
                }
                else
                {
                    selected.AddRange(currentProduct.SellingPoints);
                }
            }
            if (selected.Count == 0)
            {
                selectedSellingPointPanel.Controls.Add(CreateTemplatePointPill("暂未选择"));
                return;
            }
            // At most three pills are shown, and the remainder collapses into a "+N" pill; for
            // example, five selections show three pills plus "+2".
            foreach (string point in System.Linq.Enumerable.Take(selected, 3))
            {
                selectedSellingPointPanel.Controls.Add(CreateTemplatePointPill("✓ " + TrimText(point, 12)));
            }
            if (selected.Count > 3)
            {
                selectedSellingPointPanel.Controls.Add(CreateTemplatePointPill("+" + (selected.Count - 3).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        private Label CreateTemplatePointPill(string text)
        {
            Font font = MaterialWeightedFont(MaterialBodyTypeSize(), 600);
            // Pill width follows the measured text plus scaled padding, clamped to 84..210. Longer
            // text is cut by AutoEllipsis rather than widening the row.
            int width = Math.Max(84, Math.Min(210, TextRenderer.MeasureText(text, font).Width + TemplateX(30)));
            return new Label
            {
                Text = text,
                Width = width,
                Height = Math.Max(28, TemplateY(32)),
                Margin = new Padding(0, 0, TemplateX(8), 0),
                Padding = new Padding(TemplateX(8), 0, TemplateX(8), 0),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(239, 246, 255),
                ForeColor = AppTheme.PrimaryDark,
                Font = font,
                AutoEllipsis = true
            };
        }

        /// <summary>
        /// Handles presses that land on the panel itself. Chip bounds are in panel coordinates, so
        /// the mouse location can be tested against them directly.
        /// </summary>
        private void HandleMaterialChipPanelMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || sellingPointPanel == null) return;
            foreach (Control control in sellingPointPanel.Controls)
            {
                Button chip = control as Button;
                if (chip == null || !chip.Bounds.Contains(e.Location)) continue;
                MaterialChipState state = chip.Tag as MaterialChipState;
                // The smart-recommend chip is a fixed indicator and must never toggle. Hitting it
                // ends the search without trying chips underneath.
                if (state != null && string.Equals(state.Kind, SmartPlanningMode, StringComparison.OrdinalIgnoreCase)) return;
                ToggleMaterialChip(chip);
                return;
            }
        }

        private Button CreateSmartRecommendChip()
        {
            RoundedButton chip = new RoundedButton
            {
                Text = "智能推荐",
                Cursor = Cursors.Default,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0),
                Tag = new MaterialChipState { Kind = SmartPlanningMode, Selected = true, MinimumWidth = 150 },
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                TabStop = false
            };
            chip.FlatAppearance.BorderSize = 0;
            ApplySmartRecommendChipLayout(chip);
            return chip;
        }

        private Button CreateSellingPointChip(string text)
        {
            return CreateMaterialChip(text, false, MinimumMaterialChipWidth(text), "selling-point");
        }

        private Button CreateMaterialChip(string text, bool active, int minimumWidth, string tag)
        {
            Font font = MaterialChipFont();
            Button button = new Button
            {
                Text = text,
                Width = MaterialChipWidth(text, minimumWidth),
                Height = 36,
                Margin = new Padding(0, 0, 8, 6),
                Padding = new Padding(0),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand,
                Font = font,
                Tag = new MaterialChipState { Kind = tag, Selected = active, MinimumWidth = minimumWidth, Value = text },
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                TabStop = false
            };
            button.FlatAppearance.BorderSize = 1;
            // Selection toggles on mouse down rather than on click, and only for the left button.
            button.MouseDown += (sender, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                ToggleMaterialChip(button);
            };
            StyleMaterialChip(button);
            return button;
        }

        private Font MaterialChipFont()
        {
            return MaterialWeightedFont(Math.Max(uiSettings.TemplateButtonFontSize, MaterialMetaTypeSize()), 600);
        }

        private int MaterialChipWidth(string text, int minimumWidth)
        {
            // The 30 pixels cover the chip's horizontal inner space. The text width only matters
            // when it exceeds the per-label minimum.
            return Math.Max(minimumWidth, TextRenderer.MeasureText(text, MaterialChipFont()).Width + 30);
        }

        /// <summary>
        /// These are fixed minimum widths for known labels so common chips line up. Any other text
        /// gets 96.
        /// </summary>
        private int MinimumMaterialChipWidth(string text)
        {
            if (text == "智能推荐") return 132;
            if (text == "细节证明图") return 120;
            if (text == "适合千川投放") return 132;
            if (text == "卖点图" || text == "场景图") return 84;
            return 96;
        }

        private void UpdateMaterialChipLayout(Button chip, int minimumWidth)
        {
            if (chip == null) return;
            MaterialChipState state = chip.Tag as MaterialChipState;
            // The smart chip ignores the minimum width passed in and keeps its own fixed layout.
            if (state != null && string.Equals(state.Kind, SmartPlanningMode, StringComparison.OrdinalIgnoreCase))
            {
                ApplySmartRecommendChipLayout(chip);
                return;
            }
            // A minimum width stored on the chip overrides the argument, so a chip keeps its
            // creation-time minimum across relayouts.
            if (state != null) minimumWidth = state.MinimumWidth;
            chip.Font = MaterialChipFont();
            chip.Width = MaterialChipWidth(chip.Text, minimumWidth);
            chip.Height = 36;
            chip.Margin = new Padding(0, 0, 8, 6);
        }

        private void StyleMaterialChip(Button chip)
        {
            if (chip == null) return;
            MaterialChipState state = chip.Tag as MaterialChipState;
            if (state != null && string.Equals(state.Kind, SmartPlanningMode, StringComparison.OrdinalIgnoreCase))
            {
                ApplySmartRecommendChipLayout(chip);
                return;
            }
            bool active = state != null && state.Selected;
            chip.BackColor = active ? AppTheme.Primary : Color.FromArgb(248, 251, 255);
            chip.ForeColor = active ? Color.White : Color.FromArgb(86, 101, 129);
            chip.FlatAppearance.BorderColor = active ? AppTheme.Primary : AppTheme.Line;
            chip.FlatAppearance.MouseOverBackColor = active ? AppTheme.PrimaryDark : Color.FromArgb(239, 246, 255);
            chip.FlatAppearance.MouseDownBackColor = active ? AppTheme.PrimaryDark : Color.FromArgb(228, 238, 255);
            chip.Invalidate();
            chip.Update();
        }

        private void ToggleMaterialChip(Button chip)
        {
            MaterialChipState state = chip == null ? null : chip.Tag as MaterialChipState;
            if (state == null) return;
            if (string.Equals(state.Kind, SmartPlanningMode, StringComparison.OrdinalIgnoreCase)) return;
            // In template mode, selling-point chips behave as radio buttons: exactly the clicked
            // chip ends up selected, even if it was already selected.
            bool single = sellingPointPanel != null
                && Equals(sellingPointPanel.Tag, "template")
                && string.Equals(state.Kind, "selling-point", StringComparison.OrdinalIgnoreCase);
            if (single)
            {
                foreach (Control control in sellingPointPanel.Controls)
                {
                    Button candidate = control as Button;
                    MaterialChipState candidateState = candidate == null ? null : candidate.Tag as MaterialChipState;
                    if (candidateState == null || !string.Equals(candidateState.Kind, "selling-point", StringComparison.OrdinalIgnoreCase)) continue;
                    // Every selling-point chip is restyled, not just the clicked one, so the
                    // previous selection visibly clears.
                    candidateState.Selected = ReferenceEquals(candidate, chip);
                    StyleTemplateSellingPointCard(candidate);
                }
                RenderSelectedSellingPointSummaryChips();
                UpdateTemplateSummary();
                RefreshCreativePlanButtonState();
                return;
            }
            // Outside the single-select case, the chip simply flips, allowing any number of
            // selections including none.
            state.Selected = !state.Selected;
            if (sellingPointPanel != null && Equals(sellingPointPanel.Tag, "template") && string.Equals(state.Kind, "selling-point", StringComparison.OrdinalIgnoreCase))
                StyleTemplateSellingPointCard(chip);
            else StyleMaterialChip(chip);
            // The summary, template text and plan button are refreshed in this order after every
            // toggle, because each reads the new selection state.
            RenderSelectedSellingPointSummaryChips();
            UpdateTemplateSummary();
            RefreshCreativePlanButtonState();
        }

        private static string TemplateSellingPointCardText(string point)
        {
            if (string.IsNullOrWhiteSpace(point)) return "核心卖点\r\n适合千川素材展示。";
            // Text that already contains a line break is assumed to carry its own description and
            // is returned untouched.
            if (point.IndexOf('\n') >= 0 || point.IndexOf('\r') >= 0) return point;
            // Keyword checks run in order and the first match wins, so a point mentioning both
            // filtering and installation gets the filtering line.
            if (point.Contains("过滤")) return point + "\r\n实化水质改善和日常使用场景，适合做首屏大字。";
            if (point.Contains("安装")) return point + "\r\n强调免工具、套上即可用，降低用户决策成本。";
            if (point.Contains("冷") || point.Contains("热")) return point + "\r\n覆盖厨房、浴室、阳台等多个用水场景。";
            if (point.Contains("规格") || point.Contains("套装")) return point + "\r\n适合做价格利益点和组合装卖点。";
            return point + "\r\n适合提炼成千川图片素材的重点卖点。";
        }

        private void StyleTemplateSellingPointCard(Button chip)
        {
            if (chip == null) return;
            MaterialChipState state = chip.Tag as MaterialChipState;
            bool active = state != null && state.Selected;
            chip.BackColor = active ? Color.FromArgb(222, 236, 255) : Color.FromArgb(251, 253, 255);
            chip.ForeColor = AppTheme.Text;
            chip.Font = MaterialWeightedFont(MaterialBodyTypeSize(), 600);
            chip.FlatAppearance.BorderColor = active ? Color.FromArgb(94, 150, 255) : AppTheme.Line;
            chip.FlatAppearance.MouseOverBackColor = active ? Color.FromArgb(212, 229, 255) : Color.FromArgb(246, 250, 255);
            chip.FlatAppearance.MouseDownBackColor = active ? Color.FromArgb(199, 220, 255) : Color.FromArgb(239, 246, 255);
            chip.Invalidate();
        }

        private void ApplySmartRecommendChipLayout(Button chip)
        {
            if (chip == null) return;
            // The same font is used for measuring and for display so the computed width fits the
            // text; the width is never below 150.
            chip.Width = Math.Max(150, TextRenderer.MeasureText(chip.Text, MaterialWeightedFont(11.6f, 600)).Width + 42);
            chip.Height = 44;
            chip.Dock = DockStyle.None;
            chip.Margin = new Padding(0, 0, 10, 0);
            chip.Font = MaterialWeightedFont(11.6f, 600);
            chip.BackColor = AppTheme.Primary;
            chip.ForeColor = Color.White;
            chip.Cursor = Cursors.Default;
            chip.FlatAppearance.BorderColor = AppTheme.Primary;
            // Hover and pressed colours equal the normal colour, so the smart chip gives no click
            // feedback.
            chip.FlatAppearance.MouseOverBackColor = AppTheme.Primary;
            chip.FlatAppearance.MouseDownBackColor = AppTheme.Primary;
            RoundedButton rounded = chip as RoundedButton;
            if (rounded != null)
            {
                rounded.Radius = 4;
                rounded.BorderColor = AppTheme.Primary;
                rounded.HoverBackColor = AppTheme.Primary;
                rounded.DownBackColor = AppTheme.Primary;
            }
            chip.Invalidate();
            chip.Update();
        }

        private List<string> GetSelectedMainImages()
        {
            List<string> result = new List<string>();
            // The inline reference strip contributes only the primary reference image, and only
            // when that file exists on disk.
            if (currentProduct != null && mainImagePanel != null && Equals(mainImagePanel.Tag, "inline-reference-strip"))
            {
                int primaryIndex = ResolvePrimaryReferenceIndex(currentProduct);
                if (primaryIndex >= 0 && primaryIndex < currentProduct.Images.Count)
                {
                    string path = currentProduct.Images[primaryIndex];
                    if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path)) result.Add(path);
                }
                return result;
            }
            if (mainImagePanel == null) return result;
            // Template mode uses only the first product image, and only while the primary-image
            // flag is set.
            if (Equals(mainImagePanel.Tag, "template") && currentProduct != null && currentProduct.Images != null)
            {
                if (templatePrimaryMainImageSelected && currentProduct.Images.Count > 0)
                {
                    string path = currentProduct.Images[0];
                    if (!string.IsNullOrWhiteSpace(path)) result.Add(path);
                }
                return result;
            }
            // In other layouts, checked checkboxes are gathered at any nesting depth, each
            // carrying its image path in its tag.
            foreach (Control control in mainImagePanel.Controls)
            {
                CollectCheckedImageTags(control, result);
            }
            return result;
        }

        private static void CollectCheckedImageTags(Control control, List<string> result)
        {
            if (control == null || result == null) return;
            CheckBox checkBox = control as CheckBox;
            if (checkBox != null && checkBox.Checked && checkBox.Tag is string) result.Add((string)checkBox.Tag);
            foreach (Control child in control.Controls)
            {
                CollectCheckedImageTags(child, result);
            }
        }

        private List<string> GetSelectedSellingPoints()
        {
            List<string> result = new List<string>();
            if (sellingPointPanel == null)
            {
                if (currentProduct != null) result.AddRange(currentProduct.SellingPoints);
                return result;
            }
            // In template mode with no chip highlighted, every non-blank product point is returned.
            if (Equals(sellingPointPanel.Tag, "template") && currentProduct != null
                && !sellingPointPanel.Controls.OfType<Button>().Any(b => b.Tag is MaterialChipState s && s.Selected && string.Equals(s.Kind, "selling-point", StringComparison.OrdinalIgnoreCase)))
            {
                result.AddRange(System.Linq.Enumerable.Where(currentProduct.SellingPoints, delegate(string point) { return !string.IsNullOrWhiteSpace(point); }));
                return result;
            }
            foreach (Control control in sellingPointPanel.Controls)
            {
                Button chip = control as Button;
                MaterialChipState state = chip == null ? null : chip.Tag as MaterialChipState;
                if (chip == null || state == null || !state.Selected || !string.Equals(state.Kind, "selling-point", StringComparison.OrdinalIgnoreCase)) continue;
                // The stored value is preferred over the button text, since displayed text may
                // differ from the underlying point.
                result.Add(string.IsNullOrWhiteSpace(state.Value) ? chip.Text : state.Value);
            }
            // When no chip is selected, the product's points stand in, so callers only get an
            // empty list when the product has none.
            if (result.Count == 0 && currentProduct != null)
            {
                if (Equals(sellingPointPanel.Tag, "template"))
                {
                    string first = null;
                    foreach (string point in currentProduct.SellingPoints)
                    {
                        first = point;
                        break;
                    }
                    if (!string.IsNullOrWhiteSpace(first)) result.Add(first);
                }
                else result.AddRange(currentProduct.SellingPoints);
            }
            return result;
        }

        private string[] SelectProductAnalysisImages(MaterialGeneratorForm.MaterialProduct product)
        {
            if (product == null || product.Images == null) return new string[0];
            // Images are cleaned before any scoring: blank or missing paths are dropped and
            // duplicates are removed ignoring case. At most the first five survivors are kept, so
            // later photos in the list are never considered.
            List<string> validImages = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(product.Images, path => !string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path)), System.StringComparer.OrdinalIgnoreCase), 5));
            // With zero or one usable image there is nothing to choose between, so the list is
            // returned as is.
            if (validImages.Count <= 1) return validImages.ToArray();

            // Products judged complex get three analysis images and the rest get two. The count
            // can never exceed the number of usable images; for example, two valid images with a
            // complex product still yields two.
            int analysisCount = IsComplexProductForAnalysis(product, validImages.Count) ? 3 : 2;
            analysisCount = Math.Min(analysisCount, validImages.Count);
            List<string> selected = new List<string>();
            // The primary reference image seeds the selection only if it survived the filtering
            // above. Otherwise the first valid image is used as the seed, so the selection always
            // starts with exactly one image.
            int primaryIndex = ResolvePrimaryReferenceIndex(product);
            if (primaryIndex >= 0 && primaryIndex < product.Images.Count)
            {
                string primaryImage = product.Images[primaryIndex];
                if (!string.IsNullOrWhiteSpace(primaryImage) && System.Linq.Enumerable.Contains(validImages, primaryImage, System.StringComparer.OrdinalIgnoreCase))
                    selected.Add(primaryImage);
            }
            if (selected.Count == 0) selected.Add(validImages[0]);

            Dictionary<string, double[]> signatures = new Dictionary<string, double[]>(System.StringComparer.OrdinalIgnoreCase);
            // Signatures are computed once per path. An unreadable image stores null rather than
            // throwing, and its distance then counts as 0.
            foreach (string path in validImages) signatures[path] = BuildAnalysisImageSignature(path);

            // This is a greedy farthest-point pick. Each round adds the unchosen image whose
            // nearest already-chosen image is most different, so the photos sent for analysis
            // cover distinct views.
            while (selected.Count < analysisCount)
            {
                string best = null;
                double bestScore = double.MinValue;
                foreach (string candidate in validImages.Where(path => !selected.Contains(path, System.StringComparer.OrdinalIgnoreCase)))
                {
                    int candidateIndex = validImages.FindIndex(path => string.Equals(path, candidate, StringComparison.OrdinalIgnoreCase));
                    List<double> distances = new List<double>();
                    foreach (string chosen in selected)
                    {
                        double[] left;
                        double[] right;
                        if (signatures.TryGetValue(candidate, out left) && signatures.TryGetValue(chosen, out right) && left != null && right != null)
                            distances.Add(AnalysisImageSignatureDistance(left, right));
                    }
                    // If no distance could be computed (null signatures), the candidate scores 0
                    // on appearance and can only win through the position bonus.
                    double minDistance = distances.Count == 0 ? 0 : System.Linq.Enumerable.Min(distances);
                    // The position bonus is the smallest index gap to any chosen image, normalised
                    // by the span of the list. For example, with 5 valid images and chosen index
                    // 0, candidate index 4 gives 4/4 = 1 and candidate index 1 gives 0.25.
                    double positioningBonus = System.Linq.Enumerable.Min(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(selected, delegate(string chosen) { return Math.Abs(candidateIndex - validImages.FindIndex(path => string.Equals(path, chosen, StringComparison.OrdinalIgnoreCase))); }), 0)) / (double)Math.Max(1, validImages.Count - 1);
                    // The bonus is weighted by 0.02, so it only breaks near-ties. Distances of
                    // 0.100 and 0.110 can swap order only when the bonus gap exceeds 0.5.
                    double score = minDistance + positioningBonus * 0.02;
                    // Candidates are strict improvements only, so on equal scores the earlier
                    // image in the list wins.
                    if (best == null || score > bestScore)
                    {
                        best = candidate;
                        bestScore = score;
                    }
                }
                // Stops when no unchosen candidate is left, which keeps the loop from spinning if
                // the target exceeds what is available.
                if (string.IsNullOrWhiteSpace(best)) break;
                selected.Add(best);
            }
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(selected, analysisCount));
        }

        private static bool IsComplexProductForAnalysis(MaterialGeneratorForm.MaterialProduct product, int validImageCount)
        {
            if (product == null || validImageCount < 3) return false;
            string category = DetectFastCategory(product, null);
            if (string.Equals(category, "bathroom_hardware", StringComparison.OrdinalIgnoreCase)
                || string.Equals(category, "home_storage", StringComparison.OrdinalIgnoreCase))
                return true;
            string haystack = string.Join(" ", new[] { product.Name ?? string.Empty, product.CategoryKey ?? string.Empty }).ToLowerInvariant();
            return ContainsAny(haystack, new[] { "套装", "组合", "组合装", "多件", "多款", "多色", "双款", "礼盒", "整箱", "多口味", "多规格", "配件", "组件", "可拆", "拆卸", "折叠", "旋转", "多层", "多功能", "安装", "接口", "结构", "过滤", "滤芯", "置物架", "收纳架", "水龙头", "花洒", "茶具", "餐具", "服装", "童装", "连衣裙", "外套", "上衣", "裤", "裙", "数码", "电器" });
        }

        /// <summary>
        /// Builds a colour fingerprint by shrinking the image to 8×8 and reading RGB. That gives
        /// 8×8×3 = 192 values, each in the range 0..1.
        /// </summary>
        private static double[] BuildAnalysisImageSignature(string imagePath)
        {
            try
            {
                using (Image image = Image.FromFile(imagePath))
                using (Bitmap small = new Bitmap(8, 8))
                {
                    using (Graphics graphics = Graphics.FromImage(small))
                    {
                        // The white fill means transparent regions compare as white rather than
                        // black.
                        graphics.Clear(Color.White);
                        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        graphics.DrawImage(image, new Rectangle(0, 0, small.Width, small.Height));
                    }
                    double[] values = new double[small.Width * small.Height * 3];
                    int offset = 0;
                    for (int y = 0; y < small.Height; y++)
                    {
                        for (int x = 0; x < small.Width; x++)
                        {
                            Color color = small.GetPixel(x, y);
                            values[offset++] = color.R / 255.0;
                            values[offset++] = color.G / 255.0;
                            values[offset++] = color.B / 255.0;
                        }
                    }
                    return values;
                }
            }
            catch
            {
                // Any load or decode failure yields null, and callers treat null as "no signature"
                // rather than an error.
                return null;
            }
        }

        private static double AnalysisImageSignatureDistance(double[] left, double[] right)
        {
            // Null, empty or mismatched signatures report a distance of 0, which makes such pairs
            // look identical instead of failing.
            if (left == null || right == null || left.Length == 0 || left.Length != right.Length) return 0;
            double sum = 0;
            for (int i = 0; i < left.Length; i++)
            {
                double delta = left[i] - right[i];
                sum += delta * delta;
            }
            // This is the root-mean-square channel difference, so the result stays within 0..1.
            // Pure white against pure black gives 1.
            return Math.Sqrt(sum / left.Length);
        }

#if false // foreign fragment (another object model), nothing calls it
        private async Task<bool> GenerateProductCopywriting(Button trigger)
        {
            string[] images = SelectProductAnalysisImages(currentProduct);
            // Analysis needs at least one local image file; URLs alone cannot be analysed.
            if (images.Length == 0)
            {
                MessageBox.Show(this, "当前没有本地商品图片，无法 AI 识图提炼卖点。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            string oldText = trigger == null ? null : trigger.Text;
            bool oldEnabled = trigger != null && trigger.Enabled;
            if (trigger != null)
            {
                trigger.Enabled = false;
                trigger.Text = "分析中";
                // Pumps messages so the disabled state and the "analysing" text are painted before
                // the long-running request starts.
                Application.DoEvents();
            }

            try
            {
                // The request runs off the UI thread. The placeholder prompt text counts as empty
                // and is replaced with a default goal.
                string json = await System.Threading.Tasks.Task.Run(() => PostCopywritingRequest(
                    currentProduct == null ? null : currentProduct.ProductId,
                    currentProduct == null ? null : currentProduct.Name,
                    currentProduct == null ? null : currentProduct.SourceUrl,
                    images,
                    string.IsNullOrWhiteSpace(CampaignGoalText.Text) || string.Equals(CampaignGoalText.Text, "想卖给谁、当前特价和流量方向", StringComparison.Ordinal) ? "提炼适合千川素材图和首屏文案的商品理解" : CampaignGoalText.Text));
                List<string> generated = ParseGeneratedCopywriting(json);
                if (generated.Count > 0)
                {
                    // AI points replace the product's card list before they are applied to the
                    // form.
                    if (currentProduct != null) currentProduct.AiSellingPointCards = generated;
                    ApplyGeneratedSellingPoints(generated, false);
                    // Only non-blank points count toward success, so a reply made entirely of
                    // blank entries ends as a failure with a retry hint.
                    int usableCount = 0;
                    foreach (string point in generated)
                    {
                        if (!string.IsNullOrWhiteSpace(point)) usableCount++;
                    }
                    if (ProductProfilePanel != null) ProductProfilePanel.Visible = true;
                    UpdateMaterialEntryTutorial(false);
                    UpdateTemplateSummary();

                    string savedName = null;
                    string saveMessage = null;
                    // The confirmation save callback runs first. Its failure message feeds the
                    // decision below about saving the analysis as a new product.
                    if (CreativePlanNeedsConfirmation(currentProduct) && saveConfirmedProductCallback != null)
                    {
                        var result = saveConfirmedProductCallback(currentProduct);
                        if (result != null && !result.Ok && !string.IsNullOrWhiteSpace(result.Message))
                            saveMessage = result.Message;
                    }
                    // Only top-level products (parent id 0) with unconfirmed plans are saved
                    // automatically.
                    if (currentProduct.ParentProductId == 0
                        && CreativePlanNeedsConfirmation(currentProduct)
                        && ProductLifecycle.ShouldSaveAnalysisAsProduct(currentProduct, saveMessage))
                    {
                        AppLogger.Info("自动保存商品档案，因为这是一个仍有未确认内容的全新商品。 id=" + currentProduct.ProductId
                            + "，标题=" + (currentProduct.Name ?? string.Empty)
                            + "，来源=" + (currentProduct.SourceUrl ?? string.Empty));
                        SaveCurrentProductFromForm(false, out savedName);
                        if (!string.IsNullOrWhiteSpace(savedName))
                        {
                            LoadSavedProductTemplates();
                            UpdateTemplateSummary();
                        }
                    }
                    else
                    {
                        UpdateTemplateSummary();
                    }

                    if (usableCount > 0)
                    {
                        SetProductAnalysisStatus(
                            savedName == null
                                ? "AI 识图完成：已生成 " + usableCount + " 个图片创意方案。"
                                : "已保存到 " + savedName + "：已生成 " + usableCount + " 个图片创意方案。",
                            false);
                        return true;
                    }

                    SetProductAnalysisStatus(
                        savedName == null
                            ? "AI 识图返回空白卖点，已保留当前标题和产品图；请重试提炼。"
                            : "AI 识图返回空白卖点，已保存当前标题和产品图；请重试提炼。",
                        true);
                    return false;
                }

                SetProductAnalysisStatus("AI 未返回可用卖点，可稍后重试。", true);
            }
            catch (Exception ex)
            {
                AppLogger.Info("AI 卖点提炼失败：" + ex.Message);
                SetProductAnalysisStatus("AI 识图失败：" + ex.Message, true);
            }
            finally
            {
                // The trigger is always restored to its earlier text and enabled state, whether
                // the request succeeded, returned nothing or threw.
                if (trigger != null)
                {
                    trigger.Text = oldText;
                    trigger.Enabled = oldEnabled;
                }
            }
            return false;
        }
#endif

        private string PostCopywritingRequest(string productId, string productName, string sourceUrl, string[] imagePaths, string campaignGoal)
        {
            return aiService.RequestProductAnalysisJson(
                productId,
                productName,
                sourceUrl,
                imagePaths,
                "千川电商消费者",
                campaignGoal,
                180000,
                System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Only entries inside a "selling_points" array that have a non-blank title are kept. Copy
        /// text, when present, follows the title after a CRLF.
        /// </summary>
        private static List<string> ParseGeneratedCopywriting(string json)
        {
            List<string> result = new List<string>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null) return result;
            object rawPoints;
            if (!root.TryGetValue("selling_points", out rawPoints)) return result;
            object[] items = rawPoints as object[];
            if (items == null) return result;
            foreach (object item in items)
            {
                Dictionary<string, object> dict = item as Dictionary<string, object>;
                if (dict == null) continue;
                object rawTitle;
                object rawCopy;
                string title = dict.TryGetValue("title", out rawTitle) && rawTitle != null ? Convert.ToString(rawTitle, System.Globalization.CultureInfo.InvariantCulture).Trim() : string.Empty;
                string copy = dict.TryGetValue("copy", out rawCopy) && rawCopy != null ? Convert.ToString(rawCopy, System.Globalization.CultureInfo.InvariantCulture).Trim() : string.Empty;
                if (!string.IsNullOrWhiteSpace(title))
                    result.Add(string.IsNullOrWhiteSpace(copy) ? title : title + "\r\n" + copy);
            }
            return result;
        }
    }
}
