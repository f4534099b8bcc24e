/*
 * Plain data holder for beat analysis of audio: identity, message, duration, tempo, reliability,
 * confidence and period, plus lists of beat and onset times.
 */
using System.Collections.Generic;

namespace QianchuanAuto
{
    internal sealed class RemixBeatAnalysis
    {
        public string Identity;
        public string Message;
        public double Duration;
        public double Bpm;
        public bool Reliable;
        internal double Confidence;
        internal double BestPeriod;
        public List<double> Beats = new List<double>();
        internal List<double> Onsets = new List<double>();
    }
}
