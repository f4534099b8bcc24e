/*
 * Declares four reporting periods: today, yesterday, the last seven days and the last thirty days.
 */
using System.Web;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    internal enum DouyinBusinessHistoryPeriod
    {
        Today,
        Yesterday,
        Last7Days,
        Last30Days
    }
}
