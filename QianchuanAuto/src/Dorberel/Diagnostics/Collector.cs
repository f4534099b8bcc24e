/*
 * Collects a local diagnostic snapshot and writes it as a timestamped report file. Run moves
 * through four phases, checking the cancellation token between them: installation and disk facts;
 * the live check rows from the UI and the optional native probe; the local account, task, crash,
 * performance and update records; and finally the module summary and the file write. Two closures
 * share state with every reader: addSource files evidence under a module key, and issue records a
 * failure that marks its module partial instead of stopping the run. Readers catch their own
 * errors, so one unreadable file costs only its own evidence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Dorberel.Diagnostics
{
    /// <summary>
    /// Scans this installation and its local records (no network) into the report that
    /// DiagnosticAnalyzer reads: applications, environment.storage, modules.&lt;key&gt;.sources and
    /// collectionIssues. The live checks from the UI and native probes go in as the "现场检查"
    /// source of the module each check names.
    /// </summary>
    public static class Collector
    {
        public const string Version = "2.0.1";
        /// <summary>
        /// How many non-blank lines Tail keeps from the end of each log.
        /// </summary>
        private const int TailLines = 400;

        /// <summary>
        /// Writes the report to outputDirectory (the desktop when null) as a ZIP holding
        /// report.json, or as the bare JSON when jsonOnly, and returns its path.
        /// </summary>
        public static string Run(string installDirectory, string dataDirectory, string outputDirectory, IProgress<string> progress,
            bool jsonOnly, CancellationToken token, object uiChecks, Func<CancellationToken, object> nativeProbe)
        {
            var issues = new List<object>();
            var modules = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.Ordinal);
            // Creates a module's source list on first use; a missing write time is stamped with
            // the current time, and every time is written in round-trip UTC form.
            Action<string, string, object, DateTime?> addSource = delegate(string module, string source, object evidence, DateTime? written)
            {
                List<Dictionary<string, object>> list;
                if (!modules.TryGetValue(module, out list)) modules[module] = list = new List<Dictionary<string, object>>();
                list.Add(new Dictionary<string, object> { { "source", source }, { "lastWriteUtc", (written ?? DateTime.UtcNow).ToUniversalTime().ToString("o") }, { "evidence", evidence } });
            };
            Action<string, string> issue = delegate(string module, string message) { issues.Add(new Dictionary<string, object> { { "module", module }, { "message", message } }); };

            Report(progress, "正在识别软件安装…");
            var applications = new List<object> { Application(installDirectory) };
            var storage = new List<object>();
            foreach (var folder in new[] { installDirectory, dataDirectory }.Where(x => !string.IsNullOrEmpty(x)))
            {
                try
                {
                    // A drive that cannot be read is recorded as a runtime issue and the loop
                    // moves to the next folder.
                    var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder)));
                    // Install and data folders on the same drive produce a single storage entry.
                    if (storage.OfType<Dictionary<string, object>>().Any(s => Data.Text(s, "drive") == drive.Name)) continue;
                    storage.Add(new Dictionary<string, object> { { "drive", drive.Name }, { "freeBytes", drive.AvailableFreeSpace }, { "totalBytes", drive.TotalSize } });
                }
                catch (Exception error) { issue("runtime", "磁盘空间未能读取：" + error.GetType().Name); }
            }
            token.ThrowIfCancellationRequested();

            Report(progress, "正在读取现场状态…");
            AddChecks(addSource, "现场检查/界面", uiChecks);
            if (nativeProbe != null)
            {
                object native;
                // Cancellation from the probe ends the run; any other error is recorded and the
                // probe contributes no rows.
                try { native = nativeProbe(token); }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) { native = null; issue("runtime", "原生检查未完成：" + error.GetType().Name); }
                AddChecks(addSource, "现场检查/程序", native);
            }
            token.ThrowIfCancellationRequested();

            Report(progress, "正在读取本机记录…");
            // Modules looked at and found empty are reported as having no records, not as not collected.
            var scanned = new List<string> { "runtime", "updates" };
            if (!string.IsNullOrEmpty(dataDirectory) && Directory.Exists(dataDirectory))
            {
                // These three modules count as scanned only when the data folder exists.
                scanned.AddRange(new[] { "accounts", "onecut", "crashes" });
                foreach (var pattern in new[] { "doudian_account_sync_*.json", "qianchuan_packet_sync_*.json" })
                    foreach (var file in Directory.GetFiles(dataDirectory, pattern))
                        ReadJson(file, "accounts", addSource, issue);
                token.ThrowIfCancellationRequested();
                OneCutTasks(Path.Combine(dataDirectory, "one_cut", "background", "v1", "batches"), addSource, issue);
                var logs = Path.Combine(dataDirectory, "logs");
                // Takes the seven crash logs whose names sort last by ordinal comparison.
                if (Directory.Exists(logs))
                    foreach (var file in Directory.GetFiles(logs, "crash_*.log").OrderByDescending(x => x, StringComparer.Ordinal).Take(7))
                        ReadCrashes(file, addSource, issue);
                ReadLines(Path.Combine(dataDirectory, "runtime_perf.log"), "runtime", addSource, issue);
            }
            // This log is read only when an install folder was given; missing files are skipped
            // without recording an issue.
            ReadLines(string.IsNullOrEmpty(installDirectory) ? null : Path.Combine(installDirectory, "startup_performance.log"), "runtime", addSource, issue);
            ReadLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QianchuanAuto", "Diagnostics", "ignored-exceptions.log"), "runtime", addSource, issue);
            string updateLog = null;
            // LogPath is used when set; otherwise the path is built under local application data.
            // If neither can be worked out the issue is recorded and ReadLines skips the null
            // path.
            try { updateLog = ElleLix.LocalUpdateAcceptance.LogPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), QianchuanAuto.BrandRuntime.StorageVendor, QianchuanAuto.BrandRuntime.StorageProduct, "Updates", "update.log"); }
            catch (Exception error) { issue("updates", "更新日志位置未能识别：" + error.GetType().Name); }
            ReadLines(updateLog, "updates", addSource, issue);
            token.ThrowIfCancellationRequested();

            var moduleMap = new Dictionary<string, object>();
            // A module with any recorded issue is marked partial, otherwise collected. A scanned
            // module with no sources gets no_records even if it has issues, which still appear in
            // collectionIssues.
            foreach (var pair in modules)
                moduleMap[pair.Key] = new Dictionary<string, object>
                {
                    { "status", issues.OfType<Dictionary<string, object>>().Any(i => Data.Text(i, "module") == pair.Key) ? "partial" : "collected" },
                    { "sources", pair.Value.Cast<object>().ToList() }
                };
            foreach (var module in scanned.Where(m => !moduleMap.ContainsKey(m)))
                moduleMap[module] = new Dictionary<string, object> { { "status", "no_records" }, { "sources", new List<object>() } };
            var root = new Dictionary<string, object>
            {
                { "exportedAtUtc", DateTime.UtcNow.ToString("o") },
                { "collectorVersion", Version },
                { "applications", applications },
                { "environment", new Dictionary<string, object> { { "os", Environment.OSVersion.ToString() }, { "clr", Environment.Version.ToString() }, { "storage", storage } } },
                { "modules", moduleMap },
                { "collectionIssues", issues }
            };

            Report(progress, "正在保存诊断报告…");
            // Falls back to the desktop, then to the temp folder when the desktop path is empty.
            var folderPath = string.IsNullOrEmpty(outputDirectory) ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : outputDirectory;
            if (string.IsNullOrEmpty(folderPath)) folderPath = Path.GetTempPath();
            Directory.CreateDirectory(folderPath);
            var json = ReportReader.Serializer().Serialize(root);
            // The name uses local time to the second.
            var name = "软件诊断报告-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var path = Path.Combine(folderPath, name + (jsonOnly ? ".json" : ".zip"));
            // A name already taken gets -2, -3 and so on until one is free, so two runs in the
            // same second keep both files.
            for (var n = 2; File.Exists(path); n++) path = Path.Combine(folderPath, name + "-" + n + (jsonOnly ? ".json" : ".zip"));
            token.ThrowIfCancellationRequested();
            // Both forms are UTF-8 without a byte-order mark; the ZIP holds the JSON as its one
            // entry under ReportReader.EntryName.
            if (jsonOnly) File.WriteAllText(path, json, new UTF8Encoding(false));
            else
                using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry(ReportReader.EntryName).Open(), new UTF8Encoding(false)))
                    writer.Write(json);
            return path;
        }

        private static void Report(IProgress<string> progress, string text) { if (progress != null) progress.Report(text); }

        private static Dictionary<string, object> Application(string installDirectory)
        {
            // An unrecognised installation is marked unrecognized, and its component list keeps
            // only the two WebView2 files.
            var identity = DiagnosticInstallationIdentity.Detect(installDirectory);
            var app = new Dictionary<string, object>
            {
                { "source", installDirectory ?? "" },
                { "brandName", identity == null ? "" : identity.brand ?? "" },
                { "identityStatus", identity == null ? "unrecognized" : identity.identityStatus ?? "" }
            };
            var files = new List<string> { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll" };
            if (identity != null)
            {
                if (!string.IsNullOrEmpty(identity.updater)) files.Insert(0, identity.updater);
                // Inserting at 0 twice leaves the order entry point, updater, then the WebView2
                // files.
                files.Insert(0, identity.entryPoint);
                var entry = Path.Combine(identity.directory, identity.entryPoint);
                // Versions are read from the entry point in the detected directory, while presence
                // below is checked in installDirectory.
                if (File.Exists(entry))
                {
                    var info = FileVersionInfo.GetVersionInfo(entry);
                    app["productVersion"] = info.ProductVersion ?? "";
                    app["fileVersion"] = info.FileVersion ?? "";
                }
            }
            // Duplicates are dropped ignoring case; with no install folder the list is empty.
            app["components"] = string.IsNullOrEmpty(installDirectory) ? new List<object>() : files.Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(f => (object)new Dictionary<string, object> { { "component", f }, { "present", File.Exists(Path.Combine(installDirectory, f)) } }).ToList();
            return app;
        }

        /// <summary>Check rows carry their module key; each module gets one source with its rows.</summary>
        private static void AddChecks(Action<string, string, object, DateTime?> addSource, string source, object checks)
        {
            // Rows that are not dictionaries, or whose module is empty, are dropped; each group
            // keeps its rows in order and is stamped with the current time.
            foreach (var group in Data.List(checks).OfType<Dictionary<string, object>>().GroupBy(c => Data.Text(c, "module")).Where(g => g.Key.Length > 0))
                addSource(group.Key, source, group.Cast<object>().ToList(), null);
        }

        private static void ReadJson(string file, string module, Action<string, string, object, DateTime?> addSource, Action<string, string> issue)
        {
            // The whole file is parsed; any read or parse failure is recorded with its exception
            // type, and the file contributes nothing.
            try { addSource(module, Path.GetFileName(file), ReportReader.Serializer().DeserializeObject(File.ReadAllText(file, Encoding.UTF8)), File.GetLastWriteTimeUtc(file)); }
            catch (Exception error) { issue(module, Path.GetFileName(file) + " 未能读取：" + error.GetType().Name); }
        }

        /// <summary>
        /// Task records are stored with the status enum as its number; the report carries its name,
        /// which is what the analyser matches.
        /// </summary>
        private static void OneCutTasks(string batches, Action<string, string, object, DateTime?> addSource, Action<string, string> issue)
        {
            if (!Directory.Exists(batches)) return;
            var tasks = new List<object>();
            DateTime latest = DateTime.MinValue;
            foreach (var file in Directory.GetDirectories(batches).SelectMany(d => Directory.Exists(Path.Combine(d, "tasks")) ? Directory.GetFiles(Path.Combine(d, "tasks"), "*.json") : new string[0]))
            {
                try
                {
                    var task = ReportReader.Serializer().DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
                    if (task == null) continue;
                    var status = Data.Get(task, "Status");
                    // A number with no matching enum member is kept as its digits; a status that
                    // is already text is left as it is.
                    if (status is int) task["Status"] = Enum.GetName(typeof(QianchuanAuto.OneCutBackgroundTaskStatus), status) ?? status.ToString();
                    tasks.Add(task);
                    var written = File.GetLastWriteTimeUtc(file);
                    // The source's write time is that of the newest task file parsed.
                    if (written > latest) latest = written;
                }
                catch (Exception error) { issue("onecut", Path.GetFileName(file) + " 未能读取：" + error.GetType().Name); }
            }
            // All tasks go into one source, added only when at least one file parsed.
            if (tasks.Count > 0)
                addSource("onecut", "one_cut/background", new Dictionary<string, object> { { "taskCount", tasks.Count }, { "tasks", tasks } }, latest);
        }

        /// <summary>Crash log entries start with an ISO time; the lines after it are its stack.</summary>
        private static void ReadCrashes(string file, Action<string, string, object, DateTime?> addSource, Action<string, string> issue)
        {
            var lines = Tail(file, "crashes", issue);
            if (lines == null) return;
            var crashes = new List<object>();
            foreach (var line in lines)
            {
                // Only lines starting with a date, T and a time are kept, split at the first
                // whitespace into time and message; stack lines that do not match are not kept.
                var match = Regex.Match(line, @"^(\d{4}-\d{2}-\d{2}T\S+)\s+(.*)$");
                if (match.Success) crashes.Add(new Dictionary<string, object> { { "time", match.Groups[1].Value }, { "message", match.Groups[2].Value } });
            }
            // Only a log with at least one matching line becomes a source.
            if (crashes.Count > 0) addSource("crashes", Path.GetFileName(file), crashes, File.GetLastWriteTimeUtc(file));
        }

        private static void ReadLines(string file, string module, Action<string, string, object, DateTime?> addSource, Action<string, string> issue)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
            var lines = Tail(file, module, issue);
            // Null means the read failed and is already recorded as an issue; an empty list adds
            // nothing.
            if (lines != null && lines.Count > 0) addSource(module, Path.GetFileName(file), lines.Cast<object>().ToList(), File.GetLastWriteTimeUtc(file));
        }

        /// <summary>The last TailLines lines, read while the program may still be writing the file.</summary>
        private static List<string> Tail(string file, string module, Action<string, string> issue)
        {
            try
            {
                var queue = new Queue<string>();
                // Sharing read, write and delete lets the file open while another process keeps
                // writing to or removing it.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                    for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        if (line.Trim().Length == 0) continue;
                        queue.Enqueue(line);
                        if (queue.Count > TailLines) queue.Dequeue();
                    }
                return queue.ToList();
            }
            catch (Exception error) { issue(module, Path.GetFileName(file) + " 未能读取：" + error.GetType().Name); return null; }
        }
    }
}
