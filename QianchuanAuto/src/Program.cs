/*
 * Startup sequence for a WinForms desktop client. Main prepares the UI thread, may hand the
 * process to the update recovery step, and stops unless the brand package and the email
 * configuration both pass their checks. It then parses the command-line switches into the static
 * properties below, and runs at most one non-UI self-test or helper branch, which writes a result
 * file, sets the exit code and returns. Otherwise it starts the browser services, optionally
 * captures the update dialog for QA, claims the single-instance guard, runs one message loop and
 * releases the guard. WindowsApplicationBranding binds the taskbar identity and window icon to the
 * loaded brand.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;


namespace QianchuanAuto
{
    static class Program
    {
        #region
        // Development-only switches. Keep them fail-closed in release builds.
        internal const bool InternalQaEntryPointsEnabled = false;
        #endregion
        /// <summary>
        /// Holds the guard between EnterInteractiveApplication and
        /// ReleaseInteractiveApplicationInstance. It is null while no slot is held, which lets the
        /// release run more than once without harm.
        /// </summary>
        private static StartupInstanceGuard interactiveInstanceGuard = null;

        /// <summary>
        /// Each property below is assigned once near the start of Main from the command line, and
        /// the private setters leave other classes only able to read it. After parsing, value
        /// switches are never null: ReadArgumentValue returns string.Empty for a missing switch.
        /// </summary>
        internal static bool MaterialSwitchQaEnabled { get; private set; }
        /// <summary>
        /// True only when the state switch carries a non-blank value. A bare
        /// "--material-ui-qa-state=" leaves it false.
        /// </summary>
        internal static bool MaterialUiQaEnabled { get; private set; }
        internal static string MaterialUiQaState { get; private set; }
        internal static string MaterialUiQaRequestPath { get; private set; }
        internal static string MaterialUiQaJobDirectory { get; private set; }
        internal static string MaterialUiQaReadyPath { get; private set; }
        internal static string MaterialNavigationQaOutputDirectory { get; private set; }
        internal static bool QianchuanPlanQaEnabled { get; private set; }
        internal static string QianchuanPlanQaOutputPath { get; private set; }
        internal static string QianchuanPlanQaStoreHint { get; private set; }

        internal static bool QianchuanUiPreviewEnabled { get; private set; }

        /// <summary>
        /// Derived from AutoPlanUiQaOutputDirectory: an output directory must be given for this
        /// mode to be on.
        /// </summary>
        internal static bool AutoPlanUiQaEnabled { get; private set; }

        internal static string AutoPlanUiQaOutputDirectory { get; private set; }

        internal static string QianchuanSwitchQaOutputDirectory { get; private set; }

        /// <summary>
        /// Derived from OneCutUiQaState in the same way that the material UI flag is derived from
        /// its state value.
        /// </summary>
        internal static bool OneCutUiQaEnabled { get; private set; }
        internal static string OneCutUiQaState { get; private set; }
        internal static string OneCutUiQaReadyPath { get; private set; }
        internal static string OneCutUiQaScreenshotPath { get; private set; }
        internal static string OneCutSelfTestOutputPath { get; private set; }
        internal static string GraphicDownloadSelfTestOutputPath { get; private set; }
        internal static string GraphicDownloadSmokeOutputDirectory { get; private set; }
        /// <summary>
        /// Taken from its switch first, then from the QCA_GRAPHIC_DOWNLOAD_SMOKE_URL environment
        /// variable, and finally from an empty string.
        /// </summary>
        internal static string GraphicDownloadSmokeSourceUrl { get; private set; }
        internal static string QianchuanUploadCoreSelfTestOutputPath { get; private set; }
        internal static string QianchuanParserSelfTestOutputPath { get; private set; }
        internal static string OneCutResolverSmokeOutputDirectory { get; private set; }
        internal static string OneCutCoverSmokeOutputDirectory { get; private set; }
        internal static string DorberelLoginUiQaOutputPath { get; private set; }
        internal static string DorberelLoginSelfTestOutputPath { get; private set; }
        /// <summary>
        /// Only the account name comes from the command line. The password for this branch is read
        /// from a process environment variable inside Main.
        /// </summary>
        internal static string DorberelLoginProvisionAccount { get; private set; }
        internal static string DorberelLoginProvisionResultPath { get; private set; }
        internal static string DorberelLoginAuthorizeExistingAdministrator { get; private set; }
        internal static string DorberelLoginAuthorizeExistingAdministratorResultPath { get; private set; }
        internal static string AutoPlanPacketSelfTestOutputPath { get; private set; }
        internal static string AutoUpdateSelfTestOutputPath { get; private set; }
        internal static string AutoUpdateUiQaOutputPath { get; private set; }
        /// <summary>
        /// Returns false, so Main takes the guarded application-context path and finishes with
        /// Environment.Exit.
        /// </summary>
        internal static bool UsesDeterministicQaWindow
        {
            get { return false; }
        }

        /// <summary>
        /// Returns true only when admission is Ready. Any other admission value, or any exception,
        /// gives false after the outcome has been traced.
        /// </summary>
        private static bool EnterInteractiveApplication()
        {
            try
            {
                // The guard is stored before EnterSilently runs. If admission refuses or throws,
                // the caller's ReleaseInteractiveApplicationInstance still disposes it.
                interactiveInstanceGuard = new StartupInstanceGuard(false);
                StartupAdmission admission = interactiveInstanceGuard.EnterSilently(15000);
                // Records the admission value by name, for example Ready, in the startup trace.
                StartupPerformanceTrace.Mark("startup_admission", admission.ToString());
                return admission == StartupAdmission.Ready;
            }
            catch (Exception ex)
            {
                StartupPerformanceTrace.Mark("startup_admission_failed", ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        private static void ReleaseInteractiveApplicationInstance()
        {
            if (interactiveInstanceGuard == null)
            {
                return;
            }

            interactiveInstanceGuard.Dispose();
            // Clearing the field makes a later call return early. Main reaches this both on
            // refused admission and in its finally block.
            interactiveInstanceGuard = null;
        }

        // Keep the managed WebView2 stem out of startup native brand/DPI checks
        // and out of UI-required QA branches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitializeBrowserServicesAfterDpi()
        {
            // NoInlining keeps this body a separate JIT unit, so the browser-related types it
            // names are resolved only when Main actually calls it. That happens after every helper
            // exit has returned. Console options are loaded before scheduling is initialized, and
            // both this call and the options load use the same MainForm.StabilityDataRoot.
            BrowserStability.Initialize(MainForm.StabilityDataRoot);
            ControlConsoleOptions.Load(MainForm.StabilityDataRoot);
            ControlConsoleScheduling.Initialize();
        }

        /// <summary>
        /// WinForms and the WebView2 COM components need the UI thread to run in a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            BrowserStability.PrepareUiThreadExceptionMode();
            // Called before any form or tray icon exists, ahead of every window-creating step
            // below.
            DpiAwareness.Enable();
            Application.EnableVisualStyles();
            // WinForms throws if this is called after the first window has been created, so it
            // must stay ahead of every form.
            Application.SetCompatibleTextRenderingDefault(false);
            // Run the embedded updater and let its native file replacement finish
            // before any browser resources are initialized.
            if (!EmailDevelopmentRuntime.Enabled && ElleLix.UpdateRecovery.DispatchBeforeStartup(AppDomain.CurrentDomain.BaseDirectory))
            {
                // A true result from update recovery ends this process at once. In email
                // development runtime mode the dispatch is skipped entirely.
                return;
            }

            // 在任何窗体、托盘或浏览器使用资源前解密并校验外置品牌包。这样
            // 浏览器 UserData、下载注册和应用标题能共享同一轻量服务品牌；失败时
            // 主程序不能继续使用压缩包自带品牌，防止扩展品牌伪装成同一用户。
            try
            {
                // The executable's base directory, the same root that was handed to update
                // recovery.
                string brandRoot = AppDomain.CurrentDomain.BaseDirectory;
                // Only the executable's file name decides whether this launch is a legacy entry.
                if (SharedCoreRelease.IsLegacyEntry(Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location)))
                {
                    // A legacy entry loads the brand in update mode first. If ForwardLegacyEntry
                    // reports that the launch was handed on, this process ends; otherwise control
                    // falls through to the normal Initialize below.
                    BrandRuntime.InitializeForUpdate(brandRoot);
                    if (SharedBrandLauncher.ForwardLegacyEntry()) return;
                }
                BrandRuntime.Initialize(brandRoot);
            }
            catch (Exception brandError)
            {
                // Any brand failure, on either path, shows the exception message and ends startup,
                // so nothing after this point runs without a loaded brand.
                MessageBox.Show(brandError.Message, "品牌资源校验失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // 外置配置文件必须先证明自己没有被替换成危险服务目标；否则其中的
            // Webhook 或凭据会在首次保存/刷新前被带走。校验只读取本进程内嵌资源，
            // 不会探测目标地址；这里在浏览器和多页面工作流启动前完成。
            try
            {
                // A false result exits silently; only a thrown exception shows the configuration
                // message box.
                if (!EmailDevelopmentRuntime.Initialize()) return;
            }
            catch
            {
                MessageBox.Show("云端邮箱连接配置校验未通过，请检查客户端版本。");
                return;
            }
            StartupPerformanceTrace.Mark("process_main_entered");
            // Must follow brand initialization, because TaskbarApplicationId is computed from
            // BrandRuntime.Identity.
            WindowsApplicationBranding.InitializeTaskbarIdentity();
            // The |= adds TLS 1.2 to the protocols the framework already allows instead of
            // replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string[] args = Environment.GetCommandLineArgs();
            // Receives the full array, including the executable path at index 0.
            DorberelAutoUpdateBootstrap.ConfigureHealthSignal(args);
            // GetCommandLineArgs puts the executable path at index 0; the QA and helper switches
            // are the arguments that follow it. Without any, every QA property below stays empty
            // or false, and normal startup runs.
            string[] validationArgs = args.Skip(1).ToArray();
            // Boolean switches must match the whole argument, ignoring case. For example,
            // "--material-switch-qa=1" does not turn this flag on.
            MaterialSwitchQaEnabled = validationArgs.Any(argument => string.Equals(argument, "--material-switch-qa", StringComparison.OrdinalIgnoreCase));
            // Value switches use a prefix ending in "=" and are read by ReadArgumentValue.
            MaterialUiQaState = ReadArgumentValue(validationArgs, "--material-ui-qa-state=");
            MaterialUiQaEnabled = !string.IsNullOrWhiteSpace(MaterialUiQaState);
            MaterialUiQaRequestPath = ReadArgumentValue(validationArgs, "--material-ui-qa-request=");
            MaterialUiQaJobDirectory = ReadArgumentValue(validationArgs, "--material-ui-qa-job=");
            MaterialUiQaReadyPath = ReadArgumentValue(validationArgs, "--material-ui-qa-ready=");
            MaterialNavigationQaOutputDirectory = ReadArgumentValue(validationArgs, "--material-navigation-qa-output=");
            QianchuanPlanQaEnabled = validationArgs.Any(argument => string.Equals(argument, "--qianchuan-plan-qa", StringComparison.OrdinalIgnoreCase));
            QianchuanPlanQaOutputPath = ReadArgumentValue(validationArgs, "--qianchuan-plan-qa-output=");
            QianchuanPlanQaStoreHint = ReadArgumentValue(validationArgs, "--qianchuan-plan-qa-store=");
            QianchuanUiPreviewEnabled = validationArgs.Any(argument => string.Equals(argument, "--qianchuan-ui-preview", StringComparison.OrdinalIgnoreCase));
            AutoPlanUiQaOutputDirectory = ReadArgumentValue(validationArgs, "--auto-plan-ui-qa-output=");
            AutoPlanUiQaEnabled = !string.IsNullOrWhiteSpace(AutoPlanUiQaOutputDirectory);
            QianchuanSwitchQaOutputDirectory = ReadArgumentValue(validationArgs, "--qianchuan-switch-qa-output=");
            OneCutUiQaState = ReadArgumentValue(validationArgs, "--one-cut-ui-qa-state=");
            OneCutUiQaEnabled = !string.IsNullOrWhiteSpace(OneCutUiQaState);
            OneCutUiQaReadyPath = ReadArgumentValue(validationArgs, "--one-cut-ui-qa-ready=");
            OneCutUiQaScreenshotPath = ReadArgumentValue(validationArgs, "--one-cut-ui-qa-screenshot=");
            OneCutSelfTestOutputPath = ReadArgumentValue(validationArgs, "--one-cut-self-test-output=");
            GraphicDownloadSelfTestOutputPath = ReadArgumentValue(validationArgs, "--graphic-download-self-test-output=");
            GraphicDownloadSmokeOutputDirectory = ReadArgumentValue(validationArgs, "--graphic-download-smoke-output=");
            GraphicDownloadSmokeSourceUrl = ReadArgumentValue(validationArgs, "--graphic-download-smoke-url=");
            // An empty or whitespace switch value falls back to the environment variable; the ??
            // keeps the property non-null when that variable is also unset.
            if (string.IsNullOrWhiteSpace(GraphicDownloadSmokeSourceUrl))
            {
                GraphicDownloadSmokeSourceUrl = Environment.GetEnvironmentVariable("QCA_GRAPHIC_DOWNLOAD_SMOKE_URL") ?? string.Empty;
            }
            QianchuanUploadCoreSelfTestOutputPath = ReadArgumentValue(validationArgs, "--qianchuan-upload-core-self-test-output=");
            QianchuanParserSelfTestOutputPath = ReadArgumentValue(validationArgs, "--qianchuan-parser-self-test-output=");
            OneCutResolverSmokeOutputDirectory = ReadArgumentValue(validationArgs, "--one-cut-resolver-smoke-output=");
            OneCutCoverSmokeOutputDirectory = ReadArgumentValue(validationArgs, "--one-cut-cover-smoke-output=");
            DorberelLoginUiQaOutputPath = ReadArgumentValue(validationArgs, "--dorberel-login-ui-qa-output=");
            DorberelLoginSelfTestOutputPath = ReadArgumentValue(validationArgs, "--dorberel-login-self-test-output=");
            DorberelLoginProvisionAccount = ReadArgumentValue(validationArgs, "--dorberel-login-provision-account=");
            DorberelLoginProvisionResultPath = ReadArgumentValue(validationArgs, "--dorberel-login-provision-result=");
            DorberelLoginAuthorizeExistingAdministrator = ReadArgumentValue(validationArgs, "--dorberel-login-authorize-existing-admin=");
            DorberelLoginAuthorizeExistingAdministratorResultPath = ReadArgumentValue(validationArgs, "--dorberel-login-authorize-existing-admin-result=");
            AutoPlanPacketSelfTestOutputPath = ReadArgumentValue(validationArgs, "--auto-plan-packet-self-test-output=");
            AutoUpdateSelfTestOutputPath = ReadArgumentValue(validationArgs, "--auto-update-self-test-output=");
            AutoUpdateUiQaOutputPath = ReadArgumentValue(validationArgs, "--auto-update-ui-qa-output=");
            // The helper branches are tested in this fixed order and each one returns, so a
            // process runs at most one of them. Given both an auto-update and a one-cut self-test
            // path, only the auto-update suite runs. None of them reaches browser initialization,
            // the instance guard or the message loop.
            if (!string.IsNullOrWhiteSpace(AutoUpdateSelfTestOutputPath))
            {
                try
                {
                    // The path is resolved against the current directory and its parent folder is
                    // created first. Every result file in Main is written as UTF-8 without a
                    // byte-order mark.
                    string resultPath = Path.GetFullPath(AutoUpdateSelfTestOutputPath);
                    string resultDirectory = Path.GetDirectoryName(resultPath);
                    if (!string.IsNullOrWhiteSpace(resultDirectory)) Directory.CreateDirectory(resultDirectory);
                    File.WriteAllText(resultPath, DorberelAutoUpdateSelfTests.RunAll(), new UTF8Encoding(false));
                    Environment.ExitCode = 0;
                }
                catch (Exception ex)
                {
                    Environment.ExitCode = 1;
                    // The failure text concatenates the whole exception, stack trace included. If
                    // this write also fails it is only logged, and exit code 1 stays as the
                    // signal.
                    try { File.WriteAllText(AutoUpdateSelfTestOutputPath, "FAIL auto-update: " + ex, new UTF8Encoding(false)); }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:216 Program.Main", null); }
                }
                // Returning from Main ends the process with Environment.ExitCode, here 0 or 1.
                return;
            }
            // Same pattern as the auto-update branch: an explicit exit code 0 on success, 1 plus a
            // FAIL file on any exception.
            if (!string.IsNullOrWhiteSpace(AutoPlanPacketSelfTestOutputPath))
            {
                try
                {
                    string resultPath = Path.GetFullPath(AutoPlanPacketSelfTestOutputPath);
                    string resultDirectory = Path.GetDirectoryName(resultPath);
                    if (!string.IsNullOrWhiteSpace(resultDirectory)) Directory.CreateDirectory(resultDirectory);
                    File.WriteAllText(resultPath, AutoPlanPacketContract.RunSelfTests(), new UTF8Encoding(false));
                    Environment.ExitCode = 0;
                }
                catch (Exception ex)
                {
                    Environment.ExitCode = 1;
                    try { File.WriteAllText(AutoPlanPacketSelfTestOutputPath, "FAIL auto-plan-packet: " + ex, new UTF8Encoding(false)); }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:240 Program.Main", null); }
                }
                return;
            }
            if (!string.IsNullOrWhiteSpace(DorberelLoginProvisionAccount))
            {
                // Declared outside the try so that the finally block can clear it on every path.
                string password = null;
                try
                {
                    // 账号类操作必须使用专用工作身份；成功/失败都原子地返回公开状态。
                    if (string.IsNullOrWhiteSpace(DorberelLoginProvisionResultPath))
                    {
                        // The result path is checked before the password is read, so a missing
                        // result file fails before the secret is touched. The catch then writes to
                        // an empty path, which throws and is only logged, leaving exit code 1 as
                        // the sole signal.
                        throw new InvalidOperationException("管理员账号创建结果文件未指定。");
                    }
                    // The password is taken only from this process's environment, never from the
                    // command line.
                    password = Environment.GetEnvironmentVariable("DORBEREL_LOGIN_PROVISION_PASSWORD");
                    if (String.IsNullOrEmpty(password))
                    {
                        throw new InvalidOperationException("管理员账号创建密码未通过进程环境安全提供。");
                    }
                    DorberelAccountOperationResult result = new DorberelLocalAccountStore()
                        .ProvisionAdministrator(DorberelLoginProvisionAccount, password);
                    string resultPath = Path.GetFullPath(DorberelLoginProvisionResultPath);
                    string resultDirectory = Path.GetDirectoryName(resultPath);
                    if (!string.IsNullOrWhiteSpace(resultDirectory)) Directory.CreateDirectory(resultDirectory);
                    // The file holds "PASS " or "FAIL " followed by the store's message, and the
                    // exit code mirrors result.Success.
                    File.WriteAllText(resultPath, (result.Success ? "PASS " : "FAIL ") + result.Message, new UTF8Encoding(false));
                    Environment.ExitCode = result.Success ? 0 : 1;
                }
                catch (Exception ex)
                {
                    Environment.ExitCode = 1;
                    // The account branches write only ex.Message, not the full exception text the
                    // self-test branches record.
                    try { File.WriteAllText(DorberelLoginProvisionResultPath, "FAIL " + ex.Message, new UTF8Encoding(false)); }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:276 Program.Main", null); }
                }
                finally
                {
                    password = null;
                    // Setting the variable to null deletes it from this process's environment
                    // whether provisioning passed, failed or threw.
                    Environment.SetEnvironmentVariable("DORBEREL_LOGIN_PROVISION_PASSWORD", null, EnvironmentVariableTarget.Process);
                }
                return;
            }
            // Same shape as provisioning but takes no password. A missing result path again ends
            // with only a logged write failure and exit code 1.
            if (!string.IsNullOrWhiteSpace(DorberelLoginAuthorizeExistingAdministrator))
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(DorberelLoginAuthorizeExistingAdministratorResultPath))
                    {
                        throw new InvalidOperationException("管理员授权维护结果文件未指定。");
                    }
                    DorberelAccountOperationResult result = new DorberelLocalAccountStore()
                        .AuthorizeExistingAdministrator(DorberelLoginAuthorizeExistingAdministrator);
                    string resultPath = Path.GetFullPath(DorberelLoginAuthorizeExistingAdministratorResultPath);
                    string resultDirectory = Path.GetDirectoryName(resultPath);
                    if (!string.IsNullOrWhiteSpace(resultDirectory)) Directory.CreateDirectory(resultDirectory);
                    File.WriteAllText(resultPath, (result.Success ? "PASS " : "FAIL ") + result.Message, new UTF8Encoding(false));
                    Environment.ExitCode = result.Success ? 0 : 1;
                }
                catch (Exception ex)
                {
                    Environment.ExitCode = 1;
                    try { File.WriteAllText(DorberelLoginAuthorizeExistingAdministratorResultPath, "FAIL " + ex.Message, new UTF8Encoding(false)); }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:315 Program.Main", null); }
                }
                return;
            }
            // Success here leaves Environment.ExitCode unchanged; only a failure sets it to 1.
            if (!string.IsNullOrWhiteSpace(DorberelLoginSelfTestOutputPath))
            {
                try
                {
                    string resultPath = Path.GetFullPath(DorberelLoginSelfTestOutputPath);
                    string resultDirectory = Path.GetDirectoryName(resultPath);
                    if (!string.IsNullOrWhiteSpace(resultDirectory)) Directory.CreateDirectory(resultDirectory);
                    File.WriteAllText(resultPath, DorberelLocalAccountStore.RunSelfTests(), new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    try { File.WriteAllText(DorberelLoginSelfTestOutputPath, "FAIL dorberel-login: " + ex, new UTF8Encoding(false)); }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:331 Program.Main", null); }
                    Environment.ExitCode = 1;
                }
                return;
            }
            // The output directory is the smoke test's working area, and result.txt holds either
            // its returned text or the FAIL text.
            if (!string.IsNullOrWhiteSpace(OneCutCoverSmokeOutputDirectory))
            {
                try
                {
                    string fullOutputDirectory = Path.GetFullPath(OneCutCoverSmokeOutputDirectory);
                    Directory.CreateDirectory(fullOutputDirectory);
                    File.WriteAllText(Path.Combine(fullOutputDirectory, "result.txt"), OneCutCoverSmokeTest.Run(fullOutputDirectory), new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    try
                    {
                        // The catch recomputes the path and re-creates the directory, because the
                        // exception may have come before the directory existed. If the path itself
                        // is invalid this throws again and is only logged.
                        string fullOutputDirectory = Path.GetFullPath(OneCutCoverSmokeOutputDirectory);
                        Directory.CreateDirectory(fullOutputDirectory);
                        File.WriteAllText(Path.Combine(fullOutputDirectory, "result.txt"), "FAIL one-cut-cover: " + ex, new UTF8Encoding(false));
                    }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:355 Program.Main", null); }
                    Environment.ExitCode = 1;
                }
                return;
            }
            if (!string.IsNullOrWhiteSpace(OneCutResolverSmokeOutputDirectory))
            {
                try
                {
                    string fullOutputDirectory = Path.GetFullPath(OneCutResolverSmokeOutputDirectory);
                    Directory.CreateDirectory(fullOutputDirectory);
                    // Downloads go into a "download" subfolder. The folder path is passed to the
                    // resolver run and is not created here.
                    string downloadDirectory = Path.Combine(fullOutputDirectory, "download");
                    File.WriteAllText(Path.Combine(fullOutputDirectory, "result.txt"), OneCutResolverSmokeTest.Run(downloadDirectory), new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    try
                    {
                        string fullOutputDirectory = Path.GetFullPath(OneCutResolverSmokeOutputDirectory);
                        Directory.CreateDirectory(fullOutputDirectory);
                        File.WriteAllText(Path.Combine(fullOutputDirectory, "result.txt"), "FAIL dorberel-resolve-download: " + ex, new UTF8Encoding(false));
                    }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:379 Program.Main", null); }
                    Environment.ExitCode = 1;
                }
                return;
            }
            if (!string.IsNullOrWhiteSpace(OneCutSelfTestOutputPath))
            {
                // Runs on the thread pool inside WriteOneCutSelfTestResult; see that method.
                WriteOneCutSelfTestResult();
                return;
            }
            if (!string.IsNullOrWhiteSpace(GraphicDownloadSelfTestOutputPath))
            {
                try
                {
                    // Only the parent directory is resolved and created. The write uses the path
                    // as given, which resolves to the same place because the current directory has
                    // not changed.
                    string outputDirectory = Path.GetDirectoryName(Path.GetFullPath(GraphicDownloadSelfTestOutputPath));
                    if (!string.IsNullOrWhiteSpace(outputDirectory)) Directory.CreateDirectory(outputDirectory);
                    File.WriteAllText(GraphicDownloadSelfTestOutputPath, GraphicDownloadFeatureSelfTests.RunAll(), new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    try { File.WriteAllText(GraphicDownloadSelfTestOutputPath, "FAIL graphic-download: " + ex, new UTF8Encoding(false)); }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:423 Program.Main", null); }
                    Environment.ExitCode = 1;
                }
                return;
            }
            if (!string.IsNullOrWhiteSpace(GraphicDownloadSmokeOutputDirectory))
            {
                // Left empty until the directory exists, so the catch can tell whether the failure
                // came before the result path was built.
                string resultPath = string.Empty;
                try
                {
                    string full = Path.GetFullPath(GraphicDownloadSmokeOutputDirectory);
                    Directory.CreateDirectory(full);
                    resultPath = Path.Combine(full, "smoke-result.json");
                    File.WriteAllText(resultPath, GraphicDownloadSmokeTest.Run(GraphicDownloadSmokeSourceUrl, full), new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(resultPath))
                        {
                            string full = Path.GetFullPath(GraphicDownloadSmokeOutputDirectory);
                            Directory.CreateDirectory(full);
                            resultPath = Path.Combine(full, "smoke-result.json");
                        }
                        // The failure is written as a JSON object with three keys, for example
                        // {"status":"FAIL","message":"...","detail":"..."}, where detail is the
                        // full exception text.
                        File.WriteAllText(resultPath, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                        {
                            { "status", "FAIL" }, { "message", ex.Message }, { "detail", ex.ToString() }
                        }), new UTF8Encoding(false));
                    }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:459 Program.Main", null); }
                    Environment.ExitCode = 1;
                }
                return;
            }
            if (!string.IsNullOrWhiteSpace(QianchuanUploadCoreSelfTestOutputPath))
            {
                try
                {
                    string outputDirectory = Path.GetDirectoryName(Path.GetFullPath(QianchuanUploadCoreSelfTestOutputPath));
                    if (!string.IsNullOrWhiteSpace(outputDirectory)) Directory.CreateDirectory(outputDirectory);
                    File.WriteAllText(QianchuanUploadCoreSelfTestOutputPath, QianchuanUploadCoreSelfTests.RunAll(), new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    try { File.WriteAllText(QianchuanUploadCoreSelfTestOutputPath, "FAIL qianchuan-upload-core: " + ex, new UTF8Encoding(false)); }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:484 Program.Main", null); }
                    Environment.ExitCode = 1;
                }
                return;
            }
            if (!string.IsNullOrWhiteSpace(QianchuanParserSelfTestOutputPath))
            {
                try
                {
                    string outputDirectory = Path.GetDirectoryName(Path.GetFullPath(QianchuanParserSelfTestOutputPath));
                    if (!string.IsNullOrWhiteSpace(outputDirectory)) Directory.CreateDirectory(outputDirectory);
                    // The four suites' outputs are joined with newlines into one file. An
                    // exception from any of them discards all output, and the file holds only the
                    // FAIL text.
                    File.WriteAllText(QianchuanParserSelfTestOutputPath,
                        string.Join(Environment.NewLine,
                            QianchuanAccountPacketParser.RunSelfTests(),
                            MaterialProductAutoSyncPolicy.RunSelfTests(),
                            DouyinProductIncrementalSyncPolicy.RunSelfTests(),
                            DouyinProductImageDownloadPolicy.RunSelfTests()),
                        new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    try { File.WriteAllText(QianchuanParserSelfTestOutputPath, "FAIL qianchuan-parser: " + ex, new UTF8Encoding(false)); }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:515 Program.Main", null); }
                    Environment.ExitCode = 1;
                }
                return;
            }
            // Browser emulation and browser services start only after every non-UI helper has
            // returned, and ahead of the update dialog QA that follows.
            BrowserEmulation.Enable();
            InitializeBrowserServicesAfterDpi();
            // Runs after the browser services start but before the single-instance guard is
            // claimed, and returns without entering a message loop.
            if (!string.IsNullOrWhiteSpace(AutoUpdateUiQaOutputPath))
            {
                // QA 入口必须无交互拿到同一窗体对象，不能通过截图私有字段反射。
                try { DorberelAutoUpdateUiQa.CaptureInitialDialog(AutoUpdateUiQaOutputPath); Environment.ExitCode = 0; }
                catch (Exception ex)
                {
                    Environment.ExitCode = 1;
                    // The error goes to a sibling file: an output path "shot.png" yields
                    // "shot.png.error.txt".
                    try { File.WriteAllText(AutoUpdateUiQaOutputPath + ".error.txt", ex.ToString(), new UTF8Encoding(false)); }
                    catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:540 Program.Main", null); }
                }
                return;
            }
            // Claim the per-user single-instance slot only after every early,
            // QA and helper exit above has returned.
            if (!UsesDeterministicQaWindow && !EnterInteractiveApplication())
            {
                ReleaseInteractiveApplicationInstance();
                return;
            }
            try
            {
                // Login UI QA runs while the guard is held, so it counts as the process's
                // interactive instance.
                if (!string.IsNullOrWhiteSpace(DorberelLoginUiQaOutputPath))
                {
                    // Hard QA for the real login UI. It never reaches the main
                    // workspace; the caller must close it.
                    using (var form = new DorberelLoginForm(DorberelLoginUiQaOutputPath))
                    {
                        // The using block disposes the form after its message loop ends.
                        Application.Run(form);
                    }
                }
                else if (!UsesDeterministicQaWindow)
                {
                    StartupPerformanceTrace.Mark("login_context_started");
                    using (var context = new DorberelApplicationContext())
                    {
                        // 登录页、升级页、单实例提示和业务窗体共享此消息循环；
                        // 用户在登录阶段点 X 时会退出整个进程。
                        Application.Run(context);
                    }
                }
                else
                {
                    // This path runs the main form directly, with no login context.
                    StartupPerformanceTrace.Mark("qa_main_window_constructor_started");
                    using (var mainForm = new MainForm())
                    {
                        Application.Run(mainForm);
                    }
                }
            }
            finally
            {
                // Runs even if Application.Run throws, so the per-user slot is released on every
                // exit from the message loop.
                ReleaseInteractiveApplicationInstance();
            }
            // Environment.Exit ends the process even if foreground threads are still running, and
            // passes on whatever exit code the UI code set.
            if (!UsesDeterministicQaWindow)
            {
                // A normal ExitCode-preserving process exit is required after the
                // message loop has finished and the per-user instance slot has
                // been released by ReleaseInteractiveApplicationInstance above.
                Environment.Exit(Environment.ExitCode);
            }
        }

        /// <summary>
        /// Returns the trimmed text after the prefix. For example, prefix "--one-cut-ui-qa-state="
        /// with argument "--One-Cut-UI-QA-State= ready " gives "ready".
        /// </summary>
        private static string ReadArgumentValue(IEnumerable<string> arguments, string prefix)
        {
            // A null argument list or an empty prefix yields an empty string, never null.
            if (arguments == null || string.IsNullOrEmpty(prefix))
            {
                return string.Empty;
            }

            // The first matching argument wins, and case is ignored. Because the prefix ends in
            // "=", "--x-admin=" cannot match an argument such as "--x-admin-result=path".
            string value = arguments.FirstOrDefault(argument =>
                !string.IsNullOrEmpty(argument)
                && argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            // A missing switch and a bare "prefix=" both produce an empty string, which every
            // caller treats as "not requested".
            return string.IsNullOrEmpty(value)
                ? string.Empty
                : value.Substring(prefix.Length).Trim();
        }

        /// <summary>
        /// The self-tests wait on async code, whose continuations would queue behind this thread's
        /// WinForms context while it waits, so they run on the thread pool.
        /// </summary>
        private static void WriteOneCutSelfTestResult()
        {
            try
            {
                string outputDirectory = Path.GetDirectoryName(Path.GetFullPath(OneCutSelfTestOutputPath));
                if (!string.IsNullOrWhiteSpace(outputDirectory)) Directory.CreateDirectory(outputDirectory);
                // Both suites run in one task, background after feature. GetAwaiter().GetResult()
                // rethrows the task's own exception instead of an AggregateException, so the FAIL
                // text names the real failure. A throw from either suite loses both outputs.
                File.WriteAllText(OneCutSelfTestOutputPath, System.Threading.Tasks.Task.Run(() => OneCutFeatureSelfTests.RunAll() + Environment.NewLine + OneCutBackgroundSelfTests.RunAll()).GetAwaiter().GetResult(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(OneCutSelfTestOutputPath, "FAIL one-cut: " + ex, new UTF8Encoding(false)); }
                catch (Exception writeEx) { QianchuanDiagnostics.IgnoredExceptionLog.Write(writeEx, "QianchuanAuto.cs:398 Program.Main", null); }
                // Success leaves Environment.ExitCode unchanged; only this failure path sets it to
                // 1.
                Environment.ExitCode = 1;
            }
        }
    }

    internal static class WindowsApplicationBranding
    {
        /// <summary>
        /// Computed once when this class is first initialized, by passing the built-in identifier
        /// through BrandRuntime.Identity. Main's first use of this class comes after the brand has
        /// been loaded.
        /// </summary>
        internal static readonly string TaskbarApplicationId = BrandRuntime.Identity("Dorberel.QianchuanAuto.Desktop");

        /// <summary>
        /// CharSet.Unicode marshals the identifier as a UTF-16 string, which is what this shell32
        /// function expects.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string applicationId);

        // 任何窗体、托盘和浏览器 UserData/缓存都会占用身份状态；必须在第一个窗体
        // 创建前绑定到环境解析出的外置品牌，避免同机双扩展共享壳身份。
        internal static void InitializeTaskbarIdentity()
        {
            try
            {
                // Must run before the first window is created. Any exception from the call is
                // logged, and startup continues.
                SetCurrentProcessExplicitAppUserModelID(TaskbarApplicationId);
            }
            catch (Exception ex)
            {
                // 身份绑定只改善任务栏识别，不可阻止启动；错误走免配置诊断。
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    ex, "QianchuanAuto.cs:596 WindowsApplicationBranding.InitializeTaskbarIdentity", null);
            }
        }

        /// <summary>
        /// A null form, or no brand icon, leaves the form unchanged.
        /// </summary>
        internal static void ApplyExecutableIcon(Form form)
        {
            if (form == null) return;
            // Extract an owned icon, transfer a private clone to WinForms, and
            // dispose our extraction regardless of exception.
            Icon extractedIcon = null;
            try
            {
                // 使用外置品牌当前被证明有效的图标句柄，不从可替换 EXE 重新提取。
                extractedIcon = BrandRuntime.LoadIcon();
                if (extractedIcon == null) return;
                // The form gets its own clone, so disposing the loaded icon in the finally block
                // does not affect the form's icon.
                form.Icon = (Icon)extractedIcon.Clone();
                // ShowIcon is switched on only after an icon has actually been assigned.
                form.ShowIcon = true;
            }
            catch (Exception ex)
            {
                // Icon extraction is cosmetic and must not stop startup/fallback UI.
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:613 WindowsApplicationBranding.ApplyExecutableIcon", null);
            }
            finally
            {
                // Disposes the loaded icon on every path, including the exception path. When no
                // icon was loaded there is nothing to dispose.
                if (extractedIcon != null) extractedIcon.Dispose();
            }
        }
    }
}
