/*
 * A plain holder of four public object arrays with no logic of its own; each field stays null
 * until a caller assigns it.
 */
using System.Security.Cryptography;
using System.Web.Security;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace Dorberel.Diagnostics
{
    internal sealed class LiveDiagnosticResult
    {
        public object[] sources;
        public object[] issues;
        public object[] checks;
        public object[] identities;
    }
}
