/*
 * Keeps a registry of browser views, each labelled with a purpose, and the process IDs of their
 * browser environments together with each process's start time. Read refreshes that process list
 * from each live view and collects private memory and total CPU time for processes that are still
 * the same ones. SampleAsync takes two Read samples one second apart and turns them into a CPU
 * percentage across all cores, plus totals and page counts per purpose. One lock guards both
 * dictionaries, and the slower process queries run on copies taken outside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal static class BrowserResourceRegistry
    {
        /// <summary>
        /// Maps each registered view to its purpose. Registering a view again only replaces its
        /// purpose.
        /// </summary>
        private static readonly Dictionary<WebView2, string> pages = new Dictionary<WebView2, string>();
        /// <summary>
        /// Maps each process ID to its UTC start time in ticks, used to tell whether the PID still
        /// belongs to the same process.
        /// </summary>
        private static readonly Dictionary<int, long> processStarts = new Dictionary<int, long>();
        private static readonly object sync = new object();

        internal static void Register(WebView2 view, string purpose)
        {
            // Invoke blocks until the call has run on the control's UI thread, so registration has
            // finished when Register returns.
            if (view.InvokeRequired) { view.Invoke((Action)(() => Register(view, purpose))); return; }
            lock (sync)
            {
                // Prevent a disposed temporary page from keeping its descriptor
                // (and CoreWebView2/process references) alive in this registry.
                if (!pages.ContainsKey(view)) view.Disposed += delegate { lock (sync) { pages.Remove(view); } };
                pages[view] = purpose;
            }
            if (view.CoreWebView2 != null) Remember(view.CoreWebView2.Environment);
        }
        /// <summary>
        /// Records every process reported by the environment. A process that cannot be opened, for
        /// example because it has already exited, is logged and skipped.
        /// </summary>
        internal static void Remember(CoreWebView2Environment environment)
        {
            if (environment == null) return;
            try
            {
                foreach (var process in environment.GetProcessInfos())
                {
                    try
                    {
                        using (var running = Process.GetProcessById(process.ProcessId))
                        {
                            // Windows may recycle a PID after WebView2 exits.
                            // Remember the original process start time so a
                            // recycled PID is not counted.
                            lock (sync) processStarts[running.Id] = running.StartTime.ToUniversalTime().Ticks;
                        }
                    }
                    catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "BrowserResourceRegistry.cs:32 BrowserResourceRegistry.Remember", null); }
                }
            }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "BrowserResourceRegistry.cs:32 BrowserResourceRegistry.Remember", null); }
        }
        /// <summary>
        /// Returns each live process ID with its private memory in bytes and its CPU seconds. It
        /// drops IDs whose process has exited, whose start time differs, or whose lookup throws.
        /// </summary>
        private static Dictionary<int, Tuple<long, double>> Read()
        {
            WebView2[] browsers;
            lock (sync) browsers = pages.Keys.ToArray();
            foreach (var view in browsers)
            {
                try
                {
                    // The invoked delegate repeats the disposal and core checks on the UI thread,
                    // and the synchronous Invoke means Remember has run before continue.
                    if (view.InvokeRequired) { view.Invoke((Action)(() => { if (!view.IsDisposed && view.CoreWebView2 != null) Remember(view.CoreWebView2.Environment); })); continue; }
                    if (view.IsDisposed || view.CoreWebView2 == null) continue;
                    Remember(view.CoreWebView2.Environment);
                }
                catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "BrowserResourceRegistry.cs:41 BrowserResourceRegistry.Read", null); }
            }
            var result = new Dictionary<int, Tuple<long, double>>();
            KeyValuePair<int, long>[] processes;
            lock (sync) processes = processStarts.ToArray();
            foreach (var item in processes)
            {
                try
                {
                    using (var process = Process.GetProcessById(item.Key))
                    {
                        if (!process.HasExited && process.StartTime.ToUniversalTime().Ticks == item.Value)
                            result[item.Key] = Tuple.Create(process.PrivateMemorySize64, process.TotalProcessorTime.TotalSeconds);
                        else lock (sync) processStarts.Remove(item.Key);
                    }
                }
                catch { lock (sync) processStarts.Remove(item.Key); }
            }
            return result;
        }
        /// <summary>
        /// CPU time counts only process IDs found in both samples, and a negative difference is
        /// clamped to zero. Example: 0.4 s of CPU over 1.0 s on 8 cores gives 0.4 / 1 / 8 × 100 =
        /// 5%. Memory comes from the second sample and is shown in MiB, where 1 MiB = 1048576
        /// bytes.
        /// </summary>
        internal static async Task<string> SampleAsync()
        {
            var before = Read();
            var watch = Stopwatch.StartNew();
            await Task.Delay(1000);
            var after = Read();
            var cpu = after.Where(p => before.ContainsKey(p.Key)).Sum(p => Math.Max(0, p.Value.Item2 - before[p.Key].Item2));
            var elapsed = watch.Elapsed;
            var percent = cpu / elapsed.TotalSeconds / Environment.ProcessorCount * 100;
            KeyValuePair<WebView2, string>[] snapshot;
            // The copied page list is grouped by purpose to report how many pages each purpose has
            // open.
            lock (sync) snapshot = pages.ToArray();
            return "全软件浏览器：进程=" + after.Count + "；私有内存=" + (after.Sum(p => p.Value.Item1) / 1048576.0).ToString("F0") +
                " MiB；CPU=" + percent.ToString("F2") + "%（全核，1秒样本）\r\n" +
                string.Join("\r\n", snapshot.GroupBy(p => p.Value).Select(g => g.Key + "：页面=" + g.Count())) +
                "\r\n" + ApplicationBrowserEnvironment.Diagnostics() + "\r\n共享进程资源按 PID 去重；不把同一进程的内存重复分摊给各页面。";
        }
    }
}
