/*
 * Helpers for UI pages hosted in WebView2. InitializeAsync uses the SharedUiPages option to choose
 * between a shared named environment and one built on the given directory. It then lets the
 * owner's page lifetime object, if there is one, finish setup. VisibleForPolling and StateBusy let
 * callers decide whether to poll a control and whether a page's reported state shows ongoing work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
namespace QianchuanAuto
{
    internal static class UiWorkspaceBrowser
    {
        /// <summary>
        /// In shared mode, legacy preferences are read from the directory before the shared
        /// environment starts. Otherwise any cached snapshot for that directory is invalidated and
        /// the directory goes to CreateEnvironmentAsync.
        /// </summary>
        internal static async Task InitializeAsync(WebView2 view, string legacyDirectory)
        {
            var owner = view.Parent;
            var page = UiPageLifetime.For(owner);
            bool shared = ControlConsoleOptions.Current.SharedUiPages;
            if (shared)
            {
                if (page != null)
                {
                    try
                    {
                        await page.ReadLegacyPreferencesAsync(legacyDirectory);
                    }
                    catch (Exception error)
                    {
                        var embedded = view.Parent as RoiCalculatorWebHost;
                        // The failure is only logged and skipped for a live RoiCalculatorWebHost
                        // that has PreferAvailableCalculator set; any other host gets the
                        // exception and initialization stops.
                        if (embedded == null || !embedded.PreferAvailableCalculator || view.IsDisposed || embedded.IsDisposed) throw;
                        BrowserStability.Log("roi-legacy-preferences-deferred", error);
                    }
                }
                await ApplicationBrowserEnvironment.InitializeAsync(view, "dorberel_ui_v1", false);
            }
            else
            {
                if (page != null)
                    page.InvalidateLegacyPreferencesSnapshot(legacyDirectory);
                var environment = await BrowserStability.CreateEnvironmentAsync(
                    null,
                    legacyDirectory,
                    null);
                await BrowserStability.EnsureCoreWebView2WithTimeoutAsync(view, environment, null);
            }
            // Runs after either branch and is told which mode was used; with no page object, only
            // the browser is initialized.
            if (page != null) await page.InitializedAsync(view, shared);
        }
        internal static bool VisibleForPolling(Control owner)
        {
            // A disposed, disposing, hidden or handle-less control is never polled.
            if (owner == null || owner.IsDisposed || owner.Disposing || !owner.Visible || !owner.IsHandleCreated) return false;
            var owningForm = owner.TopLevelControl as Form;
            // A control outside any Form counts as visible; a minimized form hides its controls.
            return owningForm == null || owningForm.WindowState != FormWindowState.Minimized;
        }

        internal static bool StateBusy(IDictionary<string, object> state)
        {
            if (state == null) return false;
            // A key marks busy if it holds true or a positive int, long, decimal or double. For
            // example, "uploading" = 3 returns true, while "busy" = 0 moves on to the next key.
            // Values of other types, such as strings, are ignored here.
            foreach (var key in new[] { "busy", "running", "uploading", "plansRefreshing", "planRefreshInProgress", "submittingBackgroundBatch", "analysisInProgress", "generationInProgress" })
            {
                object value;
                if (state.TryGetValue(key, out value) && value is bool && (bool)value) return true;
                if (state.TryGetValue(key, out value) && (value is int || value is long || value is decimal || value is double) && Convert.ToDecimal(value) > 0) return true;
            }
            object status;
            // Only the exact string "checking" counts.
            if (state.TryGetValue("uploadSessionStatus", out status) && Convert.ToString(status) == "checking") return true;
            object counters;
            if (state.TryGetValue("counters", out counters) && counters is IDictionary<string, object>)
            {
                var values = (IDictionary<string, object>)counters;
                foreach (var key in new[] { "downloading", "uploading", "pending" })
                {
                    object value;
                    // Unlike the loop above, counters go through Convert.ToInt32, so a numeric
                    // string like "2" counts and null becomes 0, but a non-numeric string throws.
                    if (values.TryGetValue(key, out value) && Convert.ToInt32(value) > 0) return true;
                }
            }
            return false;
        }

    }
}
