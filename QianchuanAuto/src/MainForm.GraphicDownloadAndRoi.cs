using System.IO;

namespace QianchuanAuto
{
    // The graphic download and ROI pages: graphic download (its upload targets come from the session layer) and the ROI calculator.
    public sealed partial class MainForm
    {
        private GraphicDownloadController graphicDownloadController;
        private GraphicDownloadWebHost graphicDownloadPage;
        private RoiCalculatorWebHost roiCalculatorPage;

        /// <summary>
        /// The upload targets (logged-in shops, their plans and ids, plan refresh and the upload
        /// handler) come from the session layer.
        /// </summary>
        private GraphicDownloadWebHost CreateGraphicDownloadPage()
        {
            graphicDownloadController = new GraphicDownloadController(StabilityDataRoot,
                PlanNamesOf, LoggedInShopNames, PlanIdOf, AdvertiserOf, SlotOf, RefreshPlansAsync, new QianchuanGraphicAtlasPublisher(SessionFor).UploadAsync);
            return graphicDownloadPage = new GraphicDownloadWebHost(graphicDownloadController, Path.Combine(StabilityDataRoot, "WebView2", "graphic-download"));
        }

        private string GraphicDownloadBusyForUpdate()
        {
            return graphicDownloadController != null && UiWorkspaceBrowser.StateBusy(graphicDownloadController.BuildWebState()) ? "图文下载正在进行" : null;
        }

        private RoiCalculatorWebHost CreateRoiCalculatorPage()
        {
            return roiCalculatorPage = new RoiCalculatorWebHost(new LegacyRoiSettlementForm(0m, 0m, 0), Path.Combine(StabilityDataRoot, "WebView2", "roi-calculator"));
        }
    }
}
