/*
 * Embeds a legacy WinForms form and a WebView2 page in one child form, turning JSON messages from
 * a local HTML page into calls on the legacy form and posting that form's state back as JSON.
 * Start-up runs from OnShown or ActivateForUser: it maps the local asset folder to a virtual host
 * and navigates to it. The page is used only after navigation succeeds and the page posts "ready";
 * a failure, or no "ready" within five seconds, switches to the legacy form instead.
 * WebViewWebMessageReceived dispatches commands, and the shared commandInProgress flag keeps long
 * commands from overlapping. SendState pushes full snapshots and SendGenerationState pushes
 * deduplicated generation updates, also driven by a 700 ms polling timer. Images become JPEG data
 * URIs behind capped caches and two semaphores, and a local audio file is served through an
 * intercepted, token-guarded URL with byte-range support.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>
    /// Sealed child form that the legacy form and the browser control fill; it owns the bridge
    /// state and never shows as a top-level window.
    /// </summary>
    internal sealed class DouyinAiGraphicWebHost : Form
    {
        /// <summary>
        /// Source of every value sent to the page and the fallback view; its two events are
        /// subscribed in the constructor and removed in Dispose.
        /// </summary>
        private readonly DouyinAiGraphicCleanForm legacyForm;
        /// <summary>
        /// Not readonly because ReleaseWorkspaceView disposes the control and CreateWorkspaceView
        /// later assigns a fresh one.
        /// </summary>
        private WebView2 webView;
        private readonly Panel loadingPanel;
        private readonly Label loadingLabel;
        /// <summary>
        /// One-shot deadline started after navigation succeeds; if the page has not posted "ready"
        /// when it fires, the host falls back to the legacy form.
        /// </summary>
        private readonly System.Windows.Forms.Timer bridgeReadyTimer;
        /// <summary>
        /// Polling timer, every 700 ms, that pushes shop state and whichever progress message the
        /// current stage needs.
        /// </summary>
        private readonly System.Windows.Forms.Timer generationRefreshTimer;
        private readonly JavaScriptSerializer serializer;
        /// <summary>
        /// Coalesces bursts of legacy generation events into a single queued BeginInvoke until that
        /// callback runs.
        /// </summary>
        private bool generationMessageQueued;
        private bool initializationStarted;
        /// <summary>
        /// Set once navigation succeeds; together with bridgeReady it gates every page update, and
        /// ReleaseWorkspaceView clears both.
        /// </summary>
        private bool webReady;
        /// <summary>
        /// Set when the page posts "ready"; whichever of this and webReady becomes true second
        /// triggers the first display and state push.
        /// </summary>
        private bool bridgeReady;
        private bool initializationFailed;
        private bool showingLegacy;
        /// <summary>
        /// Set while a long command runs; most incoming commands are dropped while it is set, and
        /// every dispatched command except cancelGeneration clears it in its finally block.
        /// </summary>
        private bool commandInProgress;
        /// <summary>
        /// Remembers whether the previous tick saw generation activity, so one more generation
        /// state is sent after activity stops and the page sees the final result.
        /// </summary>
        private bool generationRefreshWasActive;
        /// <summary>
        /// Makes the default page count and ratio apply once per host instance;
        /// ReleaseWorkspaceView does not reset it, so a restored view keeps the user's settings.
        /// </summary>
        private bool initialGenerationDefaultsApplied;
        private bool uploadPlansRefreshing;
        /// <summary>
        /// Caps background product thumbnail decodes at two at a time.
        /// </summary>
        private readonly SemaphoreSlim productThumbnailGate = new SemaphoreSlim(
            2,
            2);
        /// <summary>
        /// Render identities whose thumbnails are being produced; a second request for the same
        /// identity returns at once.
        /// </summary>
        private readonly HashSet<string> pendingProductThumbnails = new HashSet<string>(
            StringComparer.Ordinal);
        /// <summary>
        /// Finished product thumbnails keyed by render identity, read on the UI thread; the whole
        /// map is cleared once it holds more than 240 entries.
        /// </summary>
        private readonly Dictionary<string, string> readyProductThumbnails =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Data-URI cache shared by the thread-pool decoder and UI-thread renderers, so every
        /// access takes a lock on it; it is cleared once it holds more than 300 entries.
        /// </summary>
        private readonly Dictionary<string, string> thumbnailCache =
            new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last image data URI posted for each generation task index, used to leave unchanged
        /// images out of later generation messages.
        /// </summary>
        private readonly Dictionary<int, string> sentGenerationImages =
            new Dictionary<int, string>();
        /// <summary>
        /// Serialized generation state last posted, images included; an identical state is not sent
        /// again, and SendState resets it.
        /// </summary>
        private string lastGenerationJson = string.Empty;
        /// <summary>
        /// Display key the image baseline belongs to; when the legacy form reports another key, the
        /// baseline is discarded.
        /// </summary>
        private string sentGenerationDisplayKey = string.Empty;
        /// <summary>
        /// Cancelled in Dispose; its token ends waits on the thumbnail and draft gates, thumbnail
        /// decoding tasks and the price read.
        /// </summary>
        private readonly CancellationTokenSource thumbnailCancellation =
            new CancellationTokenSource();
        /// <summary>
        /// Incremented on every shop selection, from the page's selectShop message or from
        /// ApplyVerifiedShopSelection.
        /// </summary>
        internal int ShopSelectionGeneration;
        internal string SelectedShopKey = string.Empty;
        /// <summary>
        /// Optional hooks supplied by the owner: without ShopStateProvider no shop state is sent,
        /// without ShopLogin login commands fail, and without ShopSync product sync goes through
        /// the legacy form.
        /// </summary>
        internal Func<string, Dictionary<string, object>> ShopStateProvider;
        internal Func<string, bool, Task> ShopLogin;
        internal Func<string, Task<bool>> ShopSync;
        /// <summary>
        /// JSON of the shop state last posted; starts null, so the first SendShopState always
        /// posts.
        /// </summary>
        private string lastShopStateJson;
        /// <summary>
        /// Cached unit price, or null when unknown or when the last read failed.
        /// </summary>
        private decimal? graphicUnitPrice;
        private bool graphicPriceBusy;
        /// <summary>
        /// Price is included in state messages only before this time, two minutes after a
        /// successful read.
        /// </summary>
        private DateTime graphicPriceExpires;
        /// <summary>
        /// Earliest time the next price read may start, one minute after the previous attempt
        /// began.
        /// </summary>
        private DateTime graphicPriceRetry;
        private UiPageLifetime uiLifetime;
        /// <summary>
        /// Account identity the cached price belongs to; a change of identity discards the price
        /// and the retry delay.
        /// </summary>
        private string graphicPriceOwner = "";
        /// <summary>
        /// True while a draft restore or delete runs; it blocks further list, open, restore and
        /// delete requests.
        /// </summary>
        private bool draftLibraryAction;
        /// <summary>
        /// Session id of the latest list request; results and commands for any older session are
        /// dropped.
        /// </summary>
        private string draftLibrarySession = string.Empty;
        /// <summary>
        /// Items from the most recent draft list keyed by Id; later draft commands may only refer
        /// to these.
        /// </summary>
        private Dictionary<string, GraphicDraftLibraryItem> draftLibraryItems =
            new Dictionary<string, GraphicDraftLibraryItem>();
        /// <summary>
        /// Caps draft image reads at two at a time.
        /// </summary>
        private readonly SemaphoreSlim draftImageGate = new SemaphoreSlim(2, 2);
        /// <summary>
        /// Random token in the current local audio preview URL; empty means no preview is being
        /// served.
        /// </summary>
        private string musicPreviewToken = string.Empty;
        private string musicPreviewLocalPath = string.Empty;
        /// <summary>
        /// catalogLoading marks a running catalog refresh; catalogRefreshQueued asks that refresh
        /// to run again when it ends.
        /// </summary>
        private bool catalogLoading;
        private bool catalogRefreshQueued;

        /// <summary>
        /// Called by the owner after it has checked a shop choice: stores the key, bumps the
        /// selection counter, starts a catalog refresh if the page is live, then pushes a full
        /// snapshot.
        /// </summary>
        internal void ApplyVerifiedShopSelection(string key)
        {
            if (IsDisposed || Disposing) return;
            SelectedShopKey = key;
            ShopSelectionGeneration++;
            RefreshWebState();
            SendState();
        }

        /// <summary>
        /// Posts shop access only when the host is visible and the bridge is up, and only when its
        /// JSON differs from what was last posted, so the 700 ms timer does not resend it on every
        /// tick.
        /// </summary>
        private void SendShopState()
        {
            if (!Visible || !webReady || !bridgeReady || ShopStateProvider == null) return;
            // Starts a throttled, fire-and-forget price read; its result arrives later through
            // SendState.
            RefreshGraphicDisplayPrice();
            Dictionary<string, object> shopAccess = ShopStateProvider(SelectedShopKey);
            string shopStateJson = serializer.Serialize(shopAccess);
            if (shopStateJson == lastShopStateJson) return;
            lastShopStateJson = shopStateJson;
            PostMessage(new Dictionary<string, object>
            {
                { "type", "shopAccess" },
                { "shopAccess", shopAccess }
            });
        }

        /// <summary>
        /// Wires the legacy form, the browser control, the loading overlay and both timers; loading
        /// itself waits for OnShown or ActivateForUser.
        /// </summary>
        internal DouyinAiGraphicWebHost(DouyinAiGraphicCleanForm legacy)
        {
            if (legacy == null) throw new ArgumentNullException("legacy");
            legacyForm = legacy;
            // The unlimited length is needed because state messages carry base64 image data URIs
            // that exceed the default serializer limit.
            serializer = new JavaScriptSerializer
            {
                MaxJsonLength = int.MaxValue,
                RecursionLimit = 100
            };
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(244, 249, 255);
            FormBorderStyle = FormBorderStyle.None;
            // Not top-level, so the host can sit inside another container as a docked child
            // control.
            TopLevel = false;
            Dock = DockStyle.Fill;
            StartPosition = FormStartPosition.Manual;

            // The legacy form is embedded the same way, docked inside this host, so either view
            // can be switched in place.
            legacyForm.TopLevel = false;
            legacyForm.FormBorderStyle = FormBorderStyle.None;
            legacyForm.Dock = DockStyle.Fill;
            legacyForm.StartPosition = FormStartPosition.Manual;
            // Puts the legacy form in shell mode and subscribes to its requests to return to the
            // page and its generation change events.
            legacyForm.WebContentPlanShellEnabled = true;
            legacyForm.WebContentPlanRequested += LegacyFormWebContentPlanRequested;
            legacyForm.WebGenerationStateChanged += LegacyGenerationStateChanged;
            Controls.Add(legacyForm);

            CreateWorkspaceView();

            loadingPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(244, 249, 255)
            };
            loadingLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = "正在加载 AI 图文新版页面…",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(80, 98, 130),
                Font = new Font(
                    "Microsoft YaHei UI",
                    11F,
                    FontStyle.Regular,
                    GraphicsUnit.Point)
            };
            loadingPanel.Controls.Add(loadingLabel);
            Controls.Add(loadingPanel);
            // The overlay starts in front of both the legacy form and the browser, and stays there
            // until one of them is shown.
            loadingPanel.BringToFront();

            bridgeReadyTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            // Stopping first makes the timer fire once; a late "ready", or a disposed host,
            // cancels the fallback.
            bridgeReadyTimer.Tick += delegate
            {
                bridgeReadyTimer.Stop();
                if (bridgeReady || IsDisposed) return;
                initializationFailed = true;
                ShowLegacyContentPlan();
            };
            generationRefreshTimer = new System.Windows.Forms.Timer { Interval = 700 };
            // Shop state goes out on every tick; after that, at most one of the branches below
            // runs, in priority order.
            generationRefreshTimer.Tick += delegate
            {
                if (!IsDisposed) SendShopState();
                // Stage 0 with a command running: the busy overlay text follows the legacy form's
                // plan progress text.
                if (!IsDisposed && !showingLegacy && webReady && bridgeReady
                    && commandInProgress
                    && legacyForm.WebCurrentStage == 0
                    && !string.IsNullOrEmpty(legacyForm.WebPlanProgressText))
                {
                    SendBusy(true, legacyForm.WebPlanProgressText);
                    return;
                }
                // Stage 0 analysis without that busy text: only the lightweight progress message
                // is sent.
                if (!IsDisposed && !showingLegacy && webReady && bridgeReady
                    && legacyForm.WebCurrentStage == 0
                    && legacyForm.WebAnalysisInProgress)
                {
                    SendAnalysisProgress();
                    return;
                }
                // Stage 2 upload running: only the upload block is sent, not the whole generation
                // state.
                if (!IsDisposed && !showingLegacy && webReady && bridgeReady
                    && legacyForm.WebCurrentStage == 2
                    && legacyForm.WebAtlasUploadInProgress)
                {
                    PostMessage(new Dictionary<string, object>
                    {
                        { "type", "uploadState" },
                        { "upload", BuildUploadState() }
                    });
                    return;
                }
                // Outside stages 1 and 2, or when the page is not live, the trailing-send memory
                // is reset.
                if (IsDisposed || showingLegacy || !webReady || !bridgeReady
                    || (legacyForm.WebCurrentStage != 1
                     && legacyForm.WebCurrentStage != 2))
                {
                    generationRefreshWasActive = false;
                    return;
                }
                // Example: a tick with generation active sends, the next tick with it finished
                // sends once more because the previous tick was active, and later ticks send
                // nothing.
                bool active = legacyForm.WebGenerationInProgress
                    || legacyForm.WebGenerationPreparing;
                if (active || generationRefreshWasActive)
                {
                    SendGenerationState();
                }
                generationRefreshWasActive = active;
            };
            generationRefreshTimer.Start();
            InitializeWorkspaceLifetime();
        }

        internal bool ShowingLegacy
        {
            get { return showingLegacy; }
        }

        /// <summary>
        /// The control currently showing content: the legacy form, the browser if it is visible, or
        /// the host itself while the overlay is up.
        /// </summary>
        internal Control ActivePaintSurface
        {
            get
            {
                if (showingLegacy) return legacyForm;
                if (webView.Visible) return webView;
                return this;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The flag makes sure only the first of OnShown and ActivateForUser starts loading.
            if (!initializationStarted)
            {
                initializationStarted = true;
                InitializeWebExperienceAsync();
            }
        }

        /// <summary>
        /// Brings the page back for the user: marks the lifetime active, starts loading if needed,
        /// then shows the page, the legacy form or the overlay depending on how far loading has
        /// got.
        /// </summary>
        internal void ActivateForUser()
        {
            uiLifetime.Activate();
            if (!initializationStarted)
            {
                initializationStarted = true;
                InitializeWebExperienceAsync();
            }
            if (webReady && bridgeReady)
            {
                ShowWebContentPlan();
                SendState();
                return;
            }
            if (initializationFailed)
            {
                ShowLegacyContentPlan();
                return;
            }
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
        }

        /// <summary>
        /// Refreshes only while the page, not the legacy form, is on screen.
        /// </summary>
        internal void RefreshWebState()
        {
            if (!webReady || !bridgeReady || showingLegacy) return;
            RefreshCatalogAfterPaintAsync();
        }

        /// <summary>
        /// Refreshes the catalog and then pushes a full snapshot. A call made while a refresh is
        /// running only sets catalogRefreshQueued; the loop repeats while that flag is set, so, for
        /// example, three quick calls lead to at most two refreshes.
        /// </summary>
        private async void RefreshCatalogAfterPaintAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                    if (catalogLoading)
                    {
                        catalogRefreshQueued = true;
                        return;
                    }
                    catalogLoading = true;
                    try
                    {
                        do
                        {
                            catalogRefreshQueued = false;
                            // Yielding first lets pending window messages, such as painting the
                            // page, run before the catalog work starts.
                            await Task.Yield();
                            await legacyForm.WebRefreshGraphicCatalogAsync();
                        } while (catalogRefreshQueued && !IsDisposed);
                        if (IsDisposed) return;
                        SendState();
                        // Draft recovery is prepared after the snapshot, and offered only if the
                        // host is still visible and no product has been selected meanwhile.
                        await legacyForm.WebPrepareDraftRecoveryAsync();
                        if (!IsDisposed
                            && Visible
                            && legacyForm.WebSelectedProduct == null)
                        {
                            legacyForm.OfferPendingDraftRecovery();
                        }
                    }
                    catch
                    {
                        if (!IsDisposed)
                        {
                            // Catalog failures become a page toast; the outer catch only logs
                            // exceptions that escape this handler.
                            SendToast("商品列表暂时无法读取，请点击刷新重试。", true);
                        }
                    }
                    finally
                    {
                        catalogLoading = false;
                        // A request queued during the snapshot or the recovery awaits, after the
                        // loop had ended, starts a fresh refresh here.
                        if (catalogRefreshQueued && !IsDisposed)
                        {
                            RefreshCatalogAfterPaintAsync();
                        }
                    }
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// Checks that the page assets exist, initializes the browser, disables its built-in menus,
        /// tools, zoom, status bar and accelerator keys, hooks the message, resource and navigation
        /// events, then maps the asset folder to a virtual host and navigates.
        /// </summary>
        private async void InitializeWebExperienceAsync()
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                    try
                    {
                        string baseDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                            "assets",
                            "ai-graphic-web");
                        string indexPath = Path.Combine(baseDirectory, "index.html");
                        // A missing index.html fails before the browser is created, which sends
                        // the user to the legacy form with the exception text on the overlay.
                        if (!File.Exists(indexPath))
                        {
                            throw new FileNotFoundException(
                                "AI 图文新版页面资源不存在。",
                                indexPath);
                        }

                        await UiWorkspaceBrowser.InitializeAsync(webView, null);
                        webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                        webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                        webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                        webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                        webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                        webView.CoreWebView2.WebMessageReceived += WebViewWebMessageReceived;
                        // Requests to the audio preview origin are routed to
                        // HandleMusicPreviewResource; the page assets themselves come from the
                        // folder mapping below.
                        webView.CoreWebView2.AddWebResourceRequestedFilter(
                            "https://ai-graphic-audio.local/*",
                            Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
                        webView.CoreWebView2.WebResourceRequested += HandleMusicPreviewResource;
                        webView.CoreWebView2.NavigationCompleted += WebViewNavigationCompleted;
                        webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                            "ai-graphic.dorberel.local",
                            baseDirectory,
                            Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.DenyCors);
                        // Setting Source starts navigation; the result arrives in
                        // WebViewNavigationCompleted.
                        webView.Source = new Uri(
                            "https://ai-graphic.dorberel.local/index.html");
                    }
                    catch (Exception ex)
                    {
                        initializationFailed = true;
                        loadingLabel.Text = "新版页面加载失败，正在切换到原版…\r\n" +
                            ex.Message;
                        ShowLegacyContentPlan();
                    }
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// One half of the start-up handshake: a failed navigation switches to the legacy form; a
        /// success shows the page if "ready" has already arrived, and otherwise starts the
        /// five-second wait.
        /// </summary>
        private void WebViewNavigationCompleted(
            object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                initializationFailed = true;
                ShowLegacyContentPlan();
                return;
            }
            webReady = true;
            // A success clears any earlier failure flag, so ActivateForUser stops preferring the
            // legacy form.
            initializationFailed = false;
            if (bridgeReady)
            {
                ApplyInitialGenerationDefaults();
                ShowWebContentPlan();
                SendState();
                RefreshCatalogAfterPaintAsync();
                return;
            }
            loadingLabel.Text = "正在连接 AI 图文页面…";
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            bridgeReadyTimer.Start();
        }

        /// <summary>
        /// Raised by the legacy form to go back to the page: opens the stage it requested when the
        /// bridge is up, and otherwise stays on the legacy view.
        /// </summary>
        private void LegacyFormWebContentPlanRequested(
            object sender,
            EventArgs e)
        {
            if (webReady && bridgeReady)
            {
                legacyForm.WebOpenWebStage(legacyForm.WebRequestedStage);
                ShowWebContentPlan();
                SendState();
                return;
            }
            ShowLegacyContentPlan();
        }

        /// <summary>
        /// Does nothing until both handshake flags are set, so the browser is never shown
        /// half-connected.
        /// </summary>
        private void ShowWebContentPlan()
        {
            if (!webReady || !bridgeReady) return;
            showingLegacy = false;
            legacyForm.Visible = false;
            loadingPanel.Visible = false;
            webView.Visible = true;
            webView.BringToFront();
            webView.Focus();
        }

        /// <summary>
        /// Lets the legacy form open its own content plan first, then puts it in front of the
        /// browser and overlay.
        /// </summary>
        private void ShowLegacyContentPlan()
        {
            legacyForm.WebOpenLegacyContentPlan();
            ShowLegacyWorkflow();
        }

        private void ShowLegacyWorkflow()
        {
            showingLegacy = true;
            webView.Visible = false;
            loadingPanel.Visible = false;
            if (!legacyForm.Visible) legacyForm.Show();
            legacyForm.BringToFront();
            legacyForm.Focus();
        }

        /// <summary>
        /// Dispatches one page message. Draft, ready, thumbnail, product, music, upload-shop and
        /// cancel-upload messages are handled first and skip the command gate; the rest are dropped
        /// while an upload command runs and, during any other command, all but useLegacy and
        /// cancelGeneration are dropped.
        /// </summary>
        private async void WebViewWebMessageReceived(
            object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                    Dictionary<string, object> message;
                    try
                    {
                        message = serializer
                            .DeserializeObject(e.WebMessageAsJson)
                            as Dictionary<string, object>;
                    }
                    catch
                    {
                        // Malformed JSON or a non-object message is ignored without reply.
                        return;
                    }
                    if (message == null) return;
                    string type = MessageText(message, "type");
                    // Draft commands are matched case-sensitively and handed to the draft handler,
                    // which has its own session and busy checks.
                    if (type.StartsWith("draft", StringComparison.Ordinal)
                        || type == "openDraft")
                    {
                        await HandleDraftLibraryCommandAsync(message);
                        return;
                    }
                    // The other half of the handshake: marks the bridge live, cancels the fallback
                    // timer and, if navigation has already finished, shows the page and loads
                    // data.
                    if (string.Equals(type, "ready", StringComparison.OrdinalIgnoreCase))
                    {
                        bridgeReady = true;
                        bridgeReadyTimer.Stop();
                        if (webReady)
                        {
                            ApplyInitialGenerationDefaults();
                            ShowWebContentPlan();
                            SendState();
                            RefreshCatalogAfterPaintAsync();
                        }
                        return;
                    }
                    if (string.Equals(type, "productThumbnails",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        object raw;
                        object[] values = message.TryGetValue("keys", out raw)
                            ? raw as object[]
                            : null;
                        // At most 20 distinct keys are honoured per request; keys not in the
                        // current catalog are skipped.
                        foreach (string key in (values ?? new object[0])
                            .Select(Convert.ToString).Distinct().Take(20))
                        {
                            SharedProductRecord product = legacyForm.WebProducts()
                                .FirstOrDefault(p =>
                                    legacyForm.WebProductIdentity(p) == key);
                            if (product != null) QueueProductThumbnail(product);
                        }
                        return;
                    }
                    if (string.Equals(type, "selectProduct",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        await HandleProductSelectionAsync(MessageText(message, "key"));
                        return;
                    }
                    if (type.StartsWith("music", StringComparison.OrdinalIgnoreCase))
                    {
                        await HandleMusicCommandAsync(message);
                        return;
                    }
                    if (string.Equals(type, "selectUploadShop",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // The result message is posted from finally, so the page always hears
                        // back, even when the switch was refused or threw.
                        bool shopSelected = false;
                        try
                        {
                            shopSelected = !commandInProgress
                                && legacyForm.WebSelectUploadShop(
                                    MessageText(message, "shop"),
                                    MessageText(message, "productKey"));
                        }
                        catch
                        {
                            shopSelected = false;
                        }
                        finally
                        {
                            PostMessage(new Dictionary<string, object>
                            {
                                { "type", "uploadShopSelectionResult" },
                                { "requestId", MessageText(message, "requestId") },
                                { "success", shopSelected },
                                { "upload", BuildUploadState() }
                            });
                        }
                        if (!shopSelected)
                        {
                            SendToast("暂时无法切换，请等待当前操作完成或重新选择店铺。", true);
                        }
                        return;
                    }
                    if (string.Equals(type, "cancelAtlasUpload",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        legacyForm.WebCancelAtlasUpload();
                        SendToast("正在停止上传，请稍候。", false);
                        return;
                    }
                    // While an upload command holds the gate, every remaining message type is
                    // dropped, useLegacy and cancelGeneration included.
                    if (commandInProgress
                        && legacyForm.WebAtlasUploadInProgress)
                    {
                        return;
                    }
                    if (commandInProgress
                        && !string.Equals(type, "useLegacy",
                            StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(type, "cancelGeneration",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    try
                    {
                        // Commands that would leave stage 0; MessageInt returns -1 for a missing
                        // stage, so such an openStage does not count.
                        bool requestStageOneAdvance = string.Equals(type, "next",
                                StringComparison.OrdinalIgnoreCase)
                            || string.Equals(type, "previewGeneration",
                                StringComparison.OrdinalIgnoreCase)
                            || string.Equals(type, "startGeneration",
                                StringComparison.OrdinalIgnoreCase)
                            || (string.Equals(type, "openStage",
                                    StringComparison.OrdinalIgnoreCase)
                                && MessageInt(message, "stage") > 0);
                        // Without a selected product these commands send the page back to stage 0
                        // with an error toast instead of running.
                        if (requestStageOneAdvance
                            && legacyForm.WebSelectedProduct == null)
                        {
                            legacyForm.WebOpenWebStage(0);
                            ShowWebContentPlan();
                            SendState();
                            SendToast("请先在左侧选择真实商品，再进入下一步。", true);
                            return;
                        }
                        if (type == "loginShop" || type == "reloginShop")
                        {
                            if (ShopLogin == null)
                            {
                                throw new InvalidOperationException(
                                    "店铺登录入口尚未就绪。");
                            }
                            await ShopLogin(
                                MessageText(message, "shopKey"),
                                type == "reloginShop");
                            SendState();
                        }
                        else if (type == "selectShop")
                        {
                            // Selecting a shop only records the key and bumps the counter; the
                            // snapshot carries the new shop access.
                            SelectedShopKey = MessageText(message, "shopKey");
                            ShopSelectionGeneration++;
                            SendState();
                        }
                        else if (string.Equals(type, "parseProduct",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            if (string.IsNullOrEmpty(SelectedShopKey))
                            {
                                throw new InvalidOperationException(
                                    "请先选择商品所属店铺。");
                            }
                            // The gate is taken before the first await, so messages arriving
                            // during the parse are dropped by the checks above.
                            commandInProgress = true;
                            SendBusy(true, "正在解析商品链接…");
                            bool parsed = await legacyForm.WebSelectProductAsync(
                                MessageText(message, "input"));
                            bool selected = parsed;
                            SendState();
                            SendToast(selected
                                ? "商品链接解析成功，点击底部按钮即可自动分析并准备图文。"
                                : "当前店铺中没有找到该商品。", !selected);
                        }
                        else if (string.Equals(type, "syncProducts",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // The message must name the shop that is currently selected, which
                            // stops a sync aimed at an earlier selection.
                            if (string.IsNullOrEmpty(SelectedShopKey)
                                || MessageText(message, "shopKey") != SelectedShopKey)
                            {
                                throw new InvalidOperationException("请先选择需要刷新的店铺。");
                            }
                            commandInProgress = true;
                            SendBusy(true, "正在同步所选店铺的商品…");
                            bool synchronized = ShopSync == null
                                ? await legacyForm.ReadbackRefreshGraphicCatalogAsync()
                                : await ShopSync(SelectedShopKey);
                            // With a state provider, the catalog is reloaded only after a
                            // successful sync, and the shop and full states are pushed without a
                            // toast; finally still clears the gate.
                            if (ShopStateProvider != null)
                            {
                                if (synchronized) RefreshWebState();
                                SendShopState();
                                SendState();
                                return;
                            }
                            // Without a provider, cached thumbnails are dropped so synced products
                            // are redrawn, and the toast reports local products. Example: a failed
                            // sync with 5 local products reports those 5 as a notice, while 0
                            // products gives an error.
                            lock (thumbnailCache) thumbnailCache.Clear();
                            SendState();
                            int available = legacyForm.WebAvailableProductCount;
                            string result = synchronized
                                ? "所选店铺商品已同步。"
                                : available > 0
                                ? "当前账号暂不能在线同步，已显示启用店铺中的 "
                                    + available.ToString(CultureInfo.InvariantCulture) + " 个本地商品。"
                                : "商品同步未完成，请检查店铺登录状态。";
                            SendToast(result, !synchronized && available == 0);
                        }
                        else if (string.Equals(type, "setPlan",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            legacyForm.WebApplyPlanSettings(
                                MessageText(message, "goal"),
                                MessageText(message, "direction"));
                            SendState();
                        }
                        else if (string.Equals(type, "applyRecommendation",
                            StringComparison.OrdinalIgnoreCase)
                            || string.Equals(type, "reanalyzeProduct",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            commandInProgress = true;
                            SendBusy(true, "正在分析真实商品并生成 AI 推荐方案…");
                            bool forceRefresh = string.Equals(
                                type,
                                "reanalyzeProduct",
                                StringComparison.OrdinalIgnoreCase);
                            // The task starts before the progress message so that message carries
                            // whatever the call set before its first await.
                            Task<bool> planTask =
                                legacyForm.WebApplyRecommendationAsync(forceRefresh);
                            SendAnalysisProgress();
                            bool applied = await planTask;
                            SendState();
                            SendToast(applied
                                ? "商品分析完成，AI 推荐方案已应用。"
                                : "AI 商品分析或推荐方案生成失败，请稍后重试。",
                                !applied);
                        }
                        else if (string.Equals(type, "saveDraft",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            bool saved = legacyForm.WebSaveDraft();
                            SendState();
                            SendToast(saved
                                ? "草稿已保存。点击“打开草稿箱”可查看已有图片和保存位置。"
                                : "草稿未保存，请检查商品选择和磁盘状态。", !saved);
                        }
                        else if (string.Equals(type, "openDraft",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            legacyForm.WebOpenDraftBox();
                            ShowWebContentPlan();
                            SendState();
                        }
                        else if (string.Equals(type, "next",
                            StringComparison.OrdinalIgnoreCase)
                            || string.Equals(type, "previewGeneration",
                                StringComparison.OrdinalIgnoreCase)
                            || (string.Equals(type, "openStage",
                                    StringComparison.OrdinalIgnoreCase)
                                && MessageInt(message, "stage") == 1
                                && legacyForm.WebCurrentStage == 0))
                        {
                            // Advancing to generation runs analysis first when it is not ready
                            // yet, which the busy text reflects.
                            commandInProgress = true;
                            SendBusy(true, legacyForm.WebAnalysisReady
                                ? "正在准备图文…"
                                : "正在分析商品，完成后自动进入生成页…");
                            Task<bool> advanceTask =
                                legacyForm.WebAdvanceToGenerationAsync();
                            SendAnalysisProgress();
                            bool advanced = await advanceTask;
                            if (advanced)
                            {
                                ShowWebContentPlan();
                                SendState();
                            }
                            else
                            {
                                SendState();
                                SendToast(legacyForm.WebAdvanceFailureMessage, true);
                            }
                        }
                        else if (string.Equals(type, "editGenerationImage",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            bool opened = legacyForm.WebEditGenerationImage(
                                MessageInt(message, "index"));
                            SendState();
                            if (!opened)
                            {
                                SendToast("这张图片尚未生成完成，暂时不能编辑。", true);
                            }
                        }
                        else if (string.Equals(type, "previewGenerationImage",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            bool opened = legacyForm.WebShowGenerationImagePreview(
                                MessageInt(message, "index"));
                            if (!opened)
                            {
                                SendToast("这张图片尚未生成完成，暂时不能查看大图。", true);
                            }
                        }
                        else if (string.Equals(type, "backToContentPlan",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            legacyForm.WebOpenWebStage(0);
                            ShowWebContentPlan();
                            SendState();
                        }
                        else if (string.Equals(type, "openStage",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // The stage is clamped to 0..3: 7 becomes 3 and -1 becomes 0. Stage 3
                            // is never opened from here; it only produces a toast.
                            int stage = Math.Max(0, Math.Min(
                                3,
                                MessageInt(message, "stage")));
                            bool incompleteGeneration =
                                legacyForm.WebGenerationCompletedCount
                                < legacyForm.WebGenerationPageCount;
                            if (stage == 3)
                            {
                                SendToast(incompleteGeneration
                                    ? "请先完成全部图片生成。"
                                    : "发布结果会在整套图文开始上传后显示。",
                                    incompleteGeneration);
                                return;
                            }
                            // Stage 2 may open before every image is done, as a preview, with a
                            // notice toast.
                            bool openedUploadPreview = stage == 2
                                && incompleteGeneration;
                            legacyForm.WebOpenWebStage(stage);
                            ShowWebContentPlan();
                            SendState();
                            if (openedUploadPreview)
                            {
                                SendToast("当前为自动上传页面预览；完成全部图片后才可开始上传。",
                                    false);
                            }
                        }
                        else if (string.Equals(type, "selectUploadPlan",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            bool selected = legacyForm.WebSelectUploadPlan(
                                MessageText(message, "shop"),
                                MessageText(message, "productKey"),
                                MessageText(message, "planName"),
                                MessageText(message, "planId"));
                            SendState();
                            if (!selected)
                            {
                                SendToast("该计划当前不可用，请刷新计划列表后重新选择。",
                                    true);
                            }
                        }
                        else if (string.Equals(type, "refreshUploadPlans",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // While plans refresh, the flag is sent to the page and keeps the
                            // upload block's ready flag false; finally clears it even when the
                            // refresh throws.
                            commandInProgress = true;
                            uploadPlansRefreshing = true;
                            SendState();
                            bool refreshed;
                            try
                            {
                                refreshed = await
                                    legacyForm.RefreshAtlasUploadPlanForShopAsync();
                                SendToast(refreshed
                                    ? "店铺计划已刷新。"
                                    : "暂时无法刷新，请确认店铺已登录千川；当前保留上次的计划列表。",
                                    !refreshed);
                            }
                            finally
                            {
                                uploadPlansRefreshing = false;
                                SendState();
                            }
                        }
                        else if (string.Equals(type, "startAutoUpload",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // Re-checks readiness on the host side rather than relying on the
                            // page's button state.
                            Dictionary<string, object> uploadState = BuildUploadState();
                            if (!(bool)uploadState["ready"])
                            {
                                SendToast("请先完成图片、文案，并选择有效的千川计划。",
                                    true);
                                SendState();
                                return;
                            }
                            commandInProgress = true;
                            await legacyForm.WebStartAtlasUploadAsync();
                            SendState();
                        }
                        else if (string.Equals(type, "setGenerationCount",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // A missing or non-integer count arrives as -1 and is rejected with
                            // the same range toast as 2 or 13.
                            int count = MessageInt(message, "count");
                            if (count < 3 || count > 12)
                            {
                                SendToast("请输入 3～12 之间的整数张数。", true);
                                SendState();
                                return;
                            }
                            bool applied = legacyForm.WebSetGenerationCount(count);
                            SendState();
                            if (!applied)
                            {
                                SendToast("生成数量暂时无法修改，请等待当前任务结束。",
                                    true);
                            }
                        }
                        else if (string.Equals(type, "setGenerationRatio",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            bool applied = legacyForm.WebSetGenerationRatio(
                                MessageText(message, "ratio"));
                            SendState();
                            if (!applied)
                            {
                                SendToast("图片比例暂时无法修改，请等待当前任务结束。",
                                    true);
                            }
                        }
                        else if (string.Equals(type, "rearrangeGeneration",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            commandInProgress = true;
                            SendBusy(true, "正在根据真实商品重新编排图文任务…");
                            bool rearranged =
                                await legacyForm.WebRearrangeGenerationAsync();
                            SendState();
                            SendToast(rearranged
                                ? "图文任务已重新编排。"
                                : "重新编排未完成，请稍后重试。", !rearranged);
                        }
                        else if (string.Equals(type, "updatePublishCopy",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            bool updated = legacyForm.WebUpdatePublishCopy(
                                MessageText(message, "title"),
                                MessageText(message, "body"));
                            // Copy edits send only the generation state, which also carries the
                            // upload block.
                            SendGenerationState();
                            SendToast(updated
                                ? "整套图文的标题和发布内容已保存。"
                                : "文案未保存，请检查标题和发布内容。", !updated);
                        }
                        else if (string.Equals(type, "cyclePublishTitle",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            bool cycled = legacyForm.WebCyclePublishTitle();
                            SendGenerationState();
                            SendToast(cycled
                                ? "已切换整套图文标题，本次没有重新调用 AI。"
                                : "当前没有可切换的标题。", !cycled);
                        }
                        else if (string.Equals(type, "rewritePublishCopy",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            commandInProgress = true;
                            SendBusy(true, "正在重新生成整套图文标题和发布内容…");
                            bool rewritten = await legacyForm.WebRewritePublishCopyAsync();
                            SendState();
                            SendToast(rewritten
                                ? "整套图文标题和发布内容已重新生成。"
                                : "当前不能重新生成文案；如已有图片，请保留现有方案。", !rewritten);
                        }
                        else if (string.Equals(type, "updateTaskText",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            bool updated = legacyForm.WebUpdateGenerationTaskText(
                                MessageInt(message, "index"),
                                MessageText(message, "title"),
                                MessageText(message, "subtitle"));
                            SendGenerationState();
                            SendToast(updated
                                ? "当前页图中文字已保存，并会同步到图片编辑。"
                                : "文字未保存，请检查主标题。", !updated);
                        }
                        else if (string.Equals(type, "rewriteTaskText",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            bool rewritten = legacyForm.WebRewriteGenerationTaskText(
                                MessageInt(message, "index"));
                            SendGenerationState();
                            SendToast(rewritten
                                ? "已根据真实商品卖点改写当前页文字。"
                                : "AI 改写暂不可用。", !rewritten);
                        }
                        else if (string.Equals(type, "startGeneration",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // The generation state is sent before the await so the page shows the
                            // running state at once; the gate stays taken until generation
                            // returns.
                            commandInProgress = true;
                            SendGenerationState();
                            await legacyForm.WebRunGenerationActionAsync();
                            ShowWebContentPlan();
                            SendState();
                        }
                        else if (string.Equals(type, "cancelGeneration",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            legacyForm.WebCancelGeneration();
                            SendGenerationState();
                            SendToast("正在停止本地等待，已经完成的图片会继续保留。", false);
                        }
                        else if (string.Equals(type, "useLegacy",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            ShowLegacyContentPlan();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any thrown exception becomes an error toast carrying its message.
                        SendToast("操作未完成：" + ex.Message, true);
                    }
                    finally
                    {
                        // cancelGeneration leaves the gate alone, because the startGeneration
                        // command it interrupts still holds it and clears it when its await
                        // returns.
                        if (!string.Equals(type, "cancelGeneration",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            commandInProgress = false;
                            SendBusy(false, string.Empty);
                        }
                    }
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// Uses the same gate as other commands, but replies with a productSelectionResult message
        /// in every case; a key matching the current product, compared ignoring case, skips the
        /// reload.
        /// </summary>
        private async Task HandleProductSelectionAsync(string key)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                bool selected = false;
                if (commandInProgress)
                {
                    SendProductSelectionResult(key, false);
                    return;
                }
                commandInProgress = true;
                try
                {
                    SharedProductRecord current = legacyForm.WebSelectedProduct;
                    selected = current != null
                        && string.Equals(
                            legacyForm.WebProductIdentity(current),
                            key,
                            StringComparison.OrdinalIgnoreCase);
                    if (!selected)
                    {
                        selected = await legacyForm.WebSelectProductAsync(key);
                    }
                    // The snapshot leaves out the catalog, since selecting a product does not
                    // change the list.
                    SendState(false);
                    if (!selected)
                    {
                        SendToast("没有找到该商品，请刷新商品库后重试。", true);
                    }
                }
                catch (Exception ex)
                {
                    SendToast("商品读取失败：" + ex.Message, true);
                }
                finally
                {
                    commandInProgress = false;
                    SendProductSelectionResult(key, selected);
                }
            }
        }

        private void SendProductSelectionResult(string key, bool success)
        {
            PostMessage(new Dictionary<string, object>
            {
                { "type", "productSelectionResult" },
                { "key", key ?? string.Empty },
                { "success", success }
            });
        }

        /// <summary>
        /// Missing or null values become an empty string; numbers and booleans are converted with
        /// the invariant culture, so JSON true becomes "True".
        /// </summary>
        private static string MessageText(
            Dictionary<string, object> message,
            string key)
        {
            object raw;
            if (message == null
                || !message.TryGetValue(key, out raw)
                || raw == null) return string.Empty;
            return Convert.ToString(
                raw,
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns -1 when the key is missing or the value is not a plain integer, for example 2.5
        /// or "abc"; callers treat -1 as out of range.
        /// </summary>
        private static int MessageInt(
            Dictionary<string, object> message,
            string key)
        {
            object raw;
            int value;
            if (message == null
                || !message.TryGetValue(key, out raw)
                || raw == null
                || !int.TryParse(
                    Convert.ToString(raw, CultureInfo.InvariantCulture),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out value)) return -1;
            return value;
        }

        /// <summary>
        /// Returns the fallback unless the value converts to text that bool.TryParse accepts, such
        /// as "True" or "false".
        /// </summary>
        private static bool MessageBool(
            Dictionary<string, object> message,
            string key,
            bool fallback)
        {
            object raw;
            bool value;
            if (message == null
                || !message.TryGetValue(key, out raw)
                || raw == null
                || !bool.TryParse(
                    Convert.ToString(raw, CultureInfo.InvariantCulture),
                    out value)) return fallback;
            return value;
        }

        /// <summary>
        /// Lightweight progress message for stage 0 analysis, cheaper than a full snapshot.
        /// </summary>
        private void SendAnalysisProgress()
        {
            PostMessage(new Dictionary<string, object>
            {
                { "type", "analysisProgress" },
                { "analysisInProgress", legacyForm.WebAnalysisInProgress },
                { "analysisStatus", legacyForm.WebAnalysisStatus }
            });
        }

        /// <summary>
        /// Shows or hides the page's busy overlay; null text is sent as an empty string.
        /// </summary>
        private void SendBusy(bool busy, string text)
        {
            PostMessage(new Dictionary<string, object>
            {
                { "type", "busy" },
                { "busy", busy },
                { "text", text ?? string.Empty }
            });
        }

        private void SendToast(string text, bool isError)
        {
            PostMessage(new Dictionary<string, object>
            {
                { "type", "toast" },
                { "text", text ?? string.Empty },
                { "error", isError }
            });
        }
        /// <summary>
        /// Identity of the current account for price caching: an administrator with an account name
        /// gets one prefix, anyone else gets the other prefix with the shop authorization identity.
        /// </summary>
        private string GraphicPriceOwner
        {
            get
            {
                string administrator;
                return DorberelRuntimeAuthorization.IsAdministrator
                    && DorberelRuntimeAuthorization.TryGetAdministratorAccount(out administrator)
                    ? "admin:" + administrator
                    : "member:" + DorberelRuntimeAuthorization.ShopAuthorizationIdentity;
            }
        }

        /// <summary>
        /// Fire-and-forget price read, throttled to one attempt per minute. Example: an attempt
        /// starting at 0 s blocks new attempts until 60 s, and a successful value is shown until
        /// 120 s, so a new read normally lands before it expires.
        /// </summary>
        private async void RefreshGraphicDisplayPrice()
        {
            string owner = GraphicPriceOwner;
            // A different account invalidates the cached price at once and lifts the retry delay.
            if (graphicPriceOwner != owner)
            {
                graphicUnitPrice = null;
                graphicPriceRetry = DateTime.MinValue;
                graphicPriceOwner = owner;
            }
            if (graphicPriceBusy || DateTime.UtcNow < graphicPriceRetry || IsDisposed) return;
            graphicPriceBusy = true;
            graphicPriceRetry = DateTime.UtcNow.AddMinutes(1);
            try
            {
                decimal? value = await legacyForm.WebReadGraphicDisplayPriceAsync(
                    thumbnailCancellation.Token);
                // A result that arrives after the account changed is discarded.
                if (IsDisposed || owner != GraphicPriceOwner) return;
                graphicUnitPrice = value;
                graphicPriceExpires = DateTime.UtcNow.AddMinutes(2);
            }
            catch
            {
                if (!IsDisposed && owner == GraphicPriceOwner) graphicUnitPrice = null;
            }
            finally
            {
                graphicPriceBusy = false;
                // The closing snapshot calls back into this method, but the retry window set above
                // makes that call return at once.
                if (!IsDisposed && owner == GraphicPriceOwner) SendState(false);
            }
        }

        /// <summary>
        /// Builds and posts the full page snapshot: optionally the newest 120 products and the shop
        /// names, the selected product, plan and analysis fields, generation data from stage 1 and
        /// upload data from stage 2.
        /// </summary>
        private void SendState(bool includeCatalog = true)
        {
            if (!webReady || webView.CoreWebView2 == null) return;
            RefreshGraphicDisplayPrice();
            try
            {
                List<Dictionary<string, object>> products = includeCatalog
                    ? legacyForm.WebProducts()
                        .Where(product => product != null)
                        .OrderByDescending(product => product.UpdatedAt)
                        .Take(120)
                        .Select(ToWebProduct)
                        .ToList()
                    : new List<Dictionary<string, object>>();
                SharedProductRecord selected = legacyForm.WebSelectedProduct;
                Dictionary<string, object> webSelected = null;
                if (selected != null)
                {
                    // The selected product is reused from the list when present, and otherwise
                    // built on its own, for example when it is older than the first 120 or the
                    // catalog was left out.
                    webSelected = products.FirstOrDefault(item =>
                        string.Equals(
                            Convert.ToString(
                                item["key"],
                                CultureInfo.InvariantCulture),
                            legacyForm.WebProductIdentity(selected),
                            StringComparison.OrdinalIgnoreCase));
                    if (webSelected == null)
                    {
                        webSelected = ToWebProduct(selected);
                    }
                }
                Dictionary<string, object> message = new Dictionary<string, object>
                {
                    { "type", "state" },
                    {
                        "graphicUnitPrice",
                        graphicPriceExpires > DateTime.UtcNow
                            && graphicPriceOwner == GraphicPriceOwner
                            ? (object)graphicUnitPrice
                            : null
                    },
                    {
                        "shopAccess",
                        ShopStateProvider == null
                            ? null
                            : ShopStateProvider(SelectedShopKey)
                    },
                    { "selected", webSelected },
                    { "goal", legacyForm.WebGoalType },
                    { "direction", legacyForm.WebDirection },
                    { "pageCount", legacyForm.WebGenerationPageCount },
                    { "directions", legacyForm.WebDirectionOptions() },
                    { "structure", legacyForm.WebStructurePages() },
                    { "sellingPoints", legacyForm.WebSellingPoints() },
                    { "targetAudience", legacyForm.WebTargetAudience },
                    { "titleSuggestions", legacyForm.WebTitleSuggestions() },
                    { "analysisStatus", legacyForm.WebAnalysisStatus },
                    { "analysisReady", legacyForm.WebAnalysisReady },
                    { "analysisInProgress",
                      legacyForm.WebAnalysisInProgress },
                    { "planFailureReason",
                      legacyForm.WebPlanFailureReason },
                    { "nativeStage", legacyForm.WebCurrentStage },
                    { "canContinue", selected != null },
                    { "hasProduct", selected != null },
                    { "catalogLoading",
                      !legacyForm.WebGraphicCatalogLoaded }
                };
                if (legacyForm.WebCurrentStage > 0)
                {
                    message["generation"] = BuildGenerationState();
                    if (legacyForm.WebCurrentStage > 1)
                    {
                        message["upload"] = BuildUploadState();
                    }
                }
                if (includeCatalog)
                {
                    message["products"] = products;
                    message["shops"] = legacyForm.WebShopNames();
                }
                // The snapshot carries full generation images, so the diff baseline is reset and
                // the next generation message sends every image again.
                sentGenerationImages.Clear();
                lastGenerationJson = string.Empty;
                PostMessage(message);
            }
            catch (Exception ex)
            {
                SendToast("页面数据刷新失败：" + ex.Message, true);
            }
        }

        /// <summary>
        /// Runs once: sets six pages and a 1:1 ratio, unless a product is already selected or the
        /// legacy form is past stage 1, so restored work keeps its settings.
        /// </summary>
        private void ApplyInitialGenerationDefaults()
        {
            if (initialGenerationDefaultsApplied) return;
            initialGenerationDefaultsApplied = true;
            if (legacyForm.WebSelectedProduct != null
                || legacyForm.WebCurrentStage > 1)
            {
                return;
            }
            legacyForm.WebSetGenerationCount(6);
            legacyForm.WebSetGenerationRatio("1:1 方图");
        }

        /// <summary>
        /// Adds each task's preview image by its index and computes progress against a page count
        /// of at least one. Example: 4 of 6 done gives 66.67, rounded to 67; a page count of 0 with
        /// nothing done gives 0 instead of dividing by zero.
        /// </summary>
        private Dictionary<string, object> BuildGenerationState()
        {
            List<Dictionary<string, object>> tasks =
                legacyForm.WebGenerationTasks();
            foreach (Dictionary<string, object> task in tasks)
            {
                object rawIndex;
                int index;
                if (task.TryGetValue("index", out rawIndex)
                    && int.TryParse(
                        Convert.ToString(rawIndex, CultureInfo.InvariantCulture),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out index))
                {
                    task["image"] = GenerationPreviewDataUri(index);
                }
            }
            int pageCount = Math.Max(1, legacyForm.WebGenerationPageCount);
            int completedCount = legacyForm.WebGenerationCompletedCount;
            return new Dictionary<string, object>
            {
                { "displayKey", legacyForm.WebGenerationDisplayKey },
                { "pageCount", legacyForm.WebGenerationPageCount },
                { "ratio", legacyForm.WebGenerationRatio },
                { "structureSummary",
                  legacyForm.WebGenerationStructureSummary },
                { "style", legacyForm.WebGenerationStyleName },
                { "tasks", tasks },
                { "completedCount", completedCount },
                { "progress", (int)Math.Round(
                    completedCount * 100D / pageCount) },
                { "inProgress", legacyForm.WebGenerationInProgress },
                { "preparing", legacyForm.WebGenerationPreparing },
                { "hasFailure", legacyForm.WebGenerationHasFailure },
                { "publishTitle", legacyForm.WebPublishTitle },
                { "publishBody", legacyForm.WebPublishBody },
                { "publishHashtags", legacyForm.WebPublishHashtags() },
                { "canEditPublish", legacyForm.WebPublishCopyCanEdit },
                { "canRewritePublish", legacyForm.WebPublishCopyCanRewrite },
                { "canStart", legacyForm.WebGenerationCanStart },
                { "status", legacyForm.WebGenerationStatus },
                {
                    "actionText",
                    legacyForm.WebGenerationActionText
                }
            };
        }

        /// <summary>
        /// Extends the legacy form's upload target dictionary, which must hold a boolean under
        /// targetReady, with readiness flags. Example: 6 of 6 images, a 12-character title and a
        /// short body give imagesReady and copyReady true, but ready stays false while plans
        /// refresh or music is not ready.
        /// </summary>
        private Dictionary<string, object> BuildUploadState()
        {
            Dictionary<string, object> plans =
                legacyForm.WebUploadTargetState();
            int pageCount = Math.Max(1, legacyForm.WebGenerationPageCount);
            int completedCount =
                legacyForm.WebGenerationCompletedCount;
            // Title length counts text elements, so an emoji or a combined character counts as one
            // of the allowed 5 to 50.
            int titleCharacters = new StringInfo(
                legacyForm.WebPublishTitle ?? string.Empty)
                    .LengthInTextElements;
            // The 1000-character limit applies to the body plus a newline plus the space-joined
            // hashtags, counted in UTF-16 code units.
            string publishText = (legacyForm.WebPublishBody ?? string.Empty)
                + Environment.NewLine
                + string.Join(" ",
                    legacyForm.WebPublishHashtags().ToArray());
            bool copyReady = legacyForm.WebSelectedProduct != null
                && titleCharacters >= 5
                && titleCharacters <= 50
                && !string.IsNullOrWhiteSpace(legacyForm.WebPublishBody)
                && publishText.Length <= 1000;
            plans["imagesReady"] = completedCount >= pageCount;
            plans["copyReady"] = copyReady;
            plans["music"] = legacyForm.WebMusicState();
            plans["ready"] = completedCount >= pageCount
                && copyReady
                && (bool)plans["targetReady"]
                && legacyForm.WebMusicReady
                && !uploadPlansRefreshing
                && !legacyForm.WebAtlasUploadInProgress;
            plans["inProgress"] = legacyForm.WebAtlasUploadInProgress;
            plans["status"] = legacyForm.WebAtlasUploadStatus;
            plans["completedCount"] = completedCount;
            plans["plansRefreshing"] = uploadPlansRefreshing;
            return plans;
        }

        /// <summary>
        /// Posts generation progress with unchanged images stripped. The full state is serialized
        /// first, so any change, including an image, is noticed; then each image equal to the one
        /// last sent for its index is removed. Example: if only task 1's image changed, the message
        /// carries that image alone.
        /// </summary>
        private void SendGenerationState()
        {
            if (!webReady || webView.CoreWebView2 == null) return;
            try
            {
                Dictionary<string, object> generation = BuildGenerationState();
                // A new display key means a different task set, so the image baseline starts over.
                if (sentGenerationDisplayKey
                    != legacyForm.WebGenerationDisplayKey)
                {
                    sentGenerationDisplayKey =
                        legacyForm.WebGenerationDisplayKey;
                    sentGenerationImages.Clear();
                    lastGenerationJson = string.Empty;
                }
                string fullState = serializer.Serialize(generation);
                if (fullState == lastGenerationJson) return;
                List<Dictionary<string, object>> tasks =
                    (List<Dictionary<string, object>>)generation["tasks"];
                foreach (Dictionary<string, object> task in tasks)
                {
                    int index = Convert.ToInt32(
                        task["index"],
                        CultureInfo.InvariantCulture);
                    string image = Convert.ToString(
                        task["image"],
                        CultureInfo.InvariantCulture);
                    string sent;
                    if (sentGenerationImages.TryGetValue(index, out sent)
                        && image == sent)
                    {
                        task.Remove("image");
                    }
                    else
                    {
                        sentGenerationImages[index] = image;
                    }
                }
                PostMessage(new Dictionary<string, object>
                {
                    { "type", "generationState" },
                    { "nativeStage", legacyForm.WebCurrentStage },
                    { "generation", generation },
                    { "upload", BuildUploadState() }
                });
                // The stored state keeps every image, so the next comparison is against the
                // complete state, not the stripped message.
                lastGenerationJson = fullState;
            }
            catch (Exception ex)
            {
                SendToast("生成进度刷新失败：" + ex.Message, true);
            }
        }

        /// <summary>
        /// Queues at most one update on the UI thread through BeginInvoke, which needs a window
        /// handle, and sends it only while the page is live and at stage 1.
        /// </summary>
        private void LegacyGenerationStateChanged(object sender, EventArgs e)
        {
            if (generationMessageQueued || IsDisposed || !IsHandleCreated) return;
            generationMessageQueued = true;
            BeginInvoke((Action)delegate
            {
                generationMessageQueued = false;
                if (!IsDisposed && bridgeReady && !showingLegacy
                    && legacyForm.WebCurrentStage == 1)
                {
                    SendGenerationState();
                }
            });
        }

        /// <summary>
        /// Converts a product into the page's shape, with placeholder text for a missing name or
        /// shop; imageVersion is a hash of the render identity so the page notices when the images
        /// or update time change.
        /// </summary>
        private Dictionary<string, object> ToWebProduct(SharedProductRecord product)
        {
            return new Dictionary<string, object>
            {
                { "key", legacyForm.WebProductIdentity(product) },
                { "id", product.Id ?? string.Empty },
                { "name", product.Name ?? "未命名商品" },
                { "shop", product.ShopName ?? "未命名店铺" },
                { "shopId", product.PlatformShopId ?? string.Empty },
                { "price", product.Price ?? string.Empty },
                { "status", product.Status ?? string.Empty },
                { "image", ProductThumbnailDataUri(product) },
                {
                    "imageVersion",
                    ProductThumbnailIdentity(product).GetHashCode()
                        .ToString(CultureInfo.InvariantCulture)
                }
            };
        }


        /// <summary>
        /// Returns only thumbnails that are already rendered; otherwise an empty string, and the
        /// page must ask for it with a productThumbnails message.
        /// </summary>
        private string ProductThumbnailDataUri(SharedProductRecord product)
        {
            if (product == null) return string.Empty;
            string value;
            return readyProductThumbnails.TryGetValue(
                ProductThumbnailIdentity(product),
                out value)
                ? value
                : string.Empty;
        }

        /// <summary>
        /// Key of the form identity|update ticks|image paths, with gallery images before detail
        /// images; any change to the record's time or images produces a new key and a fresh render.
        /// </summary>
        private string ProductThumbnailIdentity(
            SharedProductRecord product)
        {
            return legacyForm.WebProductIdentity(product) + "|"
                + product.UpdatedAt.Ticks + "|"
                + string.Join("|", (product.Images ?? new List<string>())
                    .Concat(product.DetailImages ?? new List<string>()));
        }

        /// <summary>
        /// Renders one product thumbnail and posts it. A duplicate request for the same identity
        /// returns at once; a rendered one is reused; otherwise decoding waits for the two-slot
        /// gate and runs on the thread pool. It is posted only if the catalog still holds that
        /// product with the same identity.
        /// </summary>
        private async void QueueProductThumbnail(SharedProductRecord product)
        {
            using (UiPageLifetime.KeepAlive(this))
            {
                try
                {
                    string key = legacyForm.WebProductIdentity(product);
                    string renderIdentity = ProductThumbnailIdentity(product);
                    if (!pendingProductThumbnails.Add(renderIdentity)) return;
                    bool acquired = false;
                    try
                    {
                        string value;
                        if (!readyProductThumbnails.TryGetValue(renderIdentity, out value))
                        {
                            await productThumbnailGate.WaitAsync(
                                thumbnailCancellation.Token);
                            acquired = true;
                            value = await Task.Run(
                                () => DecodeProductThumbnailDataUri(product),
                                thumbnailCancellation.Token);
                            if (IsDisposed) return;
                            // Clearing the whole map once it holds more than 240 entries bounds
                            // memory; dropped thumbnails are simply rendered again when requested.
                            if (readyProductThumbnails.Count > 240)
                            {
                                readyProductThumbnails.Clear();
                            }
                            readyProductThumbnails[renderIdentity] = value;
                        }
                        SharedProductRecord current = legacyForm.WebProducts()
                            .FirstOrDefault(p =>
                                legacyForm.WebProductIdentity(p) == key);
                        if (current != null
                            && ProductThumbnailIdentity(current) == renderIdentity)
                        {
                            PostMessage(new Dictionary<string, object>
                            {
                                { "type", "productThumbnail" },
                                { "key", key },
                                { "image", value },
                                {
                                    "imageVersion",
                                    renderIdentity.GetHashCode()
                                        .ToString(CultureInfo.InvariantCulture)
                                }
                            });
                        }
                    }
                    catch (OperationCanceledException ex)
                    {
                        // Cancellation, from Dispose, and other failures are only logged; the page
                        // keeps showing no image for that product.
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(
                            ex, "DouyinAiGraphicWebHost.cs:1027 DouyinAiGraphicWebHost.QueueProductThumbnail", null);
                    }
                    catch (Exception ex)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(
                            ex, "DouyinAiGraphicWebHost.cs:1028 DouyinAiGraphicWebHost.QueueProductThumbnail", null);
                    }
                    finally
                    {
                        // The pending mark is always removed, and the gate is released only if
                        // this call took it.
                        pendingProductThumbnails.Remove(renderIdentity);
                        if (acquired) productThumbnailGate.Release();
                    }
                }
                catch (Exception ex)
                {
                    BrowserStability.Log("event-boundary", ex);
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool. Uses the first existing file among gallery then detail images,
        /// letterboxed on white into 160x128. Example: 800x600 scales by min(0.2, 0.213) = 0.2 to
        /// 160x120, drawn 4 pixels from the top.
        /// </summary>
        private string DecodeProductThumbnailDataUri(
            SharedProductRecord product)
        {
            if (product == null) return string.Empty;
            string path = (product.Images ?? new List<string>())
                .Concat(product.DetailImages ?? new List<string>())
                .FirstOrDefault(File.Exists);
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            string cacheKey;
            try
            {
                // The file's write time is part of the key, so an edited file is decoded again; if
                // the time cannot be read, the path alone is used.
                cacheKey = path + "|" + File.GetLastWriteTimeUtc(path).Ticks
                    .ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                cacheKey = path;
            }
            lock (thumbnailCache)
            {
                string cached;
                if (thumbnailCache.TryGetValue(cacheKey, out cached)) return cached;
            }
            try
            {
                using (Image source = Image.FromFile(path))
                using (Bitmap thumbnail = new Bitmap(
                    160,
                    128,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                using (Graphics graphics = Graphics.FromImage(thumbnail))
                using (MemoryStream output = new MemoryStream())
                {
                    graphics.Clear(Color.White);
                    graphics.CompositingQuality =
                        System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode =
                        System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode =
                        System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    double ratio = Math.Min(
                        160D / Math.Max(1, source.Width),
                        128D / Math.Max(1, source.Height));
                    int width = Math.Max(
                        1,
                        (int)Math.Round(source.Width * ratio));
                    int height = Math.Max(
                        1,
                        (int)Math.Round(source.Height * ratio));
                    graphics.DrawImage(
                        source,
                        new Rectangle(
                            (160 - width) / 2,
                            (128 - height) / 2,
                            width,
                            height));
                    thumbnail.Save(
                        output,
                        System.Drawing.Imaging.ImageFormat.Jpeg);
                    string value = "data:image/jpeg;base64," +
                        Convert.ToBase64String(output.ToArray());
                    lock (thumbnailCache)
                    {
                        if (thumbnailCache.Count > 300)
                            thumbnailCache.Clear();
                        thumbnailCache[cacheKey] = value;
                    }
                    return value;
                }
            }
            catch
            {
                // Any decode failure returns an empty string without caching it, so the next
                // request tries again.
                return string.Empty;
            }
        }

        /// <summary>
        /// Renders a generation image into a 220x220 white square. The key uses the image object's
        /// identity hash and its size, so a new image object is rendered afresh. Example: 1024x1536
        /// scales by 0.1432 to 147x220 and is drawn 36 pixels from the left. The source image is
        /// only read here, not disposed.
        /// </summary>
        private string GenerationPreviewDataUri(int index)
        {
            Image source = legacyForm.WebGenerationDisplayImage(index);
            if (source == null) return string.Empty;
            string cacheKey = "generation|" + index.ToString(CultureInfo.InvariantCulture)
                + "|" + System.Runtime.CompilerServices.RuntimeHelpers
                    .GetHashCode(source)
                    .ToString(CultureInfo.InvariantCulture)
                + "|" + source.Width.ToString(CultureInfo.InvariantCulture)
                + "x" + source.Height.ToString(CultureInfo.InvariantCulture);
            lock (thumbnailCache)
            {
                string cached;
                if (thumbnailCache.TryGetValue(cacheKey, out cached)) return cached;
            }
            try
            {
                using (Bitmap thumbnail = new Bitmap(
                    220,
                    220,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                using (Graphics graphics = Graphics.FromImage(thumbnail))
                using (MemoryStream output = new MemoryStream())
                {
                    graphics.Clear(Color.White);
                    graphics.CompositingQuality =
                        System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode =
                        System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode =
                        System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    double ratio = Math.Min(
                        220D / Math.Max(1, source.Width),
                        220D / Math.Max(1, source.Height));
                    int width = Math.Max(1,
                        (int)Math.Round(source.Width * ratio));
                    int height = Math.Max(1,
                        (int)Math.Round(source.Height * ratio));
                    graphics.DrawImage(
                        source,
                        new Rectangle((220 - width) / 2, (220 - height) / 2,
                            width, height));
                    thumbnail.Save(
                        output,
                        System.Drawing.Imaging.ImageFormat.Jpeg);
                    string value = "data:image/jpeg;base64," +
                        Convert.ToBase64String(output.ToArray());
                    lock (thumbnailCache)
                    {
                        if (thumbnailCache.Count > 300) thumbnailCache.Clear();
                        thumbnailCache[cacheKey] = value;
                    }
                    return value;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Every message to the page goes through here; it is dropped before navigation succeeds,
        /// and a posting failure is only logged.
        /// </summary>
        private void PostMessage(Dictionary<string, object> message)
        {
            if (!webReady || webView.CoreWebView2 == null || message == null) return;
            try
            {
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(message));
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    ex, "DouyinAiGraphicWebHost.cs:1125 DouyinAiGraphicWebHost.PostMessage", null);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling first ends thumbnail, draft and price waits, so no continuation
                // starts new work on a disposed host.
                thumbnailCancellation.Cancel();
                // Detaching from the legacy form stops it from calling into this host after
                // disposal.
                legacyForm.WebContentPlanRequested -=
                    LegacyFormWebContentPlanRequested;
                legacyForm.WebGenerationStateChanged -= LegacyGenerationStateChanged;
                bridgeReadyTimer.Stop();
                bridgeReadyTimer.Dispose();
                generationRefreshTimer.Stop();
                generationRefreshTimer.Dispose();
                if (webView != null && !webView.IsDisposed && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.WebMessageReceived -= WebViewWebMessageReceived;
                    webView.CoreWebView2.NavigationCompleted -= WebViewNavigationCompleted;
                }
                lock (thumbnailCache) thumbnailCache.Clear();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the browser, a BrowserPageView held in the WebView2 field, with the same
        /// background color as the host and overlay, and adds it to the controls.
        /// </summary>
        private void CreateWorkspaceView()
        {
            webView = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(244, 249, 255),
                DefaultBackgroundColor = Color.FromArgb(244, 249, 255),
                Visible = true
            };
            Controls.Add(webView);
        }

        /// <summary>
        /// Registers the page with UiPageLifetime, passing a busy predicate that ORs every
        /// in-flight flag along with ReleaseWorkspaceView and RestoreWorkspaceView as the release
        /// and restore callbacks.
        /// </summary>
        private void InitializeWorkspaceLifetime()
        {
            uiLifetime = new UiPageLifetime(
                this,
                "AI图文",
                () => webView,
                () => commandInProgress || draftLibraryAction
                    || uploadPlansRefreshing || catalogLoading
                    || legacyForm.WebAnalysisInProgress
                    || legacyForm.WebGenerationInProgress
                    || legacyForm.WebAtlasUploadInProgress,
                ReleaseWorkspaceView,
                RestoreWorkspaceView,
                null,
                false,
                null);
        }

        /// <summary>
        /// Disposes the browser and resets the handshake and start flags, so the next load repeats
        /// the whole handshake; the field keeps the disposed control, which RestoreWorkspaceView
        /// detects.
        /// </summary>
        private void ReleaseWorkspaceView()
        {
            bridgeReadyTimer.Stop();
            generationRefreshTimer.Stop();
            webReady = false;
            bridgeReady = false;
            initializationStarted = false;
            initializationFailed = false;
            showingLegacy = false;
            if (webView != null)
            {
                if (webView.CoreWebView2 != null)
                {
                    BrowserStability.Invalidate(webView.CoreWebView2);
                }
                Controls.Remove(webView);
                webView.Dispose();
            }
        }

        /// <summary>
        /// Recreates a disposed browser, restarts polling, shows the overlay and starts loading
        /// again; setting the flag first stops OnShown or ActivateForUser from starting a second
        /// load.
        /// </summary>
        private void RestoreWorkspaceView()
        {
            if (IsDisposed || Disposing) return;
            if (webView == null || webView.IsDisposed) CreateWorkspaceView();
            generationRefreshTimer.Start();
            loadingPanel.Visible = true;
            loadingPanel.BringToFront();
            initializationStarted = true;
            InitializeWebExperienceAsync();
        }

        /// <summary>
        /// Reply for draft actions, tagged with the session so the page can ignore results from
        /// older lists.
        /// </summary>
        private void SendDraftResult(
            string session,
            string action,
            bool success,
            string text)
        {
            PostMessage(new Dictionary<string, object>
            {
                { "type", "draftResult" },
                { "session", session },
                { "action", action },
                { "success", success },
                { "text", text }
            });
        }

        /// <summary>
        /// Scales an image down so its longer side is at most maxSide, never up, and encodes it as
        /// a JPEG data URI; sizes are truncated. Example: 3000x2000 with 300 becomes 300x200. A
        /// missing file or a decode error gives an empty string.
        /// </summary>
        private static string ReadLibraryImage(string path, int maxSide)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return string.Empty;
            try
            {
                using (Image source = Image.FromFile(path))
                {
                    double ratio = Math.Min(
                        1d,
                        (double)maxSide / Math.Max(source.Width, source.Height));
                    using (Bitmap thumbnail = new Bitmap(
                        Math.Max(1, (int)(source.Width * ratio)),
                        Math.Max(1, (int)(source.Height * ratio)),
                        System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    using (Graphics graphics = Graphics.FromImage(thumbnail))
                    using (MemoryStream output = new MemoryStream())
                    {
                        graphics.Clear(Color.White);
                        graphics.InterpolationMode =
                            System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(
                            source,
                            new Rectangle(0, 0, thumbnail.Width, thumbnail.Height));
                        thumbnail.Save(
                            output,
                            System.Drawing.Imaging.ImageFormat.Jpeg);
                        return "data:image/jpeg;base64," +
                            Convert.ToBase64String(output.ToArray());
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Handles draft library messages. A list or open request starts a new session and reads
        /// the library on the thread pool; every other command must carry that session and an id
        /// from the last list. Replies for superseded sessions are dropped.
        /// </summary>
        private async Task HandleDraftLibraryCommandAsync(
            Dictionary<string, object> message)
        {
            string type = MessageText(message, "type");
            string session = MessageText(message, "session");
            try
            {
                // A restore or delete in progress turns a new list request away.
                if ((type == "draftList" || type == "openDraft")
                    && draftLibraryAction)
                {
                    SendDraftResult(session, "list", false, "正在处理草稿，请稍候。");
                    return;
                }
                if (type == "draftList" || type == "openDraft")
                {
                    draftLibrarySession = session;
                    // The current draft is flushed to the library only when no command is running,
                    // so the list can include recent work.
                    if (!commandInProgress)
                    {
                        legacyForm.WebFlushDraftForLibrary();
                    }
                    string current = legacyForm.WebDraftCurrentDirectory;
                    List<GraphicDraftLibraryItem> entries =
                        await Task.Run(() => legacyForm.WebReadDraftLibrary(current));
                    // A newer list request made during the read makes this result stale, so
                    // nothing is sent.
                    if (IsDisposed || session != draftLibrarySession) return;
                    // ToDictionary throws on a duplicate Id, which the catch below reports as a
                    // failed list.
                    draftLibraryItems = entries
                        .ToDictionary(entry => entry.Id);
                    ShowWebContentPlan();
                    PostMessage(new Dictionary<string, object>
                    {
                        { "type", "draftList" },
                        { "session", session },
                        {
                            "items",
                            entries.Select(entry => entry.ToWeb()).ToArray()
                        }
                    });
                    return;
                }

                if (session != draftLibrarySession) return;
                GraphicDraftLibraryItem item;
                if (!draftLibraryItems.TryGetValue(
                    MessageText(message, "id"),
                    out item))
                {
                    throw new InvalidOperationException(
                        "草稿列表已变化，请刷新后重试。");
                }
                // Each draft path passes through ValidateGraphicDraftPath before use; an exception
                // from it ends the command in the catch below.
                legacyForm.ValidateGraphicDraftPath(item.DirectoryPath);
                if (type == "draftThumbnails" || type == "draftImage")
                {
                    await draftImageGate.WaitAsync(thumbnailCancellation.Token);
                    try
                    {
                        // The session is checked again after the wait, because a new list may have
                        // started while this request queued.
                        if (session != draftLibrarySession) return;
                        int slot = MessageInt(message, "slot");
                        Dictionary<string, object> response =
                            new Dictionary<string, object>
                            {
                                { "type", type },
                                { "session", session },
                                { "id", item.Id }
                            };
                        if (type == "draftImage")
                        {
                            string imagePath;
                            if (!item.Slots.Contains(slot))
                                throw new InvalidOperationException("这张图片尚未生成或已被移走。");
                            // A zero-based slot maps to a two-digit file number starting at 01:
                            // slot 0 reads 01.png and slot 9 reads 10.png.
                            imagePath = legacyForm.ValidateGraphicDraftPath(
                                Path.Combine(
                                    item.ImageDirectory,
                                    (slot + 1).ToString("00") + ".png"));
                            response["image"] = await Task.Run(() =>
                                ReadLibraryImage(imagePath, 1800));
                            response["requestId"] = MessageInt(message, "requestId");
                        }
                        else
                        {
                            // Previews cover at most the first four slots at 300 pixels; the cover
                            // is the first of them, or the product thumbnail when the draft has no
                            // slots.
                            string[] paths = item.Slots
                                .Take(4)
                                .Select(index => legacyForm.ValidateGraphicDraftPath(
                                    Path.Combine(
                                        item.ImageDirectory,
                                        (index + 1).ToString("00") + ".png")))
                                .ToArray();
                            string[] images = await Task.Run(() =>
                                paths.Select(path =>
                                    ReadLibraryImage(path, 300)).ToArray());
                            response["images"] = images;
                            response["cover"] = images.Length > 0
                                ? images[0]
                                : await Task.Run(() => DecodeProductThumbnailDataUri(item.Product));
                        }
                        if (!IsDisposed && session == draftLibrarySession)
                        {
                            PostMessage(response);
                        }
                    }
                    finally
                    {
                        draftImageGate.Release();
                    }
                    return;
                }
                if (type == "draftFolder" || type == "draftCopyPath")
                {
                    // Opens or copies the image folder when images exist, and otherwise the draft
                    // folder itself; a missing folder is reported as an error.
                    string folder = legacyForm.ValidateGraphicDraftPath(
                        item.Slots.Count > 0 ? item.ImageDirectory : item.DirectoryPath);
                    if (!Directory.Exists(folder))
                        throw new IOException("保存文件夹已被移动或删除，请刷新草稿箱。");
                    if (type == "draftCopyPath")
                    {
                        System.Windows.Forms.Clipboard.SetText(folder);
                        SendDraftResult(session, "copy", true, "保存位置已复制。");
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
                        {
                            UseShellExecute = true
                        });
                        SendDraftResult(session, "folder", true, "已打开保存文件夹。");
                    }
                    return;
                }
                if (type == "draftRestore" || type == "draftDelete")
                {
                    // Restore and delete are refused while another draft action, a command or a
                    // legacy-side block is active, and draftLibraryAction stays set for their
                    // duration.
                    if (draftLibraryAction || commandInProgress
                        || legacyForm.WebDraftMutationBlocked)
                    {
                        throw new InvalidOperationException(
                            "正在处理当前作品，请完成或停止任务后再切换、删除草稿。");
                    }
                    draftLibraryAction = true;
                    try
                    {
                        if (type == "draftRestore")
                        {
                            bool restored = legacyForm.WebRestoreLibraryDraft(item);
                            if (restored)
                            {
                                ShowWebContentPlan();
                                SendState();
                            }
                            SendDraftResult(session, "restore", restored,
                                restored ? "草稿已打开。" : "草稿恢复失败，原文件已保留。");
                        }
                        else
                        {
                            legacyForm.WebDeleteLibraryDraft(item);
                            // Removing the entry makes later commands with this id fail until the
                            // list is read again.
                            draftLibraryItems.Remove(item.Id);
                            SendDraftResult(session, "delete", true, "草稿已删除。");
                        }
                    }
                    finally
                    {
                        draftLibraryAction = false;
                    }
                }
            }
            catch (OperationCanceledException ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    ex, "DouyinAiGraphicWebHost.cs:1507 DouyinAiGraphicWebHost.HandleDraftLibraryCommandAsync", null);
            }
            catch (Exception ex)
            {
                // Errors are sent in the shape each request expects: an empty list with an error,
                // an image reply with an error, or a failed action result.
                if (type == "draftList")
                {
                    PostMessage(new Dictionary<string, object>
                    {
                        { "type", "draftList" },
                        { "session", session },
                        { "items", new object[0] },
                        { "error", "草稿读取失败：" + ex.Message }
                    });
                }
                else if (type == "draftImage")
                {
                    PostMessage(new Dictionary<string, object>
                    {
                        { "type", type },
                        { "session", session },
                        { "id", MessageText(message, "id") },
                        { "requestId", MessageInt(message, "requestId") },
                        { "error", ex.Message }
                    });
                }
                else SendDraftResult(session, type, false, ex.Message);
            }
        }

        /// <summary>
        /// Handles music commands and always replies with a musicResult that starts as failed and
        /// carries the current upload block; it is refused while a command or an upload is running.
        /// </summary>
        private async Task HandleMusicCommandAsync(
            Dictionary<string, object> message)
        {
            string action = MessageText(message, "type");
            var response = new Dictionary<string, object>
            {
                { "type", "musicResult" },
                { "action", action },
                { "requestId", MessageText(message, "requestId") },
                { "success", false }
            };
            try
            {
                if (commandInProgress || legacyForm.WebAtlasUploadInProgress)
                    throw new InvalidOperationException(
                        "请等待当前操作完成后再选择音乐。");
                string shop = MessageText(message, "shop");
                string product = MessageText(message, "productKey");
                if (action == "musicCatalog")
                {
                    int page;
                    // A missing or non-numeric page number falls back to page 1.
                    if (!int.TryParse(MessageText(message, "page"), out page)) page = 1;
                    AiGraphicMusicCatalog catalog = await
                        legacyForm.QueryWebMusicCatalogAsync(
                            MessageText(message, "source"),
                            page,
                            string.Equals(MessageText(message, "refresh"),
                                "true",
                                StringComparison.OrdinalIgnoreCase),
                            shop,
                            product);
                    response["catalog"] = new Dictionary<string, object>
                    {
                        { "page", catalog.Page },
                        { "hasMore", catalog.HasMore },
                        {
                            "items",
                            catalog.Items.Select(item =>
                                new Dictionary<string, object>
                                {
                                    { "id", item.Id },
                                    { "name", item.Name },
                                    { "duration", item.Duration },
                                    { "source", item.Source }
                                }).ToList()
                        }
                    };
                    response["success"] = true;
                }
                else if (action == "musicMode")
                {
                    response["success"] = legacyForm.WebChooseMusicMode(
                        MessageText(message, "mode"),
                        shop,
                        product);
                }
                else if (action == "musicLocal")
                {
                    response["success"] = legacyForm.WebChooseLocalMusic(
                        shop,
                        product);
                }
                else if (action == "musicSelect")
                {
                    response["success"] = legacyForm.WebChooseLibraryMusic(
                        MessageText(message, "id"),
                        shop,
                        product);
                }
                else if (action == "musicPreview")
                {
                    AiGraphicMusicSelection selected = await
                        legacyForm.WebPrepareMusicPreservingAsync(
                            MessageText(message, "id"),
                            shop,
                            product);
                    // A local file gets a new random token each time, so any earlier preview URL
                    // stops resolving; other modes return the preview URL from the selection.
                    if (selected.Mode == "local")
                    {
                        musicPreviewLocalPath = selected.FilePath;
                        musicPreviewToken = Guid.NewGuid().ToString("N");
                        response["url"] = "https://ai-graphic-audio.local/preview/"
                            + musicPreviewToken;
                    }
                    else
                    {
                        response["url"] = selected.PreviewUrl;
                    }
                    response["success"] = true;
                }
                else throw new InvalidOperationException("未知音乐操作。");
            }
            catch (Exception ex)
            {
                response["message"] = ex.Message;
            }
            finally
            {
                if (!IsDisposed)
                {
                    response["upload"] = BuildUploadState();
                    PostMessage(response);
                }
            }
        }

        /// <summary>
        /// Serves the local preview only for the exact tokenized URL, for GET or HEAD, and while
        /// the stored path equals the legacy form's current local path; anything else gets a 404
        /// with no-store.
        /// </summary>
        private async void HandleMusicPreviewResource(
            object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                string allowed = "https://ai-graphic-audio.local/preview/"
                    + musicPreviewToken;
                bool compatibleMethod = e.Request.Method == "GET"
                    || e.Request.Method == "HEAD";
                if (string.IsNullOrEmpty(musicPreviewToken)
                    || !string.Equals(e.Request.Uri, allowed, StringComparison.Ordinal)
                    || !compatibleMethod
                    || !string.Equals(
                        musicPreviewLocalPath,
                        legacyForm.WebLocalMusicPreviewPath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    e.Response = webView.CoreWebView2.Environment
                        .CreateWebResourceResponse(
                            null,
                            404,
                            "Not Found",
                            "Cache-Control: no-store");
                    return;
                }
                // The deferral keeps the request open across the await and is completed in finally
                // on every path, including the 416 return.
                Microsoft.Web.WebView2.Core.CoreWebView2Deferral deferral =
                    e.GetDeferral();
                try
                {
                    FileInfo file = new FileInfo(musicPreviewLocalPath);
                    long length = file.Length;
                    // Files that are empty or larger than 20 MiB (20,971,520 bytes) fail into the
                    // 404 handler.
                    if (length <= 0 || length > 20L * 1024 * 1024)
                        throw new IOException("Invalid audio length");
                    long from = 0;
                    long to = length - 1;
                    bool partial = false;
                    string range = e.Request.Headers.Contains("Range")
                        ? e.Request.Headers.GetHeader("Range")
                        : "";
                    if (!string.IsNullOrEmpty(range))
                    {
                        // Only a single range in the form bytes=N- or bytes=N-M is accepted;
                        // suffix and multi-part ranges get 416. Example: a length of 1000 and
                        // bytes=900-5000 clamp to 900-999; bytes=1000- gives 416.
                        Match match = Regex.Match(
                            range,
                            @"^bytes=(\d+)-(\d*)$");
                        if (!match.Success
                            || !long.TryParse(
                                match.Groups[1].Value,
                                out from)
                            || from >= length
                            || (match.Groups[2].Length > 0
                                && (!long.TryParse(
                                        match.Groups[2].Value,
                                        out to)
                                    || to < from)))
                        {
                            e.Response = webView.CoreWebView2.Environment
                                .CreateWebResourceResponse(
                                    null,
                                    416,
                                    "Range Not Satisfiable",
                                    "Content-Range: bytes */" + length);
                            return;
                        }
                        to = Math.Min(to, length - 1);
                        partial = true;
                    }

                    string path = musicPreviewLocalPath;
                    long start = from;
                    // The count fits in an int because the length is capped at 20 MiB. Example:
                    // bytes=200- on 1000 bytes reads 800 bytes and answers 206 with range
                    // 200-999/1000.
                    int count = (int)(to - from + 1);
                    // HEAD returns no body, while Content-Length still reports the count.
                    byte[] bytes = e.Request.Method == "HEAD"
                        ? new byte[0]
                        : await Task.Run(() =>
                        {
                            using (FileStream stream = new FileStream(
                                path,
                                FileMode.Open,
                                FileAccess.Read,
                                FileShare.Read))
                            {
                                stream.Position = start;
                                byte[] output = new byte[count];
                                int offset = 0;
                                while (offset < count)
                                {
                                    int read = stream.Read(
                                        output,
                                        offset,
                                        count - offset);
                                    // A read ending before count bytes means the file shrank after
                                    // its length was read; the exception becomes a 404.
                                    if (read == 0)
                                        throw new IOException("Audio file changed");
                                    offset += read;
                                }
                                return output;
                            }
                        });
                    // If the host or browser went away during the read, no response is set and
                    // finally still completes the deferral.
                    if (IsDisposed || webView.CoreWebView2 == null) return;
                    // Files ending in .m4a are labelled audio/mp4; every other extension is
                    // labelled audio/mpeg.
                    string mime = file.Extension.Equals(
                        ".m4a",
                        StringComparison.OrdinalIgnoreCase)
                        ? "audio/mp4"
                        : "audio/mpeg";
                    string headers = "Content-Type: " + mime +
                        "\r\nContent-Length: " + count +
                        "\r\nAccept-Ranges: bytes" +
                        "\r\nCache-Control: no-store";
                    if (partial)
                    {
                        headers += "\r\nContent-Range: bytes " +
                            from + "-" + to + "/" + length;
                    }
                    e.Response = webView.CoreWebView2.Environment
                        .CreateWebResourceResponse(
                            new MemoryStream(bytes, false),
                            partial ? 206 : 200,
                            partial ? "Partial Content" : "OK",
                            headers);
                }
                catch
                {
                    if (!IsDisposed && webView.CoreWebView2 != null)
                    {
                        e.Response = webView.CoreWebView2.Environment
                            .CreateWebResourceResponse(
                                null,
                                404,
                                "Not Found",
                                "Cache-Control: no-store");
                    }
                }
                finally
                {
                    deferral.Complete();
                }
            }
            catch (Exception ex)
            {
                BrowserStability.Log("event-boundary", ex);
            }
        }
    }
}
