using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class AudioRemixForm : Form
    {
        private Control CreateAudioInlineSetting(string labelText, Control control)
        {
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 2,
                BackColor = AppTheme.Panel,
                Margin = new Padding(0, 2, 16, 2)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label label = new Label
            {
                Text = labelText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = RemixRuleBodyText,
                Font = AppTheme.Font(8.5F, FontStyle.Regular),
                Margin = Padding.Empty
            };
            row.Controls.Add(label, 0, 0);
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(0, 5, 0, 4);
            row.Controls.Add(control, 1, 0);
            return row;
        }

        private RoundedButton CreateAudioSelectorButton(ComboBox source)
        {
            RoundedButton button = new RoundedButton
            {
                Text = source == null ? string.Empty : source.Text,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 5, 0, 4),
                Padding = new Padding(12, 0, 30, 0),
                BackColor = AppTheme.Panel,
                BorderColor = Color.FromArgb(190, 207, 230),
                HoverBackColor = RemixRuleSoft,
                DownBackColor = RemixRuleSoft,
                ForeColor = RemixRuleDropdownText,
                Font = AppTheme.Font(8.5F, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                Radius = 5,
                ShowDropdownGlyph = true,
                ShowDropdownGlyphBorder = false,
                DropdownGlyphGap = 10
            };
            if (source != null)
            {
                source.SelectedIndexChanged += delegate
                {
                    button.Text = source.SelectedItem == null
                        ? source.Text
                        : Convert.ToString(source.SelectedItem, CultureInfo.CurrentCulture);
                    button.Invalidate();
                };
                button.Click += delegate { ShowAudioSelectorMenu(button, source); };
            }
            return button;
        }

        private void ShowAudioSelectorMenu(RoundedButton button, ComboBox source)
        {
            if (button == null || source == null || remixRunning || !button.Enabled)
                return;
            ContextMenuStrip menu = new ContextMenuStrip
            {
                Font = AppTheme.Font(8.5F, FontStyle.Regular),
                BackColor = AppTheme.Panel,
                ShowImageMargin = false
            };
            for (int itemIndex = 0; itemIndex < source.Items.Count; itemIndex++)
            {
                int sourceIndex = itemIndex;
                string text = Convert.ToString(source.Items[itemIndex], CultureInfo.CurrentCulture);
                ToolStripMenuItem item = new ToolStripMenuItem(text)
                {
                    Checked = source.SelectedIndex == itemIndex
                };
                item.Click += delegate { source.SelectedIndex = sourceIndex; };
                menu.Items.Add(item);
            }
            TransientMenuLifecycle.DisposeAfterClosed(menu, button);
            menu.Show(button, new Point(0, button.Height));
        }

        private ComboBox CreateChoiceBox(object[] choices, int selectedIndex = 0)
        {
            ComboBox box = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = AppTheme.Panel,
                ForeColor = AppTheme.Text,
                FlatStyle = FlatStyle.Flat,
                Font = AppTheme.Font(9.2F, FontStyle.Regular)
            };
            box.Items.AddRange(choices);
            // The requested index is clamped into the list, e.g. 5 with three choices selects 2
            // and -1 selects 0.
            box.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, choices.Length - 1));
            return box;
        }

        private void UpdateMaterialSummary(string title, string detail)
        {
            if (materialSummaryLabel != null)
                materialSummaryLabel.Text = title ?? string.Empty;
            if (materialDetailLabel != null)
                materialDetailLabel.Text = detail ?? string.Empty;
        }

        private void ApplyModeDefaults()
        {
            if (modeBox == null || durationBox == null || rhythmBox == null || audioModeBox == null)
                return;
            // Mode index 0 is smart remix, 1 is custom rules and 2 is product promotion; other
            // methods test the same indices.
            bool custom = modeBox.SelectedIndex == 1;
            bool product = modeBox.SelectedIndex == 2;
            if (product)
            {
                durationBox.SelectedIndex = 1;
                rhythmBox.SelectedIndex = 0;
                audioModeBox.SelectedIndex = 0;
                statusLabel.Text = "商品带货 · 自动组织开场、展示、细节和结尾";
                if (guideLabel != null)
                    guideLabel.Text = "商品带货会自动组织镜头结构";
            }
            else if (custom)
            {
                statusLabel.Text = "规则已就绪，可预览效果";
                if (guideLabel != null)
                    guideLabel.Text = "规则会在生成前进行完整校验";
            }
            else
            {
                durationBox.SelectedIndex = 0;
                rhythmBox.SelectedIndex = 1;
                audioModeBox.SelectedIndex = 0;
                statusLabel.Text = "智能混剪 · 无需参考视频";
                if (guideLabel != null)
                    guideLabel.Text = "智能混剪会自动计算镜头数量";
            }
            durationBox.Enabled = true;
            // In custom mode rhythm and speed come from the rules, so those boxes and footer
            // columns 3 and 5 are disabled or collapsed to zero width.
            rhythmBox.Enabled = !custom;
            speedBox.Enabled = !custom;
            // The column check guards against a footer built with fewer than six columns.
            if (remixRuleFooter != null && remixRuleFooter.ColumnStyles.Count >= 6)
            {
                remixRuleFooter.ColumnStyles[3].SizeType = SizeType.Absolute;
                remixRuleFooter.ColumnStyles[3].Width = custom ? 0 : 155;
                remixRuleFooter.ColumnStyles[5].SizeType = SizeType.Absolute;
                remixRuleFooter.ColumnStyles[5].Width = custom ? 0 : 116;
            }
            if (customRuleEditorHost != null)
                customRuleEditorHost.Enabled = custom;
            if (applyAllBox != null)
                applyAllBox.Enabled = custom;
            RefreshModeButtons();
            RefreshAudioSourceOptions();
            // Defaults must be written into the combo boxes before syncing, because the sync
            // derives segment counts from them.
            SyncUserSettingsToEngine();
            RefreshTimelinePreview();
        }

        private void SetReferenceRowVisible(bool visible)
        {
            if (referenceRow != null)
            {
                referenceRow.Visible = false;
                referenceRow.Enabled = false;
            }
        }

        private void RefreshModeButtons()
        {
            for (int i = 0; i < remixModeButtons.Count; i++)
            {
                RoundedButton btn = remixModeButtons[i];
                bool selected = modeBox != null && modeBox.SelectedIndex == i;
                AppTheme.StyleButton(btn, selected);
                btn.Radius = 5;
                btn.BackColor = selected ? RemixRuleSoft : AppTheme.Panel;
                btn.ForeColor = selected ? RemixRulePrimary : RemixRuleText;
                btn.BorderColor = selected ? RemixRulePrimary : Color.FromArgb(209, 216, 226);
                btn.HoverBackColor = selected
                    ? Color.FromArgb(242, 248, 255)
                    : Color.FromArgb(250, 252, 255);
                btn.DownBackColor = selected
                    ? Color.FromArgb(235, 244, 255)
                    : Color.FromArgb(246, 249, 253);
                btn.Font = AppTheme.Font(8.6F, FontStyle.Bold);
            }
        }

        private int GetSelectedDurationSeconds()
        {
            // In custom mode with follow-source enabled the target length is the first source's
            // duration rounded up, e.g. 12.2 s gives 13.
            if (modeBox != null && modeBox.SelectedIndex == 1 && customFollowSource &&
                remixSources.Count > 0 && remixSources[0].DurationSeconds > 0)
                return (int)Math.Ceiling(remixSources[0].DurationSeconds);
            int value;
            // The box text such as "30秒" is parsed after removing the seconds suffix; unparsable
            // text falls back to 15, and the result is kept within 1 to 600.
            if (durationBox == null ||
                !int.TryParse(durationBox.Text.Replace("秒", "").Trim(), out value))
                value = 15;
            return Math.Max(1, Math.Min(600, value));
        }

        private void SyncUserSettingsToEngine()
        {
            if (modeBox == null || durationBox == null || rhythmBox == null ||
                audioModeBox == null || segmentsBox == null || secondsBox == null ||
                keepOpeningBox == null || splitAudioBox == null)
                return;
            if (modeBox.SelectedIndex == 1)
            {
                int total = GetSelectedDurationSeconds();
                // Custom mode sets roughly one segment per 3 seconds with at least 2, e.g. 20 s
                // gives 6, clamped to the control's range.
                segmentsBox.Value = Math.Max((int)segmentsBox.Minimum,
                    Math.Min((int)segmentsBox.Maximum, Math.Max(2, total / 3)));
                secondsBox.Value = 3;
                RemixVisualRule opening = visualRules.FirstOrDefault(delegate(RemixVisualRule rule)
                { return rule.Kind == RemixVisualRuleKind.Opening; });
                // The kept opening length comes from the first opening rule's span, rounded and
                // never negative, e.g. 0.5 to 3.2 s gives 3.
                keepOpeningBox.Value = opening == null ? 0
                    : Math.Max((int)keepOpeningBox.Minimum, Math.Min((int)keepOpeningBox.Maximum,
                        (int)Math.Round(Math.Max(0, opening.EndSeconds - opening.StartSeconds))));
                splitAudioBox.Checked = false;
                audioModeBox.SelectedIndex = GetSelectedAudioOptionId() == "__mute" ? 1 : 0;
                return;
            }
            int total2 = GetSelectedDurationSeconds();
            // Rhythm index 0 means 1.5 s shots, 2 means 5 s and anything else 3 s; e.g. 15 s at
            // 1.5 s gives 10 segments, within 2 to 60.
            double avgShot = rhythmBox.SelectedIndex == 0 ? 1.5 :
                             rhythmBox.SelectedIndex == 2 ? 5.0 : 3.0;
            int segments = Math.Max(2, Math.Min(60, (int)Math.Round(total2 / avgShot)));
            int opening2 = rhythmBox.SelectedIndex == 0 ? 1 :
                           rhythmBox.SelectedIndex == 2 ? 3 : 2;
            // Product mode always keeps a 2 second opening regardless of rhythm.
            if (modeBox.SelectedIndex == 2) opening2 = 2;
            segmentsBox.Value = Math.Max((int)segmentsBox.Minimum,
                Math.Min((int)segmentsBox.Maximum, segments));
            secondsBox.Value = Math.Max((int)secondsBox.Minimum,
                Math.Min((int)secondsBox.Maximum, (int)Math.Round(total2 / (double)segments)));
            keepOpeningBox.Value = Math.Max((int)keepOpeningBox.Minimum,
                Math.Min((int)keepOpeningBox.Maximum, opening2));
            audioModeBox.SelectedIndex = GetSelectedAudioOptionId() == "__mute" ? 1 : 0;
            // Audio is split across segments only when the original sound is followed, not when
            // muted.
            splitAudioBox.Checked = audioModeBox.SelectedIndex == 0;
        }

        private void AnalyzeSourcesAsync()
        {
            if (remixRunning)
            {
                Log("当前任务尚未结束，请稍后再分析素材。");
                return;
            }
            string ffmpeg = FindFfmpeg();
            if (string.IsNullOrWhiteSpace(ffmpeg))
            {
                ShowMissingFfmpeg();
                return;
            }
            List<RemixSourceItem> sources = remixSources.ToList();
            if (sources.Count == 0)
            {
                InlineWorkspaceFeedback.Notice(this, "请先添加至少一个视频素材。", "自动混剪",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            resolvedFfprobe = FindFfprobe();
            remixRunning = true;
            remixCancelRequested = false;
            BeginRemixEncoding();
            foreach (RemixSourceItem item in sources)
                item.Status = "分析中";
            foreach (RemixSourceItem item in sources)
                UpdateRemixSourceCard(item);
            UpdateRemixSourceSummary();
            SetRemixRunningUi(true, "正在分析 " + sources.Count + " 个素材…");
            // Analysis runs on a worker thread over a snapshot of the sources; UI state is only
            // touched again inside the Invoke at the end, which also clears remixRunning so a
            // second analysis cannot start while this one is in progress.
            // 逐个探测时长、音轨、尺寸、黑边和缩略图的是 SourceAnalysisJob。
            var job = new SourceAnalysisJob { ffmpeg = ffmpeg, sources = sources, form = this };
            Task.Run(delegate { job.Run(); });
#if SOURCE_ANALYSIS_V2
            Task.Run(delegate
            {
                string lastError = string.Empty;
                foreach (RemixSourceItem item in sources)
                {
                    if (remixCancelRequested)
                    {
                        item.Status = "已停止";
                        ScheduleRemixSourceReload(item);
                        break;
                    }
                    try
                    {
                        string detail;
                        // A source removed or replaced while analysis was running is skipped and
                        // queued for reload instead of having results written into a card the user
                        // no longer has.
                        if (!item.HasSelectionFrom(sources))
                        {
                            item.Status = "已停止";
                            ScheduleRemixSourceReload(item);
                            continue;
                        }
                        if (item.MediaType == RemixMediaType.Image)
                        {
                            // Images are first turned into a short static video of the item's
                            // duration so every later step can treat them like clips; the poster
                            // and dimensions then come from that normalized video, not the
                            // original image.
                            if (!VisualRuleComposer.CreateStaticVideo(ffmpeg,
                                    item.Path, item.DurationSeconds, item.NormalizedVideoPath,
                                    out detail))
                                throw new InvalidOperationException("图片视频化失败：" + detail);
                            detail = FfmpegRunner.Run(ffmpeg, "-i " +
                                FfmpegRunner.Quote(item.NormalizedVideoPath) +
                                " -frames:v 1 -q:v 2 -y " +
                                FfmpegRunner.Quote(item.PosterPath),
                                TimeSpan.FromMinutes(2), delegate { });
                            int[] normalizedDimensions = ProbeRemixSourceDimensions(
                                item.NormalizedVideoPath);
                            // The poster file is opened with FileShare.ReadWrite and the Image is
                            // disposed before TryNormalizePoster finishes, so the same path can be
                            // rewritten with the normalized poster without a sharing conflict.
                            using (FileStream encodedPosterStream = new FileStream(
                                       item.PosterPath, FileMode.Open,
                                       FileAccess.Read, FileShare.ReadWrite))
                            using (Image encodedPoster = Image.FromStream(encodedPosterStream))
                                if (!ImagePreview.TryNormalizePoster(encodedPoster,
                                        item.PosterPath, normalizedDimensions[0],
                                        normalizedDimensions[1]))
                                    throw new InvalidOperationException(
                                        "图片缩略图无法生成有效的视频尺寸");
                            // A normalized image video is always marked as having audio, unlike
                            // clips, which are probed.
                            item.HasAudio = true;
                        }
                        else
                        {
                            // Probe results of zero width or height are passed on as they are;
                            // TryNormalizePoster decides whether such dimensions are usable and a
                            // false result fails this item.
                            int[] dimensions = ProbeRemixSourceDimensions(item.Path);
                            item.HasAudio = ProbeRemixSourceHasAudio(item.Path);
                            detail = FfmpegRunner.Run(ffmpeg, "-i " + FfmpegRunner.Quote(item.Path) +
                                " -frames:v 1 -q:v 2 -y " + FfmpegRunner.Quote(item.PosterPath),
                                TimeSpan.FromMinutes(2), delegate { });
                            using (FileStream posterStream = new FileStream(
                                item.PosterPath, FileMode.Open,
                                FileAccess.Read, FileShare.ReadWrite))
                            using (Image encodedPoster = Image.FromStream(posterStream))
                                if (!ImagePreview.TryNormalizePoster(encodedPoster,
                                        item.PosterPath, dimensions[0], dimensions[1]))
                                    throw new InvalidOperationException(
                                        "视频缩略图无法生成有效的视频尺寸");
                        }
                        // CommitAnalysis is checked against the same snapshot; when it declines,
                        // the item keeps whatever status it already had rather than becoming
                        // ready.
                        if (!item.CommitAnalysis(sources))
                            continue;
                        item.Status = "已就绪";
                    }
                    catch (Exception ex)
                    {
                        lastError = ex.Message;
                        // Only items still selected are reset to zero duration and no audio, which
                        // is what makes later validation report them as not yet analyzed.
                        if (item.HasSelectionFrom(sources))
                        {
                            item.DurationSeconds = 0;
                            item.HasAudio = false;
                            item.Status = ExceptionMessages.IsCancellation(ex)
                                ? "已停止" : "分析失败";
                        }
                        else
                            ScheduleRemixSourceReload(item);
                        // Generated artifacts are deleted only for a failed image conversion,
                        // recognized by the exact message prefix thrown above; changing that
                        // message text breaks this cleanup.
                        if (ex is InvalidOperationException &&
                            ((InvalidOperationException)ex).Message.StartsWith("图片视频化失败：",
                                StringComparison.Ordinal))
                            VisualRuleComposer.DeleteSourceArtifacts(
                                item.NormalizedVideoPath, item.PosterPath);
                        Log("素材分析失败：" + item.Label + " · " + ex.Message);
                        UpdateRemixSourceCard(item);
                    }
                }
                // Runs after the loop, including after a cancel break, so thumbnails belonging to
                // no source in the snapshot are removed in every case.
                ReadyThumbnails.DeleteOrphans(GetAppDataFolder(), sources.Select(
                    delegate(RemixSourceItem source) { return source.PosterPath; }));
                Invoke(new Action(delegate
                {
                    remixRunning = false;
                    remixCancelRequested = false;
                    EndRemixEncoding();
                    ApplySourceReloads();
                    UpdateRemixSourceSummary();
                    SetRemixRunningUi(false, string.IsNullOrWhiteSpace(lastError)
                        ? "素材分析完成" : lastError);
                }));
            });
#endif
        }

        private bool ProbeRemixSourceHasAudio(string path)
        {
            // Without a usable ffprobe the clip is assumed to have audio, so a missing tool never
            // blocks choosing its original sound.
            if (string.IsNullOrWhiteSpace(resolvedFfprobe) ||
                !File.Exists(resolvedFfprobe))
                return true;
            string output = RunCapture(resolvedFfprobe,
                "-v error -select_streams a:0 -show_entries stream=codec_type " +
                "-of default=noprint_wrappers=1:nokey=1 " + Quote(path));
            // The query selects only the first audio stream, so any output containing "audio"
            // means at least one audio track exists.
            return (output ?? string.Empty).IndexOf("audio",
                StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private int[] ProbeRemixSourceDimensions(string path)
        {
            int[] empty = new int[] { 0, 0 };
            // Returns a two-element array of width then height, with 0,0 when ffprobe is missing
            // or its output does not parse; callers index [0] and [1] directly.
            if (string.IsNullOrWhiteSpace(resolvedFfprobe) ||
                !File.Exists(resolvedFfprobe))
                return empty;
            string output = RunCapture(resolvedFfprobe,
                "-v error -select_streams v:0 -show_entries stream=width,height " +
                "-of csv=s=x:p=0 " + Quote(path));
            // csv=s=x:p=0 prints the first video stream as e.g. "1080x1920", giving groups "1080"
            // and "1920".
            Match match = Regex.Match(output ?? string.Empty, "(\\d+)x(\\d+)");
            int width, height;
            if (match.Success &&
                int.TryParse(match.Groups[1].Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out width) &&
                int.TryParse(match.Groups[2].Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out height))
            {
                empty[0] = Math.Max(0, width);
                empty[1] = Math.Max(0, height);
            }
            return empty;
        }

        private static Image CreateRemixThumbnail(string ffmpeg, string path)
        {
            if (string.IsNullOrWhiteSpace(ffmpeg) ||
                string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            string dir = Path.Combine(Path.GetTempPath(),
                BrandRuntime.StorageProduct, "remix-thumbnails-full-v2");
            Directory.CreateDirectory(dir);
            FileInfo info = new FileInfo(path);
            // The cache key combines the lower-cased path and last write time, so editing a file
            // produces a new thumbnail; being a 32-bit hash, two files can share a key.
            string key = Math.Abs((path.ToLowerInvariant() + "|" +
                info.LastWriteTimeUtc.Ticks).GetHashCode()).ToString("x8",
                CultureInfo.InvariantCulture);
            string thumb = Path.Combine(dir, key + ".jpg");
            if (!File.Exists(thumb))
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = ffmpeg,
                    Arguments = "-nostdin -hide_banner -loglevel error -y " +
                                "-ss 0.4 -i " + Quote(path) +
                                " -frames:v 1 -vf " + Quote("scale=320:320:force_original_aspect_ratio=decrease") +
                                " " + Quote(thumb),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                using (Process process = Process.Start(psi))
                {
                    if (process == null)
                        return null;
                    // ffmpeg gets 15 seconds per thumbnail; on timeout the process is killed and
                    // no image is returned.
                    if (!process.WaitForExit(15000))
                    {
                        try { process.Kill(); }
                        catch (Exception ignored)
                        {
                            QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored,
                                "QianchuanAuto.cs:123296 AudioRemixForm.CreateRemixThumbnail");
                        }
                        return null;
                    }
                    if (process.ExitCode != 0 || !File.Exists(thumb))
                        return null;
                }
            }
            // A copy is returned so the stream and file handle are released and the cached jpg is
            // not locked while the caller uses the Bitmap.
            using (FileStream fs = new FileStream(thumb, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (Image image = Image.FromStream(fs))
                return new Bitmap(image);
        }

        private void PickReferenceVideo()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "视频文件|*.mp4;*.mov;*.mkv;*.avi|所有文件|*.*";
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    referenceBox.Text = dialog.FileName;
                    Log("已选择参考视频：" + dialog.FileName);
                }
            }
        }

        private void PickSourceFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择包含多条短视频素材的文件夹";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    Log("正在添加素材文件夹：" + dialog.SelectedPath);
                    AddRemixSourceFiles(new string[] { dialog.SelectedPath });
                }
            }
        }

        private void PickVideoFiles()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "视频文件|*.mp4;*.mov;*.mkv;*.avi|所有文件|*.*";
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    AddRemixSourceFiles(dialog.FileNames);
            }
        }

        private void PickOutputFolder()
        {
            if (remixRunning)
                return;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择混剪视频输出文件夹";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    outputBox.Text = dialog.SelectedPath;
            }
        }

        private bool ValidateCustomSettings(bool requireAnalyzedSources, out string error)
        {
            error = string.Empty;
            if (modeBox == null || modeBox.SelectedIndex != 1)
                return true;
            if (remixSources.Count == 0)
            {
                error = "请先添加至少一个视频素材";
                return false;
            }
            int target = GetSelectedDurationSeconds();
            double fixedDuration = 0;
            for (int i = 0; i < visualRules.Count; i++)
            {
                RemixVisualRule rule = visualRules[i];
                List<RemixSourceItem> assigned = CustomRuleSources(rule)
                    .Where(delegate(RemixSourceItem item) { return item != null; }).ToList();
                if (rule.Kind == RemixVisualRuleKind.Opening)
                {
                    if (assigned.Count == 0){error = "第 " + (i + 1) + " 条开头规则尚未选择素材"; return false;}
                    if (rule.StartSeconds < 0){error = "开头开始时间不能小于 0 秒"; return false;}
                    if (rule.EndSeconds <= rule.StartSeconds){error = "开头开始时间必须小于结束时间"; return false;}
                    if (requireAnalyzedSources && assigned[0].DurationSeconds <= 0)
                    {error = assigned[0].Label + " 尚未完成时长分析"; return false;}
                    // The 0.001 tolerance stops rounding in durations from rejecting a rule that
                    // ends exactly at the clip's end.
                    if (assigned[0].DurationSeconds > 0 &&
                        rule.EndSeconds > assigned[0].DurationSeconds + 0.001)
                    {error = assigned[0].Label + " 只有 " +
                        FormatDurationText(assigned[0].DurationSeconds) +
                        "，不能截取到 " + rule.EndSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " 秒"; return false;}
                    fixedDuration += rule.EndSeconds - rule.StartSeconds;
                }
                else if (rule.Kind == RemixVisualRuleKind.Middle)
                {
                    if (assigned.Count == 0){error = "第 " + (i + 1) + " 条中段规则至少需要选择一条素材"; return false;}
                    if (rule.MinimumSeconds <= 0 || rule.MaximumSeconds <= 0)
                    {error = "中段镜头时长必须大于 0 秒"; return false;}
                    if (rule.MinimumSeconds > rule.MaximumSeconds)
                    {error = "中段最短时间不能大于最长时间"; return false;}
                    if (requireAnalyzedSources)
                    {
                        if (assigned.Any(delegate(RemixSourceItem item)
                        { return item.DurationSeconds <= 0; })){error = "中段存在尚未完成分析的素材"; return false;}
                    }
                    // Middle rules fail only when every analyzed clip is shorter than the minimum;
                    // clips with unknown duration do not count as too short.
                    if (assigned.All(delegate(RemixSourceItem item) {
                        return item.DurationSeconds > 0 && item.DurationSeconds + 0.001 < rule.MinimumSeconds;
                    })){error = "中段所选素材都短于最短镜头时长"; return false;}
                }
                else
                {
                    if (!rule.AutoSource && assigned.Count == 0)
                    {error = "第 " + (i + 1) + " 条结尾规则尚未选择素材"; return false;}
                    if (rule.DurationSeconds <= 0){error = "结尾镜头时长必须大于 0 秒"; return false;}
                    if (requireAnalyzedSources && !rule.AutoSource)
                    {
                        if (assigned.Any(delegate(RemixSourceItem item)
                        { return item.DurationSeconds <= 0; })){error = "结尾素材尚未完成时长分析"; return false;}
                    }
                    if (!rule.AutoSource && assigned.All(delegate(RemixSourceItem item) {
                        return item.DurationSeconds > 0 && item.DurationSeconds + 0.001 < rule.DurationSeconds;
                    })){error = "结尾素材短于设置的结尾时长"; return false;}
                    fixedDuration += rule.DurationSeconds;
                }
            }
            // Only opening and ending durations are fixed; e.g. a 3 s opening plus a 4 s ending
            // cannot fit a 6 s target.
            if (fixedDuration > target + 0.001)
            {
                error = "固定开头与结尾共 " + fixedDuration.ToString(
                    "0.#", CultureInfo.InvariantCulture) + " 秒，已经超过成片时长 " + target + " 秒";
                return false;
            }
            // Audio checks run only after all visual rules pass, so the first error reported is
            // always a visual one.
            return ValidateRemixAudioSettings(requireAnalyzedSources, out error);
        }

        private bool ValidateRemixAudioSettings(
            bool requireAnalyzedSources, out string error)
        {
            error = string.Empty;
            int target = GetSelectedDurationSeconds();
            string choice = GetSelectedAudioOptionId();
            if (string.IsNullOrWhiteSpace(choice))
            {
                error = "请选择音频来源";
                return false;
            }
            // "__mute" and "__follow" are reserved ids; any other value must name an existing
            // source file.
            if (choice != "__mute" && choice != "__follow")
            {
                RemixSourceItem source = FindRemixSource(choice);
                if (source == null)
                {
                    error = "已选择的音频素材不存在，请重新选择";
                    return false;
                }
                if (!File.Exists(source.Path))
                {
                    error = source.Label + " 的文件已不存在，请重新选择音频来源";
                    return false;
                }
                if (requireAnalyzedSources && source.DurationSeconds <= 0)
                {
                    error = source.Label + " 尚未完成音频分析";
                    return false;
                }
                if (requireAnalyzedSources && !source.HasAudio)
                {
                    error = source.Label + " 没有可用原音，请选择其他音频来源或静音";
                    return false;
                }
            }
            if (audioScopeBox != null && audioScopeBox.SelectedIndex == 1)
            {
                double scopeStart = (double)audioStartBox.Value;
                double scopeEnd = (double)audioEndBox.Value;
                if (scopeEnd <= scopeStart)
                {
                    error = "音频应用范围的开始时间必须小于结束时间";
                    return false;
                }
                // The scope end may reach the target but not exceed it, again with a 0.001
                // tolerance.
                if (scopeStart < 0 || scopeEnd > target + 0.001)
                {
                    error = "音频应用范围必须位于成片时长以内";
                    return false;
                }
            }
            return true;
        }

        private RemixRenderPlan CreateAutomaticAudioPlan()
        {
            RemixRenderPlan plan = new RemixRenderPlan
            {
                TargetDurationSeconds = GetSelectedDurationSeconds()
            };
            ApplySelectedAudioSettings(plan);
            return plan;
        }

        private void ApplySelectedAudioSettings(RemixRenderPlan plan)
        {
            if (plan == null)
                return;
            string choice = GetSelectedAudioOptionId();
            plan.MuteAudio = choice == "__mute";
            plan.AudioSourcePath = string.Empty;
            plan.AudioLabel = plan.MuteAudio ? "静音" : "跟随画面原声";
            if (!plan.MuteAudio && choice != "__follow")
            {
                RemixSourceItem source = FindRemixSource(choice);
                if (source != null)
                {
                    plan.AudioSourcePath = source.Path;
                    plan.AudioLabel = source.Label + "原音";
                }
            }
            plan.AudioScopeMode = audioScopeBox == null
                ? 0 : Math.Max(0, audioScopeBox.SelectedIndex);
            plan.AudioLengthMode = audioLengthModeBox == null
                ? 0 : Math.Max(0, audioLengthModeBox.SelectedIndex);
            // Outside partial-scope mode the audio range covers the whole target, 0 to
            // TargetDurationSeconds, so TargetDurationSeconds must be set before this call.
            plan.AudioScopeStartSeconds = plan.AudioScopeMode == 1
                ? (double)audioStartBox.Value : 0;
            plan.AudioScopeEndSeconds = plan.AudioScopeMode == 1
                ? (double)audioEndBox.Value : plan.TargetDurationSeconds;
            plan.AudioFadeInSeconds = Math.Max(0, (double)remixAudioFadeInSeconds);
            plan.AudioFadeOutSeconds = Math.Max(0, (double)remixAudioFadeOutSeconds);
            plan.AudioVolume = remixAudioVolume;
            plan.AudioBalance = remixAudioBalance;
        }

        private bool BuildCustomRenderPlans(
            int count, out List<RemixRenderPlan> plans, out string error)
        {
            plans = new List<RemixRenderPlan>();
            error = string.Empty;
            // One random generator is shared by all plans, so successive plans differ while
            // drawing from the same seed.
            Random random = new Random(
                Environment.TickCount * 397 ^ remixSources.Count ^ count);
            for (int i = 0; i < count; i++)
            {
                RemixRenderPlan plan;
                if (!BuildCustomRenderPlan(i, random, out plan, out error))
                {
                    // Plans are all-or-nothing: one failing plan clears the list so callers never
                    // render a partial batch.
                    plans.Clear();
                    return false;
                }
                plans.Add(plan);
            }
            return true;
        }
    }
}
