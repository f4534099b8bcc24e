/*
 * Manages a batch of videos for adding and removing watermarks. Commands from a host control add
 * items, change per-video settings, and start background jobs that shell out to ffmpeg for
 * thumbnails and preview clips, and to a Python worker for text detection and rendering. One lock
 * object guards all mutable state. Only one background task runs at a time, gated by the busy flag
 * that Start sets and its task clears. Temporary clips, images and job files live in a
 * per-instance cache folder, reach the UI through fixed https URLs and are removed on Dispose,
 * while default settings and the output folder persist to a JSON file between runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class VideoWatermarkStudio : IDisposable
    {
        /// <summary>
        /// Single lock for items, selection, message, progress, busy and the result fields. The
        /// background task and the worker's output callbacks take it before touching shared state.
        /// </summary>
        private readonly object sync = new object();
        private readonly Control owner;
        private readonly string ffmpeg;
        private readonly string probe;
        private readonly string python;
        private readonly string worker;
        private readonly string component;
        private readonly string settingsFile;
        /// <summary>
        /// Imported videos in import order; Import caps the list at 100, and Export processes the
        /// videos in this order.
        /// </summary>
        private readonly List<WatermarkItem> items = new List<WatermarkItem>();
        /// <summary>
        /// Template cloned into each newly imported item and written to the settings file; once
        /// loaded or saved it carries no image path or regions.
        /// </summary>
        private WatermarkSettings defaults = new WatermarkSettings();
        /// <summary>
        /// Fraction reported by the worker through its progress key. It is reset to 0 at each Start
        /// and for each exported video, and set to 1 when a batch finishes.
        /// </summary>
        private double progress;
        private bool busy;
        private bool disposed;
        /// <summary>
        /// Empty when nothing is selected, otherwise the Media.Id of one entry in items.
        /// </summary>
        private string selectedId = "";
        private string output = "";
        /// <summary>
        /// Folder of the most recent export run, preferred over output by the openOutput command.
        /// </summary>
        private string lastRun = "";
        private string message = "添加视频，开始处理水印";
        /// <summary>
        /// Task of the current job and its cancellation source, replaced on every Start and used by
        /// the cancel command and Dispose.
        /// </summary>
        private Task work;
        private CancellationTokenSource cancellation;
        internal string Cache { get; private set; }
        /// <summary>
        /// Read under the lock because the background task clears busy from another thread.
        /// </summary>
        internal bool Busy { get { lock (sync) return busy; } }

        /// <summary>
        /// Resolves tool paths under root and creates a fresh cache folder under the system temp
        /// directory. It then loads saved defaults and the output folder from stateRoot: a missing
        /// file keeps the built-in defaults, and any read or parse error resets them to a new
        /// WatermarkSettings.
        /// </summary>
        internal VideoWatermarkStudio(Control host, string root, string stateRoot)
        {
            owner = host;
            ffmpeg = System.IO.Path.Combine(root, "Tools", "FFmpeg", "ffmpeg.exe");
            probe = System.IO.Path.Combine(root, "Tools", "FFmpeg", "ffprobe.exe");
            python = System.IO.Path.Combine(root, "assets", "one-cut-parser", "runtime", "python.exe");
            // Without the bundled runtime (a machine other than Windows) the python3 found on PATH runs the worker.
            if (!File.Exists(python)) python = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(System.IO.Path.PathSeparator).Select(d => System.IO.Path.Combine(d, "python3")).FirstOrDefault(File.Exists) ?? python;
            worker = System.IO.Path.Combine(root, "assets", "video-watermark", "worker.py");
            component = System.IO.Path.Combine(root, "Tools", "Watermark");
            Directory.CreateDirectory(stateRoot);
            settingsFile = System.IO.Path.Combine(stateRoot, "watermark-settings.json");
            // A new GUID folder per instance, so two instances never share cache files.
            Cache = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DorberelWatermark", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Cache);
            try
            {
                if (File.Exists(settingsFile))
                {
                    var root2 = BatchStudioEngine.Json().DeserializeObject(File.ReadAllText(settingsFile)) as Dictionary<string, object>;
                    defaults = BatchStudioEngine.Json().ConvertToType<WatermarkSettings>(BatchStudioEngine.Get(root2, "settings"));
                    // Image path and regions belong to a single video, so they are dropped from
                    // the loaded template before Validate runs.
                    defaults.ImagePath = ""; defaults.Regions.Clear(); defaults.Validate();
                    output = Convert.ToString(BatchStudioEngine.Get(root2, "output"));
                }
            }
            catch { defaults = new WatermarkSettings(); }
        }

        /// <summary>
        /// Deep copy by a JSON round trip, so the clone shares no lists, such as Regions, with the
        /// source.
        /// </summary>
        private static T Clone<T>(T value)
        {
            return BatchStudioEngine.Json().Deserialize<T>(BatchStudioEngine.Json().Serialize(value));
        }
        private WatermarkItem Selected() { return items.FirstOrDefault(x => x.Media.Id == selectedId); }
        /// <summary>
        /// Maps a cache file name to the fixed https prefix the UI loads media from; DeleteUrl
        /// relies on this exact prefix to find the file again.
        /// </summary>
        private static string Url(string file) { return "https://video-watermark-media.dorberel.local/" + file.Replace('\\', '/'); }
        private string NewFile(string suffix) { return Path.Combine(Cache, Guid.NewGuid().ToString("N") + suffix); }
        /// <summary>
        /// Writes a .tmp file first, then replaces or moves it over the real file, so an
        /// interrupted write leaves the previous settings intact. Image path and regions are
        /// stripped from a copy, not from defaults.
        /// </summary>
        private void Save()
        {
            WatermarkSettings safe = Clone(defaults);
            safe.ImagePath = ""; safe.Regions.Clear();
            string temp = settingsFile + ".tmp";
            File.WriteAllText(temp, BatchStudioEngine.Json().Serialize(new { settings = safe, output = output }), Encoding.UTF8);
            if (File.Exists(settingsFile)) File.Replace(temp, settingsFile, null); else File.Move(temp, settingsFile);
        }

        /// <summary>
        /// Snapshot for the UI, taken under the lock. Settings are the selected video's own, or
        /// defaults when nothing is selected, and toolsReady also requires the inpainting model
        /// file.
        /// </summary>
        internal Dictionary<string, object> State()
        {
            lock (sync)
            {
                WatermarkItem item = Selected();
                return new Dictionary<string, object>
                {
                    { "items", items.ToArray() }, { "selectedId", selectedId }, { "settings", item == null ? defaults : item.Settings },
                    { "busy", busy }, { "message", message }, { "progress", progress }, { "output", output }, { "lastRun", lastRun },
                    { "toolsReady", File.Exists(python) && File.Exists(ffmpeg) && File.Exists(Path.Combine(component, "models", "lama_fp32.onnx")) }
                };
            }
        }
        /// <summary>
        /// Every call comes from inside Command's lock, so the busy check and set cannot interleave
        /// with another Start. It throws before creating anything if a job is running or any tool
        /// path is missing.
        /// </summary>
        private void Start(Action<CancellationToken> action)
        {
            if (busy) throw new InvalidOperationException("请等待当前任务结束。");
            if (!File.Exists(python) || !File.Exists(ffmpeg) || !File.Exists(probe) || !File.Exists(worker) || !Directory.Exists(component))
                throw new IOException("本地视频水印组件不完整，请修复安装。");
            cancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            // Only the task's finally block clears busy, so every exit path of action releases the
            // gate.
            busy = true; progress = 0;
            work = Task.Run(() =>
            {
                try { action(token); }
                catch (OperationCanceledException) { lock (sync) message = "任务已取消，已完成的成片保留。"; }
                catch (Exception exc) { lock (sync) message = "处理未完成：" + exc.Message; }
                finally { lock (sync) { foreach (WatermarkItem item in items.Where(x => x.Media.Status == "处理中")) item.Media.Status = token.IsCancellationRequested ? "已取消" : "失败"; busy = false; } }
            });
        }

        /// <summary>
        /// Dispatches a UI command by name under the lock. cancel and openOutput work while a job
        /// runs; every other command throws while busy. Commands that need a selected video throw
        /// when none exists, and unknown names throw ArgumentException.
        /// </summary>
        internal void Command(string name, Dictionary<string, object> payload)
        {
            lock (sync)
            {
                if (name == "cancel") { if (cancellation != null) cancellation.Cancel(); message = "正在停止处理…"; return; }
                // Opens the last run's folder if it still exists, else the chosen output folder;
                // does nothing when neither exists.
                if (name == "openOutput") { string target = Directory.Exists(lastRun) ? lastRun : output; if (Directory.Exists(target)) Process.Start("explorer.exe", BatchStudioEngine.Quote(target)); return; }
                if (busy) throw new InvalidOperationException("当前任务运行中，请等待完成或取消。");
                WatermarkItem item = Selected();
                if (name == "settings")
                {
                    var next = BatchStudioEngine.Json().ConvertToType<WatermarkSettings>(payload);
                    // The payload cannot set the image path: it is carried over from the selected
                    // video, or from defaults when nothing is selected.
                    next.ImagePath = item == null ? defaults.ImagePath : item.Settings.ImagePath; next.Validate();
                    // A clone becomes the new template so later edits to the item's settings do
                    // not leak into defaults. The item's earlier rendered preview is discarded
                    // because it no longer matches.
                    defaults = Clone(next);
                    if (item != null) { item.Settings = next; ClearResult(item); }
                    Save(); return;
                }
                if (name == "applyAll")
                {
                    if (item == null) throw new ArgumentException("请先添加视频。");
                    // Copies the selected video's settings, including its cached image path and
                    // regions, to every item, itself included. Detection results are not copied,
                    // so each item keeps or later runs its own detection.
                    foreach (WatermarkItem x in items) { x.Settings = Clone(item.Settings); x.ImageUrl = item.ImageUrl; ClearResult(x); }
                    message = "已应用到全部视频；区域按画面比例适配，自动检测会分别执行。"; return;
                }
                if (name == "output")
                {
                    using (var folder = new FolderBrowserDialog { Description = "选择成片保存目录", SelectedPath = output })
                        if (folder.ShowDialog(owner) == DialogResult.OK) { output = folder.SelectedPath; Save(); }
                    return;
                }
                if (name == "select")
                {
                    string id = Convert.ToString(BatchStudioEngine.Get(payload, "id"));
                    if (!items.Any(x => x.Media.Id == id)) throw new ArgumentException("视频不存在。");
                    selectedId = id; item = Selected();
                    // A newly selected video without a source preview clip gets one in the
                    // background.
                    if (item.Original == "") Start(t => SourcePreview(item, t));
                    return;
                }
                if (name == "remove")
                {
                    string id = Convert.ToString(BatchStudioEngine.Get(payload, "id"));
                    items.RemoveAll(x => x.Media.Id == id);
                    // If the selected video was removed, selection moves to the first remaining
                    // item, or to empty when none remain.
                    if (Selected() == null) selectedId = items.Count > 0 ? items[0].Media.Id : "";
                    // Whether or not the selection changed, the selected item gets a source
                    // preview clip if it has none.
                    if (Selected() != null && Selected().Original == "") { WatermarkItem next = Selected(); Start(t => SourcePreview(next, t)); }
                    return;
                }
                if (name == "add" || name == "folder")
                {
                    string[] paths = new string[0];
                    // The add branch uses a multi-select file dialog; the folder branch takes only
                    // top-level files of the chosen folder that pass VideoBatchStudio.IsVideo.
                    if (name == "add") { using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "视频|*.mp4;*.mov;*.m4v;*.mkv;*.avi;*.webm;*.wmv;*.ts" }) if (dialog.ShowDialog(owner) == DialogResult.OK) paths = dialog.FileNames; }
                    else using (var folder = new FolderBrowserDialog { Description = "选择视频文件夹" }) if (folder.ShowDialog(owner) == DialogResult.OK) paths = Directory.GetFiles(folder.SelectedPath).Where(VideoBatchStudio.IsVideo).ToArray();
                    // A cancelled dialog leaves paths empty, and no job starts.
                    if (paths.Length > 0) Start(t => Import(paths, t));
                    return;
                }
                if (item == null) throw new ArgumentException("请先添加视频。");
                if (name == "image")
                {
                    using (var dialog = new OpenFileDialog { Filter = "水印图片|*.png;*.jpg;*.jpeg;*.bmp" }) if (dialog.ShowDialog(owner) == DialogResult.OK)
                        {
                            // The file must be under 20971520 bytes and each side at most 10000
                            // pixels. It is then copied into the cache so Url can serve it and the
                            // item no longer depends on the original file.
                            if (new FileInfo(dialog.FileName).Length > 20971520L) throw new IOException("水印图片须小于 20 MB。");
                            using (Image check = Image.FromFile(dialog.FileName)) if (check.Width > 10000 || check.Height > 10000) throw new IOException("图片尺寸过大。");
                            string target = NewFile(Path.GetExtension(dialog.FileName)); File.Copy(dialog.FileName, target);
                            item.Settings.ImagePath = target; item.Settings.Kind = "image"; item.ImageUrl = Url(Path.GetFileName(target)); ClearResult(item);
                        }
                    return;
                }
                if (name == "seek")
                {
                    // Clamps the requested time to [0, Duration - 0.04]. For a 10 s video, 12
                    // becomes 9.96 and -1 becomes 0. The old result is dropped and a new source
                    // clip is cut from that point.
                    item.PreviewStart = Math.Max(0, Math.Min(item.Media.Duration - .04, BatchStudioEngine.Number(BatchStudioEngine.Get(payload, "time"), 0)));
                    ClearResult(item); Start(t => SourcePreview(item, t)); return;
                }
                if (name == "detect") { Start(t => Detect(item, t)); return; }
                if (name == "preview") { Start(t => Preview(item, t)); return; }
                // Export starts only if the output folder exists when the command arrives.
                if (name == "start") { if (!Directory.Exists(output)) throw new IOException("请先选择有效输出目录。"); Start(Export); return; }
                throw new ArgumentException("未知操作。");
            }
        }

        /// <summary>
        /// Called from Start's task with its token. Each path is probed, size-checked and
        /// thumbnailed outside the lock, and shared state is touched only inside it. Cancellation
        /// propagates; other per-file errors are collected while the remaining files continue.
        /// </summary>
        internal void Import(IEnumerable<string> paths, CancellationToken token)
        {
            int added = 0; List<string> failed = new List<string>();
            foreach (string path in paths)
            {
                token.ThrowIfCancellationRequested();
                lock (sync)
                {
                    // The 100-item limit stops the whole loop and is reported as one failure
                    // entry.
                    if (items.Count >= 100) { failed.Add("最多导入 100 个视频"); break; }
                    // Duplicates are matched by full path ignoring case and skipped silently,
                    // counting as neither added nor failed.
                    if (items.Any(x => string.Equals(x.Media.Path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))) continue;
                    message = "正在读取 " + Path.GetFileName(path);
                }
                try
                {
                    BatchStudioMedia media = BatchStudioEngine.Probe(probe, path, token);
                    int[] dimensions = BatchStudioEngine.Dimensions(media, "source");
                    // Pixel count, not each side, is compared with 3840×2160 using long
                    // arithmetic. 4096×2160 = 8,847,360 exceeds 8,294,400 and is rejected, while
                    // 2560×1440 passes. A duration over 7200 seconds is also rejected.
                    if ((long)dimensions[0] * dimensions[1] > 3840L * 2160L || media.Duration > 7200) throw new IOException("单个视频支持最高 4K、最长 2 小时。");
                    string thumb = NewFile(".jpg");
                    // One frame, scaled to fit within 240×160 while keeping its aspect ratio,
                    // becomes the list thumbnail.
                    BatchStudioEngine.Run(ffmpeg, "-nostdin -hide_banner -loglevel error -y -i " + BatchStudioEngine.Quote(path) + " -frames:v 1 -vf scale=240:160:force_original_aspect_ratio=decrease " + BatchStudioEngine.Quote(thumb), token, 30000);
                    media.Thumbnail = Url(Path.GetFileName(thumb));
                    // Each item gets its own clone of the defaults, and the first import into an
                    // empty selection becomes selected.
                    lock (sync) { items.Add(new WatermarkItem { Media = media, Settings = Clone(defaults) }); if (selectedId == "") selectedId = media.Id; }
                    added++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exc) { failed.Add(Path.GetFileName(path) + "：" + exc.Message); }
            }
            // After the loop, the selected video gets a preview clip if it has none, on the same
            // task and token.
            WatermarkItem selected = Selected(); if (selected != null && selected.Original == "") SourcePreview(selected, token);
            // At most three failure messages are appended to the status.
            lock (sync) { message = "已添加 " + added + " 个视频" + (failed.Count > 0 ? "；" + string.Join("；", failed.Take(3)) : "，可检测文字或手动框选。"); }
        }

        /// <summary>
        /// Rejects the item when the file is gone or its size or last-write ticks differ from
        /// Media.Bytes and Media.Modified, so work never runs on a changed source with old
        /// metadata.
        /// </summary>
        private void CheckSource(WatermarkItem item)
        {
            var info = new FileInfo(item.Media.Path);
            if (!info.Exists || info.Length != item.Media.Bytes || info.LastWriteTimeUtc.Ticks != item.Media.Modified) throw new IOException("源视频已改变，请重新导入。");
        }
        private void SourcePreview(WatermarkItem item, CancellationToken token)
        {
            CheckSource(item); string clip = NewFile(".mp4"); int[] dim = BatchStudioEngine.Dimensions(item.Media, "source");
            // Cuts 5 s from PreviewStart. Frames are first scaled to the same source dimensions
            // Job sends the worker, with square pixels, then fit within 960×960 with even sides.
            // Audio is re-encoded to AAC, and faststart lets playback begin before the file is
            // fully loaded.
            BatchStudioEngine.Run(ffmpeg, "-nostdin -hide_banner -loglevel error -y -ss " + BatchStudioEngine.Num(item.PreviewStart) + " -i " + BatchStudioEngine.Quote(item.Media.Path) + " -t 5 -vf scale=" + dim[0] + ":" + dim[1] + ",setsar=1,scale=960:960:force_original_aspect_ratio=decrease:force_divisible_by=2 -c:v libx264 -preset ultrafast -crf 21 -threads 2 -c:a aac -movflags +faststart " + BatchStudioEngine.Quote(clip), token, 120000);
            // The previous preview clip is deleted only after the new one exists, under the lock.
            lock (sync) { DeleteUrl(item.Original); item.Original = Url(Path.GetFileName(clip)); }
        }
        /// <summary>
        /// Builds the job dictionary shared by detect and render; callers add action and their own
        /// output keys. fps is capped at 120, and each job gets a fresh, not yet existing
        /// cancel-file path.
        /// </summary>
        private Dictionary<string, object> Job(WatermarkItem item)
        {
            CheckSource(item); BatchStudioMedia m = item.Media; int[] dim = BatchStudioEngine.Dimensions(m, "source");
            item.Settings.Validate();
            return new Dictionary<string, object>
            {
                { "input", m.Path }, { "width", dim[0] }, { "height", dim[1] }, { "fps", Math.Min(120, m.Fps) }, { "duration", m.Duration },
                { "settings", item.Settings }, { "component", component }, { "ffmpeg", ffmpeg }, { "font", BatchStudioEngine.CaptionFont() }, { "cancel", NewFile(".cancel") }
            };
        }
        /// <summary>
        /// Runs the Python worker on a job file and blocks until it exits. Stdout lines parsed as
        /// JSON objects update progress, status and error; lines that fail to parse are logged and
        /// ignored. Throws OperationCanceledException after cancellation, and IOException on a
        /// non-zero exit code or preflight timeout.
        /// </summary>
        private void RunWorker(Dictionary<string, object> job, CancellationToken token)
        {
            string jobFile = NewFile(".json"); string cancelFile = Convert.ToString(job["cancel"]);
            File.WriteAllText(jobFile, BatchStudioEngine.Json().Serialize(job), Encoding.UTF8);
            StringBuilder error = new StringBuilder();
            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(python, BatchStudioEngine.Quote(worker) + " " + BatchStudioEngine.Quote(jobFile)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                p.StartInfo.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1"; p.StartInfo.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                p.OutputDataReceived += (sender, e) => { if (e.Data == null) return; try { var line = BatchStudioEngine.Json().DeserializeObject(e.Data) as Dictionary<string, object>; lock (sync) { if (BatchStudioEngine.Get(line, "progress") != null) progress = BatchStudioEngine.Number(line["progress"], 0); if (BatchStudioEngine.Get(line, "status") != null) message = Convert.ToString(line["status"]); if (BatchStudioEngine.Get(line, "error") != null) error.AppendLine(Convert.ToString(line["error"])); } } catch (Exception exc) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exc, "VideoWatermarkStudio.cs:175 VideoWatermarkStudio.RunWorker", null); } };
                // Stderr is kept for the failure message. Past 12000 characters it is cut to the
                // last 8000, so the tail of a long trace survives.
                p.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (sync) { error.AppendLine(e.Data); if (error.Length > 12000) error.Remove(0, error.Length - 8000); } };
                // The finally block kills a worker that is still running and deletes the job and
                // cancel files in every case.
                try
                {
                    token.ThrowIfCancellationRequested(); p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                    DateTime? requested = null; Stopwatch preflightWait = Stopwatch.StartNew();
                    // Only preflight jobs get a time limit (180 s); detect and render may run as
                    // long as needed.
                    bool preflight = Convert.ToString(job["action"]) == "preflight";
                    // Polls every 100 ms to react to the preflight timeout and to cancellation
                    // while the process runs.
                    while (!p.WaitForExit(100))
                    {
                        if (preflight && preflightWait.Elapsed.TotalSeconds > 180) { StopTree(p); throw new IOException("视频处理组件检查超时，尚未开始处理视频。请检查视频组件后重试。"); }
                        if (token.IsCancellationRequested)
                        {
                            // Cancellation has two stages. First an empty file is created at the
                            // cancel path the worker was given, so it can stop itself; if it is
                            // still running 10 seconds later, the whole process tree is killed.
                            if (!requested.HasValue) { File.WriteAllText(cancelFile, ""); requested = DateTime.UtcNow; }
                            if ((DateTime.UtcNow - requested.Value).TotalSeconds > 10) { StopTree(p); break; }
                        }
                    }
                    // The untimed WaitForExit also waits for the asynchronous output readers to
                    // finish. Cancellation is checked before the exit code, so a stopped worker
                    // reports as cancelled rather than failed.
                    p.WaitForExit(); token.ThrowIfCancellationRequested();
                    if (p.ExitCode != 0) throw new IOException(error.Length > 0 ? error.ToString().Trim() : "视频处理组件异常退出（" + p.ExitCode + "），请检查视频运行组件。");
                }
                finally { try { if (!p.HasExited) StopTree(p); } catch (Exception exc) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exc, "VideoWatermarkStudio.cs:184 VideoWatermarkStudio.RunWorker", null); } TryDelete(jobFile); TryDelete(cancelFile); }
            }
        }
        /// <summary>
        /// taskkill with /T /F also ends child processes the worker started; without taskkill.exe
        /// only the worker process itself is killed. Either way the wait is bounded at 5 seconds.
        /// </summary>
        private static void StopTree(Process p)
        {
            string taskkill = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe");
            if (!File.Exists(taskkill)) { p.Kill(); p.WaitForExit(5000); return; }
            using (Process kill = Process.Start(new ProcessStartInfo(taskkill, "/PID " + p.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) kill.WaitForExit(5000);
        }
        private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception exc) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exc, "VideoWatermarkStudio.cs:191 VideoWatermarkStudio.TryDelete", null); } }
        /// <summary>
        /// Reverses Url. It acts only on URLs with the media prefix, takes the text after the last
        /// slash, and deletes that file in Cache when the name has no invalid file-name characters;
        /// empty strings and other URLs are ignored.
        /// </summary>
        private void DeleteUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://video-watermark-media.dorberel.local/", StringComparison.Ordinal)) return;
            string file = url.Substring(url.LastIndexOf('/') + 1);
            if (file.IndexOfAny(Path.GetInvalidFileNameChars()) < 0) TryDelete(Path.Combine(Cache, file));
        }
        /// <summary>
        /// Removes both the rendered preview file and its URL, so an outdated result is not shown
        /// after settings change.
        /// </summary>
        private void ClearResult(WatermarkItem item) { DeleteUrl(item.Result); item.Result = ""; }

        /// <summary>
        /// The worker writes detections to the result file and an integer count to the same path
        /// plus .count. The count file is parsed with the invariant culture and then deleted, while
        /// the detection file is kept and passed to later renders.
        /// </summary>
        private void Detect(WatermarkItem item, CancellationToken token)
        {
            string detect = NewFile(".detections.json"); Dictionary<string, object> job = Job(item);
            job["action"] = "detect"; job["result"] = detect;
            int count;
            lock (sync) message = "正在检测整段视频中的文字…";
            RunWorker(job, token);
            count = int.Parse(File.ReadAllText(detect + ".count"), System.Globalization.CultureInfo.InvariantCulture);
            TryDelete(detect + ".count");
            // The previous detection file is removed before the new one is recorded. Detected is
            // set even when the count is zero, which ValidateRender treats differently from never
            // detected.
            lock (sync) { TryDelete(item.Detection); item.Detection = detect; item.DetectionUrl = Url(Path.GetFileName(detect)); item.DetectionCount = count; item.Detected = true; ClearResult(item); message = count == 0 ? "未检测到文字，可使用手动框选。" : "文字检测完成，请检查预览中的红框；需要保留的文字可添加保护区域。"; }
        }
        /// <summary>
        /// Overlay modes (anything but remove) need text or an existing image file and a start
        /// before the video ends. Removal modes need an enabled non-protected region, or automatic
        /// detection that found text. Example: mode remove, method auto, count 0 and no manual
        /// boxes throws; the same with mode both passes and only adds the watermark.
        /// </summary>
        private void ValidateRender(WatermarkItem item)
        {
            WatermarkSettings s = item.Settings; s.Validate();
            if (s.Mode != "remove" && (s.Kind == "text" ? string.IsNullOrWhiteSpace(s.Text) : !File.Exists(s.ImagePath))) throw new ArgumentException(s.Kind == "text" ? "请输入水印文字。" : "请选择水印图片。");
            if (s.Mode != "remove" && s.Start >= item.Media.Duration) throw new ArgumentException("水印开始时间必须早于视频结束。");
            bool automaticNone = s.Mode == "both" && s.Method == "auto" && s.AutoEnabled && item.Detected && item.DetectionCount == 0;
            if (s.Mode != "add" && !automaticNone && !s.Regions.Any(x => !x.protect && x.enabled) && (s.Method != "auto" || !s.AutoEnabled || item.DetectionCount == 0)) throw new ArgumentException("没有可去除的区域，请检测文字或添加手动框。");
        }
        private void Render(WatermarkItem item, string path, double start, double length, CancellationToken token)
        {
            // A removal job with automatic detection on a never-detected video runs detection
            // first, within the same task, so preview and export need no separate detect command.
            WatermarkSettings s = item.Settings; if (s.Mode != "add" && s.Method == "auto" && s.AutoEnabled && !item.Detected) Detect(item, token);
            ValidateRender(item); Dictionary<string, object> job = Job(item);
            job["action"] = "render"; job["output"] = path; job["start"] = start; job["length"] = length; job["detections"] = item.Detection;
            // Set before the worker starts; worker status lines then overwrite it.
            lock (sync) message = s.Quality == "ai" && s.Mode != "add" ? "正在准备本机 AI 修复模型…" : "正在合成水印…";
            RunWorker(job, token);
            try
            {
                BatchStudioMedia media = BatchStudioEngine.Probe(probe, path, token); int[] dim = BatchStudioEngine.Dimensions(item.Media, "source");
                // The output must match the source dimensions and audio presence, have no rotation
                // and square pixels, and last within max(0.35 s, two frames) of length. At 30 fps
                // that tolerance is 0.35 s; at 4 fps it is 0.5 s. Any failure here, including in
                // the probe, deletes the output.
                if (media.Width != dim[0] || media.Height != dim[1] || media.HasAudio != item.Media.HasAudio || Math.Abs(media.Duration - length) > Math.Max(.35, 2.0 / item.Media.Fps) || Math.Abs(media.Rotation % 360) > .01 || Math.Abs(media.Sar - 1) > .01) throw new IOException("成片尺寸、音轨或时长校验失败。");
            }
            catch { TryDelete(path); throw; }
        }
        private void Preview(WatermarkItem item, CancellationToken token)
        {
            if (item.Original == "") SourcePreview(item, token);
            // Preview length is at most 5 s and stops at the video's end: for a 3.2 s video seeked
            // to 1 s, it is 2.2 s.
            string file = NewFile(".mp4"); Render(item, file, item.PreviewStart, Math.Min(5, item.Media.Duration - item.PreviewStart), token);
            // The old result is replaced only after rendering succeeded, so a failed preview
            // leaves the previous one in place.
            lock (sync) { ClearResult(item); item.Result = Url(Path.GetFileName(file)); message = item.Settings.Mode == "both" && item.Settings.Method == "auto" && item.DetectionCount == 0 ? "未检测到可去除文字，已添加水印。图形水印可使用手动框选。" : "真实预览已生成；导出将使用相同处理参数。"; }
        }
        /// <summary>
        /// Renders every item, one after another, into a new timestamped subfolder of output and
        /// records each outcome in a JSON log. Per-video failures are logged and the batch
        /// continues; cancellation stops it and keeps finished files.
        /// </summary>
        private void Export(CancellationToken token)
        {
            // Six random hex characters keep two runs started in the same second from sharing a
            // folder.
            string root = output, dir = Path.Combine(root, BrandRuntime.Text("创爆水印_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // All items are reset to pending with cleared error and output before anything runs.
            // lastRun points at the new folder so openOutput opens it.
            Directory.CreateDirectory(dir); List<object> log = new List<object>(); lock (sync) { lastRun = dir; foreach (WatermarkItem x in items) { x.Media.Status = "待处理"; x.Media.Error = ""; x.Media.LastOutput = ""; } }
            try
            {
                bool needsAutomaticDetection = items.Any(x => x.Settings.Mode != "add" && x.Settings.Method == "auto" && x.Settings.AutoEnabled && !x.Detected);
                bool needsAiInpainting = items.Any(x => x.Settings.Mode != "add" && x.Settings.Quality == "ai");
                // When any item needs automatic detection or AI inpainting, a preflight worker run
                // checks the components once, before any video. On failure, every item is marked
                // unprocessed with the error and the batch returns without rendering; the finally
                // block still writes the log.
                if (needsAutomaticDetection || needsAiInpainting)
                {
                    lock (sync) message = "正在检查视频处理组件…";
                    try { RunWorker(new Dictionary<string, object>{{"action","preflight"},{"component",component},{"cancel",NewFile(".cancel")},{"needsDetection",needsAutomaticDetection},{"needsAi",needsAiInpainting}}, token); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exc)
                    {
                        lock (sync) { foreach (WatermarkItem x in items) { x.Media.Status = "未处理"; x.Media.Error = exc.Message; } message = "视频处理组件检查未通过，尚未开始批量处理。"; }
                        log.Add(new { status="preflight", error=exc.Message, success=0 });
                        return;
                    }
                }
                foreach (WatermarkItem item in items)
                {
                    token.ThrowIfCancellationRequested();
                    string name = Path.GetFileNameWithoutExtension(item.Media.Name); if (name.Length > 60) name = name.Substring(0, 60);
                    // Source file name cut to 60 characters, plus the first six characters of the
                    // media id to tell apart sources that share a name.
                    string final = Path.Combine(dir, name + "_" + item.Media.Id.Substring(0, 6) + "_水印.mp4");
                    lock (sync) { item.Media.Status = "处理中"; message = "正在处理 " + item.Media.Name; progress = 0; }
                    // Each finished file's SHA-256 is logged along with the settings used.
                    try { Render(item, final, 0, item.Media.Duration, token); lock (sync) { item.Media.Status = "已完成"; item.Media.LastOutput = final; } log.Add(new { source = item.Media.Path, output = final, sha256 = BatchStudioEngine.FileHash(final), settings = item.Settings }); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception exc) { lock (sync) { item.Media.Status = "失败"; item.Media.Error = exc.Message; } log.Add(new { source = item.Media.Path, error = exc.Message, settings = item.Settings }); }
                    // Rewritten after each video so the log reflects progress if the run stops
                    // mid-batch. The finally block writes it once more after cancellation or
                    // errors.
                    File.WriteAllText(Path.Combine(dir, "处理记录.json"), BatchStudioEngine.Json().Serialize(log), Encoding.UTF8);
                }
                // Counts successes over all items, including those that failed.
                lock (sync) { progress = 1; message = "批量处理完成：成功 " + items.Where(x => x.Media.Status == "已完成").Count() + " / " + items.Count + " 个视频。"; }
            }
            finally { File.WriteAllText(Path.Combine(dir, "处理记录.json"), BatchStudioEngine.Json().Serialize(log), Encoding.UTF8); }
        }
        /// <summary>
        /// Idempotent. Cancels any running job and defers deleting the cache folder and disposing
        /// the cancellation source until that task finishes, so the worker and ffmpeg keep their
        /// files while running; with no running task, cleanup happens at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return; disposed = true; if (cancellation != null) cancellation.Cancel();
            Action clean = () => { try { Directory.Delete(Cache, true); } catch (Exception exc) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exc, "VideoWatermarkStudio.cs:244 VideoWatermarkStudio.Dispose", null); } if (cancellation != null) cancellation.Dispose(); };
            if (work != null && !work.IsCompleted) work.ContinueWith(t => clean()); else clean();
        }
    }
}
