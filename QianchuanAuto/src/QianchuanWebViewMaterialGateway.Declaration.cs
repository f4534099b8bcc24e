using System;

namespace QianchuanAuto
{
    internal sealed partial class QianchuanWebViewMaterialGateway : IOneCutMaterialPreparationGateway, IOneCutPlatformMaterialGateway, IDisposable, IOneCutPlatformMaterialCheckpointSource, IOneCutPlanTitleSourceConsumer, IOneCutQuickSessionGateway, IOneCutUploadReadinessGateway
    {
    }
}
