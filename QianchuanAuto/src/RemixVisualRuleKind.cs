/*
 * Declares three rule positions: opening, middle and ending.
 */
using System.Drawing.Drawing2D;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal enum RemixVisualRuleKind
    {
        Opening,
        Middle,
        Ending
    }
}
