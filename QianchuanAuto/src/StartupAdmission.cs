/*
 * Declares three startup admission outcomes: ready, an existing window, or blocked. Ready is
 * member zero and so is the default.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;

namespace QianchuanAuto
{
    internal enum StartupAdmission
    {
        Ready,
        ExistingWindow,
        Blocked
    }
}
