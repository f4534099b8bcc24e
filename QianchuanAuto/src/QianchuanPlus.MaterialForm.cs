/*
 * Holds the state shared by the material generator form's methods: the current product and its
 * image selection, generated results with per-slot failures, the product list's status filter and
 * page, the identifiers of the generation being shown, and the controls those methods fill.
 * Selecting or clearing a product resets most of this state together.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        private const string SmartPlanningMode = "smart";
        private const int MaxBuiltInStyleCount = 10;
        private const int MaxMaterialImageCount = 12;
        private readonly List<string> selectedImages = new List<string>();
        private bool templatePrimaryMainImageSelected;
        private bool materialStyleSelectionVisible;
        private int expandedCreativeBriefIndex;
        private string materialInlineError;
        private readonly List<GeneratedAssetItem> generatedAssets = new List<GeneratedAssetItem>();
        /// <summary>
        /// Failed slots are keyed by slot index; the set and the detail map are always cleared
        /// together.
        /// </summary>
        private readonly HashSet<int> failedGenerationSlots = new HashSet<int>();
        private readonly Dictionary<int, QianchuanFailedSlot> failedGenerationDetails = new Dictionary<int, QianchuanFailedSlot>();
        private readonly List<ProductCardView> productCardViews = new List<ProductCardView>();
        private string productStatusFilter = "selling";
        /// <summary>
        /// Zero-based page of six product cards; a product at filtered index 13 lands on page 2.
        /// </summary>
        private int productPageIndex;
        private MaterialProduct currentProduct;
        private string displayedGenerationJobId = string.Empty;
        private string displayedGenerationShopKey = string.Empty;
        private string displayedGenerationProductId = string.Empty;
        /// <summary>
        /// Incremented whenever the selection is cleared, so its value changes with each reset.
        /// </summary>
        private int materialGenerationRestoreVersion;
        private DataGridView productGrid;
        private FlowLayoutPanel productCardPanel;
        private FlowLayoutPanel mainImagePanel;
        private FlowLayoutPanel sellingPointPanel;
        private Panel templateMainPreviewPanel;
        private FlowLayoutPanel galleryPanel;
        private Label productTitleLabel;
        private Label productMetaLabel;
        private Button downloadPackButton;
        private string downloadPackUrl;
    }
}
