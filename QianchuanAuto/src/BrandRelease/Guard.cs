/*
 * Holds the identity constants of one brand release, a helper that turns the parsed file list of a
 * manifest into a path lookup, and an entry point that passes manifest validation on to
 * SharedCoreRelease.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using QianchuanAuto;

namespace BrandRelease
{
    static class Guard
    {
        private const string AppId = "qianchuan-auto";
        private const string BrandSlug = "dorberel";
        private const string BrandName = "创爆";
        private const string PublicKey = @"<RSAKeyValue><Modulus>0a4aSGCvuFKp5LK09SYW8FejOaNlfL6LazDs1WzsCoU2Sf7XiEmogxpiBkHsoFwUMZTMUK1hGtdD/PHZOgnTUvM+9Q+rPwsom4qz7Te8RJySqHzgT/+9NB3gS7v+RbVmwNUoySxR7VQh7zwYMI9Tw7nEzVxXY4SbWdO0H3s8R2YJTVkA61c6va6BfXwbVt2JInhiN1wyGl8VHVA/pjwvz00/p5VLQO9/OZngS5KC/5OjGwTIvc9M4ofNZNRX+4EE3q9S/J/q3e1ACstxCSPOavKlEI7Uesj9pvcD8gkLBotfgw74OF4baKwZpEiC5FUDTAa4D/6mvAAEZSKQyGEApHnr6DjBNA0ufGgjX0BS8YVxirpacMT+EHGCmeKTQ34VLKZUKwtyN6hgFqVkdto9H6FsMOfRaUHOHbkE2ycIprc1N9D4BOVnYq731OE/nhMzkz3iwW468A1ZEfXV/ulhwlWMYsWK5B72q0HhR9gjXQM/TWVhWRDYbRqsRQlwVO8T</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Reads a field as text. A null dictionary and a missing key both give an empty string, so
        /// callers only need one emptiness check.
        /// </summary>
        private static string Text(Dictionary<string, object> item, string key)
        {
            object value;
            return item != null && item.TryGetValue(key, out value) ? Convert.ToString(value) : string.Empty;
        }
        /// <summary>
        /// Builds a case-insensitive map from each entry's Path to the entry itself. An entry that
        /// is not a dictionary has no path, so it fails the same way as a blank or repeated path.
        /// Paths that differ only in case, such as a/B.txt and A/b.txt, count as repeats.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> Files(Dictionary<string, object> item)
        {
            object value;
            if (!item.TryGetValue("Files", out value) || !(value is IEnumerable)) throw new InvalidDataException("品牌文件清单缺失");
            var result = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (object entryObject in (IEnumerable)value)
            {
                var entry = entryObject as Dictionary<string, object>;
                string path = Text(entry, "Path");
                if (string.IsNullOrWhiteSpace(path) || result.ContainsKey(path)) throw new InvalidDataException("品牌文件清单无效");
                result.Add(path, entry);
            }
            // An empty list and a list of more than 20000 entries are both rejected after the
            // loop, so the limit counts distinct paths.
            if (result.Count == 0 || result.Count > 20000) throw new InvalidDataException("品牌文件数量无效");
            return result;
        }
        /// <summary>
        /// Only forwards the path; every check is done by SharedCoreRelease.Validate.
        /// </summary>
        internal static void Validate(string manifestPath) { SharedCoreRelease.Validate(manifestPath); }
    }
}
