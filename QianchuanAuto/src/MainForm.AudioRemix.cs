using System.IO;

namespace QianchuanAuto
{
    // The audio remix page's share of the main window (混剪).
    public sealed partial class MainForm
    {
        private AudioRemixForm audioRemixForm;
        private AudioRemixWebHost audioRemixPage;

        /// <summary>The web page is not shipped, so the host shows AudioRemixForm, the native page.</summary>
        private AudioRemixWebHost CreateAudioRemixPage()
        {
            return audioRemixPage = new AudioRemixWebHost(audioRemixForm = new AudioRemixForm(), Path.Combine(StabilityDataRoot, "webview2_ui", "audio-remix"));
        }

        private string AudioRemixBusyForUpdate()
        {
            return audioRemixForm == null || audioRemixForm.IsDisposed || audioRemixForm.SafeForSoftwareUpdate ? null : "混剪：视频正在生成";
        }
    }
}
