/*
 * Turns the material_upload_name setting into validated upload names and derives titles and final
 * file names from them. ReadNames yields nothing unless MaterialManagerPolicy.Owns accepts the
 * JSON, and otherwise hands the setting's text to ParseNames, one name per line.
 * FreezeInitialTitle and InitialManualTitle store and read back the first name as a manual title.
 * AssignedFileName joins a task's assigned name with the real file's extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal static class OneCutUploadMaterialNamePolicy
    {
        internal static string[] ReadNames(string json)
        {
            if (!MaterialManagerPolicy.Owns(json)) return new string[0];
            Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json ?? "{}");
            object value;
            string text = values != null && values.TryGetValue("material_upload_name", out value) ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            return ParseNames(text);
        }
        internal static string[] ParseNames(string text)
        {
            // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF input, and trimming
            // drops blank lines, so "a\r\n  \r\nb " gives ["a", "b"].
            string[] lines = (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string[] names = lines.Select(value => value.Trim()).Where(value => value.Length > 0).ToArray();
            foreach (string name in names)
            {
                // One bad name rejects the whole list: over 175 characters, a bare video extension
                // such as ".mp4", path or wildcard characters, control characters, a trailing dot,
                // or a Windows device name even with an extension, such as "CON.txt".
                if (name.Length > 175 ||
                    Regex.IsMatch(name, "^\\.(mp4|mov|mpeg|3gp|avi|m4v)$", RegexOptions.IgnoreCase) ||
                    name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0 ||
                    name.Any(char.IsControl) ||
                    name.EndsWith(".", StringComparison.Ordinal) ||
                    Regex.IsMatch(name, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", RegexOptions.IgnoreCase))
                    throw new InvalidOperationException("素材名称不能包含路径、特殊字符或系统保留名称，且每条不能超过175个字符；请在标题管理中修改后重试。");
            }
            return names;
        }
        internal static string FreezeInitialTitle(string json, string[] names)
        {
            // With no names the JSON comes back untouched rather than re-serialized.
            if (names.Length == 0) return json;
            Dictionary<string, object> values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json ?? "{}");
            values["title_mode"] = "manual";
            // An existing initial title is kept, so repeated calls never replace it, though
            // title_mode is still forced to manual.
            if (!values.ContainsKey("title_initial_manual_text")) values["title_initial_manual_text"] = names[0];
            return new JavaScriptSerializer().Serialize(values);
        }
        internal static string InitialManualTitle(Dictionary<string, object> values)
        {
            object value;
            return values != null && (values.TryGetValue("title_initial_manual_text", out value) || values.TryGetValue("title_manual_text", out value)) ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }
        internal static string AssignedFileName(OneCutBackgroundMaterialTask task, string actualPath)
        {
            // Null means the task has no assigned name and the caller keeps its own naming.
            if (task == null || task.Snapshot == null || string.IsNullOrWhiteSpace(task.Snapshot.AssignedUploadMaterialName)) return null;
            string name = task.Snapshot.AssignedUploadMaterialName;
            string sourceExtension = Path.GetExtension(actualPath ?? string.Empty).ToLowerInvariant();
            if (string.IsNullOrEmpty(sourceExtension)) sourceExtension = ".mp4";
            string nameExtension = Path.GetExtension(name).ToLowerInvariant();
            // A known video extension on the name is dropped so the source's extension wins:
            // "clip.MOV" with "a.mp4" gives "clip.mp4", while "notes.txt" gives "notes.txt.mp4".
            if (new[] { ".mp4", ".mov", ".mpeg", ".3gp", ".avi", ".m4v" }.Contains(nameExtension)) name = name.Substring(0, name.Length - nameExtension.Length);
            if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("请填写有效的素材名称，不能只有扩展名。");
            return name + sourceExtension;
        }
    }
}
