/*
 * Refreshes the shared product catalog in the background, encodes upload-history previews off the
 * UI thread, and stores the generator's layout settings in a JSON file.
 * ReloadMaterialCatalogInBackground reads a snapshot on a worker thread and waits until the
 * analysis, planning and image-generation flags clear. It then applies the snapshot, repeating the
 * read if another reload was flagged meanwhile, and reports through a TaskCompletionSource whether
 * anything was applied. QueueMaterialWebPreview stops duplicate work per key with a pending set,
 * stores each result in a capped cache, then refreshes the web host. MaterialUiSettings loads,
 * version-checks, clamps and saves the layout values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm
    {
        /// <summary>
        /// Runs as async void, so the outer catch logs anything that escapes. The completion gets
        /// true only if a snapshot reached ApplyMaterialCatalogSnapshot. It gets false when a read
        /// fails, when a newer request supersedes the last pass, on an exception, or when the form
        /// is disposed.
        /// </summary>
        private async void ReloadMaterialCatalogInBackground(TaskCompletionSource<bool> completion)
        {
            try
            {
                bool applied = false;
                try
                {
                    try
                    {
                        do
                        {
                            // The short delay comes before the pending flag is cleared. If
                            // materialCatalogReloadPending is set again after this point, the
                            // snapshot read in this pass is discarded at the check below and the
                            // do-while reads again.
                            await System.Threading.Tasks.Task.Delay(80);
                            materialCatalogReloadPending = false;
                            // The catalog is read on the thread pool, so only applying it touches
                            // the form.
                            MaterialProductLoadResult result = await System.Threading.Tasks.Task.Run<MaterialProductLoadResult>(ReadMaterialCatalogSnapshot);
                            // Polls every 150 ms so the snapshot is not applied while any of these
                            // three operations is running; disposal ends the wait.
                            while (!IsDisposed && !Disposing && (materialAnalysisInProgress || materialPlanInProgress || materialImageGenerationInProgress))
                            {
                                await System.Threading.Tasks.Task.Delay(150);
                            }

                            if (IsDisposed || Disposing)
                            {
                                break;
                            }

                            if (!materialCatalogReloadPending)
                            {
                                // A null result or one not loaded from the cache leaves the
                                // current products in place, and the loop stops with applied still
                                // false.
                                if (result == null || !result.LoadedFromCache)
                                {
                                    SetStatus("共享商品库读取未完成，已保留当前商品，请稍后重试。", 0);
                                    break;
                                }

                                Stopwatch watch = Stopwatch.StartNew();
                                ApplyMaterialCatalogSnapshot(result);
                                applied = true;
                                // The sync time is marked only when the caller asked for it
                                // through materialCatalogUpdateSyncTime.
                                if (materialCatalogUpdateSyncTime)
                                {
                                    MarkMaterialProductSyncSucceeded();
                                }

                                if (!string.IsNullOrWhiteSpace(materialCatalogReloadMessage))
                                {
                                    SetStatus(materialCatalogReloadMessage, 0);
                                }

                                LogMaterialPerf("SharedCatalogRefresh", watch.ElapsedMilliseconds, "products=" + products.Count + ", backgroundRead=" + result.LoadMilliseconds + "ms");
                                // Cleared after use so a repeated pass in this loop does not mark
                                // the sync time or show the message a second time.
                                materialCatalogUpdateSyncTime = false;
                                materialCatalogReloadMessage = string.Empty;
                            }
                        }
                        while (materialCatalogReloadPending && !IsDisposed && !Disposing);
                    }
                    catch (Exception ex)
                    {
                        // Status is shown only while the form is alive; the exception ends the
                        // loop and the completion reports false.
                        if (!IsDisposed && !Disposing)
                        {
                            SetStatus("共享商品库刷新未完成，已保留当前商品：" + ex.Message, 0);
                        }
                    }
                }
                finally
                {
                    // The finally block always runs, so the task reference is released, the flags
                    // are reset and the completion is set on every exit path. TrySetResult does
                    // not throw if the completion was already set.
                    materialCatalogReloadTask = null;
                    materialCatalogUpdateSyncTime = false;
                    materialCatalogReloadMessage = string.Empty;
                    completion.TrySetResult(applied);
                }
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        /// <summary>
        /// Encodes one preview on the thread pool and publishes it to
        /// qianchuanUploadHistoryPreviewCache, then asks the upload-history web host to redraw.
        /// Failures are logged and ignored, so a missing preview simply stays absent.
        /// </summary>
        private async void QueueMaterialWebPreview(string key, string path)
        {
            try
            {
                // HashSet.Add returns false when the key is already being encoded. That call
                // returns before the inner try, so it does not remove a key owned by the running
                // call.
                if (!materialWebPreviewPending.Add(key))
                {
                    return;
                }

                try
                {
                    try
                    {
                        string preview = await System.Threading.Tasks.Task.Run<string>(() => EncodeMaterialWebPreview(path));
                        if (IsDisposed || Disposing)
                        {
                            return;
                        }

                        // Above 300 entries the whole cache is emptied rather than trimmed, so
                        // previously encoded previews must be rebuilt on demand.
                        if (qianchuanUploadHistoryPreviewCache.Count > 300)
                        {
                            qianchuanUploadHistoryPreviewCache.Clear();
                        }

                        qianchuanUploadHistoryPreviewCache[key] = preview;
                        if (materialUploadHistoryWebHost != null && !materialUploadHistoryWebHost.IsDisposed)
                        {
                            materialUploadHistoryWebHost.RefreshWebState();
                        }
                    }
                    catch (Exception ex)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "MaterialProductCatalogIntegration.cs:500 MaterialGeneratorForm.QueueMaterialWebPreview", null);
                    }
                }
                finally
                {
                    // The key is released even after a failure or disposal, so a later call for
                    // the same key can retry.
                    materialWebPreviewPending.Remove(key);
                }
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }

        /// <summary>
        /// Each member has the same name as a MaterialUiSettings property.
        /// </summary>
        private enum MaterialDragTarget
        {
            LeftPanelWidth,
            ShopSelectorHeight,
            MainImageAreaHeight,
            InstructionAreaHeight,
            RecommendAreaHeight
        }

    }

    /// <summary>
    /// Layout sizes, positions, font sizes and visibility switches for the material generator. The
    /// public properties are what JavaScriptSerializer reads and writes. Every path that loads or
    /// copies values ends in Normalize, so callers see clamped values.
    /// </summary>
    internal sealed class MaterialUiSettings
    {
        /// <summary>
        /// Only GenerateActionSeparateCountLayoutVersion is used here, as the default and the upper
        /// bound for GenerateActionLayoutVersion.
        /// </summary>
        public const int GenerateActionFullPanelLayoutVersion = 2;
        public const int GenerateActionSeparateLayoutVersion = 3;
        public const int GenerateActionSeparateCountLayoutVersion = 4;
        /// <summary>
        /// A stored ReferencePageLayoutVersionApplied below this value makes Normalize reset every
        /// layout value to the reference defaults.
        /// </summary>
        public const int ReferencePageLayoutVersion = 1;
        public int ReferencePageLayoutVersionApplied { get; set; }
        public int TopBarHeight { get; set; }
        public int LeftPanelWidth { get; set; }
        public int ShopSelectorHeight { get; set; }
        public int HeaderHeight { get; set; }
        public int MainImageAreaHeight { get; set; }
        public int InstructionAreaHeight { get; set; }
        public int RecommendAreaHeight { get; set; }
        /// <summary>
        /// The action coordinates default to -1, which is also the lowest value Normalize allows.
        /// </summary>
        public int GenerateActionX { get; set; }
        public int GenerateActionY { get; set; }
        public int GenerateActionLayoutVersion { get; set; }
        public int CountActionX { get; set; }
        public int CountActionY { get; set; }
        public int CountLabelActionX { get; set; }
        public int CountLabelActionY { get; set; }
        public int MainImageMinWidth { get; set; }
        public int MainImageMaxWidth { get; set; }
        public float TopTitleFontSize { get; set; }
        public float TopHintFontSize { get; set; }
        public float ProductTitleFontSize { get; set; }
        public float ProductMetaFontSize { get; set; }
        public float ShopLabelFontSize { get; set; }
        public float ShopNameFontSize { get; set; }
        public float SearchFontSize { get; set; }
        public float InstructionTitleFontSize { get; set; }
        public float TemplateButtonFontSize { get; set; }
        public bool ShowTopHint { get; set; }
        public bool ShowDownloadButton { get; set; }
        public bool ShowDownloadText { get; set; }

        /// <summary>
        /// Stamping the current version keeps Normalize from resetting a fresh instance. The
        /// deserializer calls this constructor first, so properties absent from the JSON keep these
        /// defaults.
        /// </summary>
        public MaterialUiSettings()
        {
            ApplyReferencePageDefaults();
            ReferencePageLayoutVersionApplied = ReferencePageLayoutVersion;
        }

        private void ApplyReferencePageDefaults()
        {
            TopBarHeight = 74;
            LeftPanelWidth = 620;
            ShopSelectorHeight = 112;
            HeaderHeight = 76;
            MainImageAreaHeight = 318;
            InstructionAreaHeight = 122;
            RecommendAreaHeight = 128;
            GenerateActionX = -1;
            GenerateActionY = -1;
            GenerateActionLayoutVersion = GenerateActionSeparateCountLayoutVersion;
            CountActionX = -1;
            CountActionY = -1;
            CountLabelActionX = -1;
            CountLabelActionY = -1;
            MainImageMinWidth = 210;
            MainImageMaxWidth = 320;
            TopTitleFontSize = 13f;
            TopHintFontSize = 9.8f;
            ProductTitleFontSize = 11.4f;
            ProductMetaFontSize = 8.8f;
            ShopLabelFontSize = 11.2f;
            ShopNameFontSize = 9.4f;
            SearchFontSize = 9.6f;
            InstructionTitleFontSize = 9.4f;
            TemplateButtonFontSize = 8.4f;
            ShowTopHint = true;
            ShowDownloadButton = false;
            ShowDownloadText = false;
        }

        public static MaterialUiSettings Load()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    return new MaterialUiSettings();
                }

                string raw = File.ReadAllText(ConfigPath, Encoding.UTF8);
                MaterialUiSettings settings = new JavaScriptSerializer().Deserialize<MaterialUiSettings>(raw);
                // A JSON literal null deserializes to null and yields plain defaults; anything
                // else is normalized before use.
                return settings == null ? new MaterialUiSettings() : settings.Normalize();
            }
            catch
            {
                return new MaterialUiSettings();
            }
        }

        public MaterialUiSettings Normalize()
        {
            // An older file loses all stored values, including the visibility switches. For
            // example, Applied 0 with LeftPanelWidth 500 becomes 620.
            if (ReferencePageLayoutVersionApplied < ReferencePageLayoutVersion)
            {
                ApplyReferencePageDefaults();
                ReferencePageLayoutVersionApplied = ReferencePageLayoutVersion;
            }

            TopBarHeight = Clamp(TopBarHeight, 58, 96);
            LeftPanelWidth = Clamp(LeftPanelWidth, 360, 760);
            ShopSelectorHeight = Clamp(ShopSelectorHeight, 88, 150);
            HeaderHeight = Clamp(HeaderHeight, 54, 100);
            // The Math.Max runs before the clamp, so the result always lies between 318 and 380. A
            // stored 250 becomes 318, and 400 becomes 380.
            MainImageAreaHeight = Clamp(Math.Max(MainImageAreaHeight, 318), 190, 380);
            InstructionAreaHeight = Clamp(InstructionAreaHeight, 86, 170);
            RecommendAreaHeight = Clamp(RecommendAreaHeight, 104, 190);
            GenerateActionX = Clamp(GenerateActionX, -1, 2600);
            GenerateActionY = Clamp(GenerateActionY, -1, 2600);
            GenerateActionLayoutVersion = Clamp(GenerateActionLayoutVersion, 0, GenerateActionSeparateCountLayoutVersion);
            CountActionX = Clamp(CountActionX, -1, 2600);
            CountActionY = Clamp(CountActionY, -1, 2600);
            CountLabelActionX = Clamp(CountLabelActionX, -1, 2600);
            CountLabelActionY = Clamp(CountLabelActionY, -1, 2600);
            // Same pattern as above: the minimum width ends between 210 and 300, and the maximum
            // width between 320 and 380.
            MainImageMinWidth = Clamp(Math.Max(MainImageMinWidth, 210), 140, 300);
            MainImageMaxWidth = Clamp(Math.Max(MainImageMaxWidth, 320), 180, 380);
            // Keeps the maximum at least 10 above the minimum; for example, a minimum of 300 needs
            // a maximum of at least 310.
            if (MainImageMaxWidth < MainImageMinWidth + 10)
            {
                MainImageMaxWidth = MainImageMinWidth + 10;
            }

            TopTitleFontSize = Clamp(TopTitleFontSize, 10f, 16f);
            TopHintFontSize = Clamp(TopHintFontSize, 8f, 13f);
            ProductTitleFontSize = Clamp(ProductTitleFontSize, 9f, 15f);
            ProductMetaFontSize = Clamp(ProductMetaFontSize, 7f, 12f);
            ShopLabelFontSize = Clamp(ShopLabelFontSize, 8f, 13f);
            ShopNameFontSize = Clamp(ShopNameFontSize, 8f, 13f);
            SearchFontSize = Clamp(SearchFontSize, 8f, 13f);
            InstructionTitleFontSize = Clamp(InstructionTitleFontSize, 8f, 13f);
            TemplateButtonFontSize = Clamp(TemplateButtonFontSize, 7.5f, 12f);
            return this;
        }

        /// <summary>
        /// A null source leaves this instance unchanged. The version is copied along with the
        /// values, so the Normalize call at the end can still reset an older source to the
        /// defaults.
        /// </summary>
        public void CopyFrom(MaterialUiSettings other)
        {
            if (other == null)
            {
                return;
            }

            ReferencePageLayoutVersionApplied = other.ReferencePageLayoutVersionApplied;
            TopBarHeight = other.TopBarHeight;
            LeftPanelWidth = other.LeftPanelWidth;
            ShopSelectorHeight = other.ShopSelectorHeight;
            HeaderHeight = other.HeaderHeight;
            MainImageAreaHeight = other.MainImageAreaHeight;
            InstructionAreaHeight = other.InstructionAreaHeight;
            RecommendAreaHeight = other.RecommendAreaHeight;
            GenerateActionX = other.GenerateActionX;
            GenerateActionY = other.GenerateActionY;
            GenerateActionLayoutVersion = other.GenerateActionLayoutVersion;
            CountActionX = other.CountActionX;
            CountActionY = other.CountActionY;
            CountLabelActionX = other.CountLabelActionX;
            CountLabelActionY = other.CountLabelActionY;
            MainImageMinWidth = other.MainImageMinWidth;
            MainImageMaxWidth = other.MainImageMaxWidth;
            TopTitleFontSize = other.TopTitleFontSize;
            TopHintFontSize = other.TopHintFontSize;
            ProductTitleFontSize = other.ProductTitleFontSize;
            ProductMetaFontSize = other.ProductMetaFontSize;
            ShopLabelFontSize = other.ShopLabelFontSize;
            ShopNameFontSize = other.ShopNameFontSize;
            SearchFontSize = other.SearchFontSize;
            InstructionTitleFontSize = other.InstructionTitleFontSize;
            TemplateButtonFontSize = other.TemplateButtonFontSize;
            ShowTopHint = other.ShowTopHint;
            ShowDownloadButton = other.ShowDownloadButton;
            ShowDownloadText = other.ShowDownloadText;
            Normalize();
        }

        /// <summary>
        /// Normalizes first, so the file always holds clamped values. It creates the data folder if
        /// needed and writes UTF-8 without a byte-order mark.
        /// </summary>
        public void Save()
        {
            Normalize();
            string folder = Path.GetDirectoryName(ConfigPath);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }
            string raw = new JavaScriptSerializer().Serialize(this);
            File.WriteAllText(ConfigPath, raw, new UTF8Encoding(false));
        }

        /// <summary>
        /// Applies min after max, so min wins if the two cross; for example, Clamp(5, 10, 20) gives
        /// 10 and Clamp(25, 10, 20) gives 20.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        private static float Clamp(float value, float min, float max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Resolved once, when the type initializes, so a change in folder layout after that point
        /// is not noticed.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(ResolveConfigRoot(), "data", "material_ui_layout.json");

        /// <summary>
        /// Looks for a python\python.exe file, a tools folder or a qianchuan-auto folder, first in
        /// the application directory and then in its parent.
        /// </summary>
        private static string ResolveConfigRoot()
        {
            // Trailing separators are trimmed because Directory.GetParent on a path ending in a
            // separator returns that same directory, not its parent.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            if (File.Exists(System.IO.Path.Combine(baseDir, "python", "python.exe")) ||
                Directory.Exists(System.IO.Path.Combine(baseDir, "tools")) ||
                Directory.Exists(System.IO.Path.Combine(baseDir, "qianchuan-auto")))
            {
                return baseDir;
            }

            DirectoryInfo parent = Directory.GetParent(baseDir);
            if (parent != null)
            {
                if (File.Exists(System.IO.Path.Combine(parent.FullName, "python", "python.exe")) ||
                    Directory.Exists(System.IO.Path.Combine(parent.FullName, "tools")) ||
                    Directory.Exists(System.IO.Path.Combine(parent.FullName, "qianchuan-auto")))
                {
                    return parent.FullName;
                }
            }

            // Neither directory has a marker, so a fixed absolute root is used.
            return @"E:\千川软件";
        }
    }
}
