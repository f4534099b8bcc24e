using System.Collections.Generic;

namespace QianchuanAuto
{
    // 智能混剪的素材分析结果：SmartRemixAnalyzer.Analyze 写入，规划器、补光、草稿读取。
    internal sealed class SmartRemixClip
    {
        public string SourceId, Path, Label, Identity, ContentHash, DuplicateOf;
        public double Duration;
        public List<SmartRemixFrame> Frames = new List<SmartRemixFrame>();
        public List<SmartRemixRange> Ranges = new List<SmartRemixRange>();
    }

    // One 160x90 analysis frame per second: luma mean, Laplacian variance, aHash and mean colour.
    internal sealed class SmartRemixFrame
    {
        public double Time, Mean, Detail, Red, Green, Blue;
        public ulong Hash;
    }

    internal sealed class SmartRemixRange
    {
        public double Start, End;
        public string Warning;
    }
}
