/*
 * Limits how long a plan-status check may wait, with a cancellation token that fires after a
 * clamped timeout and a remaining-time figure for waits. Callers record what they are blocked on
 * through SetWaiting and SetWorkspaceOwner, so RecordTimeout can flag the session for
 * re-verification and log the phase, gate state and elapsed time once. Cancel marks a deliberate
 * stop, which Expired then ignores. ReadConfiguredSeconds takes the timeout from an environment
 * variable, then a settings file, else 120 seconds.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Net.Http;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Linq;
using System.Security.Cryptography;
using System.IO.Compression;

namespace QianchuanAuto {
    internal sealed class AutoPlanStatusWaitBudget : IDisposable {
        internal readonly int TimeoutSeconds;
        internal readonly CancellationToken Token;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        private readonly string root;
        private readonly AccountSession shop;
        private bool cancelled;
        private bool disposed;
        private bool recorded;
        private string phase = "workspace";
        private string workspaceOwner = "自动创建页面";
        private AutoPlanTrackedSemaphore waitingGate;

        internal AutoPlanStatusWaitBudget(string dataRoot, AccountSession session, int seconds) {
            root = dataRoot;
            shop = session;
            // Clamped to 1..600, so 0 becomes 1 and 900 becomes 600, and the CancelAfter delay
            // stays at most 600000 ms.
            TimeoutSeconds = Math.Max(1, Math.Min(600, seconds));
            Token = cancellation.Token;
            cancellation.CancelAfter(TimeoutSeconds * 1000);
        }

        internal int RemainingMilliseconds {
            // Never below 1, so a wait given this value never gets zero or a negative; with 120 s,
            // 119500 ms elapsed gives 500 and 121000 ms elapsed gives 1.
            get { return (int)Math.Max(1L, TimeoutSeconds * 1000L - elapsed.ElapsedMilliseconds); }
        }

        internal bool Expired {
            // After Cancel this stays false even past the deadline; the stopwatch test also counts
            // as expired when the token timer has not fired yet.
            get { return !cancelled && (Token.IsCancellationRequested || elapsed.ElapsedMilliseconds >= TimeoutSeconds * 1000L); }
        }

        internal bool Cancelled { get { return cancelled; } }

        internal void SetWaiting(string name, AutoPlanTrackedSemaphore gate) {
            phase = name;
            waitingGate = gate;
        }

        internal void SetWorkspaceOwner(string operation) {
            workspaceOwner = operation;
        }

        internal void Cancel() {
            cancelled = true;
            // Skipped after Dispose, because cancelling a disposed CancellationTokenSource throws
            // ObjectDisposedException.
            if (!disposed) cancellation.Cancel();
        }

        internal string TimeoutMessage {
            get { return "计划状态核实超过" + TimeoutSeconds + "秒，当前状态待核实，请重试。"; }
        }

        internal void RecordTimeout() {
            // Records at most once per budget, and only on a real timeout, not after Cancel.
            if (recorded || !Expired) return;
            recorded = true;
            if (shop != null) {
                shop.AutoPlanStatusNeedsVerification = true;
                shop.AutoPlanExistingPlanInventoryLastError = TimeoutMessage;
            }
            // With no gate set, the wait is reported as being on the workspace, under its current
            // owner.
            object waitingGateState = waitingGate == null
                ? (object)new { workspace = true, owner = workspaceOwner, total = "" }
                : waitingGate.Describe();
            AutoPlanReadDiagnostics.Record(root, shop, "plan-status", "timeout", TimeoutMessage, null,
                new { phase = phase, waitingGate = waitingGateState, elapsedMilliseconds = elapsed.ElapsedMilliseconds, timeoutSeconds = TimeoutSeconds });
        }

        internal static int ReadConfiguredSeconds(string dataRoot) {
            int configured;
            string text = Environment.GetEnvironmentVariable("DORBEREL_AUTO_PLAN_STATUS_TIMEOUT_SECONDS");
            // An in-range environment value takes priority; unparsable or out-of-range values fall
            // through to the settings file.
            if (int.TryParse(text, out configured) && configured >= 1 && configured <= 600) return configured;
            try {
                string path = Path.Combine(dataRoot, "auto_plan_read_settings.json");
                if (File.Exists(path)) {
                    var serializer = new JavaScriptSerializer();
                    var data = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                    object value;
                    // The value goes through a string, so a JSON number or a numeric string both
                    // parse; out-of-range values fall through to the default.
                    if (data != null && data.TryGetValue("timeoutSeconds", out value) && int.TryParse(Convert.ToString(value), out configured) && configured >= 1 && configured <= 600) return configured;
                }
            } catch (Exception ex) { BrowserStability.Log("auto-plan-read-settings", ex); }
            // Used when neither source gives a valid value or reading the file failed.
            return 120;
        }

        public void Dispose() {
            // Repeated calls do nothing, so the source is disposed only once.
            if (disposed) return;
            disposed = true;
            cancellation.Dispose();
        }
    }
}
