/*
 * Cuts random short clips from a chosen folder of videos with an external ffmpeg executable and
 * joins them into new 1080x1920 videos. Generate drives the run: it locates ffmpeg through
 * FindFfmpeg and checks both folders. For each requested video it encodes clips into a temp
 * subfolder through Run, then writes a concat list and joins the clips without re-encoding. The
 * numeric boxes and the speed check box are read directly inside the loop. Progress and failures
 * go to the read-only log box through Log. Generate runs in the button's click handler, so the
 * form stays unresponsive until every ffmpeg call has finished or timed out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed class RemixForm : Form
    {
        private TextBox sourceBox;
        private TextBox outputBox;
        private NumericUpDown countBox;
        private NumericUpDown segmentsBox;
        private NumericUpDown secondsBox;
        private CheckBox speedBox;
        private TextBox logBox;

        public RemixForm()
        {
            Text = "自动混剪";
            Width = 760;
            Height = 560;
            StartPosition = FormStartPosition.CenterParent;
            BuildUi();
        }

        private void BuildUi()
        {
            AppTheme.ApplyForm(this);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Bg, RowCount = 7, ColumnCount = 1, Padding = new Padding(12) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(root);
            // Each path row gets its own picker callback, which writes the chosen folder back into
            // the text box that AddPathRow returns.
            sourceBox = AddPathRow(root, "素材文件夹", 0, () => PickSource());
            outputBox = AddPathRow(root, "输出文件夹", 1, () => PickOutput());

            var optionsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, BackColor = AppTheme.Bg };
            // Video count is limited to 1–100, clips per video to 1–20 and seconds per clip to
            // 1–30.
            countBox = AddNumber(optionsPanel, "生成条数", 5, 1, 100);
            segmentsBox = AddNumber(optionsPanel, "每条片段数", 5, 1, 20);
            secondsBox = AddNumber(optionsPanel, "每段秒数", 3, 1, 30);
            speedBox = new CheckBox { Text = "轻微变速", Width = 110, Height = 28, Checked = true, ForeColor = AppTheme.Text };
            optionsPanel.Controls.Add(speedBox);
            root.Controls.Add(optionsPanel, 0, 2);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, BackColor = AppTheme.Bg };
            var run = new RoundedButton { Text = "开始混剪", Width = 120, Height = 32 };
            AppTheme.StyleButton(run, true);
            run.Click += (_, __) => Generate();
            var open = new RoundedButton { Text = "打开输出目录", Width = 120, Height = 32 };
            AppTheme.StyleButton(open, false);
            // With shell execute, starting a folder path opens it in the system file browser. The
            // button does nothing if the folder does not exist yet.
            open.Click += (_, __) => { if (Directory.Exists(outputBox.Text)) Process.Start(new ProcessStartInfo { FileName = outputBox.Text, UseShellExecute = true }); };
            actions.Controls.Add(run);
            actions.Controls.Add(open);
            root.Controls.Add(actions, 0, 3);

            // The hint lists the same three places that FindFfmpeg probes, in the same order.
            var hint = new Label { Dock = DockStyle.Fill, Text = "说明：需要 ffmpeg.exe。软件会自动查找同目录、E:\\千川软件 或系统 PATH。支持 mp4/mov/mkv/avi。", TextAlign = ContentAlignment.MiddleLeft };
            hint.ForeColor = AppTheme.Muted;
            root.Controls.Add(hint, 0, 4);

            logBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true };
            AppTheme.StyleTextBox(logBox);
            root.Controls.Add(logBox, 0, 5);
        }

        /// <summary>
        /// Builds a label, text box and picker button in one row of the root grid and returns the
        /// text box. The picker is passed in as a callback so one builder serves both folders.
        /// </summary>
        private TextBox AddPathRow(TableLayoutPanel root, string label, int row, Action pick)
        {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, BackColor = AppTheme.Bg };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted }, 0, 0);
            var text = new TextBox { Dock = DockStyle.Fill };
            AppTheme.StyleTextBox(text);
            panel.Controls.Add(text, 1, 0);
            var button = new RoundedButton { Text = "选择", Dock = DockStyle.Fill };
            AppTheme.StyleButton(button, false);
            button.Click += (_, __) => pick();
            panel.Controls.Add(button, 2, 0);
            root.Controls.Add(panel, 0, row);
            return text;
        }

        /// <summary>
        /// The initializer sets Minimum and Maximum before Value, so a start value inside the given
        /// range never throws.
        /// </summary>
        private NumericUpDown AddNumber(FlowLayoutPanel panel, string label, int value, int min, int max)
        {
            panel.Controls.Add(new Label { Text = label, Width = 96, Height = 30, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted });
            var number = new NumericUpDown { Width = 72, Height = 30, Minimum = min, Maximum = max, Value = value, Margin = new Padding(0, 3, 12, 3), BackColor = AppTheme.Panel, ForeColor = AppTheme.Text };
            panel.Controls.Add(number);
            return number;
        }

        private void PickSource()
        {
            using (var dialog = new FolderBrowserDialog { Description = "选择原始短视频素材文件夹" })
                if (dialog.ShowDialog(this) == DialogResult.OK) sourceBox.Text = dialog.SelectedPath;
        }

        private void PickOutput()
        {
            using (var dialog = new FolderBrowserDialog { Description = "选择混剪视频输出文件夹" })
                if (dialog.ShowDialog(this) == DialogResult.OK) outputBox.Text = dialog.SelectedPath;
        }

        /// <summary>
        /// Checks run in this order: a missing ffmpeg both logs and shows a notice, a missing
        /// source folder or empty output path only logs, and the output folder is created if
        /// absent. After that, each of the countBox videos is built independently, so one failed
        /// video does not stop the rest.
        /// </summary>
        private void Generate()
        {
            string ffmpeg = FindFfmpeg();
            if (string.IsNullOrEmpty(ffmpeg))
            {
                Log("未找到 ffmpeg.exe。请把 ffmpeg.exe 放到软件目录 E:\\千川软件，或安装 ffmpeg 并加入 PATH。");
                InlineWorkspaceFeedback.Notice(this, "未找到 ffmpeg.exe。\n\n请把 ffmpeg.exe 放到 E:\\千川软件 后再试。", "缺少混剪组件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!Directory.Exists(sourceBox.Text)) { Log("素材文件夹不存在。"); return; }
            // The output folder is created on demand; an empty path is reported and stops the run.
            if (string.IsNullOrWhiteSpace(outputBox.Text)) { Log("请先选择输出文件夹。"); return; }
            if (!Directory.Exists(outputBox.Text)) Directory.CreateDirectory(outputBox.Text);
            // Only files directly in the source folder are considered, not subfolders, and only
            // those IsVideo accepts.
            var files = Directory.GetFiles(sourceBox.Text).Where(IsVideo).ToList();
            if (files.Count == 0) { Log("素材文件夹里没有可用视频。支持 mp4/mov/mkv/avi。"); return; }
            var random = new Random();
            // Clips and concat lists for every video share this one subfolder inside the output
            // folder, named by video and clip index so they do not collide.
            var temp = Path.Combine(outputBox.Text, "_remix_temp");
            Directory.CreateDirectory(temp);
            for (int i = 1; i <= (int)countBox.Value; i++)
            {
                var segments = new List<string>();
                // Sorting by a random key shuffles the files, and taking at most files.Count means
                // no source file repeats within one video. With 3 files and 5 clips requested,
                // each video gets 3 clips.
                var selected = files.OrderBy(f => random.Next()).Take(Math.Min((int)segmentsBox.Value, files.Count)).ToList();
                for (int j = 0; j < selected.Count; j++)
                {
                    string part = Path.Combine(temp, "v" + i + "_p" + j + ".mp4");
                    // Each clip starts 0 to 3 whole seconds into its source, since the upper bound
                    // of Next is exclusive.
                    int start = random.Next(0, 4);
                    // When the speed box is checked, speed is 0.96 to 1.05 in steps of 0.01;
                    // otherwise it is 1.0.
                    double speed = speedBox.Checked ? random.Next(96, 106) / 100.0 : 1.0;
                    // The video is scaled to cover 1080x1920 and then cropped to exactly that
                    // size. setpts uses the inverse of the speed, so speed 1.05 gives 0.952*PTS,
                    // and invariant culture keeps a dot as the decimal separator inside the
                    // filter.
                    string vf = "scale=1080:1920:force_original_aspect_ratio=increase,crop=1080:1920,setpts=" + (1.0 / speed).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "*PTS";
                    // atempo gets the speed itself, so the audio changes pace by the same factor
                    // as the video.
                    string af = "atempo=" + speed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                    // With -ss placed before -i, ffmpeg seeks in the input. -t caps the clip
                    // length, and every clip is encoded to the same frame rate, codecs and size,
                    // which lets the later concat step copy streams without re-encoding.
                    string args = "-y -ss " + start + " -i " + Quote(selected[j]) + " -t " + (int)secondsBox.Value + " -vf " + Quote(vf) + " -af " + Quote(af) + " -r 30 -c:v libx264 -preset veryfast -c:a aac -shortest " + Quote(part);
                    var code = Run(ffmpeg, args);
                    // Only clips that ffmpeg finished with exit code 0 go into the concat list;
                    // others are logged by file name and skipped.
                    if (code == 0) segments.Add(part);
                    else Log("片段生成失败：" + Path.GetFileName(selected[j]));
                }
                // A video whose clips all failed produces no list and no output, and the loop
                // moves on to the next index.
                if (segments.Count == 0) continue;
                string list = Path.Combine(temp, "list_" + i + ".txt");
                // Each line is written as file '<path>', with any single quote in the path
                // rewritten as '\'' so the quoted path stays intact. The file is written as UTF-8
                // without a byte order mark so the first entry is read cleanly.
                File.WriteAllLines(list, segments.Select(f => "file '" + f.Replace("'", "'\\''") + "'"), new System.Text.UTF8Encoding(false));
                // The second-resolution timestamp alone could repeat within one run, so the video
                // index is appended to keep names distinct.
                string output = Path.Combine(outputBox.Text, "混剪_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + i + ".mp4");
                // -safe 0 lets the concat demuxer accept the absolute clip paths in the list, and
                // -c copy joins the clips without re-encoding.
                string concatArgs = "-y -f concat -safe 0 -i " + Quote(list) + " -c copy " + Quote(output);
                var concatCode = Run(ffmpeg, concatArgs);
                Log(concatCode == 0 ? "已生成：" + output : "合成失败：第" + i + "条");
            }
        }

        /// <summary>
        /// Matches by extension only and ignores case, so "CLIP.MP4" counts as a video.
        /// </summary>
        private static bool IsVideo(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".mp4" || ext == ".mov" || ext == ".mkv" || ext == ".avi";
        }

        /// <summary>
        /// Probes the application folder, then a fixed drive folder, then the bare name, which the
        /// process launcher resolves through PATH. It returns the first candidate whose "-version"
        /// run exits with code 0. A candidate that fails to start throws, and the catch logs it and
        /// moves to the next one.
        /// </summary>
        private static string FindFfmpeg()
        {
            string[] candidates = { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe"), "E:\\千川软件\\ffmpeg.exe", "ffmpeg.exe" };
            foreach (string candidate in candidates)
            {
                try
                {
                    var info = new ProcessStartInfo { FileName = candidate, Arguments = "-version", CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                    using (var process = Process.Start(info))
                    {
                        if (process == null) continue;
                        // If the process is still running after 2 seconds, reading ExitCode
                        // throws, and the catch treats that candidate as unusable.
                        process.WaitForExit(2000);
                        if (process.ExitCode == 0) return candidate;
                    }
                }
                catch (Exception error)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "QianchuanAuto.cs:113454 RemixForm.FindFfmpeg");
                }
            }
            // An empty string tells Generate that no candidate worked.
            return string.Empty;
        }

        /// <summary>
        /// Runs the executable with no console window and returns its exit code. It returns −1 when
        /// no process object is returned, and −2 after killing a process still running at 5 minutes
        /// (300000 ms). Any non-zero result counts as a failure in Generate.
        /// </summary>
        private static int Run(string exe, string args)
        {
            var info = new ProcessStartInfo { FileName = exe, Arguments = args, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = false, RedirectStandardError = false };
            using (var process = Process.Start(info))
            {
                if (process == null) return -1;
                if (!process.WaitForExit(300000))
                {
                    try { process.Kill(); }
                    catch (Exception error)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "QianchuanAuto.cs:113476 RemixForm.Run");
                    }
                    return -2;
                }
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Returns everything the process printed to standard output, then a newline, then its
        /// standard error. It returns an empty string when no process object is returned.
        /// </summary>
        private static string RunCapture(string exe, string args)
        {
            var info = new ProcessStartInfo { FileName = exe, Arguments = args, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                if (process == null) return string.Empty;
                string error = process.StandardError.ReadToEnd();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + Environment.NewLine + error;
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and backslash-escapes any inner double quote, so a"b
        /// becomes "a\"b".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Appends a timestamped line to the log box. A call from another thread is re-posted to
        /// the UI thread with BeginInvoke and returns immediately.
        /// </summary>
        private void Log(string message)
        {
            // Returns silently while the log box has not been built yet.
            if (logBox == null) return;
            if (logBox.InvokeRequired)
            {
                try { logBox.BeginInvoke(new Action<string>(Log), message); }
                catch (Exception error)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(error, "QianchuanAuto.cs:113515 RemixForm.Log");
                }
                return;
            }
            logBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine);
        }
    }
}
