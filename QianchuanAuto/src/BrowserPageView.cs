/*
 * WebView2 control that keeps its last requested visibility and can rerun its visibility-changed
 * handling on demand.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto {
    internal sealed class BrowserPageView : WebView2 {
        internal bool IntendedVisible = true;
        /// <summary>
        /// Kept apart from Visible, which also reads false while a parent is hidden.
        /// </summary>
        protected override void SetVisibleCore(bool value) { IntendedVisible = value; base.SetVisibleCore(value); }
        internal void SynchronizeVisibility() { base.OnVisibleChanged(EventArgs.Empty); }
    }
}
