using System.Threading.Tasks;

namespace QianchuanAuto
{
    // The AI graphic page's share of the main window (抖音AI图文, issue 7).
    public sealed partial class MainForm
    {
        private DouyinAiGraphicWebHost aiGraphicPage;

        /// <summary>
        /// The AI service is the brand's cloud. Product sync, the current shop, the shop's plans
        /// and ids and the account session behind the atlas publisher come from the Qianchuan
        /// session layer; until it joins, the page lists the catalogue of every shop, offers no
        /// plan and its publisher finds no session.
        /// </summary>
        private DouyinAiGraphicWebHost CreateAiGraphicPage()
        {
            var legacy = new DouyinAiGraphicCleanForm(1.515f * ScreenDpi / 96f, StabilityDataRoot, BrandRuntime.ApiUrl("https://api.brand-service.example") + "/",
                () => Task.FromResult(false), null, null, null,
                shop => new string[0], shop => Task.FromResult(false), (shop, plan) => string.Empty, shop => string.Empty, shop => string.Empty,
                new QianchuanGraphicAtlasPublisher(slot => null).UploadAsync);
            return aiGraphicPage = new DouyinAiGraphicWebHost(legacy);
        }
    }
}
