using System.IO;

namespace QianchuanAuto
{
    // The video batch (视频裂变) and video watermark pages' share of the main window.
    public sealed partial class MainForm
    {
        private VideoBatchWebHost videoBatchPage;
        private VideoWatermarkWebHost videoWatermarkPage;

        /// <summary>The native batch form is the page's fallback when its web page is missing.</summary>
        private VideoBatchWebHost CreateVideoBatchPage()
        {
            return videoBatchPage = new VideoBatchWebHost(new VideoBatchProcessForm(), Path.Combine(StabilityDataRoot, "WebView2", "video-batch"));
        }

        private VideoWatermarkWebHost CreateVideoWatermarkPage()
        {
            return videoWatermarkPage = new VideoWatermarkWebHost(Path.Combine(StabilityDataRoot, "WebView2", "video-watermark"));
        }
    }
}
