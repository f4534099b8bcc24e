/*
 * Holds the options for removing and/or adding a watermark, the manual regions to clear, and a
 * per-media record that pairs a media with its settings and result strings. Validate checks the
 * settings and each region, throwing ArgumentException at the first bad value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// Position and size are fractions of the frame, since Validate keeps x+w and y+h at most 1;
    /// start and end bound when the region applies.
    /// </summary>
    public sealed class WatermarkRegion
    {
        public double x, y, w, h;
        public double start = 0;
        public double end = 86400;
        public bool enabled = true;
        public bool protect;
    }

    public sealed class WatermarkSettings
    {
        public string Mode = "both"; // remove | add | both
        public string Method = "auto"; // auto | manual
        public string Quality = "ai"; // fast | ai
        public string Kind = "text"; // text | image
        public string Text = BrandRuntime.Text("创爆好物");
        public string Color = "#ffffff";
        public string ImagePath = "";
        public double FontSize = 36;
        public double Opacity = 0.85;
        public double X = 0.06, Y = 0.88, Size = 0.24;
        /// <summary>
        /// An End of 0 means no end limit: Validate requires End &gt; Start only when End is
        /// positive.
        /// </summary>
        public double Start = 0, End = 0;
        public bool AutoEnabled = true;
        public List<WatermarkRegion> Regions = new List<WatermarkRegion>();

        public void Validate()
        {
            // Matching is exact and case-sensitive, so "Both" is rejected.
            if (Array.IndexOf(new[] { "both", "remove", "add" }, Mode) < 0
                || Array.IndexOf(new[] { "auto", "manual" }, Method) < 0
                || Array.IndexOf(new[] { "ai", "fast" }, Quality) < 0
                || Array.IndexOf(new[] { "text", "image" }, Kind) < 0)
                throw new ArgumentException("处理方式无效。");
            // NaN is checked first because every comparison with NaN is false, so it would pass
            // the range checks below.
            foreach (double value in new[] { FontSize, Opacity, X, Y, Size, Start, End })
                if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("参数必须为有效数字。");
            // For example, Start 5 with End 5 fails, while Start 5 with End 0 passes.
            if (FontSize < 12 || FontSize > 160 || Opacity < .05 || Opacity > 1 || X < 0 || X > 1
                || Y < 0 || Y > 1 || Size < .03 || Size > .9 || Start < 0 || End < 0 || (End > 0 && End <= Start))
                throw new ArgumentException("水印大小、透明度、位置或时间范围无效。");
            // A null Color is tested as "" and fails; Text may be empty but not null.
            if (Text == null || Text.Length > 120 || !Regex.IsMatch(Color ?? "", "^#[0-9a-fA-F]{6}$"))
                throw new ArgumentException("水印最多 120 字，颜色须有效。");
            // An empty list is allowed; only null or more than 100 entries fail.
            if (Regions == null || Regions.Count > 100) throw new ArgumentException("手动区域最多 100 个。");
            foreach (WatermarkRegion r in Regions)
            {
                if (r == null) throw new ArgumentException("区域无效。");
                foreach (double value in new[] { r.x, r.y, r.w, r.h, r.start, r.end })
                    if (double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException("区域必须为有效数字。");
                // The 1.00001 limit tolerates rounding, e.g. x 0.3 plus w 0.7 summing slightly
                // above 1; unlike the settings, a region's end must always exceed its start.
                if (r.x < 0 || r.y < 0 || r.w <= 0 || r.h <= 0 || r.x + r.w > 1.00001 || r.y + r.h > 1.00001
                    || r.start < 0 || r.end <= r.start) throw new ArgumentException("区域或生效时间超出范围。");
            }
        }
    }

    public sealed class WatermarkItem
    {
        public BatchStudioMedia Media;
        public WatermarkSettings Settings;
        public int DetectionCount;
        public double PreviewStart;
        public bool Detected;
        public string Detection = "";
        public string DetectionUrl = "";
        public string Original = "";
        public string Result = "";
        public string ImageUrl = "";
    }
}
