/*
 * Builds the form's top bar (title, a sync button, an open-folder button and a last-sync label)
 * above a three-tab control, and stages the tab content so the window can appear before the heavy
 * content is ready. BuildUi puts only a loading panel in the generate tab and queues the real
 * build. TryRevealMaterialGenerateContent removes that panel only once two things are true: the
 * tab has been built and the initial data has loaded. It then reports readiness once and schedules
 * a warmup of the upload and history tabs. Those two tabs are created lazily, either on first
 * selection or by the warmup timer, and built flags ensure each web host is made only once. All
 * sizes pass through TemplateX and TemplateY, which multiply a template scale by MaterialDpiScale.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm : Form
    {
        /// <summary>
        /// Picks a DPI in three steps: the per-window value from GetDpiForWindow once a handle
        /// exists, then AdaptiveDisplayLayout.DeviceDpi, then 96 as the last default. For example,
        /// a window on a 150% monitor normally gets 144 from the first step.
        /// </summary>
        private int EffectiveMaterialDpi()
        {
            try
            {
                // Handle is read only when it already exists, because reading Handle on a WinForms
                // control would otherwise force the handle to be created.
                if (IsHandleCreated)
                {
                    uint dpi = GetDpiForWindow(Handle);
                    // A zero result from the native call counts as failure and falls through to
                    // the device DPI.
                    if (dpi > 0)
                    {
                        return (int)dpi;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failing native call is logged and swallowed, so the device-DPI fallback below
                // still runs.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:96393 MaterialGeneratorForm.EffectiveMaterialDpi", null);
            }

            int deviceDpi = AdaptiveDisplayLayout.DeviceDpi(this);
            // A non-positive device DPI falls back to 96, the 100% baseline.
            return deviceDpi > 0 ? deviceDpi : 96;
        }

        /// <summary>
        /// Multiplies a template-space horizontal length by TemplateScaleX and MaterialDpiScale,
        /// rounds it, and clamps it to at least 1 so no size collapses to zero. For example, if the
        /// two factors multiply to 1.5, then 16 becomes 24, and 0 still becomes 1.
        /// </summary>
        private int TemplateX(int value)
        {
            return Math.Max(1, (int)Math.Round(value * TemplateScaleX() * MaterialDpiScale()));
        }

        /// <summary>
        /// Same calculation as TemplateX, but uses the vertical template scale, so widths and
        /// heights can scale independently.
        /// </summary>
        private int TemplateY(int value)
        {
            return Math.Max(1, (int)Math.Round(value * TemplateScaleY() * MaterialDpiScale()));
        }

        /// <summary>
        /// Font sizes use the smaller of the two template scales, with no DPI factor, and never
        /// drop below 7.2. For example, with scales 1.2 and 0.9, a size of 10.4 becomes 9.36.
        /// </summary>
        private float TemplateFontSize(float value)
        {
            return Math.Max(7.2F, value * Math.Min(TemplateScaleX(), TemplateScaleY()));
        }

        /// <summary>
        /// Builds only the skeleton: a root table with a fixed top bar and a tab row. The generate
        /// tab holds a loading panel, and the real generate content is left to
        /// QueueMaterialGenerateTabBuild, so this method returns quickly. The upload and history
        /// tab pages are added empty and filled on demand.
        /// </summary>
        private void BuildUi()
        {
            // Times only this synchronous skeleton build; the result is written to the perf log at
            // the end.
            var buildSw = Stopwatch.StartNew();
            AppTheme.ApplyForm(this);
            // Cleared so a rebuild does not keep drag handles left over from an earlier build.
            materialDragHandles.Clear();

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(TemplateX(16), 0, TemplateX(16), TemplateY(16))
            };
            // The root layout and its top row style are stored in fields so other methods can
            // change the top bar height after the build.
            materialRootLayout = root;
            // Row 0 is the fixed 64-unit top bar; row 1 takes all remaining height for the tabs.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(64)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Index 0 is the fixed top-bar row added just above.
            materialTopRowStyle = root.RowStyles[0];
            Controls.Add(root);

            var topBar = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Padding = Padding.Empty,
                BackColor = AppTheme.Panel,
                BorderColor = AppTheme.Line,
                Radius = 0,
                Shadow = false
            };
            root.Controls.Add(topBar, 0, 0);

            var topBarLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0),
                BackColor = AppTheme.Panel,
                Margin = new Padding(0)
            };
            materialTopBarLayout = topBarLayout;
            topBarLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            topBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The title column stretches, while the action area keeps a fixed width of 500
            // template units.
            topBarLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(500)));
            topBar.Controls.Add(topBarLayout);

            var titleLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(TemplateX(8), 0, 0, 0)
            };
            materialTitleLayout = titleLayout;
            // The title gets a fixed 42-unit row; the hint text below it takes the rest and can be
            // cut off with an ellipsis.
            titleLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(42)));
            titleLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            topTitleLabel = new Label
            {
                Text = "AI商品卡",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = MaterialWeightedFont(MaterialPageTitleTypeSize(), 600),
                ForeColor = AppTheme.Text,
                BackColor = AppTheme.Panel,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                AutoEllipsis = false,
                UseCompatibleTextRendering = false
            };
            titleLayout.Controls.Add(topTitleLabel, 0, 0);
            topHintLabel = new Label
            {
                Text = "选择商品主图和卖点，批量生成千川计划可用的图片素材。",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(MaterialPageHintTypeSize(), 400),
                AutoEllipsis = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            titleLayout.Controls.Add(topHintLabel, 0, 1);
            topBarLayout.Controls.Add(titleLayout, 0, 0);

            // Uses five columns: sync button, gap, open-folder button, gap, then a stretching
            // column for the last-sync label. The controls go into columns 0, 2 and 4.
            var topActions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = AppTheme.Panel,
                Padding = new Padding(0, TemplateY(14), 0, TemplateY(2))
            };
            materialTopActionsLayout = topActions;
            topActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(146)));
            topActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(12)));
            topActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(174)));
            topActions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(16)));
            topActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            materialSyncProductsButton = CreateMaterialActionButton("同步商品", true);
            var syncButton = materialSyncProductsButton;
            syncButton.Margin = Padding.Empty;
            syncButton.Padding = new Padding(TemplateX(8), 0, TemplateX(8), 0);
            // The text never goes below 10.4 points, even when the template scale would shrink it.
            syncButton.Font = MaterialWeightedFont(Math.Max(10.4F, TemplateFontSize(10.4F)), 600);
            syncButton.TextAlign = ContentAlignment.MiddleCenter;
            syncButton.AutoEllipsis = false;
            // The icon and color styling applies only when the factory returned a RoundedButton; a
            // plain button keeps just the settings above.
            if (syncButton is RoundedButton syncRounded)
            {
                syncRounded.SidebarIcon = SidebarIconKind.Refresh;
                syncRounded.IconSize = TemplateY(18);
                syncRounded.SidebarIconLeft = TemplateX(14);
                syncRounded.SidebarIconTextGap = TemplateX(8);
                syncRounded.CenterSidebarIconAndText = true;
                syncRounded.IconForeColor = Color.White;
                syncRounded.DisabledIconForeColor = Color.White;
                // Disabled state keeps the icon and text white on a lighter blue, so the label
                // stays readable while the button is disabled.
                syncRounded.DisabledBackColor = Color.FromArgb(157, 188, 248);
                syncRounded.DisabledBorderColor = Color.FromArgb(157, 188, 248);
                syncRounded.DisabledForeColor = Color.White;
                syncRounded.GradientEndColor = Color.FromArgb(45, 101, 226);
                syncRounded.Radius = 7;
                syncRounded.BorderWidth = 2F;
                syncRounded.BorderColor = AppTheme.Primary;
            }
            // The click starts SyncProductsFromBrowser directly from the UI thread handler.
            syncButton.Click += (_, __) => SyncProductsFromBrowser();
            topActions.Controls.Add(syncButton, 0, 0);

            materialOpenOutputButton = CreateMaterialActionButton("打开输出目录", false);
            var openOutputButton = materialOpenOutputButton;
            openOutputButton.Margin = Padding.Empty;
            openOutputButton.Padding = new Padding(TemplateX(8), 0, TemplateX(8), 0);
            openOutputButton.Font = MaterialWeightedFont(Math.Max(10.4F, TemplateFontSize(10.4F)), 600);
            openOutputButton.TextAlign = ContentAlignment.MiddleCenter;
            openOutputButton.AutoEllipsis = false;
            // Styled as the outlined secondary action, unlike the filled primary sync button.
            if (openOutputButton is RoundedButton exportRounded)
            {
                exportRounded.SidebarIcon = SidebarIconKind.PublishFolder;
                exportRounded.IconSize = TemplateY(18);
                exportRounded.SidebarIconLeft = TemplateX(14);
                exportRounded.SidebarIconTextGap = TemplateX(8);
                exportRounded.CenterSidebarIconAndText = true;
                exportRounded.IconForeColor = AppTheme.Text;
                exportRounded.HoverBackColor = Color.FromArgb(245, 248, 254);
                exportRounded.Radius = 7;
                exportRounded.BorderWidth = 2F;
                exportRounded.BorderColor = AppOutlineTokens.Neutral;
            }
            openOutputButton.Click += (_, __) => OpenMaterialOutputFolder();
            topActions.Controls.Add(openOutputButton, 2, 0);

            // Holds placeholder text until RefreshMaterialLastSyncLabelFromCatalog runs right
            // after the label is placed.
            materialLastSyncLabel = new Label
            {
                Text = "最近同步 --:--",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = AppTheme.Muted,
                Font = MaterialWeightedFont(Math.Max(9.2F, TemplateFontSize(9.2F)), 400),
                Padding = new Padding(0, 0, 0, TemplateY(12)),
                AutoEllipsis = true,
                AccessibleName = "最近同步时间"
            };
            topActions.Controls.Add(materialLastSyncLabel, 4, 0);
            // Called only after the label has been created and added, so the refresh has a label
            // to update.
            RefreshMaterialLastSyncLabelFromCatalog();
            // No top generate button is built in this layout; the field is set to null so code
            // that checks it sees that there is none.
            topGenerateButton = null;
            topBarLayout.Controls.Add(topActions, 1, 0);

            // The tab control is created before InitializeProductCardChrome and before the three
            // pages that are added to it.
            materialTabs = CreateMaterialTabs();
            InitializeProductCardChrome();
            materialGenerateTabPage = CreateMaterialTabPage("素材生成");
            materialUploadTabPage = CreateMaterialTabPage("上传千川");
            materialHistoryTabPage = CreateMaterialTabPage("上传记录");
            materialTabs.TabPages.Add(materialGenerateTabPage);
            materialTabs.TabPages.Add(materialUploadTabPage);
            materialTabs.TabPages.Add(materialHistoryTabPage);
            // Each tab switch builds or activates the selected tab's content on demand, through
            // EnsureMaterialTabContent.
            materialTabs.SelectedIndexChanged += (_, __) => EnsureSelectedMaterialTabContent();
            root.Controls.Add(materialTabs, 0, 1);

            // For now, only the generate tab gets content: the animated loading panel.
            // TryRevealMaterialGenerateContent removes it later.
            materialGenerateTabPage.Controls.Add(BuildMaterialGenerateSkeletonPanel());
            BindSearchPlaceholderRestoreOnOutsideClick(root);
            ApplyMaterialUiSettings();
            // The real generate content is queued rather than built here, so the form can show
            // before that work finishes.
            QueueMaterialGenerateTabBuild();
            LogMaterialPerf("BuildUi", buildSw.ElapsedMilliseconds, "skeleton=true");
        }

        /// <summary>
        /// Appends one tab-separated line (timestamp, "MaterialForm", stage, milliseconds plus
        /// "ms", detail) to material_perf.log under DataRoot, through the buffered logger. 4194304
        /// (4 MiB) is passed as the logger's size argument. Any exception is logged and swallowed,
        /// so a failed log write never interrupts UI work.
        /// </summary>
        private void LogMaterialPerf(string stage, long milliseconds, string detail)
        {
            try
            {
                string perfFile = Path.Combine(DataRoot, "material_perf.log");
                // Invariant culture keeps the timestamp and number format the same on every user
                // locale; a null detail is written as empty.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                    "\tMaterialForm\t" + stage + "\t" + milliseconds.ToString(CultureInfo.InvariantCulture) + "ms\t" + (detail ?? string.Empty) + Environment.NewLine;
                BufferedDiagnosticFileLogger.Append(perfFile, line, 4194304L);
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:96558 MaterialGeneratorForm.LogMaterialPerf", null);
            }
        }
        /// <summary>
        /// Creates the loading panel, starts its animation and stores it in
        /// materialGenerateLoadingPanel, so the reveal step can later find it, remove it and
        /// dispose it.
        /// </summary>
        private Control BuildMaterialGenerateSkeletonPanel()
        {
            materialGenerateLoadingPanel = new MaterialLoadingPanel
            {
                Dock = DockStyle.Fill,
                BackColor = AppTheme.Panel,
                LoadingText = "加载中...",
                Margin = new Padding(0)
            };
            materialGenerateLoadingPanel.StartAnimation();
            return materialGenerateLoadingPanel;
        }

        /// <summary>
        /// Puts the loading panel back over the generate tab. It does nothing once the first reveal
        /// is done, when the tab page is missing, or after the form is disposed.
        /// </summary>
        private void ShowMaterialGenerateLoadingOverlay()
        {
            if (materialGenerateFirstRevealDone || materialGenerateTabPage == null || IsDisposed)
            {
                return;
            }

            // Reuses the stored panel only if it is still alive and still a child of the generate
            // tab. Otherwise it creates and adds a new one, for example when the tab's controls
            // have been replaced by the built content.
            if (materialGenerateLoadingPanel == null || materialGenerateLoadingPanel.IsDisposed ||
                !ReferenceEquals(materialGenerateLoadingPanel.Parent, materialGenerateTabPage))
            {
                materialGenerateLoadingPanel = new MaterialLoadingPanel
                {
                    Dock = DockStyle.Fill,
                    BackColor = AppTheme.Panel,
                    LoadingText = "加载中...",
                    Margin = new Padding(0)
                };
                materialGenerateTabPage.Controls.Add(materialGenerateLoadingPanel);
            }

            materialGenerateLoadingPanel.Visible = true;
            // BringToFront raises the panel above content already in the tab, so a half-laid-out
            // page stays hidden.
            materialGenerateLoadingPanel.BringToFront();
            materialGenerateLoadingPanel.StartAnimation();
        }

        /// <summary>
        /// Runs the first reveal of the generate tab, and may be called any number of times. Until
        /// both materialGenerateTabBuilt and materialInitialDataLoadComplete are true, it only
        /// keeps the overlay up. Once both are true, it queues a single BeginInvoke pass that
        /// finishes the layout, removes the overlay, activates the web surface and reports
        /// readiness.
        /// </summary>
        private void TryRevealMaterialGenerateContent()
        {
            if (materialGenerateFirstRevealDone || materialGenerateTabPage == null || IsDisposed)
            {
                return;
            }

            if (!materialGenerateTabBuilt || !materialInitialDataLoadComplete)
            {
                ShowMaterialGenerateLoadingOverlay();
                return;
            }

            // A pass is already waiting, so this call adds nothing.
            if (materialGenerateRevealQueued)
            {
                return;
            }

            // Set before BeginInvoke, so a second call made before the callback runs returns at
            // the check above.
            materialGenerateRevealQueued = true;
            // Snapshot of the work generation. If the generation has changed by the time the
            // callback runs, the method starts again instead of laying out with stale state.
            var queuedGeneration = materialUiWorkGeneration;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // Cleared first, so every return below lets a later call queue another pass.
                    materialGenerateRevealQueued = false;
                    if (IsDisposed || materialGenerateFirstRevealDone)
                    {
                        return;
                    }

                    if (materialGenerateTabPage == null || !materialGenerateTabBuilt)
                    {
                        return;
                    }

                    // If the page is inactive, the pass ends without setting the done flag, so a
                    // later call can reveal the tab.
                    if (!materialPageActive)
                    {
                        return;
                    }

                    // For example, with a snapshot of 3 and a current generation of 4, the method
                    // calls itself again: it re-checks the flags and queues a fresh pass that
                    // captures 4.
                    if (queuedGeneration != materialUiWorkGeneration)
                    {
                        TryRevealMaterialGenerateContent();
                        return;
                    }

                    // Layout is finished before the done flag is set and the overlay is removed,
                    // so the first visible frame shows the completed page.
                    ResetTemplateLayoutAfterHostResizeOnce(EffectiveLayoutClientSize());
                    ApplyTemplateRightPreviewLayout();
                    EnsureTemplateMainImageStripVisible();
                    materialGenerateTabPage.PerformLayout();
                    PerformLayout();
                    // From here on, this method and ShowMaterialGenerateLoadingOverlay return
                    // immediately.
                    materialGenerateFirstRevealDone = true;

                    // The overlay is detached, disposed and nulled for good; no overlay is ever
                    // shown again after the first reveal.
                    if (materialGenerateLoadingPanel != null && !materialGenerateLoadingPanel.IsDisposed)
                    {
                        materialGenerateLoadingPanel.Visible = false;
                        if (materialGenerateLoadingPanel.Parent != null)
                        {
                            materialGenerateLoadingPanel.Parent.Controls.Remove(materialGenerateLoadingPanel);
                        }
                        materialGenerateLoadingPanel.Dispose();
                        materialGenerateLoadingPanel = null;
                    }

                    if (materialGenerateWebSurface != null && !materialGenerateWebSurface.IsDisposed)
                    {
                        materialGenerateWebSurface.ActivateForUser();
                        materialGenerateWebSurface.RefreshWebState();
                        // While it shows the native screen (ShowingLegacy), the surface stays behind it.
                        if (!materialGenerateWebSurface.ShowingLegacy) materialGenerateWebSurface.BringToFront();
                    }
                    // Readiness is reported only after the content is visible, and
                    // ReportInitialMaterialContentReady fires at most once.
                    ReportInitialMaterialContentReady();
                    // The secondary tabs are warmed up only after the first reveal, so building
                    // them does not slow down the first page.
                    QueueMaterialSecondaryTabsWarmup();

                    LogMaterialPerf("RevealMaterialGenerateContent", 0,
                        "products=" + products.Count.ToString(CultureInfo.InvariantCulture) +
                        ", stateDriven=true, " + TemplateRightLayoutDetail());
                }));
            }
            catch (Exception ex)
            {
                // BeginInvoke throws when the form has no window handle. The queued flag is reset
                // so a later call can try again, and the failure is reported with the exception
                // message.
                materialGenerateRevealQueued = false;
                ReportInitialMaterialContentFailure("正式页面排版失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Raises InitialMaterialContentReady at most once. The flag is set before the handler
        /// runs, so a call from inside the handler does nothing. The delegate is copied to a local
        /// before the null check and the call.
        /// </summary>
        private void ReportInitialMaterialContentReady()
        {
            if (initialMaterialContentReadyReported)
            {
                return;
            }

            initialMaterialContentReadyReported = true;
            var handler = InitialMaterialContentReady;
            if (handler != null)
            {
                handler();
            }
        }

        private void ReportInitialMaterialContentFailure(string message)
        {
            // A failure is raised at most once and never after readiness, so listeners receive at
            // most one of the two outcomes.
            if (initialMaterialContentFailureReported || initialMaterialContentReadyReported)
            {
                return;
            }

            initialMaterialContentFailureReported = true;
            var handler = InitialMaterialContentFailed;
            if (handler != null)
            {
                // A blank message is replaced with a default failure text.
                handler(string.IsNullOrWhiteSpace(message) ? "千川素材加载失败。" : message);
            }
        }

        /// <summary>
        /// Creates owner-drawn tabs of a fixed size, 120 by 44 template units. TemplateX(0) in
        /// Padding still yields 1 because of the clamp, and the active border is at least 1 pixel
        /// wide.
        /// </summary>
        private TabControl CreateMaterialTabs()
        {
            return new MaterialTabControl
            {
                Dock = DockStyle.Fill,
                Appearance = TabAppearance.Normal,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Fixed,
                TabStop = false,
                ItemSize = new Size(TemplateX(120), TemplateY(44)),
                Padding = new Point(TemplateX(0), TemplateY(4)),
                Font = MaterialWeightedFont(MaterialTabTypeSize(), 600),
                CornerRadius = TemplateX(8),
                ActiveBorderWidth = Math.Max(1F, MaterialDpiScale()),
                BackColor = AppTheme.Panel,
                StripBackColor = AppTheme.Panel,
                ActiveBackColor = AppTheme.Panel,
                ActiveBorderColor = AppTheme.Primary
            };
        }

        private TabPage CreateMaterialTabPage(string text)
        {
            return new TabPage(text)
            {
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                Padding = Padding.Empty
            };
        }
        private void EnsureSelectedMaterialTabContent()
        {
            // Called from SelectedIndexChanged; does nothing until the tab control exists.
            if (materialTabs == null)
            {
                return;
            }

            EnsureMaterialTabContent(materialTabs.SelectedTab);
        }

        /// <summary>
        /// Chooses the work by tab identity. The generate tab queues its build and reactivates the
        /// web surface. The upload and history tabs create their host on first use, run the native
        /// refresh once, and then activate the host. Any other page is ignored.
        /// </summary>
        private void EnsureMaterialTabContent(TabPage page)
        {
            if (page == null)
            {
                return;
            }

            if (ReferenceEquals(page, materialGenerateTabPage))
            {
                QueueMaterialGenerateTabBuild();
                if (materialGenerateWebSurface != null && !materialGenerateWebSurface.IsDisposed)
                {
                    materialGenerateWebSurface.ActivateForUser();
                    materialGenerateWebSurface.RefreshWebState();
                    // While it shows the native screen (ShowingLegacy), the surface stays behind it.
                    if (!materialGenerateWebSurface.ShowingLegacy) materialGenerateWebSurface.BringToFront();
                }
                return;
            }

            if (ReferenceEquals(page, materialUploadTabPage))
            {
                EnsureMaterialUploadTabCreated();
                // The native refresh runs only once, tracked by its own flag, whether the tab was
                // created here or by the warmup timer.
                if (!qianchuanUploadWorkspaceNativeInitialized)
                {
                    RefreshQianchuanImageUploadWorkspace();
                    qianchuanUploadWorkspaceNativeInitialized = true;
                }
                if (materialUploadWebHost != null && !materialUploadWebHost.IsDisposed)
                {
                    materialUploadWebHost.ActivateForUser();
                }
                return;
            }

            if (ReferenceEquals(page, materialHistoryTabPage))
            {
                EnsureMaterialUploadHistoryTabCreated();
                if (!qianchuanUploadHistoryNativeInitialized)
                {
                    RefreshQianchuanImageUploadHistoryWorkspace();
                    qianchuanUploadHistoryNativeInitialized = true;
                }
                if (materialUploadHistoryWebHost != null && !materialUploadHistoryWebHost.IsDisposed)
                {
                    materialUploadHistoryWebHost.ActivateForUser();
                }
            }
        }

        /// <summary>
        /// Builds the native upload workspace and wraps it in a MaterialUploadWebHost. The host
        /// gets its own data folder, a callback that supplies the current state, a bridge command
        /// handler and a handler for dropped images. The built flag is set first, so a repeated
        /// call during construction cannot build a second time.
        /// </summary>
        private void EnsureMaterialUploadTabCreated()
        {
            if (materialUploadTabBuilt || materialUploadTabPage == null || IsDisposed)
            {
                return;
            }

            materialUploadTabBuilt = true;
            // Removes anything already in the page before the host is added, so the host is the
            // page's only control.
            materialUploadTabPage.Controls.Clear();
            var uploadLegacyWorkspace = BuildQianchuanImageUploadWorkspace();
            materialUploadWebHost = new MaterialUploadWebHost(
                uploadLegacyWorkspace,
                Path.Combine(DataRoot, "webview2_ui", "material-upload"),
                QianchuanImageUploadThumbnailCacheDirectory(),
                () => ProductCardState(BuildQianchuanImageUploadWebState(), false),
                (command, payload) => HandleBridgeMessageAsync(command, payload, HandleQianchuanImageUploadWebCommandAsync),
                AddDroppedImagesToQianchuanUploadWorkspace);
            materialUploadTabPage.Controls.Add(materialUploadWebHost);
            // A change in the host's presentation fallback refreshes the shared product-card
            // chrome.
            materialUploadWebHost.PresentationFallbackChanged += RefreshProductCardChrome;
            materialUploadWebHost.Show();
            materialUploadWebHost.PrepareForUser();
        }

        /// <summary>
        /// Same steps as the upload tab, but for the history host, with its own data folder and
        /// command handler and no drop handler.
        /// </summary>
        private void EnsureMaterialUploadHistoryTabCreated()
        {
            if (materialHistoryTabBuilt || materialHistoryTabPage == null || IsDisposed)
            {
                return;
            }

            materialHistoryTabBuilt = true;
            materialHistoryTabPage.Controls.Clear();
            var historyLegacyWorkspace = BuildQianchuanImageUploadHistoryWorkspace();
            materialUploadHistoryWebHost = new MaterialUploadHistoryWebHost(
                historyLegacyWorkspace,
                Path.Combine(DataRoot, "webview2_ui", "material-upload-history"),
                QianchuanImageUploadThumbnailCacheDirectory(),
                () => ProductCardState(BuildQianchuanImageUploadHistoryWebState(), false),
                (command, payload) => HandleBridgeMessageAsync(command, payload, HandleQianchuanImageUploadHistoryCommandAsync));
            materialHistoryTabPage.Controls.Add(materialUploadHistoryWebHost);
            materialUploadHistoryWebHost.PresentationFallbackChanged += RefreshProductCardChrome;
            materialUploadHistoryWebHost.Show();
            materialUploadHistoryWebHost.PrepareForUser();
        }

        /// <summary>
        /// Schedules a one-shot build of both secondary tabs 650 ms later. It skips this when a
        /// warmup is already queued, when the form is disposed, or when both tabs are already
        /// built. An old timer is stopped and disposed before it is replaced.
        /// </summary>
        private void QueueMaterialSecondaryTabsWarmup()
        {
            if (materialSecondaryTabsWarmupQueued || IsDisposed || (materialUploadTabBuilt && materialHistoryTabBuilt))
            {
                return;
            }

            materialSecondaryTabsWarmupQueued = true;
            if (materialSecondaryTabsWarmupTimer != null)
            {
                materialSecondaryTabsWarmupTimer.Stop();
                materialSecondaryTabsWarmupTimer.Dispose();
            }

            materialSecondaryTabsWarmupTimer = new System.Windows.Forms.Timer { Interval = 650 };
            // The timer stops and disposes itself on its first tick, so it fires only once. It
            // also clears the queued flag, so a later call can schedule another warmup.
            materialSecondaryTabsWarmupTimer.Tick += (s, e) =>
            {
                materialSecondaryTabsWarmupTimer.Stop();
                materialSecondaryTabsWarmupTimer.Dispose();
                materialSecondaryTabsWarmupTimer = null;
                materialSecondaryTabsWarmupQueued = false;

                // When the page is no longer active, nothing is built; the tabs are still created
                // when the user selects them.
                if (IsDisposed || !materialPageActive || materialTabs == null)
                {
                    return;
                }

                // Uses the same calls and flags as tab selection, so whichever path runs first
                // does the work and the other one skips it.
                EnsureMaterialUploadTabCreated();
                if (!qianchuanUploadWorkspaceNativeInitialized)
                {
                    RefreshQianchuanImageUploadWorkspace();
                    qianchuanUploadWorkspaceNativeInitialized = true;
                }

                EnsureMaterialUploadHistoryTabCreated();
                if (!qianchuanUploadHistoryNativeInitialized)
                {
                    RefreshQianchuanImageUploadHistoryWorkspace();
                    qianchuanUploadHistoryNativeInitialized = true;
                }
            };
            materialSecondaryTabsWarmupTimer.Start();
        }

        /// <summary>
        /// Builds the native upload workspace in three rows: a 74-unit header, a 64-unit step
        /// strip, and a body that fills the rest. The body is split 72/28 between a column holding
        /// the configuration and queue cards and the status card.
        /// </summary>
        private Control BuildQianchuanImageUploadWorkspace()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = AppTheme.Bg,
                Padding = new Padding(TemplateX(14), TemplateY(12), TemplateX(14), TemplateY(14)),
                Margin = Padding.Empty
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(74)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(64)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var header = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Bg,
                Margin = Padding.Empty,
                Padding = new Padding(TemplateX(8), 0, TemplateX(8), 0)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TemplateX(260)));
            var titles = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = AppTheme.Bg, Margin = Padding.Empty };
            titles.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
            titles.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
            titles.Controls.Add(new Label { Text = "自动上传工作台", Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft, Font = MaterialWeightedFont(Math.Max(18F, TemplateFontSize(18F)), 700), ForeColor = AppTheme.Text, Margin = Padding.Empty }, 0, 0);
            titles.Controls.Add(new Label { Text = "使用一刀不剪公共内核，由图片上传适配器直接完成上传、归属与计划写入。", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, Font = MaterialWeightedFont(MaterialPageHintTypeSize(), 400), ForeColor = AppTheme.Muted, AutoEllipsis = true, Margin = Padding.Empty }, 0, 1);
            header.Controls.Add(titles, 0, 0);
            // The adapter status text and color are fixed from whether qianchuanImageUploadHandler
            // was null when this workspace was built.
            var adapterStatus = new Label { Text = qianchuanImageUploadHandler == null ? "●  图片上传适配器未连接" : "●  图片上传适配器已就绪", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Font = MaterialWeightedFont(MaterialBodyTypeSize(), 600), ForeColor = qianchuanImageUploadHandler == null ? Color.FromArgb(210, 84, 84) : Color.FromArgb(15, 151, 104), Margin = Padding.Empty };
            header.Controls.Add(adapterStatus, 1, 0);
            root.Controls.Add(header, 0, 0);
            root.Controls.Add(BuildQianchuanImageUploadStepStrip(), 0, 1);

            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = AppTheme.Bg,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 72F));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));

            var left = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = AppTheme.Bg,
                Margin = new Padding(0, 0, TemplateX(8), 0)
            };
            // The configuration card has a fixed height of 142 units; the queue card below it
            // takes the remaining height.
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, TemplateY(142)));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            left.Controls.Add(BuildQianchuanImageUploadConfigurationCard(), 0, 0);
            left.Controls.Add(BuildQianchuanImageUploadQueueCard(), 0, 1);
            body.Controls.Add(left, 0, 0);
            body.Controls.Add(BuildQianchuanImageUploadStatusCard(), 1, 0);
            root.Controls.Add(body, 0, 2);
            return root;
        }
    }
}
