/*
 * Declares the two shop browser modes, legacy and shared, and the purposes a shop page is opened
 * for.
 */
using System.Drawing.Drawing2D;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Windows.Forms;

namespace QianchuanAuto
{
    public enum ShopBrowserMode
    {
        Legacy,
        Shared
    }

    internal enum ShopPagePurpose
    {
        Account,
        Products,
        Business,
        Authorization,
        Creator,
        Monitor,
        Identity,
        Migration,
        Data
    }
}
