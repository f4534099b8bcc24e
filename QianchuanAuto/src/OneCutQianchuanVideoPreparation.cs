/*
 * Cleans and checks titles before they go into upload material, and also declares two plain data
 * holders for video details. TryPrepare trims the source, drops emoji and brace characters, turns
 * line breaks and tabs into spaces, and stops at MaximumLength text elements, then checks the
 * final length against both limits. For hand-entered titles, DescribeManualTitleFailure lists each
 * rule the input breaks, and ManualTitleFailureDisplay reduces such a message to one fixed short
 * label. BuildTitleMaterial wraps an accepted title in the dictionary shape used for title
 * material.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QianchuanAuto
{
    internal sealed class OneCutQianchuanVideoProbe
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public double DurationSeconds { get; set; }
        public double VideoDurationSeconds { get; set; }
        public long BitRate { get; set; }
        public string CodecName { get; set; }
        public string PixelFormat { get; set; }
        public string SampleAspectRatio { get; set; }
        public string DisplayAspectRatio { get; set; }
        public double RotationDegrees { get; set; }
        public bool HasDisplayTransform { get; set; }
    }

    internal sealed class OneCutQianchuanPreparedVideo
    {
        public string UploadFilePath { get; set; }
        public bool WasNormalized { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    internal static class OneCutQianchuanTitlePolicy
    {
        public const int MinimumLength = 5;
        public const int MaximumLength = 55;

        /// <summary>
        /// Matches a whole title made of one of two fixed prefixes followed by runs of digits; such
        /// names count as having no real title.
        /// </summary>
        private static readonly Regex GeneratedDouyinTitle = new Regex(@"^(抖音视频_\d{10,30}|原视频_\d{8}_\d{6})$");

        internal static bool IsGeneratedTitle(string title)
        {
            return GeneratedDouyinTitle.IsMatch((title ?? string.Empty).Trim());
        }

        /// <summary>
        /// Returns a real title unchanged; otherwise returns one of two placeholder texts,
        /// depending on whether video information is still awaited.
        /// </summary>
        internal static string DisplayTitle(string title, bool awaitingResolution)
        {
            if (!string.IsNullOrWhiteSpace(title) && !IsGeneratedTitle(title))
                return title;
            return awaitingResolution ? "等待获取视频信息" : "未获取到原标题";
        }

        public static bool TryPrepare(
            string sourceTitle,
            out string uploadTitle,
            out bool adjusted,
            out string error)
        {
            uploadTitle = string.Empty;
            adjusted = false;
            error = string.Empty;
            string original = sourceTitle ?? string.Empty;
            string trimmed = original.Trim();
            adjusted = !string.Equals(original, trimmed, StringComparison.Ordinal);
            if (string.IsNullOrWhiteSpace(trimmed) || IsGeneratedTitle(trimmed))
            {
                error = "下载任务没有取得原视频标题，不能加入千川计划。";
                return false;
            }

            StringBuilder builder = new StringBuilder();
            int visible = 0;
            // Walks text elements rather than chars, so an emoji sequence or a letter with
            // combining marks is judged and counted as one unit, which is also how both length
            // limits are measured.
            var enumerator = StringInfo.GetTextElementEnumerator(trimmed);
            while (enumerator.MoveNext())
            {
                string element = Convert.ToString(enumerator.Current, CultureInfo.InvariantCulture) ?? string.Empty;
                if (string.IsNullOrEmpty(element))
                    continue;
                // A whole element is dropped if any code point in it is unsupported. For example,
                // 'Sale {now} 🔥 today' loses '{', '}' and '🔥', leaving 'Sale now  today', which
                // the later collapse turns into the 14-element 'Sale now today'.
                if (ContainsUnsupportedEmoji(element) || element.IndexOf('{') >= 0 || element.IndexOf('}') >= 0)
                {
                    adjusted = true;
                    continue;
                }
                // These replacement spaces are not counted in visible, so the built text can end
                // up longer than MaximumLength; the length check below catches that case.
                if (element == "\r" || element == "\n" || element == "\t")
                {
                    builder.Append(' ');
                    adjusted = true;
                    continue;
                }
                if (visible >= MaximumLength)
                {
                    adjusted = true;
                    break;
                }
                builder.Append(element);
                visible += 1;
            }
            // Collapses every whitespace run, including the spaces inserted above, into one space
            // and trims again, because dropped characters can leave spaces at the ends.
            uploadTitle = Regex.Replace(builder.ToString(), @"\s+", " ").Trim();
            if (!string.Equals(uploadTitle, trimmed, StringComparison.Ordinal))
                adjusted = true;

            int length = new StringInfo(uploadTitle).LengthInTextElements;
            // On either failure uploadTitle is reset to empty, so a false result never comes with
            // a partial title.
            if (length < MinimumLength)
            {
                error = "原视频标题按千川规则清理后少于 " + MinimumLength.ToString(CultureInfo.InvariantCulture) + " 个字，不能自动回填。";
                uploadTitle = string.Empty;
                return false;
            }
            if (length > MaximumLength)
            {
                error = "原视频标题超过千川允许的 " + MaximumLength.ToString(CultureInfo.InvariantCulture) + " 个字。";
                uploadTitle = string.Empty;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike TryPrepare, which repairs the title silently, this reports the rules the raw
        /// input breaks; prepared is only used to decide the too-short reason.
        /// </summary>
        internal static string DescribeManualTitleFailure(string source, string prepared)
        {
            string input = (source ?? string.Empty).Trim();
            List<string> reasons = new List<string>();

            int length = new StringInfo(input).LengthInTextElements;
            if (input.Length == 0)
                return "手填标题不能为空";
            if (IsGeneratedTitle(input))
                return "手填标题不能使用自动生成的占位名称";
            if (length > MaximumLength) reasons.Add("手填标题超过55字（当前" + length.ToString(CultureInfo.InvariantCulture) + "字）");
            if (ContainsUnsupportedEmoji(input)) reasons.Add("手填标题含不支持的表情或符号");
            if (input.IndexOf('{') >= 0 || input.IndexOf('}') >= 0) reasons.Add("手填标题含不支持的花括号");
            // Line breaks and tabs get their own reason. Only when there are none is the input
            // tested for doubled whitespace or whitespace other than a plain space.
            if (input.IndexOfAny(new char[] { '\r', '\n', '\t' }) >= 0) reasons.Add("手填标题含换行或制表符");
            else if (System.Text.RegularExpressions.Regex.IsMatch(input, "\\s{2,}|[^\\S ]")) reasons.Add("手填标题含连续空格或特殊空白");
            if (string.IsNullOrEmpty(prepared) || new System.Globalization.StringInfo(prepared).LengthInTextElements < OneCutQianchuanTitlePolicy.MinimumLength)
                reasons.Add("手填标题有效内容不足5字");

            // Reasons are joined with a full-width semicolon; when no specific rule matched, a
            // generic message is still returned.
            if (reasons.Count > 0)
                return string.Join("；", reasons);
            return "手填标题格式不符合要求";
        }

        /// <summary>
        /// Returns the first known reason the message starts with. For example,
        /// '手填标题超过55字（当前60字）；…' becomes '手填标题超过55字', dropping the count and any later reasons; a
        /// null or unknown message gets a generic label.
        /// </summary>
        internal static string ManualTitleFailureDisplay(string message)
        {
            string prefix;
            string value = message ?? string.Empty;
            string[] known = new string[] { "手填标题不能为空", "手填标题不能使用自动生成的占位名称", "手填标题超过55字", "手填标题含不支持的表情或符号", "手填标题含不支持的花括号", "手填标题含换行或制表符", "手填标题含连续空格或特殊空白", "手填标题有效内容不足5字" };
            for (int i = 0; i < known.Length; i++)
            {
                prefix = known[i];
                if (value.StartsWith(prefix, StringComparison.Ordinal))
                    return prefix;
            }

            return "手填标题不符合要求";
        }

        /// <summary>
        /// Returns a one-element array holding a dictionary: the title (empty when null), isDynamic
        /// false, an empty usedWordList and materialSceneType 0.
        /// </summary>
        public static object[] BuildTitleMaterial(string preparedTitle)
        {
            var values = new Dictionary<string, object>();
            values.Add("title", preparedTitle ?? string.Empty);
            values.Add("isDynamic", false);
            values.Add("usedWordList", new object[0]);
            values.Add("materialSceneType", 0);
            return new object[] { values };
        }

        /// <summary>
        /// Reads by code point, so after a surrogate pair the index skips its low half. It flags
        /// the 0x1F000–0x1FAFF and 0x2600–0x27BF blocks, variation selector-16 and the zero-width
        /// joiner.
        /// </summary>
        private static bool ContainsUnsupportedEmoji(string value)
        {
            for (int i = 0; i < (value ?? string.Empty).Length; i++)
            {
                int codePoint = char.ConvertToUtf32(value, i);
                if (codePoint > 0xFFFF)
                    i++;
                if ((codePoint >= 0x1F000 && codePoint <= 0x1FAFF)
                    || (codePoint >= 0x2600 && codePoint <= 0x27BF)
                    || codePoint == 0xFE0F
                    || codePoint == 0x200D)
                    return true;
            }
            return false;
        }
    }
}
