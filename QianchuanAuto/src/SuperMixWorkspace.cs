/*
 * Runs named commands from the page against a product project saved as project.json in the data
 * directory: selecting a product, importing videos through file or folder dialogs, and rendering
 * preview or batch videos. Import and render run on the thread pool behind a Busy flag and a fresh
 * CancellationTokenSource, which the cancel command and Dispose trip. Each recipe from
 * SuperMixPlanner becomes one FFmpeg command line built by Arguments, and finished files are
 * recorded in the outputs list and in the media map that MediaPath resolves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto
{
    // 超级混剪工作区：网页的 superCommand 命令由这里执行。导入素材（检查、场景切点），
    // 按商品规划镜头组合（SuperMixPlanner），再用 FFmpeg 渲染并校验每条成片。
    internal sealed class SuperMixWorkspace : IDisposable
    {
        private readonly string appRoot, dataDir, projectPath;
        private readonly SuperMixProject project;
        private readonly SuperMixAssets assets;
        /// <summary>
        /// Holds only batch renders from the latest start command; previews are never added.
        /// </summary>
        private readonly List<SuperMixOutput> outputs = new List<SuperMixOutput>();
        /// <summary>
        /// Keys are "super-preview" or "super-" plus a recipe id, matched ordinally; entries are
        /// overwritten but never removed.
        /// </summary>
        private readonly Dictionary<string, string> media = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Replaced at the start of every import or render; the cancel command and Dispose trip
        /// whichever one is current.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Status line reported by State; import and render update it from the worker thread as
        /// they progress.
        /// </summary>
        private string message = "";
        internal bool Busy { get; private set; }

        internal SuperMixWorkspace(string appRoot, string dataDir)
        {
            this.appRoot = appRoot;
            this.dataDir = dataDir;
            projectPath = Path.Combine(dataDir, "project.json");
            // A missing, unreadable or unparsable project file is logged and replaced by a new
            // project below.
            try { project = File.Exists(projectPath) ? SuperMixJson.New().Deserialize<SuperMixProject>(File.ReadAllText(projectPath)) : null; }
            catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "SuperMixWorkspace.ctor", null); }
            if (project == null) project = new SuperMixProject();
            // Together with the next line this keeps selectedId pointing at an existing product,
            // which Selected's First relies on.
            if (project.products.Count == 0) project.products.Add(new SuperMixProduct());
            if (!project.products.Any(p => p.id == project.selectedId)) project.selectedId = project.products[0].id;
            assets = new SuperMixAssets(dataDir, Path.Combine(appRoot, "assets", "super-mix"));
        }

        private SuperMixProduct Selected { get { return project.products.First(p => p.id == project.selectedId); } }
        /// <summary>
        /// A blank cache directory in the project means the default cache root.
        /// </summary>
        private string CacheRoot { get { return string.IsNullOrWhiteSpace(project.cacheDirectory) ? SuperMixCache.DefaultRoot() : project.cacheDirectory; } }
        /// <summary>
        /// A new tool wrapper is made for each import or render, pointing at Tools\FFmpeg under the
        /// application root.
        /// </summary>
        private SuperMixTools Tools() { return new SuperMixTools(Path.Combine(appRoot, "Tools", "FFmpeg")); }

        // Avatars are needed only when the selected product masks faces with avatars.
        internal bool NeedsAvatarPreparation(string command)
        {
            var mask = Selected.faceMask;
            // True only for start or preview, when face masking is on in avatar style and at least
            // one avatar file is missing on disk.
            return (command == "start" || command == "preview") && mask.enabled && mask.style == "avatar" && mask.avatars.Any(a => !File.Exists(a));
        }

        internal string MediaPath(string id)
        {
            string path;
            // A null or unknown id gives null.
            return id != null && media.TryGetValue(id, out path) ? path : null;
        }

        internal object State()
        {
            var product = Selected;
            var estimate = SuperMixPlanner.Estimate(product);
            // Each product's "valid" count comes from SuperMixPlanner.Valid, and null video errors
            // or thumbnails are sent as empty strings.
            return new Dictionary<string, object> { { "type", "superState" }, { "busy", Busy }, { "message", message }, { "selectedId", project.selectedId },
                { "products", project.products.Select(p => new Dictionary<string, object> { { "id", p.id }, { "name", p.name }, { "videos", p.videos.Count }, { "valid", SuperMixPlanner.Valid(p).Count } }).ToArray() },
                { "videos", product.videos.Select(v => new Dictionary<string, object> { { "id", v.id }, { "name", v.name }, { "duration", v.duration }, { "valid", v.valid }, { "error", v.error ?? "" }, { "thumbnail", v.thumbnail ?? "" } }).ToArray() },
                { "estimate", estimate }, { "outputs", outputs.ToArray() } };
        }

        internal async Task Command(Control owner, string command, Dictionary<string, object> payload)
        {
            object value;
            payload = payload ?? new Dictionary<string, object>();
            // ready, cancel, selectProduct and facePrepareAvatars are handled before the Busy
            // check, so they still work while a run is active.
            if (command == "ready") return;
            // Cancel only signals the token; the run stops when the inspection, planning or FFmpeg
            // step next observes it.
            if (command == "cancel") { if (cancellation != null) cancellation.Cancel(); return; }
            if (command == "selectProduct")
            {
                string id = payload.TryGetValue("id", out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
                if (!project.products.Any(p => p.id == id)) throw new InvalidOperationException("找不到这个商品");
                project.selectedId = id; Save(); return;
            }
            // Prepares nothing; it only fails when avatar files are still missing.
            if (command == "facePrepareAvatars")
            {
                if (NeedsAvatarPreparation("start")) throw new SuperMixFailure("头像素材缺失，请重新选择头像", false);
                return;
            }
            // Only one import or render may run at a time.
            if (Busy) throw new InvalidOperationException("正在处理上一步操作，请稍候");
            List<string> files = null;
            if (command == "pickVideos")
                using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "视频|*.mp4;*.mov;*.m4v;*.mkv;*.avi;*.webm", Title = "选择商品视频" })
                    if (dialog.ShowDialog(owner) == DialogResult.OK) files = dialog.FileNames.ToList();
            if (command == "pickFolder")
                using (var dialog = new FolderBrowserDialog { Description = "选择商品视频文件夹" })
                    if (dialog.ShowDialog(owner) == DialogResult.OK) files = Directory.GetFiles(dialog.SelectedPath).Where(f => new[] { ".mp4", ".mov", ".m4v", ".mkv", ".avi", ".webm" }.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            // A cancelled dialog ends the command without touching Busy or the token.
            if ((command == "pickVideos" || command == "pickFolder") && files == null) return;
            // From here only imports, preview and start remain.
            if (command != "pickVideos" && command != "pickFolder" && command != "preview" && command != "start") throw new InvalidOperationException("不支持的操作：" + command);
            Busy = true;
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            // The product is captured before awaiting, so a selectProduct during the run does not
            // switch the product being worked on.
            var product = Selected;
            // The finally block clears Busy and saves the project even when the run fails or is
            // cancelled; a batch renders the estimated count but at least one, so an estimate of 0
            // still renders 1.
            try
            {
                if (files != null) await Task.Run(() => AddVideos(product, files, token));
                else await Task.Run(() => Render(product, command == "preview" ? 1 : Math.Max(1, SuperMixPlanner.Estimate(product).count), command == "preview", token));
            }
            finally { Busy = false; Save(); }
        }

        internal void AddVideos(SuperMixProduct product, IEnumerable<string> files, CancellationToken token)
        {
            var tools = Tools();
            Directory.CreateDirectory(CacheRoot);
            foreach (string file in files)
            {
                // Files already imported under the same full path, compared case-insensitively,
                // are skipped.
                if (product.videos.Any(v => string.Equals(v.path, Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))) continue;
                message = "正在检查素材：" + Path.GetFileName(file);
                SuperMixMedia item = tools.Inspect(file, false, false, CacheRoot, token);
                // Invalid files are still added with their error so the page can show them, but
                // only valid ones get scene cuts.
                if (item.valid) item.sceneCuts = tools.SceneCuts(item.path, token);
                product.videos.Add(item);
            }
            // Aspect checks run once over the whole product after all new files are in.
            SuperMixTools.RevalidateAspect(product);
            message = "素材检查完成：可用 " + SuperMixPlanner.Valid(product).Count + " 条";
        }

        internal void Render(SuperMixProduct product, int count, bool preview, CancellationToken token)
        {
            var tools = Tools();
            // A 32-hex-digit id shared by every video of this run; its first 8 digits go into the
            // file names.
            string taskId = Guid.NewGuid().ToString("N");
            List<SuperMixRecipe> recipes = SuperMixPlanner.Plan(product, taskId, count, project.lowSpec, assets.Load(), token);
            // Previews go under the data directory; batches go to the project's output directory,
            // or to a folder on the desktop when none is set.
            string directory = preview ? Path.Combine(dataDir, "preview") : (string.IsNullOrWhiteSpace(project.outputDirectory) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "超级混剪输出") : project.outputDirectory);
            Directory.CreateDirectory(directory);
            // Cleared only for batches, so a preview leaves the last batch list intact.
            if (!preview) outputs.Clear();
            foreach (SuperMixRecipe recipe in recipes)
            {
                var output = new SuperMixOutput { index = recipe.index, productId = product.id, productName = product.name, recipeId = recipe.recipeId, taskId = taskId, duration = recipe.duration, status = "生成中", renderMode = "ffmpeg" };
                // For product "Cup", a task id starting "3f2a9c1b" and recipe 3 the file is
                // "Cup_3f2a9c1b_03.mp4"; a preview gives "preview_3f2a9c1b_01.mp4".
                output.path = Path.Combine(directory, (preview ? "preview_" : product.name + "_") + taskId.Substring(0, 8) + "_" + recipe.index.ToString("00") + ".mp4");
                if (!preview) outputs.Add(output);
                message = (preview ? "正在生成预览" : "正在生成第 " + recipe.index + " / " + recipes.Count + " 条");
                var result = tools.FfmpegRun(Arguments(recipe, output.path), token, directory, 1800000);
                // A non-zero exit marks only this output as failed, and the loop goes on with the
                // next recipe.
                if (result.Code != 0) { output.status = "失败"; output.error = result.Error.Trim(); output.fatal = true; continue; }
                // Verify runs before the output is marked complete and its size is read.
                tools.Verify(output.path, recipe, token);
                output.status = "完成"; output.progress = 1; output.size = new FileInfo(output.path).Length;
                // All previews share one key, so only the latest preview can be fetched by id.
                media[preview ? "super-preview" : "super-" + output.recipeId] = output.path;
            }
            message = preview ? "预览已生成" : "已生成 " + outputs.Count(o => o.status == "完成") + " / " + recipes.Count + " 条";
        }

        // One ffmpeg run per recipe: every clip is cut, fitted to the recipe frame and joined with
        // its transition; the music, when chosen, goes under the original sound.
        internal static List<string> Arguments(SuperMixRecipe r, string output)
        {
            // Options that suppress the banner and stdin reading, log errors only and overwrite
            // the output.
            var args = new List<string> { "-hide_banner", "-nostdin", "-v", "error", "-y" };
            var graph = new List<string>();
            string size = r.width + ":" + r.height;
            for (int i = 0; i < r.clips.Count; i++)
            {
                SuperMixClip c = r.clips[i];
                // Images are looped for the clip's duration; for videos, -ss before -i seeks the
                // input so only the cut segment is read.
                if (c.kind == "image") args.AddRange(new[] { "-loop", "1", "-t", SuperMixJson.N(c.duration), "-i", c.path });
                else args.AddRange(new[] { "-ss", SuperMixJson.N(c.start), "-t", SuperMixJson.N(c.duration), "-i", c.path });
                // Each clip is scaled to cover the frame and then centre-cropped; a 1920x1080
                // source for a 1080:1920 frame becomes about 3413x1920 and is cut to 1080x1920.
                graph.Add("[" + i + ":v:0]scale=" + size + ":force_original_aspect_ratio=increase,crop=" + size + ",setsar=1,fps=" + r.fps + ",format=yuv420p,trim=duration=" + SuperMixJson.N(c.duration) + ",setpts=PTS-STARTPTS[v" + i + "]");
                // Original sound is used only when the recipe keeps it and the clip is a video
                // with audio; otherwise a silent 48 kHz stereo source stands in, and apad plus
                // atrim make each audio label exactly the clip's length.
                graph.Add((r.originalAudio && c.audio && c.kind != "image" ? "[" + i + ":a:0]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,apad" : "anullsrc=r=48000:cl=stereo") + ",atrim=duration=" + SuperMixJson.N(c.duration) + ",asetpts=PTS-STARTPTS[a" + i + "]");
            }
            // at is the length of the timeline joined so far, which is where the next transition
            // must end.
            double at = r.clips.Count == 0 ? 0 : r.clips[0].duration;
            for (int i = 1; i < r.clips.Count; i++)
            {
                SuperMixClip c = r.clips[i];
                // The first join takes [v0]/[a0]; each later join takes the previous joined
                // labels.
                string v = i == 1 ? "[v0]" : "[vj" + (i - 1) + "]", a = i == 1 ? "[a0]" : "[aj" + (i - 1) + "]";
                if (c.overlap > 0)
                {
                    // With clips of 5 s and 4 s and a 1 s overlap the fade starts at 4 and the
                    // result lasts 8; a third 3 s clip with 0.5 s overlap then fades at 7.5.
                    graph.Add(v + "[v" + i + "]xfade=transition=" + (string.IsNullOrEmpty(c.transition) ? "fade" : c.transition) + ":duration=" + SuperMixJson.N(c.overlap) + ":offset=" + SuperMixJson.N(at - c.overlap) + "[vj" + i + "]");
                    graph.Add(a + "[a" + i + "]acrossfade=d=" + SuperMixJson.N(c.overlap) + "[aj" + i + "]");
                }
                else
                {
                    // Without overlap the clips are simply butted together.
                    graph.Add(v + "[v" + i + "]concat=n=2:v=1:a=0[vj" + i + "]");
                    graph.Add(a + "[a" + i + "]concat=n=2:v=0:a=1[aj" + i + "]");
                }
                at += c.duration - c.overlap;
            }
            // A single clip is mapped directly, since no joined label exists.
            string video = r.clips.Count == 1 ? "[v0]" : "[vj" + (r.clips.Count - 1) + "]", audio = r.clips.Count == 1 ? "[a0]" : "[aj" + (r.clips.Count - 1) + "]";
            if (!string.IsNullOrEmpty(r.watermarkText) && !string.IsNullOrEmpty(r.fontPath))
            {
                // A position ending in "Left" puts the text 40 px from the left, otherwise 40 px
                // from the right; one starting with "bottom" puts it 60 px above the bottom,
                // otherwise 60 px below the top.
                string x = r.watermarkPosition.EndsWith("Left", StringComparison.Ordinal) ? "40" : "w-tw-40", y = r.watermarkPosition.StartsWith("bottom", StringComparison.Ordinal) ? "h-th-60" : "60";
                // expansion=none makes drawtext print % sequences literally.
                graph.Add(video + "drawtext=fontfile=" + RemixSellingPointSettings.FilterPath(r.fontPath) + ":expansion=none:text=" + Text(r.watermarkText) + ":fontsize=" + r.watermarkSize + ":fontcolor=" + r.watermarkColor + "@" + SuperMixJson.N(r.watermarkOpacity) + ":x=" + x + ":y=" + y + "[vw]");
                video = "[vw]";
            }
            if (!string.IsNullOrEmpty(r.musicPath))
            {
                // The music is the input after every clip, hence index clips.Count, and is looped
                // endlessly from musicStart.
                args.AddRange(new[] { "-stream_loop", "-1", "-ss", SuperMixJson.N(r.musicStart), "-i", r.musicPath });
                graph.Add("[" + r.clips.Count + ":a:0]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,volume=" + SuperMixJson.N(r.musicVolume) + ",atrim=duration=" + SuperMixJson.N(r.duration) + "[music]");
                // duration=first makes the mix last as long as the clip audio, and normalize=0
                // keeps both inputs at their own levels.
                graph.Add(audio + "[music]amix=inputs=2:duration=first:normalize=0[am]");
                audio = "[am]";
            }
            // The bitrate is given in kbit/s, so 6000000 becomes "6000k"; -t cuts the output to
            // the recipe duration.
            args.AddRange(new[] { "-filter_complex", string.Join(";", graph), "-map", video, "-map", audio, "-t", SuperMixJson.N(r.duration), "-c:v", "libx264", "-preset", r.lowSpec ? "veryfast" : "fast", "-b:v", SuperMixJson.N(Math.Round(r.bitrate / 1000)) + "k", "-pix_fmt", "yuv420p", "-r", r.fps.ToString(CultureInfo.InvariantCulture), "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", output });
            return args;
        }

        // drawtext option escaping first, then filtergraph escaping, as for file paths.
        private static string Text(string value)
        {
            // Backslashes are replaced first in each pass so the escapes added by that pass are
            // not doubled again; "a:b" becomes "a\:b" and then "a\\:b".
            foreach (var item in new[] { "\\", "'", ":" }) value = value.Replace(item, "\\" + item);
            foreach (var item in new[] { "\\", "'", "[", "]", ",", ";" }) value = value.Replace(item, "\\" + item);
            return value;
        }

        private void Save()
        {
            // Save failures are logged and swallowed, so the save in Command's finally never hides
            // the run's own exception.
            try { SuperMixJson.Save(projectPath, project); }
            catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "SuperMixWorkspace.Save", null); }
        }

        public void Dispose()
        {
            // Cancels and disposes the current source without waiting for the run; clearing the
            // field makes a second call do nothing.
            if (cancellation != null) { cancellation.Cancel(); cancellation.Dispose(); cancellation = null; }
        }
    }
}
