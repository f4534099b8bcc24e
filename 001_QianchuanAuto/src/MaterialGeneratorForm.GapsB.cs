using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm
    {
        /// <summary>
        /// Runs one of the shop tools (tools\*.py) with the bundled Python and returns what it
        /// printed (standard output, then standard error).
        /// </summary>
        private static string RunToolCapture(string script, string arguments)
        {
            string scriptPath = Path.Combine(ToolsRoot, script);
            if (!File.Exists(scriptPath)) return "缺少工具脚本：" + scriptPath;
            var info = new ProcessStartInfo(PythonExe, "-X utf8 \"" + scriptPath + "\" " + (arguments ?? string.Empty))
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = SoftwareRoot,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }
    }
}
