using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// The native batch form's helpers that the other pieces call: buttons and columns, queue
    /// commands, summaries, progress and log panels, templates, manifests and the batch worker.
    /// </summary>
    internal sealed partial class VideoBatchProcessForm : Form
    {
        static readonly string[] ModeNames = { "智能处理", "清晰轻扰动", "纯净标准化", "旧版模板", "原创溯源" };

        RoundedButton CreateButton(string text, bool primary)
        {
            var button = new RoundedButton { Text = text, Dock = DockStyle.Fill, Margin = new Padding(4, 10, 4, 10), Radius = 8, Font = AppTheme.Font(9.6f, FontStyle.Regular) };
            AppTheme.StyleButton(button, primary);
            return button;
        }

        static void StyleToolbarSecondaryButton(RoundedButton button)
        {
            button.BackColor = AppTheme.Panel; button.ForeColor = AppTheme.Primary; button.BorderColor = Color.FromArgb(151, 187, 249);
            button.HoverBackColor = Color.FromArgb(239, 246, 255); button.DownBackColor = Color.FromArgb(226, 239, 255);
        }

        static int BatchButtonColumnWidth(RoundedButton button, int minimum)
        {
            Size text = TextRenderer.MeasureText(button.Text ?? string.Empty, button.Font);
            return Math.Max(minimum, text.Width + button.Padding.Horizontal + button.Margin.Horizontal + 32);
        }

        static int BatchLabelColumnWidth(Label label, string text, int minimum)
        {
            return Math.Max(minimum, TextRenderer.MeasureText(text ?? string.Empty, label.Font).Width + label.Padding.Horizontal + 12);
        }

        static void ApplyBatchButtonMinimumWidth(RoundedButton button, int width)
        {
            button.MinimumSize = new Size(Math.Max(0, width - button.Margin.Horizontal), 0);
        }

        void AddGridColumn(string header, string property, int width, float fillWeight)
        {
            queueGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = property, HeaderText = header, DataPropertyName = property, MinimumWidth = Math.Min(width, 60), Width = width, FillWeight = fillWeight, SortMode = DataGridViewColumnSortMode.NotSortable });
        }

        Control BuildProgressPanel()
        {
            var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8), Padding = new Padding(14, 6, 14, 6), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = 12, Shadow = false };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 8, RowCount = 1, Margin = new Padding(0) };
            foreach (float w in new[] { 56f, 26f, 18f, 5f, 26f, 5f, 0f, 0f }) layout.ColumnStyles.Add(w > 0 ? new ColumnStyle(SizeType.Percent, w) : new ColumnStyle(SizeType.Absolute, 96));
            layout.ColumnStyles[0] = new ColumnStyle(SizeType.Absolute, 56);
            currentThumbnailBox = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = AppTheme.PanelSoft, Margin = new Padding(0, 2, 8, 2) };
            currentTaskLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Text, Font = AppTheme.Font(9.2f, FontStyle.Bold), AutoEllipsis = true };
            batchStatusLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted, Font = AppTheme.Font(8.8f, FontStyle.Regular), AutoEllipsis = true };
            currentProgress = new BatchProgressBar { Dock = DockStyle.Fill, Margin = new Padding(4, 0, 4, 0) };
            totalProgress = new BatchProgressBar { Dock = DockStyle.Fill, Margin = new Padding(4, 0, 4, 0) };
            currentPercentLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted };
            totalPercentLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted };
            var taskColumn = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = new Padding(0), BackColor = AppTheme.Panel };
            taskColumn.Controls.Add(currentTaskLabel, 0, 0); taskColumn.Controls.Add(currentProgress, 0, 1);
            var totalColumn = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = new Padding(0), BackColor = AppTheme.Panel };
            totalColumn.Controls.Add(batchStatusLabel, 0, 0); totalColumn.Controls.Add(totalProgress, 0, 1);
            skipButton = CreateButton("跳过", false); skipButton.BatchGlyph = BatchGlyphKind.Skip; skipButton.Click += delegate { RequestSkipCurrent(); };
            pauseButton = CreateButton("暂停", false); pauseButton.BatchGlyph = BatchGlyphKind.Pause; pauseButton.Click += delegate { TogglePause(); };
            cancelButton = CreateButton("取消", false); cancelButton.BatchGlyph = BatchGlyphKind.Cancel; cancelButton.Click += delegate { RequestCancel(true); };
            foreach (RoundedButton b in new[] { skipButton, pauseButton, cancelButton }) { StyleToolbarSecondaryButton(b); b.Enabled = false; b.Margin = new Padding(4, 4, 0, 4); }
            layout.Controls.Add(currentThumbnailBox, 0, 0); layout.Controls.Add(taskColumn, 1, 0); layout.Controls.Add(currentPercentLabel, 2, 0);
            layout.Controls.Add(totalColumn, 4, 0); layout.Controls.Add(totalPercentLabel, 5, 0);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0), BackColor = AppTheme.Panel, WrapContents = false };
            foreach (RoundedButton b in new[] { cancelButton, pauseButton, skipButton }) { b.Dock = DockStyle.None; b.Size = new Size(84, 34); buttons.Controls.Add(b); }
            layout.ColumnStyles[6] = new ColumnStyle(SizeType.Absolute, 280); layout.ColumnStyles[7] = new ColumnStyle(SizeType.Absolute, 0);
            layout.Controls.Add(buttons, 6, 0);
            card.Controls.Add(layout);
            currentTaskLabel.Text = "当前任务 · 等待开始"; batchStatusLabel.Text = "本批次进度 · 就绪"; currentPercentLabel.Text = totalPercentLabel.Text = "0%";
            return card;
        }

        Control BuildLogPanel()
        {
            var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(14, 4, 14, 4), BackColor = AppTheme.Panel, BorderColor = AppTheme.Line, Radius = 12, Shadow = false };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Panel, ColumnCount = 3, RowCount = 2, Margin = new Padding(0) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            logTimeLabel = new Label { Text = "--:--:--", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Muted };
            logSummaryLabel = new Label { Text = "等待任务开始", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = AppTheme.Text, AutoEllipsis = true };
            logToggleButton = CreateButton("展开日志", false); StyleToolbarSecondaryButton(logToggleButton); logToggleButton.Margin = new Padding(4, 3, 0, 3);
            logBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = AppTheme.Panel, Font = AppTheme.Font(8.8f, FontStyle.Regular) };
            logDetailsHost = new Panel { Dock = DockStyle.Fill, Visible = false, Margin = new Padding(0) };
            logDetailsHost.Controls.Add(logBox);
            logToggleButton.Click += delegate
            {
                logExpanded = !logExpanded; logDetailsHost.Visible = logExpanded;
                logToggleButton.Text = logExpanded ? "收起日志" : "展开日志";
                ApplyResponsiveBatchLayout();
            };
            layout.Controls.Add(logTimeLabel, 0, 0); layout.Controls.Add(logSummaryLabel, 1, 0); layout.Controls.Add(logToggleButton, 2, 0);
            layout.Controls.Add(logDetailsHost, 0, 1); layout.SetColumnSpan(logDetailsHost, 3);
            card.Controls.Add(layout);
            return card;
        }

        void OnBatchItemsChanged(object sender, ListChangedEventArgs e)
        {
            if (suppressWorkflowRefresh) return;
            if (e.ListChangedType == ListChangedType.ItemAdded || e.ListChangedType == ListChangedType.ItemDeleted || e.ListChangedType == ListChangedType.Reset)
            {
                if (!running) workflowActiveStep = items.Count > 0 ? 2 : 1;
                RefreshWorkflowSummary();
            }
            RefreshQueueStats();
            if (e.ListChangedType != ListChangedType.ItemChanged || (e.PropertyDescriptor != null && e.PropertyDescriptor.Name == "Status")) ApplyQueueFilter();
        }

        VideoBatchMode GetSelectedMode() { return (VideoBatchMode)Math.Max(0, Math.Min(4, processingModeBox == null ? 0 : processingModeBox.SelectedIndex)); }

        static string GetModeDisplayName(VideoBatchMode mode) { return ModeNames[Math.Max(0, Math.Min(ModeNames.Length - 1, (int)mode))]; }

        int GetCopiesCount() { return copiesBox == null ? 1 : Math.Max(1, Math.Min(VideoBatchLimits.MaxCopies, decimal.ToInt32(copiesBox.Value))); }

        string GetProcessingPlanSummary()
        {
            VideoBatchMode mode = GetSelectedMode();
            string detail = mode == VideoBatchMode.SmartAuto ? "每个副本独立参数" : mode == VideoBatchMode.LegacyTemplate ? templates.Count + "组模板 · 按顺序循环" : mode == VideoBatchMode.Provenance ? "写入溯源编号" : "统一参数";
            return GetModeDisplayName(mode) + " · " + detail + " · " + GetCopiesCount() + " 个副本";
        }

        string GetOutputWorkflowSummary()
        {
            string path = outputBox == null ? string.Empty : (outputBox.Text ?? string.Empty).Trim();
            if (path == cachedOutputWorkflowPath && cachedOutputWorkflowSummary.Length > 0) return cachedOutputWorkflowSummary;
            string summary;
            if (string.IsNullOrWhiteSpace(path)) summary = "请选择输出目录";
            else
            {
                string report;
                try { summary = (Directory.Exists(path) ? "输出目录可用" : "输出目录将自动创建") + (HasEnoughOutputSpace(path, GetCopiesCount(), out report) ? "" : " · 空间不足") + " · " + report; }
                catch (Exception ex) { summary = "无法检查输出目录：" + ex.Message; }
            }
            cachedOutputWorkflowPath = path; cachedOutputWorkflowSummary = summary;
            return summary;
        }

        void RefreshWorkflowSummary()
        {
            if (suppressWorkflowRefresh || importStepSummaryLabel == null) return;
            importStepSummaryLabel.Text = items.Count == 0 ? "尚未添加视频" : "已添加 " + items.Count + " 个视频";
            if (templateStepSummaryLabel != null) templateStepSummaryLabel.Text = GetProcessingPlanSummary();
            if (outputStepSummaryLabel != null) outputStepSummaryLabel.Text = GetOutputWorkflowSummary();
            if (processStepSummaryLabel != null && !running) processStepSummaryLabel.Text = workflowOutcomeText.Length > 0 ? workflowOutcomeText : items.Count == 0 ? "等待添加处理任务" : "共 " + items.Count * GetCopiesCount() + " 个输出 · 等待开始";
        }

        void RefreshQueueStats()
        {
            if (queueStatsLabel == null) return;
            Func<string, bool> has = text => text.IndexOf("失败", StringComparison.Ordinal) >= 0 || text.IndexOf("取消", StringComparison.Ordinal) >= 0;
            int processing = items.Count(x => (x.Status ?? "").StartsWith("处理中", StringComparison.Ordinal));
            int completed = items.Count(x => (x.Status ?? "").StartsWith("已完成", StringComparison.Ordinal));
            int failed = items.Count(x => has(x.Status ?? ""));
            int pending = Math.Max(0, items.Count - processing - completed - failed);
            queueStatsLabel.Text = "共 " + items.Count + " 个任务";
            pendingMetricValueLabel.Text = pending.ToString(CultureInfo.InvariantCulture);
            processingMetricValueLabel.Text = processing.ToString(CultureInfo.InvariantCulture);
            completedMetricValueLabel.Text = completed.ToString(CultureInfo.InvariantCulture);
            failedMetricValueLabel.Text = failed.ToString(CultureInfo.InvariantCulture);
        }

        void RefreshComponentStatus()
        {
            if (componentStatusLabel == null) return;
            bool tools = !string.IsNullOrWhiteSpace(ffmpegPath) && !string.IsNullOrWhiteSpace(ffprobePath);
            VideoBatchMode mode = GetSelectedMode();
            bool library = mode != VideoBatchMode.LegacyTemplate || templates.Count > 0;
            componentStatusLabel.Text = !tools ? "●  未找到 FFmpeg 组件" : !library ? "●  模板库为空" : "●  FFmpeg 已就绪";
            componentStatusLabel.ForeColor = tools && library ? Color.FromArgb(31, 154, 91) : Color.FromArgb(220, 61, 61);
        }

        /// <summary>ffmpeg and ffprobe come from the program's Tools\FFmpeg folder, as on the other video pages.</summary>
        void ResolveComponents()
        {
            string tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "FFmpeg");
            ffmpegPath = File.Exists(Path.Combine(tools, "ffmpeg.exe")) ? Path.Combine(tools, "ffmpeg.exe") : string.Empty;
            ffprobePath = File.Exists(Path.Combine(tools, "ffprobe.exe")) ? Path.Combine(tools, "ffprobe.exe") : string.Empty;
            RefreshComponentStatus();
        }

        /// <summary>template.json holds the legacy parameter sets, xiaoxiong-v3-template.json the smart library; both are {"templates":[...]}.</summary>
        void LoadTemplates()
        {
            templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template.json");
            smartTemplatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xiaoxiong-v3-template.json");
            ReadTemplates(templatePath, templates);
            ReadTemplates(smartTemplatePath, smartTemplates);
            RefreshComponentStatus();
        }

        void ReadTemplates(string path, List<VideoBatchTemplate> target)
        {
            target.Clear();
            try
            {
                if (!File.Exists(path)) return;
                var root = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                object list;
                if (root == null || !root.TryGetValue("templates", out list) || !(list is object[])) return;
                int index = 0;
                foreach (Dictionary<string, object> d in ((object[])list).OfType<Dictionary<string, object>>())
                {
                    index++;
                    target.Add(new VideoBatchTemplate
                    {
                        Id = ReadInt(d, "id", index), Name = ReadString(d, "name", "模板" + index), Description = ReadString(d, "description", string.Empty),
                        Scale = ReadDouble(d, "scale", 1), OffsetX = ReadInt(d, "offsetX", 0), OffsetY = ReadInt(d, "offsetY", 0),
                        Brightness = ReadDouble(d, "brightness", 0), Contrast = ReadDouble(d, "contrast", 1), FpsTarget = ReadDouble(d, "fps", 30),
                        AudioVolume = ReadDouble(d, "volume", 1), AudioSampleRate = ReadInt(d, "sampleRate", 44100), Gop = ReadInt(d, "gop", 60)
                    });
                }
            }
            catch (Exception ex) { Log("模板读取失败：" + Path.GetFileName(path) + " · " + ex.Message); }
        }

        void StartBatch(object sender, EventArgs e) { StartBatchProcess(); }

        void PickVideos()
        {
            if (running) return;
            using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "视频文件|*.mp4;*.mov;*.mkv;*.avi;*.m4v;*.webm;*.ts;*.flv;*.wmv|所有文件|*.*" })
                if (dialog.ShowDialog(this) == DialogResult.OK) AddFiles(dialog.FileNames);
        }

        void PickVideoFolder()
        {
            if (running) return;
            using (var dialog = new FolderBrowserDialog { Description = "选择视频文件夹" })
                if (dialog.ShowDialog(this) == DialogResult.OK) AddFiles(new[] { dialog.SelectedPath });
        }

        void PickOutputFolder()
        {
            if (running) return;
            using (var dialog = new FolderBrowserDialog { Description = "选择输出目录", SelectedPath = outputBox.Text })
                if (dialog.ShowDialog(this) == DialogResult.OK) outputBox.Text = dialog.SelectedPath;
        }

        void OpenOutputFolder()
        {
            string path = (outputBox.Text ?? string.Empty).Trim();
            if (!Directory.Exists(path)) { InlineWorkspaceFeedback.Notice(this, "输出目录还不存在。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; }
            try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
            catch (Exception ex) { InlineWorkspaceFeedback.Notice(this, "无法打开输出目录：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); }
        }

        void RemoveSelected()
        {
            if (running) return;
            foreach (VideoBatchItem item in items.Where(x => x.IsSelected).ToList()) { if (item.Thumbnail != null) item.Thumbnail.Dispose(); items.Remove(item); }
            RefreshWorkflowSummary(); RefreshQueueStats();
        }

        void ClearQueue()
        {
            if (running) return;
            foreach (VideoBatchItem item in items) if (item.Thumbnail != null) item.Thumbnail.Dispose();
            items.Clear();
            RefreshWorkflowSummary(); RefreshQueueStats();
        }

        /// <summary>Files and folders (their top-level videos) join the queue once each, up to 1000 entries.</summary>
        void AddFiles(string[] paths)
        {
            if (paths == null || running) return;
            var files = paths.SelectMany(p => Directory.Exists(p) ? Directory.GetFiles(p) : new[] { p }).Where(p => File.Exists(p) && IsVideo(p));
            int added = 0;
            foreach (string file in files)
            {
                string full = Path.GetFullPath(file);
                if (items.Count >= 1000 || items.Any(x => string.Equals(x.InputPath, full, StringComparison.OrdinalIgnoreCase))) continue;
                items.Add(new VideoBatchItem { InputPath = full, PlanName = GetModeDisplayName(GetSelectedMode()), Status = "就绪" });
                added++;
            }
            Log("已添加 " + added + " 个视频。");
            RefreshWorkflowSummary(); RefreshQueueStats();
        }

        /// <summary>Size, write time and the first and last MiB of the file: a renamed or edited input gives another fingerprint.</summary>
        static string ComputeInputFingerprint(string path)
        {
            var info = new FileInfo(path);
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create())
            {
                byte[] head = new byte[(int)Math.Min(1 << 20, info.Length)];
                int read = stream.Read(head, 0, head.Length);
                byte[] tail = new byte[(int)Math.Min(1 << 20, Math.Max(0, info.Length - read))];
                if (tail.Length > 0) { stream.Seek(-tail.Length, SeekOrigin.End); stream.Read(tail, 0, tail.Length); }
                byte[] meta = Encoding.UTF8.GetBytes(info.Length.ToString(CultureInfo.InvariantCulture) + "|" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
                sha.TransformBlock(meta, 0, meta.Length, null, 0); sha.TransformBlock(head, 0, read, null, 0); sha.TransformFinalBlock(tail, 0, tail.Length);
                return BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        static bool HasEnoughOutputSpace(string directory, int copies, out string report)
        {
            string root = Path.GetPathRoot(Path.GetFullPath(directory));
            long free = new DriveInfo(root).AvailableFreeSpace;
            report = "可用空间 " + (free / 1073741824d).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            return free > 512L * 1024 * 1024;
        }

        static VideoBatchManifest LoadBatchManifest(string path)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<VideoBatchManifest>(File.ReadAllText(path, Encoding.UTF8));
        }

        static void SaveBatchManifest(VideoBatchManifest manifest, string path)
        {
            manifest.UpdatedAt = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
            string temp = path + ".tmp";
            File.WriteAllText(temp, new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(manifest), Encoding.UTF8);
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }

        void TrySaveBatchManifest(VideoBatchManifest manifest, string path)
        {
            try { lock (manifest) SaveBatchManifest(manifest, path); }
            catch (Exception ex) { Log("批次清单保存失败：" + ex.Message); }
        }

        static bool ManifestMatches(VideoBatchManifest manifest, VideoBatchMode mode, int copies, List<VideoBatchManifestSource> sources)
        {
            if (manifest == null || manifest.Mode != (int)mode || manifest.Copies != copies || manifest.Sources == null || manifest.Sources.Count != sources.Count) return false;
            for (int i = 0; i < sources.Count; i++)
                if (!string.Equals(manifest.Sources[i].InputPath, sources[i].InputPath, StringComparison.OrdinalIgnoreCase) || manifest.Sources[i].Fingerprint != sources[i].Fingerprint) return false;
            return true;
        }

        /// <summary>The visible report next to the outputs: one line per output with its SHA-256.</summary>
        void TryWritePublicBatchReport(VideoBatchManifest manifest)
        {
            try
            {
                var lines = new List<string> { "批次\t" + manifest.BatchId, "方案\t" + GetModeDisplayName((VideoBatchMode)manifest.Mode), "源文件\t副本\t状态\t输出\tSHA-256" };
                lines.AddRange(manifest.Entries.Select(x => x.InputPath + "\t" + (x.CopyIndex + 1) + "\t" + x.Status + "\t" + x.OutputPath + "\t" + x.OutputSha256));
                File.WriteAllLines(Path.Combine(manifest.OutputDirectory, "批处理报告_" + manifest.BatchId + ".txt"), lines, Encoding.UTF8);
            }
            catch (Exception ex) { Log("批处理报告写入失败：" + ex.Message); }
        }

        /// <summary>
        /// Runs every item × copy on this worker thread. Verified outputs of a resumed manifest are
        /// kept; returns { completed, failed, skipped }.
        /// </summary>
        int[] RunBatchWorker(List<VideoBatchItem> queue, List<VideoBatchTemplate> batchTemplates, List<VideoBatchTemplate> legacyFusionTemplates, string outputDirectory, VideoBatchMode mode, int copies, VideoBatchManifest manifest, string manifestPath)
        {
            int completed = 0, failed = 0, skipped = 0;
            VideoBatchEncoder encoder = VideoBatchEncoding.Detect(ffmpegPath, () => cancelRequested);
            Log("编码器：" + encoder.DisplayName);
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var usedKeys = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < queue.Count && !cancelRequested; index++)
            {
                VideoBatchItem item = queue[index];
                string fingerprint = manifest.Sources[index].Fingerprint;
                try
                {
                    if (item.Width <= 0)
                    {
                        BatchStudioMedia probe = BatchStudioEngine.Probe(ffprobePath, item.InputPath, CancellationToken.None);
                        int[] size = BatchStudioEngine.Dimensions(probe, "source");
                        Action apply = delegate { item.Width = size[0]; item.Height = size[1]; item.DurationSeconds = probe.Duration; item.Fps = probe.Fps; item.HasAudio = probe.HasAudio; };
                        if (InvokeRequired) Invoke(apply); else apply();
                    }
                }
                catch (Exception ex) { failed += copies; SetItemResult(item, "失败 · 无法读取视频", 0, null); Log("读取失败：" + item.FileName + " · " + ex.Message); continue; }
                OnUi(delegate { item.Status = "处理中"; });
                int itemOk = 0, itemSkipped = 0; string lastOutput = null;
                for (int copy = 0; copy < copies && !cancelRequested; copy++)
                {
                    VideoBatchManifestEntry done;
                    lock (manifest) done = manifest.Entries.FirstOrDefault(x => x.CopyIndex == copy && x.Fingerprint == fingerprint && IsVerifiedCompletedEntry(x));
                    if (done != null) { itemOk++; completed++; lastOutput = done.OutputPath; continue; }
                    VideoBatchTemplate template = null; string parameterFingerprint = string.Empty;
                    if (mode == VideoBatchMode.SmartAuto)
                        template = BuildSmartTemplateForCopy(copy, fingerprint, manifest.BatchSeed, item.Width, item.Height, item.HasAudio, SelectLegacyTemplateForSmart(legacyFusionTemplates, fingerprint, manifest.BatchSeed, copy), usedKeys, out parameterFingerprint);
                    else if (mode == VideoBatchMode.LegacyTemplate) template = batchTemplates[copy % batchTemplates.Count];
                    string output;
                    lock (reserved) output = BuildUniqueOutputPath(outputDirectory, item, template, mode, copy, copies, reserved);
                    string provenanceId = mode == VideoBatchMode.Provenance ? ComputeSha256Hex(fingerprint + "|" + manifest.BatchSeed + "|" + copy).Substring(0, 24) : null;
                    int gop = template != null ? template.Gop : 60;
                    skipRequested = false;
                    SetItemOutputName(item, Path.GetFileName(output));
                    bool ok = RunOne(item, template, output, index, queue.Count, copy, copies, mode, gop, provenanceId, ref encoder);
                    var entry = new VideoBatchManifestEntry { InputPath = item.InputPath, Fingerprint = fingerprint, CopyIndex = copy, OutputPath = output, TemplateId = template == null ? 0 : template.Id, ParameterFingerprint = parameterFingerprint, FinishedAt = DateTime.Now.ToString("o", CultureInfo.InvariantCulture) };
                    if (ok)
                    {
                        entry.OutputSha256 = ComputeFileSha256(output); entry.Verified = entry.OutputSha256.Length == 64; entry.Status = "Completed";
                        itemOk++; completed++; lastOutput = output;
                    }
                    else
                    {
                        TryDeletePartial(output);
                        if (skipRequested) { entry.Status = "Skipped"; itemSkipped++; skipped++; skipRequested = false; SetSkipButtonEnabled(true); }
                        else if (cancelRequested) entry.Status = "Cancelled";
                        else { entry.Status = "Failed"; failed++; }
                    }
                    lock (manifest) { manifest.Entries.RemoveAll(x => x.CopyIndex == copy && x.Fingerprint == fingerprint); manifest.Entries.Add(entry); }
                    TrySaveBatchManifest(manifest, manifestPath);
                }
                string status = cancelRequested ? "已取消" : itemOk == copies ? "已完成" : itemSkipped > 0 && itemOk + itemSkipped == copies ? "已跳过" : itemOk > 0 ? "部分失败" : "失败";
                SetItemResult(item, status, itemOk == copies ? 100 : (int)Math.Round(itemOk * 100d / copies), lastOutput);
                if (copies > 1 && lastOutput != null) SetItemOutputName(item, itemOk + " 个输出");
            }
            return new[] { completed, failed, skipped };
        }

        static string ComputeFileSha256(string path)
        {
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
