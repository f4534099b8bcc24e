using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class GraphicDownloadSettings
    {
        public string OutputDirectory { get; set; }
        public bool AutoUpload { get; set; }
    }

    internal sealed class GraphicResolvedWork
    {
        public string WorkId { get; set; }
        public string SourceUrl { get; set; }
        public string Title { get; set; }
        public string OriginalTitle { get; set; }
        public string Content { get; set; }
        public string Author { get; set; }
        public List<string> ImageUrls { get; set; }
        public string MusicTitle { get; set; }
        public string MusicAuthor { get; set; }
        public string MusicUrl { get; set; }
    }

    internal sealed class GraphicDownloadTaskRecord
    {
        public string Id { get; set; }
        public string SourceUrl { get; set; }
        public string WorkId { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
        public string Title { get; set; }
        public string OriginalTitle { get; set; }
        public string Content { get; set; }
        public string Author { get; set; }
        public string MusicTitle { get; set; }
        public string MusicAuthor { get; set; }
        public string MusicFile { get; set; }
        public string OutputDirectory { get; set; }
        public int TotalImages { get; set; }
        public List<string> ImageUrls { get; set; }
        public List<string> ImageFiles { get; set; }
        public DateTime UpdatedAt { get; set; }
        public GraphicDownloadTaskRecord() { ImageUrls = new List<string>(); ImageFiles = new List<string>(); }
    }

    /// <summary>A Douyin note link is resolved by the maker's service; only Douyin CDN images and music are kept.</summary>
    internal static class GraphicDownloadResolver
    {
        private const string ResolvePath = "/v1/graphic-download/resolve";

        internal static async Task<GraphicResolvedWork> ResolveAsync(string sourceUrl, CancellationToken cancellationToken)
        {
            DorberelAuthorizedJsonResult response = await new LicenseActivationClient(Application.ProductVersion).PostAuthorizedJsonAsync(
                ResolvePath, new Dictionary<string, object> { { "source", sourceUrl }, { "requestId", Guid.NewGuid().ToString("N") } }, 45000, cancellationToken).ConfigureAwait(false);
            if (!response.Success) throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Message) ? "图文解析服务暂不可用，请稍后重试。" : response.Message);
            return Parse(response.Json, sourceUrl);
        }

        internal static GraphicResolvedWork ParseServerResponseForSelfTest(string json, string sourceUrl) { return Parse(json, sourceUrl); }

        private static GraphicResolvedWork Parse(string json, string sourceUrl)
        {
            Dictionary<string, object> root;
            try { root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json ?? string.Empty) as Dictionary<string, object>; }
            catch (ArgumentException) { root = null; }
            object value = null;
            var result = root != null && root.TryGetValue("result", out value) ? value as Dictionary<string, object> : null;
            if (result == null) throw new InvalidDataException("图文解析服务未返回作品数据" + (root != null && root.ContainsKey("error") ? "：" + Text(root, "error") : "。"));
            var images = new List<string>();
            object rawImages;
            if (result.TryGetValue("imageUrls", out rawImages) && rawImages is System.Collections.IEnumerable && !(rawImages is string))
                foreach (object item in (System.Collections.IEnumerable)rawImages)
                {
                    Uri uri;
                    string text = Convert.ToString(item, CultureInfo.InvariantCulture);
                    if (Uri.TryCreate(text, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && uri.HostNameType == UriHostNameType.Dns
                        && uri.Host.EndsWith(".douyinpic.com", StringComparison.OrdinalIgnoreCase) && !images.Contains(uri.AbsoluteUri))
                        images.Add(uri.AbsoluteUri);
                }
            if (images.Count == 0) throw new InvalidDataException("图文解析服务没有返回可信的图集图片。");
            Uri music;
            string title = Text(result, "title");
            return new GraphicResolvedWork
            {
                WorkId = Text(result, "workId"),
                SourceUrl = sourceUrl,
                Title = title,
                OriginalTitle = Text(result, "originalTitle").Length > 0 ? Text(result, "originalTitle") : title,
                Content = Text(result, "content"),
                Author = Text(result, "author"),
                ImageUrls = images,
                MusicTitle = Text(result, "musicTitle"),
                MusicAuthor = Text(result, "musicAuthor"),
                MusicUrl = GraphicMusicPolicy.TryNormalize(Text(result, "musicUrl"), out music) ? music.AbsoluteUri : string.Empty
            };
        }

        internal static string Text(Dictionary<string, object> values, string key)
        {
            object value;
            return values != null && values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture).Trim() : string.Empty;
        }
    }

    internal static class GraphicMusicPolicy
    {
        /// <summary>Only an https address on a Douyin audio CDN host name (no IP, no user info) is accepted.</summary>
        internal static bool TryNormalize(string text, out Uri uri)
        {
            uri = null;
            Uri parsed;
            if (string.IsNullOrWhiteSpace(text) || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out parsed)) return false;
            if (parsed.Scheme != Uri.UriSchemeHttps || parsed.HostNameType != UriHostNameType.Dns || parsed.UserInfo.Length > 0
                || !parsed.Host.EndsWith(".douyinstatic.com", StringComparison.OrdinalIgnoreCase)) return false;
            uri = parsed;
            return true;
        }
    }

    internal static class GraphicMusicDownloadService
    {
        internal const string BaseName = "背景音乐";

        /// <summary>Downloads to 背景音乐.part and renames it once the real audio type is known from its first bytes.</summary>
        internal static async Task<string> DownloadAsync(HttpClient http, Uri uri, string directory, CancellationToken cancellationToken)
        {
            string part = Path.Combine(directory, BaseName + ".part");
            string contentType;
            using (HttpResponseMessage response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                contentType = response.Content.Headers.ContentType == null ? string.Empty : response.Content.Headers.ContentType.MediaType;
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var target = new FileStream(part, FileMode.Create, FileAccess.Write))
                    await source.CopyToAsync(target, 81920, cancellationToken).ConfigureAwait(false);
            }
            var head = new byte[12];
            using (var stream = File.OpenRead(part)) stream.Read(head, 0, head.Length);
            string path = Path.Combine(directory, BaseName + ResolveExtension(head, contentType));
            if (File.Exists(path)) File.Delete(path);
            File.Move(part, path);
            return path;
        }

        internal static string ResolveExtensionForSelfTest(byte[] head, string contentType) { return ResolveExtension(head, contentType); }

        private static string ResolveExtension(byte[] head, string contentType)
        {
            head = head ?? new byte[0];
            if (head.Length >= 8 && head[4] == 0x66 && head[5] == 0x74 && head[6] == 0x79 && head[7] == 0x70) return ".m4a";
            if (head.Length >= 3 && ((head[0] == 0x49 && head[1] == 0x44 && head[2] == 0x33) || (head[0] == 0xFF && (head[1] & 0xE0) == 0xE0))) return ".mp3";
            string type = (contentType ?? string.Empty).ToLowerInvariant();
            return type.Contains("mp4") || type.Contains("m4a") || type.Contains("aac") ? ".m4a" : ".mp3";
        }
    }

    internal static class GraphicUploadReceiptStore
    {
        /// <summary>The de-duplication id of one upload: task, advertiser, plan and the product set in any order.</summary>
        internal static string BuildOperationId(GraphicQianchuanUploadRequest request)
        {
            var products = (request.ProductIds ?? new List<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal);
            string key = (request.TaskId ?? "") + "|" + (request.AdvertiserId ?? "") + "|" + (request.PlanId ?? "") + "|" + string.Join(",", products);
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Business side of the graphic-download page: task list and settings under
    /// &lt;data&gt;/graphic-download, link import, resolving through the maker's service, downloading
    /// images, music and texts into one folder per note, and the shop/plan lists from the host.
    /// </summary>
    internal sealed class GraphicDownloadController : IDisposable
    {
        internal const string MediaHost = "local.graphic-download-media.local";
        private const int MaximumLinks = 100;
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".webp" };
        private readonly string root;
        private readonly Func<string, IEnumerable<string>> planProvider;
        private readonly Func<IEnumerable<string>> shopProvider;
        private readonly Func<string, string, string> planIdProvider;
        private readonly Func<string, string> advertiserIdProvider;
        private readonly Func<string, string> sessionSlotProvider;
        private readonly Func<string, Task<bool>> refreshPlans;
        private readonly GraphicQianchuanUploadHandler uploadHandler;
        private readonly object sync = new object();
        private readonly List<GraphicDownloadTaskRecord> tasks;
        private readonly Dictionary<string, DateTime> planRefreshedUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private GraphicDownloadSettings settings;
        private List<string> shops = new List<string>();
        private List<string> plans = new List<string>();
        private string selectedShop = string.Empty;
        private string selectedTaskId = string.Empty;
        private string inputText = string.Empty;
        private bool running;
        private bool planRefreshInProgress;
        private CancellationTokenSource cancellation;

        internal GraphicDownloadController(string dataDirectory, Func<string, IEnumerable<string>> plansForShop, Func<IEnumerable<string>> loggedShops,
            Func<string, string, string> planIdForShopPlan, Func<string, string> advertiserIdForShop, Func<string, string> sessionSlotForShop,
            Func<string, Task<bool>> refreshPlansForShop, GraphicQianchuanUploadHandler upload)
        {
            root = Path.Combine(dataDirectory, "graphic-download");
            Directory.CreateDirectory(root);
            planProvider = plansForShop;
            shopProvider = loggedShops;
            planIdProvider = planIdForShopPlan;
            advertiserIdProvider = advertiserIdForShop;
            sessionSlotProvider = sessionSlotForShop;
            refreshPlans = refreshPlansForShop;
            uploadHandler = upload;
            settings = Read<GraphicDownloadSettings>("settings.json") ?? new GraphicDownloadSettings();
            if (string.IsNullOrWhiteSpace(settings.OutputDirectory))
                settings.OutputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "图文下载");
            tasks = Read<List<GraphicDownloadTaskRecord>>("tasks.json") ?? new List<GraphicDownloadTaskRecord>();
            // A task left mid-way by a closed program is not running any more.
            foreach (var task in tasks.Where(t => t.Status == "resolving" || t.Status == "downloading")) { task.Status = "failed"; task.Error = "上次下载未完成，请重新下载。"; }
            RefreshUploadTargetsFromHost();
        }

        internal Dictionary<string, object> BuildWebState()
        {
            lock (sync)
            {
                var selected = tasks.FirstOrDefault(t => t.Id == selectedTaskId) ?? tasks.LastOrDefault();
                return new Dictionary<string, object>
                {
                    { "tasks", tasks.Select(t => (object)TaskState(t, false)).ToList() },
                    { "selectedTask", selected == null ? null : TaskState(selected, true) },
                    { "inputText", inputText },
                    { "outputDirectory", settings.OutputDirectory },
                    { "autoUpload", settings.AutoUpload },
                    { "shops", shops.ToList() },
                    { "selectedShop", selectedShop },
                    { "plans", plans.ToList() },
                    { "planRefreshInProgress", planRefreshInProgress },
                    { "running", running },
                    { "counters", new Dictionary<string, object> { { "downloading", tasks.Count(t => t.Status == "resolving" || t.Status == "downloading") }, { "pending", tasks.Count(t => t.Status == "pending") } } }
                };
            }
        }

        private static Dictionary<string, object> TaskState(GraphicDownloadTaskRecord task, bool detail)
        {
            var state = new Dictionary<string, object>
            {
                { "id", task.Id }, { "sourceUrl", task.SourceUrl }, { "status", task.Status }, { "error", task.Error ?? string.Empty },
                { "title", task.Title ?? string.Empty }, { "originalTitle", task.OriginalTitle ?? string.Empty }, { "content", task.Content ?? string.Empty },
                { "author", task.Author ?? string.Empty }, { "musicTitle", task.MusicTitle ?? string.Empty }, { "musicAuthor", task.MusicAuthor ?? string.Empty },
                { "outputDirectory", task.OutputDirectory ?? string.Empty }, { "totalImages", task.TotalImages }, { "downloadedImages", task.ImageFiles.Count }
            };
            if (detail)
                state["images"] = DiscoverExistingLocalImages(task).Select(path => "https://" + MediaHost + "/" + Uri.EscapeDataString(task.Id) + "/" + Uri.EscapeDataString(Path.GetFileName(path))).ToList();
            return state;
        }

        internal async Task ExecuteWebCommandAsync(string command, Dictionary<string, object> payload)
        {
            payload = payload ?? new Dictionary<string, object>();
            if (command == "cancelAll")
            {
                var pending = cancellation;
                if (pending != null) pending.Cancel();
                return;
            }
            if (command == "selectTask")
            {
                lock (sync) selectedTaskId = GraphicDownloadResolver.Text(payload, "taskId");
                return;
            }
            if (command != "downloadOnly") throw new InvalidOperationException("不支持的图文下载操作：" + command);
            List<string> links = MergeImportedInput(string.Empty, GraphicDownloadResolver.Text(payload, "inputText"));
            if (links.Count == 0) throw new InvalidOperationException("请粘贴抖音图文链接。");
            if (running) throw new InvalidOperationException("图文正在下载，请稍候。");
            running = true;
            cancellation = new CancellationTokenSource();
            var created = new List<GraphicDownloadTaskRecord>();
            lock (sync)
            {
                inputText = string.Join(Environment.NewLine, links);
                foreach (var link in links)
                {
                    var task = new GraphicDownloadTaskRecord { Id = Guid.NewGuid().ToString("N"), SourceUrl = link, Status = "pending", UpdatedAt = DateTime.Now };
                    tasks.Add(task);
                    created.Add(task);
                }
                selectedTaskId = created[0].Id;
                SaveTasks();
            }
            try
            {
                foreach (var task in created) await DownloadAsync(task, cancellation.Token);
            }
            finally
            {
                running = false;
                cancellation.Dispose();
                cancellation = null;
                lock (sync) SaveTasks();
            }
        }

        private async Task DownloadAsync(GraphicDownloadTaskRecord task, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                Update(task, t => t.Status = "resolving");
                GraphicResolvedWork work = await GraphicDownloadResolver.ResolveAsync(task.SourceUrl, token);
                string folderName = SafeName(work.Title.Length > 0 ? work.Title : "图文") + "_" + SafeName(work.WorkId.Length > 0 ? work.WorkId : task.Id.Substring(0, 8));
                string directory = Path.Combine(settings.OutputDirectory, folderName);
                Directory.CreateDirectory(directory);
                Update(task, t =>
                {
                    t.Status = "downloading"; t.WorkId = work.WorkId; t.Title = work.Title; t.OriginalTitle = work.OriginalTitle; t.Content = work.Content;
                    t.Author = work.Author; t.MusicTitle = work.MusicTitle; t.MusicAuthor = work.MusicAuthor; t.OutputDirectory = directory;
                    t.ImageUrls = work.ImageUrls.ToList(); t.TotalImages = work.ImageUrls.Count; t.ImageFiles = new List<string>();
                });
                File.WriteAllText(Path.Combine(directory, "标题.txt"), work.Title, new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(directory, "内容.txt"), work.Content, new UTF8Encoding(false));
                for (int i = 0; i < work.ImageUrls.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    string path = Path.Combine(directory, (i + 1).ToString("00", CultureInfo.InvariantCulture) + ".jpg");
                    byte[] bytes = await Http.GetByteArrayAsync(work.ImageUrls[i]);
                    File.WriteAllBytes(path, bytes);
                    Update(task, t => t.ImageFiles.Add(path));
                }
                Uri music;
                if (GraphicMusicPolicy.TryNormalize(work.MusicUrl, out music))
                {
                    string musicFile = await GraphicMusicDownloadService.DownloadAsync(Http, music, directory, token);
                    Update(task, t => t.MusicFile = musicFile);
                }
                Update(task, t => { t.Status = "downloaded"; t.Error = string.Empty; });
            }
            catch (OperationCanceledException)
            {
                Update(task, t => { t.Status = "cancelled"; t.Error = "已取消"; });
            }
            catch (Exception error)
            {
                Update(task, t => { t.Status = "failed"; t.Error = error is HttpRequestException ? "图片下载失败：" + error.Message : error.Message; });
            }
        }

        private void Update(GraphicDownloadTaskRecord task, Action<GraphicDownloadTaskRecord> change)
        {
            lock (sync) { change(task); task.UpdatedAt = DateTime.Now; }
        }

        /// <summary>Asks for a TXT file and merges its Douyin links after the current input; returns the notice for the page.</summary>
        internal string ImportInputTextFromFile(string currentValue)
        {
            using (var dialog = new OpenFileDialog { Filter = "文本文件|*.txt", Title = "导入抖音图文链接" })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return string.Empty;
                string text = DecodeImportedText(File.ReadAllBytes(dialog.FileName));
                List<string> links = MergeImportedInput(currentValue, text);
                lock (sync) inputText = string.Join(Environment.NewLine, links);
                return "已导入，共 " + links.Count + " 条抖音链接" + (links.Count >= MaximumLinks ? "（最多 " + MaximumLinks + " 条）" : "") + "。";
            }
        }

        internal async Task<bool> RefreshPlansFromHostAsync(bool force)
        {
            RefreshUploadTargetsFromHost();
            string shop = selectedShop;
            if (refreshPlans == null || string.IsNullOrEmpty(shop)) return false;
            DateTime last;
            // One remote refresh per shop a minute unless forced.
            if (!force && planRefreshedUtc.TryGetValue(shop, out last) && DateTime.UtcNow - last < TimeSpan.FromSeconds(60)) return true;
            planRefreshInProgress = true;
            try
            {
                bool refreshed = await refreshPlans(shop);
                if (refreshed) planRefreshedUtc[shop] = DateTime.UtcNow;
                return refreshed;
            }
            finally
            {
                planRefreshInProgress = false;
                RefreshUploadTargetsFromHost();
            }
        }

        internal void RefreshUploadTargetsFromHost()
        {
            var currentShops = (shopProvider == null ? null : shopProvider()) ?? new string[0];
            lock (sync)
            {
                shops = currentShops.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                if (!shops.Contains(selectedShop)) selectedShop = shops.FirstOrDefault() ?? string.Empty;
            }
            var currentPlans = selectedShop.Length == 0 || planProvider == null ? null : planProvider(selectedShop);
            lock (sync) plans = (currentPlans ?? new string[0]).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
        }

        /// <summary>Maps https://local.graphic-download-media.local/&lt;task&gt;/&lt;file&gt; to that task's own image file, or "".</summary>
        internal string ResolveLocalMediaRequest(string address)
        {
            Uri uri;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || !string.Equals(uri.Host, MediaHost, StringComparison.OrdinalIgnoreCase)) return string.Empty;
            string[] parts = uri.AbsolutePath.Trim('/').Split('/');
            if (parts.Length != 2) return string.Empty;
            GraphicDownloadTaskRecord task;
            lock (sync) task = tasks.FirstOrDefault(t => t.Id == Uri.UnescapeDataString(parts[0]));
            return task == null ? string.Empty : ResolveTaskLocalImage(task, Uri.UnescapeDataString(parts[1]));
        }

        internal static List<string> DiscoverExistingLocalImagesForSelfTest(GraphicDownloadTaskRecord task) { return DiscoverExistingLocalImages(task); }
        internal static string ResolveTaskLocalImageForSelfTest(GraphicDownloadTaskRecord task, string name) { return ResolveTaskLocalImage(task, name); }
        internal static string DecodeImportedTextForSelfTest(byte[] bytes) { return DecodeImportedText(bytes); }
        internal static List<string> MergeImportedInputForSelfTest(string existing, string imported) { return MergeImportedInput(existing, imported); }

        /// <summary>Image files directly in the task's folder, by name; files the record lists elsewhere are not trusted.</summary>
        private static List<string> DiscoverExistingLocalImages(GraphicDownloadTaskRecord task)
        {
            if (task == null || string.IsNullOrWhiteSpace(task.OutputDirectory) || !Directory.Exists(task.OutputDirectory)) return new List<string>();
            string directory = Path.GetFullPath(task.OutputDirectory);
            return Directory.GetFiles(directory)
                .Where(path => ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static string ResolveTaskLocalImage(GraphicDownloadTaskRecord task, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name.Contains("..") || Path.GetFileName(name) != name) return string.Empty;
            return DiscoverExistingLocalImages(task).FirstOrDefault(path => string.Equals(Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        }

        /// <summary>UTF-8 (with or without BOM) when the bytes are valid UTF-8, otherwise the Chinese ANSI code page.</summary>
        private static string DecodeImportedText(byte[] bytes)
        {
            bytes = bytes ?? new byte[0];
            byte[] bom = Encoding.UTF8.GetPreamble();
            if (bytes.Length >= bom.Length && bytes.Take(bom.Length).SequenceEqual(bom)) return Encoding.UTF8.GetString(bytes, bom.Length, bytes.Length - bom.Length);
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(936).GetString(bytes); }
        }

        /// <summary>Douyin links of the current input, then of the imported text, without repeats, at most 100.</summary>
        private static List<string> MergeImportedInput(string existing, string imported)
        {
            var links = new List<string>();
            foreach (Match match in Regex.Matches((existing ?? string.Empty) + "\n" + (imported ?? string.Empty), @"https?://[^\s""'<>，。；、]+"))
            {
                Uri uri;
                string link = match.Value.TrimEnd('.', ',', ';', ')', '）');
                if (!Uri.TryCreate(link, UriKind.Absolute, out uri)) continue;
                string host = uri.Host.ToLowerInvariant();
                if (host != "douyin.com" && !host.EndsWith(".douyin.com") && host != "iesdouyin.com" && !host.EndsWith(".iesdouyin.com")) continue;
                if (links.Contains(link, StringComparer.OrdinalIgnoreCase)) continue;
                if (links.Count == MaximumLinks) break;
                links.Add(link);
            }
            return links;
        }

        private static string SafeName(string value)
        {
            string name = new string((value ?? string.Empty).Where(c => !Path.GetInvalidFileNameChars().Contains(c) && c != '\\' && c != '/' && c != ':' && !char.IsControl(c)).ToArray()).Trim().Trim('.');
            return name.Length > 40 ? name.Substring(0, 40) : name.Length == 0 ? "图文" : name;
        }

        private T Read<T>(string name) where T : class
        {
            string path = Path.Combine(root, name);
            try { return File.Exists(path) ? new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)) : null; }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "GraphicDownloadController.Read " + name, null); return null; }
        }

        private void SaveTasks()
        {
            try { File.WriteAllText(Path.Combine(root, "tasks.json"), new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(tasks), new UTF8Encoding(false)); }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "GraphicDownloadController.SaveTasks", null); }
        }

        public void Dispose()
        {
            var pending = cancellation;
            if (pending != null) try { pending.Cancel(); } catch (ObjectDisposedException) { }
        }
    }
}
