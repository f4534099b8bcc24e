/*
 * Uploads a generated image atlas into an existing Qianchuan plan by running fetch calls inside
 * the shop's logged-in WebView2 page. UploadAsync validates the request, picks the session's view,
 * navigates it to the advertiser's page, and then uploads each image in order, collecting the
 * returned material ids. Finally it posts one carousel material holding all ids and the text
 * fields, and treats status_code "0" as confirmation. RunAsync and NavigateAsync do the browser
 * work: scripts store their answer under a unique window key that RunAsync polls, because the
 * fetch finishes after the script returns. Validation problems come back as failed results rather
 * than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>
    /// The GraphicQianchuanUploadHandler of the program: writes an AI graphic atlas (images, title,
    /// text and music) into an existing Qianchuan plan through the shop's logged-in Qianchuan
    /// browser session. It only adds material to the plan; it never starts delivery.
    /// </summary>
    internal sealed class QianchuanGraphicAtlasPublisher
    {
        /// <summary>
        /// Origin of the page that every navigation targets. The scripts use relative fetch paths
        /// and included credentials, so they rely on the view being on this origin.
        /// </summary>
        private const string QianchuanOrigin = "https://qianchuan.jinritemai.com";
        private readonly Func<string, AccountSession> sessionProvider;

        /// <param name="sessionProvider">The account session of a session slot (or shop name when no slot is given).</param>
        internal QianchuanGraphicAtlasPublisher(Func<string, AccountSession> sessionProvider)
        {
            this.sessionProvider = sessionProvider;
        }

        /// <summary>
        /// Progress moves from 5 for navigation through 10–80 for images and 85 for the plan write,
        /// ending at 100. Cancellation throws rather than returning a failed result.
        /// </summary>
        internal async Task<GraphicQianchuanUploadResult> UploadAsync(GraphicQianchuanUploadRequest request, IProgress<GraphicUploadProgress> progress, CancellationToken cancellationToken)
        {
            // Each file must exist before anything is sent, so a missing image fails the whole
            // upload early.
            if (request == null || request.ImageFiles == null || request.ImageFiles.Count == 0 || request.ImageFiles.Any(path => !File.Exists(path)))
                return Failed("invalid_request", "图集图片不完整，请重新生成后再上传。", request);
            // Both ids must be 6 to 32 digits, which keeps them plain digits when they are
            // concatenated into the page URL and the fetch paths.
            if (!Regex.IsMatch(request.AdvertiserId ?? string.Empty, "^\\d{6,32}$") || !Regex.IsMatch(request.PlanId ?? string.Empty, "^\\d{6,32}$"))
                return Failed("invalid_request", "千川账户或计划编号无效。", request);
            // The session slot is preferred; the shop name is used as the key only when no slot is
            // given.
            AccountSession session = sessionProvider == null ? null : sessionProvider(string.IsNullOrWhiteSpace(request.SessionSlot) ? request.ShopName : request.SessionSlot);
            WebView2 view = session == null ? null : session.QianchuanWebView;
            if (view == null || view.IsDisposed)
                return Failed("session_missing", "店铺千川账户未登录，请先登录后再上传。", request);
            Report(progress, "正在打开千川计划", 5);
            // Loads the advertiser's page first, so the later fetch calls run on the Qianchuan
            // origin with the session's cookies.
            string failure = await NavigateAsync(view, QianchuanOrigin + "/uni-prom?aavid=" + request.AdvertiserId, cancellationToken);
            if (failure != null) return Failed("connection_failed", "无法连接千川：" + failure, request);

            var materialIds = new List<string>();
            for (int index = 0; index < request.ImageFiles.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Integer arithmetic spreads images over 10–80: with 3 images the percents are 10,
                // 10+70/3=33 and 10+140/3=56.
                Report(progress, "正在上传第 " + (index + 1) + " / " + request.ImageFiles.Count + " 张图片", 10 + index * 70 / request.ImageFiles.Count);
                string path = request.ImageFiles[index];
                // The script takes key, file name, base64 data and advertiser id. It clears its
                // key, rebuilds the bytes from base64, posts them as multipart form data labelled
                // image/png, and stores the response text, or a status_code -1 JSON with the
                // error, under the key. It returns at once, so RunAsync polls for the answer.
                string script = "(function(k,n,b,a){window[k]=null;var bin=atob(b),u=new Uint8Array(bin.length);for(var i=0;i<bin.length;i++)u[i]=bin.charCodeAt(i);"
                    + "var f=new FormData();f.append('fileName',n);f.append('imageMode','155');f.append('Filedata',new Blob([u],{type:'image/png'}),n);f.append('aavid',a);"
                    + "fetch('/ad/api/creation/v1/material/upload-image-by-mode?aavid='+a,{method:'POST',body:f,credentials:'include'}).then(function(r){return r.text();}).then(function(t){window[k]=t;},function(e){window[k]=JSON.stringify({status_code:-1,message:String(e)});});return 'started';})";
                // The whole file is read into memory and base64-encoded to pass it into the page
                // as a string argument.
                string answer = await RunAsync(view, script, new object[] { Path.GetFileName(path), Convert.ToBase64String(File.ReadAllBytes(path)), request.AdvertiserId }, cancellationToken);
                QianchuanImageUploadArtifact artifact;
                string message;
                // The first image that fails stops the upload. Materials already uploaded stay
                // uploaded, but nothing is added to the plan.
                if (!QianchuanImageProtocolParser.TryParseUploadResponse(answer, out artifact, out message))
                    return Failed("image_upload_failed", "第 " + (index + 1) + " 张图片上传失败：" + message, request);
                materialIds.Add(artifact.MaterialId);
            }

            Report(progress, "正在把图文素材加入计划", 85);
            // One carousel entry carries every material id in upload order, together with the
            // title, body text and music.
            var body = new Dictionary<string, object>
            {
                { "ad_id", request.PlanId }, { "aavid", request.AdvertiserId },
                { "product_ids", GraphicPlanProductPolicy.Normalize(request, string.Empty) },
                { "carousel_materials", new[] { new Dictionary<string, object> { { "image_material_ids", materialIds.ToArray() }, { "title", request.Title ?? string.Empty }, { "content", request.Content ?? string.Empty }, { "music_uri", request.MusicUri ?? string.Empty } } } }
            };
            string addScript = "(function(k,a,b){window[k]=null;fetch('/ad/api/pmc/v1/uni-promotion/material/add-uni-prom-materials?aavid='+a,{method:'POST',headers:{'content-type':'application/json'},body:b,credentials:'include'})"
                + ".then(function(r){return r.text();}).then(function(t){window[k]=t;},function(e){window[k]=JSON.stringify({status_code:-1,message:String(e)});});return 'started';})";
            // The body goes in as one JSON string. RunAsync serializes it again as a string
            // literal, so the page receives exactly this JSON text as the fetch body.
            string added = await RunAsync(view, addScript, new object[] { request.AdvertiserId, new JavaScriptSerializer().Serialize(body) }, cancellationToken);
            var root = new JavaScriptSerializer().DeserializeObject(added ?? string.Empty) as Dictionary<string, object>;
            object code;
            // The plan write counts as confirmed only when status_code converts to "0". Anything
            // else, including an unparsed answer, is reported as add_failed with the raw response
            // text.
            bool confirmed = root != null && root.TryGetValue("status_code", out code) && Convert.ToString(code) == "0";
            Report(progress, confirmed ? "千川已确认写入计划" : "千川未确认写入", 100);
            return new GraphicQianchuanUploadResult
            {
                Success = confirmed, PlatformConfirmed = confirmed, Status = confirmed ? "added" : "add_failed", PlanId = request.PlanId, MusicUri = request.MusicUri,
                MaterialId = string.Join(",", materialIds), Message = confirmed ? "已加入计划，未启动投放。" : "千川没有确认写入计划：" + (added ?? string.Empty)
            };
        }

        /// <summary>Navigates the session's view and waits for the result; null means the page loaded.</summary>
        internal static async Task<string> NavigateAsync(WebView2 view, string url, CancellationToken cancellationToken)
        {
            // Makes sure CoreWebView2 exists before its events and Navigate are used.
            await view.EnsureCoreWebView2Async();
            var completion = new TaskCompletionSource<string>();
            // A failed navigation resolves to the name of its web error status, so callers get a
            // readable failure.
            EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (sender, e) => completion.TrySetResult(e.IsSuccess ? null : e.WebErrorStatus.ToString());
            // The handler is attached before Navigate starts, so a fast completion cannot be
            // missed. The finally block detaches it, so repeated calls do not pile up handlers.
            view.CoreWebView2.NavigationCompleted += completed;
            try
            {
                // Cancelling the token cancels the awaited task, which then throws instead of
                // returning.
                using (cancellationToken.Register(() => completion.TrySetCanceled()))
                {
                    view.CoreWebView2.Navigate(url);
                    return await completion.Task;
                }
            }
            finally { view.CoreWebView2.NavigationCompleted -= completed; }
        }

        /// <summary>Starts a script that stores its answer under a window key, then polls for it.</summary>
        internal static async Task<string> RunAsync(WebView2 view, string function, object[] arguments, CancellationToken cancellationToken)
        {
            // A fresh key per call keeps concurrent or repeated scripts from reading each other's
            // answers.
            string key = "__qcaAtlas" + Guid.NewGuid().ToString("N");
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // The key comes first and every argument is written as a JSON literal. For arguments
            // "a.png", "QUJD" and "123" the call is f("__qcaAtlas…","a.png","QUJD","123").
            string call = function + "(" + string.Join(",", new object[] { key }.Concat(arguments).Select(value => serializer.Serialize(value))) + ")";
            await ShopBrowserHost.ExecuteScriptAsync(view, call);
            // 240 polls of 500 ms give the two-minute limit named in the timeout message.
            for (int attempt = 0; attempt < 240; attempt++)
            {
                await Task.Delay(500, cancellationToken);
                string state = await ShopBrowserHost.ExecuteScriptAsync(view, "window[" + serializer.Serialize(key) + "]");
                // An empty or "null" state means the script has not answered yet. Any other state
                // is decoded as a JSON string to get the stored text.
                string text = string.IsNullOrEmpty(state) || state == "null" ? null : serializer.Deserialize<string>(state);
                if (text != null) return text;
            }
            throw new TimeoutException("千川页面没有在两分钟内返回结果。");
        }

        private static void Report(IProgress<GraphicUploadProgress> progress, string message, int percent)
        {
            if (progress != null) progress.Report(new GraphicUploadProgress { Message = message, Percent = percent });
        }

        private static GraphicQianchuanUploadResult Failed(string status, string message, GraphicQianchuanUploadRequest request)
        {
            // The plan id is copied when a request exists, so a null request still yields a result
            // with an empty plan id.
            return new GraphicQianchuanUploadResult { Success = false, PlatformConfirmed = false, Status = status, Message = message, PlanId = request == null ? string.Empty : request.PlanId };
        }
    }
}
