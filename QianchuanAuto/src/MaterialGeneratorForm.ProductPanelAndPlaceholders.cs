/*
 * Builds the product card of the material generator form and manages the grey placeholder text in
 * its search box and instruction box. BuildProductPanel stacks a shop selector, a drag handle, two
 * status tabs, a search row, a sort list, a product grid and a footer in a seven-row table, and
 * stores the interactive controls in fields shared with the rest of the form. The placeholder
 * helpers rely on the searchBoxShowingPlaceholder and instructionBoxShowingPlaceholder flags.
 * While a flag is true, the box's Text holds the placeholder string, so readers must check the
 * flag rather than the text. The search placeholder comes back when the box is left, on MouseDown
 * over a control bound through BindSearchPlaceholderRestoreOnOutsideClick, or from a raw mouse
 * message's window handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Assigns searchBox, sortBox, productGrid, the tab buttons and productCountLabel. The
        /// placeholder helpers below return early while searchBox is null, so they do nothing until
        /// this has run.
        /// </summary>
        private Control BuildProductPanel()
        {
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 14,
                Padding = new Padding(18),
                Margin = new Padding(0, 0, 14, 0)
            };
            TableLayoutPanel tl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 7,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // The first two row styles are kept in fields so other code can change their heights
            // after layout. The handle row starts at zero height and takes no space until changed.
            productSelectorRowStyle = new RowStyle(SizeType.Absolute, 112);
            tl.RowStyles.Add(productSelectorRowStyle);
            productSelectorHandleRowStyle = new RowStyle(SizeType.Absolute, 0);
            tl.RowStyles.Add(productSelectorHandleRowStyle);
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            // Only the grid row is percent-sized, so it takes all the height left after the fixed
            // rows: 112 + 0 + 52 + 52 + 54 + 56 = 326 pixels, inside the card's 18-pixel padding.
            tl.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            card.Controls.Add(tl);

            tl.Controls.Add(CreateShopSelectorPanel(), 0, 0);
            tl.Controls.Add(CreateMaterialDragHandle(MaterialDragTarget.ShopSelectorHeight, false), 0, 1);
            TableLayoutPanel tabs = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // The sold tab starts selected. Each tab passes its status key, "selling" or
            // "warehouse", to SwitchProductStatus.
            soldButton = CreateTabButton("售卖中商品", true);
            warehouseButton = CreateTabButton("仓库中商品", false);
            soldButton.Click += delegate { SwitchProductStatus("selling", true); };
            warehouseButton.Click += delegate { SwitchProductStatus("warehouse", true); };
            tabs.Controls.Add(soldButton, 0, 0);
            tabs.Controls.Add(warehouseButton, 1, 0);
            tl.Controls.Add(tabs, 0, 2);
            TableLayoutPanel searchRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            searchBox = new TextBox { Dock = DockStyle.Fill, Font = AppTheme.Font(10F, FontStyle.Regular), ForeColor = AppTheme.Text };
            AppTheme.StyleTextBox(searchBox);
            // The font is set again after StyleTextBox, so this size wins over whatever the
            // styling applied. SetSearchPlaceholder below then replaces it once more.
            searchBox.Font = AppTheme.Font(10F, FontStyle.Regular);
            searchBox.Enter += delegate { ClearSearchPlaceholder(); };
            searchBox.Leave += delegate { RestoreSearchPlaceholderIfEmpty(); };
            // TextChanged also fires when code writes the placeholder.
            // HandleMaterialSearchTextChanged uses the flag to tell that apart from user input.
            searchBox.TextChanged += delegate { HandleMaterialSearchTextChanged(); };
            // Runs after the handlers are attached, so writing the placeholder raises TextChanged.
            // The flag is already true and the text equals the placeholder, so no refresh starts.
            SetSearchPlaceholder();
            Button search = CreateActionButton("搜索");
            search.Click += delegate { ResetProductPageAndRefresh(); };
            searchRow.Controls.Add(searchBox, 0, 0);
            searchRow.Controls.Add(search, 1, 0);
            tl.Controls.Add(searchRow, 0, 3);
            sortBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 8, 0, 0) };
            sortBox.Items.AddRange(new object[] { "按更新时间排序", "按销量排序", "按库存排序", "按商品ID排序" });
            // The index is set before the handler is attached, so the initial selection does not
            // trigger a refresh.
            sortBox.SelectedIndex = 0;
            AppTheme.StyleComboBox(sortBox);
            sortBox.SelectedIndexChanged += delegate { ResetProductPageAndRefresh(); };
            tl.Controls.Add(sortBox, 0, 4);
            productGrid = new DataGridView();
            productGrid.Dock = DockStyle.Fill;
            productGrid.AllowUserToAddRows = false;
            productGrid.AllowUserToDeleteRows = false;
            productGrid.AllowUserToResizeRows = false;
            productGrid.ReadOnly = true;
            productGrid.MultiSelect = false;
            productGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            productGrid.RowHeadersVisible = false;
            productGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            productGrid.BackgroundColor = AppTheme.Panel;
            productGrid.BorderStyle = BorderStyle.None;
            productGrid.RowTemplate.Height = 92;
            AppTheme.StyleGrid(productGrid);
            // The row height is set again after StyleGrid so the 92-pixel rows survive any
            // template change the styling makes.
            productGrid.RowTemplate.Height = 92;
            productGrid.ColumnHeadersHeight = 38;
            productGrid.DefaultCellStyle.Font = MaterialFont(10F, FontStyle.Regular);
            productGrid.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            productGrid.ColumnHeadersDefaultCellStyle.Font = MaterialFont(10F, FontStyle.Bold);
            productGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 245, 255);
            productGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(228, 238, 255);
            productGrid.AlternatingRowsDefaultCellStyle.BackColor = Color.White;
            // Both events call SelectGridProduct: clicking an already selected row still runs it,
            // and so does a selection change made from code.
            productGrid.CellClick += delegate { SelectGridProduct(); };
            productGrid.SelectionChanged += delegate { SelectGridProduct(); };
            productGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "序号", Width = 64, MinimumWidth = 64, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
            productGrid.Columns.Add(new DataGridViewImageColumn { HeaderText = "图", Width = 96, MinimumWidth = 96, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, ImageLayout = DataGridViewImageCellLayout.Zoom });
            // Only this column fills the spare width. The number and image columns stay fixed at
            // 64 and 96 pixels.
            productGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "商品信息", MinimumWidth = 260, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            tl.Controls.Add(productGrid, 0, 5);
            TableLayoutPanel footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                BackColor = AppTheme.Panel,
                Padding = new Padding(0, 8, 0, 8)
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 46));
            productCountLabel = new Label
            {
                Text = "共 0 条",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialFont(10F, FontStyle.Regular),
                Padding = new Padding(4, 0, 0, 0)
            };
            footer.Controls.Add(productCountLabel, 0, 0);
            // The "1" and ">" page buttons get no Click handler here.
            footer.Controls.Add(CreateSmallPageButton("1", true), 1, 0);
            footer.Controls.Add(CreateSmallPageButton(">", false), 2, 0);
            tl.Controls.Add(footer, 0, 6);

            return card;
        }

        /// <summary>
        /// The flag is set before Text is written, so the TextChanged this raises sees placeholder
        /// state and does not refresh the products.
        /// </summary>
        private void SetSearchPlaceholder()
        {
            if (searchBox == null) return;
            searchBoxShowingPlaceholder = true;
            searchBox.ForeColor = Color.FromArgb(148, 163, 184);
            searchBox.Font = MaterialWeightedFont(CurrentSearchFontSize(), 400);
            searchBox.Text = SearchPlaceholderText;
        }

        /// <summary>
        /// The flag is true but the text differs from the placeholder when the text changed while
        /// the placeholder was shown without Enter clearing it. For example, placeholder replaced
        /// by "a": the flag drops to false, normal colour returns, and the refresh below runs.
        /// </summary>
        private void HandleMaterialSearchTextChanged()
        {
            if (searchBox == null) return;
            if (searchBoxShowingPlaceholder && !string.Equals(searchBox.Text, SearchPlaceholderText, StringComparison.Ordinal))
            {
                searchBoxShowingPlaceholder = false;
                searchBox.ForeColor = AppTheme.Text;
                searchBox.Font = MaterialWeightedFont(CurrentSearchFontSize(), 400);
            }
            if (!searchBoxShowingPlaceholder) ResetProductPageAndRefresh();
        }

        /// <summary>
        /// The flag is cleared before Text is emptied. The resulting TextChanged therefore takes
        /// the non-placeholder path and calls ResetProductPageAndRefresh with an empty query, so
        /// entering the box starts a refresh.
        /// </summary>
        private void ClearSearchPlaceholder()
        {
            if (searchBox == null || !searchBoxShowingPlaceholder) return;
            searchBoxShowingPlaceholder = false;
            searchBox.Text = string.Empty;
            searchBox.ForeColor = AppTheme.Text;
            searchBox.Font = MaterialWeightedFont(CurrentSearchFontSize(), 400);
        }

        /// <summary>
        /// Whitespace counts as empty, so a box holding only "   " gets the placeholder back.
        /// </summary>
        private void RestoreSearchPlaceholderIfEmpty()
        {
            if (searchBox == null) return;
            if (!searchBoxShowingPlaceholder && string.IsNullOrWhiteSpace(searchBox.Text)) SetSearchPlaceholder();
        }

        /// <summary>
        /// Walks the whole control subtree recursively. The search box and its direct parent get no
        /// handler, but their children are still visited. Each call adds another handler, so
        /// binding the same tree twice runs the restore twice per click; the second run returns at
        /// once because the flag is then true.
        /// </summary>
        private void BindSearchPlaceholderRestoreOnOutsideClick(Control control)
        {
            if (searchBox == null) return;
            if (control == null) return;
            if (!ReferenceEquals(control, searchBox) && !ReferenceEquals(control, searchBox.Parent))
            {
                control.MouseDown += delegate { RestoreSearchPlaceholderFromOutsideClick(); };
            }
            foreach (Control child in control.Controls)
            {
                BindSearchPlaceholderRestoreOnOutsideClick(child);
            }
        }

        /// <summary>
        /// Restores only when the box is out of placeholder state and holds nothing but whitespace.
        /// </summary>
        private void RestoreSearchPlaceholderFromOutsideClick()
        {
            if (searchBox == null || searchBoxShowingPlaceholder) return;
            if (string.IsNullOrWhiteSpace(searchBox.Text)) SetSearchPlaceholder();
        }

        /// <summary>
        /// Handles a window handle from a mouse message rather than a control event, so it also
        /// covers controls never passed to the binding method.
        /// </summary>
        private void RestoreSearchPlaceholderForOutsideMouseMessage(IntPtr hwnd)
        {
            if (searchBox == null || searchBoxShowingPlaceholder) return;
            if (!string.IsNullOrWhiteSpace(searchBox.Text)) return;
            // FromChildHandle is tried first and FromHandle is the fallback. If neither finds a
            // control, the checks below are skipped and the placeholder is restored.
            Control clicked = Control.FromChildHandle(hwnd);
            if (clicked == null) clicked = Control.FromHandle(hwnd);
            if (clicked != null)
            {
                if (ReferenceEquals(clicked, searchBox) || ReferenceEquals(clicked, searchBox.Parent)) return;
                // Contains matches any descendant of the search row, so clicking the search button
                // beside the box keeps the user's empty, unplaceholdered state.
                if (searchBox.Parent != null && searchBox.Parent.Contains(clicked)) return;
            }
            SetSearchPlaceholder();
        }

        /// <summary>
        /// A Tag equal to the string "template" selects the template size. Equals compares string
        /// values here, and any other tag, or none, uses uiSettings.SearchFontSize.
        /// </summary>
        private float CurrentSearchFontSize()
        {
            if (searchBox == null || !Equals(searchBox.Tag, "template")) return uiSettings.SearchFontSize;
            return TemplateSearchFontSize();
        }

        private float TemplateSearchFontSize()
        {
            return MaterialControlTypeSize();
        }

        /// <summary>
        /// As with the search box, the flag is set before the placeholder text is written, then the
        /// counter is refreshed so it shows 0/300.
        /// </summary>
        private void SetInstructionPlaceholder()
        {
            if (instructionBox == null) return;
            instructionBoxShowingPlaceholder = true;
            instructionBox.ForeColor = Color.FromArgb(148, 163, 184);
            instructionBox.Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400);
            instructionBox.Text = InstructionPlaceholderText;
            UpdateInstructionCharacterCount();
        }

        /// <summary>
        /// After the flag is cleared, Text is emptied. The counter then reads the real, empty
        /// length, not the placeholder.
        /// </summary>
        private void ClearInstructionPlaceholder()
        {
            if (instructionBox == null || !instructionBoxShowingPlaceholder) return;
            instructionBoxShowingPlaceholder = false;
            instructionBox.Text = string.Empty;
            instructionBox.ForeColor = AppTheme.Text;
            instructionBox.Font = MaterialWeightedFont(MaterialBodyTypeSize(), 400);
            UpdateInstructionCharacterCount();
        }

        private void RestoreInstructionPlaceholderIfEmpty()
        {
            if (instructionBox == null) return;
            if (!instructionBoxShowingPlaceholder && string.IsNullOrWhiteSpace(instructionBox.Text)) SetInstructionPlaceholder();
        }

        /// <summary>
        /// Returns empty while the placeholder is shown, so the placeholder string never passes
        /// through as an instruction. Real text is trimmed.
        /// </summary>
        private string CurrentInstructionText()
        {
            if (instructionBox == null || instructionBoxShowingPlaceholder) return string.Empty;
            return (instructionBox.Text ?? string.Empty).Trim();
        }

        /// <summary>
        /// Counts the untrimmed TextLength, so spaces count too; "  ab" shows "4/300". The 300 is
        /// only displayed here, and nothing in this code enforces it.
        /// </summary>
        private void UpdateInstructionCharacterCount()
        {
            if (instructionCountLabel == null) return;
            int length = instructionBox == null || instructionBoxShowingPlaceholder ? 0 : instructionBox.TextLength;
            instructionCountLabel.Text = length.ToString(CultureInfo.InvariantCulture) + "/300";
        }

        /// <summary>
        /// Builds the shop card used as row 0 of the product panel: a 42-pixel label row above a
        /// shop combo box that fills the rest.
        /// </summary>
        private Control CreateShopSelectorPanel()
        {
            CardPanel panel = new CardPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(241, 247, 255),
                BorderColor = Color.FromArgb(177, 207, 255),
                Radius = 11,
                Shadow = false,
                Padding = new Padding(8, 10, 12, 10),
                Margin = new Padding(0, 0, 0, 8)
            };
            TableLayoutPanel content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = panel.BackColor,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.Controls.Add(content);
            Panel labelHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = panel.BackColor,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // The label is placed by Location inside labelHost, not docked. The top, bottom and
            // left anchors let its height follow the host while its width stays 190.
            shopSelectorLabel = new Label
            {
                Text = "选择店铺",
                AutoSize = false,
                Dock = DockStyle.None,
                Location = new Point(0, 1),
                Size = new Size(190, 39),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = AppTheme.PrimaryDark,
                BackColor = panel.BackColor,
                Font = AppTheme.Font(11.2F, FontStyle.Bold),
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                UseCompatibleTextRendering = true
            };
            labelHost.Controls.Add(shopSelectorLabel);
            content.Controls.Add(labelHost, 0, 0);
            shopBox = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                IntegralHeight = false,
                DropDownHeight = 260,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(10F, FontStyle.Bold),
                Margin = new Padding(4, 2, 0, 0)
            };
            shopBox.Items.AddRange(new object[] { "示例小店", "演示店铺 A", "演示店铺 B" });
            // The first shop is selected before the handler is attached, so startup does not
            // refresh or reselect.
            shopBox.SelectedIndex = 0;
            AppTheme.StyleComboBox(shopBox);
            // The bold font is reapplied after StyleComboBox so the styling does not replace it.
            shopBox.Font = AppTheme.Font(10F, FontStyle.Bold);
            shopBox.SelectedIndexChanged += delegate
            {
                // A shop change resets the page and refreshes first, then asks SelectFirstProduct
                // to pick a row.
                ResetProductPageAndRefresh();
                SelectFirstProduct();
            };
            content.Controls.Add(shopBox, 0, 1);
            return panel;
        }
    }
}
