using System.Threading.Tasks;

namespace QianchuanAuto
{
    // The AI graphic page's share of the main window (抖音AI图文).
    public sealed partial class MainForm
    {
        private DouyinAiGraphicWebHost aiGraphicPage;

        /// <summary>
        /// The AI service is the brand's cloud. The current shop, the shop's plans and ids and the
        /// account session behind the atlas publisher come from the Qianchuan session layer.
        /// </summary>
        private DouyinAiGraphicWebHost CreateAiGraphicPage()
        {
            var legacy = new DouyinAiGraphicCleanForm(1.515f * ScreenDpi / 96f, StabilityDataRoot, BrandRuntime.ApiUrl("https://api.brand-service.example") + "/",
                () => Task.FromResult(false), () => { AccountSession session = CurrentSession; return session == null ? null : session.QianchuanSlot; },
                () => { AccountSession session = CurrentSession; return session == null ? null : ShopLabel(session); },
                () => { AccountSession session = CurrentSession; return session == null ? null : ShopKey(session); },
                PlanNamesOf, RefreshPlansAsync, PlanIdOf, AdvertiserOf, SlotOf,
                new QianchuanGraphicAtlasPublisher(SessionFor).UploadAsync);
            return aiGraphicPage = new DouyinAiGraphicWebHost(legacy);
        }
    }
}
