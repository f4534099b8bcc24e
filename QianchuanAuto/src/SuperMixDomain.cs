/*
 * Holds the data records and shared helpers for a video-mixing project: products with their media
 * and render settings, projects that group products, recipes that describe one output as clips and
 * overlays, and records for estimates, outputs and downloadable assets. SuperMixJson does all
 * serialization with raised limits, deep copies by JSON round trip, SHA-256 hex hashing, invariant
 * number text, and replace-on-write saving. SuperMixRandom turns a seed string into a repeatable
 * number stream, so the same seed always gives the same shuffle. The records use public fields,
 * which JavaScriptSerializer reads and writes.
 */
using System;
using System.Collections.Generic;

namespace QianchuanAuto {
    internal static class SuperMixJson {
        internal static System.Web.Script.Serialization.JavaScriptSerializer New(){
            // Limits are raised to 64 MiB of JSON text and 100 nesting levels. Clone and Save both
            // build their serializer here, so a project larger than this fails to save or copy.
            return new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=67108864,RecursionLimit=100};
        }
        /// <summary>
        /// The copy is deep because it is rebuilt from JSON. Only public fields and properties
        /// carry over, and T needs a parameterless constructor.
        /// </summary>
        internal static T Clone<T>(T value){
            var s=New();return s.Deserialize<T>(s.Serialize(value));
        }
        /// <summary>
        /// Returns 64 lowercase hex characters for the SHA-256 of the UTF-8 bytes. BitConverter's
        /// dashes are stripped, so "AB-CD" becomes "abcd".
        /// </summary>
        internal static string Hash(string text){using(var h=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Same format as Hash, but the file is streamed rather than read into memory first.
        /// </summary>
        internal static string FileHash(string path){using(var h=System.Security.Cryptography.SHA256.Create())using(var s=System.IO.File.OpenRead(path))return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Writes at most six decimals, drops trailing zeros and always uses a dot: 3.0 gives "3"
        /// and 1.0/3 gives "0.333333".
        /// </summary>
        internal static string N(double v){return v.ToString("0.######",System.Globalization.CultureInfo.InvariantCulture);}
        /// <summary>
        /// Any value is turned into invariant text and parsed as a float. Null, unparsable text,
        /// NaN and infinity all give 0, so "1e3" gives 1000 and "abc" gives 0.
        /// </summary>
        internal static double Number(object v){double o;return double.TryParse(Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out o)&&!double.IsNaN(o)&&!double.IsInfinity(o)?o:0;}
        /// <summary>
        /// The JSON is written to a sibling ".new" file without a BOM, which then replaces or
        /// becomes the target. This way an interrupted write leaves the old file whole. A leftover
        /// ".new" file is overwritten.
        /// </summary>
        internal static void Save(string path,object value){System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));var temp=path+".new";System.IO.File.WriteAllText(temp,New().Serialize(value),new System.Text.UTF8Encoding(false));if(System.IO.File.Exists(path))System.IO.File.Replace(temp,path,null);else System.IO.File.Move(temp,path);}
    }

    internal sealed class SuperMixRandom {
        uint value;
        /// <summary>
        /// Only the first eight hex digits of the seed's hash are used, which is 32 bits of state.
        /// </summary>
        internal SuperMixRandom(string seed){value=Convert.ToUInt32(SuperMixJson.Hash(seed).Substring(0,8),16);}
        /// <summary>
        /// The state advances by a fixed odd step and is mixed with shifts and multiplies. Overflow
        /// wraps under unchecked. Dividing by 2^32 gives a value in [0, 1).
        /// </summary>
        internal double Next(){unchecked{var t=value+=0x6d2b79f5U;t=(t^(t>>15))*(t|1U);t^=t+(t^(t>>7))*(t|61U);return (t^(t>>14))/4294967296.0;}}
        /// <summary>
        /// Math.Min keeps the result at count-1 or below. For example, count 5 with Next 0.999
        /// gives 4, and a count of zero or less gives 0.
        /// </summary>
        internal int Int(int count){return count<=0?0:Math.Min(count-1,(int)(Next()*count));}
        /// <summary>
        /// Fisher–Yates shuffle from the end of a copy. The source is left untouched, and the order
        /// depends only on the seed.
        /// </summary>
        internal List<T> Shuffle<T>(IEnumerable<T> source){var list=new List<T>(source);for(int i=list.Count-1;i>0;i--){int j=Int(i+1);T t=list[i];list[i]=list[j];list[j]=t;}return list;}
    }

    public sealed class SuperMixMedia {
        public string id=Guid.NewGuid().ToString("N"),path="",name="",error="",thumbnail="",fingerprint="";
        public double duration,fps,bitrate,rotation,introSeconds=3;public List<double> sceneCuts=new List<double>();
        public int width,height;public bool audio,valid,white,image;
    }
    public sealed class SuperMixProduct {
        public string id=Guid.NewGuid().ToString("N"),name="新商品",strength="subtle",imageMode="hybrid",watermarkPosition="topRight";
        public string countMode="recommended",cutMode="start",musicId="random",watermarkColor="#ffffff";
        public string watermarkText="";
        public List<SuperMixMedia> videos=new List<SuperMixMedia>(),intros=new List<SuperMixMedia>(),images=new List<SuperMixMedia>();
        public bool customTarget,introEnabled,watermarkEnabled,shotLevel=true,originalAudio=true,musicEnabled,enabled=true;
        public FaceMaskOptions faceMask=new FaceMaskOptions();
        public double target=30,musicVolume=.3,watermarkOpacity=.3;
        public int count=1,watermarkSize=48;
    }
    public sealed class SuperMixProject {
        public int schemaVersion=1;
        public List<SuperMixProduct> products=new List<SuperMixProduct>();
        public List<SuperMixProduct> archivedProducts=new List<SuperMixProduct>();
        public string selectedId="",outputDirectory="",cacheDirectory="",assetUpdateUrl="",assetUpdateSha256="";
        public bool outputDirectoryChosen,parallel=true,lowSpec;
    }
    public sealed class SuperMixEstimate {
        public string error="";
        public int valid,excluded,recommended,maximum,count;
        public long combinations;
        public double totalDuration,maximumDuration,estimatedBytes;
        public bool sampled,shortfall;
    }
    public sealed class SuperMixClip {
        public string id,path,kind,transition="fade",selectionMethod="";
        public double duration,overlap,start,sceneStart,sceneEnd;public int shotIndex,windowIndex;
        public bool audio,white;
    }
    public sealed class SuperMixOverlay {
        public string path,kind;
        public int corner;
        public double start,duration,size,opacity;
        public bool white;
    }
    public sealed class SuperMixRecipe {
        public int index,width=1080,height=1920,fps=30,schemaVersion=1,watermarkSize=48;
        public double duration,target,musicStart,musicVolume,brightness,watermarkOpacity=.3,contrast=1,saturation=1,bitrate=8000000;
        public double introDuration,shotWindowSeconds,minimumShotSeconds,shotDetectionThreshold;
        public string productId,taskId,setKey,selectionAlgorithm="";
        public string seed,musicPath="",fontPath="",watermarkText="",watermarkColor="#ffffff",watermarkPosition="topRight";
        public bool originalAudio=true,durationShortfall,lowSpec,shotLevel;
        public int detectedSceneCuts,selectedShotCount;
        public List<string> moduleIds=new List<string>();
        public List<SuperMixClip> clips=new List<SuperMixClip>();
        public string recipeId;
        public List<SuperMixOverlay> overlays=new List<SuperMixOverlay>();
    }
    public sealed class SuperMixOutput {
        public double progress,eta,duration,size;
        public int index;
        public bool degraded,durationShortfall,lowSpec,fatal;
        public string warning="",productId="",productName="",recipeId="",taskId="",status="等待",error="",path="",renderMode="",reportDirectory="";
    }
    public sealed class SuperMixAsset {
        public string id="",path="",name="",category="",sha256="",source="",license="";
        public double duration;
    }
    public sealed class SuperMixAssetManifest {
        public string version="1.0.0";
        public List<SuperMixAsset> files=new List<SuperMixAsset>();
    }
    internal sealed class SuperMixFailure : Exception {
        internal readonly bool Retryable;
        /// <summary>
        /// Retryable is fixed when the failure is built, so whoever catches it can tell a retryable
        /// failure from a final one.
        /// </summary>
        internal SuperMixFailure(string message,bool retryable):base(message){Retryable=retryable;}
    }
}
