using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm
    {
        /// <summary>The sync button, the web "cardSync" command and an empty filter start the product sync.</summary>
        private void SyncProductsFromBrowser()
        {
            SyncProductsButton_Click(this, EventArgs.Empty);
        }

        /// <summary>Removes a panel's child controls and frees the images they show.</summary>
        private static void ClearChildControlsWithImages(Control panel)
        {
            if (panel == null) return;
            Control[] children = new Control[panel.Controls.Count];
            panel.Controls.CopyTo(children, 0);
            panel.Controls.Clear();
            foreach (Control child in children)
            {
                ClearChildControlsWithImages(child);
                PictureBox picture = child as PictureBox;
                Image image = picture != null ? picture.Image : null;
                if (picture != null) picture.Image = null;
                if (image != null) image.Dispose();
                child.Dispose();
            }
        }

        /// <summary>
        /// Runs one of the shop tools (tools\*.py) with the bundled Python and returns what it
        /// printed (standard output, then standard error).
        /// </summary>
        private static string RunToolCapture(string script, string arguments)
        {
            string scriptPath = Path.Combine(ToolsRoot, script);
            if (!File.Exists(scriptPath)) return "缺少工具脚本：" + scriptPath;
            if (!File.Exists(PythonExe)) return "缺少 Python：" + PythonExe;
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

        /// <summary>Starts a shop tool without waiting for it (the login window); false when it cannot start.</summary>
        private static bool StartToolDetached(string script, string arguments)
        {
            string scriptPath = Path.Combine(ToolsRoot, script);
            if (!File.Exists(scriptPath) || !File.Exists(PythonExe)) return false;
            try
            {
                using (Process.Start(new ProcessStartInfo(PythonExe, "-X utf8 \"" + scriptPath + "\" " + (arguments ?? string.Empty)) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = SoftwareRoot })) return true;
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "MaterialGeneratorForm.StartToolDetached", null);
                return false;
            }
        }
    }
}
