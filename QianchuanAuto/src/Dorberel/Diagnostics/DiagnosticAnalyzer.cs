/*
 * Turns a parsed diagnostic export, held as nested string-keyed dictionaries and lists, into a
 * list of findings and one coverage row per known module. Analyze is the entry point. It resets
 * the per-run fields, checks application identity, disk space and collector version, then walks
 * each module in Names and sends every source's evidence to the matching analyzers. All analyzers
 * report through Add, which uses the stored report time and source context to downgrade old
 * records, tag evidence with its source and drop duplicates. The findings are then sorted by level
 * and returned with the coverage rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace Dorberel.Diagnostics
{
    /// <summary>
    /// Keeps per-run state in its fields, so one Analyze call must finish before the next begins on
    /// the same instance. Every private analyzer depends on result having been created by Analyze.
    /// </summary>
    public sealed class DiagnosticAnalyzer
    {
        /// <summary>
        /// Holds duplicate keys built from rule, title and evidence after cleaning and after the
        /// source context is appended. The same finding from two different sources therefore stays
        /// as two entries. Comparison is ordinal, so keys that differ only in case are distinct.
        /// </summary>
        private readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Created fresh by each Analyze call and filled only through Add.
        /// </summary>
        private Analysis result;
        /// <summary>
        /// Stays at its default value when the export time cannot be parsed, and that default turns
        /// off the history downgrade in Add.
        /// </summary>
        private DateTimeOffset reportTime;
        /// <summary>
        /// Appended by Add to every evidence text while it is non-empty. It is set per application
        /// and per module source.
        /// </summary>
        private string sourceContext = "";

        /// <summary>
        /// Maps evidence module keys to display names. The display names become Coverage.Module and
        /// Finding.Module. AnalyzeTaskTree compares module against two of these literal values, so
        /// renaming an entry changes which branches run.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            {"onecut","一刀不剪"},{"accounts","账户与千川同步"},{"plans","建计划与素材上传"},
            {"aiVideo","AI 视频"},{"aiImage","AI 图文"},{"graphicDownload","图文下载"},
            {"video","视频处理与混剪"},{"runtime","启动与运行"},{"updates","软件更新"},
            {"crashes","崩溃记录"},{"selection","选品中心、增强查看与映射"},
            {"roi","ROI 计算器"},{"license","软件登录与会员鉴权"},
            {"support","客服入口"},{"home","首页与统计展示"},
            {"tutorials","观看教程"},{"performance","现场卡顿与资源占用"},
            {"installation","安装事务与恢复"}
        };

        /// <summary>
        /// Runs the whole pipeline and returns the Analysis, with findings ordered most severe
        /// first.
        /// </summary>
        public Analysis Analyze(Dictionary<string, object> root)
        {
            // Without this reset, keys left from an earlier run would silently suppress identical
            // findings in this one.
            seen.Clear();
            sourceContext = "";
            // A failed parse leaves reportTime at its default, so Add keeps every level unchanged.
            DateTimeOffset.TryParse(Data.Text(root, "exportedAtUtc"), out reportTime);
            result = new Analysis
            {
                ReportTime = DisplayTime(Data.Text(root, "exportedAtUtc")),
                CollectorVersion = Data.Text(root, "collectorVersion"),
                SoftwareVersion = "未识别",
                Findings = new List<Finding>(),
                Coverage = new List<Coverage>()
            };
            var versions = new List<string>();
            foreach (var appValue in Data.List(Data.Get(root, "applications")))
            {
                var app = appValue as Dictionary<string, object>;
                if (app == null) continue;
                var brand = Data.Text(app, "brandName");
                // Produces a context such as "brand / source". When source is empty, Trim leaves
                // "brand /".
                sourceContext = ((brand.Length == 0 ? "" : brand + " / ") + Data.Text(app, "source")).Trim();
                versions.Add((brand.Length == 0 ? "" : brand + " ") + Data.Text(app, "productVersion"));
                // Any one of these four signals counts as proof that a real installed program was
                // read and not a downloaded installer.
                bool hasVersionEvidence = Data.Text(app, "identityStatus") == "managed-entry" ||
                    Data.Text(app, "manifestComparison") == "matches" ||
                    Data.Text(app, "productVersion").Length > 0 ||
                    Data.Text(app, "fileVersion").Length > 0;
                // Raised only when components were listed, because without version evidence their
                // presence flags cannot be trusted.
                if (!hasVersionEvidence && Data.List(Data.Get(app, "components")).Any())
                {
                    Add("installation-identity-unverified", "需要核实", "采集完整性",
                        "未确认所选文件是已安装的主程序",
                        "报告没有有效的程序版本或匹配的发布清单；可能选中了下载的安装包，不能据此判定缺少运行组件。",
                        Data.Text(root, "exportedAtUtc"),
                        "选择实际软件安装目录后重新检查。安装包应双击安装，不能直接当作主程序目录检查。");
                }
                foreach (var comp in Data.List(Data.Get(app, "components")))
                {
                    // Without version evidence, no component-missing finding is produced for this
                    // application.
                    if (!hasVersionEvidence) break;
                    var c = comp as Dictionary<string, object>;
                    // Only an explicit boolean false counts as missing. A missing or non-boolean
                    // "present" value is ignored.
                    if (c != null && Data.Get(c, "present") is bool && !Data.True(c, "present"))
                    {
                        Add("component-missing", "异常记录", "运行组件", "缺少软件运行组件", Data.Text(c, "component"), Data.Text(root, "exportedAtUtc"), "将诊断包发给客服，核对安装包和被隔离的文件；不要从不明网站下载组件。");
                    }
                }
                if (Data.Text(app, "manifestComparison") == "differs")
                {
                    Add("manifest-diff", "需要核实", "软件版本", "程序与发布清单不一致", "这也可能是本机内测或手动更新所致，不能直接认定程序损坏。", Data.Text(root, "exportedAtUtc"), "请客服核对软件版本与更新记录。");
                }
            }
            // Cleared so that findings raised outside the application loop do not inherit the last
            // application's source.
            sourceContext = "";
            // Distinct collapses repeated strings, so two entries that both read "X 1.2" display
            // once.
            if (versions.Count > 0) result.SoftwareVersion = string.Join(" / ", versions.Distinct());
            // Checked on the raw list, so an applications list that contains only non-dictionary
            // entries does not trigger this finding.
            if (!Data.List(Data.Get(root, "applications")).Any())
            {
                Add("installation-unknown", "需要核实", "采集完整性", "未识别到软件安装信息", "无法确认本报告对应的软件版本和运行组件。", Data.Text(root, "exportedAtUtc"), "先打开要排查的软件，再点击本助手的“开始检查”。");
            }
            foreach (var storageValue in Data.List(Data.Get(Data.Map(root, "environment"), "storage")))
            {
                var storage = storageValue as Dictionary<string, object>;
                // Storage entries without a freeBytes value are skipped rather than treated as
                // zero.
                if (storage != null && Data.Get(storage, "freeBytes") != null)
                {
                    var free = Data.Number(storage, "freeBytes");
                    // 低于 2 GiB 时，后续客户录制、转码和下载很容易进入异常状态。
                    if (free < 2147483648)
                    {
                        // Divides by 1073741824, so 1610612736 free bytes shows as 1.5 GiB. The
                        // decimal separator follows the current culture.
                        Add("low-disk", "异常记录", "磁盘空间", "软件所在磁盘可用空间不足",
                            Data.Text(storage, "drive") + " 可用约 " + (free / 1073741824.0).ToString("0.0") + " GiB。",
                            Data.Text(root, "exportedAtUtc"),
                            "先清理确认可删除的文件或将输出目录改到空闲磁盘，保留原有任务和素材。");
                    }
                }
            }
            var modules = Data.Map(root, "modules");
            System.Version collectorVersion;
            // An empty or unparsable collector version also triggers this. For example, "2.0.0"
            // triggers it and "2.0.1" does not.
            if (!Version.TryParse(result.CollectorVersion, out collectorVersion) || collectorVersion < new Version(2, 0, 1))
            {
                Add("collector-old", "需要核实", "采集完整性", "报告可能缺少千川关键错误",
                    "旧采集器未完整保留余额、计划同步和请求校验原因。",
                    Data.Text(root, "exportedAtUtc"),
                    "在问题电脑上使用本助手重新检查，发送新生成的 ZIP。");
            }
            foreach (var pair in Names)
            {
                var item = Data.Map(modules, pair.Key);
                var status = Data.Text(item, "status");
                // Source entries that are not dictionaries are dropped here and never analyzed.
                var sources = Data.List(Data.Get(item, "sources")).OfType<Dictionary<string, object>>().ToArray();
                var cover = new Coverage
                {
                    Module = pair.Value,
                    Status = status == "collected" ? "已采集" : status == "partial" ? "部分采集" : status == "no_records" ? "没有记录" : "未能采集",
                    Detail = ""
                };
                cover.Detail = sources.Length + " 处来源；采集状态不代表功能是否正常。";
                // For onecut, the default detail is replaced unless at least one source reports a
                // taskCount above zero.
                if (pair.Key == "onecut")
                {
                    var hasConcreteTask = sources.Any(s => Data.Number(Data.Map(s, "evidence"), "taskCount") > 0);
                    if (!hasConcreteTask)
                        cover.Detail = "未采集到具体任务，历史会话事件不能替代任务失败记录。";
                }
                // Runs last, so it overrides both earlier detail texts.
                if (status == "no_records" || item == null) cover.Detail = "没有证据可以判断该模块；遇到问题时保留现场再检查。";
                result.Coverage.Add(cover);
                foreach (var source in sources)
                {
                    var evidence = Data.Get(source, "evidence");
                    var sourceTime = Data.Text(source, "lastWriteUtc");
                    var sourcePath = Data.Text(source, "source");
                    // Every finding raised for this source carries its path through Add.
                    sourceContext = sourcePath;
                    // Check items and read-failure items are examined for every module before the
                    // module-specific analyzers run.
                    AnalyzeChecks(evidence, pair.Value, sourceTime);
                    AnalyzeReadFailures(evidence, pair.Value, sourceTime);
                    if (pair.Key == "accounts") AnalyzeAccount(evidence as Dictionary<string, object>, sourceTime);
                    else if (pair.Key == "onecut") AnalyzeOneCut(evidence as Dictionary<string, object>, sourceTime);
                    else if (pair.Key == "runtime" || pair.Key == "updates")
                    {
                        // For runtime and updates, only plain log lines are scanned. Task trees
                        // are not walked.
                        AnalyzeLines(evidence, pair.Value);
                    }
                    else if (pair.Key == "crashes")
                    {
                        foreach (var c in Data.List(evidence).OfType<Dictionary<string, object>>())
                            Add("crash", "历史记录", pair.Value, "曾记录到程序崩溃", Data.Text(c, "message"), Data.Text(c, "time"), "核对是否与故障发生时间一致，将诊断包发给客服。");
                    }
                    else
                    {
                        // Every remaining module gets both the recursive task scan and the
                        // log-line scan on the same evidence.
                        AnalyzeTaskTree(evidence, pair.Value, sourceTime, 0, "");
                        AnalyzeLines(evidence, pair.Value);
                    }
                    // These run in addition to the branch above, so an updates source is scanned
                    // both as log lines and as an update record.
                    if (pair.Key == "updates") AnalyzeUpdate(evidence, sourceTime);
                    if (pair.Key == "performance") AnalyzeLivePerformance(evidence, sourceTime);
                    // Installation sources whose path ends in "-begin" are not analyzed as
                    // installation records.
                    if (pair.Key == "installation" && !sourcePath.EndsWith("-begin", StringComparison.Ordinal))
                        AnalyzeInstallation(evidence, sourceTime);
                    if (pair.Key == "runtime") AnalyzePerformanceLog(evidence, sourceTime);
                }
            }
            // Collection issues only change coverage rows and never create findings.
            foreach (var issue in Data.List(Data.Get(root, "collectionIssues")).OfType<Dictionary<string, object>>())
            {
                string name;
                // An unknown module falls back to 采集完整性, which is not a Names value, so no
                // coverage row matches and the issue is not recorded.
                if (!Names.TryGetValue(Data.Text(issue, "module"), out name)) name = "采集完整性";
                var cover = result.Coverage.FirstOrDefault(x => x.Module == name);
                if (cover != null)
                {
                    cover.Status = "部分采集";
                    // Several issues for one module each add one line to the same row's detail.
                    cover.Detail += "\r\n" + Data.Clean(Data.Text(issue, "message"));
                }
            }
            // Sorts into three bands: 异常记录 first, then 需要核实 and 平台限制, then all others such as
            // 历史记录. OrderBy is stable, so insertion order is kept within each band.
            result.Findings = result.Findings.OrderBy(f => f.Level == "异常记录" ? 0 : (f.Level == "需要核实" || f.Level == "平台限制") ? 1 : 2).ToList();
            return result;
        }

        /// <summary>
        /// Reports every item that has a checkId and a status other than "passed". A failed status
        /// becomes 异常记录, and any other status, including an empty one, becomes 需要核实.
        /// </summary>
        private void AnalyzeChecks(object evidence, string module, string time)
        {
            foreach (var check in Data.List(evidence).OfType<Dictionary<string, object>>())
            {
                var id = Data.Text(check, "checkId");
                if (id.Length == 0) continue;
                var status = Data.Text(check, "status");
                if (status == "passed") continue;
                var at = Data.Text(check, "timestamp");
                if (at.Length == 0) at = time;
                var level = status == "failed" ? "异常记录" : "需要核实";
                Add("check-" + id, level, module, Data.Text(check, "title"), Data.Text(check, "detail"), at, Data.Text(check, "advice"));
            }
        }

        /// <summary>
        /// Handles only items without a checkId, so an item is never reported by both this method
        /// and AnalyzeChecks.
        /// </summary>
        private void AnalyzeReadFailures(object evidence, string module, string time)
        {
            foreach (var item in Data.List(evidence).OfType<Dictionary<string, object>>())
            {
                if (Data.Text(item, "checkId").Length > 0) continue;
                var category = Data.Text(item, "errorCategory");
                if (category.Length == 0) continue;
                var at = Data.Text(item, "timestamp");
                if (at.Length == 0) at = time;
                // For these three categories the 平台限制 level makes Add replace the advice passed
                // here with its fixed platform text.
                var restricted = category == "AccessDenied" || category == "RateLimited" || category == "NeedVerification";
                var detail = "分类：" + category + "；HTTP " + Data.Text(item, "httpStatus") + "；业务码 " + Data.Text(item, "businessCode");
                Add("read-" + category, restricted ? "平台限制" : "需要核实", module, "已记录平台读取失败", detail, at,
                    restricted ? "在同一账号的官方网站核对权限、安全验证或访问额度；诊断不会绕过平台限制。" : "核对故障时间和请求分类；单凭该记录不能确定网络、平台或客户端谁导致失败。");
            }
        }

        /// <summary>
        /// Reads an update record and reports a recorded error and a pending reboot as separate
        /// findings.
        /// </summary>
        private void AnalyzeUpdate(object evidence, string time)
        {
            var r = evidence as Dictionary<string, object>;
            if (r == null) return;
            // Takes the first non-empty value of primaryError, error and Error, in that order.
            var error = Data.Text(r, "primaryError");
            if (error.Length == 0) error = Data.Text(r, "error");
            if (error.Length == 0) error = Data.Text(r, "Error");
            if (error.Length > 0) Add("update-record-error", "异常记录", "软件更新", "更新记录包含失败原因", error, time, "保留更新日志和恢复标记；请客服核对原始安装失败及回滚结果，不要连续重复更新。");
            if (Data.True(r, "pendingReboot") || Data.True(r, "PendingReboot"))
                Add("update-awaiting-reboot", "需要核实", "软件更新", "更新记录显示需要重启", "这是记录中的状态，需核对本次更新时间；不会自动重启电脑。", time, "保存工作，按软件提示重启；若重启后版本仍旧，将诊断包发给客服。");
        }

        /// <summary>
        /// Reads live samples and reports system memory pressure and process windows that stopped
        /// responding.
        /// </summary>
        private void AnalyzeLivePerformance(object evidence, string time)
        {
            var capture = evidence as Dictionary<string, object>;
            if (capture == null) return;
            var samples = Data.List(Data.Get(capture, "samples")).OfType<Dictionary<string, object>>().ToArray();
            // Only memory readings marked as successful are counted.
            var memory = samples.Select(s => Data.Map(s, "systemMemory")).Where(m => m != null && Data.True(m, "readSucceeded")).ToArray();
            // Counts qualifying samples anywhere in the capture, not only consecutive ones. For
            // example, samples of 95%/400 MiB, 92%/300 MiB and 91%/500 MiB give 3, which reaches
            // the threshold. The byte limit is 536870912, which is 512 MiB.
            var sustainedMemoryPressure = memory.Count(m => Data.Number(m, "loadPercent") >= 90 && Data.Number(m, "availablePhysicalBytes") < 512 * 1048576L);
            if (sustainedMemoryPressure >= 3)
                Add("live-memory-pressure", "需要核实", "现场卡顿与资源占用", "采样期间系统可用内存持续偏低",
                    sustainedMemoryPressure + " 次采样的内存使用率至少90%，可用物理内存低于512MiB；这不能单独证明本软件泄漏或定位阻塞方法。",
                    time, "保持故障窗口，核对同时运行的软件和报告中的进程资源变化；不要直接删除任务或缓存。");

            var processes = samples.SelectMany(s => Data.List(Data.Get(s, "processes"))).OfType<Dictionary<string, object>>();
            // Groups by pid plus start time, so a reused pid with a different start time counts as
            // a separate process. WebView2 child processes are excluded.
            foreach (var processGroup in processes.Where(p => Data.Text(p, "role") != "child-webview2").GroupBy(p => Data.Text(p, "pid") + "/" + Data.Text(p, "startUtc")))
            {
                var group = processGroup.ToArray();
                // A process must appear in at least three samples to be judged.
                if (group.Length < 3) continue;
                var unresponsive = 0;
                var windowsHung = 0;
                foreach (var p in group)
                {
                    var windows = Data.List(Data.Get(p, "windowChecks")).OfType<Dictionary<string, object>>().ToArray();
                    // A sample counts only when some window probe returned an explicit boolean
                    // false. A missing probe value does not count.
                    if (windows.Any(w => Data.Get(w, "respondsWithin150ms") is bool && !Data.True(w, "respondsWithin150ms"))) unresponsive++;
                    if (windows.Any(w => Data.True(w, "windowsHungFlag"))) windowsHung++;
                }
                // 无窗口的后台进程没有窗口探测结果，不应把它归为“无响应”。
                if (unresponsive >= 3 || windowsHung >= 2)
                {
                    var p = group[0];
                    var label = Data.Text(p, "brandName") + " " + Data.Text(p, "name") + "（PID " + Data.Text(p, "pid") + "）";
                    // The process key is part of the rule, so each process is deduplicated
                    // separately. For example, 3 timeouts and 1 hung flag give 需要核实 with the
                    // timeout title, while 2 hung flags give 异常记录.
                    Add("live-window-" + processGroup.Key, windowsHung >= 2 ? "异常记录" : "需要核实", "现场卡顿与资源占用",
                        windowsHung >= 2 ? "Windows 多次检测到软件窗口未响应" : "软件窗口多次响应超时",
                        label.Trim() + "；" + unresponsive + " 次150毫秒探测超时，" + windowsHung + " 次Windows未响应标记。无窗口的后台进程不参与判断；不能据此认定死锁或安装失败。",
                        time, "将本报告和故障时间交给维护人员，结合安装事务、业务日志及CPU/读写变化定位；不要强行删除更新目录。");
                }
            }
        }

        /// <summary>
        /// Reports error lines from a runtime installer log and the outcome of an installation
        /// transaction.
        /// </summary>
        private void AnalyzeInstallation(object evidence, string time)
        {
            var r = evidence as Dictionary<string, object>;
            if (r == null) return;
            // 只有失败行或非零退出码可作为安装线索；正常行中总会包含 return code 0。
            var recentFailureText = Data.List(Data.Get(r, "records")).OfType<Dictionary<string, object>>().Reverse()
                .Where(rec => Regex.IsMatch(Data.Text(rec, "message"), @"error|failed|HRESULT|失败|(?:exit|return)\s*code", RegexOptions.IgnoreCase))
                .Take(5);
            foreach (var rec in recentFailureText)
            {
                var message = Data.Text(rec, "message");
                // Captures each numeric or hex code that follows error, error code, HRESULT, exit
                // code or return code, with or without ":" or "=" between them.
                var codes = Regex.Matches(message, @"(?:error(?:\s*code)?|HRESULT|(?:exit|return)\s*code)\s*[:=]?\s*(0x[0-9a-f]+|\d+)\b", RegexOptions.IgnoreCase).Cast<Match>().ToArray();
                // For example, "exit code: 0" is all zeros and is skipped unless the text also
                // says failed. "return code 0x80070005" is reported. A message that matches with
                // no code at all gives an empty set, so onlyZero is false and the message is
                // reported.
                var onlyZero = codes.Length > 0 && codes.All(m => Regex.IsMatch(m.Groups[1].Value, @"^(?:0+|0x0+)$", RegexOptions.IgnoreCase));
                if (!onlyZero || Regex.IsMatch(message, "failed|失败", RegexOptions.IgnoreCase))
                    Add("webview-installer-record", "历史记录", "安装事务与恢复", "运行时安装日志包含错误线索", message, Data.Text(rec, "timestamp"), "核对是否对应本次安装、退出码和实际运行时状态；通用提示不能单独证明网络故障。");
            }
            var result = Data.Map(r, "result");
            var resultTime = Data.Text(result, "CompletedAtUtc");
            if (resultTime.Length == 0) resultTime = time;
            // Only an explicit boolean false counts as failure. A missing Success value falls
            // through to the incomplete-transaction check below.
            if (Data.Get(result, "Success") is bool && !Data.True(result, "Success"))
            {
                var failCode = Data.Text(result, "DiagnosticError");
                if (failCode.Length == 0) failCode = Data.Text(result, "Message");
                // Lists at most the first five failed files, each as "Path：Error".
                var failedFiles = Data.List(Data.Get(r, "failedFiles")).OfType<Dictionary<string, object>>()
                    .Take(5).Select(f => Data.Text(f, "Path") + "：" + Data.Text(f, "Error"));
                Add("installer-failed", "异常记录", "安装事务与恢复",
                    Data.True(result, "RolledBack") ? "安装更新失败，记录显示已回滚" : "安装更新失败，尚未确认完整回滚",
                    failCode + "\r\n" + string.Join("\r\n", failedFiles), resultTime,
                    "保留安装和恢复目录，由维护人员核对失败文件、原始错误及回滚结果；不要连续重复更新或手工清理。");
            }
            if (Data.True(result, "PendingReboot"))
                Add("installer-reboot", "需要核实", "安装事务与恢复", "安装记录等待重启或恢复", "PendingReboot=true；需核对本次记录和恢复标记，工具不会自动重启。", resultTime, "先保存工作，按软件提示处理，并保留诊断包供维护人员核对。");
            // Applies when no boolean outcome exists. Even then, a finding is raised only when a
            // transaction phase or journal state shows that an install began.
            if (result == null || !(Data.Get(result, "Success") is bool))
            {
                var phase = Data.Text(Data.Map(r, "transaction"), "Phase");
                var state = Data.Text(Data.Map(r, "journal"), "State");
                if (phase.Length > 0 || state.Length > 0)
                    Add("installer-incomplete", "需要核实", "安装事务与恢复", "已发现安装事务，未取得完成结果",
                        "事务阶段：" + phase + "；备份记录：" + state + "。仍有CPU或读写活动不能证明安装成功。", time, "保持安装窗口，结合现场进程采样及恢复记录判断进度；不能仅凭阶段名称确认死锁。");
            }
        }

        private void AnalyzePerformanceLog(object evidence, string time)
        {
            // 日志中的恢复绘制耗时包含等待/UI线程排队，不能表述为截图或绘制本身的耗时。
            foreach (var line in Data.List(evidence).OfType<string>().Where(s => s.Contains("MainWindowRestorePaintCompleted")).Take(3))
            {
                // For example, "MainWindowRestorePaintCompleted 7400ms" passes the 5000 ms limit
                // and is shown as 7.4 秒. The three-line cap is applied before parsing, so marker
                // lines without a duration still use up a slot.
                var match = Regex.Match(line, @"MainWindowRestorePaintCompleted\s+(\d+)ms");
                long ms;
                if (match.Success && long.TryParse(match.Groups[1].Value, out ms) && ms >= 5000)
                    Add("slow-restore-log", "历史记录", "启动与运行", "日志曾记录窗口恢复缓慢",
                        (ms / 1000.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " 秒；" + line,
                        time, "总耗时包含排队和等待，不能全部归因于截图或绘制；在当前卡顿发生时重新检查现场窗口和资源。");
            }
        }

        /// <summary>
        /// Builds one label per account record and reports login, identity, business, Qianchuan
        /// field and validation errors.
        /// </summary>
        private void AnalyzeAccount(Dictionary<string, object> e, string time)
        {
            if (e == null) return;
            var slot = Data.Text(e, "session_slot");
            var shop = Data.Text(e, "shop_id");
            // Prefers the shop id. For example, an empty shop with slot "2" gives "账户槽位 2", and
            // when both are empty the label is "账户".
            var label = shop.Length == 0 ? "账户槽位 " + slot : "店铺 " + shop;
            if (slot.Length == 0 && shop.Length == 0) label = "账户";
            var attempt = Data.Text(e, "last_attempt");
            // The last attempt time, when present, replaces the source time for every finding from
            // this record.
            if (attempt.Length > 0) time = attempt;
            if (Data.True(e, "login_expired_detected"))
                Add("login-expired", "异常记录", "账户与千川同步", label + " 记录为登录失效", Data.Text(e, "login_state_reason"), time, "从主软件打开对应账户，完成登录或安全验证后再同步。");
            var identityError = Data.Text(e, "last_identity_error");
            var businessError = Data.Text(e, "last_business_error");
            if (shop.Length == 0 && (identityError.Length > 0 || businessError.Length > 0))
            {
                // 店铺 ID 缺失通常表示该历史会话尚未验证，而不能当作已确认店铺身份失败。
                Add("unverified-account", "需要核实", "账户与千川同步", label + " 尚未验证店铺身份",
                    string.Join("\r\n", new[] { identityError, businessError }.Where(x => x.Length > 0).Distinct()), time,
                    "请在主软件核对该槽位是否仍在使用，以及选择的店铺是否正确。没有店铺身份时，不能把它算成一家真实店铺掉线。");
                // Cleared so the identity and business rules below do not report the same errors a
                // second time as confirmed failures.
                identityError = "";
                businessError = "";
            }
            if (identityError.Length > 0 && !Data.True(e, "last_identity_attempt_success"))
                Add("identity-failed", "异常记录", "账户与千川同步", label + " 身份同步失败", identityError, time, identityError.Contains("未分类") ? "这条记录没有底层异常，暂不能判断原因。保留当前状态，重新检查并把诊断包发给客服。" : "在主软件核对该店铺登录状态，再同步；仍失败时发送诊断包。");
            // Skipped when the text equals the identity error, so one message is not reported
            // twice.
            if (businessError.Length > 0 && businessError != identityError && !Data.True(e, "last_business_attempt_success"))
                Add("business-failed", "异常记录", "账户与千川同步", label + (businessError.Contains("字段不完整") ? " 经营数据校验失败" : " 经营数据同步失败"), businessError + (Data.True(e, "last_identity_attempt_success") ? "\r\n同次账户身份校验通过；这不等于经营数据同步成功。" : ""), time, "缺失数据不能当作零。请客服核对平台返回格式和读取过程，不要据此判断店铺没有成交。");

            var fields = new[] { new[] { "last_balance_error", "余额" }, new[] { "last_overview_error", "千川汇总" }, new[] { "last_plan_error", "计划列表" } };
            foreach (var field in fields)
            {
                var error = Data.Text(e, field[0]);
                if (error.Length == 0) continue;
                // Only balance and overview have success flags. A plan-list error is reported
                // whenever its text is present.
                var success = field[0] == "last_balance_error" ? Data.True(e, "last_balance_attempt_success") : field[0] == "last_overview_error" ? Data.True(e, "last_overview_attempt_success") : false;
                if (!success) Add("qianchuan-" + field[0], "异常记录", "账户与千川同步", label + " " + field[1] + "同步失败", error, time, "先在主软件核对当前选择的千川账户；把本条错误和诊断包发给客服，进一步核对授权、接口和数据范围。");
            }
            var validation = Data.Text(e, "validation_error");
            if (validation.Length > 0)
                Add("qianchuan-validation", "异常记录", "账户与千川同步", label + " 千川数据未通过校验", validation + "\r\n" + Data.Text(e, "core_metrics_parse_error"), Data.Text(e, "captured_at").Length > 0 ? Data.Text(e, "captured_at") : time, "需要核对请求范围和返回字段，不能把校验失败的数据作为零展示。");
        }

        /// <summary>
        /// Reports failed tasks and tasks that are still waiting for confirmation.
        /// </summary>
        private void AnalyzeOneCut(Dictionary<string, object> e, string time)
        {
            if (e == null) return;
            // 只读取任务行；不要用全局文本扫描判断状态，否则历史“积分不足”的会话事件会误判为当前任务失败。
            foreach (var item in Data.List(Data.Get(e, "tasks")).OfType<Dictionary<string, object>>())
            {
                var status = Data.Text(item, "Status");
                var error = Data.Text(item, "ErrorMessage");
                var itemTime = Data.Text(item, "UpdatedAt");
                if (itemTime.Length == 0) itemTime = time;
                var taskNo = Data.Text(item, "LocalTaskId");
                // The task number falls back from LocalTaskId to Id.
                if (taskNo.Length == 0) taskNo = Data.Text(item, "Id");
                if (status == "Failed" || status == "UploadFailed")
                    Add("onecut-failed", "异常记录", "一刀不剪", error.Contains("视频来源不是千川") ? "素材来源校验未通过" : "任务失败", (error.Length == 0 ? "任务记录为失败，但没有具体错误。" : error) + "\r\n任务编号：" + taskNo + "\r\n平台视频编号：" + Data.Text(item, "PlatformVideoId"), itemTime, "不要把本任务视为上传成功。将诊断包发给客服，核对上传返回的视频标识与平台验收结果。");
                else if (status == "WaitingConfirmation")
                    Add("onecut-confirmation", "需要核实", "一刀不剪", "任务等待平台确认", "任务编号：" + taskNo + "；当前状态 WaitingConfirmation。", itemTime, "先查看千川对应账户和计划是否已收到素材，避免在结果不明时反复上传。");
            }
        }

        /// <summary>
        /// Walks evidence recursively, up to depth 14 and 200 items per list. It carries the
        /// nearest task identifier and timestamp down to child nodes and reports nodes that have
        /// errors or a failure status.
        /// </summary>
        private void AnalyzeTaskTree(object node, string module, string time, int depth, string context)
        {
            if (node == null || depth > 14) return;
            if (node is System.Collections.IList)
            {
                foreach (var item in ((System.Collections.IEnumerable)node).Cast<object>().Take(200)) AnalyzeTaskTree(item, module, time, depth + 1, context);
                return;
            }
            var d = node as Dictionary<string, object>;
            if (d == null) return;
            // Items with a checkId were already reported by AnalyzeChecks.
            if (Data.Text(d, "checkId").Length > 0) return;
            // The loop does not break, so the last non-empty key wins. With both taskNo=7 and
            // id=abc, the context is "id=abc".
            foreach (var k in new[] { "taskNo", "traceId", "id", "Id" })
            {
                var v = Data.Text(d, k);
                if (v.Length > 0) context = k + "=" + v;
            }
            // Takes the first non-empty timestamp key. Child nodes inherit it unless they carry
            // their own.
            foreach (var k in new[] { "updatedAt", "UpdatedAt", "createdAt", "CreatedAt" })
                if (Data.Text(d, k).Length > 0) { time = Data.Text(d, k); break; }
            // Plan tasks with a CreationStatus use the dedicated rules and then recurse, without
            // applying the generic status logic.
            if (module == "建计划与素材上传" && Data.Text(d, "CreationStatus").Length > 0)
            {
                AnalyzeAutoPlanTask(d, module, time, context);
                foreach (var k in new[] { "tasks", "Tasks", "records", "items", "detail", "data", "result", "results" })
                    AnalyzeTaskTree(Data.Get(d, k), module, time, depth + 1, context);
                return;
            }
            var status = Data.Text(d, "status");
            if (status.Length == 0) status = Data.Text(d, "Status");
            if (status.Length == 0) status = Data.Text(d, "State");
            bool success = Regex.IsMatch(status, @"^(succeeded|success|completed|uploadcompleted)$", RegexOptions.IgnoreCase);
            // Returns before recursing, so children of a succeeded or cancelled node are never
            // scanned.
            if (success || Regex.IsMatch(status, @"^(cancelled|canceled|已取消|主动取消)$", RegexOptions.IgnoreCase)) return;
            var errors = new List<string>();
            foreach (var k in new[] { "error", "Error", "errorMessage", "ErrorMessage" })
            {
                var v = Data.Text(d, k);
                if (v.Length > 0) errors.Add(v);
            }
            // Reason fields count as errors only when the status itself reads as a failure.
            if (Regex.IsMatch(status, @"^(failed|failure|error|uploadfailed|失败|执行失败)$", RegexOptions.IgnoreCase))
            {
                foreach (var k in new[] { "reason", "Reason" })
                {
                    var v = Data.Text(d, k);
                    if (v.Length > 0) errors.Add(v);
                }
            }
            var failure = Data.Map(d, "failure");
            if (failure != null)
            {
                if (Data.Text(failure, "message").Length > 0) errors.Add(Data.Text(failure, "message"));
                if (Data.Text(failure, "traceId").Length > 0) context += " traceId=" + Data.Text(failure, "traceId");
            }
            // Joins all errors into the evidence. A match in PlatformRestriction raises the 平台限制
            // level instead of 异常记录.
            if (errors.Count > 0)
                Add("task-failure", PlatformRestriction(string.Join(" ", errors)) ? "平台限制" : "异常记录", module, "任务记录包含错误", string.Join("\r\n", errors.Distinct()) + "\r\n" + context, time, module == "AI 视频" ? "请客服凭任务编号核对生成服务；失败记录本身不能证明已扣费或已退款。" : "结合任务时间核对软件中的实际状态，把诊断包发给客服。");
            else if (Regex.IsMatch(status, @"^(failed|failure|error|uploadfailed)$", RegexOptions.IgnoreCase) && !ContainsFailure(d, 0))
            {
                Add("task-missing-error", "需要核实", module, "任务失败但原因未记录", context, time, "保留失败任务，重新检查并交给客服进一步核对。");
            }
            foreach (var k in new[] { "tasks", "Tasks", "records", "items", "detail", "data", "result", "results" })
                AnalyzeTaskTree(Data.Get(d, k), module, time, depth + 1, context);
        }

        /// <summary>
        /// Judges creation and pause results separately, so one task can yield a creation finding
        /// and a pause finding.
        /// </summary>
        private void AnalyzeAutoPlanTask(Dictionary<string, object> d, string module, string time, string context)
        {
            var creation = Data.Text(d, "CreationStatus");
            var pauseStatus = Data.Text(d, "PauseStatus");
            var creationError = Data.Text(d, "ErrorReason");
            var pauseError = Data.Text(d, "PauseErrorReason");
            var createFailed = Regex.IsMatch(creation, @"^(发布失败|未建成|执行失败|创建失败|Failed|Failure|Error)$", RegexOptions.IgnoreCase);
            var createUnknown = Regex.IsMatch(creation, @"^(待人工确认|待核实|Unknown|PendingConfirmation)$", RegexOptions.IgnoreCase);
            // A creation status of "已创建，暂停待确认" also counts as an unconfirmed pause, whatever
            // PauseStatus says.
            var pauseUnknown = Regex.IsMatch(pauseStatus, @"^(暂停待确认|暂停中|Unknown|PendingConfirmation)$", RegexOptions.IgnoreCase) || creation == "已创建，暂停待确认";
            var pauseFailed = Regex.IsMatch(pauseStatus, @"^(暂停失败|执行失败|Failed|Failure|Error)$", RegexOptions.IgnoreCase);
            var cancelled = Regex.IsMatch(creation, @"^(已取消|未发送|已跳过|Cancelled|Canceled|Skipped)$", RegexOptions.IgnoreCase);
            // Level depends on whether a reason was recorded: with creationError it is 异常记录, and
            // without it 需要核实.
            if (createFailed) Add("autoplan-create-failed", creationError.Length > 0 ? "异常记录" : "需要核实", module, "自动计划创建失败", (creationError.Length > 0 ? creationError : "任务失败但原因未记录") + "\r\n" + context, time, "结合任务时间核对软件中的实际状态，把诊断包发给客服。");
            else if (createUnknown) Add("autoplan-create-unknown", "需要核实", module, "自动计划创建结果待核实", creationError + "\r\n" + context, time, "先核对官方计划列表，确认结果前不要重复创建。");
            // Cancelled or skipped tasks never get a pause finding. If both pause flags apply, the
            // unknown case decides the level and title.
            if (!cancelled && (pauseFailed || pauseUnknown))
                Add("autoplan-pause", pauseUnknown ? "需要核实" : "异常记录", module, pauseUnknown ? "自动计划暂停待核实" : "自动计划暂停失败", (pauseError.Length > 0 ? pauseError : pauseStatus) + "\r\n" + context, time, "先核对官方计划的暂停状态，确认结果前不要重复创建。");
        }

        /// <summary>
        /// Uses the same error fields, failure-status reason check, limits and child keys as
        /// AnalyzeTaskTree, and returns true if any node in the subtree carries error text. Unlike
        /// AnalyzeTaskTree, it does not stop at succeeded nodes or at nodes with a checkId.
        /// </summary>
        private static bool ContainsFailure(object node, int depth)
        {
            if (node == null || depth > 14) return false;
            var list = node as System.Collections.IList;
            if (list != null) return list.Cast<object>().Take(200).Any(x => ContainsFailure(x, depth + 1));
            var d = node as Dictionary<string, object>;
            if (d == null) return false;
            if (Data.Text(Data.Map(d, "failure"), "message").Length > 0 || new[] { "error", "Error", "errorMessage", "ErrorMessage" }.Any(k => Data.Text(d, k).Length > 0)) return true;
            var status = Data.Text(d, "status");
            if (status.Length == 0) status = Data.Text(d, "Status");
            if (status.Length == 0) status = Data.Text(d, "State");
            if (Regex.IsMatch(status, @"^(failed|failure|error|uploadfailed|失败|执行失败)$", RegexOptions.IgnoreCase) && new[] { "reason", "Reason" }.Any(k => Data.Text(d, k).Length > 0)) return true;
            return new[] { "tasks", "Tasks", "records", "items", "detail", "data", "result", "results" }.Any(k => ContainsFailure(Data.Get(d, k), depth + 1));
        }

        private static bool PlatformRestriction(string text)
        {
            // Null text is treated as empty. The numeric code must stand as a whole word, and the
            // other patterns are phrases found anywhere in the text.
            return Regex.IsMatch(text ?? "", @"(?:\b600002\b|环境存在风险|未达到.*门槛|访问频繁|次数.*限制|需要.*验证)", RegexOptions.IgnoreCase);
        }

        private void AnalyzeLines(object value, string module)
        {
            // 日志既可能是“历史记录”，也可能当前就失败；因此只在有明确失败词时列出，并标明来源。
            var lines = Data.List(value).OfType<string>().Where(x => Regex.IsMatch(x, @"stage=failed\b|登录已失效|同步失败|上传失败|生成失败|编码失败|更新失败|校验失败|组件版本不匹配|签名无效|启动自检|ROI.*(?:超时|失败)|ui.*(?:failed|timeout)|Exception:", RegexOptions.IgnoreCase)).Distinct().Take(10);
            foreach (var line in lines)
            {
                // Only a leading "yyyy-MM-dd HH:mm:ss" stamp is used. Without one, the time is
                // empty and is displayed as 未记录.
                var match = Regex.Match(line, @"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}(?:\.\d+)?");
                var t = match.Success ? match.Value : "";
                Add("historical-log", "历史记录", module, "曾记录到失败提示", line, t, "这是一条历史日志。先核对故障发生时间，不能据此断定账户现在仍掉线或任务仍失败。");
            }
        }

        /// <summary>
        /// Every finding passes through here, and the order of steps matters. First the level may
        /// be downgraded, then the text is cleaned, then the source is appended, and only then is
        /// the duplicate key checked.
        /// </summary>
        private void Add(string rule, string level, string module, string title, string evidence, string time, string advice)
        {
            // 仅依据可解析的记录时间判断历史记录；没有时间的运行配置或资源快照保留当前结论，不能伪装成已核实。
            if ((level == "异常记录" || level == "平台限制"))
            {
                DateTimeOffset d;
                if (DateTimeOffset.TryParse(time, out d))
                {
                    // 设备时钟误差较大时，不能把明显晚于采集时间的记录误判为“历史记录”。
                    if (reportTime != default(DateTimeOffset) && reportTime - d > TimeSpan.FromDays(1)) level = "历史记录";
                }
            }
            title = Data.Clean(title); evidence = Data.Clean(evidence); advice = Data.Clean(advice);
            // Because the downgrade above runs first, a restriction that became 历史记录 keeps the
            // advice its caller passed in.
            if (level == "平台限制") advice = "同账号同店铺先核对官方网站；平台限制不代表电脑损坏，也不保证换软件能解除。";
            if (!string.IsNullOrEmpty(sourceContext)) evidence += "\r\n记录来源：" + Data.Clean(sourceContext);
            // The key includes the appended source context, so the same rule and text from another
            // source is still added.
            if (!seen.Add(rule + "|" + title + "|" + evidence)) return;
            result.Findings.Add(new Finding { Rule = rule, Level = level, Module = module, Title = title, Evidence = evidence, Time = DisplayTime(time), Advice = advice });
        }

        /// <summary>
        /// Shows times at a fixed UTC+8 offset, so 00:00 UTC is shown as 08:00. A string without an
        /// offset is parsed as local time before conversion, and an unparsable value returns 未记录.
        /// </summary>
        private static string DisplayTime(string value)
        {
            DateTimeOffset d;
            if (!DateTimeOffset.TryParse(value, out d)) return "未记录";
            return d.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss") + "（北京时间）";
        }
    }
}
