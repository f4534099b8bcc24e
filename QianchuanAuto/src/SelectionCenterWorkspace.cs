/*
 * Builds the HTML page of the data assistant panel and the state that drives it, for a WebView2
 * host. BuildAssistantHtml fills one inline template with the logo as a PNG data URI and a first
 * state object. The page script renders every field of that state and reports user actions back
 * through postMessage. CreateAssistantStatePayload is where the control's assistant fields, the
 * extension result, the quota diagnostics and an optional capture snapshot become that state
 * dictionary. PushAssistantState serializes the dictionary and posts it as JSON, and
 * SetAssistantStatus updates the status and placeholder fields and then pushes. The key names in
 * the dictionary must stay in step with the names the script reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        /// <summary>
        /// The page carries its own style sheet, script and logo, so it needs nothing else to load
        /// beyond item image addresses. The script first renders the embedded state before the host
        /// has pushed anything, and it ends by posting a message of type ready.
        /// </summary>
        private string BuildAssistantHtml()
        {
            // The state is built with no snapshot, so counts are 0 and the item list is empty.
            // Every "</" is written as "<\/" because the JSON is pasted inside a script element,
            // where a "</script>" in any string would end the element early. The escaped form
            // still reads as the same text in JavaScript.
            string initialState = this.serializer.Serialize(this.CreateAssistantStatePayload(null)).Replace("</", "<\\/");
            // Yields an empty string when the logo image cannot be loaded, which leaves the img
            // element with an empty source.
            string logoDataUri = CreateBrandDataUri("logo-mark.png");
            // In the script, state holds the last full state, and applyState merges a partial
            // object into it with Object.assign before rendering, so keys left out keep their old
            // values. Tab and range clicks change state and re-render at once, then post setMode
            // or setRange. The checkboxes and the capture, save, library, export and mapping
            // buttons only post, and the page waits for new state. The mapping interval is clamped
            // to 5 to 15 seconds with 8 as the fallback: typing 20 posts 15, and 0 or text posts 8
            // because Number gives a falsy value.
            string html = BrandRuntime.Text(
@"<!doctype html>
<html lang='zh-CN'>
<head>
<meta charset='utf-8'>
<meta name='viewport' content='width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no'>
<style>
*{box-sizing:border-box}
html,body{width:100%;height:100%;margin:0;overflow:hidden;background:#f4f7fb;color:#142242;font-family:'Microsoft YaHei','Segoe UI',sans-serif}
button,select,input{font:inherit}
.viewport{width:100%;height:100%;padding:2px 2px 12px;overflow:hidden}
.shell{height:100%;overflow:hidden;display:grid;grid-template-rows:auto auto auto auto auto auto auto auto auto minmax(0,1fr) auto auto;background:#fff;border:1.5px solid #c8d8ee;border-radius:14px;padding:16px 18px 14px;box-shadow:0 1px 4px rgba(32,65,120,.06);scrollbar-width:none;-ms-overflow-style:none}
.shell::-webkit-scrollbar{width:0;height:0;display:none}
.brand{display:flex;align-items:center;justify-content:center;gap:12px;height:54px}
.brand img{width:54px;height:48px;object-fit:contain;flex:0 0 auto}
.brand-title{font-size:20px;line-height:1;font-weight:800;letter-spacing:-.4px;color:#122242;white-space:nowrap}
.tabs{height:42px;display:grid;grid-template-columns:1fr 1fr;border-bottom:1px solid #e2e9f3;margin:0 0 8px}
.tab{position:relative;border:0;background:#fff;color:#314160;font-size:15px;font-weight:700;cursor:pointer;padding:0 4px;white-space:nowrap}
.tab.active{color:#1769ff}
.tab.active:after{content:'';position:absolute;left:10%;right:10%;bottom:-1px;height:3px;border-radius:3px;background:#1769ff}
.status{height:38px;display:flex;align-items:center;color:#12a85a;font-size:15px;font-weight:700;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.status.error{color:#dc4c4c}.status.busy{color:#1769ff}
.quota-diagnostic{margin:2px 0 8px;padding:10px 11px;border:1px solid #cbd9ed;border-radius:9px;background:#f8fbff;color:#344766;font-size:12px;line-height:1.5}
.quota-title{display:flex;align-items:center;justify-content:space-between;gap:8px;margin-bottom:6px;color:#1769ff;font-size:13px;font-weight:800}.quota-readonly{color:#12a85a;font-size:11px;font-weight:700;white-space:nowrap}
.quota-grid{display:grid;grid-template-columns:1fr 1fr;gap:3px 9px}.quota-value{font-weight:800;color:#142242;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}.quota-message{grid-column:1/-1;color:#73839d;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}.quota-message.error{color:#dc4c4c}
.metrics{display:grid;grid-template-columns:repeat(3,minmax(0,1fr));gap:9px;margin:3px 0 12px}
.metric{height:90px;border:1.5px solid #9ebce5;border-radius:10px;background:#f4f9ff;text-align:center;padding:10px 2px 6px}
.metric-name{font-size:15px;color:#465674;line-height:21px;white-space:nowrap}
.metric-value{font-size:32px;line-height:43px;font-weight:750;color:#1769ff;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.range-row{position:relative;z-index:20;display:grid;grid-template-columns:68px minmax(0,1fr);align-items:center;gap:6px;height:48px;overflow:visible}
.range-row label{font-size:14px;color:#435371;white-space:nowrap}
.range-control{position:relative;min-width:0}
.range-select{width:100%;height:38px;border:1px solid #bfd1ea;border-radius:8px;background:#fff;color:#324465;padding:0 12px 0 11px;outline:none;cursor:pointer;font-size:14px;display:flex;align-items:center;justify-content:space-between;gap:10px;text-align:left;transition:border-color .15s ease,box-shadow .15s ease,background .15s ease}
.range-select:hover{border-color:#91b4e8;background:#fafdff}.range-select:focus,.range-select.open{border-color:#5389f4;box-shadow:0 0 0 2px rgba(83,137,244,.12);background:#fff}
.range-chevron{width:8px;height:8px;border-right:2px solid #435371;border-bottom:2px solid #435371;transform:rotate(45deg) translateY(-2px);transform-origin:center;flex:0 0 auto;transition:transform .16s ease}
.range-select.open .range-chevron{transform:rotate(225deg) translate(-1px,-1px)}
.range-menu{position:absolute;left:0;right:0;top:44px;display:none;padding:5px;background:#fff;border:1px solid #a9c3e7;border-radius:9px;box-shadow:0 10px 24px rgba(31,72,132,.16);z-index:100;overflow:hidden}
.range-menu.open{display:grid;gap:3px}
.range-option{width:100%;height:38px;border:0;border-radius:6px;background:#fff;color:#324465;padding:0 11px;text-align:left;font-size:14px;cursor:pointer;white-space:nowrap;transition:background .12s ease,color .12s ease}
.range-option:hover,.range-option:focus{outline:none;background:#edf5ff;color:#1769ff}.range-option.selected{background:#1769ff;color:#fff;font-weight:700}.range-option.selected:hover,.range-option.selected:focus{background:#0f5eea;color:#fff}
.options{display:flex;align-items:center;gap:20px;height:44px;color:#2f4060;font-size:14px;white-space:nowrap}
.check{display:flex;align-items:center;gap:8px;cursor:pointer}.check input{width:18px;height:18px;margin:0;accent-color:#1769ff;cursor:pointer}
.mapping-controls{display:grid;grid-template-columns:minmax(0,1fr) 72px 104px;align-items:center;gap:7px;min-height:48px;margin:0 0 4px;padding:7px 8px;border:1px solid #bdd0ea;border-radius:9px;background:#f7fbff}.mapping-controls[hidden]{display:none}.mapping-progress{min-width:0;color:#51627e;font-size:12px;line-height:1.45;white-space:normal}.mapping-interval{height:32px;width:100%;border:1px solid #a9c3e7;border-radius:7px;background:#fff;color:#263a5a;padding:0 5px;text-align:center;outline:none}.mapping-button{height:32px;border:1px solid #1769ff;border-radius:7px;background:#1769ff;color:#fff;font-size:12px;font-weight:700;cursor:pointer;white-space:nowrap}.mapping-button.stop{border-color:#dc4c4c;background:#dc4c4c}.mapping-button:disabled{cursor:not-allowed;opacity:.6}
.section-title{height:36px;display:flex;align-items:center;color:#4a5b7a;font-size:15px;font-weight:700}
.preview{display:grid;gap:6px;min-height:0;overflow-y:auto;overflow-x:hidden;align-content:start;scrollbar-width:none;-ms-overflow-style:none}
.preview::-webkit-scrollbar{width:0;height:0;display:none}
.product{min-height:96px;border:1px solid #bdd0ea;border-radius:9px;background:#fff;padding:6px;display:grid;grid-template-columns:68px minmax(0,1fr);gap:9px;overflow:hidden}
.thumb{width:68px;height:56px;border-radius:6px;object-fit:cover;background:#f4f7fb}
.product-info{min-width:0;display:flex;flex-direction:column;justify-content:space-between;padding:1px 0}
.product-title{font-size:13px;line-height:17px;color:#26334e;display:-webkit-box;-webkit-line-clamp:2;-webkit-box-orient:vertical;overflow:hidden;word-break:break-all}
.product-meta{display:flex;align-items:center;justify-content:space-between;gap:6px;min-width:0}
.price{font-size:15px;font-weight:700;color:#f42c2c;white-space:nowrap}.commission{font-size:12px;color:#435067;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.item-actions{grid-column:1/-1;display:grid;grid-template-columns:repeat(5,minmax(0,1fr));gap:5px;margin-top:1px}.item-action{height:25px;border:1px solid #a9c6ee;border-radius:6px;background:#f8fbff;color:#1769ff;font-size:11px;cursor:pointer;white-space:nowrap;overflow:hidden;padding:0 3px}.item-action:hover{background:#eaf3ff}.item-action:disabled{color:#93a1b6;border-color:#d9e1ec;background:#f5f7fa;cursor:not-allowed}
.placeholder{min-height:126px;border:1px dashed #cbd8eb;border-radius:9px;background:#f8fbff;color:#6f7f99;display:flex;align-items:center;justify-content:center;text-align:center;padding:20px;font-size:14px;line-height:1.65}
.actions{display:grid;gap:10px;margin-top:14px}.secondary-actions{display:grid;grid-template-columns:1fr 1fr 1fr;gap:7px}
.action{height:46px;border-radius:8px;font-size:14px;font-weight:700;cursor:pointer;transition:.15s ease;white-space:nowrap;overflow:hidden;padding:0 6px}
.action.primary{border:1px solid #1769ff;background:#1769ff;color:#fff}.action.primary:hover{background:#0a57eb}
.action.primary.stop{border-color:#dc4c4c;background:#dc4c4c}.action.primary.stop:hover{background:#c53e3e}
.action.secondary{border:1px solid #70a3ff;background:#fff;color:#1769ff}.action.secondary:hover{background:#f2f7ff}
.action:disabled{cursor:not-allowed;opacity:.58}
.local{height:32px;display:flex;align-items:center;justify-content:space-between;gap:8px;color:#75849e;font-size:13px}.shield{margin-right:7px;color:#8396b4}.extension-ok{color:#12a85a;font-weight:700}.extension-error{color:#dc4c4c;font-weight:700}
@media(max-width:300px){.shell{padding:14px 12px 16px}.brand img{width:46px}.brand-title{font-size:18px}.metrics{gap:6px}.metric{height:84px}.metric-value{font-size:29px}.range-row{grid-template-columns:62px minmax(0,1fr)}.range-row label{font-size:13px}.range-select,.range-option{font-size:12px}.range-select{padding:0 10px 0 7px}.range-option{padding:0 7px}.options{gap:12px;font-size:13px}.mapping-controls{grid-template-columns:minmax(0,1fr) 58px 88px;padding:6px}.mapping-button{font-size:11px}.product{grid-template-columns:74px minmax(0,1fr)}.thumb{width:74px;height:64px}.action{font-size:13px}.secondary-actions{gap:7px}}
</style>
</head>
<body>
<div class='viewport'><main class='shell' aria-label='创爆数据助手网页'>
  <header class='brand'><img src='__LOGO__' alt='创爆'><div class='brand-title'>创爆数据助手</div></header>
  <nav class='tabs' aria-label='数据助手模式'><button id='tabCompetitor' class='tab' type='button'>竞品采集</button><button id='tabCompass' class='tab' type='button'>罗盘数据</button></nav>
  <div id='status' class='status'></div>
  <section class='quota-diagnostic' aria-label='平台额度诊断'><div class='quota-title'><span>平台额度诊断</span><span class='quota-readonly'>只读 · 不改响应</span></div><div class='quota-grid'><div>剩余次数：<span id='quotaRemaining' class='quota-value'>等待接口</span></div><div>可查看：<span id='quotaViewable' class='quota-value'>等待接口</span></div><div>额度 HTTP：<span id='quotaHttp' class='quota-value'>未捕获</span></div><div>详情接口：<span id='detailHttp' class='quota-value'>未捕获</span></div><div id='quotaMessage' class='quota-message'>尚未捕获额度响应</div><div id='quotaTime' class='quota-message'>捕获时间：-</div></div></section>
  <section class='metrics' aria-label='识别数量'>
    <div class='metric'><div class='metric-name'>商品</div><div id='productCount' class='metric-value'>0</div></div>
    <div class='metric'><div class='metric-name'>达人</div><div id='creatorCount' class='metric-value'>0</div></div>
    <div class='metric'><div class='metric-name'>视频</div><div id='videoCount' class='metric-value'>0</div></div>
  </section>
  <div class='range-row'><label id='rangeLabel'>采集范围</label><div id='rangeControl' class='range-control'><button id='range' class='range-select' type='button' role='combobox' aria-labelledby='rangeLabel rangeText' aria-haspopup='listbox' aria-expanded='false'><span id='rangeText'>当前筛选结果</span><span class='range-chevron' aria-hidden='true'></span></button><div id='rangeMenu' class='range-menu' role='listbox' aria-labelledby='rangeLabel'><button class='range-option' type='button' role='option' data-value='page'>当前页面</button><button class='range-option selected' type='button' role='option' data-value='filter'>当前筛选结果</button></div></div></div>
  <div class='options'><label class='check'><input id='autoPaging' type='checkbox'>自动翻页</label><label class='check'><input id='deduplicate' type='checkbox'>智能去重</label></div>
  <section id='mappingControls' class='mapping-controls' aria-label='罗盘当前页映射'><div id='mappingProgress' class='mapping-progress'>当前页逐条映射尚未开始</div><input id='mappingInterval' class='mapping-interval' type='number' min='5' max='15' step='1' value='8' aria-label='映射间隔秒数'><button id='mapping' class='mapping-button' type='button'>逐条映射</button></section>
  <div class='section-title'>已识别商品（预览）</div>
  <section id='preview' class='preview' aria-live='polite'></section>
  <section class='actions'><button id='capture' class='action primary' type='button'>批量采集</button><div class='secondary-actions'><button id='save' class='action secondary' type='button'>保存到创爆</button><button id='library' class='action secondary' type='button'>我的选品</button><button id='export' class='action secondary' type='button'>导出 Excel</button></div></section>
  <footer class='local'><span><span class='shield'>♢</span>数据仅保存在本地</span><span id='extensionStatus'>插件检查中</span></footer>
</main></div>
<script>
const initialState=__INITIAL_STATE__;
let state=initialState;
const byId=id=>document.getElementById(id);
const post=message=>{if(window.chrome&&window.chrome.webview)window.chrome.webview.postMessage(message)};
function renderItems(){
  const host=byId('preview');host.replaceChildren();
  if(state.placeholder){const box=document.createElement('div');box.className='placeholder';box.textContent=state.placeholder;host.appendChild(box);return}
  (state.items||[]).forEach(item=>{
    const row=document.createElement('article');row.className='product';
    const image=document.createElement('img');image.className='thumb';image.alt=item.title?item.title+'封面':'商品或视频封面';image.src=item.image||'';
    const info=document.createElement('div');info.className='product-info';
    const title=document.createElement('div');title.className='product-title';title.textContent=item.title||'';
    const meta=document.createElement('div');meta.className='product-meta';
    const price=document.createElement('span');price.className='price';price.textContent=item.price||'已识别';
    const commission=document.createElement('span');commission.className='commission';commission.textContent=item.commission||'来自当前页面';
    const actions=document.createElement('div');actions.className='item-actions';
    const addAction=(label,action,enabled=true)=>{const button=document.createElement('button');button.className='item-action';button.type='button';button.textContent=label;button.disabled=!enabled;button.addEventListener('click',()=>post({type:'itemAction',action,id:item.id}));actions.appendChild(button)};
    addAction('详情','open',!!item.href);addAction('透视','insight',item.kind==='product'&&!!item.rawId);addAction('映射','map',state.mode==='罗盘数据'&&item.kind==='product'&&!!item.rawId);addAction('自选','select',!!item.persistable);addAction('追踪','track',!!item.persistable);addAction('找货源','source',item.kind==='product');
    meta.append(price,commission);info.append(title,meta);row.append(image,info,actions);host.appendChild(row);
  });
  if(!host.children.length){const box=document.createElement('div');box.className='placeholder';box.textContent='当前页面暂未识别到商品或数据行。';host.appendChild(box)}
}
function render(){
  byId('tabCompetitor').classList.toggle('active',state.mode==='竞品采集');
  byId('tabCompass').classList.toggle('active',state.mode==='罗盘数据');
  const status=byId('status');status.textContent=state.status||'';status.className='status'+(state.busy?' busy':((state.status||'').includes('失败')?' error':''));
  const diagnostic=state.quotaDiagnostic||{};byId('quotaRemaining').textContent=diagnostic.remaining||'等待接口';byId('quotaViewable').textContent=diagnostic.viewable||'等待接口';byId('quotaHttp').textContent=diagnostic.http||'未捕获';byId('detailHttp').textContent=(diagnostic.detailHttp||'未捕获')+(diagnostic.detailEndpoint&&diagnostic.detailEndpoint!=='尚未调用详情接口'?' · '+diagnostic.detailEndpoint:'');const quotaMessage=byId('quotaMessage');quotaMessage.textContent=diagnostic.message||'尚未捕获额度响应';quotaMessage.classList.toggle('error',!!diagnostic.observed&&String(diagnostic.http||'').charAt(0)!=='2');byId('quotaTime').textContent='捕获时间：'+(diagnostic.observedAt||'-')+(diagnostic.serverTime&&diagnostic.serverTime!=='-'?' · 服务端 '+diagnostic.serverTime:'')+(diagnostic.detailObservedAt&&diagnostic.detailObservedAt!=='-'?' · 详情 '+diagnostic.detailObservedAt:'');
  byId('productCount').textContent=String(state.productCount??0);byId('creatorCount').textContent=String(state.creatorCount??0);byId('videoCount').textContent=String(state.videoCount??0);
  const extensionStatus=byId('extensionStatus');extensionStatus.textContent=state.extensionStatus||'插件检查中';extensionStatus.className=state.extensionReady?'extension-ok':(state.extensionFailed?'extension-error':'');
  const rangeValue=state.range==='page'?'page':'filter';byId('range').dataset.value=rangeValue;byId('rangeText').textContent=rangeValue==='page'?'当前页面':'当前筛选结果';document.querySelectorAll('.range-option').forEach(option=>{const selected=option.dataset.value===rangeValue;option.classList.toggle('selected',selected);option.setAttribute('aria-selected',selected?'true':'false')});byId('autoPaging').checked=!!state.autoPaging;byId('deduplicate').checked=!!state.deduplicate;
  const mappingControls=byId('mappingControls');mappingControls.hidden=state.mode!=='罗盘数据';byId('mappingProgress').textContent=state.mappingProgress||'当前页逐条映射尚未开始';byId('mappingInterval').value=String(state.mappingInterval||8);byId('mappingInterval').disabled=!!state.mappingBusy;byId('mapping').textContent=state.mappingBusy?'停止映射':'逐条映射';byId('mapping').classList.toggle('stop',!!state.mappingBusy);
  byId('capture').disabled=false;byId('capture').textContent=state.busy?'停止采集':'批量采集';byId('capture').classList.toggle('stop',!!state.busy);renderItems();
}
function setRangeMenu(open){byId('rangeMenu').classList.toggle('open',open);byId('range').classList.toggle('open',open);byId('range').setAttribute('aria-expanded',open?'true':'false')}
window.dorberelAssistant={applyState:next=>{state=Object.assign({},state,next||{});render()}};
byId('tabCompetitor').addEventListener('click',()=>{state.mode='竞品采集';render();post({type:'setMode',value:'竞品采集'})});
byId('tabCompass').addEventListener('click',()=>{state.mode='罗盘数据';render();post({type:'setMode',value:'罗盘数据'})});
byId('range').addEventListener('click',()=>setRangeMenu(!byId('rangeMenu').classList.contains('open')));
byId('range').addEventListener('keydown',event=>{if(event.key==='Enter'||event.key===' '||event.key==='ArrowDown'){event.preventDefault();setRangeMenu(true)}else if(event.key==='Escape'){setRangeMenu(false)}});
document.querySelectorAll('.range-option').forEach(option=>option.addEventListener('click',()=>{const value=option.dataset.value;state.range=value;setRangeMenu(false);render();post({type:'setRange',value})}));
document.addEventListener('click',event=>{if(!byId('rangeControl').contains(event.target))setRangeMenu(false)});
document.addEventListener('keydown',event=>{if(event.key==='Escape')setRangeMenu(false)});
byId('autoPaging').addEventListener('change',event=>post({type:'setOption',name:'autoPaging',value:event.target.checked}));
byId('deduplicate').addEventListener('change',event=>post({type:'setOption',name:'deduplicate',value:event.target.checked}));
byId('mappingInterval').addEventListener('change',event=>{const value=Math.max(5,Math.min(15,Number(event.target.value)||8));event.target.value=String(value);post({type:'setMappingInterval',value})});
byId('mapping').addEventListener('click',()=>post({type:'mapCurrentPage'}));
byId('capture').addEventListener('click',()=>post({type:'capture'}));byId('save').addEventListener('click',()=>post({type:'save'}));byId('library').addEventListener('click',()=>post({type:'openLibrary'}));byId('export').addEventListener('click',()=>post({type:'export'}));
render();post({type:'ready'});
</script>
</body>
</html>");

            // The template has passed through BrandRuntime.Text before the placeholders are
            // filled, so the logo data and the serialized state are inserted untouched by it. The
            // logo goes in first, and base64 data has no underscores, so it cannot create a new
            // __INITIAL_STATE__ token. The state is inserted last, so its text is never scanned
            // for __LOGO__.
            return BrandRuntime.Text(html)
                .Replace("__LOGO__", logoDataUri)
                .Replace("__INITIAL_STATE__", initialState);
        }

        /// <summary>
        /// Returns a plain dictionary that JavaScriptSerializer turns into the object the page
        /// script reads. A null snapshot gives zero counts, an empty page title and no items, which
        /// is how the first embedded state is built. Every other field comes from the control's
        /// current assistant fields either way.
        /// </summary>
        private Dictionary<string, object> CreateAssistantStatePayload(SelectionCaptureSnapshot snapshot)
        {
            // Stays empty when there is no snapshot. The script then shows its own empty-page
            // placeholder unless a placeholder text is set.
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            if (snapshot != null)
            {
                // Only the first 250 captured items are sent, which bounds the size of each posted
                // message and of the preview list. The three counts still come from the snapshot's
                // own totals, so they can exceed the number of rows shown.
                foreach (SelectionCaptureItem item in snapshot.Items.Take(250))
                {
                    // Each null field becomes an empty string so the script's fallbacks apply: an
                    // empty price shows as 已识别 and an empty image gives a blank source. The item
                    // buttons depend on these keys. 详情 needs href, 透视 needs kind "product" and a
                    // rawId, and 映射 also needs the 罗盘数据 mode. 自选 and 追踪 need persistable, and 找货源
                    // needs kind "product". A null Description already becomes 来自当前页面 here, so the
                    // script's matching fallback only applies to an empty description.
                    items.Add(new Dictionary<string, object>
                    {
                        { "title", item.Title ?? string.Empty },
                        { "product", item.Product ?? string.Empty },
                        { "author", item.Author ?? string.Empty },
                        { "price", item.Price ?? string.Empty },
                        { "commission", item.Description ?? "来自当前页面" },
                        { "image", item.Image ?? string.Empty },
                        { "mediaUrl", item.MediaUrl ?? string.Empty },
                        { "id", item.Id ?? string.Empty },
                        { "rawId", item.RawId ?? string.Empty },
                        { "kind", item.Kind ?? string.Empty },
                        { "href", item.Href ?? string.Empty },
                        { "quality", item.Quality ?? string.Empty },
                        { "metrics", item.Metrics ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) },
                        { "persistable", IsPersistableSelectionItem(item) }
                    });
                }
            }
            // The page address comes from the main browser control, not from the assistant's
            // WebView. It is empty until that browser's CoreWebView2 exists.
            string pageUrl = browser != null && browser.CoreWebView2 != null ? browser.CoreWebView2.Source : string.Empty;
            // Worked example for mappingProgress: busy with 3 of 10 done and 1 failed gives "正在映射
            // 3/10 · 失败 1". Not busy with 10 of 10 and none failed gives "本页已处理 10/10 · 全部成功", and
            // a total of 0 gives the not-started text. extensionReady and extensionFailed are both
            // false while no load result exists, which leaves the footer status uncoloured. The
            // range is "filter" when assistantRangeAllResults is set and "page" otherwise,
            // matching the two menu options.
            return new Dictionary<string, object>
            {
                { "mode", activeAssistantMode },
                { "status", assistantStatus },
                { "loggedIn", dedicatedLoginCompleted },
                { "pageUrl", pageUrl },
                { "pageTitle", snapshot == null ? string.Empty : (snapshot.PageTitle ?? string.Empty) },
                { "busy", assistantCaptureBusy },
                { "range", assistantRangeAllResults ? "filter" : "page" },
                { "autoPaging", assistantAutoPaging },
                { "deduplicate", assistantDeduplicate },
                { "mappingBusy", assistantMappingBusy },
                { "mappingInterval", assistantMappingIntervalSeconds },
                { "mappingProgress", assistantMappingBusy ? "正在映射 " + assistantMappingCompleted + "/" + assistantMappingTotal + (assistantMappingFailed > 0 ? " · 失败 " + assistantMappingFailed : string.Empty) : assistantMappingTotal > 0 ? "本页已处理 " + assistantMappingCompleted + "/" + assistantMappingTotal + (assistantMappingFailed > 0 ? " · 失败 " + assistantMappingFailed : " · 全部成功") : "当前页逐条映射尚未开始" },
                { "extensionReady", extensionLoadResult != null && extensionLoadResult.Success },
                { "extensionFailed", extensionLoadResult != null && !extensionLoadResult.Success },
                { "extensionStatus", GetExtensionStatusText() },
                { "quotaDiagnostic", new Dictionary<string, object>
                    {
                        { "observed", quotaDiagnosticObserved },
                        { "remaining", quotaDiagnosticRemaining },
                        { "viewable", quotaDiagnosticViewable },
                        { "http", quotaDiagnosticHttp },
                        { "observedAt", quotaDiagnosticObservedAt },
                        { "serverTime", quotaDiagnosticServerTime },
                        { "message", quotaDiagnosticMessage },
                        { "detailEndpoint", detailDiagnosticEndpoint },
                        { "detailHttp", detailDiagnosticHttp },
                        { "detailObservedAt", detailDiagnosticObservedAt }
                    }
                },
                { "productCount", snapshot == null ? 0 : snapshot.ProductCount },
                { "creatorCount", snapshot == null ? 0 : snapshot.CreatorCount },
                { "videoCount", snapshot == null ? 0 : snapshot.VideoCount },
                { "placeholder", assistantPlaceholder },
                { "items", items }
            };
        }

        /// <summary>
        /// Maps the extension state to footer text in priority order: no load result yet, a failed
        /// load, observed capture traffic, then merely loaded. Example: a successful load with no
        /// capture seen shows the version. Once a capture is seen and lastExtensionEndpoint is set,
        /// that endpoint follows 插件已连接.
        /// </summary>
        private string GetExtensionStatusText()
        {
            if (extensionLoadResult == null)
                return "插件检查中";
            if (!extensionLoadResult.Success)
                return "插件未加载";
            if (extensionCaptureObserved)
                return string.IsNullOrWhiteSpace(lastExtensionEndpoint) ? "插件已连接" : "插件已连接 · " + lastExtensionEndpoint;
            return "插件已加载 v" + extensionLoadResult.Version;
        }

        /// <summary>
        /// Builds three fixed preview items with drawn thumbnails. They carry only title, price,
        /// commission and image, so the script disables all six action buttons for them, because
        /// each button needs an href, kind, rawId or persistable flag.
        /// </summary>
        private static List<Dictionary<string, object>> CreateSampleAssistantItems()
        {
            return new List<Dictionary<string, object>>
            {
                CreateSampleAssistantItem(0, "植护抽纸家用实惠整箱面巾纸卫生纸餐巾纸", "¥19.90", "佣金率 20%"),
                CreateSampleAssistantItem(1, "韩束芦荟胶补水保湿修护晒后舒缓凝胶正品", "¥39.90", "佣金率 25%"),
                CreateSampleAssistantItem(2, "三只松鼠每日坚果750g混合坚果礼盒装", "¥69.90", "佣金率 15%")
            };
        }

        /// <summary>
        /// kind is passed to CreateSamplePreviewThumbnail along with an 84 by 70 size. The sample
        /// list uses 0, 1 and 2.
        /// </summary>
        private static Dictionary<string, object> CreateSampleAssistantItem(int kind, string title, string price, string commission)
        {
            // The bitmap is disposed when the using block ends, which is after BitmapToDataUri has
            // already encoded it, so the returned dictionary holds only the text form.
            using (Bitmap image = CreateSamplePreviewThumbnail(kind, 84, 70))
            {
                return new Dictionary<string, object>
                {
                    { "title", title },
                    { "price", price },
                    { "commission", commission },
                    { "image", BitmapToDataUri(image) }
                };
            }
        }

        /// <summary>
        /// Encodes the bitmap as PNG in memory and returns it as a data URI that an img src can use
        /// directly. A null bitmap gives an empty string, which the page shows as an image with no
        /// source.
        /// </summary>
        private static string BitmapToDataUri(Bitmap bitmap)
        {
            if (bitmap == null)
                return string.Empty;
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                // MemoryStream.ToArray returns only the bytes written, not the stream's spare
                // buffer capacity, so the base64 text holds exactly the PNG data.
                return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Loads a brand image by file name and converts it to a PNG data URI. It returns an empty
        /// string when LoadBrandImage gives null. The image is copied into a new Bitmap because
        /// BitmapToDataUri takes a Bitmap, and both the loaded image and the copy are disposed.
        /// </summary>
        private static string CreateBrandDataUri(string fileName)
        {
            using (Image image = LoadBrandImage(fileName))
            {
                if (image == null)
                    return string.Empty;
                using (Bitmap bitmap = new Bitmap(image))
                    return BitmapToDataUri(bitmap);
            }
        }


        /// <summary>
        /// Sends the current state to the assistant page as a JSON web message. In 罗盘数据 mode, when
        /// no batch capture is running, it first captures the page again so the counts and items
        /// are fresh. Any exception in that path, including one from posting, falls back to sending
        /// lastSnapshot. Being async void, it cannot be awaited, and control returns to the caller
        /// at the first await.
        /// </summary>
        private async void PushAssistantState()
        {
            // Nothing is sent before the assistant WebView has its CoreWebView2. Until then the
            // page shows the state embedded in its HTML.
            if (assistantBrowser == null || assistantBrowser.CoreWebView2 == null)
                return;
            // While a batch capture is running, the page is not read again and the stored snapshot
            // is sent instead.
            if (activeAssistantMode == "罗盘数据" && !assistantCaptureBusy)
            {
                try
                {
                    SelectionCaptureSnapshot snapshot = await CaptureSelectionCenterPageAsync(true, true, false, false);
                    string snapshotJson = serializer.Serialize(CreateAssistantStatePayload(snapshot));
                    // Returning here skips the fallback post, so a successful call sends exactly
                    // one message.
                    assistantBrowser.CoreWebView2.PostWebMessageAsJson(snapshotJson);
                    return;
                }
                catch { }
            }
            // Reached in every other mode, during a capture, or after the re-capture threw.
            // lastSnapshot may be null, which sends zero counts and no items.
            string json = serializer.Serialize(CreateAssistantStatePayload(lastSnapshot));
            assistantBrowser.CoreWebView2.PostWebMessageAsJson(json);
        }

        /// <summary>
        /// A blank status becomes the default recognised-page text, and a null placeholder becomes
        /// an empty string. The script treats an empty placeholder as none and renders the items.
        /// It colours the status blue while busy and red when the text contains 失败, so failure
        /// messages need that word to show as errors.
        /// </summary>
        private void SetAssistantStatus(string value, string placeholder)
        {
            assistantStatus = string.IsNullOrWhiteSpace(value) ? "●  已识别当前页面" : value;
            assistantPlaceholder = placeholder ?? string.Empty;
            // Each status change triggers a full push, which in 罗盘数据 mode also re-captures the
            // page unless a capture is running.
            PushAssistantState();
        }
    }
}
