/*
 * Describes one process: its id, session, start value, name, path and version.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto {
    /// <summary>
    /// Identity joins Id and Started, so a reused id with a different start value counts as another
    /// process; ToString gives the display label.
    /// </summary>
    internal sealed class StartupProcess { internal int Id, SessionId; internal long Started; internal string Name, Path, Version; internal bool UsesCoordinatedStartup; internal string Identity { get { return Id + ":" + Started; } } public override string ToString() { return Name + "  (PID " + Id + ", v" + Version + ")"; } }
}
