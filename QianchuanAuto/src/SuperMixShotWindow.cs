/*
 * Plain data holder for one shot window taken from a SuperMixMedia source: its start, duration,
 * scene bounds, selection method and shot and window indices.
 */
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Web;
using System.Runtime.ExceptionServices;
namespace QianchuanAuto
{
    internal sealed class SuperMixShotWindow
    {
        internal SuperMixMedia source;
        internal string selectionMethod;
        internal double start, duration, sceneStart, sceneEnd;
        internal int shotIndex, windowIndex;
    }
}
