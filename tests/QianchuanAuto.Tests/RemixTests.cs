/*
 * Drives the audio remix form and the super-mix workspace against small videos that ffmpeg
 * generates in a per-test temporary folder. The constructor links ffmpeg and ffprobe as .exe names
 * under Tools\FFmpeg when they are missing, and deletes the draft and result files the page keeps
 * next to the program, so no test sees another's state. The "RemixPage" collection keeps these
 * tests from running in parallel, since they share those files. OnForm and UiThread.Run run the
 * page on a UI thread, and Until pumps messages while it waits for background work to finish.
 * Private fields and methods are reached by reflection, with invocation errors unwrapped to their
 * real exception type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using QianchuanAuto;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// The audio remix page (混剪) and its engines, on small videos made with ffmpeg's lavfi
    /// sources. The page finds ffmpeg/ffprobe under Tools\FFmpeg of the program folder; here those
    /// names link to Debian's ffmpeg.
    /// </summary>
    [Collection("RemixPage")]
    public sealed class RemixTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps each test's generated videos and outputs apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "remix-tests-" + Guid.NewGuid().ToString("N"));

        public RemixTests()
        {
            TestBrand.Ensure();
            Directory.CreateDirectory(folder);
            string tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "FFmpeg");
            Directory.CreateDirectory(tools);
            foreach (string name in new[] { "ffmpeg", "ffprobe" })
                if (!File.Exists(Path.Combine(tools, name + ".exe"))) Run("ln", "-sf /usr/bin/" + name + " \"" + Path.Combine(tools, name + ".exe") + "\"");
            // The page keeps its draft and result list next to the program; each test starts clean.
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            Directory.CreateDirectory(data);
            // File.Delete does not throw for a file that is absent, and the folder was created on
            // the line above, so this works on a first run too.
            foreach (string file in new[] { "remix-draft.json", "remix-draft.json.bak", "remix-results.json" }) File.Delete(Path.Combine(data, file));
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Runs a tool and returns its standard error, which is where ffmpeg writes its log. Any
        /// non-zero exit code throws with that text as the message.
        /// </summary>
        private static string Run(string exe, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true }))
            {
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(exe + " failed: " + error);
                return error;
            }
        }

        /// <summary>
        /// Writes a 320x240, 30 fps H.264 clip of the given length. With audio, a 440 Hz tone of
        /// the same length is added and -shortest keeps both streams equal. For example,
        /// Video("a.mp4", 3, true) gives 3 s of testsrc with a 3 s tone.
        /// </summary>
        private string Video(string name, double seconds, bool audio, string picture = "testsrc")
        {
            string path = Path.Combine(folder, name);
            // Invariant culture keeps the decimal point, so 2.5 is not written as "2,5" under a
            // comma culture, which would break the lavfi option string.
            string d = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Run("ffmpeg", "-nostdin -v error -y -f lavfi -i " + picture + "=size=320x240:rate=30:duration=" + d
                + (audio ? " -f lavfi -i sine=frequency=440:duration=" + d : "") + " -c:v libx264 -pix_fmt yuv420p" + (audio ? " -c:a aac -shortest" : "") + " \"" + path + "\"");
            return path;
        }

        private static void OnForm(Action<AudioRemixForm> body)
        {
            UiThread.Start(() =>
            {
                using (var form = new AudioRemixForm())
                {
                    // The form is installed as the UI thread's window before body runs.
                    UiThread.Install(form);
                    body(form);
                    // Disposal waits up to 120 s for any remix still running, so a render does not
                    // outlive the form it reports to.
                    Until(() => !Get<bool>(form, "remixRunning"), 120);
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread itself, so Application.DoEvents must pump messages or the page's
        /// posted updates could never arrive; it checks every 20 ms and throws TimeoutException at
        /// the limit.
        /// </summary>
        private static void Until(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("等待混剪任务超时");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        private static void Call(object target, string method, params object[] args)
        {
            // Unwraps TargetInvocationException and rethrows the inner exception with its original
            // stack, so tests assert on the real type (for example InvalidOperationException).
            try { target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args); }
            catch (TargetInvocationException exception) { ExceptionDispatchInfo.Capture(exception.InnerException).Throw(); }
        }

        private static void Command(AudioRemixForm form, string command, Dictionary<string, object> payload = null)
        {
            // Blocks until the command finishes; a missing payload becomes an empty dictionary.
            form.ExecuteWebCommandAsync(command, payload ?? new Dictionary<string, object>()).GetAwaiter().GetResult();
        }

        private static List<Dictionary<string, object>> Sources(AudioRemixForm form)
        {
            // Each entry of the page state's "sources" list is a dictionary with keys such as
            // status, duration, hasAudio and id.
            return ((IEnumerable)form.BuildWebState()["sources"]).Cast<Dictionary<string, object>>().ToList();
        }

        // The files the user picks are added (what the pick dialogs hand on) and analysed.
        private static void Import(AudioRemixForm form, params string[] paths)
        {
            // AddRemixSourceFiles is the private method the pick dialogs hand their files to.
            Call(form, "AddRemixSourceFiles", (IEnumerable<string>)paths);
            // Import returns only when nothing is running and no source still shows the analysing
            // status, so later steps see finished analysis.
            Until(() => !Get<bool>(form, "remixRunning") && Sources(form).All(s => (string)s["status"] != "分析中"), 120);
        }

        [Fact]
        public void PageOpensOnItsNativeScreenWithoutTheWebPage()
        {
            // The web page (assets/audio-remix-web) is not shipped, so the host shows the form itself.
            OnForm(form =>
            {
                // The host is pointed at a folder under the test folder that holds no web page.
                using (var host = new AudioRemixWebHost(form, Path.Combine(folder, "webview2_ui", "audio-remix")))
                {
                    // Reading Handle forces the host's window handle to be created before Show and
                    // activation.
                    IntPtr handle = host.Handle;
                    // MainForm shows the page in its content area, then activates it.
                    host.Show();
                    host.ActivateForUser();
                    Until(() => form.Visible, 30);
                    // Activation places the remix form inside the host, which the Parent check
                    // confirms.
                    Assert.Same(host, form.Parent);
                }
            });
        }

        [Fact]
        public void ImportedSourcesAreAnalysedForDurationAudioAndSize()
        {
            string spoken = Video("a.mp4", 3, true), silent = Video("b.mp4", 2, false);
            OnForm(form =>
            {
                Import(form, spoken, silent);
                var sources = Sources(form);
                Assert.Equal(2, sources.Count);
                // The 3 s clip is accepted within ±0.1 s, since the measured container length can
                // differ slightly from the requested length.
                Assert.InRange((double)sources[0]["duration"], 2.9, 3.1);
                Assert.True((bool)sources[0]["hasAudio"]);
                Assert.False((bool)sources[1]["hasAudio"]);
                // The width comes straight from the size=320x240 given to Video.
                Assert.Equal(320, (int)sources[1]["videoWidth"]);
                Assert.All(sources, s => Assert.Equal("分析完成", s["status"]));
            });
        }

        [Fact]
        public void SmartRemixPlansThenRendersAWatermarkedCheckedOutput()
        {
            // Different lavfi pictures make the two sources visually distinct for the smart
            // analysis.
            string first = Video("a.mp4", 4, true), second = Video("b.mp4", 4, true, "smptebars");
            string output = Path.Combine(folder, "out");
            OnForm(form =>
            {
                Import(form, first, second);
                Get<TextBox>(form, "outputBox").Text = output;
                // One output is requested and a bottom-left "TEST" watermark is set before
                // generating.
                Command(form, "setCount", new Dictionary<string, object> { { "value", "1" } });
                Command(form, "setWatermark", new Dictionary<string, object> { { "enabled", "true" }, { "text", "TEST" }, { "position", "bottomLeft" } });
                // Generating with no current plan runs the smart analysis first, then renders.
                Command(form, "generate");
                var results = Get<List<RemixOutputResult>>(form, "remixResults");
                // The result list is shared with the render work, so it is read under its lock.
                // The wait ends once the single result has left the queued and running states,
                // within 180 s.
                Until(() => { lock (results) return results.Count == 1 && results[0].State != "queued" && results[0].State != "running"; }, 180);
                // The running flag may clear after the result's state changes, so it is awaited
                // separately before the assertions.
                Until(() => !Get<bool>(form, "remixRunning"), 60);
                // On failure the assert message shows the result's Error text.
                Assert.True(results[0].State == "completed", results[0].Error);
                Assert.True(File.Exists(results[0].OutputPath));
                Assert.StartsWith(output, results[0].OutputPath);
                Assert.Equal(3, results[0].Settings.Mode);
                Assert.True(results[0].Settings.Watermark.Enabled);
                // Each output gets its own variation (mirror, speed, colour); speed moves the length.
                Assert.False(results[0].Settings.Variations.IsEmpty);
                // The expected length is RemixVariations.Duration applied to the 4 s source with
                // this output's variations, allowed ±0.2 s.
                Assert.InRange(results[0].Duration, RemixVariations.Duration(4, results[0].Settings.Variations) - .2, RemixVariations.Duration(4, results[0].Settings.Variations) + .2);
                var smart = (Dictionary<string, object>)form.BuildWebState()["smart"];
                Assert.True((bool)smart["ready"]);
            });
        }

        [Fact]
        public void NativeGenerateButtonOnMainFormsPageRendersASmartRemix()
        {
            string first = Video("a.mp4", 3, true), second = Video("b.mp4", 3, true, "smptebars");
            // The body does its work synchronously and hands back a completed task.
            UiThread.Run(window =>
            {
                using (var main = new MainForm())
                using (UiThread.Closing(main))
                {
                    main.Show();
                    // OpenPage returns true only when the page opened, so a false here means the
                    // page id was not found.
                    Assert.True(main.OpenPage("audio-remix"));
                    // The web page is not shipped, so the page shows its native screen, in 智能混剪 mode.
                    AudioRemixForm form = Get<AudioRemixForm>(main, "audioRemixForm");
                    Until(() => form.Visible, 30);
                    Import(form, first, second);
                    Get<TextBox>(form, "outputBox").Text = Path.Combine(folder, "out");
                    // The count is set on the native NumericUpDown rather than through a web
                    // command.
                    Get<NumericUpDown>(form, "countBox").Value = 1;
                    // With no current plan the button has the plans made first, then renders them.
                    Get<RoundedButton>(form, "generateButton").PerformClick();
                    var results = Get<List<RemixOutputResult>>(form, "remixResults");
                    Until(() => { lock (results) return results.Count == 1 && results[0].State != "queued" && results[0].State != "running"; }, 180);
                    Until(() => !Get<bool>(form, "remixRunning"), 60);
                    Assert.True(results[0].State == "completed", results[0].Error);
                    Assert.True(File.Exists(results[0].OutputPath));
                    Assert.Equal(3, results[0].Settings.Mode);
                    Assert.True((bool)((Dictionary<string, object>)form.BuildWebState()["smart"])["ready"]);
                }
                // Completed task for UiThread.Run's async signature.
                return System.Threading.Tasks.Task.FromResult(0);
            }, seconds: 240);
        }

        [Fact]
        public void SpeechCuttingStopsAtTheMissingSpeechComponent()
        {
            string spoken = Video("a.mp4", 3, true);
            OnForm(form =>
            {
                Import(form, spoken);
                string id = (string)Sources(form)[0]["id"];
                // An audio source must be chosen before the cut mode is changed.
                Command(form, "setAudioSource", new Dictionary<string, object> { { "value", id } });
                // Command blocks with GetAwaiter().GetResult(), so the page's
                // InvalidOperationException reaches Assert.Throws as itself rather than wrapped.
                var error = Assert.Throws<InvalidOperationException>(() => Command(form, "setCutMode", new Dictionary<string, object> { { "value", "speech" } }));
                Assert.Contains("语音识别组件", error.Message);
            });
        }

        [Fact]
        public void WatermarkTextIsCleanedAndLimited()
        {
            // The text loses its tab and outer spaces, and the unknown position "nowhere" falls
            // back to topRight.
            var mark = RemixWatermarkSettings.FromState(new Dictionary<string, object> { { "enabled", "true" }, { "text", " 店铺\t名 " }, { "position", "nowhere" } });
            Assert.Equal("店铺名", mark.Text);
            Assert.Equal("topRight", mark.Position);
            // Thirty-one characters is over the limit, so FromState throws instead of cutting the
            // text short.
            Assert.Throws<InvalidOperationException>(() => RemixWatermarkSettings.FromState(new Dictionary<string, object> { { "text", new string('字', 31) } }));
            // The results show the value clamped into the last two bounds, 7 becoming 2, and an
            // unparsable "NaN" replaced by the second argument, 1.
            Assert.Equal(2.0, RemixWatermarkSettings.Number("7", 1, 0, 2));
            Assert.Equal(1.0, RemixWatermarkSettings.Number("NaN", 1, 0, 2));
        }

        [Fact]
        public void BeatAnalysisFindsTheTempoOfAClickTrack()
        {
            // A short 1 kHz click every half second: 120 BPM.
            string clicks = Path.Combine(folder, "clicks.wav");
            // Each 0.5 s window starts with a 30 ms 1 kHz burst, for 12 s at 44.1 kHz; the commas
            // are escaped because lavfi would otherwise split the expression.
            Run("ffmpeg", "-nostdin -v error -y -f lavfi -i \"aevalsrc=if(lt(mod(t\\,0.5)\\,0.03)\\,sin(2*PI*1000*t)\\,0):s=44100:d=12\" \"" + clicks + "\"");
            // The last argument is the cancellation check, here never cancelling.
            RemixBeatAnalysis beats = RemixBeatAnalyzer.Analyze("ffmpeg", clicks, 12, () => false);
            Assert.True(beats.Reliable, beats.Message);
            Assert.InRange(beats.Bpm, 117, 123);
            // Twelve seconds at two clicks a second is about 24 beats, hence the 20–25 range.
            Assert.InRange(beats.Beats.Count, 20, 25);
            List<double> pieces = RemixBeatAnalyzer.Durations(beats, 10, 2, false);
            // The pieces fill exactly the requested 10 s (to three decimal places), and none is
            // shorter than 0.8 s.
            Assert.Equal(10, pieces.Sum(), 3);
            Assert.All(pieces, p => Assert.True(p >= .8));
            // Silence has no beat: the planner falls back to its even rhythm.
            Assert.False(RemixBeatAnalyzer.Detect(Enumerable.Repeat(0.0, 400).ToList(), .0232, 9).Reliable);
        }

        [Fact]
        public void SceneAnalysisMarksBlackStretchesAndFindsDuplicates()
        {
            string pattern = Video("a.mp4", 3, false);
            string black = Path.Combine(folder, "black.mp4");
            // Three seconds of pattern followed by two seconds of black make a 5 s clip whose
            // black stretch starts at 3 s.
            Run("ffmpeg", "-nostdin -v error -y -i \"" + pattern + "\" -f lavfi -i color=black:size=320x240:rate=30:duration=2 -filter_complex \"[0:v][1:v]concat=n=2:v=1:a=0\" -c:v libx264 -pix_fmt yuv420p \"" + black + "\"");
            string copy = Path.Combine(folder, "copy.mp4");
            // The same pattern re-encoded at CRF 30 looks alike but has different bytes.
            Run("ffmpeg", "-nostdin -v error -y -i \"" + pattern + "\" -c:v libx264 -crf 30 -pix_fmt yuv420p \"" + copy + "\"");
            SmartRemixClip withBlack = SmartRemixAnalyzer.Analyze("ffmpeg", "1", black, "黑场", 5, () => false);
            // The warning range must start at 2.5 s or later, and some unwarned range must start
            // in the first second.
            Assert.Contains(withBlack.Ranges, r => r.Warning == "黑屏" && r.Start >= 2.5);
            Assert.Contains(withBlack.Ranges, r => string.IsNullOrEmpty(r.Warning) && r.Start < 1);
            SmartRemixClip original = SmartRemixAnalyzer.Analyze("ffmpeg", "2", pattern, "原片", 3, () => false);
            SmartRemixClip reencoded = SmartRemixAnalyzer.Analyze("ffmpeg", "3", copy, "副本", 3, () => false);
            Assert.True(SmartRemixAnalyzer.VisuallySimilar(original, reencoded));
            Assert.False(SmartRemixAnalyzer.VisuallySimilar(original, withBlack));
            // Only the black stretch's time is withheld from planning.
            var clips = new List<SmartRemixClip> { withBlack };
            // With an empty set only the non-black time counts (about 3 s); with the clip's id "1"
            // in the set, all 5 s count.
            Assert.InRange(RemixCoverage.Duration(clips, new HashSet<string>()), 2.5, 3.5);
            Assert.InRange(RemixCoverage.Duration(clips, new HashSet<string> { "1" }), 4.9, 5.1);
        }

        [Fact]
        public void SuperMixPlansShotsFromSeveralSourcesAndRendersThePreview()
        {
            string a = Video("a.mp4", 8, true), b = Video("b.mp4", 8, true, "smptebars"), c = Video("c.mp4", 8, false, "rgbtestsrc");
            string data = Path.Combine(folder, "super-mix");
            using (var workspace = new SuperMixWorkspace(AppDomain.CurrentDomain.BaseDirectory, data))
            {
                // Selected is a private property, read by reflection to get the product the page
                // currently edits.
                var item = (SuperMixProduct)typeof(SuperMixWorkspace).GetProperty("Selected", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(workspace);
                item.target = 12;
                // The default cache drive is found through the Windows folder; here the project names its cache.
                var project = Get<SuperMixProject>(workspace, "project");
                // The cache is moved into the test folder before any analysis writes to it.
                project.cacheDirectory = Path.Combine(folder, "cache");
                // The pick dialogs hand their files to AddVideos: each is checked and its scene
                // cuts found; then the page's "preview" command plans one mix and renders it.
                workspace.AddVideos(item, new[] { a, b, c }, CancellationToken.None);
                // All three inputs must be valid, including the one without an audio track.
                Assert.Equal(3, item.videos.Count(v => v.valid));
                workspace.Command(null, "preview", new Dictionary<string, object>()).GetAwaiter().GetResult();
                string preview = workspace.MediaPath("super-preview");
                Assert.True(File.Exists(preview));
                Assert.Contains("预览已生成", (string)((Dictionary<string, object>)workspace.State())["message"]);
                // The preview takes the first output number, so its file name ends in _01.mp4.
                Assert.EndsWith("_01.mp4", preview);
                // "start" renders the chosen count, numbered from 1; the progress counts up to it.
                item.countMode = "custom"; item.count = 2; item.target = 10;
                // Outputs go to the test folder, and lowSpec is set before "start" runs.
                project.outputDirectory = Path.Combine(folder, "out"); project.lowSpec = true;
                var progress = new List<string>();
                var run = workspace.Command(null, "start", new Dictionary<string, object>());
                // While "start" runs, the workspace message is sampled every 10 ms, and each
                // distinct progress line is kept in the order it first appeared.
                for (string now; !run.IsCompleted; Thread.Sleep(10))
                    if ((now = Get<string>(workspace, "message")).StartsWith("正在生成第", StringComparison.Ordinal) && !progress.Contains(now)) progress.Add(now);
                run.GetAwaiter().GetResult();
                Assert.Equal(new[] { "正在生成第 1 / 2 条", "正在生成第 2 / 2 条" }, progress);
                var state = (Dictionary<string, object>)workspace.State();
                Assert.Equal("已生成 2 / 2 条", state["message"]);
                // The last seven characters of each output path give its number, for example
                // "_02.mp4".
                Assert.Equal(new[] { "_01.mp4", "_02.mp4" }, ((SuperMixOutput[])state["outputs"]).Select(o => o.path.Substring(o.path.Length - 7)));
            }
        }

        [Fact]
        public void SuperMixKeepsTheEarlyCutsOfAVideoWithManyCuts()
        {
            // The brightness jumps on two frames of every three: over a thousand cuts, whose
            // ffmpeg log runs past 256 KB.
            string video = Path.Combine(folder, "cuts.mp4");
            // Luma is (N × 97) mod 256 for frame N: 0, 97, 194, 35, … over 60 s at 25 fps, which
            // is 1500 frames.
            Run("ffmpeg", "-nostdin -v error -y -f lavfi -i color=black:size=320x240:rate=25:duration=60,geq=lum='mod(N*97\\,256)':cb=128:cr=128 -c:v libx264 -pix_fmt yuv420p \"" + video + "\"");
            using (var workspace = new SuperMixWorkspace(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(folder, "super-mix")))
            {
                var item = (SuperMixProduct)typeof(SuperMixWorkspace).GetProperty("Selected", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(workspace);
                Get<SuperMixProject>(workspace, "project").cacheDirectory = Path.Combine(folder, "cache");
                workspace.AddVideos(item, new[] { video }, CancellationToken.None);
                List<double> cuts = item.videos.Single().sceneCuts;
                Assert.InRange(cuts.Count, 1000, 1500);
                // The earliest cut is at 0.04 s, one frame at 25 fps, which shows the start of the
                // long log is kept.
                Assert.Equal(0.04, cuts.Min(), 3);
            }
        }

        [Fact]
        public void SuperMixContinuousPlanKeepsItsOrderAndAtMostFiveImages()
        {
            // shotLevel false asks for a continuous plan, with images at the tail and a 10 s
            // target.
            var item = new SuperMixProduct { shotLevel = false, imageMode = "tail", target = 10 };
            foreach (string name in new[] { "a", "b" })
                item.videos.Add(new SuperMixMedia { path = name + ".mp4", duration = 3, width = 1080, height = 1920, valid = true });
            // Six valid images are offered, one more than each plan may use.
            for (int i = 0; i < 6; i++) item.images.Add(new SuperMixMedia { path = i + ".png", valid = true, image = true });
            // Two recipes are planned from the two clips, with the flag set to true and an empty
            // asset list.
            List<SuperMixRecipe> recipes = SuperMixPlanner.Plan(item, "task", 2, true, new List<SuperMixAsset>());
            // The one pair of clips is used twice, the second time in the other order.
            Assert.NotEqual(recipes[0].moduleIds, recipes[1].moduleIds);
            // Each recipe uses exactly five images even though six are available.
            Assert.All(recipes, r => Assert.Equal(5, r.clips.Count(c => c.kind == "image")));
        }
    }
}
