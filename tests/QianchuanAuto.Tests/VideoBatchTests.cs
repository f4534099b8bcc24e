/*
 * Drives the video batch studio, the batch queue form and the watermark studio end to end on short
 * test videos that Video makes with ffmpeg, and checks the encoder fallback rule on its own. xUnit
 * builds a new instance per test, so each test has its own temporary folder holding the app
 * folder, the output, the videos and the studios' state files, and Dispose removes it. The
 * constructor links ffmpeg, ffprobe and python3 into both the temporary app folder and the test
 * folder. Form tests run on the shared window thread through UiThread, reach private members by
 * reflection and wait with Until, which keeps messages flowing.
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
    /// The video batch (视频裂变) and video watermark pages, on tiny videos made with ffmpeg's lavfi
    /// sources. The engines take a program folder: here a temp one whose Tools\FFmpeg\*.exe and
    /// assets\one-cut-parser\runtime\python.exe link to Debian's ffmpeg and python3, as the README
    /// says. The watermark page runs from the tests' own folder, where the build puts the stand-in
    /// watermark worker (stubs/watermark-worker) and the component folder Tools\Watermark.
    /// </summary>
    [Collection("VideoBatchPage")]
    public sealed class VideoBatchTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance. Dispose deletes it along with everything written under it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "video-batch-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string app, output;

        public VideoBatchTests()
        {
            // The brand is initialised before any page or studio is made.
            TestBrand.Ensure();
            app = Path.Combine(folder, "app");
            output = Path.Combine(folder, "out");
            Directory.CreateDirectory(output);
            // Both folders get the tools: the batch studios take app as their program folder,
            // while the watermark tests pass the test folder itself.
            foreach (string root in new[] { app, AppDomain.CurrentDomain.BaseDirectory })
            {
                string tools = Path.Combine(root, "Tools", "FFmpeg");
                Directory.CreateDirectory(tools);
                foreach (string name in new[] { "ffmpeg", "ffprobe" })
                    if (!File.Exists(Path.Combine(tools, name + ".exe"))) Run("ln", "-sf /usr/bin/" + name + " \"" + Path.Combine(tools, name + ".exe") + "\"");
                Directory.CreateDirectory(Path.Combine(root, "assets", "one-cut-parser", "runtime"));
                // The python link is remade every time, because -sf replaces any link already at
                // that path.
                Run("ln", "-sf /usr/bin/python3 \"" + Path.Combine(root, "assets", "one-cut-parser", "runtime", "python.exe") + "\"");
            }
            // Each template is copied into the test folder only once, from the repository copy
            // that Repo finds.
            foreach (string name in new[] { "template.json", "xiaoxiong-v3-template.json" })
                if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name))) File.Copy(Repo("QianchuanAuto/" + name), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a file still held open does not fail the test. Any
            // other error still surfaces.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private static string Repo(string relative)
        {
            // Walks from the test folder up through each parent and returns the first folder where
            // relative exists. From bin/Debug, for example, it tries bin/Debug, then bin, then
            // each level up to the root.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, relative))) return Path.Combine(d.FullName, relative);
            throw new FileNotFoundException(relative);
        }

        private static void Run(string exe, string args)
        {
            // Both streams are redirected so the child writes nothing into the test output.
            // Standard error is read to its end before waiting, and its text is what a failure
            // reports.
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true }))
            {
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit becomes an exception carrying the tool's error text, so a
                // missing ffmpeg or a failed link stops the test at once.
                if (p.ExitCode != 0) throw new InvalidOperationException(exe + " failed: " + error);
            }
        }

        private string Video(string name, double seconds = 1.5)
        {
            // The invariant culture keeps 1.5 written as 1.5 in ffmpeg's arguments, even under a
            // culture whose decimal separator is a comma.
            string path = Path.Combine(folder, name), d = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A 320x240, 25 fps test pattern and a 440 Hz tone of the same length are encoded to
            // H.264 and AAC. -y overwrites an earlier file of the same name, and -shortest ends at
            // the shorter stream.
            Run("ffmpeg", "-nostdin -v error -y -f lavfi -i testsrc=size=320x240:rate=25:duration=" + d + " -f lavfi -i sine=frequency=440:duration=" + d
                + " -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"" + path + "\"");
            return path;
        }

        private static void Until(Func<bool> done, int seconds)
        {
            // Comparing UTC times keeps the deadline from moving when the local clock shifts.
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("等待视频任务超时");
                // DoEvents lets the calling window thread handle work posted to it while this loop
                // blocks it. Without it, a condition that depends on that work could only run out
                // its time.
                Application.DoEvents();
                // Polls every 20 ms. Past the deadline the wait throws instead of returning, so a
                // stuck job fails its test.
                Thread.Sleep(20);
            }
        }

        // The studio reads its settings and output folder from its state file, as saved by the page.
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();

        // Commands get their payload as the host parses the page's messages.
        private static Dictionary<string, object> Payload(string json) { return Json.Deserialize<Dictionary<string, object>>(json); }

        private VideoBatchStudio Studio(string settingsJson)
        {
            string state = Path.Combine(folder, "ui", "VideoBatchStudio");
            Directory.CreateDirectory(state);
            // The state file is written before the studio is built, so the studio starts with
            // these settings and the test's output folder. settingsJson is inserted into the file
            // as raw JSON.
            File.WriteAllText(Path.Combine(state, "video-batch-studio.json"), "{\"settings\":" + settingsJson + ",\"output\":" + Json.Serialize(output) + "}");
            // A bare Control serves as the studio's owner, and no window is shown.
            return new VideoBatchStudio(new Control(), app, state);
        }

        /// <summary>
        /// State must expose the items as an array of BatchStudioMedia, or this cast throws.
        /// </summary>
        private static BatchStudioMedia[] Items(VideoBatchStudio studio) { return (BatchStudioMedia[])studio.State()["items"]; }

        [Fact]
        public void BatchStudioRendersRandomisedCaptionedCopiesOfEachSource()
        {
            using (VideoBatchStudio studio = Studio("{\"Mode\":\"dedup\",\"Ratio\":\"source\"}"))
            {
                // The studio starts in dedup mode from its state file, and this command replaces
                // that with two captioned creative copies per source.
                studio.Command("settings", Payload("{\"Mode\":\"creative\",\"Ratio\":\"source\",\"Copies\":2,\"UseCaption\":true,\"CaptionLines\":[\"今日好物\",\"限时优惠\"]}"));
                studio.Import(new[] { Video("a.mp4"), Video("b.mp4") }, CancellationToken.None);
                studio.Command("start", null);
                // Busy serves as the completion signal, and the 300 s limit bounds the four
                // renders.
                Until(() => !studio.Busy, 300);
                Assert.All(Items(studio), m => Assert.Equal("已完成", m.Status));
                string run = (string)studio.State()["lastRun"];
                string[] outputs = Directory.GetFiles(run, "*.mp4");
                // lastRun names this run's folder: 2 sources × 2 copies = 4 outputs.
                Assert.Equal(4, outputs.Length);
                // Each copy gets its own parameters, so no two outputs are the same bytes.
                Assert.Equal(4, outputs.Select(BatchStudioEngine.FileHash).Distinct().Count());
                // The single run writes exactly one history record, and that record must carry the
                // outputs' SHA-256.
                string record = Directory.GetFiles(Path.Combine(folder, "ui", "VideoBatchStudio", "history"), "*.json").Single();
                Assert.Contains("outputSha256", File.ReadAllText(record));
            }
        }

        [Fact]
        public void FaceMaskingWithoutItsModelComponentFailsTheJobsWithTheComponentMessage()
        {
            // The app folder has no face-model component, yet face masking with blur is switched
            // on.
            using (VideoBatchStudio studio = Studio("{\"Mode\":\"dedup\",\"Ratio\":\"source\",\"Copies\":1,\"Gpu\":\"cpu\",\"FaceMask\":{\"enabled\":true,\"style\":\"blur\"}}"))
            {
                studio.Import(new[] { Video("face.mp4") }, CancellationToken.None);
                studio.Command("start", null);
                Until(() => !studio.Busy, 120);
                BatchStudioMedia item = Items(studio).Single();
                Assert.Equal("失败", item.Status);
                Assert.Contains("模型组件缺失", item.Error);
                // A failed job leaves no video in the run folder.
                Assert.Empty(Directory.GetFiles((string)studio.State()["lastRun"], "*.mp4"));
            }
        }

        [Fact]
        public void EncoderFallsBackFromGpuToCpuOnceAndKeepsCpuForTheRest()
        {
            VideoBatchEncoder encoder = VideoBatchEncoder.Nvidia;
            var tried = new List<string>();
            int fallbacks = 0;
            // The attempt delegate succeeds only on the Cpu encoder, so the Nvidia attempt fails,
            // the fallback callback runs once and the retry on libx264 succeeds. The interruption
            // check returns false, so the retry is allowed.
            bool ok = VideoBatchEncoding.RunWithFallback(ref encoder, e => { tried.Add(e.Codec); return e == VideoBatchEncoder.Cpu; }, () => false, () => fallbacks++);
            Assert.True(ok);
            Assert.Equal(new[] { "h264_nvenc", "libx264" }, tried);
            // The encoder is passed by ref and left at Cpu, so a caller that passes the same
            // variable for later jobs starts them on the CPU.
            Assert.Same(VideoBatchEncoder.Cpu, encoder);
            Assert.Equal(1, fallbacks);
            // An interrupted run (cancel or skip) is not retried on the CPU.
            encoder = VideoBatchEncoder.Intel; tried.Clear();
            bool stopped = false;
            // Here the attempt sets stopped before it fails, so the interruption check returns
            // true and no CPU retry follows: one attempt and a false result.
            Assert.False(VideoBatchEncoding.RunWithFallback(ref encoder, e => { tried.Add(e.Codec); stopped = true; return false; }, () => stopped, () => fallbacks++));
            Assert.Single(tried);
        }

        private static void OnForm(Action<VideoBatchProcessForm> body)
        {
            // The form is made on the window thread and its context is installed, so its awaits
            // and posted calls run there. The using disposes the form when body ends.
            UiThread.Start(() => { using (var form = new VideoBatchProcessForm()) { UiThread.Install(form); body(form); } });
        }

        /// <summary>
        /// Reads a private instance field by name through reflection and casts it to T.
        /// </summary>
        private static T Get<T>(object target, string field) { return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target); }

        private static void Call(object target, string method, params object[] args)
        {
            // Invoke wraps whatever the method throws. ExceptionDispatchInfo rethrows the inner
            // exception with its own stack, so the test output names the real failure.
            try { target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args); }
            catch (TargetInvocationException exception) { ExceptionDispatchInfo.Capture(exception.InnerException).Throw(); }
        }

        private static void Command(VideoBatchProcessForm form, string command, object value = null)
        {
            // The page's messages carry their argument under "value", so the command gets that
            // one-entry payload and is waited on synchronously.
            form.ExecuteWebCommandAsync(command, new Dictionary<string, object> { { "value", value } }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// BuildWebState's queue is an enumerable holding one dictionary per queue row.
        /// </summary>
        private static List<Dictionary<string, object>> Queue(VideoBatchProcessForm form) { return ((IEnumerable)form.BuildWebState()["queue"]).Cast<Dictionary<string, object>>().ToList(); }

        [Fact]
        public void QueueRunsEveryCopyFiltersByStatusAndRedoesOnlyMissingOutputsOnRetry()
        {
            // bad.mp4 has a video file name but holds text, so it enters the queue and then fails
            // when it is read.
            string a = Video("queue-a.mp4"), b = Video("queue-b.mp4"), bad = Path.Combine(folder, "bad.mp4");
            File.WriteAllText(bad, "not a video");
            OnForm(form =>
            {
                // The queue's own native screen is the page when the web page is missing.
                using (var host = new VideoBatchWebHost(form, Path.Combine(folder, "ui", "video-batch")))
                {
                    // Reading Handle creates the host's window before the host is shown.
                    IntPtr handle = host.Handle;
                    // MainForm shows the page in its content area, then activates it.
                    host.Show();
                    host.ActivateForUser();
                    Until(() => form.Visible, 30);
                    // A later visit to the page shows the native screen again, in front of the reload screen.
                    host.ActivateForUser();
                    // Index 0 in a Controls collection is the front of the z-order, so the form
                    // sits above the host's other children.
                    Assert.Equal(0, host.Controls.GetChildIndex(form));
                    Call(form, "AddFiles", (object)new[] { a, b, bad, Path.Combine(folder, "notes.txt") });
                    // Four paths go in and three rows come out: the .txt file is not queued.
                    Assert.Equal(3, Queue(form).Count);
                    Command(form, "setOutput", output);
                    // Two copies for each of the two readable sources give the four outputs
                    // counted below.
                    Command(form, "setCopies", 2);
                    Command(form, "start");
                    // The wait ends only when the worker's running flag is down and no row still
                    // shows the processing status.
                    Until(() => !Get<bool>(form, "running") && Queue(form).All(q => (string)q["status"] != "处理中"), 300);
                    Assert.Equal(new[] { "已完成", "已完成", "失败 · 无法读取视频" }, Queue(form).Select(q => (string)q["status"]));
                    Assert.Equal(4, Directory.GetFiles(output, "*.mp4").Length);
                    var manifest = Get<VideoBatchManifest>(form, "activeManifest");
                    Assert.False(manifest.Completed);
                    // All four copies on disk have verified entries, yet the manifest still
                    // reports itself as not completed.
                    Assert.Equal(4, manifest.Entries.Count(e => e.Verified));

                    // The "已完成" filter hides the failed row; "全部状态" shows every row again.
                    var grid = Get<DataGridView>(form, "queueGrid");
                    // Filter 3 is the completed-only filter named above: the two finished rows
                    // stay visible and the failed third row is hidden. Filter 0 brings every row
                    // back.
                    Command(form, "setStatusFilter", 3);
                    Assert.Equal(new[] { true, true, false }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Visible));
                    Command(form, "setStatusFilter", 0);
                    Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.True(r.Visible));

                    // Retry of the unfinished batch with one output deleted: only that copy is made again.
                    File.Delete(manifest.Entries[0].OutputPath);
                    // The private worker is called directly with the form's own queue, templates,
                    // output folder, mode, copy count, manifest and manifest path.
                    var worker = typeof(VideoBatchProcessForm).GetMethod("RunBatchWorker", BindingFlags.Instance | BindingFlags.NonPublic);
                    var queue = Get<System.ComponentModel.BindingList<VideoBatchItem>>(form, "items").ToList();
                    int[] result = (int[])worker.Invoke(form, new object[] { queue, new List<VideoBatchTemplate>(), Get<List<VideoBatchTemplate>>(form, "templates"), output, VideoBatchMode.SmartAuto, 2, manifest, Get<string>(form, "activeManifestPath") });
                    Assert.Equal(new[] { 4, 2, 0 }, result);
                    // With one output deleted before the call, the file count being back at four
                    // shows that the missing copy was made again.
                    Assert.Equal(4, Directory.GetFiles(output, "*.mp4").Length);
                }
            });
        }

        [Fact]
        public void WatermarkPageShowsItsNativeScreenWhereAMarkedRegionIsRemovedAndTextAdded()
        {
            string video = Video("mark.mp4", 2), ui = Path.Combine(folder, "ui", "video-watermark");
            Directory.CreateDirectory(Path.Combine(ui, "VideoWatermarkStudio"));
            // The watermark state file starts the page in both mode, with the test's output
            // folder.
            File.WriteAllText(Path.Combine(ui, "VideoWatermarkStudio", "watermark-settings.json"), "{\"settings\":{\"Mode\":\"both\"},\"output\":" + Json.Serialize(output) + "}");
            UiThread.Start(() =>
            {
                // The page as MainForm makes it; its web page is missing, so its native screen shows.
                using (var host = new VideoWatermarkWebHost(ui) { Size = new System.Drawing.Size(1280, 800) })
                {
                    // Installing the host's context makes work posted to it run on this thread,
                    // where Until's DoEvents processes it.
                    UiThread.Install(host);
                    host.Show();
                    host.ActivateForUser();
                    var screen = host.Controls.OfType<VideoWatermarkNativeScreen>().Single();
                    Assert.True(screen.Visible);
                    var studio = Get<VideoWatermarkStudio>(screen, "studio");
                    studio.Import(new[] { video }, CancellationToken.None);
                    var frame = Get<PictureBox>(screen, "frame");
                    // The preview frame loads asynchronously, and the drag below needs its image
                    // in place.
                    Until(() => frame.Image != null, 30);
                    // The user types the text, then drags a box over the middle of the frame.
                    Get<TextBox>(screen, "textBox").Text = "千川测试";
                    // The centre of the frame's client area. The drag spans a 40×30 pixel box
                    // around it.
                    int cx = frame.ClientSize.Width / 2, cy = frame.ClientSize.Height / 2;
                    // The mouse handlers are protected, so the press, the drag and the release at
                    // the box's corners are sent through reflection.
                    Call(frame, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, cx - 20, cy - 15, 0));
                    Call(frame, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, cx + 20, cy + 15, 0));
                    Call(frame, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, cx + 20, cy + 15, 0));
                    var item = ((WatermarkItem[])studio.State()["items"]).Single();
                    Assert.Equal("千川测试", item.Settings.Text);
                    WatermarkRegion region = item.Settings.Regions.Single();
                    // The region is stored as a fraction of the frame. A box that starts 20 px
                    // left of the centre gives an x a little under one half, and the range allows
                    // for how the picture is scaled.
                    Assert.InRange(region.x, 0.3, 0.5);
                    // The start button is found by its caption among the screen's job buttons.
                    Get<List<Button>>(screen, "jobButtons").Single(b => b.Text == "开始处理").PerformClick();
                    Until(() => !studio.Busy, 300);
                    // The failure message joins the item's error and the studio's message, so a
                    // failed render explains itself.
                    Assert.True(item.Media.Status == "已完成", item.Media.Error + " / " + studio.State()["message"]);
                    Assert.True(item.Detected);
                    Assert.True(File.Exists(item.Media.LastOutput));
                    // The run's record is written next to the output and must list a SHA-256.
                    Assert.Contains("sha256", File.ReadAllText(Path.Combine(Path.GetDirectoryName(item.Media.LastOutput), "处理记录.json")));
                    var row = Get<ListView>(screen, "list").Items[0];
                    // The list view can update after the studio does, so the test waits until the
                    // row shows the completed status and the output's file name.
                    Until(() => row.SubItems[1].Text == "已完成" && row.SubItems[2].Text == Path.GetFileName(item.Media.LastOutput), 30);
                    host.ActivateForUser();
                    // A second activation puts the native screen back at index 0, the front.
                    Assert.Equal(0, host.Controls.GetChildIndex(screen));
                }
            });
        }

        [Fact]
        public void WatermarkRenderNeedsSomethingToRemoveOrText()
        {
            string state = Path.Combine(folder, "ui", "VideoWatermarkStudio");
            Directory.CreateDirectory(state);
            File.WriteAllText(Path.Combine(state, "watermark-settings.json"), "{\"settings\":{\"Mode\":\"both\"},\"output\":" + Json.Serialize(output) + "}");
            // The test folder serves as the program folder here, as it does for the watermark page
            // test.
            using (var studio = new VideoWatermarkStudio(new Control(), AppDomain.CurrentDomain.BaseDirectory, state))
            {
                studio.Import(new[] { Video("plain.mp4") }, CancellationToken.None);
                // Remove mode with the manual method and no regions drawn leaves nothing to
                // remove.
                studio.Command("settings", new Dictionary<string, object> { { "Mode", "remove" }, { "Method", "manual" }, { "Quality", "fast" } });
                studio.Command("start", null);
                Until(() => !studio.Busy, 120);
                var item = ((WatermarkItem[])studio.State()["items"]).Single();
                Assert.Equal("失败", item.Media.Status);
                Assert.Contains("没有可去除的区域", item.Media.Error);
                // Settings the studio rejects make Command itself throw ArgumentException, instead
                // of failing a job.
                Assert.Throws<ArgumentException>(() => studio.Command("settings", new Dictionary<string, object> { { "Mode", "both" }, { "Color", "white" } }));
            }
        }
    }
}
