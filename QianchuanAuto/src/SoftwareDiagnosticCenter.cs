/*
 * Opens a single diagnostic assistant window and gives it two capture callbacks: one reads the
 * live state of open windows, the other runs installation and runtime checks. Open reuses the
 * stored window while it is alive. Otherwise it builds a new one, adds a repair action when a
 * OneCutDownloadForm is found under the owner, and shows it over a visible owner. Both callbacks
 * return lists of dictionaries built by Check. The static field current is the only shared state,
 * and it is cleared when its window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal static class SoftwareDiagnosticCenter
    {
        /// <summary>
        /// Holds the one open assistant. A null or disposed value means Open must build a new
        /// window.
        /// </summary>
        private static Dorberel.Diagnostics.AssistantForm current;

        internal static void Open(Form owner)
        {
            // Calling Open again while the assistant is alive only recenters and focuses it, so
            // repeated requests never stack windows.
            if (current != null && !current.IsDisposed)
            {
                current.CenterOnParent();
                current.Activate();
                return;
            }
            Form visibleOwner = VisibleOwner(owner);
            // Searches the passed owner's control tree first, then the resolved visible owner,
            // because the two can differ when the owner is not itself top-level.
            OneCutDownloadForm oneCut = FindOneCutContext(owner) ?? FindOneCutContext(visibleOwner);
            var form = new Dorberel.Diagnostics.AssistantForm(
                AppDomain.CurrentDomain.BaseDirectory,
                MainForm.StabilityDataRoot,
                CaptureUi,
                CaptureNative);
            current = form;
            form.Text = BrandRuntime.Text("创爆") + " · 软件修复工具";
            form.FormClosed += delegate(object sender, FormClosedEventArgs e)
            {
                // The reference check stops an older assistant's close event from clearing a newer
                // assistant stored later.
                if (ReferenceEquals(current, form)) current = null;
            };
            // The repair action is offered only when a OneCut window exists, because the repair
            // delegate is bound to that window's instance.
            if (oneCut != null)
                form.ConfigureRepair("修复千川连接", oneCut.RepairUploadReadinessForDiagnosticsAsync);
            if (visibleOwner != null)
                form.Show(visibleOwner);
            else
                form.Show();
            // Centering runs after Show, once the owner has been assigned.
            form.CenterOnParent();
        }

        /// <summary>
        /// Picks a form fit to own a dialog. It tries, in order, the context's top-level form, the
        /// context's owner chain, any visible MainForm, and then the context itself. It returns
        /// null when none of these is visible.
        /// </summary>
        internal static Form VisibleOwner(Form context)
        {
            if (context == null || context.IsDisposed) return null;
            Form top = context.TopLevelControl as Form;
            if (top != null && top.TopLevel && top.Visible && !top.IsDisposed)
                return top;
            for (Form candidate = context.Owner; candidate != null; candidate = candidate.Owner)
                if (candidate.TopLevel && candidate.Visible && !candidate.IsDisposed)
                    return candidate;
            foreach (Form candidate in Application.OpenForms)
                if (candidate is MainForm && candidate.Visible && !candidate.IsDisposed)
                    return candidate;
            return context.TopLevel && context.Visible ? context : null;
        }

        /// <summary>从任一控件得到当前打开的一刀不剪窗口；无副作用定位。</summary>
        private static OneCutDownloadForm FindOneCutContext(Control root)
        {
            // A depth-first search that checks the root before its children and returns the first
            // match, so only one OneCut window per root is found.
            if (root == null || root.IsDisposed) return null;
            OneCutDownloadForm form = root as OneCutDownloadForm;
            if (form != null) return form;
            foreach (Control child in root.Controls)
            {
                OneCutDownloadForm found = FindOneCutContext(child);
                if (found != null) return found;
            }
            return null;
        }

        private static Dictionary<string, object> Check(
            string module,
            string id,
            string status,
            string title,
            string detail,
            string advice)
        {
            // The timestamp uses the round-trip "o" format in UTC, so entries sort and compare the
            // same on any machine.
            return new Dictionary<string, object>
            {
                { "module", module },
                { "checkId", id },
                { "status", status },
                { "title", title },
                { "detail", detail },
                { "advice", advice },
                { "timestamp", DateTime.UtcNow.ToString("o") }
            };
        }

        /// <summary>
        /// Matches windows by type name and reads their private fields by reflection. A field that
        /// is missing reads as null, so Equals(..., true) then gives false.
        /// </summary>
        internal static object CaptureUi()
        {
            var results = new List<object>();
            foreach (Form form in Application.OpenForms)
            {
                if (form.IsDisposed || !form.Visible
                    || form.GetType().Name != "RoiCalculatorWebHost") continue;
                Type type = form.GetType();
                Func<string, object> value = delegate(string name)
                {
                    var field = type.GetField(name,
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.NonPublic);
                    return field == null ? null : field.GetValue(form);
                };
                var clock = value("startupClock") as System.Diagnostics.Stopwatch;
                long elapsed = clock == null ? 0L : clock.ElapsedMilliseconds;
                bool ready = Equals(value("webReady"), true)
                    && Equals(value("bridgeReady"), true);
                bool failed = Equals(value("initializationFailed"), true);
                bool showingLegacy = Equals(value("showingLegacy"), true);
                // Worked cases. Not ready at 31000 ms gives failed. Not ready at 12000 ms gives
                // pending. No startupClock field gives unknown, unless initializationFailed is
                // true. Ready and not failed gives passed.
                string status = failed || (!ready && clock != null && elapsed >= 30000)
                    ? "failed" : (ready ? "passed"
                        : (clock == null ? "unknown" : "pending"));
                string detail = "页面就绪=" + ready + "；加载失败=" + failed
                    + "；原版回退=" + showingLegacy + "；耗时="
                    + (clock == null ? "此版本未提供加载计时" : elapsed + "ms");
                results.Add(Check("roi", "roi-live-ready", status,
                    "ROI 当前窗口加载状态", detail,
                    status == "failed" ? "关闭后重新打开；保留诊断包核对页面资源、浏览器初始化和桥接。"
                        : (clock == null ? "当前版本未提供加载计时，无法判断是否超过30秒；请保留诊断包核对就绪和失败记录。" : "加载不足30秒时不能直接判断卡死；正常显示后可重新检查。")));
            }

            // The set makes sure a OneCut window reached from more than one open form is reported
            // only once.
            var seen = new HashSet<OneCutDownloadForm>();
            foreach (Form form in Application.OpenForms)
            {
                OneCutDownloadForm oneCut = FindOneCutContext(form);
                if (oneCut == null || oneCut.IsDisposed || !seen.Add(oneCut))
                    continue;
                // A failure for one window becomes an unknown entry, so the remaining windows are
                // still captured.
                try { results.Add(oneCut.CaptureUploadReadinessForDiagnostics()); }
                catch (Exception error)
                {
                    results.Add(Check("onecut", "onecut-current-upload-preflight",
                        "unknown", "一刀不剪现场状态未能读取", error.GetType().Name,
                        "保留当前窗口后重新检查。"));
                }
            }
            return results;
        }

        /// <summary>
        /// Runs three checks, testing cancellation before and between them. Each check turns its
        /// own exception into a result entry. A cancellation, however, throws out of the method and
        /// drops any results gathered so far.
        /// </summary>
        internal static object CaptureNative(System.Threading.CancellationToken token)
        {
            var results = new List<object>();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            token.ThrowIfCancellationRequested();
            try
            {
                // Reads AppVersion as a compile-time constant. If the field is absent, GetField
                // returns null, and the resulting exception is caught below and recorded as
                // unknown.
                string version = Convert.ToString(typeof(MainForm)
                    .GetField("AppVersion",
                        System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Static)
                    .GetRawConstantValue());
                // The detail text states that no files were changed, so this check only reports
                // and never repairs.
                bool needsRepair = DorberelAutoUpdateClient
                    .NeedsInstallationRepair(root, version);
                results.Add(Check("runtime", "installed-managed-inventory",
                    needsRepair ? "failed" : "passed", "主程序及受管组件一致性",
                    needsRepair
                        ? "原生受管清单校验未通过；未修改任何文件。"
                        : "原生受管清单校验通过；保护脚本按原规则保留。",
                    "将报告交给客服核对具体文件；不要删除恢复标记或手工覆盖组件。"));
            }
            catch (Exception error)
            {
                results.Add(Check("runtime", "installed-managed-inventory", "unknown",
                    "受管清单无法核对", error.GetType().Name,
                    "将报告交给客服，不能据此认定安装正常。"));
            }
            token.ThrowIfCancellationRequested();

            try
            {
                string templatePath = System.IO.Path.Combine(root, "assets",
                    "selection-center", "product-insight.js");
                if (!System.IO.File.Exists(templatePath))
                    throw new System.IO.FileNotFoundException("增强查看模板缺失");
                var template = new System.IO.FileInfo(templatePath);
                // Rejects templates over 1048576 bytes (1 MiB) before ReadAllText loads the whole
                // file into memory.
                if (template.Length > 1048576L)
                    throw new System.IO.InvalidDataException(
                        "增强查看模板超过诊断读取上限");
                var compatibility = typeof(SelectionCenterWorkspace)
                    .GetMethod("ApplyProductInsightFilterHooks",
                    System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.NonPublic);
                if (compatibility == null)
                    throw new MissingMethodException("增强查看兼容检查方法缺失");
                string text = System.IO.File.ReadAllText(templatePath);
                // Invoking the static hook with the real template text is the test itself. Any
                // throw inside it arrives wrapped in TargetInvocationException.
                compatibility.Invoke(null, new object[] { text });
                results.Add(Check("selection", "enhanced-template-compatibility",
                    "passed", "增强查看模板与当前主程序兼容",
                    "实际安装程序集处理当前模板成功；这不代表平台查询已授权。",
                    "若仍不能查看，请保留错误提示并再次导出。"));
            }
            catch (Exception error)
            {
                // Unwrapping gives the hook's own message in the detail, rather than the generic
                // reflection wrapper.
                Exception cause = error is System.Reflection.TargetInvocationException
                    && error.InnerException != null ? error.InnerException : error;
                results.Add(Check("selection", "enhanced-template-compatibility",
                    "failed", "增强查看组件不兼容或缺失", cause.Message,
                    "由客服修复主程序兼容或补齐组件；本检查不会替换用户保留的脚本。"));
            }
            token.ThrowIfCancellationRequested();

            try
            {
                // Null arguments query the default installed runtime. When no runtime is found the
                // call throws, which marks the check failed.
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                results.Add(Check("runtime", "webview-runtime", "passed",
                    "WebView2 浏览器运行时已识别", version, "识别到运行时不代表每个网页都已加载成功。"));
            }
            catch (Exception error)
            {
                results.Add(Check("runtime", "webview-runtime", "failed",
                    "WebView2 运行时不可用", error.GetType().Name,
                    "请客服核对安装组件和系统运行时。"));
            }
            return results;
        }
    }
}
