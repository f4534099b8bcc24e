/*
 * Builds three update windows: a small non-modal notice repainted from a check snapshot (Render)
 * or a running workflow's phase (RenderFlow), a fixed release dialog that lists cleaned release
 * notes, and a black translucent backdrop sized to an owner window. The notice acts on no clicks
 * itself; its buttons are exposed as fields for the caller to wire, and Follow moves or hides it
 * each time it is called. Finish hides and disposes the notice, after which Render, RenderFlow,
 * RenderPreviewComplete and Follow all return at once because each checks IsDisposed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// The small update window SoftwareUpdateExperience keeps beside the active window: what the
    /// check found, the workflow's progress, and one action button whose meaning follows the phase
    /// (check again, download, restart to install).
    /// </summary>
    internal sealed class SoftwareUpdateNotice : Form
    {
        /// <summary>
        /// Shared by the notice heading and Check button and by the dialog's title and update
        /// button.
        /// </summary>
        internal static readonly Color BrandBlue = Color.FromArgb(23, 100, 255);
        /// <summary>
        /// Readonly but internal, so the caller can wire click handlers and read the texts that the
        /// render methods set.
        /// </summary>
        internal readonly Label Heading, Versions, Detail;
        internal readonly Button Check, Dismiss, Installer;
        /// <summary>
        /// Private; only the render methods show it, and only during the Downloading and Verifying
        /// phases.
        /// </summary>
        readonly ProgressBar bar;

        /// <summary>
        /// Manual start position is what lets the Location set in Follow take effect, and the
        /// tool-window style keeps the notice out of the taskbar.
        /// </summary>
        internal SoftwareUpdateNotice()
        {
            Text = "软件更新";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);
            ClientSize = new Size(380, 230);
            Heading = new Label { Left = 16, Top = 12, Width = 348, Height = 26, Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold), ForeColor = BrandBlue };
            Versions = new Label { Left = 16, Top = 40, Width = 348, Height = 40 };
            Detail = new Label { Left = 16, Top = 82, Width = 348, Height = 80, ForeColor = Color.FromArgb(80, 90, 110) };
            bar = new ProgressBar { Left = 16, Top = 164, Width = 348, Height = 8, Visible = false };
            // The buttons share one row at top 184 in the 380-wide client area: Installer spans
            // 16–148, Dismiss 156–256 and Check 264–364, leaving 16 px margins at both edges.
            Check = new Button { Left = 264, Top = 184, Width = 100, Height = 32, Text = "检查更新", BackColor = BrandBlue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            Dismiss = new Button { Left = 156, Top = 184, Width = 100, Height = 32, Text = "稍后", FlatStyle = FlatStyle.Flat };
            Installer = new Button { Left = 16, Top = 184, Width = 132, Height = 32, Text = "下载完整安装包", FlatStyle = FlatStyle.Flat, Visible = false };
            Controls.AddRange(new Control[] { Heading, Versions, Detail, bar, Check, Dismiss, Installer });
        }

        /// <summary>Shows a check result (or a previous update's outcome rendered as Failed).</summary>
        internal void Render(SoftwareUpdateSnapshot state, string version)
        {
            // Check results can still arrive after Finish, so a disposed notice ignores them.
            if (IsDisposed) return;
            switch (state.Stage)
            {
                case SoftwareUpdateStage.Checking: Heading.Text = "正在检查更新"; break;
                case SoftwareUpdateStage.Current: Heading.Text = "已是最新版本"; break;
                case SoftwareUpdateStage.Available: Heading.Text = "发现新版本"; break;
                case SoftwareUpdateStage.Disabled: Heading.Text = "暂不提供更新"; break;
                case SoftwareUpdateStage.Failed: Heading.Text = "检查更新失败"; break;
                // Stages not listed above fall back to the generic heading.
                default: Heading.Text = "软件更新"; break;
            }
            Versions.Text = VersionText(version, state.Release);
            Detail.Text = state.Message ?? string.Empty;
            // Release notes go under the status message, separated by a line break.
            if (state.Release != null && !string.IsNullOrWhiteSpace(state.Release.ReleaseNotes)) Detail.Text += "\r\n" + state.Release.ReleaseNotes;
            // Resets what RenderFlow may have changed: the progress bar and the phase-specific
            // Check text.
            bar.Visible = false;
            Check.Text = "检查更新";
            // Check stays clickable in every stage except while a check is running.
            Check.Enabled = state.Stage != SoftwareUpdateStage.Checking;
            // After a failed check the installer button is offered without the download-URL test
            // that RenderFlow applies.
            Installer.Visible = state.Stage == SoftwareUpdateStage.Failed;
        }

        internal void RenderFlow(SoftwareUpdateWorkflow workflow, string version)
        {
            if (IsDisposed || workflow == null) return;
            SoftwareUpdateFlowState state = workflow.State;
            Versions.Text = VersionText(version, workflow.Release);
            Detail.Text = state.Message ?? string.Empty;
            // The bar is visible only while the package is downloading or being verified.
            bar.Visible = state.Phase == SoftwareUpdatePhase.Downloading || state.Phase == SoftwareUpdatePhase.Verifying;
            // ProgressBar's setter throws ArgumentOutOfRangeException outside Minimum..Maximum
            // (0..100 by default), so Percentage must stay in that range.
            bar.Value = state.Percentage;
            // The installer button needs both a failed phase and a non-empty installer download
            // URL on the release.
            Installer.Visible = state.Phase == SoftwareUpdatePhase.Failed && !string.IsNullOrEmpty(workflow.Release.InstallerDownloadUrl);
            // Enabled by default; each phase below that allows no action disables it again, and
            // phases not listed keep the previous heading and Check text.
            Check.Enabled = true;
            switch (state.Phase)
            {
                // The offer is shown while the update size is still being calculated, but it
                // cannot be accepted yet.
                case SoftwareUpdatePhase.Calculating: Heading.Text = "发现新版本"; Check.Text = "立即更新"; Check.Enabled = false; break;
                case SoftwareUpdatePhase.Offered:
                case SoftwareUpdatePhase.Deferred: Heading.Text = "发现新版本"; Check.Text = "立即更新"; break;
                // Adds a progress line of downloaded and total bytes; with Percentage 42 it ends
                // in "（42%）".
                case SoftwareUpdatePhase.Downloading: Heading.Text = "正在下载更新"; Detail.Text += "\r\n" + DorberelAutoUpdateClient.FormatBytes(state.DownloadedBytes) + " / " + DorberelAutoUpdateClient.FormatBytes(state.TotalBytes) + "（" + state.Percentage + "%）"; Check.Enabled = false; break;
                case SoftwareUpdatePhase.Verifying: Heading.Text = "正在校验更新"; Check.Enabled = false; break;
                case SoftwareUpdatePhase.Ready: Heading.Text = "更新已就绪"; Check.Text = "重启更新"; break;
                // Restarting is held back while the workflow reports Busy.
                case SoftwareUpdatePhase.Waiting: Heading.Text = "等待任务完成"; Check.Text = "重启更新"; Check.Enabled = !workflow.Busy; break;
                case SoftwareUpdatePhase.Installing: Heading.Text = "正在安装更新"; Check.Enabled = false; break;
                case SoftwareUpdatePhase.Failed: Heading.Text = "更新未完成"; Check.Text = "重新检查"; break;
                // Overwrites the detail text, hides the bar and installer button and disables
                // Check, undoing the settings made above.
                case SoftwareUpdatePhase.PreviewComplete: RenderPreviewComplete(); break;
            }
        }

        /// <summary>
        /// Leaves the Versions text and Check's caption as they were.
        /// </summary>
        internal void RenderPreviewComplete()
        {
            if (IsDisposed) return;
            Heading.Text = "体验完成";
            Detail.Text = SoftwareUpdateOperations.PreviewCompleteMessage;
            bar.Visible = false;
            Check.Enabled = false;
            Installer.Visible = false;
        }

        /// <summary>
        /// Keeps the notice at the bottom-right corner of the active window while it is wanted and
        /// that window can host a dialog; otherwise the notice is hidden.
        /// </summary>
        internal void Follow(Form owner, bool wanted)
        {
            if (IsDisposed) return;
            // Hidden rather than moved when the notice is not wanted or the owner cannot host a
            // dialog.
            if (!wanted || !DorberelAutoUpdateCoordinator.CanShowUpdateDialog(owner))
            {
                if (Visible) Hide();
                return;
            }
            // Screen coordinates of the owner's client area; e.g. a right edge at 1200 and an
            // outer Width of 396 put the notice's left edge at 1200 − 396 − 16 = 788.
            Rectangle area = owner.RectangleToScreen(owner.ClientRectangle);
            Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
            // Shown as an owned window only once; later calls just move it.
            if (!Visible) Show(owner);
        }

        internal void Finish()
        {
            // The notice cannot be shown again after this, so a new one must be built.
            if (IsDisposed) return;
            Hide();
            Dispose();
        }

        /// <summary>
        /// The second line uses DisplayVersion, falling back to Version when it is blank, and is
        /// marked when the release is mandatory.
        /// </summary>
        static string VersionText(string version, DorberelSoftwareRelease release)
        {
            string text = "当前版本：" + version;
            if (release != null) text += "\r\n新版本：" + (string.IsNullOrWhiteSpace(release.DisplayVersion) ? release.Version : release.DisplayVersion) + (release.Mandatory ? "（必要更新）" : string.Empty);
            return text;
        }
    }

    /// <summary>
    /// The release dialog: release notes as a list and the versions, over a dimmed owner window.
    /// </summary>
    internal sealed class DorberelUpdateDialog : Form
    {
        /// <summary>
        /// Shown as the only bullet when the server's notes leave no usable line.
        /// </summary>
        internal const string FallbackNote = "本次版本包含稳定性与体验改进。";

        /// <summary>
        /// For a mandatory release the later button is hidden, Escape is not mapped to cancel and
        /// the title-bar control box is removed, leaving the update button as the only visible
        /// choice.
        /// </summary>
        internal DorberelUpdateDialog(DorberelAutoUpdateClient client, DorberelSoftwareRelease release, bool mandatory)
        {
            Text = "软件更新";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);
            ClientSize = new Size(460, 320);
            Controls.Add(new Label { Left = 20, Top = 16, Width = 420, Height = 28, Text = "发现新版本 " + (string.IsNullOrWhiteSpace(release.DisplayVersion) ? release.Version : release.DisplayVersion), Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold), ForeColor = SoftwareUpdateNotice.BrandBlue });
            Controls.Add(new Label { Left = 20, Top = 48, Width = 420, Height = 20, Text = "当前版本：" + client.CurrentVersion + "    更新包：" + DorberelAutoUpdateClient.FormatBytes(release.PackageSize), ForeColor = Color.FromArgb(80, 90, 110) });
            // Each cleaned note line gets its own bullet.
            Controls.Add(new Label { Left = 20, Top = 76, Width = 420, Height = 180, Text = string.Join("\r\n", BuildReleaseNoteLines(release.ReleaseNotes).Select(line => "• " + line)) });
            // Setting DialogResult on the buttons makes them close a modal ShowDialog and return
            // OK or Cancel.
            Button update = new Button { Left = 340, Top = 272, Width = 100, Height = 32, Text = "立即更新", DialogResult = DialogResult.OK, BackColor = SoftwareUpdateNotice.BrandBlue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            Button later = new Button { Left = 232, Top = 272, Width = 100, Height = 32, Text = "稍后", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, Visible = !mandatory };
            Controls.Add(update); Controls.Add(later);
            AcceptButton = update;
            if (!mandatory) CancelButton = later;
            ControlBox = !mandatory;
        }

        /// <summary>One line per non-empty note, without the bullet the server may already have put in front.</summary>
        internal static string[] BuildReleaseNoteLines(string notes)
        {
            // Trimming before TrimStart lets indented bullets be found, and the second Trim drops
            // the space after them; "• Fix A\r\n\r\n - Fix B" yields ["Fix A", "Fix B"].
            string[] lines = (notes ?? string.Empty).Replace("\r\n", "\n").Split('\n')
                .Select(line => line.Trim().TrimStart('•', '-', '*', '·').Trim())
                .Where(line => line.Length > 0).ToArray();
            // Null, empty or bullet-only notes give the one-line fallback, so the dialog never
            // shows an empty list.
            return lines.Length == 0 ? new[] { FallbackNote } : lines;
        }
    }

    /// <summary>A dimmed layer laid over the owner window while the update dialog is shown.</summary>
    internal sealed class DorberelUpdateBackdrop : Form
    {
        /// <summary>
        /// Bounds are copied from the owner once here; the backdrop does not follow later moves or
        /// resizes of the owner.
        /// </summary>
        internal DorberelUpdateBackdrop(Form owner)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            Opacity = 0.35;
            Owner = owner;
            Bounds = owner.Bounds;
        }
    }
}
