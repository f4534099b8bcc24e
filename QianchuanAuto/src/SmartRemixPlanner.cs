/*
 * Fills a target duration with segments cut from source clips, and offers helpers to score and
 * compare the results. Build walks output positions in order: it copies a locked segment where the
 * caller fixed one, and otherwise asks Pick for a segment of about one shot, passing placed
 * segments and later locks as occupied time. Pick narrows free slices from RemixCoverage and
 * generates candidate starts. It keeps the least-reused, near-best-picture candidates and draws
 * one at random. A caller-supplied cancellation check is polled throughout and throws
 * OperationCanceledException.
 */
using System;using System.CodeDom.Compiler;using System.Collections;
using System.Collections.Concurrent;using System.Collections.Generic;using System.ComponentModel;using System.Data;using System.Diagnostics;using System.Diagnostics.CodeAnalysis;
using System.Drawing;using System.Drawing.Drawing2D;using System.Drawing.Text;using System.Globalization;using System.IO;
using System.IO.Compression;using System.Linq;using System.Net;using System.Net.Http;using System.Runtime.InteropServices;using System.Runtime.Serialization;using System.Runtime.Serialization.Json;using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;using System.Text;using System.Text.RegularExpressions;using System.Threading;using System.Threading.Tasks;using System.Web;using System.Windows.Forms;using System.Xml;
using Microsoft.Web.WebView2.Core;using Microsoft.Web.WebView2.WinForms;namespace QianchuanAuto{
internal static class SmartRemixPlanner//智能重混
{
/// <summary>
/// A null delegate means the work is never cancelled.
/// </summary>
internal static void CheckCancellation(Func<bool>? cancelled){if(cancelled!=null&&cancelled())throw new OperationCanceledException();}
/// <summary>
/// Build stores this copy of each locked segment, so the plan never shares an instance with the
/// caller's lock dictionary.
/// </summary>
internal static RemixRenderSegment Copy(RemixRenderSegment s)=>new RemixRenderSegment{SourcePath=s.SourcePath,SourceLabel=s.SourceLabel,ContentKey=s.ContentKey,StartSeconds=s.StartSeconds,DurationSeconds=s.DurationSeconds};
/// <summary>
/// Lays both plans end to end on the output timeline and sums the seconds where both show the same
/// content at the same moment from overlapping source time. Each sum is weighted by the shared
/// fraction of the shorter segment. Example: 10 s plans, each with one segment of the same clip
/// starting at 0 and at 2, give overlap 10 and source share 8/10, so 8 ≥ 7.999.
/// </summary>
internal static bool NearDuplicate(RemixRenderPlan a,RemixRenderPlan b){
    double same=0,aOffset=0;
    foreach(var x in a.Segments){
        double bOffset=0;
        foreach(var y in b.Segments){
            double overlap=Math.Min(aOffset+x.DurationSeconds,bOffset+y.DurationSeconds)-Math.Max(aOffset,bOffset);
            double source=Math.Min(x.StartSeconds+x.DurationSeconds,y.StartSeconds+y.DurationSeconds)-Math.Max(x.StartSeconds,y.StartSeconds);
            // Stills have no source timeline, so matching stills share the whole shorter duration.
            if(x.ContentKey!=null&&x.ContentKey.StartsWith("still:",StringComparison.Ordinal))source=Math.Min(x.DurationSeconds,y.DurationSeconds);
            if(overlap>0&&string.Equals(x.ContentKey??x.SourcePath,y.ContentKey??y.SourcePath,StringComparison.OrdinalIgnoreCase)&&source>0)same+=overlap*Math.Min(1,source/Math.Min(x.DurationSeconds,y.DurationSeconds));
            bOffset+=y.DurationSeconds;
        }
        aOffset+=x.DurationSeconds;
    }
    // Near duplicate means at least 80% of the shorter target; the .001 slack absorbs
    // floating-point error.
    return same>=Math.Min(a.TargetDurationSeconds,b.TargetDurationSeconds)*.8-.001;
}
/// <summary>
/// Non-overlapping history segments add zero through the Max clamp.
/// </summary>
private static double UsedSeconds(RemixRenderSegment candidate,IEnumerable<RemixRenderSegment> history)=>history.Where(s=>RemixCoverage.Same(RemixCoverage.Key(s),RemixCoverage.Key(candidate))||RemixCoverage.Same(s.SourcePath,candidate.SourcePath))
    .Sum(s=>Math.Max(0,Math.Min(s.StartSeconds+s.DurationSeconds,candidate.StartSeconds+candidate.DurationSeconds)-Math.Max(s.StartSeconds,candidate.StartSeconds)));
/// <summary>
/// Result ranges from 1 down to -0.45.
/// </summary>
internal static double PictureScore(SmartRemixClip clip,RemixRenderSegment segment){
    var end=segment.StartSeconds+segment.DurationSeconds;
    var frames=clip.Frames.Where(f=>f.Time>=segment.StartSeconds&&f.Time<end).ToList();
    // With no sampled frames in range, the score is a neutral 0.5.
    if(frames.Count==0)return .5;
    // The log scale maps detail 0 to 0, and 800 or more to 1.
    double detail=frames.Average(f=>Math.Min(1,Math.Log(1+Math.Max(0,f.Detail))/Math.Log(801)));
    // Mean brightness between 45 and 210 scores 1; 10 or below, or 245 or above, scores 0.
    double exposure=frames.Average(f=>Math.Min(1,Math.Max(0,Math.Min(f.Mean-10,245-f.Mean))/35));
    // Cuts within 0.1 s of either edge are ignored; three cuts (0.54) already hit the 0.45 cap.
    int cuts=clip.Ranges.Count(r=>r.Start>segment.StartSeconds+.1&&r.Start<end-.1);
    return detail*.65+exposure*.35-Math.Min(.45,cuts*.18);
}
/// <summary>
/// Labels a direct continuation of the previous source (end meets start within 0.01 s), a pick
/// without frame data, or a picture-compared pick, split by whether the segment holds a scene
/// start.
/// </summary>
internal static string SelectionReason(List<SmartRemixClip> clips,RemixRenderSegment segment,RemixRenderSegment? previous){
    if(previous!=null&&RemixCoverage.Same(previous.SourcePath,segment.SourcePath)&&Math.Abs(previous.StartSeconds+previous.DurationSeconds-segment.StartSeconds)<.01)return"同素材连续取段";
    var clip=clips.FirstOrDefault(c=>RemixCoverage.Same(c.Path,segment.SourcePath));
    if(clip==null||clip.Frames.Count==0)return"按目标时长取段";
    bool one=!clip.Ranges.Any(r=>r.Start>segment.StartSeconds+.1&&r.Start<segment.StartSeconds+segment.DurationSeconds-.1);
    return one?"场景内取段 · 比较清晰度与亮度":"按时长取段 · 比较清晰度与亮度";
}
/// <summary>
/// With one content group, the result is all free time; otherwise each group adds at most two
/// shots, measured from its first clip only. Example: shot 3 with groups of 10, 4 and 20 s gives
/// 6+4+6 = 16, floored and capped at 30.
/// </summary>
internal static double RecommendedDuration(List<SmartRemixClip> clips,HashSet<string> retained,double shot){
    if(shot<=0||double.IsNaN(shot)||double.IsInfinity(shot))return 0;
    var groups=RemixCoverage.Available(clips,retained).GroupBy(p=>RemixCoverage.Key(p.Clip),StringComparer.OrdinalIgnoreCase).ToList();
    if(groups.Count==0)return 0;
    double total=groups.Count==1?RemixCoverage.Duration(clips,retained):groups.Sum(g=>Math.Min(shot*2,RemixCoverage.Duration(new List<SmartRemixClip>{g.First().Clip},retained)));
    return Math.Floor(Math.Min(30,total));
}
/// <summary>
/// Returns null only when no slice qualifies; otherwise the segment is at most desired long, and in
/// exact mode within 0.001 s of it.
/// </summary>
internal static RemixRenderSegment? Pick(List<SmartRemixClip> clips,HashSet<string> retained,double desired,string previous,Random random,bool exact,IEnumerable<RemixRenderSegment>? occupied=null,bool allowReuse=false,RemixRenderSegment? preceding=null,IEnumerable<RemixRenderSegment>? history=null,Func<bool>? cancelled=null,string style=""){
    CheckCancellation(cancelled);
    var available=RemixCoverage.Available(clips,retained,occupied)
        .Where(p=>p.End-p.Start>=(exact?desired-.001:Math.Min(desired,.001))).ToList();
    // With reuse allowed, occupied slices become eligible once free ones run out.
    if(available.Count==0&&allowReuse)available=RemixCoverage.Available(clips,retained)
        .Where(p=>p.End-p.Start>=(exact?desired-.001:Math.Min(desired,.001))).ToList();
    if(available.Count==0)return null;
    var candidates=available.Where(p=>p.End-p.Start>=desired-.001).ToList();
    if(candidates.Count>0)available=candidates;
    else if(!exact)
    {
        // Without a full-length fit, slices of at least 0.8 s (or desired, if smaller) beat
        // slivers.
        var partial=available.Where(p=>p.End-p.Start>=Math.Min(desired,.8)-.001).ToList();
        if(partial.Count>0)available=partial;
    }
    var previousClip=clips.FirstOrDefault(c=>RemixCoverage.Same(c.Path,previous));
    // These slices differ from the previous segment by both path and content key.
    var chosenClips=available.Where(p=>!RemixCoverage.Same(p.Clip.Path,previous)&&
        (previousClip==null||!RemixCoverage.Same(RemixCoverage.Key(p.Clip),RemixCoverage.Key(previousClip)))).ToList();
    // In talk style, a slice starting exactly where the preceding segment ended outranks switching
    // clips, unless history already used it.
    var talkTextMatches=style=="talk"&&preceding!=null?available.Where(p=>RemixCoverage.Same(p.Clip.Path,preceding.SourcePath)
        &&Math.Abs(p.Start-preceding.StartSeconds-preceding.DurationSeconds)<.001).ToList():new List<RemixCoverage.Slice>();
    if(history!=null)talkTextMatches=talkTextMatches.Where(p=>UsedSeconds(new RemixRenderSegment{SourcePath=p.Clip.Path,ContentKey=p.Clip.ContentHash,StartSeconds=p.Start,DurationSeconds=Math.Min(desired,p.End-p.Start)},history)<.001).ToList();
    if(talkTextMatches.Count>0)available=talkTextMatches;
    else if(chosenClips.Count>0)available=chosenClips;
    else if(preceding!=null){
        var talkAdjacent=available.Where(p=>RemixCoverage.Same(RemixCoverage.Key(p.Clip),RemixCoverage.Key(preceding))
            &&Math.Abs(p.Start-preceding.StartSeconds-preceding.DurationSeconds)<.001).ToList();
        if(talkAdjacent.Count>0)available=talkAdjacent;
    }
    var past=(history??Enumerable.Empty<RemixRenderSegment>()).ToList();
    var allStarts=new List<RemixRenderSegment>();
    foreach(var item in available){
        CheckCancellation(cancelled);
        double length=Math.Min(desired,item.End-item.Start);
        var starts=new List<double>{item.Start};
        bool adjacent=preceding!=null&&RemixCoverage.Same(RemixCoverage.Key(item.Clip),RemixCoverage.Key(preceding))&&Math.Abs(item.Start-preceding.StartSeconds-preceding.DurationSeconds)<.001;
        // A continuation keeps only the slice start. Otherwise the end-aligned start, up to 12
        // scene starts and the 10 most detailed frame times are added; detail capped at 800 makes
        // very detailed frames tie.
        if(!adjacent&&item.Clip.Frames.Count>0){
            starts.Add(item.End-length);starts.AddRange(item.Clip.Ranges.Where(r=>r.Start>=item.Start&&r.Start+length<=item.End).Select(r=>r.Start).Take(12));
            starts.AddRange(item.Clip.Frames.Where(f=>f.Time>=item.Start&&f.Time+length<=item.End)
                .OrderByDescending(f=>Math.Min(800,f.Detail)).Take(10).Select(f=>f.Time));
        }
        if(past.Count>0)
        {
            // Starts butting against earlier uses of the same clip give scoring a chance at zero
            // reuse.
            if(preceding==null||!RemixCoverage.Same(RemixCoverage.Key(item.Clip),RemixCoverage.Key(preceding)))
            {
                starts.Add(item.End-length);
                foreach(var leader in past.Where(s=>RemixCoverage.Same(RemixCoverage.Key(item.Clip),RemixCoverage.Key(s))||RemixCoverage.Same(item.Clip.Path,s.SourcePath)))
                {
                    starts.Add(leader.StartSeconds+leader.DurationSeconds);
                    starts.Add(leader.StartSeconds-length);
                }
            }
        }
        foreach(var start in starts.Distinct().Where(t=>t>=item.Start-.001&&t+length<=item.End+.001))
        {
            double value=start,left=value-item.Start,right=item.End-value-length;
            // Starts leaving a remnant between 0.001 and 0.8 s on either side are dropped.
            // Example: slice 0–10, length 3, start 0.5 leaves 0.5 s and is skipped.
            if(left>.001&&left<.8||right>.001&&right<.8)continue;
            allStarts.Add(new RemixRenderSegment{SourcePath=item.Clip.Path,SourceLabel=item.Clip.Label,ContentKey=item.Clip.ContentHash,
                StartSeconds=value,DurationSeconds=length});
        }
        // If that rule removed every start, the slice start is kept, so each available slice
        // yields a candidate.
        if(!allStarts.Any(s=>RemixCoverage.Same(s.SourcePath,item.Clip.Path)&&s.StartSeconds>=item.Start&&s.StartSeconds+s.DurationSeconds<=item.End+.001))
            allStarts.Add(new RemixRenderSegment{SourcePath=item.Clip.Path,SourceLabel=item.Clip.Label,ContentKey=item.Clip.ContentHash,StartSeconds=item.Start,DurationSeconds=length});
    }
    var scored=allStarts.Select(s=>
    {
        CheckCancellation(cancelled);
        // Cost is the fraction of the segment already used in history; 0 is fresh source time.
        return new{Segment=s,Cost=UsedSeconds(s,past)/s.DurationSeconds,
        Picture=PictureScore(clips.First(c=>RemixCoverage.Same(c.Path,s.SourcePath)),s)};
    }).ToList();
    // Only the least-reused candidates survive, then those within 0.06 of the best picture score;
    // the random draw varies plans built from the same inputs.
    double best=scored.Min(s=>s.Cost);
    scored=scored.Where(s=>s.Cost<=best+.001).ToList();
    double picture=scored.Max(s=>s.Picture);
    scored=scored.Where(s=>s.Picture>=picture-.06).ToList();
    return scored[random.Next(scored.Count)].Segment;
}
/// <summary>
/// A non-null plan sums to target within 0.01 s and fills every lock index.
/// </summary>
internal static RemixRenderPlan? Build(List<SmartRemixClip> clips,HashSet<string> retained,double target,double shot,
    Dictionary<int,RemixRenderSegment> locks,Random random,bool allowReuse=false,IEnumerable<RemixRenderSegment>? history=null,Func<bool>? cancelled=null,
    string style=""){
    CheckCancellation(cancelled);
    if(!RemixStyle.Valid(style))throw new InvalidOperationException("请选择有效的剪辑风格。");
    // The style may replace the caller's shot length before any check uses it.
    shot=RemixStyle.Shot(style,shot);
    if(target<=0||shot<=0||(locks.Keys.Any(i=>i<0)||locks.Values.Any(s=>!RemixCoverage.Valid(clips,retained,s))||(!allowReuse&&RemixCoverage.Repeats(locks.Values))))return null;
    // Without reuse, the target cannot exceed the total free duration.
    if(!allowReuse&&target>RemixCoverage.Duration(clips,retained)+.01)return null;
    var plan=new RemixRenderPlan{TargetDurationSeconds=target};
    // With one content source and no locks, segments follow source order instead of shot-sized
    // picks.
    bool fullCoverage=locks.Count==0&&RemixCoverage.Available(clips,retained).Select(p=>RemixCoverage.Key(p.Clip)).Distinct(StringComparer.OrdinalIgnoreCase).Count()==1;
    double elapsed=0;string previous="";
    // The 1200-segment cap bounds the loop when segments come out very short.
    while(elapsed<target-.001&&plan.Segments.Count<1200)
    {
        CheckCancellation(cancelled);
        int index=plan.Segments.Count;RemixRenderSegment? segment;
        if(locks.TryGetValue(index,out segment)){
            segment=Copy(segment);if(segment.DurationSeconds>target-elapsed+.001)return null;
        } else {
            // Later locks count as occupied, so earlier picks leave their source time alone.
            var existing=plan.Segments.Concat(locks.Where(x=>x.Key>index).Select(x=>x.Value)).ToList();
            if(fullCoverage)
            {
                var full=RemixCoverage.Available(clips,retained,existing);
                if(full.Count==0&&allowReuse)full=RemixCoverage.Available(clips,retained);
                var first=full.OrderBy(p=>p.Start).FirstOrDefault();
                segment=first==null?null:new RemixRenderSegment{SourcePath=first.Clip.Path,SourceLabel=first.Clip.Label,ContentKey=first.Clip.ContentHash,StartSeconds=first.Start,DurationSeconds=Math.Min(target-elapsed,first.End-first.Start)};
                // If one slice can hold the whole target, the first segment becomes a single
                // exact-length take.
                if(index==0&&full.Any(p=>p.End-p.Start>=target-.001))segment=Pick(clips,retained,target,previous,random,true,existing,allowReuse,null,history,cancelled);
            } else {
                double remaining=target-elapsed,wanted=Math.Min(shot,remaining);
                // With no later lock and a remainder just over one shot, a normal shot would leave
                // under 0.8 s. Example: shot 3 with 3.5 s left takes 3.5 if a slice fits, else
                // 1.75.
                if(!locks.Keys.Any(i=>i>index)&&remaining>shot&&remaining<shot+.8&&RemixCoverage.Available(clips,retained,existing).Any(p=>p.End-p.Start>=remaining-.001))wanted=remaining;
                else if(!locks.Keys.Any(i=>i>index)&&remaining>shot&&remaining<shot+.8)wanted=remaining/2;
                segment=Pick(clips,retained,wanted,previous,random,false,existing,allowReuse,plan.Segments.LastOrDefault(),history,cancelled,style);
            }
        }
        // Without reuse, overlapping an already placed segment fails the plan.
        if(segment==null||(!allowReuse&&plan.Segments.Any(s=>RemixCoverage.Overlaps(s,segment))))return null;
        plan.Segments.Add(segment);elapsed+=segment.DurationSeconds;previous=segment.SourcePath;
    }
    // Also fails when the plan ended before some lock index was reached.
    if(Math.Abs(elapsed-target)>=.01||!locks.Keys.All(i=>i<plan.Segments.Count))return null;
    if(style=="unbox"){
        // 只改变展示顺序；素材、时间区间和总时长不变，避免影响剪辑正确性。
        var unlocked=plan.Segments.Where((s,i)=>!locks.ContainsKey(i))
            .OrderBy(s=>clips.FindIndex(c=>RemixCoverage.Same(c.Path,s.SourcePath))).ThenBy(s=>s.StartSeconds).ToList();
        // Locked slots are skipped, so locks keep their positions.
        int used=0;for(int i=0;i<plan.Segments.Count;i++){CheckCancellation(cancelled);if(!locks.ContainsKey(i))plan.Segments[i]=unlocked[used++];}
    }
    return plan;
}
}
}
