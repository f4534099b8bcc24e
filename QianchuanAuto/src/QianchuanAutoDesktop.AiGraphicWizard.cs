/*
 * Asks the registered atlas plan refresh callback to rebuild the upload plan for the current web
 * upload shop.
 */
using System;
using System.CodeDom.Compiler;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        internal async Task<bool> RefreshAtlasUploadPlanForShopAsync()
        {
            var shopName = WebUploadShopName;
            // Returns false when there is no shop name or callback, or while an upload is running.
            if (string.IsNullOrWhiteSpace(shopName) || atlasPlanRefresh == null || atlasUploadInProgress)
            {
                return false;
            }

            try
            {
                return await atlasPlanRefresh(shopName).ConfigureAwait(true);
            }
            catch
            {
                return false;
            }
        }
    }
}
