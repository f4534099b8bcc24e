/*
 * Hosts a local HTML page in a WebView2 inside a borderless child form, and falls back to the
 * wrapped legacy control when the page fails to load, navigate or connect, or when the browser
 * process fails. Initialization starts when the form is shown or activated. After navigation
 * completes, the page must report both "ready" and "cardPainted" before the web view is shown and
 * state polling starts. State from the supplied provider is serialized to JSON and posted only
 * when it changed. Page commands go to the supplied handler, with non-record commands serialized
 * through a one-slot semaphore. A UiPageLifetime can release the web view and later rebuild it,
 * which resets the readiness flags.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
namespace QianchuanAuto {
/// <summary>Conservative, self-contained WebView2 presentation surface for 素材 Generate.</summary>
internal sealed class MaterialGenerateWebSurface:Form{
    /// <summary>
    /// Virtual host mapped to the assets folder; IsTrustedAddress compares against it, so
    /// navigations and messages from any other host are refused.
    /// </summary>
    const string TrustedHost="material-generate.dorberel.local";
    const string TrustedOrigin="https://material-generate.dorberel.local";
    readonly Control legacyWorkspace;
    readonly string userDataFolder;
    readonly Func<Dictionary<string,object>> stateProvider;
    readonly Func<string,Dictionary<string,object>,System.Threading.Tasks.Task> commandHandler;
    readonly System.Web.Script.Serialization.JavaScriptSerializer serializer;
    /// <summary>
    /// One slot: a second non-record command that arrives while one runs is rejected with a toast
    /// rather than queued, and a taken slot counts as busy for the page lifetime.
    /// </summary>
    readonly SemaphoreSlim commandGate;
    Microsoft.Web.WebView2.WinForms.WebView2 webView;
    readonly Panel loadingPanel;
    readonly Label loadingLabel;
    readonly Button fallbackButton;
    /// <summary>
    /// One-shot 7 s timeout, started after navigation, that falls back if "ready" never arrives.
    /// </summary>
    readonly System.Windows.Forms.Timer bridgeReadyTimer;
    /// <summary>
    /// Ticks every 600 ms, but SendState posts only when the serialized state differs from the last
    /// post.
    /// </summary>
    readonly System.Windows.Forms.Timer statePollTimer;
    bool initializationStarted;
    bool initializationFailed;
    bool webReady;
    bool bridgeReady;
    bool cardPaintReady;
    bool showingLegacy;
    UiPageLifetime uiLifetime;
    /// <summary>
    /// Starts true so state can flow before any SetPageActive call.
    /// </summary>
    bool pageActive=true;
    /// <summary>
    /// Last posted state JSON, used to skip duplicate posts; cleared on release so a restored page
    /// receives full state.
    /// </summary>
    string lastStateJson=String.Empty;
    /// <summary>
    /// Remembers the last failure text so a repeating error toasts once instead of on every poll
    /// tick.
    /// </summary>
    string lastStateError=String.Empty;

    internal event Action PresentationFallbackChanged;
    /// <summary>
    /// Null before the core exists or once the view has been released and disposed.
    /// </summary>
    internal Microsoft.Web.WebView2.Core.CoreWebView2 CardBrowser{get{return webView!=null&&!webView.IsDisposed?webView.CoreWebView2:null;}}
    internal bool ShowingLegacy{get{return showingLegacy;}}
    internal bool ReadyForDiagnostics{get{return webReady&&bridgeReady&&cardPaintReady&&!showingLegacy;}}

    internal MaterialGenerateWebSurface(Control legacy,string isolatedUserDataFolder,Func<Dictionary<string,object>> provideState,Func<string,Dictionary<string,object>,System.Threading.Tasks.Task> executeCommand){
        if(legacy==null)throw new ArgumentNullException("legacy");
        if(String.IsNullOrWhiteSpace(isolatedUserDataFolder))throw new ArgumentException("Material WebView2 user-data directory is required.","isolatedUserDataFolder");
        if(provideState==null)throw new ArgumentNullException("provideState");
        if(executeCommand==null)throw new ArgumentNullException("executeCommand");
        legacyWorkspace=legacy;
        userDataFolder=isolatedUserDataFolder;
        stateProvider=provideState;
        commandHandler=executeCommand;
        // Limits are raised above the serializer defaults so large or deeply nested state payloads
        // serialize instead of throwing.
        serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=Int32.MaxValue,RecursionLimit=140};
        commandGate=new SemaphoreSlim(1,1);
        AutoScaleMode=System.Windows.Forms.AutoScaleMode.None;
        BackColor=System.Drawing.Color.FromArgb(244,249,255);
        FormBorderStyle=System.Windows.Forms.FormBorderStyle.None;
        // A non-top-level form can be added to another control's Controls and docked like a panel.
        TopLevel=false;
        Dock=System.Windows.Forms.DockStyle.Fill;
        StartPosition=System.Windows.Forms.FormStartPosition.Manual;
        // The web view is added before the loading panel, which is then brought to the front and
        // covers it until the page is ready.
        CreateWorkspaceView();
        loadingPanel=new Panel{Dock=System.Windows.Forms.DockStyle.Fill,BackColor=System.Drawing.Color.FromArgb(244,249,255),Padding=new System.Windows.Forms.Padding(24)};
        loadingLabel=new Label{Dock=System.Windows.Forms.DockStyle.Fill,Text="正在加载AI商品卡页面…",TextAlign=System.Drawing.ContentAlignment.MiddleCenter,ForeColor=System.Drawing.Color.FromArgb(78,96,126),Font=new System.Drawing.Font("Microsoft YaHei UI",11F,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point)};
        fallbackButton=new Button{Size=new System.Drawing.Size(170,40),Text="使用原版素材页",FlatStyle=System.Windows.Forms.FlatStyle.Flat,BackColor=System.Drawing.Color.FromArgb(244,249,255),ForeColor=System.Drawing.Color.FromArgb(23,105,246),Font=new System.Drawing.Font("Microsoft YaHei UI",9F,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point),Visible=false,Cursor=Cursors.Hand};
        fallbackButton.FlatAppearance.BorderColor=System.Drawing.Color.FromArgb(168,199,255);fallbackButton.FlatAppearance.BorderSize=1;
        fallbackButton.Click+=delegate { ShowLegacyWorkspace(); };
        loadingPanel.Controls.Add(loadingLabel);loadingPanel.Controls.Add(fallbackButton);
        // Centers the button horizontally and places it 42 px below the vertical middle; for an
        // 800x600 panel and a 170 px button that is (315, 342), and Math.Max clamps to 0 when the
        // panel is smaller.
        loadingPanel.Resize+=delegate { fallbackButton.Location=new System.Drawing.Point(Math.Max(0,(loadingPanel.ClientSize.Width-fallbackButton.Width)/2),Math.Max(0,loadingPanel.ClientSize.Height/2+42)); };
        Controls.Add(loadingPanel);loadingPanel.BringToFront();
        bridgeReadyTimer=new System.Windows.Forms.Timer{Interval=7000};
        // Stops itself so it fires once; falls back only if the bridge is still not ready and the
        // form still exists.
        bridgeReadyTimer.Tick+=delegate { bridgeReadyTimer.Stop();if(!bridgeReady&&!IsDisposed)FailToLegacy("AI商品卡页面连接超时，已切换到原版页面。"); };
        statePollTimer=new System.Windows.Forms.Timer{Interval=600};
        statePollTimer.Tick+=delegate { SendState(false); };
        InitializeWorkspaceLifetime();
    }

    protected override void OnShown(EventArgs e){base.OnShown(e);EnsureInitializationStarted();}
    void EnsureInitializationStarted(){
        // Recreates the view if a release disposed it; the initializationStarted guard then keeps
        // initialization from running twice.
        if(webView==null||webView.IsDisposed)CreateWorkspaceView();
        if(initializationStarted||IsDisposed)return;
        initializationStarted=true;
        InitializeWebExperienceAsync();
    }
    /// <summary>
    /// Async void, so nothing escapes to a caller: the inner catch turns load failures into the
    /// fallback, and the outer catch logs anything else, including errors thrown by FailToLegacy.
    /// </summary>
    async void InitializeWebExperienceAsync(){
        using(UiPageLifetime.KeepAlive(this))
        try{
        try{
        string folder=System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","material-generate-web");
        string indexPath=System.IO.Path.Combine(folder,"index.html");
        if(!System.IO.File.Exists(indexPath))throw new System.IO.FileNotFoundException("AI商品卡页面资源不存在。",indexPath);
        System.IO.Directory.CreateDirectory(userDataFolder);
        await UiWorkspaceBrowser.InitializeAsync(webView,userDataFolder);
        var settings=webView.CoreWebView2.Settings;
        settings.AreDefaultContextMenusEnabled=false;settings.AreDevToolsEnabled=false;settings.IsZoomControlEnabled=false;settings.IsStatusBarEnabled=false;settings.AreBrowserAcceleratorKeysEnabled=false;settings.IsWebMessageEnabled=true;
        webView.CoreWebView2.SetVirtualHostNameToFolderMapping(TrustedHost,System.IO.Path.GetDirectoryName(folder),Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.DenyCors);
        await BrandRuntimeWeb.AttachAsync(webView.CoreWebView2);
        webView.CoreWebView2.WebMessageReceived+=WebViewWebMessageReceived;
        webView.CoreWebView2.NavigationStarting+=WebViewNavigationStarting;
        webView.CoreWebView2.NavigationCompleted+=WebViewNavigationCompleted;
        webView.CoreWebView2.NewWindowRequested+=WebViewNewWindowRequested;
        webView.CoreWebView2.ProcessFailed+=WebViewProcessFailed;
        // File timestamp ticks as a query value give a changed index.html a new URL, so a cached
        // copy is not reused.
        string version=System.IO.File.GetLastWriteTimeUtc(indexPath).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
        webView.Source=new Uri(TrustedOrigin+"/material-generate-web/index.html?v="+version,UriKind.Absolute);
        }catch(Exception ex){FailToLegacy("AI商品卡页面加载失败，已切换到原版页面。\r\n"+ex.Message);}
        }catch(Exception boundaryEx){BrowserStability.Log("event-boundary",boundaryEx);}
    }
    static bool IsTrustedAddress(string value){
        Uri address;return Uri.TryCreate(value,UriKind.Absolute,out address)
            &&String.Equals(address.Scheme,Uri.UriSchemeHttps,StringComparison.OrdinalIgnoreCase)
            &&String.Equals(address.Host,TrustedHost,StringComparison.OrdinalIgnoreCase);
    }
    void WebViewNavigationStarting(object sender,Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e){if(!IsTrustedAddress(e.Uri))e.Cancel=true;}
    /// <summary>
    /// Marking the request handled without supplying a window suppresses every popup.
    /// </summary>
    void WebViewNewWindowRequested(object sender,Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;}
    void WebViewProcessFailed(object sender,Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs e){FailToLegacy("AI商品卡浏览器进程异常，已切换到原版页面。");}
    void WebViewNavigationCompleted(object sender,Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e){
        if(!e.IsSuccess){FailToLegacy("AI商品卡页面导航失败，已切换到原版页面。");return;}
        webReady=true;initializationFailed=false;
        // The bridge may already be ready, for example on a reload; otherwise show the loading
        // text and start the handshake timeout.
        if(bridgeReady){showingLegacy=false;webView.Visible=true;if(cardPaintReady)ShowWebWorkspace();SendState(false);}
        else{loadingLabel.Text="正在连接AI商品卡本地引擎…";fallbackButton.Visible=false;loadingPanel.Visible=true;loadingPanel.BringToFront();bridgeReadyTimer.Start();}
    }
    async void WebViewWebMessageReceived(object sender,Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e){
        using(UiPageLifetime.KeepAlive(this))
        try{
        if(MaterialHistoryActions.TryHandlePreviewMessage(this,e))return;
        if(!IsTrustedAddress(e.Source))return;
        // Malformed JSON, or JSON that is not an object (array, string), is dropped silently.
        Dictionary<string,object> message;try{message=serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string,object>;}catch{return;}
        if(message==null)return;
        string type=MessageText(message,"type");
        // Matched case-sensitively, unlike the other message types. ShowWebWorkspace does nothing
        // until the bridge and navigation are also ready.
        if(type=="cardPainted"){
            cardPaintReady=true;
            ShowWebWorkspace();
            return;
        }
        // If navigation has not completed yet, WebViewNavigationCompleted finishes the reveal when
        // it arrives.
        if(String.Equals(type,"ready",StringComparison.OrdinalIgnoreCase)){bridgeReady=true;bridgeReadyTimer.Stop();if(webReady){showingLegacy=false;webView.Visible=true;if(cardPaintReady)ShowWebWorkspace();SendState(false);}return;}
        if(String.Equals(type,"useLegacy",StringComparison.OrdinalIgnoreCase)){ShowLegacyWorkspace();return;}
        if(!String.Equals(type,"command",StringComparison.OrdinalIgnoreCase))return;
        // Record commands skip the gate and may run alongside another command; SendState(true)
        // posts even if the JSON is unchanged.
        if(MaterialHistoryActions.IsRecordsCommand(MessageText(message,"command"))){
            try{
                await commandHandler(MessageText(message,"command"),MessageDictionary(message,"payload"));
                SendState(true);
            }catch(Exception commandEx){
                SendToast("记录操作未完成："+commandEx.Message,true);
            }
            return;
        }
        // Wait(0) returns at once, so a busy gate rejects the command rather than blocking the UI
        // thread.
        if(!commandGate.Wait(0)){SendToast("上一项操作仍在执行，请稍候。",true);return;}
        try{
            await commandHandler(MessageText(message,"command"),MessageDictionary(message,"payload"));
            SendState(false);
        }catch(Exception commandEx){
            SendToast("操作未完成："+commandEx.Message,true);
        }finally{commandGate.Release();}
        }catch(Exception ex){BrowserStability.Log("event-boundary",ex);}
    }
    /// <summary>
    /// Posts only while the page is active, navigated, bridged and not in fallback; force skips the
    /// unchanged-JSON check.
    /// </summary>
    void SendState(bool force){
        if(!pageActive||!webReady||!bridgeReady||showingLegacy||webView.CoreWebView2==null)return;
        try{
            // A null provider result becomes an empty dictionary; the "type" key is written into
            // whatever dictionary is returned, replacing any existing value.
            Dictionary<string,object> payload=stateProvider()??new Dictionary<string,object>();
            payload["type"]="state";
            string json=serializer.Serialize(payload);
            // Example: two polls yielding identical JSON post once; a forced call posts the second
            // too.
            if(!force&&String.Equals(json,lastStateJson,StringComparison.Ordinal))return;
            // Clearing the error lets the same failure toast again if it recurs after a success.
            lastStateJson=json;lastStateError=String.Empty;
            webView.CoreWebView2.PostWebMessageAsJson(json);
        }catch(Exception ex){if(!String.Equals(lastStateError,ex.Message,StringComparison.Ordinal)){lastStateError=ex.Message;SendToast("素材状态读取失败："+ex.Message,true);}}
    }
    /// <summary>
    /// Needs only navigation, not the bridge, so failures before "ready" can still be shown;
    /// posting errors are logged and ignored.
    /// </summary>
    void SendToast(string text,bool isError){
        if(!webReady||webView.CoreWebView2==null)return;
        try{webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string,object>{{"type","toast"},{"text",text??String.Empty},{"error",isError}}));}catch(Exception ex){QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,"MaterialGenerateWebSurface.cs:378 MaterialGenerateWebSurface.SendToast",null);}
    }
    /// <summary>
    /// Polling starts only here, after all three readiness flags are set.
    /// </summary>
    void ShowWebWorkspace(){
        if(!pageActive||!webReady||!bridgeReady||!cardPaintReady)return;
        showingLegacy=false;legacyWorkspace.Visible=false;loadingPanel.Visible=false;webView.Visible=true;webView.BringToFront();statePollTimer.Start();
    }
    /// <summary>
    /// Stops both timers so no timeout or state post follows the switch, then notifies subscribers.
    /// </summary>
    void ShowLegacyWorkspace(){
        showingLegacy=true;bridgeReadyTimer.Stop();statePollTimer.Stop();webView.Visible=false;loadingPanel.Visible=false;legacyWorkspace.Visible=true;legacyWorkspace.BringToFront();legacyWorkspace.Focus();
        if(PresentationFallbackChanged!=null)PresentationFallbackChanged();
    }
    /// <summary>
    /// initializationFailed makes ActivateForUser keep showing the legacy control until a release
    /// resets it.
    /// </summary>
    void FailToLegacy(string message){
        initializationFailed=true;loadingLabel.Text=message??"AI商品卡页面不可用，已切换到原版页面。";fallbackButton.Visible=true;ShowLegacyWorkspace();
    }
    /// <summary>
    /// Three outcomes: reveal the ready page, keep the fallback, or show the loading panel while
    /// initialization continues.
    /// </summary>
    internal void ActivateForUser(){
        uiLifetime.Activate();pageActive=true;EnsureInitializationStarted();
        if(webReady&&bridgeReady&&!showingLegacy){showingLegacy=false;webView.Visible=true;if(cardPaintReady)ShowWebWorkspace();SendState(false);return;}
        if(initializationFailed||showingLegacy){ShowLegacyWorkspace();return;}
        legacyWorkspace.Visible=false;webView.Visible=true;loadingPanel.Visible=true;loadingPanel.BringToFront();
    }
    /// <summary>
    /// Deactivation stops only polling; the handshake timer keeps running.
    /// </summary>
    internal void SetPageActive(bool active){
        pageActive=active;
        if(!active){statePollTimer.Stop();return;}
        ActivateForUser();
    }
    internal void RefreshWebState(){SendState(false);}
    /// <summary>
    /// A missing or null value gives an empty string; other values are converted with invariant
    /// culture.
    /// </summary>
    static string MessageText(Dictionary<string,object> message,string key){
        object value;if(message==null||!message.TryGetValue(key,out value)||value==null)return String.Empty;
        return Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Never returns null, so the command handler always gets a dictionary, even when the payload
    /// is missing or not an object.
    /// </summary>
    static Dictionary<string,object> MessageDictionary(Dictionary<string,object> message,string key){
        object value;if(message==null||!message.TryGetValue(key,out value))return new Dictionary<string,object>();
        return value as Dictionary<string,object>??new Dictionary<string,object>();
    }
    /// <summary>
    /// Detaches the browser events; base.Dispose then disposes the child controls, including the
    /// web view.
    /// </summary>
    protected override void Dispose(bool disposing){
        if(disposing){
            bridgeReadyTimer.Stop();bridgeReadyTimer.Dispose();
            statePollTimer.Stop();statePollTimer.Dispose();
            commandGate.Dispose();
            if(webView!=null&&webView.CoreWebView2!=null){
                webView.CoreWebView2.WebMessageReceived-=WebViewWebMessageReceived;
                webView.CoreWebView2.NavigationStarting-=WebViewNavigationStarting;
                webView.CoreWebView2.NavigationCompleted-=WebViewNavigationCompleted;
                webView.CoreWebView2.NewWindowRequested-=WebViewNewWindowRequested;
                webView.CoreWebView2.ProcessFailed-=WebViewProcessFailed;
            }
        }
        base.Dispose(disposing);
    }
    void CreateWorkspaceView(){
        // Starts hidden and refuses dropped content; the field's declared type is the base
        // WebView2.
        webView=new BrowserPageView{Dock=System.Windows.Forms.DockStyle.Fill,BackColor=System.Drawing.Color.FromArgb(244,249,255),DefaultBackgroundColor=System.Drawing.Color.FromArgb(244,249,255),Visible=false,AllowExternalDrop=false};
        Controls.Add(webView);
    }
    void InitializeWorkspaceLifetime(){
        // Passes the lifetime a getter for the current view, a busy test (provider state busy, or
        // a command holding the gate), and the release and restore callbacks.
        uiLifetime=new UiPageLifetime(this,"AI商品卡",delegate{return webView;},delegate { return UiWorkspaceBrowser.StateBusy(stateProvider())||commandGate.CurrentCount==0; },ReleaseWorkspaceView,RestoreWorkspaceView);
    }
    void ReleaseWorkspaceView(){
        // Resetting every flag makes a restored view repeat the full navigation and handshake, and
        // clearing lastStateJson guarantees its first state post.
        bridgeReadyTimer.Stop();statePollTimer.Stop();webReady=false;bridgeReady=false;cardPaintReady=false;initializationStarted=false;initializationFailed=false;showingLegacy=false;lastStateJson=String.Empty;
        // The field keeps pointing at the disposed view, which is why the later checks test
        // IsDisposed as well as null.
        if(webView!=null){if(webView.CoreWebView2!=null)BrowserStability.Invalidate(webView.CoreWebView2);Controls.Remove(webView);webView.Dispose();}
    }
    void RestoreWorkspaceView(){
        // Does nothing once the form is disposed or disposing.
        if(IsDisposed||Disposing)return;
        if(webView==null||webView.IsDisposed)CreateWorkspaceView();
        loadingPanel.Visible=true;loadingPanel.BringToFront();
        EnsureInitializationStarted();
    }
}}
