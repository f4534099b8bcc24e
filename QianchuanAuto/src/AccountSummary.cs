/*
 * Checks what the Qianchuan page in a WebView2 control can do, and adapts page scripts to that,
 * alongside a small holder of account figures, a read-preparation exception and an idle-aware
 * scheduling helper. QianchuanPageCapabilities loads an embedded capability script once and runs
 * it in the page. CheckAsync turns its JSON into a status text, and RequireAsync polls it until
 * one capability flag is true. Rewrite swaps inline module lookups in a script for calls to
 * window.__cbQcModules and puts the capability script and a guard in front.
 * ControlConsoleScheduling records the last user input through a message filter and uses it to
 * choose slower polling intervals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    /// <summary>
    /// One account's headline figures on the home screen, beside the session they were read from.
    /// </summary>
    internal sealed class AccountSummary
    {
        public AccountSession Session { get; set; }
        public bool HasOverview { get; set; }
        public decimal Gmv { get; set; }
        public int Orders { get; set; }
        public decimal Spend { get; set; }
        public decimal BusinessRefundAmount { get; set; }
    }

    /// <summary>
    /// Carries the whole QianchuanReadResult so a catcher can inspect it; the exception message is
    /// taken from result.Message.
    /// </summary>
    internal sealed class QianchuanReadPreparationException : Exception
    {
        internal readonly QianchuanReadResult Result;
        internal QianchuanReadPreparationException(QianchuanReadResult result)
            : base(result.Message) { Result = result; }
    }

    internal static class QianchuanPageCapabilities
    {
        /// <summary>
        /// Cached text of the embedded capability script; it stays null until Script first reads
        /// the resource successfully, so a failed load is retried on the next access.
        /// </summary>
        static string source;
        internal static string Script
        {
            get
            {
                if (source != null) return source;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QianchuanAuto.RuntimeCapabilities.js"))
                {
                    if (stream == null) throw new InvalidOperationException("页面能力自检资源缺失。");
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) source = reader.ReadToEnd();
                }
                return source;
            }
        }
        /// <summary>
        /// Reports problems as status text instead of throwing when the option is off, the page is
        /// not ready or the JSON is null.
        /// </summary>
        internal static async Task<string> CheckAsync(CoreWebView2 core)
        {
            if (!ControlConsoleOptions.Current.PageCapabilities) return "C已关闭，使用原模块路径";
            Uri page;
            // Only an absolute URI on the Qianchuan host whose path has no "login" runs the
            // script; this Contains test is case-sensitive.
            if (!Uri.TryCreate(core.Source, UriKind.Absolute, out page) || page.Host != "qianchuan.jinritemai.com" || page.AbsolutePath.Contains("login"))
                return "等待千川页面就绪";
            string json = await BrowserStability.ExecuteScriptWithTimeoutAsync(core, Script);
            Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            if (values == null) return "千川页面已更新，此功能暂不可用";
            string text = new JavaScriptSerializer().Serialize(values);
            // The serialized flag map is logged under the "qianchuan-capabilities" tag, wrapped in
            // an exception object.
            BrowserStability.Log("qianchuan-capabilities", new InvalidOperationException(text));
            // These keys are read by indexer, so a result map without one of them throws
            // KeyNotFoundException; upload counts as available when either image or file upload
            // is.
            bool read = Convert.ToBoolean(values["ordinaryRead"]);
            bool official = Convert.ToBoolean(values["officialRequest"]);
            bool upload = Convert.ToBoolean(values["imageUpload"]) || Convert.ToBoolean(values["fileUpload"]);
            return "读取:" + (read ? "可用" : "不可用") + " 官方请求:" + (official ? "可用" : "千川页面已更新，此功能暂不可用") + " 上传:" + (upload ? "可用" : "千川页面已更新，此功能暂不可用");
        }
        /// <summary>
        /// True when the script text contains any of these three numeric literals; only such
        /// scripts are rewritten.
        /// </summary>
        internal static bool NeedsModules(string script)
        {
            return script != null && (script.Contains("273641") ||
                script.Contains("821544") || script.Contains("19193"));
        }
        /// <summary>
        /// Polls up to 10 times, waiting 500 between attempts but not after the last (nine waits),
        /// then throws with the capability name; returns at once when the option is off.
        /// </summary>
        internal static async Task RequireAsync(CoreWebView2 core, string capability)
        {
            if (!ControlConsoleOptions.Current.PageCapabilities) return;
            for (int attempt = 0; attempt < 10; attempt++)
            {
                string json = await BrowserStability.ExecuteScriptWithTimeoutAsync(core, Script);
                Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object value;
                if (values != null && values.TryGetValue(capability, out value) && Convert.ToBoolean(value)) return;
                if (attempt < 9) await BrowserStability.DelayAsync(500);
            }
            throw new InvalidOperationException("千川页面已更新，此功能暂不可用（" + capability + "）。");
        }
        /// <summary>
        /// Stricter than CheckAsync: it also requires https and matches "login" case-insensitively
        /// before checking the officialRequest flag.
        /// </summary>
        internal static async Task RequireImagePacketUploadAsync(CoreWebView2 core)
        {
            if (core == null || !Uri.TryCreate(core.Source, UriKind.Absolute, out Uri page) ||
                page.Scheme != "https" || page.Host != "qianchuan.jinritemai.com" ||
                page.AbsolutePath.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidOperationException("请先进入已登录的千川页面，再上传图片。");
            await RequireAsync(core, "officialRequest");
            // ExecuteScript returns the value as JSON, so a ready page yields "true"; a null
            // result is treated as empty and fails the check.
            string ready = await BrowserStability.ExecuteScriptWithTimeoutAsync(core,
                "Boolean(document.body&&typeof fetch==='function'&&typeof FormData==='function')");
            if (!string.Equals((ready ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("千川图片上传页面尚未就绪，请重新进入计划页面。");
        }
        /// <summary>
        /// Rewrites a page script so module lookups go through window.__cbQcModules, and puts the
        /// capability script and a flag guard in front of it.
        /// </summary>
        internal static string Rewrite(string script)
        {
            // Scripts marked as an owned request envelope return unchanged before the option or
            // module checks.
            if (script != null && script.StartsWith("/*QCA_OWNED_REQUEST_ENVELOPE*/",
                StringComparison.Ordinal)) return script;
            if (!ControlConsoleOptions.Current.PageCapabilities || !NeedsModules(script)) return script;
            // Read before the replacements because the regex below removes this text; it later
            // picks the requestWrapper capability.
            bool wrapper = script.Contains("window.__qcaOfficialRequestClient");
            // Each lazy Singleline pattern spans the inline lookup code up to a lookahead, so the
            // following code is kept and only the lookup is replaced.
            script = Regex.Replace(script, "let runtime=null,chunkName='';.*?(?=if\\(runtime\\)\\{try\\{const api=)",
                "let runtime=window.__cbQcModules.runtime(),chunkName=window.__cbQcModules.check().chunk;",
                RegexOptions.Singleline);
            script = Regex.Replace(script, "let req=null;let request=window\\.__qcaOfficialRequestClient;.*?(?=if\\(typeof request==='function'\\)\\{try\\{)",
                "let request=window.__cbQcModules.wrapper().hj;",
                RegexOptions.Singleline);
            // $1 carries over the original failure branch, either the throw or "return false;", so
            // the script fails the same way as before.
            script = Regex.Replace(script,
                "let officialRequire=window\\.__qcaUniPmcWebpackRequire;.*?if\\(typeof officialRequire!=='function'\\)(throw new Error\\('[^']*'\\);|return false;)",
                "let officialRequire=window.__cbQcModules.runtime();if(typeof officialRequire!=='function')$1",
                RegexOptions.Singleline);
            script = Regex.Replace(script,
                "const factories=officialRequire\\.m\\|\\|\\{\\};let moduleId=.*?const requestModule=officialRequire\\(moduleId\\);let officialRequest=.*?if\\(typeof officialRequest!=='function'\\)",
                "const moduleId=window.__cbQcModules.moduleId('request');let officialRequest=window.__cbQcModules.request();if(typeof officialRequest!=='function')",
                RegexOptions.Singleline);
            // Plain literal replacements run after the regexes and cover lookups that the patterns
            // do not match.
            script = script.Replace("runtime(821544)", "window.__cbQcModules.upload()")
                .Replace("runtime(19193)", "window.__cbQcModules.wrapper()")
                .Replace("req(19193)", "window.__cbQcModules.wrapper()")
                .Replace("factories[273641]?'273641':''", "window.__cbQcModules.moduleId('request')")
                .Replace("requestModule&&requestModule.ZP", "window.__cbQcModules.request()");
            bool packet = script.StartsWith("/*QCA_IMAGE_PACKET_UPLOAD*/", StringComparison.Ordinal);
            // The packet marker takes precedence, then ".lG(form)" means fileUpload and
            // ".FV(form)" imageUpload; otherwise requestWrapper or officialRequest. Example: a
            // non-packet script containing ".FV(form)" is guarded on imageUpload.
            string capability = packet ? "officialRequest"
                : (script.Contains(".lG(form)") ? "fileUpload"
                : (script.Contains(".FV(form)") ? "imageUpload" : (wrapper ? "requestWrapper" : "officialRequest")));
            // The capability script comes first, so window.__cbQcModules is set up before the
            // guard runs; the guard throws in the page when the chosen flag is falsy, and the
            // rewritten body then does not run.
            return Script + ";if(!window.__cbQcModules.check()[" +
                new JavaScriptSerializer().Serialize(capability) + "])throw new Error('千川页面已更新，此功能暂不可用');" + script;
        }
    }
    internal static class ControlConsoleScheduling
    {
        static bool initialized;
        static DateTime lastInputUtc = DateTime.UtcNow;
        /// <summary>
        /// The flag stops a second filter from being added on repeated calls.
        /// </summary>
        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            Application.AddMessageFilter(new InputFilter());
        }
        /// <summary>
        /// Slow when minimized or when no tracked input has arrived for 10 minutes.
        /// </summary>
        internal static bool Slow(bool minimized)
        {
            return minimized || DateTime.UtcNow - lastInputUtc >= TimeSpan.FromMinutes(10);
        }
        /// <summary>
        /// Picks the Qianchuan time only when a binding exists and it is strictly earlier. Example:
        /// business 10:00, Qianchuan 09:55 and bound gives 09:55; unbound gives 10:00.
        /// </summary>
        internal static DateTime EarliestDue(bool hasQianchuanBinding, DateTime business,
            DateTime qianchuan)
            => !hasQianchuanBinding || qianchuan >= business ? business : qianchuan;
        /// <summary>
        /// Active gives 75 and inactive 1800, doubled when slow, so the results are 75, 150, 1800
        /// or 3600.
        /// </summary>
        internal static int Interval(bool active, bool slow)
        {
            return (active ? 75 : 1800) * (slow ? 2 : 1);
        }
        sealed class InputFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message message)
            {
                // Key-down, key-up and the mouse message range refresh the idle timer; returning
                // false lets every message continue to its window.
                if (message.Msg == 0x0100 || message.Msg == 0x0101 || (message.Msg >= 0x0200 && message.Msg <= 0x020E)) lastInputUtc = DateTime.UtcNow;
                return false;
            }
        }
    }
}
