/*
 * Declares request priorities, read error kinds and the sync states shown in the UI. None is the
 * default read error and Idle is the default sync state.
 */
using System.Drawing.Drawing2D;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// Numeric values rise from Manual to Monitor, so any comparison by value ranks Manual lowest.
    /// </summary>
    internal enum QianchuanRequestPriority
    {
        Manual,
        WriteReadback,
        Visible,
        Background,
        Monitor
    }

    internal enum QianchuanReadError
    {
        None,
        LoginExpired,
        NeedVerification,
        RateLimited,
        AccessDenied,
        ContractChanged,
        Network,
        Timeout,
        Cancelled,
        StaleSession,
        BusinessError,
        CoolingDown,
        PageNotReady,
        ShopAuthorizationDenied,
        QueueFull,
        InteractionRequired
    }

    public enum QianchuanSyncUiState
    {
        Idle,
        Connecting,
        WaitingForPage,
        Queued,
        Syncing,
        Synced,
        Retrying,
        WaitingForSelection,
        SecurityVerification,
        AccountMismatch,
        Failed,
        Partial
    }
}
