/*
 * While an instance lives, disables every open form except disposed ones and SoftwareUpdateNotice
 * windows. Dispose restores each form's earlier Enabled value. Forms opened after construction are
 * never touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
namespace QianchuanAuto
{
    internal sealed class SoftwareUpdateWindowHold : IDisposable
    {
        readonly Dictionary<Form, bool> previous =
            new Dictionary<Form, bool>();

        internal SoftwareUpdateWindowHold()
        {
            // Takes a snapshot, so the loop does not enumerate OpenForms while it changes forms.
            foreach (var form in Application.OpenForms
                .Cast<Form>()
                .ToArray())
            {
                if (form.IsDisposed || form is SoftwareUpdateNotice)
                    continue;

                // Recording the prior value keeps an already-disabled form disabled after Dispose.
                previous.Add(form, form.Enabled);
                form.Enabled = false;
            }
        }

        public void Dispose()
        {
            foreach (var item in previous)
            {
                // Forms that were disposed in the meantime are skipped.
                if (!item.Key.IsDisposed)
                    item.Key.Enabled = item.Value;
            }
        }
    }
}
