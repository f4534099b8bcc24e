/*
 * Tests the diagnostics center from two sides: scans that write a zip report from local record
 * files plus pre-gathered and live checks, and analysis of a report read back from disk. The
 * analyser is checked on which records become findings, at what level and in what order. The
 * assistant window is filled from an imported JSON report and read through its private fields. A
 * live probe captures the ROI page's state, and the reader must refuse JSON that is not an object.
 * Each test works in its own temp folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dorberel.Diagnostics;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>Diagnostics center: scan and export, import and analyse, the assistant window.</summary>
    public class DiagnosticsTests
    {
        /// <summary>
        /// Each call returns a new empty folder under the system temp path, named with a GUID, so
        /// tests never share or clear each other's files; the folders are left in place afterwards.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "diag-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Builds one check record in the dictionary shape the collector takes; module, checkId and
        /// status decide the finding, while title, detail, advice and timestamp only fill it out.
        /// </summary>
        private static Dictionary<string, object> Check(string module, string id, string status)
        {
            return new Dictionary<string, object> { { "module", module }, { "checkId", id }, { "status", status }, { "title", "检查 " + id }, { "detail", "细节" }, { "advice", "建议" }, { "timestamp", DateTime.UtcNow.ToString("o") } };
        }

        [Fact]
        public void ScanExportsZipOfLocalRecordsAndLiveChecks()
        {
            // The data folder gets two local records for the analyser: a sync file that flags an
            // expired login for shop 12345, and a one-cut task record under the batches/tasks
            // path.
            string data = NewFolder(), output = NewFolder();
            File.WriteAllText(Path.Combine(data, "qianchuan_packet_sync_shop2.json"),
                "{\"session_slot\":\"shop2\",\"shop_id\":\"12345\",\"login_expired_detected\":true,\"login_state_reason\":\"登录已失效\"}");
            string tasks = Path.Combine(data, "one_cut", "background", "v1", "batches", "b1", "tasks");
            Directory.CreateDirectory(tasks);
            // The store writes the status enum as its number (8 = Failed).
            File.WriteAllText(Path.Combine(tasks, "t1.json"), "{\"LocalTaskId\":\"T-1\",\"Status\":8,\"ErrorMessage\":\"上传失败：网络中断\",\"PlatformVideoId\":\"v9\"}");

            // The list is passed as checks already gathered, and the delegate supplies checks
            // captured with the scan's token. The roi check fails and the runtime check passes, so
            // only the roi check should become a finding. When TestBrand.InstallDirectory is null,
            // the data folder is used as the install folder.
            string path = Collector.Run(TestBrand.InstallDirectory ?? data, data, output, null, false, CancellationToken.None,
                new List<object> { Check("roi", "roi-live-ready", "failed") },
                token => new List<object> { Check("runtime", "webview-runtime", "passed") });

            Assert.Equal(".zip", Path.GetExtension(path));
            Assert.Equal(output, Path.GetDirectoryName(path));
            // Reading the zip back and analysing it closes the loop: every record written above
            // must be found again.
            Analysis analysis = new DiagnosticAnalyzer().Analyze(ReportReader.Read(path));
            Assert.Contains(analysis.Findings, f => f.Rule == "login-expired" && f.Title.Contains("12345"));
            Assert.Contains(analysis.Findings, f => f.Rule == "onecut-failed" && f.Evidence.Contains("网络中断") && f.Evidence.Contains("T-1"));
            Assert.Contains(analysis.Findings, f => f.Rule == "check-roi-live-ready" && f.Level == "异常记录");
            // A passed check gives no finding, and a report this collector has just written must
            // raise no collector-old finding.
            Assert.DoesNotContain(analysis.Findings, f => f.Rule == "collector-old" || f.Rule == "check-webview-runtime");
            // No crash files were written, yet the crash module still appears in coverage, with a
            // no-records status.
            Assert.Equal("没有记录", analysis.Coverage.Single(c => c.Module == "崩溃记录").Status);
        }

        [Fact]
        public void ScanStopsWhenCancelled()
        {
            string output = NewFolder();
            // The token is cancelled before Run starts, so the scan must throw and leave no file
            // in the output folder.
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Assert.ThrowsAny<OperationCanceledException>(() => Collector.Run(output, output, output, null, true, cancelled.Token, null, null));
            Assert.Empty(Directory.GetFiles(output));
        }

        [Fact]
        public void ImportedReportFillsTheAssistantWindow()
        {
            string folder = NewFolder();
            string report = Path.Combine(folder, "customer.json");
            // A hand-written report in the exported JSON shape. One application lacks its
            // WebView2Loader.dll component, and one crash entry is dated well before the export
            // time.
            File.WriteAllText(report, "{\"exportedAtUtc\":\"2024-05-10T02:00:00Z\",\"collectorVersion\":\"2.0.1\","
                + "\"applications\":[{\"brandName\":\"创爆\",\"source\":\"C:\\\\App\",\"productVersion\":\"3.2.1\",\"components\":[{\"component\":\"WebView2Loader.dll\",\"present\":false}]}],"
                + "\"modules\":{\"crashes\":{\"status\":\"collected\",\"sources\":[{\"source\":\"crash.log\",\"evidence\":[{\"time\":\"2024-05-01T00:00:00Z\",\"message\":\"NullReferenceException\"}]}]}}}");
            using (var form = new AssistantForm(folder, folder, null, null))
            {
                form.CreateHandles(form);
                form.LoadReport(report, false);
                form.VerifyLayout();
                // The grid and the analysis are private fields, so they are read through
                // reflection; column 0 of each row holds the level text.
                var grid = (DataGridView)typeof(AssistantForm).GetField("findings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                var levels = grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToList();
                // The missing component ranks as an anomaly and the older crash as history, and
                // the anomaly row comes first.
                Assert.Equal(new[] { "异常记录", "历史记录" }, levels);
                var analysis = (Analysis)typeof(AssistantForm).GetField("analysis", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                // The software version is the brand name and the product version joined by a
                // space.
                Assert.Equal("创爆 3.2.1", analysis.SoftwareVersion);
                string text = analysis.ToText();
                // The summary counts match the two grid rows: one anomaly, none pending and one
                // history.
                Assert.Contains("异常 1  ·  待核实 0  ·  历史 1", text);
                Assert.Contains("WebView2Loader.dll", text);
            }
        }

        [Fact]
        public void LiveProbeReadsTheRoiPageState()
        {
            UiThread.Run(window =>
            {
                using (var frame = new Form())
                using (var roi = new RoiCalculatorWebHost(new LegacyRoiSettlementForm(0m, 0m, 0), NewFolder()))
                {
                    frame.Controls.Add(roi);
                    roi.Show();
                    frame.Show();
                    roi.ActivateForUser();
                    // Through reflection: the center joins the build with the one-cut page it repairs.
                    var center = typeof(AssistantForm).Assembly.GetType("QianchuanAuto.SoftwareDiagnosticCenter", true);
                    // CaptureUi is static and non-public, so it is invoked by reflection with no
                    // arguments. It returns check dictionaries in the same shape that Check
                    // builds.
                    var checks = (List<object>)center.GetMethod("CaptureUi", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                    var roiChecks = checks.Cast<Dictionary<string, object>>().Where(c => (string)c["checkId"] == "roi-live-ready").ToList();
                    Assert.NotEmpty(roiChecks);
                    // The host gets an empty folder for its page, so the page fails to load and
                    // the settlement calculator takes over. Every roi-live-ready check must be
                    // failed and report both facts in its detail.
                    Assert.All(roiChecks, c => Assert.Equal("failed", c["status"]));
                    Assert.All(roiChecks, c => Assert.Contains("加载失败=True；原版回退=True", (string)c["detail"]));
                }
                return Task.FromResult(0);
            });
        }

        [Fact]
        public void ReaderRejectsAReportThatIsNotAnObject()
        {
            string report = Path.Combine(NewFolder(), "report.json");
            // A JSON array is valid JSON but not an object at the root, and the reader must refuse
            // it with InvalidDataException.
            File.WriteAllText(report, "[1,2]");
            Assert.Throws<InvalidDataException>(() => ReportReader.Read(report));
        }

        [Fact]
        public void LevelsFollowRecordTimeAndPlatformWording()
        {
            // Three AI-video task records against one export time: A1 failed an hour before it
            // with a platform error code, A2 failed three days before it, and A3 succeeded
            // although one of its sub-tasks failed.
            var root = new Dictionary<string, object>
            {
                { "exportedAtUtc", "2024-05-10T02:00:00Z" }, { "collectorVersion", "2.0.1" },
                { "modules", new Dictionary<string, object> { { "aiVideo", new Dictionary<string, object> { { "status", "collected" }, { "sources", new object[] {
                    new Dictionary<string, object> { { "source", "tasks.json" }, { "evidence", new object[] {
                        new Dictionary<string, object> { { "taskNo", "A1" }, { "status", "failed" }, { "error", "错误码 600002" }, { "updatedAt", "2024-05-10T01:00:00Z" } },
                        new Dictionary<string, object> { { "taskNo", "A2" }, { "status", "failed" }, { "error", "生成超时" }, { "updatedAt", "2024-05-07T01:00:00Z" } },
                        new Dictionary<string, object> { { "taskNo", "A3" }, { "status", "succeeded" }, { "tasks", new object[] { new Dictionary<string, object> { { "status", "failed" }, { "error", "内部" } } } } }
                    } } } } } } } } }
            };
            var findings = new DiagnosticAnalyzer().Analyze(root).Findings.Where(f => f.Rule == "task-failure").ToList();
            // Only A1 and A2 give task-failure findings; the failed sub-task inside the successful
            // A3 adds none.
            Assert.Equal(2, findings.Count);
            // A1's error wording puts it at the platform-limit level, with advice to check the
            // official site using the same account and shop. A2, three days old, falls to the
            // history level.
            Assert.Equal("平台限制", findings[0].Level);
            Assert.StartsWith("同账号同店铺先核对官方网站", findings[0].Advice);
            Assert.Equal("历史记录", findings[1].Level);
            Assert.Contains("taskNo=A2", findings[1].Evidence);
        }
    }
}
