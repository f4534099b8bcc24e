/*
 * Holds face-masking settings, avatar records listed in a manifest, and the record produced after
 * masking, which carries output paths, review state, time ranges, timings and statistics. Validate
 * throws ArgumentException on any out-of-range setting; the fields are public and are not checked
 * anywhere else here.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Net.Http;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Media;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto {
    public sealed class FaceMaskOptions {
        public bool enabled;
        public string style = "blur";
        public List<string> avatars = new List<string>();
        public double confidence = 0.6;
        public double expansion = 0.25;
        public double minFace = 0.015;

        public void Validate() {
            // NaN and infinities are rejected first because every comparison with NaN is false, so
            // the range checks alone would let NaN through. The null test on avatars comes before
            // Count, so a null list raises ArgumentException rather than NullReferenceException.
            // Style matching is case-sensitive, so "Blur" fails.
            if (new[] { "blur", "pixel", "avatar" }.Contains(style) == false ||
                avatars == null || avatars.Count > 100 ||
                new[] { confidence, expansion, minFace }.Any(x => double.IsNaN(x) || double.IsInfinity(x)) ||
                confidence < 0.4 || confidence > 0.9 ||
                expansion < 0 || expansion > 0.6 ||
                minFace < 0 || minFace > 0.2)
                throw new ArgumentException("人脸遮挡设置无效");
            // An empty avatar list passes unless masking is enabled with the avatar style; for
            // example, enabled=false with style "avatar" and no avatars is valid.
            if (enabled && style == "avatar" && avatars.Count == 0)
                throw new ArgumentException("请至少选择一个头像");
        }
    }

    public sealed class FaceMaskAvatar {
        public string id;
        public string name;
        public string path;
        public string sha256;
        public string thumbnail;
        public string pixelThumbnail;
    }

    public sealed class FaceMaskAvatarManifest {
        public List<FaceMaskAvatar> avatars = new List<FaceMaskAvatar>();
    }

    public sealed class FaceMaskRange {
        public double start;
        public double end;
        public double outputStart;
    }

    public sealed class FaceMaskResult {
        public string maskedPath;
        public string facesJsonPath;
        public bool needsReview;
        public string reviewMessage = "";
        public List<FaceMaskRange> safeRanges = new List<FaceMaskRange>();
        public Dictionary<string, object> stats;
        public Dictionary<string, double> timings;
        public double queueSeconds;
        public double serviceSeconds;
        public bool detectionCacheHit;
        public bool renderCacheHit;
        public double duration;
        public long bytes;
    }
}
