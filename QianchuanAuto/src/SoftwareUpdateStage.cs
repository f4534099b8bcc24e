/*
 * Declares update-check stages. Idle is member zero and so is the default; Current, Available,
 * Disabled and Failed are the results.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using ElleLix;

namespace QianchuanAuto
{
    internal enum SoftwareUpdateStage
    {
        Idle,
        Checking,
        Current,
        Available,
        Disabled,
        Failed
    }
}
