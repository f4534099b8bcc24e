/*
 * Performs a live download of one source URL through the real controller and reports what landed
 * on disk. It writes settings into a fresh GUID-named data directory under the output folder, runs
 * the downloadOnly command, and requires the selected task to reach status "downloaded", throwing
 * InvalidDataException otherwise. The task's own output directory is then scanned for JPEG images
 * and a background music file, and a JSON summary of task fields and file paths is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal static class GraphicDownloadSmokeTest
    {
        internal static string Run(string sourceUrl, string outputDirectory)
        {
            if (string.IsNullOrWhiteSpace(outputDirectory))
                throw new ArgumentException("未指定图文联机测试目录。", "outputDirectory");

            // The path is made absolute before it is stored in settings and used to root the data
            // directory.
            outputDirectory = Path.GetFullPath(outputDirectory);
            Directory.CreateDirectory(outputDirectory);
            // A new GUID per run keeps each controller's data apart from earlier runs in the same
            // output folder.
            string dataDirectory = Path.Combine(outputDirectory, "_controller-data-" + Guid.NewGuid().ToString("N"));
            string downloadDataDirectory = Path.Combine(dataDirectory, "graphic-download");
            Directory.CreateDirectory(downloadDataDirectory);
            // Settings go into the graphic-download subfolder of the data directory handed to the
            // controller below, with AutoUpload off; UTF8Encoding(false) writes UTF-8 without a
            // byte-order mark.
            File.WriteAllText(
                Path.Combine(downloadDataDirectory, "settings.json"),
                new JavaScriptSerializer().Serialize(new GraphicDownloadSettings
                {
                    OutputDirectory = outputDirectory,
                    AutoUpload = false
                }),
                new System.Text.UTF8Encoding(false));

            // Declared outside the using block so the task fields stay readable after the
            // controller is disposed.
            Dictionary<string, object> task;
            using (var controller = new GraphicDownloadController(
                dataDirectory,
                delegate(string _) { return new string[0]; },
                delegate { return new string[0]; },
                delegate(string shop, string plan) { return string.Empty; },
                delegate(string shop) { return string.Empty; },
                delegate(string shop) { return string.Empty; },
                null,
                null))
            {
                // The command is awaited synchronously, and its outcome is read from the web state
                // rather than from the returned value.
                controller.ExecuteWebCommandAsync(
                    "downloadOnly",
                    new Dictionary<string, object> { { "inputText", sourceUrl } }
                ).GetAwaiter().GetResult();

                Dictionary<string, object> state = controller.BuildWebState();
                task = state["selectedTask"] as Dictionary<string, object>;
                if (task == null)
                    throw new InvalidDataException("一键处理没有创建图文任务。");
                string status = Convert.ToString(task["status"], CultureInfo.InvariantCulture);
                // Only the exact ordinal status "downloaded" passes; otherwise the task's error
                // text goes into the exception.
                if (!string.Equals(status, "downloaded", StringComparison.Ordinal))
                    throw new InvalidDataException("一键处理未完成：" + Convert.ToString(task["error"], CultureInfo.InvariantCulture));
            }

            string outputDirectoryValue = Convert.ToString(task["outputDirectory"], CultureInfo.InvariantCulture);
            // Only top-level .jpg files in the task's directory are counted, sorted by path
            // ignoring case; images saved with other extensions would not appear.
            List<string> imageFiles = Directory.GetFiles(outputDirectoryValue, "*.jpg", SearchOption.TopDirectoryOnly)
                .OrderBy(delegate(string path) { return path; }, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Partial .part downloads are skipped, and when no other match exists the result is an
            // empty string.
            string musicFile = Directory.GetFiles(outputDirectoryValue, "背景音乐.*", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(delegate(string path)
                {
                    return !path.EndsWith(".part", StringComparison.OrdinalIgnoreCase);
                }) ?? string.Empty;
            // titleFile and contentFile are built paths whose existence is not checked here.
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "status", "PASS" },
                { "oneClickCommand", "downloadOnly" },
                { "sourceUrl", sourceUrl },
                { "outputDirectory", outputDirectoryValue },
                { "title", Convert.ToString(task["title"], CultureInfo.InvariantCulture) },
                { "originalTitle", Convert.ToString(task["originalTitle"], CultureInfo.InvariantCulture) },
                { "content", Convert.ToString(task["content"], CultureInfo.InvariantCulture) },
                { "author", Convert.ToString(task["author"], CultureInfo.InvariantCulture) },
                { "imageCount", imageFiles.Count },
                { "imageFiles", imageFiles },
                { "musicTitle", Convert.ToString(task["musicTitle"], CultureInfo.InvariantCulture) },
                { "musicAuthor", Convert.ToString(task["musicAuthor"], CultureInfo.InvariantCulture) },
                { "musicFile", musicFile },
                { "titleFile", Path.Combine(outputDirectoryValue, "标题.txt") },
                { "contentFile", Path.Combine(outputDirectoryValue, "内容.txt") }
            });
        }
    }
}
