using System;
using System.Collections.Generic;
using System.Linq;

namespace QianchuanAuto
{
    internal sealed class AutoPlanTaskRecord { }
    internal sealed class AutoPlanTaskProduct { }
    internal static class AutoPlanTaskProducts { }
    internal sealed class AutoPlanTaskDocument { }
    internal sealed class AutoPlanAccountContext { }
    internal sealed class AutoPlanStoreOption { }
    internal sealed class AutoPlanDropDownOption { }
    internal sealed class AutoPlanQueueMetricLabel : System.Windows.Forms.Label { }
    internal enum CatalogLoadState { Idle, Loading, Ready, Failed }
}
