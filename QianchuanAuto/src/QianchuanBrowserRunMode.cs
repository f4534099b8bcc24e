/*
 * Lists the ways a browser can run: one background sync mode and six interactive modes for
 * opening, login, account selection, security verification and confirmation.
 */
using System.Net.Http;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal enum QianchuanBrowserRunMode
    {
        BackgroundSync,
        InteractiveOpen,
        InteractiveLogin,
        InteractiveAccountSelection,
        InteractiveSecurityVerification,
        InteractiveAccountConfirmation,
        InteractiveQianchuanOpen
    }
}
