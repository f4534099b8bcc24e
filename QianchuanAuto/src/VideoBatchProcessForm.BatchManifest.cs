/*
 * Prepares and runs a video batch for this form. It either resumes an unfinished batch manifest
 * found in the output folder or creates and saves a new one, then runs the queue on a background
 * worker and writes the outcome back into that manifest. StartBatchProcess first checks the tools,
 * templates, queue, output folder and free space, then calls PrepareBatchManifestAsync. It stores
 * the returned manifest and path in activeManifest and activeManifestPath, which the worker call
 * and the final save both use. The remaining classes hold data for remix sources, visual rules,
 * render plans and timeline segments, plus a double-buffered flow panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto {
internal sealed partial class VideoBatchProcessForm : Form {
        /// <summary>
        /// Returns null only when the user picks Cancel on the resume prompt. Returns Resumed true
        /// when an existing manifest is reused, otherwise a freshly saved manifest with Resumed
        /// false.
        /// </summary>
        private async Task<PreparedVideoBatch> PrepareBatchManifestAsync(
            List<VideoBatchItem> queue,
            string outputDirectory,
            VideoBatchMode mode,
            int copies) {
            // Each source gets its full path and an input fingerprint, in queue order.
            // ManifestMatches compares these against an old manifest's sources, so changed input
            // files should stop a resume.
            var sources = queue
                .Select(item => new VideoBatchManifestSource {
                    InputPath = Path.GetFullPath(item.InputPath),
                    Fingerprint = ComputeInputFingerprint(item.InputPath)
                })
                .ToList();
            try {
                // The file pattern matches the names built below for new manifests. Only the 20
                // most recently written manifests are checked, newest first.
                var candidateInfos = Directory.GetFiles(outputDirectory, ".qianchuan-batch-*.json")
                    .Select(path => new FileInfo(path))
                    .OrderByDescending(info => info.LastWriteTimeUtc)
                    .Take(20)
                    .ToList();
                foreach (var candidateInfo in candidateInfos) {
                    var candidate = LoadBatchManifest(candidateInfo.FullName);
                    // Manifests with a different mode, copy count or source set are skipped, and
                    // so are manifests already marked Completed.
                    if (!ManifestMatches(candidate, mode, copies, sources) || candidate.Completed) continue;
                    // Counts only outputs that are marked Completed, verified and hashed, and
                    // whose file still exists. For example, 3 queue items with 2 copies give a
                    // total of 6; if 4 entries pass, the prompt shows 4 / 6.
                    var done = candidate.Entries == null ? 0 : candidate.Entries.Count(entry =>
                        string.Equals(entry.Status, "Completed", StringComparison.OrdinalIgnoreCase) &&
                        entry.Verified &&
                        !string.IsNullOrWhiteSpace(entry.OutputSha256) &&
                        File.Exists(entry.OutputPath));
                    var total = queue.Count * copies;
                    var resume = await InlineWorkspaceFeedback.ConfirmAsync(this,
                        "检测到未完成的批次，已完成 " + done + " / " + total +
                        " 个输出。\n\n选择“是”继续上次批次；选择“否”使用新参数开始；选择“取消”返回。",
                        "恢复视频批处理", MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    // Cancel aborts the whole start. The caller sees null and returns without
                    // running anything.
                    if (resume == DialogResult.Cancel) return null;
                    if (resume == DialogResult.Yes) {
                        // The current fingerprints and output folder overwrite the stored ones,
                        // and a null entry list becomes empty, so the worker gets a usable
                        // manifest.
                        candidate.Sources = sources;
                        candidate.OutputDirectory = outputDirectory;
                        candidate.Entries = candidate.Entries ?? new List<VideoBatchManifestEntry>();
                        return new PreparedVideoBatch {
                            Manifest = candidate,
                            Path = candidateInfo.FullName,
                            Resumed = true
                        };
                    }
                    // Choosing No leaves the loop, so only the newest matching unfinished manifest
                    // is ever offered. A new batch is then created beside it, and the old file is
                    // left in place.
                    break;
                }
            } catch (Exception ex) {
                // Any failure while listing, loading or prompting is only logged, and a new batch
                // is created instead.
                Log("读取批次清单失败，将创建新批次：" + ex.Message);
            }
            // The batch id is the local time in yyyyMMdd-HHmmss form, a dash, and the first 8 hex
            // characters of a new GUID. The GUID part keeps two batches started in the same second
            // apart.
            var batchId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" +
                          Guid.NewGuid().ToString("N").Substring(0, 8);
            // BatchSeed is a separate fresh GUID. Only its first 8 characters are logged when the
            // run starts.
            var manifest = new VideoBatchManifest {
                SchemaVersion = 5,
                BatchId = batchId,
                BatchSeed = Guid.NewGuid().ToString("N"),
                CreatedAt = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                UpdatedAt = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                Mode = (int)mode,
                Copies = copies,
                OutputDirectory = outputDirectory,
                Completed = false,
                Sources = sources,
                Entries = new List<VideoBatchManifestEntry>()
            };
            var manifestPath = Path.Combine(
                outputDirectory,
                ".qianchuan-batch-" + batchId + ".json");
            // The manifest is saved before it is returned, so a write failure reaches the caller's
            // catch, which reports it and does not start the run.
            SaveBatchManifest(manifest, manifestPath);
            return new PreparedVideoBatch {
                Manifest = manifest,
                Path = manifestPath,
                Resumed = false
            };
        }

        /// <summary>
        /// As an async void method, an unhandled exception here could not be caught by any caller.
        /// The outer try sends anything that escapes to BrowserStability.Log.
        /// </summary>
        private async void StartBatchProcess() {
            try {
            // The running flag blocks a second start while a batch is in progress.
            if (running) return;
            ResolveComponents();
            LoadTemplates();
            if (String.IsNullOrWhiteSpace(ffmpegPath) || String.IsNullOrWhiteSpace(ffprobePath)) {
                InlineWorkspaceFeedback.Notice(this, "未找到 ffmpeg.exe 或 ffprobe.exe。\n请确认 Tools\\FFmpeg 运行依赖已部署。", "视频批处理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var mode = GetSelectedMode();
            var copies = GetCopiesCount();
            // SmartAuto mode uses smartTemplates and every other mode uses templates. Both are
            // copied with ToList, so the worker gets snapshots rather than the live collections.
            var batchTemplates = (mode == VideoBatchMode.SmartAuto ? smartTemplates : templates).ToList();
            var legacyFusionTemplates = templates.ToList();
            if (mode == VideoBatchMode.SmartAuto && batchTemplates.Count == 0) {
                InlineWorkspaceFeedback.Notice(this, "智能处理参数库为空，请检查 xiaoxiong-v3-template.json，或在高级设置中切换处理方案。", "视频批处理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (mode == VideoBatchMode.LegacyTemplate && batchTemplates.Count == 0) {
                InlineWorkspaceFeedback.Notice(this, "旧版模板库为空，请检查 template.json，或切换到其他处理方案。", "视频批处理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (items.Count == 0) {
                InlineWorkspaceFeedback.Notice(this, "请先导入至少一个视频。", "视频批处理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var outputDirectory = (outputBox.Text ?? String.Empty).Trim();
            if (String.IsNullOrWhiteSpace(outputDirectory)) {
                InlineWorkspaceFeedback.Notice(this, "请选择输出目录。", "视频批处理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try {
                Directory.CreateDirectory(outputDirectory);
            } catch (Exception ex) {
                InlineWorkspaceFeedback.Notice(this, "无法创建输出目录：\n" + ex.Message, "视频批处理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string spaceReport;
            // Free space is checked for the requested copy count before any manifest file is
            // written.
            if (!HasEnoughOutputSpace(outputDirectory, copies, out spaceReport)) {
                InlineWorkspaceFeedback.Notice(this, "输出目录空间不足。\n\n" + spaceReport + "\n\n请减少副本数或更换输出目录。", "视频批处理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The snapshot fixes which items belong to this batch, even if the items list changes
            // while the run is in progress.
            var queue = items.ToList();
            PreparedVideoBatch preparedBatch;
            try {
                preparedBatch = await PrepareBatchManifestAsync(queue, outputDirectory, mode, copies);
                // Stops quietly if the user cancelled the resume prompt or the form was closed
                // while the prompt was awaited.
                if (preparedBatch == null || IsDisposed || Disposing) return;
                activeManifest = preparedBatch.Manifest;
                activeManifestPath = preparedBatch.Path;
            } catch (Exception ex) {
                InlineWorkspaceFeedback.Notice(this, "无法创建批次清单：\n" + ex.Message, "视频批处理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            bool resumedBatch = preparedBatch.Resumed;
            // Refreshes are suppressed while every item is reset. The finally block turns them
            // back on even if a property setter throws.
            suppressWorkflowRefresh = true;
            try {
                foreach (var item in queue) {
                    item.PlanName = GetModeDisplayName(mode);
                    // Items whose width is already known wait for processing; the rest still need
                    // probing first.
                    item.Status = item.Width > 0 ? "等待处理" : "等待探测";
                    item.ProgressText = "0%";
                    item.OutputName = "-";
                    item.OutputPath = String.Empty;
                }
            } finally {
                suppressWorkflowRefresh = false;
            }
            // Flags left over from an earlier run are cleared before running is set, so an old
            // cancel, skip or pause does not carry into this batch.
            cancelRequested = false;
            skipRequested = false;
            paused = false;
            running = true;
            workflowActiveStep = 4;
            workflowOutcomeText = String.Empty;
            SetRunningUi(true);
            ResetProgressUi();
            batchStatusLabel.Text = "本批次进度 · 处理中";
            RefreshWorkflowSummary();
            RefreshQueueStats();
            var outputCount = queue.Count * copies;
            Log("开始批处理：" + queue.Count + " 个素材 × " + copies + " 个副本 = " + outputCount + " 个输出 · 方案：" + GetModeDisplayName(mode) + "。");
            // Math.Min guards against seeds shorter than 8 characters.
            string seedShort = activeManifest.BatchSeed.Substring(0, Math.Min(8, activeManifest.BatchSeed.Length));
            Log((resumedBatch ? "继续批次：" : "新建批次：") + activeManifest.BatchId + " · 参数种子 " + seedShort + "。");
            // result stays null if the worker throws. From the log below, index 0 is successes, 1
            // is failures and 2 is skips.
            int[] result = null;
            try {
                // The worker runs on the thread pool and receives the manifest and its path
                // explicitly.
                result = await Task.Run(() => RunBatchWorker(queue, batchTemplates, legacyFusionTemplates, outputDirectory, mode, copies, activeManifest, activeManifestPath));
            } catch (Exception ex) {
                workflowOutcomeText = "异常结束 · 请查看日志";
                Log("批处理异常：" + ex.Message);
                if (!IsDisposed && !Disposing)
                    InlineWorkspaceFeedback.Notice(this, ex.Message, "视频批处理", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                // Resets the running state and the UI whether the worker finished or threw.
                running = false;
                if (!IsDisposed && !Disposing)
                    SetRunningUi(false);
            }
            if (activeManifest != null) {
                // Completed requires no cancel, a returned result, zero failures and zero skips.
                // For example, a result of {5, 0, 1} leaves Completed false, so a later run with
                // the same inputs is offered a resume. Completed manifests are skipped by the scan
                // in PrepareBatchManifestAsync.
                activeManifest.Completed = !cancelRequested && result != null && result[1] == 0 && result[2] == 0;
                TrySaveBatchManifest(activeManifest, activeManifestPath);
                TryWritePublicBatchReport(activeManifest);
            }
            // The manifest and report are saved before this check, so progress is kept even when
            // the form has already closed.
            if (IsDisposed || Disposing) return;
            if (cancelRequested) {
                batchStatusLabel.Text = "本批次进度 · 已取消";
                workflowOutcomeText = "已取消 · 可重新开始";
                Log("批处理已取消。");
            } else if (result != null) {
                var fullyOk = result[1] == 0 && result[2] == 0;
                batchStatusLabel.Text = fullyOk ? "本批次进度 · 已完成" : "本批次进度 · 部分完成";
                workflowOutcomeText = fullyOk ? ("全部完成 · " + result[0] + " 个输出") : ("完成 " + result[0] + " · 跳过 " + result[2] + " · 失败 " + result[1]);
                totalProgress.Value = 100;
                totalPercentLabel.Text = "100%";
                Log("批处理结束：成功 " + result[0] + "，跳过 " + result[2] + "，失败 " + result[1] + "。");
            }
            RefreshWorkflowSummary();
            RefreshQueueStats();
            } catch (Exception ex) {
                BrowserStability.Log("event-boundary", ex);
            }
        }
    }
internal sealed class RemixSourceItem : IDisposable {
        /// <summary>
        /// Chains to the public constructor, then replaces its generated Id with the given one.
        /// </summary>
        internal RemixSourceItem(string path, string id) : this(path) {
            Id = id;
        }

        internal string DraftIdentity { get; set; }
        internal bool? EmbeddedBlackBars { get; set; }

        public RemixSourceItem(string path) {
            Id = Guid.NewGuid().ToString("N");
            Path = path ?? String.Empty;
            // A null path gives empty Path and FileName values instead of null.
            FileName = System.IO.Path.GetFileName(path ?? String.Empty);
            Status = "等待分析";
        }

        public string Id { get; private set; }
        public string Label { get; set; }
        public string Path { get; private set; }
        public string FileName { get; private set; }
        public double DurationSeconds { get; set; }
        public int VideoWidth { get; set; }
        public int VideoHeight { get; set; }
        public bool HasAudio { get; set; }
        public string Status { get; set; }
        public Image Thumbnail { get; set; }
        public string ThumbnailDataUrl { get; set; }

        public void Dispose() {
            // Errors from disposing the thumbnail are logged and ignored. The image and data URL
            // are then cleared, so a second call only resets them again.
            if (Thumbnail != null) { try { Thumbnail.Dispose(); } catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:119404 RemixSourceItem.Dispose"); } }
            Thumbnail = null;
            ThumbnailDataUrl = String.Empty;
        }
    }
/// <summary>
/// ToString returns Text, or an empty string when it is null, so a list control that shows items
/// through ToString displays Text.
/// </summary>
internal sealed class RemixSourceOption {
        public string Id { get; set; }
        public string Text { get; set; }

        public override string ToString() {
            return Text ?? String.Empty;
        }
    }
internal sealed class RemixVisualRule {
        /// <summary>
        /// Keeps the given id in place of the GUID that the parameterless constructor assigns.
        /// </summary>
        internal RemixVisualRule(string id) : this() {
            Id = id;
        }

        /// <summary>
        /// Defaults: a 2 to 3 second length range, a 0 to 3 second window and a 2 second duration,
        /// with an empty source list.
        /// </summary>
        public RemixVisualRule() {
            Id = Guid.NewGuid().ToString("N");
            SourceIds = new List<string>();
            MinimumSeconds = 2.0;
            MaximumSeconds = 3.0;
            StartSeconds = 0.0;
            EndSeconds = 3.0;
            DurationSeconds = 2.0;
        }

        public string Id { get; private set; }
        public RemixVisualRuleKind Kind { get; set; }
        public List<string> SourceIds { get; private set; }
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public double MinimumSeconds { get; set; }
        public double MaximumSeconds { get; set; }
        public double DurationSeconds { get; set; }
        public bool AutoSource { get; set; }

        /// <summary>
        /// The copy gets a new Id from the parameterless constructor rather than the original's Id.
        /// </summary>
        public RemixVisualRule Clone() {
            var copy = new RemixVisualRule {
                Kind = Kind,
                StartSeconds = StartSeconds,
                EndSeconds = EndSeconds,
                MinimumSeconds = MinimumSeconds,
                MaximumSeconds = MaximumSeconds,
                DurationSeconds = DurationSeconds,
                AutoSource = AutoSource
            };
            // Source ids go into the copy's own list, so editing the clone's list does not change
            // the original.
            copy.SourceIds.AddRange(SourceIds);
            return copy;
        }
    }
internal sealed class RemixRenderSegment {
        public string ContentKey { get; set; }
        public string SourcePath { get; set; }
        public string SourceLabel { get; set; }
        public double StartSeconds { get; set; }
        public double DurationSeconds { get; set; }
    }
internal sealed class RemixRenderPlan {
        /// <summary>
        /// AudioVolume starts at 1.0. The other numeric settings start at zero, the flags at false
        /// and the strings at null.
        /// </summary>
        public RemixRenderPlan() {
            Segments = new List<RemixRenderSegment>();
            AudioVolume = 1.0;
        }

        public List<RemixRenderSegment> Segments { get; private set; }
        public double TargetDurationSeconds { get; set; }
        public bool MuteAudio { get; set; }
        public string AudioSourcePath { get; set; }
        public string AudioLabel { get; set; }
        public int AudioScopeMode { get; set; }
        public int AudioLengthMode { get; set; }
        public double AudioScopeStartSeconds { get; set; }
        public double AudioScopeEndSeconds { get; set; }
        public double AudioFadeInSeconds { get; set; }
        public double AudioFadeOutSeconds { get; set; }
        public double AudioVolume { get; set; }
        public double AudioSourceOffsetSeconds { get; set; }
        public bool AudioBalance { get; set; }
    }
internal sealed class RemixTimelineSegment {
        public string Label { get; set; }
        public double DurationSeconds { get; set; }
        public int ColorIndex { get; set; }
    }
internal sealed class BufferedFlowLayoutPanel : FlowLayoutPanel {
        public BufferedFlowLayoutPanel() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            // Optimized double buffering with all painting in WM_PAINT reduces flicker, and
            // ResizeRedraw repaints the whole panel when it is resized.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            UpdateStyles();
        }
    }
}
