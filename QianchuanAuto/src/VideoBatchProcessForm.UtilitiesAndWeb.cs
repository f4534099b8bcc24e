/*
 * Helpers and web bridge for the video batch form. Static helpers clean up file names, spot video
 * files by extension, compare aspect ratios exactly, round sizes to even numbers, parse frame
 * rates, format durations and numbers with the invariant culture, and read loosely typed
 * dictionary values with fallbacks. BuildWebState turns the queue, counters, control texts and the
 * end of the log into nested dictionaries for a web front end. ExecuteWebCommandAsync maps command
 * names back to form actions, then refreshes the workflow summary and queue stats. OnUi and Log
 * move work onto the UI thread, and the manifest helpers check past output before a batch resumes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.Serialization.Json;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Serialization;



namespace QianchuanAuto
{
    internal sealed partial class VideoBatchProcessForm : Form
    {
        private static string SafeFileName(string value)
        {
            // Null or blank input becomes "video". Each invalid file-name character is replaced
            // with '_', so "a:b?.mp4" becomes "a_b_.mp4".
            value = string.IsNullOrWhiteSpace(value) ? "video" : value.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '_');
            return value;
        }

        private static bool IsVideo(string path)
        {
            // Lower-casing makes the match case-insensitive, so "clip.MP4" counts as a video. A
            // path with no extension gives an empty string and returns false.
            var extension = Path.GetExtension(path).ToLowerInvariant();
            return extension == ".mp4" || extension == ".mov" || extension == ".mkv" || extension == ".avi"
                || extension == ".m4v" || extension == ".webm" || extension == ".ts" || extension == ".flv" || extension == ".wmv";
        }

        private static bool IsExactBatchAspectRatio(string value, int numerator, int denominator)
        {
            // Accepts only "W:H" text with two positive integers. Surrounding spaces on each
            // number are allowed by NumberStyles.Integer.
            var parts = (value ?? string.Empty).Split(':');
            int width, height;
            // Compares by cross-multiplying instead of dividing, and the long casts keep large
            // sizes from overflowing. For "1080:1920" against 9/16: 1080*16 = 17280 and 1920*9 =
            // 17280, so it matches.
            return parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out width)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out height)
                && width > 0 && height > 0
                && (long)width * denominator == (long)height * numerator;
        }

        private static int EvenFloor(int value)
        {
            // Values below 2 are raised to 2. An odd value is lowered by one, so 1081 gives 1080
            // and 0 gives 2.
            value = Math.Max(2, value);
            return value % 2 == 0 ? value : value - 1;
        }

        private static int EvenRound(double value)
        {
            // Rounds to the nearest integer with banker's rounding, and an odd result then goes up
            // by one. So 1079.4 gives 1079 and then 1080, and 0.3 gives 2.
            var rounded = Math.Max(2, (int)Math.Round(value));
            return rounded % 2 == 0 ? rounded : rounded + 1;
        }

        private static double ParseRate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            // Fraction text such as "30000/1001" yields about 29.97. A zero denominator fails this
            // test and falls through to plain parsing.
            var parts = value.Split('/');
            double denominator;
            if (parts.Length == 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out denominator)
                && denominator != 0)
                return numerator / denominator;
            double result;
            // Plain numbers like "25" parse directly. Anything unparseable, including "0/0",
            // returns 0.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        private static string FormatDuration(double seconds)
        {
            // Zero or negative durations show as "-".
            if (seconds <= 0) return "-";
            var span = TimeSpan.FromSeconds(seconds);
            // Hours come from TotalHours, so runs past a day stay in hours ("26:00:00") instead of
            // wrapping. 3725 seconds gives "01:02:05", and 125.6 gives "02:05" because partial
            // seconds are dropped.
            return span.TotalHours >= 1
                ? ((int)span.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":" +
                  span.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" +
                  span.Seconds.ToString("00", CultureInfo.InvariantCulture)
                : span.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" +
                  span.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }

        private static string LastLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Splitting on both CR and LF with empty entries removed returns the last non-empty
            // line. For example, "a\r\nb\r\n" gives "b".
            var lines = value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return lines.Length == 0 ? value.Trim() : lines[lines.Length - 1].Trim();
        }

        private static string TrimDisplay(string value, int maxLength)
        {
            // Null becomes empty. Blank or short enough text comes back unchanged.
            if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength) return value ?? string.Empty;
            // Keeps maxLength-1 characters plus an ellipsis, so the total length equals maxLength:
            // "abcdefgh" with 5 gives "abcd…". At least one character is always kept.
            return value.Substring(0, Math.Max(1, maxLength - 1)) + "…";
        }

        private static string Quote(string value)
        {
            // Wraps the value in double quotes and backslash-escapes inner quotes. The explorer
            // /select argument below uses this.
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        private static string F(double value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        private static string Signed(int value)
        {
            // Zero gets a plus sign, so 0 gives "+0" and -3 gives "-3".
            return value < 0 ? value.ToString(CultureInfo.InvariantCulture) : "+" + value.ToString(CultureInfo.InvariantCulture);
        }

        private static string Signed(double value)
        {
            // Written as !(value >= 0) so NaN takes the unsigned branch. A value of 1.23456 gives
            // "+1.235".
            return !(value >= 0) ? F(value, "0.###") : "+" + F(value, "0.###");
        }

        private static int ReadInt(Dictionary<string, object> dict, string key, int fallback)
        {
            // A missing dictionary, missing key or null value gives the fallback.
            if (dict == null || !dict.TryGetValue(key, out var value) || value == null) return fallback;
            // Conversion failures such as non-numeric text or overflow return the fallback.
            // Doubles use banker's rounding, so 2.5 gives 2.
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        private static double ReadDouble(Dictionary<string, object> dict, string key, double fallback)
        {
            if (dict == null || !dict.TryGetValue(key, out var value) || value == null) return fallback;
            // If direct conversion throws, the value's invariant string form is parsed as a float
            // before giving up to the fallback.
            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); } catch
            {
                double parsed;
                return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
            }
        }

        private static string ReadString(Dictionary<string, object> dict, string key, string fallback)
        {
            if (dict == null || !dict.TryGetValue(key, out var value) || value == null) return fallback;
            // Returns the fallback only when the key is missing or null; an empty string value is
            // returned as is.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? fallback;
        }

        private static void TryDeletePartial(string path)
        {
            try
            {
                // Removes a leftover output file if one exists. Any I/O error is logged and
                // swallowed, so cleanup never stops the caller.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:119133 VideoBatchProcessForm.TryDeletePartial", null); }
        }

        internal Dictionary<string, object> BuildWebState()
        {
            // Status text is classified by substring. "处理中" and "已完成" are matched as prefixes,
            // while "失败" and "跳过" are matched anywhere in the text.
            var pending = items.Count(item => (item.Status ?? string.Empty).StartsWith("处理中", StringComparison.Ordinal));
            var completed = items.Count(item => (item.Status ?? string.Empty).StartsWith("已完成", StringComparison.Ordinal));
            var failed = items.Count(item => (item.Status ?? string.Empty).IndexOf("失败", StringComparison.OrdinalIgnoreCase) >= 0);
            var skipped = items.Count(item => (item.Status ?? string.Empty).IndexOf("跳过", StringComparison.OrdinalIgnoreCase) >= 0);
            // Waiting is what is left after the other four counts. The clamp keeps it at zero or
            // above when one status matches more than one counter.
            var waiting = Math.Max(0, items.Count - pending - completed - failed - skipped);
            // Each queue row uses its input path as the id, which FindWebBatchItem later matches.
            // Missing texts fall back to "-" or "0%".
            var queue = items.Select(item => (object)new Dictionary<string, object>{
                { "id", item.InputPath ?? string.Empty },
                { "fileName", item.FileName ?? string.Empty },
                { "duration", item.DurationText ?? "-" },
                { "resolution", item.ResolutionText ?? "-" },
                { "fps", item.FpsText ?? "-" },
                { "videoCodec", item.VideoCodec ?? "-" },
                { "audioCodec", item.AudioCodec ?? "-" },
                { "plan", item.PlanName ?? string.Empty },
                { "status", item.Status ?? string.Empty },
                { "progress", item.ProgressText ?? "0%" },
                { "outputName", item.OutputName ?? "-" },
                { "hasOutput", !string.IsNullOrWhiteSpace(item.OutputPath) && File.Exists(item.OutputPath) },
                { "selected", item.IsSelected }
            }).ToArray();
            var mode = GetSelectedMode();
            // The search box's placeholder text "搜索文件" is reported as an empty search, so the
            // front end never treats it as a query.
            var search = queueSearchBox != null && !string.Equals(queueSearchBox.Text, "搜索文件", StringComparison.Ordinal) ? queueSearchBox.Text ?? string.Empty : string.Empty;
            var logs = logBox == null ? string.Empty : logBox.Text ?? string.Empty;
            // Only the last 16000 characters of the log are sent, which keeps the state payload
            // bounded as the log grows.
            if (logs.Length > 16000) logs = logs.Substring(logs.Length - 16000);
            // Each control that may not exist yet falls back to a default text or 0, so this can
            // run before the UI is built.
            return new Dictionary<string, object>
            {
                { "componentStatus", componentStatusLabel == null ? "正在检查 FFmpeg…" : componentStatusLabel.Text },
                { "componentReady", componentStatusLabel != null && componentStatusLabel.Text.IndexOf("已就绪", StringComparison.Ordinal) >= 0 },
                { "running", running },
                { "paused", paused },
                { "advanced", advancedModesVisible },
                { "mode", (int)mode },
                { "modeName", GetModeDisplayName(mode) },
                { "modeSummary", GetProcessingPlanSummary() },
                { "copies", GetCopiesCount() },
                { "outputPath", outputBox == null ? string.Empty : outputBox.Text ?? string.Empty },
                { "outputSummary", GetOutputWorkflowSummary() },
                { "workflow", new Dictionary<string, object>{
                    { "activeStep", workflowActiveStep },
                    { "import", importStepSummaryLabel == null ? "尚未添加视频" : importStepSummaryLabel.Text },
                    { "template", templateStepSummaryLabel == null ? GetProcessingPlanSummary() : templateStepSummaryLabel.Text },
                    { "output", outputStepSummaryLabel == null ? string.Empty : outputStepSummaryLabel.Text },
                    { "process", processStepSummaryLabel == null ? string.Empty : processStepSummaryLabel.Text }
                } },
                { "metrics", new Dictionary<string, object>{ { "pending", waiting }, { "processing", pending }, { "completed", completed }, { "failed", failed }, { "skipped", skipped }, { "total", items.Count } } },
                { "queue", queue },
                { "selectedCount", items.Count(item => item.IsSelected) },
                { "search", search },
                { "statusFilter", queueStatusFilterBox == null ? 0 : queueStatusFilterBox.SelectedIndex },
                { "currentTask", currentTaskLabel == null ? "当前任务 · 等待开始" : currentTaskLabel.Text },
                { "batchStatus", batchStatusLabel == null ? "本批次进度 · 就绪" : batchStatusLabel.Text },
                { "currentProgress", currentProgress == null ? 0 : currentProgress.Value },
                { "totalProgress", totalProgress == null ? 0 : totalProgress.Value },
                { "logTime", logTimeLabel == null ? "--:--:--" : logTimeLabel.Text },
                { "logSummary", logSummaryLabel == null ? "等待任务开始" : logSummaryLabel.Text },
                { "logs", logs }
            };
        }

        internal Task ExecuteWebCommandAsync(string command, Dictionary<string, object> payload)
        {
            // Command names are trimmed and matched case-insensitively. A null payload becomes an
            // empty dictionary, so the payload readers below never see null.
            command = (command ?? string.Empty).Trim();
            payload = payload ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Only the first matching branch runs, and unknown commands do nothing apart from the
            // refresh at the end.
            if (string.Equals(command, "pickVideos", StringComparison.OrdinalIgnoreCase)) PickVideos();
            else if (string.Equals(command, "pickFolder", StringComparison.OrdinalIgnoreCase)) PickVideoFolder();
            else if (string.Equals(command, "pickOutput", StringComparison.OrdinalIgnoreCase)) PickOutputFolder();
            else if (string.Equals(command, "openOutput", StringComparison.OrdinalIgnoreCase)) OpenOutputFolder();
            else if (string.Equals(command, "removeSelected", StringComparison.OrdinalIgnoreCase)) RemoveSelected();
            else if (string.Equals(command, "clearQueue", StringComparison.OrdinalIgnoreCase)) ClearQueue();
            else if (string.Equals(command, "start", StringComparison.OrdinalIgnoreCase)) StartBatch(null, EventArgs.Empty);
            else if (string.Equals(command, "pause", StringComparison.OrdinalIgnoreCase)) TogglePause();
            else if (string.Equals(command, "skip", StringComparison.OrdinalIgnoreCase)) RequestSkipCurrent();
            else if (string.Equals(command, "cancel", StringComparison.OrdinalIgnoreCase)) RequestCancel(true);
            else if (string.Equals(command, "setMode", StringComparison.OrdinalIgnoreCase) && !running)
            {
                // The mode index is clamped to 0..4: a value of 7 becomes 4 and -1 becomes 0.
                var modeIndex = Math.Max(0, Math.Min(4, WebBatchPayloadInt(payload, "value", 0)));
                if (processingModeBox != null) processingModeBox.SelectedIndex = modeIndex;
            }
            else if (string.Equals(command, "setCopies", StringComparison.OrdinalIgnoreCase) && !running)
            {
                // Copies are clamped to between 1 and VideoBatchLimits.MaxCopies before being
                // written to the numeric box.
                var copies = Math.Max(1, Math.Min(VideoBatchLimits.MaxCopies, WebBatchPayloadInt(payload, "value", 1)));
                if (copiesBox != null) copiesBox.Value = copies;
            }
            else if (string.Equals(command, "setOutput", StringComparison.OrdinalIgnoreCase) && !running)
            {
                if (outputBox != null) outputBox.Text = WebBatchPayloadText(payload, "value");
            }
            else if (string.Equals(command, "setSearch", StringComparison.OrdinalIgnoreCase))
            {
                if (queueSearchBox != null) queueSearchBox.Text = WebBatchPayloadText(payload, "value");
            }
            else if (string.Equals(command, "setStatusFilter", StringComparison.OrdinalIgnoreCase))
            {
                // The filter index is clamped to 0..4, the same way as the mode index.
                var statusIndex = Math.Max(0, Math.Min(4, WebBatchPayloadInt(payload, "value", 0)));
                if (queueStatusFilterBox != null) queueStatusFilterBox.SelectedIndex = statusIndex;
            }
            else if (string.Equals(command, "toggleAdvanced", StringComparison.OrdinalIgnoreCase) && !running)
                SetAdvancedModesVisible(WebBatchPayloadBool(payload, "value", !advancedModesVisible));
            else if (string.Equals(command, "toggleSelected", StringComparison.OrdinalIgnoreCase) && !running)
            {
                var item = FindWebBatchItem(WebBatchPayloadText(payload, "id"));
                // With no "value" in the payload, the item's selection is flipped. An unknown id
                // does nothing.
                if (item != null) item.IsSelected = WebBatchPayloadBool(payload, "value", !item.IsSelected);
            }
            else if (string.Equals(command, "selectAll", StringComparison.OrdinalIgnoreCase) && !running)
            {
                var selected = WebBatchPayloadBool(payload, "value", true);
                foreach (var item in items) item.IsSelected = selected;
                // Repaints the grid so every row's selection shows at once.
                if (queueGrid != null) queueGrid.Invalidate();
            }
            else if (string.Equals(command, "removeItem", StringComparison.OrdinalIgnoreCase) && !running)
            {
                var item = FindWebBatchItem(WebBatchPayloadText(payload, "id"));
                if (item != null)
                {
                    // The thumbnail is disposed before the item leaves the list, because once it
                    // is removed nothing here can reach it to release it.
                    if (item.Thumbnail != null) item.Thumbnail.Dispose();
                    items.Remove(item);
                }
            }
            else if (string.Equals(command, "openItem", StringComparison.OrdinalIgnoreCase)) OpenBatchItemOutput(FindWebBatchItem(WebBatchPayloadText(payload, "id")));
            else if (string.Equals(command, "revealSource", StringComparison.OrdinalIgnoreCase))
            {
                var item = FindWebBatchItem(WebBatchPayloadText(payload, "id"));
                // Opens Explorer with the source file highlighted, only if that file still exists.
                // The path is quoted so spaces survive.
                if (item != null && File.Exists(item.InputPath)) Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select," + Quote(item.InputPath), UseShellExecute = true });
            }
            else if (string.Equals(command, "settings", StringComparison.OrdinalIgnoreCase))
                InlineWorkspaceFeedback.Notice(this, "设置入口暂未开放。", "设置", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else if (string.Equals(command, "notifications", StringComparison.OrdinalIgnoreCase))
                InlineWorkspaceFeedback.Notice(this, "暂无新的处理通知。", "通知", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Summaries and stats are refreshed after every command, even unknown ones. The work
            // is synchronous, so an already finished task is returned.
            RefreshWorkflowSummary(); RefreshQueueStats(); return Task.CompletedTask;
        }

        private VideoBatchItem FindWebBatchItem(string id)
        {
            // Ids are input paths compared case-insensitively, and the first match wins.
            return items.FirstOrDefault(item => string.Equals(item.InputPath, id, StringComparison.OrdinalIgnoreCase));
        }

        private static string WebBatchPayloadText(Dictionary<string, object> payload, string key)
        {
            object value;
            if (payload == null || !payload.TryGetValue(key, out value) || value == null) return string.Empty;
            // Missing or null values give an empty string rather than null.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static int WebBatchPayloadInt(Dictionary<string, object> payload, string key, int fallback)
        {
            object value;
            if (payload == null || !payload.TryGetValue(key, out value) || value == null) return fallback;
            // Numeric text like "3" converts. Text that is not a number, or that overflows,
            // returns the fallback.
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        private static bool WebBatchPayloadBool(Dictionary<string, object> payload, string key, bool fallback)
        {
            object value;
            if (payload == null || !payload.TryGetValue(key, out value) || value == null) return fallback;
            // Booleans and the strings "true"/"false" convert. Numbers convert as nonzero = true.
            // Other text such as "yes" returns the fallback.
            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); } catch { return fallback; }
        }

        private void OnUi(Action action)
        {
            // Calls made once the form is disposing are quietly ignored.
            if (action == null || IsDisposed || Disposing) return;
            if (InvokeRequired)
            {
                // From a worker thread the action is queued on the UI thread and this returns
                // without waiting. Errors from queuing are logged, not thrown.
                try { BeginInvoke(action); }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:119343 VideoBatchProcessForm.OnUi", null); }
                return;
            }
            // Already on the UI thread, so the action runs at once.
            action();
        }

        private void Log(string message)
        {
            if (logBox == null || logBox.IsDisposed) return;
            if (logBox.InvokeRequired)
            {
                // Calls itself again on the UI thread, so the code below only ever touches the
                // text box there.
                try { logBox.BeginInvoke(new Action<string>(Log), message); }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:119354 VideoBatchProcessForm.Log", null); }
                return;
            }
            var time = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            var safeMessage = message ?? string.Empty;
            logBox.AppendText(time + "  " + safeMessage + Environment.NewLine);
            // Moving the caret to the end and scrolling keeps the newest line in view.
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
            if (logTimeLabel != null) logTimeLabel.Text = time;
            // The log time and summary labels show the most recent entry, which BuildWebState
            // sends as logTime and logSummary.
            if (logSummaryLabel != null) logSummaryLabel.Text = safeMessage;
        }

        private void HandleFormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing the form asks any running batch to cancel.
            RequestCancel(false);
        }

        private static VideoBatchManifestSource CreateManifestSource(VideoBatchItem item)
        {
            // The stored path is made absolute, so the same file matches however it was added.
            // Path.GetFullPath throws on a malformed path.
            return new VideoBatchManifestSource
            {
                InputPath = Path.GetFullPath(item.InputPath),
                Fingerprint = ComputeInputFingerprint(item.InputPath)
            };
        }

        private static FileInfo CreateFileInfo(string path)
        {
            return new FileInfo(path);
        }

        private static DateTime GetLastWriteTimeUtc(FileInfo info)
        {
            return info.LastWriteTimeUtc;
        }

        private static bool IsVerifiedCompletedEntry(VideoBatchManifestEntry entry)
        {
            // An entry counts as done only if every check passes: status "Completed" (any case),
            // marked verified, a recorded SHA-256, and the output file still on disk.
            return string.Equals(entry.Status, "Completed", StringComparison.OrdinalIgnoreCase)
                && entry.Verified
                && !string.IsNullOrWhiteSpace(entry.OutputSha256)
                && File.Exists(entry.OutputPath);
        }

        /// <summary>
        /// Groups a batch manifest with its path and a flag for whether an existing manifest was
        /// resumed.
        /// </summary>
        private sealed class PreparedVideoBatch
        {
            internal VideoBatchManifest Manifest;
            internal string Path;
            internal bool Resumed;
        }
    }
}
