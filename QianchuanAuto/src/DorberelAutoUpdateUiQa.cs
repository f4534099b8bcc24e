/*
 * Renders the update dialog for a sample optional release and saves a PNG of its client area to
 * the given path. The dialog runs as the main window of Application.Run, so this call blocks until
 * the capture is done. A WinForms timer starts once the dialog is shown and fires after 350 ms. It
 * captures the window, sets Cancel and closes the dialog, which ends the message loop.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
namespace QianchuanAuto
{
    internal static class DorberelAutoUpdateUiQa
    {
        internal static void CaptureInitialDialog(string outputPath)
        {
            // The path is made absolute and its folder created first so that Save does not fail on
            // a missing directory. A root path has no directory part and skips creation.
            string fullPath = Path.GetFullPath(outputPath);
            string directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            var client = new DorberelAutoUpdateClient("10.843");
            var release = new DorberelSoftwareRelease
            {
                ReleaseId = "visual-qa-v10.844", Version = "10.844", DisplayVersion = "1.33", Channel = "stable", Mandatory = false,
                ReleaseNotes = string.Join(Environment.NewLine, "优化一刀不剪任务处理速度", "提升千川账号连接稳定性", "修复部分设备登录状态异常", "增强自动更新安全校验"),
                PackageFileName = "QianchuanAuto-v10.844-core.zip", PackageSize = 15518924, PackageSha256 = new string('A', 64),
                DownloadUrl = "https://download.example.invalid/QianchuanAuto-v10.844-core.zip"
            };
            using (var dialog = new DorberelUpdateDialog(client, release, false))
            using (var timer = new Timer { Interval = 350 })
            {
                // The timer is stopped first so the tick cannot fire again while the capture and
                // close run.
                timer.Tick += delegate(object sender, EventArgs e)
                {
                    timer.Stop();
                    using (var window = new Bitmap(dialog.Width, dialog.Height, PixelFormat.Format32bppArgb))
                    {
                        // DrawToBitmap paints the whole window, frame included. The client area's
                        // offset is found by converting the client origin to screen coordinates
                        // and subtracting the window's position. For example, a window at Left
                        // 100, Top 50 whose client origin is at (108, 81) gives a crop starting at
                        // (8, 31).
                        dialog.DrawToBitmap(window, new Rectangle(Point.Empty, dialog.Size));
                        Point clientOrigin = dialog.PointToScreen(Point.Empty);
                        var clientArea = new Rectangle(clientOrigin.X - dialog.Left, clientOrigin.Y - dialog.Top, dialog.ClientSize.Width, dialog.ClientSize.Height);
                        using (var bitmap = window.Clone(clientArea, PixelFormat.Format32bppArgb))
                        {
                            bitmap.Save(fullPath, ImageFormat.Png);
                        }
                    }
                    dialog.DialogResult = DialogResult.Cancel;
                    dialog.Close();
                };
                // The timer starts only once the dialog is on screen, so layout and painting have
                // run before the capture.
                dialog.Shown += delegate(object sender, EventArgs e) { timer.Start(); };
                Application.Run(dialog);
            }
        }
    }
}
