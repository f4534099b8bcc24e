/*
 * Keeps the state of a batch video studio: imported source clips, settings stored in a JSON file,
 * and preview and export runs carried out by the bundled ffmpeg and ffprobe tools. Page commands
 * enter through CommandAsync or Command and are handled in CommandCore under the sync lock. Long
 * work goes through Start, which allows one background task at a time and clears the busy flags
 * when that task ends. Import, Preview, Export and face masking write progress, warnings and
 * messages into shared fields under the same lock, and State() returns a snapshot of them to the
 * page. Export turns every clip into EffectiveCopies jobs, runs them in parallel and keeps a
 * history record for each run; Dispose cancels the running task and deletes the temp cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto {
    sealed class VideoBatchStudio : IDisposable {
        readonly Control owner;
        /// <summary>
        /// The tool paths are fixed under the app root, and settingsFile lives under the state
        /// root; faceCache is the cache root passed to every face-mask call.
        /// </summary>
        readonly string ffmpeg, probe, settingsFile, faceCache;
        /// <summary>
        /// Cache is a new GUID-named temp folder for each instance; it holds thumbnails, previews
        /// and face previews, and Dispose deletes it.
        /// </summary>
        internal readonly string Cache;
        readonly FaceMaskService faces;
        /// <summary>
        /// sync guards the media list, settings, message, preview fields and busy flags, because
        /// the UI thread reads them through State while background tasks write them.
        /// </summary>
        readonly object sync = new object();
        string facePreviewUrl = "";
        /// <summary>
        /// Both fields belong to the most recent Start and are replaced on each call.
        /// </summary>
        CancellationTokenSource cancellation; Task work;
        BatchStudioSettings settings = new BatchStudioSettings();
        readonly List<BatchStudioMedia> media = new List<BatchStudioMedia>();
        /// <summary>
        /// previewKey holds the serialized parameters of the last effect preview, and
        /// InvalidatePreview clears it; lastRun is the folder of the last export, which openOutput
        /// tries first.
        /// </summary>
        string message = "", outputDirectory = "", selectedId = "", previewOriginal = "", previewResult = "", previewKey = "", lastRun = "";
        /// <summary>
        /// previewCopy is a 1-based copy index, kept between 1 and EffectiveCopies; completion is
        /// set only when an export finishes without throwing.
        /// </summary>
        int previewCopy = 1; bool busy, previewing, effectPreviewing, disposed; object completion;
        /// <summary>
        /// The face-mask data folder is a "face-mask" folder placed two directory levels above
        /// stateRoot.
        /// </summary>
        internal VideoBatchStudio(Control control, string appRoot, string stateRoot) {
            faces = new FaceMaskService(appRoot, Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(stateRoot)), "face-mask"));
            faceCache = SuperMixCache.DefaultRoot();
            owner = control; ffmpeg = Path.Combine(appRoot, "Tools", "FFmpeg", "ffmpeg.exe"); probe = Path.Combine(appRoot, "Tools", "FFmpeg", "ffprobe.exe");
            Directory.CreateDirectory(stateRoot); settingsFile = Path.Combine(stateRoot, "video-batch-studio.json"); Cache = Path.Combine(Path.GetTempPath(), "DorberelVideoStudio", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Cache);
            // Settings are validated at different points by mode. A non-creative Validate failure
            // happens before output is read, so the catch resets to defaults and the default
            // folder is used. A creative failure happens last, so the loaded settings, output and
            // lastRun are kept and only a message is set.
            try { if (File.Exists(settingsFile)) { var j = BatchStudioEngine.Json().DeserializeObject(File.ReadAllText(settingsFile)) as Dictionary<string, object>; settings = BatchStudioEngine.Json().ConvertToType<BatchStudioSettings>(BatchStudioEngine.Get(j, "settings")); ApplyCreativeAutomation(settings); ApplyDedupAutomation(settings); if (settings.Mode != "creative") settings.Validate(); outputDirectory = Convert.ToString(BatchStudioEngine.Get(j, "output")); lastRun = Convert.ToString(BatchStudioEngine.Get(j, "lastRun")); if (settings.Mode == "creative") settings.Validate(); } }
            catch (Exception ex) { if (settings != null && settings.Mode == "creative") { message = "创意设置暂不可用：" + ex.Message + " 请修改设置后重试。"; } else settings = new BatchStudioSettings(); }
            // This runs when nothing was stored or loading failed; if creating the folder fails,
            // the error only becomes a message, so construction still succeeds.
            if (string.IsNullOrWhiteSpace(outputDirectory)) {
                outputDirectory = DefaultOutputDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                try { Directory.CreateDirectory(outputDirectory); }
                catch (Exception ex) { message = "默认输出目录不可用，请更改目录：" + ex.Message; }
            }
        }
        internal static string DefaultOutputDirectory(string desktopDirectory) { return Path.Combine(desktopDirectory, BrandRuntime.Text("创爆裂变")); }
        /// <summary>
        /// Creative mode forces hue, noise, trim, pitch, GOP and mirror all on, whatever was saved
        /// or sent; other modes are left as they are.
        /// </summary>
        internal static void ApplyCreativeAutomation(BatchStudioSettings value) {
            if (value.Mode != "creative") return;
            value.UseHue = value.UseNoise = value.UseTrim = value.UsePitch = value.UseGop = value.AllowMirror = true;
        }
        /// <summary>
        /// Only a dedup strength of exactly 1 is raised, to 2; every other strength or mode is
        /// kept.
        /// </summary>
        internal static void ApplyDedupAutomation(BatchStudioSettings value) { if (value.Mode == "dedup" && value.Strength == 1) value.Strength = 2; }
        internal bool Busy { get { lock (sync) return busy; } }
        /// <summary>
        /// The file is written to a .tmp sibling and then swapped in with File.Replace, or with
        /// File.Move the first time; every caller in this class holds sync.
        /// </summary>
        void Save() { var tmp = settingsFile + ".tmp"; File.WriteAllText(tmp, BatchStudioEngine.Json().Serialize(new { settings, output = outputDirectory, lastRun }), System.Text.Encoding.UTF8); if (File.Exists(settingsFile)) File.Replace(tmp, settingsFile, null); else File.Move(tmp, settingsFile); }
        /// <summary>
        /// media.ToArray copies the list, but the items are the same objects that background jobs
        /// keep changing; toolsReady checks both executables on each call.
        /// </summary>
        internal Dictionary<string, object> State() { lock (sync) return new Dictionary<string, object> { { "faceMask", faces.State() }, { "facePreviewUrl", facePreviewUrl }, { "settings", settings }, { "items", media.ToArray() }, { "busy", busy }, { "previewing", previewing }, { "message", message }, { "output", outputDirectory }, { "selectedId", selectedId }, { "sourceUrl", SourceUrl() }, { "effectPreviewing", effectPreviewing }, { "previewOriginal", previewOriginal }, { "previewResult", previewResult }, { "previewCopy", previewCopy }, { "previewKey", previewKey }, { "lastRun", lastRun }, { "completion", completion }, { "toolsReady", File.Exists(ffmpeg) && File.Exists(probe) } }; }
        /// <summary>
        /// Falls back to the first clip when selectedId matches nothing, returns an empty string
        /// when there are no clips, and escapes the id for the URL.
        /// </summary>
        string SourceUrl() { var x = media.FirstOrDefault(v => v.Id == selectedId) ?? media.FirstOrDefault(); return x == null ? "" : "https://video-batch-source.dorberel.local/media/" + Uri.EscapeDataString(x.Id); }
        /// <summary>
        /// Returns null for an unknown id; the lock is needed because Import adds items from a
        /// background task.
        /// </summary>
        internal string ImportedMediaPath(string id) { lock (sync) { var x = media.FirstOrDefault(v => v.Id == id); return x == null ? null : x.Path; } }
        /// <summary>
        /// Checks and sets busy without locking, so it relies on the caller holding sync, as every
        /// call in CommandCore does. It throws before creating a token if a task is running or
        /// either tool is missing.
        /// </summary>
        void Start(Action<CancellationToken> action, bool isPreview, bool isEffectPreview = false) {
            if (busy) throw new InvalidOperationException("请等待当前任务结束。"); if (!File.Exists(ffmpeg) || !File.Exists(probe)) throw new FileNotFoundException("FFmpeg 组件缺失，请修复软件组件。"); cancellation = new CancellationTokenSource(); CancellationToken token = cancellation.Token; busy = true; previewing = isPreview; effectPreviewing = isEffectPreview; if (isEffectPreview) InvalidatePreview();
            // A cancellation sets a fixed message, and any other exception sets its own text. The
            // finally turns clips still in the processing status into cancelled and clears all
            // three flags, so the next command can start.
            work = Task.Run(delegate {
                try { action(token); }
                catch (OperationCanceledException) { lock (sync) message = "任务已取消，已完成的视频保留。"; }
                catch (Exception ex) { lock (sync) message = ex.Message; }
                finally { lock (sync) { foreach (var x in media.Where(y => y.Status == "处理中")) x.Status = "已取消"; busy = false; previewing = false; effectPreviewing = false; } }
            });
        }
        /// <summary>
        /// Built-in avatars are needed only for start and preview, and only when the current
        /// face-mask settings call for them.
        /// </summary>
        internal bool NeedsAvatarPreparation(string command) { return (command == "start" || command == "preview") && faces.NeedsBuiltInAvatars(settings.FaceMask); }
        /// <summary>
        /// Face option commands are parsed and validated, then may await user authorization, before
        /// CommandCore runs them. Because the lock is released across those awaits, CommandCore
        /// checks busy and validates the options a second time.
        /// </summary>
        internal async Task CommandAsync(string command, Dictionary<string, object> payload) {
            // While a task runs, only cancel and openOutput are accepted.
            lock (sync) { if (busy && command != "cancel" && command != "openOutput") throw new InvalidOperationException("当前任务运行中，结束后可以修改设置。"); }
            if (command == "faceImport") { await faces.ImportAsync(owner); return; }
            FaceMaskOptions authorizedOptions = null;
            if (command == "faceSet" || command == "facePreview") {
                FaceMaskOptions options = BatchStudioEngine.Json().ConvertToType<FaceMaskOptions>(BatchStudioEngine.Get(payload, "options"));
                if (options == null) throw new InvalidOperationException("缺少遮挡设置");
                faces.Validate(options);
                // When enabled options are not authorized, the command ends silently and nothing
                // changes.
                if (options.enabled && !(await faces.AuthorizeAsync(owner, options))) return;
                authorizedOptions = options;
            }
            // The awaits can finish after the form closes; returning here stops dialogs or tasks
            // from starting on a disposed control.
            if (owner.IsDisposed || owner.Disposing) return;
            CommandCore(command, payload, authorizedOptions);
        }
        internal void Command(string command, Dictionary<string, object> payload) {
            // The synchronous path refuses the face commands, so faceSet and facePreview only ever
            // run with options that came through the async authorization path.
            if (command == "faceImport" || command == "faceSet" || command == "facePreview") throw new InvalidOperationException("此操作需要在页面确认后继续。");
            CommandCore(command, payload, null);
        }
        void CommandCore(string command, Dictionary<string, object> payload, FaceMaskOptions authorizedOptions) {
            lock (sync) {
                // Cancel only signals the token; busy stays true until the background task's
                // finally runs.
                if (command == "cancel") { if (cancellation != null) cancellation.Cancel(); message = "正在取消…"; return; }
                // Opens the last run folder if it still exists, otherwise the output folder, and
                // does nothing if neither exists.
                if (command == "openOutput") { var dir = Directory.Exists(lastRun) ? lastRun : outputDirectory; if (Directory.Exists(dir)) System.Diagnostics.Process.Start("explorer.exe", BatchStudioEngine.Quote(dir)); return; }
                // Command reaches this point without CommandAsync's check, and CommandAsync
                // released the lock while awaiting, so busy is checked again here.
                if (busy) throw new InvalidOperationException("当前任务运行中，结束后可以修改设置。");
                if (command == "facePrepareAvatars") { faces.RequireBuiltInAvatars(); return; }
                if (command == "faceSet" || command == "facePreview") {
                    FaceMaskOptions options = authorizedOptions;
                    if (options == null) throw new InvalidOperationException("缺少遮挡设置");
                    faces.Validate(options);
                    // The clip named by the payload id is used first, then the selected clip;
                    // boxes is true only when the payload value reads "true" in any letter case.
                    var source = media.FirstOrDefault(x => x.Id == Convert.ToString(BatchStudioEngine.Get(payload, "id"))) ?? media.FirstOrDefault(x => x.Id == selectedId); bool boxes = Convert.ToString(BatchStudioEngine.Get(payload, "boxes")).Equals("true", StringComparison.OrdinalIgnoreCase);
                    if (command == "facePreview" && source == null) throw new InvalidOperationException("请先选中一条视频");
                    // faceSet prepares the model before storing the options, so settings change
                    // only once the model is ready, and it clears the face preview. facePreview
                    // masks the first 5 seconds and copies the result into Cache under the first
                    // 16 characters of a hash of the masked path, so a repeat of the same result
                    // reuses the file.
                    Start(t => { if (options.enabled) faces.EnsureModel(t, options); if (command == "faceSet") { lock (sync) { settings.FaceMask = options; facePreviewUrl = ""; InvalidatePreview(); Save(); } } else { var r = MaskForBatch(source.Path, options, true, boxes, t, 5); string rel = "face-" + SuperMixJson.Hash(r.maskedPath).Substring(0, 16) + ".mp4", output = Path.Combine(Cache, rel); if (!File.Exists(output)) File.Copy(r.maskedPath, output); lock (sync) { facePreviewUrl = MediaUrl(rel); message = "遮挡预览已生成。" + FaceWarning(r); } } }, command == "facePreview");
                    return;
                }
                // FaceMask is copied from the current settings because only faceSet changes it;
                // Validate runs before the assignment, so invalid input leaves the old settings in
                // place.
                if (command == "settings") { var next = BatchStudioEngine.Json().ConvertToType<BatchStudioSettings>(payload); next.FaceMask = settings.FaceMask; ApplyCreativeAutomation(next); ApplyDedupAutomation(next); next.Validate(); settings = next; InvalidatePreview(); Save(); return; }
                if (command == "output") { using (var d = new FolderBrowserDialog { Description = "选择视频输出目录", SelectedPath = outputDirectory }) if (d.ShowDialog(owner) == DialogResult.OK) { outputDirectory = d.SelectedPath; Save(); } return; }
                if (command == "hookFolder") {
                    using (var d = new FolderBrowserDialog { Description = "选择钩子短视频文件夹（建议每条 1–3 秒，仅当前目录）", SelectedPath = settings.HookFolder }) if (d.ShowDialog(owner) == DialogResult.OK) {
                        // The settings are cloned through a JSON round trip and HookFiles runs on
                        // the clone, so if it throws, the current settings stay unchanged.
                        var next = BatchStudioEngine.Json().Deserialize<BatchStudioSettings>(BatchStudioEngine.Json().Serialize(settings)); next.HookFolder = d.SelectedPath; next.HookFiles(); settings = next; InvalidatePreview(); Save();
                    } return;
                }
                // Clearing empties the list and selection but leaves cached thumbnails in Cache.
                if (command == "clear") { media.Clear(); selectedId = ""; InvalidatePreview(); return; }
                // If the selected clip was removed, the selection moves to the first remaining
                // clip, or to empty when none remain.
                if (command == "remove") { media.RemoveAll(x => x.Id == Convert.ToString(BatchStudioEngine.Get(payload, "id"))); if (!media.Any(x => x.Id == selectedId)) selectedId = media.Count == 0 ? "" : media[0].Id; InvalidatePreview(); return; }
                if (command == "select") { selectedId = Convert.ToString(BatchStudioEngine.Get(payload, "id")); previewCopy = 1; InvalidatePreview(); return; }
                // The requested copy is clamped to 1..EffectiveCopies; for example, with 3 copies,
                // 7 becomes 3 and 0 becomes 1.
                if (command == "copy") { previewCopy = Math.Max(1, Math.Min(settings.EffectiveCopies, (int)BatchStudioEngine.Number(BatchStudioEngine.Get(payload, "copy"), 1))); InvalidatePreview(); return; }
                if (command == "add" || command == "folder") {
                    string[] paths = new string[0];
                    if (command == "add") { using (var d = new OpenFileDialog { Multiselect = true, Filter = "视频文件|*.mp4;*.mov;*.m4v;*.mkv;*.avi;*.webm;*.wmv;*.ts|所有文件|*.*" }) if (d.ShowDialog(owner) == DialogResult.OK) paths = d.FileNames; }
                    else { using (var d = new FolderBrowserDialog { Description = "选择素材文件夹（读取当前文件夹的视频）" }) if (d.ShowDialog(owner) == DialogResult.OK) paths = Directory.GetFiles(d.SelectedPath).Where(IsVideo).ToArray(); }
                    // Closing the dialog or finding no videos starts no task.
                    if (paths.Length > 0) Start(t => Import(paths, t), false);
                    return;
                }
                // Creative settings are validated again because construction may have kept
                // creative settings that failed validation.
                if (command == "preview") { if (media.Count == 0) throw new InvalidOperationException("请先添加视频。"); if (settings.Mode == "creative") settings.Validate(); Start(t => Preview(t), true, true); return; }
                // The total number of outputs is capped: 100 clips × 50 copies = 5000 is allowed,
                // while 100 × 51 is refused.
                if (command == "start") { if (media.Count == 0 || !Directory.Exists(outputDirectory)) throw new InvalidOperationException("请先添加视频并选择有效输出目录。"); if (media.Count * settings.EffectiveCopies > 5000) throw new InvalidOperationException("单批最多生成 5000 个视频。"); if (settings.Mode == "creative") settings.Validate(); Start(t => Export(t), false); return; }
                throw new ArgumentException("未知操作。");
            }
        }
        /// <summary>
        /// previewCopy is only lowered to the copy count, never raised; callers hold sync.
        /// </summary>
        void InvalidatePreview() { previewOriginal = ""; previewResult = ""; previewKey = ""; previewCopy = Math.Min(previewCopy, settings.EffectiveCopies); }
        /// <summary>
        /// The extension is lowered first, so ".MP4" matches as well.
        /// </summary>
        internal static bool IsVideo(string p) { return new[] { ".mp4", ".mov", ".m4v", ".mkv", ".avi", ".webm", ".wmv", ".ts" }.Contains(Path.GetExtension(p).ToLowerInvariant()); }
        /// <summary>
        /// Probing and thumbnail creation run outside the lock, and only the checks and the add
        /// hold sync. Cancellation is rethrown so Start's handler reports it, while other per-file
        /// errors are collected and the loop goes on.
        /// </summary>
        internal void Import(IEnumerable<string> paths, CancellationToken token) {
            int imported = 0; List<string> failures = new List<string>();
            foreach (var path in paths) {
                token.ThrowIfCancellationRequested();
                // Reaching 100 clips records one failure and stops the loop; a path already
                // imported, compared by full path ignoring case, is skipped without counting as a
                // failure.
                lock (sync) { if (media.Count >= 100) { failures.Add("已达到 100 个素材上限"); break; } if (media.Any(x => string.Equals(x.Path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))) continue; message = "正在读取 " + Path.GetFileName(path); }
                try {
                    var item = BatchStudioEngine.Probe(probe, path, token);
                    // The thumbnail is the first frame scaled to fit 160×100 with its aspect kept;
                    // if it fails, the error is logged and the clip is still added, with no
                    // thumbnail.
                    string thumb = item.Id + ".jpg"; try { BatchStudioEngine.Run(ffmpeg, "-nostdin -hide_banner -loglevel error -y -i " + BatchStudioEngine.Quote(path) + " -frames:v 1 -vf scale=160:100:force_original_aspect_ratio=decrease " + BatchStudioEngine.Quote(Path.Combine(Cache, thumb)), token, 30000); item.Thumbnail = MediaUrl(thumb); } catch (OperationCanceledException) { throw; } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex); }
                    // The first clip imported becomes the selection when nothing is selected.
                    lock (sync) { media.Add(item); if (selectedId == "") selectedId = item.Id; }
                    imported++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { failures.Add(Path.GetFileName(path) + "：" + ex.Message); }
            }
            // At most three failure reasons are shown in the message.
            lock (sync) message = "已添加 " + imported + " 个视频" + (failures.Count == 0 ? "，选择素材后生成效果预览。" : "；" + string.Join("；", failures.Take(3)));
        }
        /// <summary>
        /// Turns a path relative to Cache into a URL, with backslashes changed to forward slashes.
        /// </summary>
        static string MediaUrl(string file) { return "https://video-batch-media.dorberel.local/" + file.Replace('\\', '/'); }
        void Preview(CancellationToken token) {
            BatchStudioMedia a; int copy; BatchStudioSettings s;
            // media[0] is present here because the preview command refuses an empty list, and
            // edits are refused while busy.
            lock (sync) { a = media.FirstOrDefault(x => x.Id == selectedId) ?? media[0]; s = settings; copy = Math.Min(previewCopy, s.EffectiveCopies); message = "正在生成前 6 秒真实预览…"; previewOriginal = ""; previewResult = ""; a.Warning = ""; }
            // Earlier preview folders are deleted; if one cannot be deleted, the error is logged
            // and that folder stays.
            foreach (string old in Directory.GetDirectories(Cache, "preview-*")) { try { Directory.Delete(old, true); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex); } }
            string d = "preview-" + Guid.NewGuid().ToString("N"), directory = Path.Combine(Cache, d), original = Path.Combine(directory, "original.mp4"), output = Path.Combine(directory, "processed.mp4");
            Directory.CreateDirectory(directory); var p = BatchStudioEngine.Parameters(s, a.Id, copy);
            int[] dim = BatchStudioEngine.Dimensions(a, "source");
            // The comparison clip is the first 6 seconds, scaled to the source display size and
            // then fitted inside 640×640 with even dimensions.
            BatchStudioEngine.Run(ffmpeg, "-nostdin -hide_banner -loglevel error -y -i " + BatchStudioEngine.Quote(a.Path) + " -t 6 -vf scale=" + dim[0] + ":" + dim[1] + ",setsar=1,scale=640:640:force_original_aspect_ratio=decrease:force_divisible_by=2 -c:v libx264 -preset ultrafast -crf 24 -c:a aac -movflags +faststart " + BatchStudioEngine.Quote(original), token, 120000);
            VideoBatchEncoder encoder = s.Gpu == "cpu" ? VideoBatchEncoder.Cpu : VideoBatchEncoding.Detect(ffmpeg, () => token.IsCancellationRequested);
            // A masked hook is prepared from at most 6 seconds of the hook clip.
            PrepareHook(p, s, token, source => FaceSource(source, s, token, Math.Min(6, source.Duration), null));
            // The source is masked only for as long as PreviewSourceSeconds needs, and parallelism
            // is sized for the whole batch, using the same parameters as export.
            BatchStudioEngine.Render(ffmpeg, probe, FaceSource(a, s, token, PreviewSourceSeconds(a, p), null), s, p, output, 6, encoder, token, null, x => { lock (sync) message = x; }, BatchStudioEngine.Parallelism(s, encoder, media.Count * s.EffectiveCopies, Environment.ProcessorCount));
            // Warnings from the source and the masked hook are joined, with empty and repeated
            // entries dropped.
            lock (sync) { a.Warning = string.Join("；", new[] { a.Warning, p.MaskedHookMedia == null ? "" : p.MaskedHookMedia.Warning }.Where(x => !string.IsNullOrEmpty(x)).Distinct()); previewOriginal = MediaUrl(d + "/original.mp4"); previewResult = MediaUrl(d + "/processed.mp4"); previewKey = BatchStudioEngine.Json().Serialize(p); message = "预览已生成：前 6 秒 · 副本 " + copy + "，使用与导出相同的处理参数。"; }
        }
        /// <summary>
        /// Source seconds needed for 6 output seconds: with speed 1.5, trim start 1 and trim end 2,
        /// the result is 9+1+2+0.5=12.5, then capped at the clip duration. Speeds below 1 count as
        /// 1.
        /// </summary>
        internal static double PreviewSourceSeconds(BatchStudioMedia source, BatchStudioParameters parameters) { return Math.Min(source.Duration, 6 * Math.Max(1, parameters.Speed) + Math.Max(0, parameters.TrimStart) + Math.Max(0, parameters.TrimEnd) + 0.5); }
        /// <summary>
        /// reviewMessage is replaced by FaceWarning, so the standard notice is added whenever
        /// frames were left unmasked.
        /// </summary>
        FaceMaskResult MaskForBatch(string path, FaceMaskOptions options, bool preview, bool boxes, CancellationToken token, double previewSeconds) { FaceMaskResult r = faces.Mask(path, options, faceCache, preview, boxes, token, x => { lock (sync) message = x; }, previewSeconds); r.reviewMessage = FaceWarning(r); return r; }
        /// <summary>
        /// A result counts as unresolved when any of the five listed stats counters is above 0. The
        /// fixed notice is then added once to reviewMessage, or used alone when reviewMessage is
        /// blank; a null result gives "".
        /// </summary>
        internal static string FaceWarning(FaceMaskResult result) { bool unresolved = result != null && result.stats != null && new[] { "passThroughFrames", "unresolvedOriginalFrames", "frameDetectionPassThroughFrames", "frameRenderPassThroughFrames", "unmaskedFrames" }.Any(key => result.stats.ContainsKey(key) && SuperMixJson.Number(result.stats[key]) > 0); string warning = result == null ? "" : result.reviewMessage ?? ""; if (unresolved && !warning.Contains("部分画面没有可确认人脸或无法确认遮挡位置，已原样保留并继续生成；请复核成片。")) warning = string.IsNullOrWhiteSpace(warning) ? "部分画面没有可确认人脸或无法确认遮挡位置，已原样保留并继续生成；请复核成片。" : warning + "；部分画面没有可确认人脸或无法确认遮挡位置，已原样保留并继续生成；请复核成片。"; return warning; }
        /// <summary>
        /// Returns the source unchanged when masking is off. Otherwise it masks the clip, probes
        /// the masked file, and copies the id, name and warning back so output names and status
        /// stay tied to the source. For previews it restores the source duration.
        /// </summary>
        BatchStudioMedia FaceSource(BatchStudioMedia source, BatchStudioSettings options, CancellationToken token, double previewSeconds = 0, Action<FaceMaskResult> report = null) {
            if (options.FaceMask == null || !options.FaceMask.enabled) return source; FaceMaskResult r = MaskForBatch(source.Path, options.FaceMask, previewSeconds > 0, false, token, previewSeconds > 0 ? previewSeconds : 5); BatchStudioMedia masked = BatchStudioEngine.Probe(probe, r.maskedPath, token); masked.Id = source.Id; masked.Name = source.Name; masked.Warning = FaceWarning(r); if (report != null) report(r); lock (sync) source.Warning = masked.Warning; if (previewSeconds > 0) masked.Duration = source.Duration; return masked;
        }
        /// <summary>
        /// Runs only in creative mode, with a hook file and masking enabled; the probed hook goes
        /// through prepare and is stored on the parameters for Render.
        /// </summary>
        void PrepareHook(BatchStudioParameters parameters, BatchStudioSettings options, CancellationToken token, Func<BatchStudioMedia, BatchStudioMedia> prepare) {
            if (options.Mode != "creative" || String.IsNullOrEmpty(parameters.HookFile) || options.FaceMask == null || !options.FaceMask.enabled) return;
            options.CheckHook(parameters.HookFile); parameters.MaskedHookMedia = prepare(BatchStudioEngine.Probe(probe, parameters.HookFile, token));
        }
        /// <summary>
        /// One output file: Progress runs from 0 to 1 and only grows, and Finished is set in the
        /// job's finally.
        /// </summary>
        sealed class ExportJob { internal BatchStudioMedia Media; internal int Copy; internal double Progress; internal bool Finished; }
        void Export(CancellationToken token) {
            var batchClock = System.Diagnostics.Stopwatch.StartNew(); double firstOutputSeconds = 0, encoderDetectionSeconds = 0; int concurrency = 1, cpuConcurrency = 1; long availableMemory = 0; BatchEncodingSession encodingSession = null;
            BatchStudioSettings s;
            string run;
            BatchStudioMedia[] xs;
            lock (sync) {
                s = settings; xs = media.ToArray();
                // The run folder uses the brand prefix, a timestamp and 6 GUID characters, so two
                // runs in the same second still get separate folders.
                run = Path.Combine(outputDirectory, BrandRuntime.Text("创爆裂变_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
                // lastRun is saved before any job starts, so openOutput finds the folder even if
                // the export fails; each clip's counters are reset for this run.
                Directory.CreateDirectory(run); lastRun = run; Save(); foreach (var m in xs) { m.Completed = 0; m.Progress = 0; m.Status = "待处理"; m.Error = ""; m.Warning = ""; m.LastOutput = ""; }
                message = "正在检测编码器…";
            }
            // For example, 2 clips with 3 copies give 6 jobs, each clip getting copies 1, 2 and 3.
            var jobs = xs.SelectMany(m => Enumerable.Range(1, s.EffectiveCopies).Select(copy => new ExportJob { Media = m, Copy = copy })).ToArray();
            var byMedia = jobs.GroupBy(x => x.Media).ToDictionary(x => x.Key, x => x.ToArray());
            List<object> records = new List<object>();
            object resultsLock = new object();
            var saveClock = System.Diagnostics.Stopwatch.StartNew();
            var maskedInputs = new BatchFacePreparationCache();
            var maskReports = new Dictionary<string, FaceMaskResult>();
            // Each source or hook goes through maskedInputs.Get with a factory that masks the
            // whole clip and stores its report under the source path.
            Func<BatchStudioMedia, BatchStudioMedia> prepare = source => maskedInputs.Get(source, () => {
                return FaceSource(source, s, token, report: result => { lock (resultsLock) maskReports[source.Path] = result; });
            }, token);
            // The history record sits in a history folder beside the settings file and is named
            // after the run folder.
            string recordDirectory = Path.Combine(Path.GetDirectoryName(settingsFile), "history"); Directory.CreateDirectory(recordDirectory); string created = DateTime.Now.ToString("s"); string recordPath = Path.Combine(recordDirectory, Path.GetFileName(run) + ".json");
            // Unforced saves are skipped if the last save was under 2000 ms ago. The record is
            // written to a temp file and swapped in, and the temp file is removed in the finally
            // if it is still there. Holding resultsLock keeps records and maskReports from
            // changing while they are serialized.
            Action<bool> save = force => {
                lock (resultsLock) { if (!force && saveClock.ElapsedMilliseconds < 2000) return; string temp = recordPath + ".tmp"; try { File.WriteAllText(temp, BatchStudioEngine.Json().Serialize(new { v = 1, settings = s, maskReports = maskReports.Select(x => new { file = x.Key, report = x.Value }).ToArray(), created, timing = new { totalSeconds = batchClock.Elapsed.TotalSeconds, firstOutputSeconds, encoderDetectionSeconds, concurrency, cpuConcurrency, availableMemory, encodingSession = encodingSession == null ? null : (object)encodingSession.Snapshot() }, results = records }), System.Text.Encoding.UTF8); if (File.Exists(recordPath)) File.Replace(temp, recordPath, null); else File.Move(temp, recordPath); saveClock.Restart(); } finally { if (File.Exists(temp)) File.Delete(temp); } }
            };
            try {
                save(true);
                var detectionClock = System.Diagnostics.Stopwatch.StartNew();
                // Encoder detection is skipped when the settings ask for CPU, and its time is
                // recorded.
                var encoder = s.Gpu == "cpu" ? VideoBatchEncoder.Cpu : VideoBatchEncoding.Detect(ffmpeg, () => token.IsCancellationRequested); encoderDetectionSeconds = detectionClock.Elapsed.TotalSeconds;
                availableMemory = BatchStudioEngine.AvailableMemory();
                concurrency = BatchStudioEngine.Parallelism(s, encoder, jobs.Length, Environment.ProcessorCount, xs, availableMemory);
                // A second worker count is computed for the CPU encoder; it is passed to the
                // encoding session and stored in the record.
                cpuConcurrency = BatchStudioEngine.Parallelism(s, VideoBatchEncoder.Cpu, jobs.Length, Environment.ProcessorCount, xs, availableMemory);
                encodingSession = new BatchEncodingSession(encoder, cpuConcurrency);
                // With the token in ParallelOptions, cancellation stops new jobs from starting and
                // reaches Start as OperationCanceledException.
                Parallel.ForEach(jobs, new ParallelOptions { MaxDegreeOfParallelism = concurrency, CancellationToken = token }, job => {
                    token.ThrowIfCancellationRequested(); var m = job.Media; int copy = job.Copy;
                    var timing = new BatchJobTiming { queueSeconds = batchClock.Elapsed.TotalSeconds };
                    var worker = System.Diagnostics.Stopwatch.StartNew();
                    BatchStudioParameters parameters = new BatchStudioParameters(); string output = "", error = "", hash = "", faceWarning = ""; bool cancelled = false;
                    try {
                        parameters = BatchStudioEngine.Parameters(s, m.Id, copy);
                        var info = new FileInfo(m.Path);
                        // The size and write time must still match the values taken at import, or
                        // the job fails with an IOException.
                        if (!info.Exists || info.Length != m.Bytes || info.LastWriteTimeUtc.Ticks != m.Modified) throw new IOException("源文件在导入后已改变，请重新添加。");
                        string name = Path.GetFileNameWithoutExtension(m.Name); if (name.Length > 65) name = name.Substring(0, 65);
                        // For example, name "clip", id "abcdef12…", copy 2 and ratio "9:16" give
                        // clip_abcdef_002_9x16.mp4; the name is cut to 65 characters.
                        output = Path.Combine(run, name + "_" + m.Id.Substring(0, 6) + "_" + copy.ToString("D3") + "_" + s.Ratio.Replace(':', 'x') + ".mp4");
                        lock (sync) { m.Status = "处理中"; message = "正在生成 · " + encoder.DisplayName + " · 并发 " + concurrency; }
                        BatchStudioMedia maskedSource;
                        var prepareWatch = System.Diagnostics.Stopwatch.StartNew();
                        try {
                            if (s.FaceMask != null && s.FaceMask.enabled) {
                                lock (sync) message = "正在准备人脸遮挡 · " + m.Name;
                            }
                            // With masking off, FaceSource returns the clip unchanged, so
                            // maskedSource is always set.
                            maskedSource = prepare(m);
                            PrepareHook(parameters, s, token, prepare);
                        } finally { timing.prepareSeconds = prepareWatch.Elapsed.TotalSeconds; }
                        faceWarning = String.Join("；", new[] { maskedSource.Warning, parameters.MaskedHookMedia == null ? "" : parameters.MaskedHookMedia.Warning }.Where(x => !String.IsNullOrEmpty(x)).Distinct()); lock (sync) m.Warning = String.Join("；", new[] { m.Warning, faceWarning }.Where(x => !String.IsNullOrEmpty(x)).Distinct());
                        BatchStudioEngine.Render(ffmpeg, probe, maskedSource, s, parameters, output, 0, encoder, token, v => { lock (sync) {
                            // Clip progress is the sum of its jobs divided by the copy count;
                            // copies at 1, 0.5 and 0 give 0.5.
                            job.Progress = Math.Max(job.Progress, v); m.Progress = byMedia[m].Sum(x => x.Progress) / s.EffectiveCopies;
                        } }, x => { lock (sync) message = x + " · 并发上限 " + concurrency; }, concurrency, timing, encodingSession);
                        lock (sync) message = "正在保存成片校验记录…";
                        var hashWatch = System.Diagnostics.Stopwatch.StartNew();
                        try { hash = BatchStudioEngine.FileHash(output); }
                        finally { timing.hashSeconds = hashWatch.Elapsed.TotalSeconds; }
                        // Only the first output to finish sets firstOutputSeconds.
                        lock (resultsLock) { if (firstOutputSeconds == 0) firstOutputSeconds = batchClock.Elapsed.TotalSeconds; } lock (sync) { m.Completed++; m.LastOutput = output; }
                    }
                    catch (OperationCanceledException) { cancelled = true; error = "已取消"; throw; }
                    catch (Exception ex) { error = ex.Message; lock (sync) m.Error = error; }
                    finally {
                        timing.totalSeconds = worker.Elapsed.TotalSeconds;
                        // A failed job still counts as full progress. Once all copies of a clip
                        // have finished, its status becomes done, cancelled, partly failed or
                        // failed, in that order of checks.
                        lock (sync) { job.Finished = true; if (!cancelled) job.Progress = 1; m.Progress = byMedia[m].Sum(x => x.Progress) / s.EffectiveCopies; if (byMedia[m].All(x => x.Finished)) m.Status = m.Completed == s.EffectiveCopies ? "已完成" : token.IsCancellationRequested ? "已取消" : m.Completed > 0 ? "部分失败" : "失败"; }
                        // mainDuration in creative mode is hook + duration − both trims; otherwise
                        // it is duration / speed, so a 30 s clip at speed 1.25 gives 24.
                        lock (resultsLock) records.Add(new { file = m.Path, bytes = m.Bytes, modified = m.Modified, copy, parameters, hook = parameters.HookFile, caption = parameters.Caption, hookDuration = parameters.HookDuration, mainDuration = s.Mode == "creative" ? parameters.HookDuration + m.Duration - parameters.TrimStart - parameters.TrimEnd : m.Duration / parameters.Speed, output, outputSha256 = hash, error, faceWarning, cancelled, timing });
                        save(false);
                    }
                });
                // Jobs that were cancelled or never ran count as failed, because failures are jobs
                // minus completed outputs.
                lock (sync) message = "处理完成：成功 " + xs.Sum(x => x.Completed) + " 个，失败 " + (jobs.Length - xs.Sum(x => x.Completed)) + " 个。输出：" + run;
            }
            finally { lock (sync) foreach (var m in xs) m.Status = m.Completed == s.EffectiveCopies ? "已完成" : token.IsCancellationRequested ? "已取消" : m.Completed > 0 ? "部分失败" : "失败"; save(true); }
            // Reached only when the parallel loop returns normally; a cancellation or other
            // exception skips it, and completion keeps its earlier value.
            lock (sync) {
                int completed = xs.Sum(x => x.Completed), failed = jobs.Length - completed;
                completion = new {
                    id = Guid.NewGuid().ToString("N"), completed, failed, output = run,
                    elapsedSeconds = batchClock.Elapsed.TotalSeconds, firstOutputSeconds,
                    warningCount = xs.Count(x => x.Completed > 0 && !string.IsNullOrEmpty(x.Warning)),
                    problems = xs.Where(x => !string.IsNullOrEmpty(x.Error) || !string.IsNullOrEmpty(x.Warning)).Select(x => new { name = x.Name, error = x.Error, warning = x.Warning }).ToArray(),
                    state = failed == 0 ? "success" : completed > 0 ? "partial" : "failed"
                };
            }
        }
        /// <summary>
        /// A second call does nothing. The cache is deleted after a running task finishes, through
        /// ContinueWith, so the tools are not left working in a deleted folder; the token source is
        /// disposed last.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; if (cancellation != null) cancellation.Cancel(); Action clean = () => { try { Directory.Delete(Cache, true); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex); } if (cancellation != null) cancellation.Dispose(); }; if (work != null && !work.IsCompleted) work.ContinueWith(_ => clean()); else clean(); }
    }
}
