using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QianchuanAuto
{
    // 批量成片的差异化设置：开启后每条成片取一组不同的镜像/变速/调色参数。
    internal sealed class RemixVariationSettings
    {
        public bool Enabled { get; set; }
        public bool Mirror { get; set; }
        public bool Speed { get; set; }
        public bool Color { get; set; }
        public RemixVariationSettings() { Enabled = true; Mirror = true; Speed = true; Color = true; }
        internal RemixVariationSettings Clone() { return new RemixVariationSettings { Enabled = Enabled, Mirror = Mirror, Speed = Speed, Color = Color }; }
        internal Dictionary<string, object> ToState() { return new Dictionary<string, object> { { "enabled", Enabled }, { "mirror", Mirror }, { "speed", Speed }, { "color", Color } }; }

        // One parameter set per output. Every set differs from the others in at least one way.
        internal List<RemixVariationParameters> Create(int count, Random random)
        {
            var result = new List<RemixVariationParameters>();
            if (!Enabled || !(Mirror || Speed || Color)) return result;
            for (int i = 0; i < count; i++)
            {
                var p = new RemixVariationParameters();
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    p = new RemixVariationParameters
                    {
                        Mirror = Mirror && random.Next(2) == 1,
                        Speed = Speed ? 1 + (random.Next(0, 7) - 3) / 100.0 : 1,
                        Brightness = Color ? (random.Next(0, 7) - 3) / 100.0 : 0,
                        Saturation = Color ? 1 + (random.Next(0, 7) - 3) / 50.0 : 1
                    };
                    if (!p.IsEmpty && !result.Any(r => r.Summary() == p.Summary())) break;
                }
                result.Add(p);
            }
            return result;
        }
    }

    internal sealed class RemixVariationParameters
    {
        public bool Mirror { get; set; }
        public double Speed { get; set; }
        public double Brightness { get; set; }
        public double Saturation { get; set; }
        public RemixVariationParameters() { Speed = 1; Saturation = 1; }
        internal bool IsEmpty { get { return !Mirror && Math.Abs(Speed - 1) < .0001 && Math.Abs(Brightness) < .0001 && Math.Abs(Saturation - 1) < .0001; } }
        internal RemixVariationParameters Clone() { return new RemixVariationParameters { Mirror = Mirror, Speed = Speed, Brightness = Brightness, Saturation = Saturation }; }
        private static string N(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
        internal string Summary()
        {
            var parts = new List<string>();
            if (Mirror) parts.Add("镜像");
            if (Math.Abs(Speed - 1) >= .0001) parts.Add("速度 " + N(Speed) + "x");
            if (Math.Abs(Brightness) >= .0001 || Math.Abs(Saturation - 1) >= .0001) parts.Add("调色 亮度" + (Brightness >= 0 ? "+" : "") + N(Brightness) + " 饱和" + N(Saturation));
            return parts.Count == 0 ? "原样" : string.Join(" · ", parts);
        }
        internal string VideoFilter()
        {
            var filters = new List<string>();
            if (Mirror) filters.Add("hflip");
            if (Math.Abs(Brightness) >= .0001 || Math.Abs(Saturation - 1) >= .0001) filters.Add("eq=brightness=" + N(Brightness) + ":saturation=" + N(Saturation));
            if (Math.Abs(Speed - 1) >= .0001) filters.Add("setpts=PTS/" + N(Speed));
            return string.Join(",", filters);
        }
        internal string AudioFilter() { return Math.Abs(Speed - 1) >= .0001 ? "atempo=" + N(Speed) : ""; }
    }

    internal static class RemixVariations
    {
        // Speed changes the output length; the other variations keep it.
        internal static double Duration(double planned, RemixVariationParameters variations)
        {
            return variations == null || variations.Speed <= 0 ? planned : planned / variations.Speed;
        }

        // The plan as it plays after the variations: times on the output timeline shrink or grow
        // with the speed, source positions stay.
        internal static RemixRenderPlan AdjustPlan(RemixRenderPlan plan, RemixVariationParameters variations)
        {
            if (plan == null || variations == null || variations.Speed <= 0 || Math.Abs(variations.Speed - 1) < .0001) return plan;
            double speed = variations.Speed;
            plan.TargetDurationSeconds /= speed;
            plan.AudioScopeStartSeconds /= speed;
            plan.AudioScopeEndSeconds /= speed;
            plan.AudioFadeInSeconds /= speed;
            plan.AudioFadeOutSeconds /= speed;
            foreach (var segment in plan.Segments) segment.DurationSeconds /= speed;
            return plan;
        }

        internal static RemixRenderPlan ResultPlan(RemixResultSettings settings)
        {
            return settings == null || settings.Plan == null ? null : AdjustPlan(settings.Plan.Restore(), settings.Variations);
        }
    }
}
