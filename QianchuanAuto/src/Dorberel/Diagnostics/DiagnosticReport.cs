/*
 * Loads a diagnostic report from a JSON file or from a ZIP that holds it, and provides forgiving
 * readers over the resulting tree along with the plain types an analysis is built from.
 * ReportReader.Read turns a path into the root Dictionary. The Data helpers read values out of
 * that tree without throwing on missing keys or wrong shapes. Analysis holds Finding and Coverage
 * rows and renders them as the saved conclusion text. Its counters are recomputed from the
 * findings' Level strings on every read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Dorberel.Diagnostics
{
    /// <summary>
    /// Null-safe readers over the report's JSON tree (Dictionary/array/scalar as JavaScriptSerializer
    /// gives them). Keys are matched exactly; a missing key or a value of the wrong shape reads as
    /// empty, never throws.
    /// </summary>
    internal static class Data
    {
        internal static object Get(Dictionary<string, object> row, string key)
        {
            object value;
            // A null row or a null key returns null instead of throwing, since TryGetValue would
            // throw on a null key. A key present with a JSON null also gives null, so callers
            // cannot tell it from a missing key.
            return row != null && key != null && row.TryGetValue(key, out value) ? value : null;
        }

        internal static Dictionary<string, object> Map(Dictionary<string, object> row, string key)
        {
            // Only a nested JSON object qualifies; an array, a scalar or a missing key gives null,
            // so callers must null-check.
            return Get(row, key) as Dictionary<string, object>;
        }

        /// <summary>Arrays only: a string or an object reads as an empty list.</summary>
        internal static IEnumerable<object> List(object value)
        {
            // Strings and dictionaries are IEnumerable too, so they are excluded first; otherwise
            // a string would enumerate as characters and an object as key/value pairs.
            if (value == null || value is string || value is IDictionary) return Enumerable.Empty<object>();
            var list = value as IEnumerable;
            return list == null ? Enumerable.Empty<object>() : list.Cast<object>();
        }

        /// <summary>Scalars as invariant text; null, objects and arrays read as "".</summary>
        internal static string Text(Dictionary<string, object> row, string key)
        {
            var value = Get(row, key);
            // Objects and arrays are rejected before conversion, because Convert.ToString would
            // otherwise yield a type name rather than a value.
            if (value == null || value is IDictionary || (value is IEnumerable && !(value is string))) return "";
            // Booleans are spelled lowercase to match JSON, where Convert.ToString would give True
            // or False.
            if (value is bool) return (bool)value ? "true" : "false";
            // Numbers go through the invariant culture, so 1.5 reads as "1.5" whatever the machine
            // locale.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>Only a JSON true counts.</summary>
        internal static bool True(Dictionary<string, object> row, string key)
        {
            var value = Get(row, key);
            // A string "true" or a number 1 reads as false.
            return value is bool && (bool)value;
        }

        /// <summary>Numbers and numeric strings; anything else reads as 0.</summary>
        internal static double Number(Dictionary<string, object> row, string key)
        {
            var value = Get(row, key);
            if (value == null || value is bool) return 0;
            double number;
            if (value is string)
                return double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : 0;
            // Anything that cannot convert, such as a nested object, lands in the catch and reads
            // as 0.
            try { return Convert.ToDouble(value, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        /// <summary>
        /// Text shown to the user or written to a conclusion: control characters other than line
        /// breaks and tabs are dropped and the ends trimmed.
        /// </summary>
        internal static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Tab, line feed and carriage return are kept; the other C0 controls and DEL are
            // removed. Trimming runs after removal, so a value made only of control characters and
            // spaces ends up empty.
            return Regex.Replace(value, @"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F]", "").Trim();
        }
    }

    /// <summary>
    /// One numbered entry of the conclusion. Its Level must equal one of the exact strings the
    /// Analysis counters compare against, or the row is listed but counted in no total.
    /// </summary>
    public sealed class Finding
    {
        public string Rule;
        public string Level;
        public string Module;
        public string Title;
        public string Evidence;
        public string Time;
        public string Advice;
    }

    /// <summary>
    /// One line of the collection-scope section of ToText, printed as module, status and detail.
    /// </summary>
    public sealed class Coverage
    {
        public string Module;
        public string Status;
        public string Detail;
    }

    public sealed class Analysis
    {
        public string ReportTime;
        public string CollectorVersion;
        public string SoftwareVersion;
        /// <summary>
        /// Both lists start empty rather than null, so ToText and the counters work on a freshly
        /// created Analysis.
        /// </summary>
        public List<Finding> Findings = new List<Finding>();
        public List<Coverage> Coverage = new List<Coverage>();

        /// <summary>
        /// The counters compare strings exactly on each read. Attention sums two levels, and a
        /// finding with any other level counts in none of the three.
        /// </summary>
        public int Confirmed { get { return Findings.Count(f => f.Level == "异常记录"); } }
        public int Attention { get { return Findings.Count(f => f.Level == "需要核实" || f.Level == "平台限制"); } }
        public int Historical { get { return Findings.Count(f => f.Level == "历史记录"); } }

        /// <summary>The conclusion saved by "保存结论".</summary>
        public string ToText()
        {
            var text = new StringBuilder();
            text.AppendLine("软件诊断结论");
            text.AppendLine("报告时间：" + ReportTime);
            // An empty or null collector version prints a placeholder, while a null ReportTime or
            // SoftwareVersion prints as nothing after its label.
            text.AppendLine("采集器版本：" + (string.IsNullOrEmpty(CollectorVersion) ? "未记录" : CollectorVersion));
            text.AppendLine("软件版本：" + SoftwareVersion);
            text.AppendLine("异常 " + Confirmed + "  ·  待核实 " + Attention + "  ·  历史 " + Historical);
            text.AppendLine();
            // With no findings, this sentence stands in for the numbered list; the scope section
            // and the closing line follow either way.
            if (Findings.Count == 0) text.AppendLine("当前记录未确认明确异常。未发现异常不代表所有功能正常。");
            var index = 0;
            foreach (var finding in Findings)
            {
                // Numbering starts at 1 through the pre-increment, so the second finding prints as
                // "2. 【level】module · title".
                text.AppendLine((++index) + ". 【" + finding.Level + "】" + finding.Module + " · " + finding.Title);
                text.AppendLine("证据时间：" + finding.Time);
                text.AppendLine(finding.Evidence);
                text.AppendLine("处理建议：" + finding.Advice);
                text.AppendLine();
            }
            text.AppendLine("采集范围：");
            foreach (var cover in Coverage) text.AppendLine(cover.Module + "：" + cover.Status + "；" + cover.Detail);
            text.AppendLine();
            text.AppendLine("以上是报告中的记录，不代表当前实时状态。");
            return text.ToString();
        }
    }

    /// <summary>Reads a report written by Collector: the JSON itself or the ZIP that holds it.</summary>
    public static class ReportReader
    {
        internal const string EntryName = "report.json";

        public static Dictionary<string, object> Read(string path)
        {
            // A blank path and a nonexistent file both raise FileNotFoundException with the path
            // attached.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("诊断报告不存在。", path);
            string json;
            // Only a .zip extension, in any case, selects archive reading; every other file is
            // read as UTF-8 text.
            if (string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                using (var archive = ZipFile.OpenRead(path))
                {
                    // The entry named report.json is preferred. Otherwise the first entry ending
                    // in .json, in archive order, is used.
                    var entry = archive.GetEntry(EntryName)
                        ?? archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
                    if (entry == null) throw new InvalidDataException("ZIP 中没有诊断报告，请选择本工具生成的诊断 ZIP。");
                    // The reader honours a byte order mark and falls back to UTF-8. The entry is
                    // read fully before the archive is disposed.
                    using (var reader = new StreamReader(entry.Open(), Encoding.UTF8, true)) json = reader.ReadToEnd();
                }
            }
            else json = File.ReadAllText(path, Encoding.UTF8);
            Dictionary<string, object> root;
            // A JSON array or scalar deserializes but fails the cast and becomes null, so it gets
            // the same format error as malformed JSON.
            try { root = Serializer().DeserializeObject(json) as Dictionary<string, object>; }
            catch (Exception error) when (error is ArgumentException || error is InvalidOperationException) { root = null; }
            if (root == null) throw new InvalidDataException("诊断报告格式无法识别。");
            return root;
        }

        internal static JavaScriptSerializer Serializer()
        {
            // MaxJsonLength is raised to int.MaxValue so large reports pass the serializer's
            // length check, while RecursionLimit 64 bounds the nesting depth.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        }
    }
}
