/*
 * Holds MaxCopies, a copy limit of 200. Because it is const, its value is compiled into every
 * caller.
 */
using System.Drawing.Drawing2D;
using System.Media;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Web.Script.Serialization;
using ElleLix;

namespace QianchuanAuto
{
    internal static class VideoBatchLimits
    {
        public const int MaxCopies = 200;
    }
}
