using System.IO;

namespace QianchuanAuto
{
    // The AI video page's share of the main window (AI视频).
    public sealed partial class MainForm
    {
        private AiVideoWebHost aiVideoPage;

        /// <summary>
        /// The generation itself (RenbetixVideoService) is driven by the page's web bridge; the
        /// native page is the workspace the host falls back to.
        /// </summary>
        private AiVideoWebHost CreateAiVideoPage()
        {
            return aiVideoPage = new AiVideoWebHost(new AiVideoStudioForm(), Path.Combine(StabilityDataRoot, "WebView2", "ai-video"));
        }
    }
}
