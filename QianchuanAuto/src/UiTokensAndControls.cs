/*
 * Declares display tiers, icon and glyph kinds, and video batch modes, along with three
 * interfaces. One interface rejects a token. Another returns the current software account snapshot
 * and tries to start a recharge. The third supplies an access token asynchronously and reports
 * whether it is a test identity.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal enum AdaptiveDisplayTier
    {
        Compact,
        Standard,
        Wide
    }

    internal interface IRenewableQianchuanIdentity
    {
        void Reject(string token);
    }

    internal interface ISoftwareAccountProvider
    {
        SoftwareAccountSnapshot GetCurrent();
        /// <summary>
        /// C# requires every implementation to assign message before returning normally, so callers
        /// can show it whether the result is true or false.
        /// </summary>
        bool TryStartRecharge(out string message);
    }

    internal interface IQianchuanIdentityProvider
    {
        Task<string> GetAccessTokenAsync(CancellationToken cancellation);
        bool IsTest { get; }
    }

    /// <summary>
    /// None is member zero, so an unset icon field means no icon.
    /// </summary>
    internal enum SidebarIconKind
    {
        None,
        Home,
        Account,
        Search,
        Refresh,
        AutoPlanRefresh,
        Remix,
        Batch,
        OneCut,
        Download,
        Image,
        Ai,
        Video,
        Calculator,
        Report,
        QueueList,
        PublishFolder,
        PublishCopy,
        PublishMonitor,
        PublishUserCheck,
        PublishCheckCircle,
        PublishInfo,
        Settings,
        Bell,
        Headset,
        ShieldCheck,
        BackArrow,
        ChevronDown,
        Plus,
        Upload,
        Play,
        Pause,
        Close,
        Trash,
        Link
    }

    internal enum ContentGoalGlyphKind
    {
        None,
        ProductSeed,
        SellingPoint,
        Tutorial,
        Conversion
    }

    internal enum PublishStepIconKind
    {
        Folder,
        Documents,
        Monitor,
        UserCheck
    }

    internal enum VideoBatchMode
    {
        SmartAuto,
        LightDisturbance,
        PureNormalize,
        LegacyTemplate,
        Provenance
    }
}
