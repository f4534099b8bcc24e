/*
 * These classes turn remix options into FFmpeg filter-graph text. Background music is checked
 * against a stored file identity and then mixed under the original audio with sidechain ducking.
 * The brighten profile takes a gamma value and time ranges from analyzed clip frames and emits a
 * per-segment eq filter. Selling-point settings clean up to three short lines and emit timed
 * drawtext filters. Validation and identity checks throw exceptions with user-facing messages
 * before any filter text is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace QianchuanAuto {
    internal sealed class RemixBackgroundMusic {
        public bool Enabled { get; set; }
        public string Path { get; set; }
        public string Identity { get; set; }
        public double Volume { get; set; }
        /// <summary>
        /// The default volume of 0.3 already passes the 0..1 range check in Validate.
        /// </summary>
        public RemixBackgroundMusic(){Path="";Identity="";Volume=.3;}
        public RemixBackgroundMusic Clone(){return new RemixBackgroundMusic{Enabled=Enabled,Path=Path,Identity=Identity,Volume=Volume};}
        /// <summary>
        /// Disabled music skips every check. Enabled music needs an existing file whose identity
        /// still matches the stored one, and a finite volume from 0 to 1.
        /// </summary>
        internal void Validate(){if(!Enabled)return;
            if(string.IsNullOrWhiteSpace(Path)||!File.Exists(Path))throw new IOException("背景音乐文件找不到了，请重新选择音乐，或关闭背景音乐。");
            if(string.IsNullOrEmpty(Identity)||Identity!=SmartRemixAnalyzer.Identity(Path))throw new IOException("背景音乐文件已改变，请重新选择音乐。");
            if(double.IsNaN(Volume)||double.IsInfinity(Volume)||Volume<0||Volume>1)throw new InvalidOperationException("背景音乐音量无效，请重新设置。");
        }
        /// <summary>
        /// missing is true only when a path is set but the file no longer exists.
        /// </summary>
        internal object ToState(){return new{enabled=Enabled,name=System.IO.Path.GetFileName(Path),volume=Volume,hasFile=!string.IsNullOrEmpty(Path),missing=!string.IsNullOrEmpty(Path) && !File.Exists(Path)};}
        internal string Graph(string original,string originalFilter,int musicInput,double duration){
            // Invariant culture keeps the decimal point a dot. For example, 12.5 becomes "12.5".
            var d=duration.ToString("0.######",CultureInfo.InvariantCulture);
            var bg="["+musicInput+":a:0]atrim=duration="+d+",asetpts=PTS-STARTPTS,aresample=44100,aformat=channel_layouts=stereo,volume="+Volume.ToString("0.######",CultureInfo.InvariantCulture)+"[bg];";
            // With no original audio label, the trimmed and scaled music goes through the limiter
            // alone to [outaudio].
            if(string.IsNullOrEmpty(original))return bg+"[bg]alimiter=limit=0.95:level=false:latency=true[outaudio]";
            // The original audio is padded and then trimmed to the same duration as the music. It
            // is split so that one copy is heard and the other drives the ducking.
            bg+=original+originalFilter+",aresample=44100,aformat=channel_layouts=stereo,apad,atrim=duration="+d+",asplit=2[voice][key];";
            // The key copy is band-limited to 120–4000 Hz so that mostly voice triggers the
            // compressor that lowers the music.
            bg+="[key]highpass=f=120,lowpass=f=4000[trigger];[bg][trigger]sidechaincompress=threshold=0.025:ratio=10:attack=20:release=500:knee=4[ducked];";
            // normalize=0 keeps the input levels, and duration=first follows the voice stream's
            // length.
            return bg+"[voice][ducked]amix=inputs=2:duration=first:normalize=0,alimiter=limit=0.95:level=false:latency=true[outaudio]";
        }
    }
    internal sealed class RemixBrightenProfile {
        public string Path { get; set; }
        public string Identity { get; set; }
        public double Gamma { get; set; }
        public List<SmartRemixRange> Ranges { get; set; }
        public RemixBrightenProfile(){Ranges=new List<SmartRemixRange>();}
        public RemixBrightenProfile Clone(){return new RemixBrightenProfile{Path=Path,Identity=Identity,Gamma=Gamma,Ranges=(Ranges??new List<SmartRemixRange>()).Select(r=>new SmartRemixRange{Start=r.Start,End=r.End}).ToList()};}
        /// <summary>
        /// A frame qualifies when its mean is at least 10 and below 65 and its detail is at least
        /// 8. Its one-second window, clipped to the clip duration, must lie inside one range and
        /// touch no range that has a warning.
        /// </summary>
        private static bool Eligible(SmartRemixClip clip,SmartRemixFrame frame){
            if(frame.Mean<10||frame.Mean>=65||frame.Detail<8)return false;
            var end=Math.Min(clip.Duration,frame.Time+1);return end>frame.Time && !clip.Ranges.Any(r=>!string.IsNullOrEmpty(r.Warning)&&r.Start<end&&r.End>frame.Time) && clip.Ranges.Any(r=>r.Start<=frame.Time&&r.End>=end);
        }
        internal static bool Available(SmartRemixClip clip){return clip.Frames.Any(f=>Eligible(clip,f));}
        internal static RemixBrightenProfile FromClip(SmartRemixClip clip){
            var p=new RemixBrightenProfile{Path=clip.Path,Identity=clip.Identity};var means=new List<double>();
            // Group only adjacent samples whose complete one-second windows remain eligible.
            foreach(var f in clip.Frames){
                if(!Eligible(clip,f))continue;
                var end=Math.Min(clip.Duration,f.Time+1);means.Add(f.Mean);var last=p.Ranges.LastOrDefault();
                // Frames at 3 and 4 in a 10-second clip give 3..4 and then 4..5. Because 4 meets
                // the last End, they merge into 3..5.
                if(last!=null&&Math.Abs(last.End-f.Time)<.001)last.End=end;else p.Ranges.Add(new SmartRemixRange{Start=f.Time,End=end});
            }
            // Gamma maps the median mean m to 0.35 of full scale using ln(m/255)/ln(0.35). A
            // median of 40 gives about 1.77, and 60 gives about 1.38. The result is clamped to
            // 1.15–1.8, and an even count uses the upper middle value.
            if(means.Count>0){means.Sort();p.Gamma=Math.Max(1.15,Math.Min(1.8,Math.Log(means[means.Count/2]/255)/Math.Log(.35)));}
            return p;
        }
        internal string SegmentFilter(RemixRenderSegment segment){
            if(Ranges==null ||Ranges.Count==0)return"";
            // A missing source is also stale because its identity cannot be proven current.
            if(Identity!=SmartRemixAnalyzer.Identity(segment.SourcePath))throw new IOException("提亮素材已发生变化，请重新检查后生成。");
            if(double.IsNaN(Gamma)||double.IsInfinity(Gamma)||Gamma<1||Gamma>1.8)throw new InvalidOperationException("提亮设置无效，请重新检查素材。");
            // Ranges are moved into segment-local time. Range 3..5 with a segment starting at 4
            // for 10 seconds becomes 0..1.
            var local=Ranges.Where(r=>r.End>segment.StartSeconds&&r.Start<segment.StartSeconds+segment.DurationSeconds).Select(r=>new{Start=Math.Max(0,r.Start-segment.StartSeconds),End=Math.Min(segment.DurationSeconds,r.End-segment.StartSeconds)}).Where(r=>r.End>r.Start).ToList();
            if(local.Count==0)return"";
            // The sum of gte*lt terms is nonzero inside any local range, so the filter is active
            // only there.
            var enable=string.Join("+",local.Select(r=>"gte(t,"+r.Start.ToString("0.######",CultureInfo.InvariantCulture)+")*lt(t,"+r.End.ToString("0.######",CultureInfo.InvariantCulture)+")"));
            // setpts resets timestamps so that t counts from the segment start. The trailing comma
            // lets later filters be appended.
            return"setpts=PTS-STARTPTS,eq=gamma="+Gamma.ToString("0.######",CultureInfo.InvariantCulture)+":gamma_weight=0.65:enable='"+enable+"',";
        }
    }
    internal sealed class RemixSellingPointSettings {
        public bool Enabled { get; set; }
        public string[] Points { get; set; }
        public RemixSellingPointSettings(){Points=new[]{"","",""};}
        public RemixSellingPointSettings Clone(){
            // The copy goes through FromState, so it is cleaned and length-checked again. The bool
            // Enabled becomes "True", which the case-insensitive compare accepts.
            return FromState(new Dictionary<string,object>{{"enabled",Enabled},{"point1",Points!=null&&Points.Length>0?Points[0]:""},{"point2",Points!=null&&Points.Length>1?Points[1]:""},{"point3",Points!=null&&Points.Length>2?Points[2]:""}});
        }
        public Dictionary<string,object> ToState(){return new Dictionary<string,object>{{"enabled",Enabled},{"points",Points}};}
        public static RemixSellingPointSettings FromState(Dictionary<string,object> values){
            var s=new RemixSellingPointSettings();object v;
            for(var i=0;i<3;i++){
                var text=(values.TryGetValue("point"+(i+1),out v)?Convert.ToString(v):"")??"";
                text=new string(text.Where(c=>!char.IsControl(c)).ToArray()).Trim();
                // The 24-character limit counts text elements after control characters are removed
                // and the text is trimmed, so a combining mark does not count separately.
                if(StringInfo.ParseCombiningCharacters(text).Length>24)throw new InvalidOperationException("每条卖点最多填写 24 个字，请缩短后再保存。");
                s.Points[i]=text;
            }
            // Enabled stays false unless the value reads "true" and at least one point is
            // non-empty.
            s.Enabled=values.TryGetValue("enabled",out v)&&string.Equals(Convert.ToString(v),"true",StringComparison.OrdinalIgnoreCase)&&s.Points.Any(p=>p.Length>0);
            return s;
        }
        internal static string FilterPath(string path){
            var value=Path.GetFullPath(path).Replace('\\','/');
            // There are two escape passes: first for the option value, then for the filter graph.
            // C:/a becomes C\:/a and then C\\:/a.
            foreach(var item in new[]{"\\","'",":"})value=value.Replace(item,"\\"+item);
            foreach(var item in new[]{"\\","'","[","]",",",";"})value=value.Replace(item,"\\"+item);
            return value;
        }
        internal string SegmentFilter(string tempRoot,string frameMode,double total,double offset,double duration){
            // Blank points are dropped before timing, so the remaining points share the whole
            // time.
            var text=(Points??new string[0]).Where(p=>!string.IsNullOrWhiteSpace(p)).ToArray();
            if(!Enabled||text.Length==0||total<=0)return"";
            var fontPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts),"msyh.ttc");
            if(!File.Exists(fontPath))throw new InvalidOperationException("缺少微软雅黑字体，无法生成卖点大字；请安装字体或关闭卖点大字。");
            // The font size is the smaller of 6.5% of the width and 10% of the height, with a
            // minimum of 24.
            int fontSize=Math.Max(24,(int)Math.Min(RemixFraming.Width(frameMode)*.065,RemixFraming.Height(frameMode)*.1));
            string filters=",setpts=PTS-STARTPTS";
            for(var i=0;i<text.Length;i++){
                // Each point owns an equal share of total, shifted by offset and clipped to
                // duration. With total 9, three points, offset 3 and duration 6, the first point
                // is skipped, the second shows at 0..3 and the third at 3..6.
                var start=Math.Max(0,total*i/text.Length-offset);var finish=Math.Min(duration,total*(i+1)/text.Length-offset);if(finish<=start)continue;
                var chars=StringInfo.ParseCombiningCharacters(text[i]);
                // Editors and settings store one line; recover the two-line limit by wrapping only at send time.
                var drawText=chars.Length>12?text[i].Insert(chars[12],"\n"):text[i];
                var file=Path.Combine(tempRoot,"selling-point-"+i+".txt");
                // The file is rewritten only when its content differs, and it is written as UTF-8
                // without a BOM. Reading text from a file with expansion=none avoids escaping the
                // text inside the graph.
                if(!File.Exists(file)||File.ReadAllText(file)!=drawText)File.WriteAllText(file,drawText,new UTF8Encoding(false));
                filters+=",drawtext=fontfile="+FilterPath(fontPath)+":textfile="+FilterPath(file)+":expansion=none:fontsize="+fontSize+":fontcolor=white:borderw=3:bordercolor=black@0.85:box=1:boxcolor=black@0.35:boxborderw=12:line_spacing=8:x=(w-tw)/2:y=h*0.22:enable='gte(t,"+start.ToString("0.########",CultureInfo.InvariantCulture)+")*lt(t,"+finish.ToString("0.########",CultureInfo.InvariantCulture)+")'";
            }
            return filters;
        }
    }
}
