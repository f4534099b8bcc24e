using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
#region Douyin AI Graphic Modify UI

        internal sealed partial class DouyinAiGraphicCleanForm : Form
        {
            private Control CreateSectionCard(String title, String subtitle, Control content)
            {
                var card = NewCardPanel();
                card.Margin = Padding.Empty;
                card.Padding = Padding.Empty;
                var body = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = AppTheme.Panel, Margin = Padding.Empty };
                // The header takes 15.5% of the card height and the content the rest.
                body.RowStyles.Add(new RowStyle(SizeType.Percent, 15.5f));
                body.RowStyles.Add(new RowStyle(SizeType.Percent, 84.5f));
                var hasSubtitle = !String.IsNullOrWhiteSpace(subtitle);
                // The header row count must match the RowStyles added below: two rows with a
                // subtitle, one without.
                var header = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = hasSubtitle ? 2 : 1, ColumnCount = 1, BackColor = AppTheme.Panel, Padding = new Padding(28, 0, 28, 0), Margin = Padding.Empty };
                if (hasSubtitle)
                {
                    header.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
                    header.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
                    header.Controls.Add(NewLabel(title, 10.6f, FontStyle.Bold, AppTheme.Text, ContentAlignment.BottomLeft), 0, 0);
                    header.Controls.Add(NewLabel(subtitle, 7.8f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.TopLeft), 0, 1);
                }
                else
                {
                    header.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                    header.Controls.Add(NewLabel(title, 10.6f, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
                }
                body.Controls.Add(header, 0, 0);
                content.Dock = DockStyle.Fill;
                body.Controls.Add(content, 0, 1);
                card.Controls.Add(body);
                return card;
            }

            private TableLayoutPanel TwoColumns(float first, float second)
            {
                var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = AppTheme.Bg, Margin = Padding.Empty };
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, first));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, second));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                return panel;
            }

            private Control WrapInput(TextBox box)
            {
                var wrap = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3), Padding = new Padding(12, 8, 12, 7), BackColor = AppTheme.PanelAlt, BorderColor = AppTheme.Line, Radius = 7, Shadow = false };
                // The box has no border, so it takes the wrapper colour to blend into the rounded
                // frame.
                box.BackColor = wrap.BackColor;
                wrap.Controls.Add(box);
                return wrap;
            }

            private TextBox NewTextBox(string text, bool multiline)
            {
                return new TextBox
                {
                    Dock = DockStyle.Fill,
                    Text = text,
                    Multiline = multiline,
                    BorderStyle = BorderStyle.None,
                    BackColor = AppTheme.PanelAlt,
                    ForeColor = AppTheme.Text,
                    Font = AppTheme.Font(9.0f, FontStyle.Regular),
                    ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
                    AcceptsReturn = multiline
                };
            }

            private Label NewToolbarLabel(string text)
            {
                return NewLabel(text, 8.1f, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft);
            }

            private CardPanel NewCardPanel()
            {
                return new CardPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = 9, Shadow = false };
            }

            private RoundedButton NewButton(string text, bool primary)
            {
                var button = new RoundedButton { Text = text, Dock = DockStyle.Fill, Radius = S(6f), TextAlign = ContentAlignment.MiddleCenter };
                AppTheme.StyleButton(button, primary);
                // Radius is applied again after StyleButton, so the final value is S(6f) whatever
                // the styling sets.
                button.Radius = S(6f);
                button.Font = ScaledFont(9.1f, FontStyle.Bold);
                return button;
            }

            private Label NewLabel(string text, float size, FontStyle style, Color color, ContentAlignment align = ContentAlignment.MiddleLeft)
            {
                return new Label
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    TextAlign = align,
                    Font = ScaledFont(size, style),
                    ForeColor = color,
                    BackColor = Color.Transparent,
                    AutoEllipsis = !String.IsNullOrEmpty(text) && text.Length > 2
                };
            }

            private Label NewAutoLabel(string text, Color color, bool bold, int width, int height, float size)
            {
                return new Label
                {
                    Text = text,
                    Width = width,
                    Height = height,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = ScaledFont(size, bold ? FontStyle.Bold : FontStyle.Regular),
                    ForeColor = color,
                    BackColor = Color.Transparent,
                    AutoEllipsis = true
                };
            }

            private void ApplyStageState(WorkflowStageSegment button, bool active, bool completed)
            {
                button.Active = active;
                button.Completed = completed;
                button.Invalidate();
            }

            private static Image LoadRecognitionProductImage()
            {
                try
                {
                    var roots = new List<String>
                    {
                        Application.StartupPath,
                        "E:\\千川软件"
                    };
                    var parent = Directory.GetParent(Application.StartupPath);
                    if (parent != null)
                        roots.Add(parent.FullName);

                    // Roots are compared case-insensitively, so the same folder is not probed
                    // twice. The first existing file wins.
                    foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var candidate = Path.Combine(root, "qianchuan-material-mvp", "jobs", "qc_20260714_224037_9386adfa", "raw_uploads", "upload_01.png");
                        if (File.Exists(candidate))
                        {
                            using (var source = Image.FromFile(candidate))
                            {
                                // The output is always 594x465. For example, a 1200x1500 source
                                // gives a crop height of round(1200 / 1.2774) = 939, taken from
                                // the bottom: sourceY = 1500 - 939 = 561.
                                const float requestedRatio = 594f / 465f;
                                var width = source.Width;
                                var height = Math.Max(1, (int)Math.Round(width / requestedRatio));
                                var sourceX = 0;
                                var sourceY = Math.Max(0, source.Height - height);

                                // If a wider image appears, retain its centre
                                // instead of stretching the main stage.
                                if (height > source.Height)
                                {
                                    // For example, a 1200x800 source keeps height 800 and gets
                                    // width round(800 * 1.2774) = 1022, centred at sourceX = 89.
                                    height = source.Height;
                                    width = Math.Max(1, (int)Math.Round(height * requestedRatio));
                                    sourceX = Math.Max(0, (source.Width - width) / 2);
                                    sourceY = 0;
                                }

                                var bitmap = new Bitmap(594, 465);
                                using (var graphics = Graphics.FromImage(bitmap))
                                {
                                    graphics.CompositingQuality = CompositingQuality.HighQuality;
                                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                    graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                    graphics.SmoothingMode = SmoothingMode.HighQuality;
                                    graphics.DrawImage(
                                        source,
                                        new Rectangle(0, 0, 594, 465),
                                        new Rectangle(sourceX, sourceY, width, height),
                                        GraphicsUnit.Pixel);

                                    // Cover the upper-left stage with a plain background
                                    // and blend its edges into the product shot.
                                    var fill = Color.FromArgb(255, 250, 242, 245);
                                    // Solid block 286x68 at the top left, then a 90px horizontal
                                    // fade to transparent, then a 42px vertical fade under the
                                    // 376px-wide band. The order matters because later fills draw
                                    // over earlier ones.
                                    using (var patch = new SolidBrush(fill))
                                        graphics.FillRectangle(patch, new Rectangle(0, 0, 286, 68));
                                    using (var bridge = new LinearGradientBrush(new Rectangle(286, 0, 90, 68), fill, Color.FromArgb(0, fill), LinearGradientMode.Horizontal))
                                        graphics.FillRectangle(bridge, new Rectangle(286, 0, 90, 68));
                                    using (var blend = new LinearGradientBrush(new Rectangle(0, 68, 376, 42), fill, Color.FromArgb(0, fill), LinearGradientMode.Vertical))
                                        graphics.FillRectangle(blend, new Rectangle(0, 68, 376, 42));
                                }

                                return bitmap;
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "QianchuanAuto.cs:91329 DouyinAiGraphicCleanForm.LoadRecognitionProductImage");
                }
                return null;
            }

            private static Image LoadTargetRecentThumbnailImage()
            {
                try
                {
                    var roots = new List<String>
                    {
                        Application.StartupPath,
                        "E:\\千川软件"
                    };
                    var parent = Directory.GetParent(Application.StartupPath);
                    if (parent != null)
                        roots.Add(parent.FullName);
                    foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var candidate = Path.Combine(root, "data", "douyin-ai-target-reference.png");
                        if (!File.Exists(candidate))
                            continue;
                        using (var target = Image.FromFile(candidate))
                        {
                            // The size check guarantees the crop fits: 267+99 = 366 and 280+109 =
                            // 389. The crop is drawn at twice its size.
                            if (target.Width < 366 || target.Height < 389)
                                continue;
                            var crop = new Rectangle(267, 280, 99, 109);
                            var bitmap = new Bitmap(198, 218);
                            using (var graphics = Graphics.FromImage(bitmap))
                            {
                                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                graphics.DrawImage(target, new Rectangle(0, 0, bitmap.Width, bitmap.Height), crop, GraphicsUnit.Pixel);
                            }

                            return bitmap;
                        }
                    }
                }
                catch (Exception error)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "QianchuanAuto.cs:91361 DouyinAiGraphicCleanForm.LoadTargetRecentThumbnailImage");
                }
                return null;
            }

            private static Image LoadTargetProductPortraitImage()
            {
                try
                {
                    var roots = new List<String>
                    {
                        Application.StartupPath,
                        "E:\\千川软件"
                    };
                    var parent = Directory.GetParent(Application.StartupPath);
                    if (parent != null)
                        roots.Add(parent.FullName);
                    foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var candidate = Path.Combine(root, "data", "douyin-ai-target-reference.png");
                        if (!File.Exists(candidate))
                            continue;
                        using (var target = Image.FromFile(candidate))
                        {
                            // The crop needs 613+182 = 795 by 488+304 = 792 pixels and is drawn at
                            // twice its size. A smaller file is skipped in favour of the next
                            // root.
                            if (target.Width < 795 || target.Height < 792)
                                continue;
                            var crop = new Rectangle(613, 488, 182, 304);
                            var bitmap = new Bitmap(364, 608);
                            using (var graphics = Graphics.FromImage(bitmap))
                            {
                                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                graphics.DrawImage(target, new Rectangle(0, 0, bitmap.Width, bitmap.Height), crop, GraphicsUnit.Pixel);
                            }
                            return bitmap;
                        }
                    }
                }
                catch (Exception error)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "QianchuanAuto.cs:91393 DouyinAiGraphicCleanForm.LoadTargetProductPortraitImage");
                }
                return null;
            }

            private static Image CreateProductPortraitImage(Image source)
            {
                if (source == null)
                    return null;

                try
                {
                    // Crop only the central part of the sample instead of
                    // letting the ImageBox fit the entire sample.
                    var cropX = Math.Max(0, (int)(source.Width * 0.255f));
                    var cropY = Math.Max(0, (int)(source.Height * 0.125f));
                    var cropWidth = Math.Min(source.Width - cropX, Math.Max(1, (int)(source.Width * 0.525f)));
                    var cropHeight = Math.Min(source.Height - cropY, Math.Max(1, (int)(source.Height * 0.875f)));
                    var portrait = new Bitmap(cropWidth, cropHeight);
                    using (var graphics = Graphics.FromImage(portrait))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.DrawImage(
                            source,
                            new Rectangle(0, 0, cropWidth, cropHeight),
                            new Rectangle(cropX, cropY, cropWidth, cropHeight),
                            GraphicsUnit.Pixel);
                    }

                        // Replace only dark (or near-neutral dark-gray) pixels in the
                        // upper-left region with a light rose tone that shifts
                        // slightly towards the bottom of that region.
                    var maxX = Math.Max(1, (int)(portrait.Width * 0.45f));
                    var maxY = Math.Max(1, (int)(portrait.Height * 0.30f));
                    for (int y = 0; y < maxY; y++)
                    {
                        for (int x = 0; x < maxX; x++)
                        {
                            var pixel = portrait.GetPixel(x, y);
                            var max = Math.Max(pixel.R, Math.Max(pixel.G, pixel.B));
                            var min = Math.Min(pixel.R, Math.Min(pixel.G, pixel.B));
                            // Grey test: channel spread under 24 and mean under 205. Either that
                            // or all channels under 82 triggers a repaint.
                            var darkNeutral = max - min < 24 && (pixel.R + pixel.G + pixel.B) / 3 < 205;
                            if (pixel.R < 82 && pixel.G < 82 && pixel.B < 82 || darkNeutral)
                            {
                                // fade runs from 0 on the first row to 1 on the last, moving the
                                // colour from (250,234,239) to (250,240,244). The Max guard avoids
                                // dividing by zero when there is only one row.
                                float fade = y / (float)Math.Max(1, maxY - 1);
                                portrait.SetPixel(x, y, Color.FromArgb(
                                    250,
                                    234 + (int)(6 * fade),
                                    239 + (int)(5 * fade)));
                            }
                        }
                    }

                    return portrait;
                }
                catch
                {
                    return null;
                }
            }

            private static Image LoadSampleProductImage()
            {
                try
                {
                    var appStart = Application.StartupPath;
                    var appParent = Directory.GetParent(appStart);
                    var roots = new List<string> { appStart };
                    if (appParent != null)
                        roots.Add(appParent.FullName);
                    // Here the parent folder is probed before the fixed fallback folder, unlike in
                    // the target-image loaders.
                    roots.Add("E:\\千川软件");
                    foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var candidate = Path.Combine(root, "qianchuan-material-mvp", "jobs", "qc_20260714_224037_9386adfa", "raw_uploads", "upload_01.png");
                        if (File.Exists(candidate))
                        {
                            using (var temp = Image.FromFile(candidate))
                            {
                                // The pixels are copied into a new Bitmap because an Image from
                                // FromFile keeps its file locked until disposed.
                                return new Bitmap(temp);
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "QianchuanAuto.cs:91456 DouyinAiGraphicCleanForm.LoadSampleProductImage");
                }
                return null;
            }

            private static Image LoadPlanProductImage()
            {
                try
                {
                    var appStart = Application.StartupPath;
                    var appParent = Directory.GetParent(appStart);
                    var roots = new List<string> { appStart };
                    if (appParent != null)
                        roots.Add(appParent.FullName);
                    roots.Add("E:\\千川软件");
                    foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var candidate = Path.Combine(root, "qianchuan-material-mvp", "jobs", "qc_20260715_004627_d94dfa17", "png", "main_001.png");
                        if (File.Exists(candidate))
                        {
                            using (var temp = Image.FromFile(candidate))
                            {
                                return new Bitmap(temp);
                            }
                        }
                    }
                }
                catch (Exception error)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "QianchuanAuto.cs:91478 DouyinAiGraphicCleanForm.LoadPlanProductImage");
                }
                return null;
            }

            /// <summary>
            /// Prefers the startup folder, then its parent, using the first one that contains
            /// qianchuan-material-mvp. Otherwise it returns the fixed fallback folder without
            /// checking that it exists.
            /// </summary>
            private static String ResolveSoftwareRoot()
            {
                var appStart = Application.StartupPath;
                if (Directory.Exists(Path.Combine(appStart, "qianchuan-material-mvp")))
                    return appStart;
                var parent = Directory.GetParent(appStart);
                if (parent != null && Directory.Exists(Path.Combine(parent.FullName, "qianchuan-material-mvp")))
                    return parent.FullName;
                return "E:\\千川软件";
            }
}
#endregion

internal sealed partial class DouyinAiGraphicCleanForm
{
    internal async Task<decimal?> WebReadGraphicDisplayPriceAsync(CancellationToken cancellation)
    {
        return await ReadGraphicDisplayPriceAsync(cancellation);
    }

    internal bool WebGraphicCatalogLoaded { get; private set; }

    /// <summary>
    /// When not in lightweight mode, the catalogue is marked loaded without loading anything. Calls
    /// made while a load is running share that task. A call after it has finished starts a fresh
    /// load.
    /// </summary>
    internal Task WebRefreshGraphicCatalogAsync()
    {
        if (!lightweightGraphicEntry)
        {
            WebGraphicCatalogLoaded = true;
            return Task.FromResult(0);
        }
        if (graphicCatalogLoading != null && !graphicCatalogLoading.IsCompleted)
            return graphicCatalogLoading;
        return graphicCatalogLoading = RefreshGraphicCatalogCoreAsync();
    }

    private async Task RefreshGraphicCatalogCoreAsync()
    {
#if false // another object model; the catalogue snapshot is read by LoadProductsAndShops (.DeliveryAndMusic.cs)
        // Reading records runs off the UI thread. The UI lists below are filled after the await,
        // on the calling context.
        var result = await Task.Run(() =>
        {
            var rows = LoadSourceRecords(NormalizePath(ResolveSoftwareRoot()));
            var shops = rows.Where(row => row != null && row.Shop != null)
                .Select(row => row.Shop.ShopName).Distinct().ToList();
            return new { Rows = rows, Shops = shops };
        });
        // The form may have closed while loading, so nothing is written to disposed controls.
        if (IsDisposed)
            return;
        SourceRecords.Clear();
        SourceRecords.AddRange(result.Rows);
        RefreshRecentRecords();
        shopButton.Items.Clear();
        // A placeholder entry keeps the shop list from being empty when no record has a shop.
        if (result.Shops.Count == 0)
            shopButton.Items.Add("暂无店铺"); else shopButton.Items.AddRange(result.Shops.Cast<object>().ToArray());
        WebGraphicCatalogLoaded = true;
#else
        var result = await Task.Run(() => LoadProductsAndShops());
        if (IsDisposed)
            return;
        graphicCatalogSnapshot = result.Item1;
        graphicShopSnapshot = result.Item2;
        WebGraphicCatalogLoaded = true;
#endif
    }

    internal Task WebPrepareDraftRecoveryAsync()
    {
        // The scan task is cached without a completion check, so it runs at most once per form.
        if (graphicDraftScan != null)
            return graphicDraftScan;
        return graphicDraftScan = ScanGraphicRecoveryAsync();
    }

    private async Task ScanGraphicRecoveryAsync()
    {
#if false // another object model; the recoverable draft is found by FindRecoverableDraftPath (.DeliveryAndMusic.cs)
        // Short delay before the scan, with a disposal check after it.
        await Task.Delay(650);
        if (IsDisposed)
            return;
        var current = currentDraftProjectDirectory;
        var changed = await Task.Run(() =>
        {
            return IsDraftProjectDirectory(current) && current !=
                Path.GetDirectoryName(GraphicDraftProjectPath(current));
        });
        if (IsDisposed || changed)
            return;
#else
        await Task.Delay(650);
        if (IsDisposed)
            return;
        string path = await Task.Run(() => FindRecoverableDraftPath());
        if (!IsDisposed)
            pendingRecoveryProjectPath = path;
#endif
    }

    private void EnsureGraphicReferenceImages()
    {
        // The flag is set before loading, so failed loads are not retried. Missing images stay
        // null.
        if (graphicReferenceImagesLoaded)
            return;
        graphicReferenceImagesLoaded = true;
        sampleProductImage = LoadSampleProductImage();
        // Each reference image falls back to a derived or shared image. The recent thumbnail and
        // recognition image may end up as the same instance as the portrait.
        productPortraitImage = LoadTargetProductPortraitImage() ?? CreateProductPortraitImage(sampleProductImage);
        recentThumbnailImage = LoadTargetRecentThumbnailImage() ?? productPortraitImage;
        recognitionProductImage = LoadRecognitionProductImage() ?? productPortraitImage ?? sampleProductImage;
        planProductImage = LoadPlanProductImage();
    }

    internal bool WebDraftMutationBlocked =>
        WebGenerationInProgress || WebGenerationPreparing || WebAnalysisInProgress || WebAtlasUploadInProgress;

    internal string WebDraftCurrentDirectory => currentDraftProjectDirectory;

    /// <summary>
    /// Size and UTC write ticks together make a cheap change marker, for example
    /// "20480:638000000000000000". A missing file gives "missing".
    /// </summary>
    internal static string GraphicDraftFileStamp(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
            return "missing";
        return file.Length.ToString(CultureInfo.InvariantCulture) + ":" +
            file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the full path, or throws InvalidOperationException if the path is outside the drafts
    /// root or if any existing entry from the path up to the root is a reparse point. The root gets
    /// exactly one trailing separator so that a sibling such as "Drafts2" cannot pass the prefix
    /// test for "Drafts".
    /// </summary>
    internal string ValidateGraphicDraftPath(string path)
    {
        var root = Path.GetFullPath(DraftProjectsRoot()).TrimEnd(Path.DirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("草稿路径无效，请刷新草稿箱。");
        var node = full;
        // Walks upward from the target, stopping once the node is shorter than the root itself.
        // Every existing level down to the root is checked, but no folder above it is.
        while (node.Length >= root.TrimEnd(Path.DirectorySeparatorChar).Length)
        {
            // Entries that do not exist yet are skipped, so a path for a file still to be written
            // can be validated.
            if ((File.Exists(node) || Directory.Exists(node)) &&
                (File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("草稿目录包含链接，请从原始保存位置打开。");
            var parent = Path.GetDirectoryName(node);
            // GetDirectoryName returns null or the same value at a drive root, which ends the walk
            // even if the length test has not.
            if (String.IsNullOrEmpty(parent) || parent == node)
                break;
            node = parent;
        }
        return full;
    }

    internal List<GraphicDraftLibraryItem> WebReadDraftLibrary(string currentDirectory)
    {
        var items = new List<GraphicDraftLibraryItem>();
        var root = DraftProjectsRoot();
        if (!Directory.Exists(root))
            return items;
        // Each draft folder is handled on its own. An IO, access or validation failure is logged
        // and that folder is left out, so one bad draft does not empty the library.
        foreach (var directory in Directory.GetDirectories(root))
        {
            try
            {
                ValidateGraphicDraftPath(directory);
                var file = Path.Combine(directory, "project.json");
                // A folder counts as a draft only if project.json or its .bak copy exists. Both
                // names are validated even when only one is present.
                if (!File.Exists(file) && !File.Exists(file + ".bak"))
                    continue;
                ValidateGraphicDraftPath(file);
                ValidateGraphicDraftPath(file + ".bak");
                var project = LoadDraftProject(file);
                var item = new GraphicDraftLibraryItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    DirectoryPath = directory,
                    ProjectPath = file,
                    Name = project != null && project.Product != null ? project.Product.Name :
                        project == null ? Path.GetFileName(directory) : project.ProjectName,
                    Shop = project != null && project.Product != null ? project.Product.ShopName : "店铺信息未读取",
                    ProductId = project != null && project.Product != null ? project.Product.Id : String.Empty,
                    Total = project == null ? 6 : Math.Max(3, Math.Min(12, project.GenerationPageCount <= 0 ? 6 : project.GenerationPageCount)),
                    RecordedCount = project == null ? 0 : project.GenerationCompletedCount,
                    HasPlan = project != null && (!String.IsNullOrEmpty(project.CreativePlanJson) || project.Status == "方案已完成"),
                    Product = project == null ? null : project.Product,
                    Error = project == null || project.Product == null ? "草稿信息无法读取，可打开文件夹检查原文件" : String.Empty,
                    IsCurrent = String.Equals(directory, currentDirectory, StringComparison.OrdinalIgnoreCase),
                    FileStamp = GraphicDraftFileStamp(file),
                    SortDate = project == null ? Directory.GetLastWriteTime(directory) : ParseDraftDate(project.UpdatedAt)
                };
                if (String.IsNullOrWhiteSpace(item.Name))
                    item.Name = "未命名商品";
                if (String.IsNullOrWhiteSpace(item.Shop))
                    item.Shop = "未命名店铺";
                // DateTime.MinValue marks a date that could not be read. Such drafts show a
                // placeholder and sort last.
                item.Updated = item.SortDate == DateTime.MinValue ? "时间未知" : item.SortDate.ToString("yyyy-MM-dd HH:mm");
                // Slot files are fixed names 01.png, 02.png and so on, up to the clamped total.
                // Each name is validated before use.
                for (var slot = 0; slot < item.Total; slot++)
                {
                    var path = ValidateGraphicDraftPath(Path.Combine(item.ImageDirectory,
                        (slot + 1).ToString("00") + ".png"));
                    var stored = project != null && project.GeneratedImageFiles != null && slot < project.GeneratedImageFiles.Count
                        ? project.GeneratedImageFiles[slot] : null;
                    // Stored paths are only an identity check for the fixed slot file.
                    if (!String.IsNullOrWhiteSpace(stored) &&
                        String.Equals(ValidateGraphicDraftPath(Path.Combine(directory, stored)),
                            path, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                        item.Slots.Add(slot);
                }
                items.Add(item);
            }
            catch (IOException error)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "DouyinAiGraphicWebHost.cs:1338 DouyinAiGraphicCleanForm.WebReadDraftLibrary");
            }
            catch (UnauthorizedAccessException error)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "DouyinAiGraphicWebHost.cs:1339 DouyinAiGraphicCleanForm.WebReadDraftLibrary");
            }
            catch (InvalidOperationException error)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "DouyinAiGraphicWebHost.cs:1340 DouyinAiGraphicCleanForm.WebReadDraftLibrary");
            }
        }
        // Newest first, by the saved UpdatedAt value or, for unreadable projects, by the folder
        // write time.
        return items.OrderByDescending(item => item.SortDate).ToList();
    }

    internal void WebFlushDraftForLibrary()
    {
        // The save is skipped with no selected product or while generation, analysis or upload is
        // running. Only a save that reports false throws.
        if (selectedSharedProduct != null && !WebDraftMutationBlocked && !SaveCurrentDraft(false, true))
            throw new IOException("当前草稿保存失败，请检查磁盘空间和文件权限后重试。");
    }
}
}
