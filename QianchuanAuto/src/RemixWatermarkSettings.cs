using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace QianchuanAuto
{
    // 混剪成片的文字水印：网页的 setWatermark 写入，ApplyRemixFinish 烧录到成片。
    internal sealed class RemixWatermarkSettings
    {
        public bool Enabled { get; set; }
        public string Text { get; set; }
        public string Position { get; set; }
        public double Opacity { get; set; }
        public RemixWatermarkSettings() { Text = ""; Position = "topRight"; Opacity = .6; }

        // Parses a number sent by the page; unreadable values take the fallback, the rest are
        // clamped to minimum..maximum.
        internal static double Number(string text, double fallback, double minimum, double maximum)
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || double.IsNaN(value) || double.IsInfinity(value)) value = fallback;
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        internal static RemixWatermarkSettings FromState(Dictionary<string, object> values)
        {
            object v;
            var s = new RemixWatermarkSettings();
            s.Text = new string(((values.TryGetValue("text", out v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "") ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (StringInfo.ParseCombiningCharacters(s.Text).Length > 30) throw new InvalidOperationException("水印文字最多 30 个字，请缩短后再保存。");
            var position = values.TryGetValue("position", out v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
            s.Position = new[] { "topLeft", "topRight", "bottomLeft", "bottomRight", "center" }.Contains(position) ? position : "topRight";
            s.Opacity = Number(values.TryGetValue("opacity", out v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : "", .6, .1, 1);
            s.Enabled = values.TryGetValue("enabled", out v) && string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), "true", StringComparison.OrdinalIgnoreCase);
            return s;
        }

        internal Dictionary<string, object> ToState()
        {
            return new Dictionary<string, object> { { "enabled", Enabled }, { "text", Text ?? "" }, { "position", Position ?? "topRight" }, { "opacity", Opacity } };
        }

        internal RemixWatermarkSettings Clone()
        {
            return new RemixWatermarkSettings { Enabled = Enabled, Text = Text, Position = Position, Opacity = Opacity };
        }

        // drawtext filter for a frame of the given height; the text goes through a file so any
        // character is drawn as written.
        internal string Filter(string tempRoot, int height)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(Text)) return "";
            var file = Path.Combine(tempRoot, "watermark.txt");
            File.WriteAllText(file, Text, new UTF8Encoding(false));
            var font = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "msyh.ttc");
            int size = Math.Max(18, height / 36), margin = Math.Max(12, height / 48);
            string x = Position == "topLeft" || Position == "bottomLeft" ? margin.ToString(CultureInfo.InvariantCulture) : Position == "center" ? "(w-tw)/2" : "w-tw-" + margin;
            string y = Position == "bottomLeft" || Position == "bottomRight" ? "h-th-" + margin : Position == "center" ? "(h-th)/2" : margin.ToString(CultureInfo.InvariantCulture);
            return "drawtext=" + (File.Exists(font) ? "fontfile=" + RemixSellingPointSettings.FilterPath(font) + ":" : "") + "textfile=" + RemixSellingPointSettings.FilterPath(file) + ":expansion=none:fontsize=" + size
                + ":fontcolor=white@" + Opacity.ToString("0.##", CultureInfo.InvariantCulture) + ":borderw=2:bordercolor=black@" + (Opacity * .6).ToString("0.##", CultureInfo.InvariantCulture) + ":x=" + x + ":y=" + y;
        }
    }
}
