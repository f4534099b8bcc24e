/*
 * Names the software update phases, from Calculating and Offered through downloading and
 * installing, plus the Failed and PreviewComplete outcomes.
 */
using System.Drawing.Drawing2D;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;
using ElleLix;

namespace QianchuanAuto
{
    internal enum SoftwareUpdatePhase
    {
        Calculating,
        Offered,
        Deferred,
        Downloading,
        Verifying,
        Ready,
        Waiting,
        Installing,
        Failed,
        PreviewComplete
    }
}
