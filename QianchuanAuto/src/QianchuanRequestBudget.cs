/*
 * Holds the console settings, which are loaded from and saved to a JSON file under a root folder,
 * along with the data carried by one read request and its result, and a per-caller request budget.
 * Load must run first: it sets the shared Current instance and the file path that Save needs. The
 * budget is asked how long to wait before each request, using the current RequestsPerMinute as its
 * limit. Complete is then called with each request's outcome to build up failures and cooldowns.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Media;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace QianchuanAuto {
	/// <summary>
	/// A null MaxLiveBrowsers means automatic; set values are clamped to 1..8. The memory rule
	/// gives 6 above 16 GiB, 4 above 8 GiB and 3 otherwise, so exactly 8 GiB gives 3. If detection
	/// fails or reports zero, the value falls back to 3.
	/// </summary>
	internal sealed class ControlConsoleOptions { public bool SharedBrowser { get; set; } public bool SelectionIdleRelease { get; set; } public bool SharedUiPages { get; set; } public bool SharedSelectionPages { get; set; } public bool SharedAuxiliaryPages { get; set; } public bool IdleLifecycleRules { get; set; } public int IdleSuspendMinutes { get; set; } public int IdleReleaseMinutes { get; set; } public int IdleRetainRecent { get; set; } public int IdleMemoryThresholdPercent { get; set; } private int? maxLiveBrowsers; public int? MaxLiveBrowsers { get { return maxLiveBrowsers; } set { maxLiveBrowsers = value == null ? (int?)null : Math.Max(1, Math.Min(8, value.Value)); } } internal int EffectiveMaxLiveBrowsers { get { return MaxLiveBrowsers ?? AutomaticMaxLiveBrowsers; } } internal static readonly int AutomaticMaxLiveBrowsers = DetectMaxLiveBrowsers(); internal static int MaxLiveBrowsersForMemory(ulong bytes) { return bytes > 8UL * 1024UL * 1024UL * 1024UL ? (bytes > 16UL * 1024UL * 1024UL * 1024UL ? 6 : 4) : 3; } [DllImport("kernel32.dll", SetLastError=true)] private static extern bool GetPhysicallyInstalledSystemMemory(out ulong kilobytes); private static int DetectMaxLiveBrowsers() { try { ulong kilobytes; if (GetPhysicallyInstalledSystemMemory(out kilobytes) && kilobytes > 0) return MaxLiveBrowsersForMemory(kilobytes * 1024UL); } catch (Exception ex) { BrowserStability.Log("browser-pool-memory", ex); } return 3; } public bool UnifiedReads { get; set; } public bool PageCapabilities { get; set; } public bool OneCutForcePublicFetch { get; set; } public int OneCutReadbackTimeoutSeconds { get; set; } public int OneCutReadinessTimeoutSeconds { get; set; } public int RequestsPerMinute { get; set; } public int ParallelAccounts { get; set; } public int HotPages { get; set; } internal static ControlConsoleOptions Current = new ControlConsoleOptions(); internal static int ReadGeneration { get; private set; } private static string file;
		public ControlConsoleOptions() { OneCutReadinessTimeoutSeconds = 120; OneCutReadbackTimeoutSeconds = 120; SharedSelectionPages = SharedAuxiliaryPages = IdleLifecycleRules = true; IdleSuspendMinutes = 5; IdleReleaseMinutes = 30; IdleRetainRecent = 3; IdleMemoryThresholdPercent = 20; SharedUiPages = true; SelectionIdleRelease = true; SharedBrowser = UnifiedReads = PageCapabilities = true; RequestsPerMinute = 30; ParallelAccounts = HotPages = 3; }
		/// <summary>
		/// A failed read or parse is logged, and the previous Current is kept. The clamps still run
		/// after that, and also when no file exists. Release is clamped after suspend, so release
		/// can never come before suspend: suspend 40 with release 10 gives release 40.
		/// </summary>
		internal static void Load(string root) { file = Path.Combine(root, "control_console_options_v1.json"); try { if (File.Exists(file)) { Current = new JavaScriptSerializer().Deserialize<ControlConsoleOptions>(File.ReadAllText(file, Encoding.UTF8)) ?? new ControlConsoleOptions(); } } catch (Exception ex) { BrowserStability.Log("console-options-load", ex); } Current.OneCutReadinessTimeoutSeconds = Math.Max(10, Math.Min(600, Current.OneCutReadinessTimeoutSeconds)); Current.OneCutReadbackTimeoutSeconds = Math.Max(10, Math.Min(600, Current.OneCutReadbackTimeoutSeconds)); Current.RequestsPerMinute = Math.Max(1, Math.Min(120, Current.RequestsPerMinute)); Current.ParallelAccounts = Math.Max(3, Math.Min(5, Current.ParallelAccounts)); Current.HotPages = Math.Max(1, Math.Min(10, Current.HotPages)); Current.IdleSuspendMinutes = Math.Max(1, Math.Min(120, Current.IdleSuspendMinutes)); Current.IdleReleaseMinutes = Math.Max(Current.IdleSuspendMinutes, Math.Min(480, Current.IdleReleaseMinutes)); Current.IdleRetainRecent = Math.Max(0, Math.Min(20, Current.IdleRetainRecent)); Current.IdleMemoryThresholdPercent = Math.Max(5, Math.Min(80, Current.IdleMemoryThresholdPercent)); }
		/// <summary>
		/// Writes to a temporary file and then swaps it in, so the settings file is replaced whole.
		/// Throws if Load has not set the path.
		/// </summary>
		internal static void Save() { if (string.IsNullOrEmpty(file)) throw new InvalidOperationException("控制台配置尚未初始化。"); var temp = file + ".tmp"; File.WriteAllText(temp, new JavaScriptSerializer().Serialize(Current), Encoding.UTF8); if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file); }
		/// <summary>
		/// Does nothing if the value is unchanged. If saving fails, the in-memory value is rolled
		/// back and the error is rethrown, so memory and disk stay in agreement.
		/// </summary>
		internal static void SetOneCutForcePublicFetch(bool value) { var old = Current.OneCutForcePublicFetch; if (old == value) return; Current.OneCutForcePublicFetch = value; try { Save(); } catch { Current.OneCutForcePublicFetch = old; throw; } }
		/// <summary>
		/// Bumps the counter, so any generation captured before the bump no longer matches.
		/// </summary>
		internal static void ChangeReadGeneration() { ReadGeneration++; }
	}
	/// <summary>
	/// Success depends only on Error; Status and Body do not affect it.
	/// </summary>
	internal sealed class QianchuanReadResult { internal int Status; internal int Attempts; internal QianchuanReadError Error; internal bool Success { get { return Error == QianchuanReadError.None; } } internal string Body = "", Date = "", Url = "", Message = ""; }
	internal sealed class QianchuanReadRequest { internal string AccountKey; internal string Url; internal string Method = "GET"; internal string Body; internal QianchuanRequestPriority Priority = QianchuanRequestPriority.Background; internal Func<bool> IsCurrent; internal Func<string, bool> Contract; internal Func<CancellationToken, Task<QianchuanReadResult>> Execute; internal CancellationToken Cancellation; internal bool SingleDispatch; internal bool AuthenticationProbe; internal QianchuanSyncPerf Perf; internal string PerfKind; }
	internal sealed class QianchuanRequestBudget {
		/// <summary>
		/// A fractional token count that refills continuously at limit per minute.
		/// </summary>
		private double tokens;
		private DateTime refill;
		private int capacity;
		/// <summary>
		/// Times of granted requests still inside the last minute; these form a sliding window on
		/// top of the token bucket.
		/// </summary>
		private readonly Queue<DateTime> consumed = new Queue<DateTime>();
		/// <summary>
		/// Set by Complete; this class never checks it itself.
		/// </summary>
		internal DateTime CooldownUntil;
		internal int Failures, CooldownStep;
		internal QianchuanRequestBudget(DateTime now, int limit) { tokens = capacity = limit; refill = now; }
		/// <summary>
		/// Returns 0 when a request may go now, taking a token if consume is set; otherwise returns
		/// the milliseconds to wait. Passing consume false only probes the budget.
		/// </summary>
		internal int WaitMilliseconds(DateTime now, int limit, bool consume) {
			limit = Math.Max(1, limit);
			// When the limit changes, tokens are trimmed so that lowering the limit leaves no
			// burst above the new value.
			if (capacity != limit) { tokens = Math.Min(tokens, limit); capacity = limit; }
			// With limit 30 and 10 s elapsed, this adds 5 tokens, capped at 30. Max(0) ignores
			// time going backwards.
			tokens = Math.Min(limit, tokens + Math.Max(0, (now - refill).TotalSeconds) * limit / 60d);
			refill = now;
			while (consumed.Count > 0 && consumed.Peek() <= now.AddMinutes(-1)) consumed.Dequeue();
			// If the window is full, the wait lasts until the oldest grant ages out. A grant made
			// 40 s ago gives 20000 ms.
			if (consumed.Count >= limit) return Math.Max(1, (int)Math.Ceiling((consumed.Peek().AddMinutes(1) - now).TotalMilliseconds));
			if (tokens >= 1) { if (consume) { tokens--; consumed.Enqueue(now); } return 0; }
			// With tokens at 0.4 and limit 30, the wait is 0.6 × 2000 = 1200 ms.
			return (int)Math.Ceiling((1 - tokens) * 60000d / limit);
		}
		internal void Complete(QianchuanReadError error, DateTime now) {
			// Success clears Failures but not CooldownStep, so cooldown escalation carries over.
			if (error == QianchuanReadError.None) { Failures = 0; return; }
			// Transient outcomes neither count as failures nor reset the count.
			if (error == QianchuanReadError.Cancelled || error == QianchuanReadError.StaleSession || error == QianchuanReadError.CoolingDown || error == QianchuanReadError.Network || error == QianchuanReadError.Timeout || error == QianchuanReadError.PageNotReady) return;
			Failures++;
			// Rate limiting or a verification demand triggers a cooldown at once; other errors
			// trigger one on the third failure in a row.
			if (error == QianchuanReadError.RateLimited || error == QianchuanReadError.NeedVerification || Failures >= 3) {
				// Cooldowns last 5, then 15, then 30 minutes. The step keeps rising, but the index
				// stops at 2, so the fourth cooldown onward is 30 minutes.
				CooldownUntil = now.AddMinutes(new[] { 5, 15, 30 }[Math.Min(CooldownStep++, 2)]);
				Failures = 0;
			}
		}
	}
}
